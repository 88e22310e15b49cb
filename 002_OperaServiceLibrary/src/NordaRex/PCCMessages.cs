/*
 * Defines the request base class, which reads a parsed message's fields by fixed index and
 * converts them into a PosiTouch payment request, plus a request type for unsupported commands.
 * Getters parse fields only when they are read, so bad field contents throw when a property is
 * read, not at construction. CreateFCCRequest gathers amounts, ids, card or token data and
 * terminal and store settings from configuration. The order of its steps matters, because later
 * steps overwrite the workstation id set earlier. GetFollowupRequest reuses the conversion to
 * build a second request for tip adjusts.
 */
namespace OperaServiceLibrary.NordaRex
{
    using System;
    using System.Linq;
    using WelsaLor;
    using WelsaLor.Utilities;
    using System.Reflection;


    #region IStreamMessageManager Members

    public abstract class PCCRequestBase : IPosRequest
    {
        /// <summary>
        /// The wrapped message; every field read goes through it, and derived classes share it.
        /// </summary>
        protected PCCMessage m;
        public const int CmdTypeIdx = 0;
        public const int MediaTypeIdx = 1;
        public const int EntryModeIdx = 2;
        public const int PostAuthFlagIdx = 3;
        public const int PrivateLabelFlagIdx = 4;
        public const int Track2Idx = 5;
        public const int ExpDateIdx = 6;
        public const int TransAmountIdx = 7;
        public const int AuthNumIdx = 8;
        public const int RefNumIdx = 9;
        public const int TokenIdx = 10;
        public const int TermOpIdx = 11;
        public const int TransDateIdx = 12;
        public const int TransTimeIdx = 13;
        public const int CountIdx = 14;
        public const int TipAmountIdx = 15;
        public const int InvoiceNumberIdx = 16;
        public const int TransSubtypeIdx = 17;
        public const int TotalCheckAmountIdx = 18;
        public const int TotalTaxAmountIdx = 19;
		/// <summary>
		/// Index 20 is optional, so CreateFCCRequest checks the field count before reading it.
		/// </summary>
		public const int CVVorPINBlock = 20;


        public abstract PosMessageType MessageType { get; }

        public string[] Fields
        {
            get
            {
                return m.Fields;
            }
        }

        public string ReferenceNumber
        {
            get
            {
                return m.Fields[RefNumIdx];
            }
        }

        public string TokenNumber
        {
            get
            {
                return m.Fields[TokenIdx];
            }
        }

        public string MessageTypeName
        {
            get
            {
                return m.Fields[CmdTypeIdx];
            }
        }

        /// <summary>
        /// Holds the parsed command number after the first successful parse.
        /// </summary>
        PositouchTransType? _transType = null;
        public PositouchTransType TransType
        {
            get
            {
                if (!_transType.HasValue)
                {
                    int num;
                    // The command field is "&UM" followed by a number, so "&UM4" gives 4 once the
                    // first three characters are skipped.
                    if (int.TryParse(m.Fields[CmdTypeIdx].Substring(3), out num))
                        _transType = (PositouchTransType)num;
                }
                return _transType.Value;
            }
        }

        public int TransSubtype
        {
            get
            {
                int result;
                // A non-numeric subtype reads as 0, which clears every flag below.
                if (!int.TryParse(Fields[TransSubtypeIdx], out result)) return 0;
                return result;
            }
        }

        /// <summary>
        /// Bit 0x01; a subtype of 33 (0x21) sets both this bit and the multi-thread bit 0x20.
        /// </summary>
        public bool AllowPartial
        {
            get
            {
                //partial authorization bit
                return (TransSubtype & 0x01) != 0;
            }
        }

        public bool MultiThreadMode
        {
            get
            {
                //multi-thread mode bit
                return (TransSubtype & 0x20) != 0;
            }
        }

        public PCCRequestBase(IMessage rawmsg)
        {
            m = (PCCMessage)rawmsg;
        }

