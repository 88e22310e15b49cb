/*
 * Decides whether a request needs a charge amount: true for every request type except the
 * follow-on inquire, withdraw-from-store-fund and deposit-to-store-fund types.
 */
using WelsaLor;

namespace OperaServiceLibrary
{
	class RequestProcessorUtilities
	{
		public static bool DoesSynolixRequestNeedChargeAmount(POSRequest req)
		{
	      return (req.RequestType != POSRequestType.FollowonAlphaPayAccount_Inquire &&
		          req.RequestType != POSRequestType.FollowonAlphaPayWithdrawFromStoreFund &&
		          req.RequestType != POSRequestType.FollowonAlphaPayDepositToStoreFund);
		}
		
	}
}
