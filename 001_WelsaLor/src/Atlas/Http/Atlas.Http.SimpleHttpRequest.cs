/*
 * Holds one parsed HTTP request as filled in by HttpServer's connection handler, with lazily
 * parsed Content-Type and body encoding.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net.Mime;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography;

namespace Atlas.Http
{
   /// <summary>
   /// Class for managing an HTTP request.
   /// </summary>
   public class SimpleHttpRequest
   {
      public string HttpMethod;
      public string RawUrl;
      public int HttpVersionMajor;
      public int HttpVersionMinor;       
      public Uri Url;
      public NameValueCollection QueryString;
      public NameValueCollection Headers;
      public byte[] Body;

      ContentType _contentTypeHeader;
      Encoding _encoding;
      Encoding _responseEncoding;

      /// <summary>
      /// Parsed on first use and cached. A missing header returns null; a malformed one also yields
      /// null and is not cached, so it is parsed again on each call. Requires Headers.
      /// </summary>
      public ContentType ContentTypeHeader
      {
         get
         {
            if (this._contentTypeHeader == null)
            {
               string contentType = this.Headers["Content-Type"];
               if (contentType == null)
                  return null;

               try
               {
                  this._contentTypeHeader = new ContentType(contentType);
               }
               catch
               {
               }
            }

            return this._contentTypeHeader;
         }
      }

      public string ContentType
      {
         get
         {
            ContentType ct = this.ContentTypeHeader;
            if (ct == null)
               return null;
            return ct.MediaType;
         }
      }

      /// <summary>
      /// UTF-8 when Content-Type or its charset is absent. An unknown charset gives null, which is
      /// not cached, so callers must handle null.
      /// </summary>
      public Encoding GetEncodingForRequestBody()
      {
         if (this._encoding == null)
         {
            ContentType ct = this.ContentTypeHeader;
            if (ct == null || String.IsNullOrEmpty(ct.CharSet))
            {
               this._encoding = Encoding.UTF8;
            }
            else
            {
               this._encoding = GetEncodingForCharset(ct.CharSet);
            }
         }

         return this._encoding;
      }

      /// <summary>
      /// Returns a new stream over Body on each call, or Stream.Null when there is no body.
      /// </summary>
      public Stream GetBodyStream()
      {
         byte[] body = this.Body;
         if (body == null)
            return Stream.Null;

         return new MemoryStream(body);
      }

      public static Encoding GetEncodingForCharset(string charsetName)
      {
         if (String.IsNullOrEmpty(charsetName))
            return Encoding.UTF8;

         try
         {
            return Encoding.GetEncoding(charsetName);
         }
         catch (ArgumentException)
         {
            return null;
         }
      }
   }
}