        public int TerminalNumber
        {
            get
            {
                // The terminal-operator field holds a four-digit terminal followed by a four-digit
                // employee, so "00120045" gives terminal 12 and employee 45.
                return System.Convert.ToInt32(m.Fields[TermOpIdx].Substring(0, 4));
            }
        }

        public int EmployeeNumber
        {
            get
            {
                return System.Convert.ToInt32(m.Fields[TermOpIdx].Substring(4, 4));
            }
        }


        public decimal Amount
        {
            get
            {
                return System.Convert.ToDecimal(m.Fields[TransAmountIdx]);
            }
        }

        public decimal TipAmount
        {
            get
            {
                string tips = m.Fields[TipAmountIdx];
                // A missing tip, empty or "*", counts as 0, so an amount of 10.00 totals 10.00
                // with no tip and 12.00 with a tip of 2.00.
                if (tips.Length == 0 || tips == "*") return 0;
                return decimal.Parse(tips);
            }
        }

        public decimal TotalAmount
        {
            get
            {
                return Amount + TipAmount;
            }
        }

        public PCCMessage RawMessage
        {
            get
            {
                return m;
            }
        }

        IMessage IPosRequest.RawMessage
        {
            get
            {
                return m;
            }
        }

        string IPosRequest.StoreNumber
        {
            get
            {
                return this.TerminalNumber.ToString();
            }
        }

