/*
 * Attaches signature and chip data to an existing transaction, identified by FCCID, and replies
 * with 1 for success or 2 for failure. Parse fills the fields from positional input.
 * ProcessMessage first sends an UpdateSignature request when signature data is present. It then
 * looks up the existing transaction and, if its decision is "A", sends an UpdateDeviceData
 * request, using the stored chip and signature data wherever the incoming values are empty. If
 * either request returns error code "100", the reply is success. Without an FCCID no request is
 * sent and the reply is always 2.
 */
using System;
using WelsaLor;
using WelsaLor.Meta;

namespace OperaServiceLibrary
{
	[Serializable]
	[MessageStructureAttribute("ISLFOLLOWUP2")]
	public class ISLFOLLOWUP2:Request
	{
		private string _FCCID;
		private string _rvc;
		private string _checkNum;
		private string _tcData;
		private string _sigData;
		private string _jsToken;

		[FieldNameAttribute(WireName="FCCID")]
		public string FCCID
		{
			get { return _FCCID; }
			set { _FCCID = value;}
		}

		[FieldNameAttribute(WireName = "RVC")]
		public string RVC
		{
			get { return _rvc; }
			set { _rvc = value; }
		}

		[FieldNameAttribute(WireName = "CHECKNUM")]
		public string CheckNum
		{
			get { return _checkNum; }
			set { _checkNum = value; }
		}

		[FieldNameAttribute(WireName = "TCDATA")]
		public string TCDATA
		{
			get { return _tcData; }
			set { _tcData = value; }
		}

		[FieldNameAttribute(WireName = "SIGDATA")]
		public string SIGDATA
		{
			get { return _sigData; }
			set { _sigData = value; }
		}

		[FieldNameAttribute(WireName = "JsToken")]
		public string JsToken
		{
			get { return _jsToken; }
			set { _jsToken = value; }
		}


		public override string ProcessMessage (InputBase ib)
		{
			string retVal;
			bool success = false;
			// An empty or null FCCID skips every request and falls through to the fixed failure
			// reply at the end of the method.
			if (!string.IsNullOrEmpty(this._FCCID))
			{
				if (!string.IsNullOrEmpty(this._sigData))
				{
					POSRequest prq = new POSRequest()
					{
						RequestType = POSRequestType.UpdateSignature,
						RequestId = this._FCCID,
						Pos_chipData = this._tcData,
						SigData = this._sigData,
						StoreId = this.StoreId,
						TerminalId = this.TerminalId,
						ClientEnvironment = ClientEnvironment,
						MerchantReferenceCode = " ",
						ChargeAmount=0,
						InvoiceNumber="0"
					};

					POSResponse prsp = ib.RunRequest(prq);
					// Once success is set it is never cleared, so a later failed device-data
					// update still reports 1.
					if (prsp.ErrorCode == "100")
					{
						success = true;
					}
				}
				// The lookup runs even when the signature update failed or was skipped, so device
				// data can still be pushed on its own.
				POSResponse prs = CAPMSUtilities.GetExstingTransaction(ib, this._FCCID, this);
				if (prs!=null)
				{
					if (prs.Decision == "A")
					{
						POSRequest prq = new POSRequest()
						{
							RequestType = POSRequestType.UpdateDeviceData,
							RequestId = this._FCCID,
							MerchantReferenceCode = " ",
							ChargeAmount = 0,
							InvoiceNumber = "0",
							StoreId = this.StoreId,
							TerminalId = this.TerminalId,
							ClientEnvironment = ClientEnvironment
						};
						// Empty incoming TC data falls back to the stored chip data, and a stored
						// null becomes an empty string, so the request never carries null chip
						// data.
						if (string.IsNullOrEmpty(this._tcData))
						{
							prq.Pos_chipData = prs.ChipData;
							if (prq.Pos_chipData == null)
							{
								prq.Pos_chipData = string.Empty;
							}
						}
						else
						{
							prq.Pos_chipData = this._tcData;
						}

						// Signature data follows the same fallback as chip data: the incoming
						// value, else the stored one, else an empty string.
						if (string.IsNullOrEmpty(this._sigData))
						{
							prq.SigData = prs.SigData;
							if (prq.SigData == null)
							{
								prq.SigData = string.Empty;
							}
						}
						else
						{
							prq.SigData = this._sigData;
						}

						POSResponse prsp = ib.RunRequest(prq);
						if (prsp.ErrorCode == "100")
						{
							success = true;
						}
					}
				}
				
				// Reply layout is the header, then the sequence number followed by "
				// ISLFOLLOWUP2<FS>", then the status field: 1 on success, otherwise 2.
				retVal = this.GetHeader();

				retVal += this.SequenceNumber + " ISLFOLLOWUP2<FS>";
				if (success)
				{
					retVal += "1<FS>";
				}
				else
				{
					retVal += "2<FS>";
				}

				return TerminateReponse(retVal);
			}
			retVal = this.GetHeader();

			retVal += this.SequenceNumber + " ISLFOLLOWUP2<FS>";
			retVal += "2<FS>";
			return TerminateReponse(retVal);
		}


		public static Request Parse(string[] inputInformation, WelsaLor.Utilities.LogEntry log)
		{
			ISLFOLLOWUP2 retVal = new ISLFOLLOWUP2();
			try
			{
				retVal.Type = inputInformation[0];
				retVal.MerchantId = inputInformation[1];
				retVal.FCCID = inputInformation[2];
				retVal.RVC = inputInformation[3];
				retVal.CheckNum = inputInformation[4];
				// Field 5 is parsed as EMSR data and only its "ED" entry is kept as the TC data;
				// the rest of that field is dropped.
				EmsrDict emsr = new EmsrDict(inputInformation[5]);
				retVal.TCDATA = emsr["ED"];
				retVal.SIGDATA = inputInformation[6];
				retVal.JsToken = inputInformation[7];
			}
			catch (Exception ex)
			{
				// Any exception, including an input array shorter than eight fields, is logged and
				// the partly filled request is still returned, so ProcessMessage must cope with
				// null fields.
				log.LogMessage(ex);
			}
			return retVal;
		}
	}
}
