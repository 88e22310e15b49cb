/*
 * Handles a card authorization message and answers with a CA_RSP record. Parse reads positional
 * fields, and Track2, when set, overrides the parsed card number and expiry. ProcessMessage
 * rejects any expiry other than three special values, then loads earlier transactions for the same
 * token, merchant and check. The first of these becomes prevousAuth, which drives FloorLimit and
 * the reauthorization request. If the amount changed, a Reauthorize request for the cumulative
 * amount is sent and an approved result is saved. If the amount is unchanged, the earlier approval
 * is echoed back. With no earlier transaction, a reference-code authorization is run instead.
 */
using System;
using WelsaLor.Utilities;
using WelsaLor;
using WelsaLor.Meta;
using System.Xml.Serialization;

namespace OperaServiceLibrary
{
	public class IslCaRequest:Request,IMicrosTransactionData
	{
		private string internalCardNumber;
		private string internalExpDate;

		/// <summary>
		/// Stays null until ProcessMessage finds earlier transactions; FloorLimit and
		/// CreateReauthPosRequest read it, so their results depend on that lookup having run first.
		/// </summary>
		IMicrosTransactionData prevousAuth=null;

		public int CardInfoFormat { get; set; }
		public string Track2 { get; set; }
		public string GuestName { get; set; }
		

		/// <summary>
		/// A non-empty Track2 always wins over the stored value; the setter only stores the
		/// fallback used when there is no track data.
		/// </summary>
		public string CardNumber
		{

			get
			{
				if (!string.IsNullOrEmpty(this.Track2))
				{
					return CAPMSUtilities.ExtractCardNumber(Track2);
				}
				return this.internalCardNumber;
			}
			set { internalCardNumber = value; }
		}




		/// <summary>
		/// As with CardNumber, the expiry (MMYY) is taken from Track2 when present, and the set
		/// value is used only when Track2 is empty.
		/// </summary>
		public string ExpDate
		{
			get
			{
				if (!string.IsNullOrEmpty(this.Track2))
				{
					return CAPMSUtilities.ExtractExpirationExpMMYY(Track2);
				}
				return this.internalExpDate;
			}
			set { internalExpDate = value; }
		}

		
		public string IssueNumber { get; set; }
		public string StartDate { get; set; }
		public string Amount { get; set; }
		public string RevenueCenterNumber { get; set; }
		public string CheckNumber { get; set; }
		public string AuthDate { get; set; }
		public string AuthTime { get; set; }
		public string RfidTransaction { get; set; }
		public string RfidCapable { get; set; }
		public string TaxAmount { get; set; }
		public string SecondarySequenceNumber { get; set; }
		public string PartialAuthEnabled { get; set; }
		public string TokenIndicator { get; set; }
		public string Token { get; set; }
		public string AVSCardHolderStreetAddress { get; set; }
		public string AVSCardholderZipCode { get; set; }
		public string CVV2 { get; set; }
		public string CVV2Indicator { get; set; }
		public bool VersionOne { get; set; }
		public string AuthCode { get; set; }
		public string Authamount { get { return this.Amount;} }
		
		[XmlIgnore]
		public BatchedStatus BatchStatus { get; set; }

		

		public string MicrosTokenCardNumber
		{
			get { return this.CardNumber; }
		}


		public string Last4
		{
			get {return CAPMSUtilities.ExtractLast4CharactersFromAString(this.CardNumber);}
		}


		public string RequestID { get; set; }

		/// <summary>
		/// New authorization: the parsed amount plus one, where an unparseable amount counts as 0
		/// (so "25.00" gives 26.00). With an earlier authorization: that authorization's floor
		/// limit minus its authorized amount, for example 26 - 25 = 1. Any result of zero or below
		/// becomes -2, so a limit of 25 against an amount of 25 yields -2.
		/// </summary>
		public decimal FloorLimit
		{
			get
			{
				decimal fl;
				if (prevousAuth == null) //New Authorization
				{
					decimal.TryParse(this.Amount, out fl);
					fl++; //Add one dollar cushion
				}
				else
				{
					decimal originalfloorlimit=prevousAuth.FloorLimit;
					decimal prevauthamnt;
					decimal.TryParse(prevousAuth.Authamount,out prevauthamnt);
					decimal newfloorlimit = originalfloorlimit - prevauthamnt;
					if (newfloorlimit <= 0M)
					{
						 newfloorlimit=-2;
						 
					}
					return newfloorlimit;
				}
				return fl;
			}
		}


