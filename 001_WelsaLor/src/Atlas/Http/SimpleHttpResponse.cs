/*
 * Builds an HTTP/1.x response on a stream the caller supplies. The constructor takes the HTTP
 * version from the request and wraps the stream in a UTF-8 writer with no byte-order mark and CRLF
 * line endings. Callers set the status, headers, content type and body, then call WriteHeaders
 * once to send the status line, the headers and a blank line. They then call End, which flushes
 * that text and writes the body bytes straight to the stream.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Mime;
using System.Text;

namespace Atlas.Http
{
    public class SimpleHttpResponse
    {
        /// <summary>
        /// Set by WriteHeaders; once true, CheckHeadersWritable throws, so setting StatusCode or
        /// calling WriteHeaders again fails.
        /// </summary>
        private bool _wroteHeaders;
        private int _httpVersionMajor;
        private int _httpVersionMinor;
        /// <summary>
        /// The constructor adds charset UTF-8 to this value, so by default it serializes as
        /// "text/plain; charset=UTF-8".
        /// </summary>
        private ContentType _contentType = new ContentType("text/plain");
        private readonly Stream _s;
        /// <summary>
        /// Carries only the status line and headers; body bytes go to _s directly, so End must
        /// flush this writer first to keep header text ahead of the body.
        /// </summary>
        private readonly StreamWriter _sw;
        private readonly SimpleHttpRequest _req;
        private NameValueCollection _headers;

        private string _statusCode;
        private byte[] _responseBody = EmptyResponse;
        /// <summary>
        /// Set when WriteHeaders emits a Content-Length header; End closes the stream only when
        /// this is false.
        /// </summary>
        private bool _sawContentLength;
        private bool _wrote_end;

        public SimpleHttpRequest Request 
        { 
            get { return _req; }
        }

        public int HttpVersionMajor
        {
            get
            {
                return _httpVersionMajor;
            }
            set
            {
                Debug.Assert(value == 1);
                _httpVersionMajor = value;
            }
        }

        public int HttpVersionMinor
        {
            get
            {
                return _httpVersionMinor;
            }
            set
            {
                Debug.Assert(value == 0 || value == 1);
                _httpVersionMinor = value;
            }
        }

        public bool HeadersSent
        {
            get
            {
                return _wroteHeaders;
            }
        }

        public NameValueCollection Headers
        {
            get
            {
                return _headers;
            }
        }

        public ContentType ContentType
        {
            get
            {
                return _contentType;
            }
            set
            {
                _contentType = value;
            }
        }

        public string StatusCode
        {
            get
            {
                return _statusCode;
            }
            set
            {
                this.CheckHeadersWritable();
                _statusCode = value;
            }
        }

        private void CheckHeadersWritable()
        {
            if (_wroteHeaders)
                throw new InvalidOperationException("Already wrote headers!");
        }

        static readonly byte[] EmptyResponse = new byte[0];

        public byte[] ResponseBody 
        {
            get 
            {
                return _responseBody;
            }
            set 
            {
                _responseBody = value;
                // Keeps the header in step with the body: a 5-byte array sets Content-Length to
                // "5". A null value throws here.
                this.ContentLength = _responseBody.Length;
            }
        }

        public long ContentLength
        {
            get
            {
                // A missing header reads as 0; a non-numeric header value makes long.Parse throw.
                return long.Parse(_headers["Content-Length"] ?? "0");
            }
            set
            {
                _headers["Content-Length"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        public SimpleHttpResponse (SimpleHttpRequest request, Stream outputStream)
        {
            _req = request;
            _s = outputStream;
            _sw = new StreamWriter (_s, new UTF8Encoding (false));
            // HTTP header lines end in CRLF whatever the platform default is.
            _sw.NewLine = "\r\n";
            _headers = new NameValueCollection();
            // The setters assert, in debug builds only, that the version is 1.0 or 1.1.
            this.HttpVersionMajor = request.HttpVersionMajor;
            this.HttpVersionMinor = request.HttpVersionMinor;
            this.ContentType.CharSet = "UTF-8";
        }

        private NameValueCollection MergeHeaders(NameValueCollection newHeaders)
        {
            if (newHeaders == null || newHeaders.Count == 0)
                return _headers;

            if (_headers.Count == 0)
            {
                // The caller's collection itself becomes the stored headers, so later
                // ContentLength writes go into it.
                _headers = newHeaders;
            }
            else
            {
                foreach (var header in newHeaders)
                {
                    // The indexer replaces any stored value under the same key, so added headers
                    // win.
                    _headers[(string) header] = newHeaders[(string) header];
                }
            }

            return _headers;
        }

        public void WriteHeaders(string statusCode, string statusMessage, NameValueCollection add_headers)
        {
            this.CheckHeadersWritable();
            _wroteHeaders = true;
            _statusCode = statusCode;
            _sw.WriteLine("HTTP/{0}.{1} {2} {3}", this.HttpVersionMajor, this.HttpVersionMinor, statusCode, statusMessage);

            var headers = this.MergeHeaders(add_headers);

            bool sawContentType = false;
            if (headers != null && headers.Count > 0)
            {
                foreach (string header in headers)
                {
                    // A header named Content-Type in any letter case suppresses the fallback
                    // below.
                    if (!sawContentType && StringComparer.OrdinalIgnoreCase.Equals (header, "Content-Type"))
                        sawContentType = true;
                    else if (!_sawContentLength && StringComparer.OrdinalIgnoreCase.Equals(header, "Content-Length"))
                        _sawContentLength = true;
                    _sw.WriteLine("{0}: {1}", header, headers[header]);
                }
            }
            
            // Adds the ContentType property as a fallback; setting the property to null leaves the
            // header out.
            if (!sawContentType && this.ContentType != null) 
            {
                _sw.WriteLine("{0}: {1}", "Content-Type", this.ContentType.ToString());
            }

            // The empty line ends the header block.
            _sw.WriteLine();
        }

        public void End()
        {
            // Repeated calls do nothing.
            if (_wrote_end)
                return;

            // Ignores Content-Length header :/
            _sw.Flush();
            var data = this.ResponseBody;
            if (data.Length > 0)
                _s.Write (data, 0, data.Length);
            _s.Flush();
            _wrote_end = true;
            // With no Content-Length, closing the stream is what marks the end of the body for the
            // client.
            if (!_sawContentLength)
                _s.Close();
        }
    }
}