        public virtual void PurgeSensitiveData()
        {
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public virtual int GetCacheHashCode()
        {
            // Unless a derived class overrides these, cache identity is the instance itself, so
            // two requests with equal fields count as different cache entries.
            return this.GetHashCode();
        }

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public virtual bool CacheEquals(IPosRequest other)
        {
            return object.ReferenceEquals(this, other);
        }

        public virtual POSRequest CreateFCCRequest()
        {
            //positouch client mapping
            PosiTouchPOSRequest esrr = new PosiTouchPOSRequest();

            //fill in basic fields common to all requests
            esrr.AllowPartial = "Y";
            esrr.ChargeAmount = TotalAmount;

            esrr.PosiTouchRequestID = ReferenceNumber;
            esrr.KeepOriginalAuth = true;

            // Gratuity, void and void credit refer back by reference number; other types prefer
            // the token and fall back to the reference number when the token is empty.
            if (TransType == PositouchTransType.Gratuity ||
                TransType == PositouchTransType.Void ||
                TransType == PositouchTransType.VoidCredit) //void credit does not include token number
            {
                esrr.PosiTouchOriginalRequestID = ReferenceNumber;
            }
            else
            {
                esrr.PosiTouchOriginalRequestID = string.IsNullOrEmpty(TokenNumber) ? ReferenceNumber : TokenNumber;
            }

            esrr.PosiTouchRequestType = TransType;
            //need card data or token data
            if (!string.IsNullOrEmpty(m.Fields[Track2Idx]))
            {
                //hand-keyed if positouch doesn't include the basic swipe format
                if (m.Fields[Track2Idx].Contains('='))
                {
                    esrr.CardNumber = CAPMSUtilities.ExtractCardNumber(m.Fields[Track2Idx]);
                    esrr.ExpiryDate = CAPMSUtilities.ExtractExpirationExpMMYY(m.Fields[Track2Idx]);
                }
            }
            else if (!string.IsNullOrEmpty(m.Fields[ExpDateIdx]))
            {
                esrr.ExpiryDate = m.Fields[ExpDateIdx];
            }

			if(m.Fields.Length > CVVorPINBlock && !string.IsNullOrEmpty(m.Fields[CVVorPINBlock]))
			{
				// Media type 5 marks debit, so field 20 is a PIN block for debit and a card
				// verification number otherwise.
				if(m.Fields[1] == "5")//media type=debit
					esrr.pinBlock = m.Fields[CVVorPINBlock];
				else
					esrr.CvNumber = m.Fields[CVVorPINBlock];
			}


			esrr.RequestType = Utilities.ConvertPosiTouchRequestType(TransType);

            esrr.TipAmount = TipAmount;
            esrr.InvoiceNumber = m.Fields[InvoiceNumberIdx];

            // Terminal and store ids come from configuration keyed by the private label field, not
            // from the message.
            PosiTouchStoreIDConfig storeConfig = PosiTouchStoreIDConfigMap.GetPosiTouchConfig(m.Fields[PrivateLabelFlagIdx]);
			esrr.TerminalId = storeConfig.TerminalID;
			esrr.StoreId = storeConfig.StoreID;

            //set client environment string
            Assembly a = Assembly.GetExecutingAssembly();
            esrr.ClientEnvironment = "PosiTouch " + a.GetName().Version.ToString();

            //set operation mode.
            string operationMode = WelsaLor.Utilities.ConfigurationManagerEx.GetStringSetting(
                "operationMode", "standalone");

            // Outside the default standalone mode, the four terminal digits become the workstation
            // id; a configured client name further down overrides this.
            if (operationMode != "standalone")
            {
                //set workstation to terminal
                esrr.WorkstationId = m.Fields[TermOpIdx].Substring(0, 4);
            }

            /* Application extensions */
            esrr.RegisterNumber = m.Fields[TermOpIdx].Substring(0, 4);
            // Derived classes can replace this value; the credit message sets its own code after
            // calling here.
            esrr.MerchantReferenceCode = m.Fields[TransDateIdx] + "-" + m.Fields[TransTimeIdx];

            //set VerbalAuthCode
            if (_transType == PositouchTransType.PostAuth)
            {
                // This reads the cached _transType field directly; it is already set because
                // TransType was read above.
                esrr.VerbalAuthCode = m.Fields[AuthNumIdx];
            }

            // Client settings are looked up by the four terminal digits; when no entry is found,
            // the values set earlier stay.
            PositouchClientConfig pmc = PositouchClientConfigMap.GetPosiTouchClientConfig(m.Fields[TermOpIdx].Substring(0, 4));
            if (pmc != null)
            {
                if (!string.IsNullOrEmpty(pmc.ClientName))
                {
                    esrr.WorkstationId = pmc.ClientName;
                }
                if (!string.IsNullOrEmpty(pmc.LaneID))
                {
                    int tmp;
                    // A lane id that is not an integer is ignored.
                    if (Int32.TryParse(pmc.LaneID, out tmp))
                    {
                        ((MessageBase)esrr).LaneId = tmp;
                    }
                }
            }
            esrr.ReceiptFormat = (ReceiptDataFormat)(-1); // no receipts in positouch
            return esrr;
        }

        public virtual POSRequest GetFollowupRequest()
        {
            if (TransType == PositouchTransType.TipAdjust)
            {
                //tip adjust: generate a gratuity with same fields
                PosiTouchPOSRequest esrr = CreateFCCRequest() as PosiTouchPOSRequest;
                // The follow-up is a full new conversion relabelled as a secondary gratuity; every
                // other transaction type has no follow-up and gets null.
                esrr.PosiTouchRequestType = PositouchTransType.Gratuity;
                esrr.RequestType = POSRequestType.Secondary;
                return esrr;
            }
            else return null;
        }
    }

    /// <summary>
    /// Wraps commands the service does not handle, so they can be answered with a not-supported
    /// reply.
    /// </summary>
    public class PCCUnsupportedRequest : PCCRequestBase, IUnsupportedRequest, IPosRequest
    {
        private string _errorMessage;

        public PCCUnsupportedRequest(IMessage rawmsg)
            : base(rawmsg)
        {
        }

        public override PosMessageType MessageType
        {
            get { return PosMessageType.Unsupported; }
        }

        public IPosResponse GetResponse()
        {
            return new PCCNotSupportedReply(this);
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }

        public string RequestType
        {
            get { return m.Fields[CmdTypeIdx]; }
        }

        /// <summary>
        /// Because the class lists IPosRequest again, reading the store number through the
        /// interface gives null here instead of the base class's terminal number.
        /// </summary>
        string IPosRequest.StoreNumber
        {
            get { return null; }
        }
    }
    #endregion
}