		public override string  ProcessMessage (InputBase ib)
		{
			POSRequest prq;
			POSResponse prsp;
			// Set before validation, so even a rejected request carries NewAuthorization.
			BatchStatus=BatchedStatus.NewAuthorization;
			//Message is not supported
			if (ExpDate!=PassThruExpiryDate && ExpDate!=CaptureExpiryDate && ExpDate!=ReturnExpiryDate)
			{
				// Any expiry other than the pass-through, capture and return values, including a
				// real card expiry, gets the reject response and no request is sent.
				return this.GenerateRejectResponse("Unsupported Transaction");
			}
			MicrosDataAccess da = new MicrosDataAccess();
			// All matches are passed to the reauthorization, but only element 0 becomes
			// prevousAuth.
			IMicrosTransactionData [] TransactionsSoFar = da.GetAllExistingTransactionByJSToken_MerchantID_CheckNumber(this);
			if (TransactionsSoFar != null && TransactionsSoFar.Length != 0)
			{
				this.prevousAuth = TransactionsSoFar[0];
			}



			decimal approvedamount=0;
			string fccMessage = String.Empty;
			string requestid = String.Empty;
			string responsestatus = String.Empty;




			if (this.prevousAuth!=null)
			{
				decimal prevamnt;
				decimal newamnt;

				// TryParse turns an unparseable amount into 0, so two unreadable amounts compare
				// equal and take the echo branch.
				decimal.TryParse(this.prevousAuth.Authamount,out prevamnt);
				decimal.TryParse(this.Authamount, out newamnt);

				if (prevamnt!=newamnt)
				{
					// Only a decision of "A" fills the reply fields and saves the transaction;
					// otherwise status, request id and message stay empty and the approved amount
					// stays 0.
					prq = CreateReauthPosRequest(TransactionsSoFar);

					POSResponse prspp = ib.RunRequest(prq);
					if (prspp.Decision == "A")
					{
						this.AuthCode = MakeApprovalCode(prspp);
						approvedamount = prspp.ApprovedAmount;
						fccMessage = Request.Message(prspp);
						requestid = prspp.RequestId;
						responsestatus = Request.ResponseStatus(prspp); ;
						this.RequestID = prspp.RequestId;
						da.SaveMicrosTransaction(this);
					}
				}
				else
				{
					// No request is sent here; the earlier approval code and request id are echoed
					// with status "1", and the approved amount stays 0 if the stored amount does
					// not parse.
					this.AuthCode = this.prevousAuth.AuthCode;
					try
					{
						approvedamount = Decimal.Parse(this.prevousAuth.Authamount);
					}
					catch { }
					fccMessage = "Approved";
					requestid = this.prevousAuth.RequestID;
					responsestatus = "1";
					
				}

			}
			else
			{

				// Only the request type and reference code are set; store, terminal and amount are
				// not passed on this path.
				prq = new POSRequest();

				prq.RequestType = POSRequestType.AuthorizationReferenceCode;
				prq.MerchantReferenceCode = Request.LookupReferenceCode(this.CardNumber,this.RevenueCenterNumber,this.CheckNumber,this.MerchantId);
			
				prsp = ib.RunRequest(prq);
				if (prsp.Decision == "A")
				{
					this.AuthCode = MakeApprovalCode(prsp);
					approvedamount = prsp.ApprovedAmount;
					fccMessage = Request.Message(prsp);
					requestid = prsp.RequestId;
					responsestatus = Request.ResponseStatus(prsp); ;
				}
			}

			/* Build the response */
			CardNumber cn = new CardNumber(this.CardNumber, this.ExpDate, null);
			// Layout: header, then the sequence number with " CA_RSP", an optional secondary
			// sequence, the version (version two only), status, auth code, message, request id, a
			// fixed 3, the approved amount in fixed-point format, two zero fields, token and
			// masked last four (version two only), and two empty trailing fields.
			string retVal = this.GetHeader();
			retVal += this.SequenceNumber + " CA_RSP<FS>";
			if (!string.IsNullOrEmpty(this.SecondarySequenceNumber))
			{
				retVal += this.SecondarySequenceNumber + "[FS]";
			}
			if (!this.VersionOne)
			{
				retVal += this.Version + FS;
			}
			
			retVal += responsestatus + FS;
			retVal += this.AuthCode + FS;
			retVal += fccMessage + FS;
			retVal += requestid + FS;
			retVal += "3<FS>"; //Hardcoded
			retVal += approvedamount.ToString("F") + FS;
			retVal += "0<FS>"; //Hardcoded, FirstAdditionalAmount, we don't use this field
			retVal += "0.00<FS>"; //Hardcoded, SecondAdditionalAmount, we don't use this field
			if (!this.VersionOne)
			{
				retVal += cn.Token + FS;
				retVal += cn.MaskedLastFour + FS;
			}


			retVal += FS;

			retVal += FS;
			return TerminateReponse(retVal);
		}

