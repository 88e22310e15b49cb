/*
 * Sends a follow-up that updates device data on a transaction. When RequestId is empty, it is
 * first obtained through a reference-code lookup using the JS token and merchant id. An
 * UpdateDeviceData request then carries the "ED" entry of the EMSR data and the signature. The
 * reply ends with the return code built from that update's response.
 */
using WelsaLor;

namespace OperaServiceLibrary
{
	public class IslFollowup:Request
	{
		public string RequestId { get; set; }
		public string EmsrData { get; set; }
		public string SigData { get; set; }
		public string JsToken { get; set; }


		public override string ProcessMessage (InputBase ib)
		{
			if (string.IsNullOrEmpty(RequestId))
			{
				POSRequest prr = new POSRequest();
				prr.RequestType = POSRequestType.AuthorizationReferenceCode;

				prr.MerchantReferenceCode = Request.LookupReferenceCode(this.JsToken, null, null, this.MerchantId);
				// Overwriting the property makes the looked-up id the one used by the update
				// request below.
				RequestId = ib.RunRequest(prr).RequestId;
			}
			EmsrDict emsr = new EmsrDict(EmsrData);


			POSRequest prq = new POSRequest()
			{
				RequestType = POSRequestType.UpdateDeviceData,
				RequestId = RequestId,
				MerchantReferenceCode = " ",
				ChargeAmount = 0,
				InvoiceNumber = "0",
				Pos_chipData = emsr["ED"],
				SigData = SigData,
				StoreId = this.StoreId,
				TerminalId = this.TerminalId,
				ClientEnvironment = ClientEnvironment
			};

			POSResponse prsp = ib.RunRequest(prq);


			string retVal = this.GetHeader();

			retVal += this.SequenceNumber + " ISLFOLLOWUP<FS>";
			retVal += Request.MakeReturnCode(prsp);
			return TerminateReponse(retVal);
		}
	}
}
