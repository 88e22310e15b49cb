using System;
using System.Net;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Posts text to a page of one HTTP server (the logging service of Logger's web sink).
    /// </summary>
    public class HttpClient
    {
        private readonly IPAddress address;
        private readonly int port;

        public HttpClient(IPAddress address, int port)
        {
            this.address = address;
            this.port = port;
        }

        public string Post(string page, string body)
        {
            using (WebClient web = new WebClient())
                return web.UploadString(new UriBuilder("http", address.ToString(), port, page).Uri, body);
        }
    }
}