		#region ErrorResponse
		/// <summary>
		/// Uses the same layout as a normal response, but with status 2, blank auth code and
		/// request id, the error text as the message, the raw request amount instead of a formatted
		/// approved amount, and an empty token field.
		/// </summary>
		private string GenerateRejectResponse(string errormessage)
		{
	
		
			CardNumber cn = new CardNumber(this.CardNumber, this.ExpDate, null);
			string retVal = this.GetHeader();
			retVal += this.SequenceNumber + " CA_RSP<FS>";
			if (!string.IsNullOrEmpty(this.SecondarySequenceNumber))
			{
				retVal += this.SecondarySequenceNumber + "[FS]";
			}
			if (!this.VersionOne)
			{
				retVal += this.Version + FS;
			}

			retVal += "2<FS>";
			retVal += " <FS>";
			retVal += errormessage + FS;
			retVal += " <FS>";
			retVal += "3<FS>"; //Hardcoded
			retVal +=  this.Amount+ FS;
			retVal += "0<FS>"; //Hardcoded, FirstAdditionalAmount, we don't use this field
			retVal += "0.00<FS>"; //Hardcoded, SecondAdditionalAmount, we don't use this field
			if (!this.VersionOne)
			{
				retVal +=  FS;
				retVal += cn.MaskedLastFour+FS;
			}
			retVal += " <FS>";
	
			retVal +=   " <FS>";

			
			return TerminateReponse(retVal);
		}

		#endregion

		/// <summary>
		/// CheckNumber must be set. The method keeps the last four characters before clipping, for
		/// example "123456" becomes "3456"; shorter values go to ClipString unchanged.
		/// </summary>
		private string ClipCheck()
		{
			string checkNumber = this.CheckNumber;
			if (checkNumber.Length > 4)
			{
				checkNumber = checkNumber.Substring(checkNumber.Length - 4);
			}
			StringEx rv = new StringEx(checkNumber );

			return rv.ClipString(4, '0');
		}

		private string MakeApprovalCode(POSResponse prsp)
		{
			// The processor's approval code is used when it is non-null; otherwise the code is
			// "LA" followed by the clipped check number.
			return  prsp.ApprovalCode ?? "LA" + this.ClipCheck();
		}

		/// <summary>
		/// Sums this request's amount with every earlier authorized amount, skipping amounts that
		/// do not parse, so a new 10 with earlier 25 and 5 charges 40. The request id comes from
		/// prevousAuth, which must therefore be non-null. The merchant reference uses only the part
		/// of MerchantId before the first '+'.
		/// </summary>
		protected virtual POSRequest CreateReauthPosRequest(IMicrosTransactionData[] allprevousAuths)
		{
		
			decimal cumulative_amount;
			decimal.TryParse(this.Amount, out cumulative_amount);

			foreach (IMicrosTransactionData p in allprevousAuths)
			{
				try
				{
					cumulative_amount += decimal.Parse(p.Authamount);
				}
				catch { }
			}
			
			POSRequest prq = new POSRequest()
			{
				RequestType = POSRequestType.Reauthorize,
				ChargeAmount = cumulative_amount,
				InvoiceNumber = this.CheckNumber,
				RequestId = prevousAuth.RequestID,
				StoreId = this.StoreId,
				TerminalId = this.TerminalId,
				MerchantReferenceCode = Request.MakeReferenceCode(this.CardNumber, this.RevenueCenterNumber, this.CheckNumber, this.MerchantId.Split('+')[0]),
				RegisterNumber = this.GetRegisterNumber(),
				FloorLimit = this.FloorLimit

			};
			return prq;
		}



		

