// Stands in for the HttpMachine library (outside code): a small HTTP/1.x request parser. Execute takes the
// bytes as they arrive, split anywhere, and calls the delegate for each request's line, headers, body
// (by Content-Length) and end; several requests may follow one another. It returns the count of bytes it
// took, less than it was given when the input is not a request it can read (chunked bodies included).
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace HttpMachine
{
    public interface IHttpRequestParserDelegate
    {
        void OnMessageBegin(HttpParser parser);
        void OnMethod(HttpParser parser, string method);
        void OnRequestUri(HttpParser parser, string requestUri);
        void OnPath(HttpParser parser, string path);
        void OnQueryString(HttpParser parser, string queryString);
        void OnFragment(HttpParser parser, string fragment);
        void OnHeaderName(HttpParser parser, string name);
        void OnHeaderValue(HttpParser parser, string value);
        void OnHeadersEnd(HttpParser parser);
        void OnBody(HttpParser parser, ArraySegment<byte> data);
        void OnMessageEnd(HttpParser parser);
    }

    public class HttpParser
    {
        private readonly IHttpRequestParserDelegate _handler;
        private readonly List<byte> _line = new List<byte>();
        private bool _inHeaders;
        private long _bodyLeft;

        public int MajorVersion { get; private set; }
        public int MinorVersion { get; private set; }

        public HttpParser(IHttpRequestParserDelegate handler)
        {
            _handler = handler;
        }

        public int Execute(ArraySegment<byte> data)
        {
            int i = data.Offset, end = data.Offset + data.Count;
            while (i < end)
            {
                if (!_inHeaders && _bodyLeft > 0)
                {
                    int n = (int)Math.Min(_bodyLeft, end - i);
                    _handler.OnBody(this, new ArraySegment<byte>(data.Array, i, n));
                    i += n;
                    _bodyLeft -= n;
                    if (_bodyLeft == 0)
                        _handler.OnMessageEnd(this);
                    continue;
                }
                byte b = data.Array[i++];
                if (b != '\n')
                {
                    _line.Add(b);
                    continue;
                }
                string line = Encoding.UTF8.GetString(_line.ToArray()).TrimEnd('\r');
                _line.Clear();
                if (!(_inHeaders ? HeaderLine(line) : RequestLine(line)))
                    return i - 1 - data.Offset;
            }
            return data.Count;
        }

        private bool RequestLine(string line)
        {
            // Empty lines before a request line are allowed.
            if (line.Length == 0)
                return true;
            Match m = Regex.Match(line, @"^(\S+) (\S+) HTTP/(\d)\.(\d)$");
            if (!m.Success)
                return false;
            MajorVersion = int.Parse(m.Groups[3].Value);
            MinorVersion = int.Parse(m.Groups[4].Value);
            string uri = m.Groups[2].Value, path = uri, query = null, fragment = null;
            int at = path.IndexOf('#');
            if (at >= 0)
            {
                fragment = path.Substring(at + 1);
                path = path.Substring(0, at);
            }
            at = path.IndexOf('?');
            if (at >= 0)
            {
                query = path.Substring(at + 1);
                path = path.Substring(0, at);
            }
            _handler.OnMessageBegin(this);
            _handler.OnMethod(this, m.Groups[1].Value);
            _handler.OnRequestUri(this, uri);
            _handler.OnPath(this, path);
            if (query != null)
                _handler.OnQueryString(this, query);
            if (fragment != null)
                _handler.OnFragment(this, fragment);
            _inHeaders = true;
            _bodyLeft = 0;
            return true;
        }

        private bool HeaderLine(string line)
        {
            if (line.Length == 0)
            {
                _inHeaders = false;
                _handler.OnHeadersEnd(this);
                if (_bodyLeft == 0)
                    _handler.OnMessageEnd(this);
                return true;
            }
            int colon = line.IndexOf(':');
            if (colon <= 0)
                return false;
            string name = line.Substring(0, colon), value = line.Substring(colon + 1).Trim();
            if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) && !(long.TryParse(value, out _bodyLeft) && _bodyLeft >= 0))
                return false;
            if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) && !value.Equals("identity", StringComparison.OrdinalIgnoreCase))
                return false;
            _handler.OnHeaderName(this, name);
            _handler.OnHeaderValue(this, value);
            return true;
        }
    }
}
