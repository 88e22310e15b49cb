/*
 * Pairs one request with its response, plus the connection's close token, a request logger and an
 * origin flag used by request handlers.
 */
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography;

namespace Atlas.Http
{
   /// <summary>
   /// Class for managing an HTTP request and response.
   /// </summary>
   public class SimpleHttpContext
   {
      /// <summary>
      /// HttpServer sets this to a token cancelled when the connection is disposed.
      /// </summary>
      public CancellationToken ConnectionClosed;

      public SimpleHttpRequest Request;
      public SimpleHttpResponse Response;
      public HttpRequestLogger RequestLogger;
      public bool IsOriginValid;

      public SimpleHttpContext()
      {
      }

      public SimpleHttpContext(SimpleHttpRequest request, SimpleHttpResponse response)
      {
         this.Request = request;
         this.Response = response;
      }
   }

}