		/// <summary>
		/// Fields are read strictly in order, and whenever input runs out the partly filled request
		/// is returned. A leading field that is not a version field is taken as the secondary
		/// sequence number. A version field marks version two, which adds the token, AVS and CVV
		/// fields at the end.
		/// </summary>
		public static Request Parse(string[] inputInformation, LogEntry log)
		{
			IslCaRequest islCaRequest = new IslCaRequest();
			try
			{
				int idx = 0;

				islCaRequest.Type = inputInformation[idx++];


				/* First see if we have at secondary sequence number */
				if (inputInformation.Length <= idx + 1)
				{
					// This early check uses idx + 1, so at least two fields must remain after the
					// type; otherwise nothing beyond Type is read.
					return islCaRequest;
				}
				if (!CAPMSUtilities.IsVersionField(inputInformation[idx]))
				{
					islCaRequest.SecondarySequenceNumber = inputInformation[idx++];
					if (inputInformation.Length <= idx + 1)
					{
						return islCaRequest;
					}
				}

				/* look at the version field.  This will tell us if we're working with version one or two */
				if (CAPMSUtilities.IsVersionField(inputInformation[idx]))
				{
					islCaRequest.Version = inputInformation[idx++];
					islCaRequest.VersionOne = false;
				}
				else
				{
					islCaRequest.VersionOne = true;
				}

				if (inputInformation.Length <= idx)
				{
					return islCaRequest;
				}
				islCaRequest.MerchantId = inputInformation[idx++];


				if (inputInformation.Length <= idx)
				{
					return islCaRequest;
				}
				int openfieldformat;
				// An unparseable card-info format becomes 0.
				int.TryParse(inputInformation[idx++], out openfieldformat);

				islCaRequest.CardInfoFormat = openfieldformat;

				if (inputInformation.Length <= idx)
				{
					return islCaRequest;
				}
				islCaRequest.Track2 = inputInformation[idx++];

				if (inputInformation.Length <= idx)
				{
					return islCaRequest;
				}
				islCaRequest.GuestName = inputInformation[idx++];

				if (inputInformation.Length <= idx)
				{
					return islCaRequest;
				}
				islCaRequest.CardNumber = inputInformation[idx++];

				if (inputInformation.Length <= idx)
				{
					return islCaRequest;
				}
				islCaRequest.ExpDate = inputInformation[idx++];

				if (inputInformation.Length <= idx)
				{
					return islCaRequest;
				}
				islCaRequest.IssueNumber = inputInformation[idx++];

				if (inputInformation.Length <= idx)
				{
					return islCaRequest;
				}
				islCaRequest.StartDate = inputInformation[idx++];

				if (inputInformation.Length <= idx)
				{
					return islCaRequest;
				}
				islCaRequest.Amount = inputInformation[idx++];


				if (inputInformation.Length <= idx)
				{
					return islCaRequest;
				}
				islCaRequest.RevenueCenterNumber = inputInformation[idx++];

				if (inputInformation.Length <= idx)
				{
					return islCaRequest;
				}
				// Leading zeros are stripped, so "000123" becomes "123", and an all-zero check
				// number becomes empty.
				islCaRequest.CheckNumber = inputInformation[idx++].TrimStart(new char[]{'0'});

				if (inputInformation.Length <= idx)
				{
					return islCaRequest;
				}
				islCaRequest.AuthDate = inputInformation[idx++];

				if (inputInformation.Length <= idx)
				{
					return islCaRequest;
				}
				islCaRequest.AuthTime = inputInformation[idx++];

				if (inputInformation.Length <= idx)
				{
					return islCaRequest;
				}
				islCaRequest.RfidTransaction = inputInformation[idx++];

				if (inputInformation.Length <= idx)
				{
					return islCaRequest;
				}
				islCaRequest.RfidCapable = inputInformation[idx++];

				if (inputInformation.Length <= idx)
				{
					return islCaRequest;
				}
				islCaRequest.TaxAmount = inputInformation[idx++];

				if (inputInformation.Length <= idx)
				{
					return islCaRequest;
				}
				islCaRequest.PartialAuthEnabled = inputInformation[idx++];
				if (!islCaRequest.VersionOne)
				{
					if (inputInformation.Length <= idx)
					{
						return islCaRequest;
					}
					islCaRequest.TokenIndicator = inputInformation[idx++];

					if (inputInformation.Length <= idx)
					{
						return islCaRequest;
					}
					islCaRequest.Token = inputInformation[idx++];

					if (inputInformation.Length <= idx)
					{
						return islCaRequest;
					}
					islCaRequest.AVSCardHolderStreetAddress = inputInformation[idx++];

					if (inputInformation.Length <= idx)
					{
						return islCaRequest;
					}
					islCaRequest.AVSCardholderZipCode = inputInformation[idx++];

					if (inputInformation.Length <= idx)
					{
						return islCaRequest;
					}
					islCaRequest.CVV2 = inputInformation[idx++];

					if (inputInformation.Length <= idx)
					{
						return islCaRequest;
					}
					islCaRequest.CVV2Indicator = inputInformation[idx++];
				}
			}
			catch (Exception ex)
			{
				// Exceptions, such as an index past the end or a null field, are logged, and the
				// request parsed so far is returned.
				log.LogMessage(ex);
			}
			return islCaRequest;
		}


		public override Request MaskedCloneForLog()
		{
			// MemberwiseClone is shallow, but the sensitive fields are reassigned on the copy, so
			// the live request keeps its unmasked values while the copy has Track2 and the card
			// number masked and a non-empty CVV2 shown as "***".
			IslCaRequest retVal = (IslCaRequest)this.MemberwiseClone();
			retVal.internalCardNumber = Scrubber.MaskTrack2(retVal.internalCardNumber);
			retVal.Track2 = Scrubber.MaskTrack2(retVal.Track2);
			retVal.CVV2 = string.IsNullOrEmpty(retVal.CVV2) ? retVal.CVV2 : "***";
			return retVal;
		}
	}
}
