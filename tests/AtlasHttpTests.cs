using System;
using System.IO;
using System.Net;
using System.Text;
using Atlas.Http;
using Xunit;

namespace Tests
{
    public class AtlasHttpTests : IDisposable
    {
        readonly HttpServer _server = new HttpServer(IPAddress.Loopback, 0);

        public AtlasHttpTests()
        {
            _server.Request += ctx =>
            {
                var req = ctx.Request;
                string text = req.HttpMethod + " " + req.Url.AbsolutePath + " b=" + req.QueryString["b"] + " body=" + Encoding.UTF8.GetString(req.Body);
                ctx.Response.ResponseBody = Encoding.UTF8.GetBytes(text);
                ctx.Response.WriteHeaders("200", "OK", null);
                ctx.Response.End();
            };
            _server.Start();
        }

        public void Dispose()
        {
            _server.Stop();
        }

        string Send(string method, string pathAndQuery, string body)
        {
            var wr = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + _server.LocalPort + pathAndQuery);
            wr.Method = method;
            wr.Timeout = wr.ReadWriteTimeout = 5000;
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                wr.ContentLength = data.Length;
                using (var s = wr.GetRequestStream())
                    s.Write(data, 0, data.Length);
            }
            using (var rsp = (HttpWebResponse)wr.GetResponse())
            using (var r = new StreamReader(rsp.GetResponseStream()))
            {
                Assert.Equal(HttpStatusCode.OK, rsp.StatusCode);
                return r.ReadToEnd();
            }
        }

        [Fact]
        public void GetPassesTheQueryString()
        {
            Assert.Equal("GET /opi b=two body=", Send("GET", "/opi?a=1&b=two", null));
        }

        [Fact]
        public void PostPassesTheBody()
        {
            Assert.Equal("POST /opi b= body=<req amount=\"1.00\"/>", Send("POST", "/opi", "<req amount=\"1.00\"/>"));
        }
    }
}
