/*
 * Adds TLS to HttpServer by swapping in a connection handler that wraps the accepted TcpClient's
 * stream in an SslStream. The handshake runs before the base receive loop starts, and every read
 * and response write then goes through the SslStream.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Atlas.Http
{
   public class HttpsServer : HttpServer
   {
      readonly X509Certificate2 _sslCert;

      public HttpsServer(IPAddress listenAddress, int listenPort, X509Certificate2 sslCert)
         : base(listenAddress, listenPort)
      {
         this._sslCert = sslCert;
      }

      protected override HttpServer.HttpConnectionHandler CreateConnectionHandler(TcpClient tcpClient)
      {
         return new HttpsConnectionHandler(this, tcpClient);
      }

      class HttpsConnectionHandler : HttpServer.HttpConnectionHandler
      {
         readonly SslStream _ssl;
         readonly X509Certificate2 _sslCert;

         /// <summary>
         /// The base gets a null Client, so the overrides below are required, since the base I/O
         /// methods use Client.
         /// </summary>
         public HttpsConnectionHandler(HttpsServer owner, TcpClient client)
            : base(owner, null)
         {
            this._ssl = new SslStream(client.GetStream());
            this._sslCert = owner._sslCert;
         }

         /// <summary>
         /// Server handshake with the configured certificate: TLS 1.2 only, no client certificate,
         /// no revocation check.
         /// </summary>
         public override void Start()
         {
            this._ssl.BeginAuthenticateAsServer(
               this._sslCert,
               false,
               SslProtocols.Tls12,
               false,
               this.AuthenticationCompleted,
               null
            );
         }

         /// <summary>
         /// Starts the receive loop only after the handshake succeeds; a failed handshake disposes
         /// the connection.
         /// </summary>
         private void AuthenticationCompleted(IAsyncResult iar)
         {
            try
            {
               this._ssl.EndAuthenticateAsServer(iar);
               this.DoBeginReceive();
            }
            catch
            {
               this.Dispose();
            }
         }

         public override void Dispose()
         {
            this._ssl.Dispose();
            base.Dispose();
         }

         public override IAsyncResult BeginReceive(byte[] buffer, int offset, int count, AsyncCallback cb, object state)
         {
            return this._ssl.BeginRead(buffer, offset, count, cb, state);
         }

         /// <summary>
         /// EndRead returns 0 at end of stream, which DataReceived treats as a closed connection.
         /// </summary>
         protected override int EndReceive(IAsyncResult iar)
         {
            return this._ssl.EndRead(iar);
         }

         public override Stream GetStream()
         {
            return this._ssl;
         }
      }
   }
}
