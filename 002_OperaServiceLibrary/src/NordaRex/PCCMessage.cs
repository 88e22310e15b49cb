namespace OperaServiceLibrary.NordaRex
{
    using System;
    using System.Text;
    using System.Xml.Serialization;
    using WelsaLor;


	/// <summary>
	/// Handles all positouch requests and replies.
	/// </summary>
    public class PCCMessage : IStreamMessage
	{
		/// <summary>
		/// Only stored here. Nothing in this class assigns or checks it.
		/// </summary>
		long _traceId;

		/// <summary>
		/// An id that (maybe) uniquely identifies a message
		/// for trace logging.
		/// </summary>
		[XmlIgnore]
		public long TraceId
		{
			get { return _traceId; }
			set { _traceId = value; }
		}
	
		/**********************************
		 * Indexes to message fields.*/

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

		/*
		 * Both requests and replies are parsed into an array of field strings.
		 * The 1st field gives the "command type".
		 */
		string[] _fields;

        // Optional sanitized version of _fields used to redact unneccessary customer 
        // identification information contained in the original message
        private bool _isSanitized;
        private PCCMessage _sanitized;
        private static int _seqnum = 0;

		public PCCMessage SanitizedVersion
        {
            get { return _sanitized; }
            set { _sanitized = value; }
        }

        public bool IsSanitized
        {
            get { return _isSanitized; }
            set { _isSanitized = value; }
        }

        public PCCMessage Clone()
        {
            return Clone(false);
        }

        public PCCMessage Clone(bool sharePerfData)
        {
            // MemberwiseClone shares the sanitized version and the source stream with the
            // original. Only the field array is copied, so edits to the clone's fields do not
            // reach the original.
            PCCMessage clone = (PCCMessage)MemberwiseClone();
            if (clone._fields != null)
                clone._fields = (string[])clone._fields.Clone();

            return clone;
        }

        public PCCMessage(string[] fields)
        {
            _fields = fields;
        }

        public PCCMessage CreateReply(string[] fields)
        {
            return new PCCMessage(fields);
        }

        public bool IsBogus
        {
            get { return false; }
        }
        
		public string[] Fields
		{
			get
			{
				return _fields;
			}
			set
			{
				_fields = value;
			}
		}

        static string AdjustField(string s)
        {
            // Null or empty becomes "*" so the field still holds its position between separators.
            // The reader turns a lone "*" back into an empty string.
            if (string.IsNullOrEmpty(s)) return "*";
            else if (s.IndexOf(' ') > 0)
            {
                // Spaces would split the field on the wire. The reader turns each underscore back
                // into a space.
                return s.Replace(' ', '_');
            }
            return s;
        }

        /// <summary>
        /// Fields now allow internal whitespace. This contradicts the field delimiter rules since there's
        /// no escape character. The alternative of quoting a field would be more complicated on the
        /// receiving end. As a compromise the whitespace within the field itself is converted to underscore
        /// for transmission.
        /// </summary>
        private string[] GetAdjustedFields()
        {
            // With no fields the packet is only the line terminator.
            if (_fields == null) return new string[0];
            return Array.ConvertAll(_fields, AdjustField);
        }

        #region IMessage Members

        public byte[] GetPacket()
        {
            // CR ends a message in the reader. Encoding.ASCII turns any non-ASCII character into
            // '?'.
            string txt = String.Join(" ", GetAdjustedFields()) + "\r\n";
            return Encoding.ASCII.GetBytes(txt);
        }

        public MessageProtocolType ProtocolType
        {
            get { return MessageProtocolType.PCCMessage; }
        }

        int IMessage.ProtocolVariantId
        {
            get { return 0; }
        }

        string IMessage.ProtocolVariantName
        {
			get { return string.Empty; }
        }

		IMessageStream _sourceStream;
        /// <summary>
        /// The stream from which the message was received; set to null
        /// to indicate that the send action should automatically find
        /// a suitable stream for transmission.
        /// </summary>
        public IMessageStream SourceStream
        {
            get { return _sourceStream; }
			set { _sourceStream = value; }
        }

        public bool RetransmitFlag
        {
            get
            {
                return false;
            }

            // Assignments are discarded, so this message never reports itself as a retransmission.
            set { }
        }

        public bool IsComplete
        {
            get { return _fields != null && _fields.Length!=0; }
        }

        public string Id
        {
            get { return "PositouchCA"; }
        }

        public byte AppSeqNumber
        {
            get { return 0; }
        }

        public int TerminalNumber
        {
            get { return 0; }
        }

        public string InterfaceName
        {
            get { return "PCC"; }
        }

        public string RemoteHost
        {
            // Requires SourceStream to be set, otherwise this throws.
            get { return _sourceStream.RemoteHost; }
        }

        public void SendReply(IMessage reply)
        {
			_sourceStream.SendMessage(reply);
        }

        public string GetTraceString()
        {
            // Raw fields are printed only from a copy marked sanitized. Other messages defer to
            // their sanitized copy, or print a fixed placeholder so card data never reaches the
            // trace.
            if (IsSanitized == true)
            {
                return String.Join(" ", GetAdjustedFields());
            }
            else
            {
                if (SanitizedVersion != null)
                    return SanitizedVersion.GetTraceString();
                else
                    return "Unsanitized_Packet_Redacted";
            }
        }

        bool IMessage.DisableCaching
        {
            get { return false; }
        }

        IMessage IMessage.GetRetransmitVersion()
        {
            return this;
        }

        #endregion

        public string RawMessage
        {
            get
            {
                //Rebuild the field array but replace any empty or null strings with an asterisk, as
                //PosiTouch doesn't like it so.
                string[] fields = _fields == null ? null : _fields.Clone() as string[];

                if (fields == null)
                {
                    return string.Empty;
                }
                else
                {
                    for (int i = 0; i < fields.Length; i++)
                    {
                        if (string.IsNullOrEmpty(fields[i]))
                        {
                            fields[i] = "*";
                        }
                    }

                    return String.Join(" ", fields);

                }
            }
        }

    }
}
