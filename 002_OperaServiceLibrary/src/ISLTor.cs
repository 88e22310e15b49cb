using System.Text;
using System.Threading;
using WelsaLor;
using WelsaLor.Utilities;

namespace OperaServiceLibrary
{
    /// <summary>
    /// This is a custom addition.
    /// It allows external systems to issuing void requests
    /// to the ISL PAY2 system.
    /// 
    /// It allows the authorization header requestID to be returned in the response
    /// of the initial purchase transaction.  It is stored in the 
    /// UserData dataset.  On the next transaction, UserData is examined
    /// to find any previous transactions against this check.  The last
    /// one is assumed to be the last, and if a corresponding RequestID
    /// can be found, then a void transaction is sent.
    /// 
    /// The requestID is never stored permanently, never in a file, and
    /// is lost when the system is powered off.  Therefore, the first transaction
    /// is _required_ to have a 0 on the end of it's CheckNumber and a 
    /// 6 as the transaction type (Get RequestID).  This, if it processes,
    /// returns the requestID in such a way that the external system can store it,
    /// to be used as an authentication token on a void message.
    /// 
    /// </summary>
    public class ISLTor : Request
    {
        string uniqueID;

        public override string ProcessMessage( InputBase ib )
        {
            IslDatabaseAccess da = new IslDatabaseAccess();
            string requestID = null;
            // Polls for up to about 20 seconds, once a second, for the stored request ID before
            // giving up.
            for ( int i = 0 ; i < 20 ; ++i ) 
            {
                requestID = da.GetRequestIDFromUserData( uniqueID );
                if ( string.IsNullOrEmpty( requestID ) )
                {
                    Thread.Sleep( 1000 );
                }
                else
                {
                    break;
                }
            }

            if ( !string.IsNullOrEmpty( requestID ) )
            {
                POSRequest pRequest = new POSRequest()
                {
                    RequestType = POSRequestType.Void,
                    RequestId = requestID,
                    RegisterNumber = GetRegisterNumber(),
                    ClientEnvironment = ClientEnvironment,
                    MerchantReferenceCode = uniqueID
                };
                var pResp = ib.RunRequest( pRequest );

                StringBuilder sb = new StringBuilder( GetHeader() );
                sb.Append( Type ).Append( FS );
                sb.Append( Request.ResponseStatus( pResp ) ).Append( FS );
                sb.Append( Request.Message( pResp ) ).Append( FS );
                return Request.TerminateReponse( sb.ToString() );
            }
            else
            {
                StringBuilder sb = new StringBuilder( GetHeader() );
                sb.Append( Type ).Append( FS );
                // Status "2" with "Can't find request" is sent when no request ID turns up in
                // time.
                sb.Append( "2" ).Append( FS );
                sb.Append( "Can't find request" ).Append( FS );
                return Request.TerminateReponse( sb.ToString() );
            }
           
        }

        /*<premstring>
        0ISL_TOR
        1uniqueId
        */
        public static Request Parse( string[] inputInformation, LogEntry log )
        {
            int index = 0;
            ISLTor req = new ISLTor();
            req.Type = inputInformation[index++];
            req.uniqueID = inputInformation[index++];
            return req;
        }

    }
}
