/*
 * Lists the cards recorded for a check. It sends a CardLookup request with user data
 * "%RVC-opentime-check%", splits the response's user data on '|', and replies with a count
 * followed by pairs. For example, "A-1|B-2" gives "2[FS]A[RS]1[GS]B[RS]2", while an empty first
 * entry gives "0". Entries without a '-' add nothing but are still followed by "[GS]".
 */
using System;
using WelsaLor;

namespace OperaServiceLibrary
{
	public class IslCcLookupRequest:Request
	{
		

		public string RevenueCenter { get; set; }
		public string CheckNumber { get; set; }
		public string CheckOpenTime { get; set; }
		


		public override string ProcessMessage (InputBase ib)
		{
			POSRequest prq;
			POSResponse prsp;
			prq = new POSRequest();

			prq.RequestType = POSRequestType.CardLookup;

			prq.UserData = "%" + this.RevenueCenter + "-" + this.CheckOpenTime + "-" + this.CheckNumber + "%"; ;
			prsp = ib.RunRequest(prq);

			string[] retVals = prsp.UserData.Split('|');

			string retVal = this.GetHeader();
			retVal += this.Type + FS;

			retVal += string.IsNullOrEmpty(retVals[0]) ? "0" : retVals.Length + "[FS]";

			if (!string.IsNullOrEmpty(retVals[0]))
			{
				for (int idx = 0; idx < retVals.Length; idx++)
				{
					string[] parts = retVals[idx].Split('-');
					if (parts.Length > 1)
						retVal += parts[0] + "[RS]" + parts[1];
					if (idx < retVals.Length - 1)
						retVal += "[GS]";
				}
			}

			return TerminateReponse(retVal);
		}
    }
}
