/*
 * Serves the same JSON handling over HTTPS. The constructor normalizes a certificate thumbprint
 * from config, and CreateHttpServer finds that certificate in the local machine's personal store
 * and binds an HttpsServer to the SSL port.
 */
using MsrLib.Logging;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Atlas.Http
{
    class FCCSslServer : FCCServer
    {
        protected readonly int      _sslPort;
        protected readonly string   _sslCert;

        public FCCSslServer(HostConfig config, IMsrLogger logger, WelsaLor.Utilities.HttpRequestContext context)
            : base(config, logger, context)
        {
            this._sslPort = config.FCCSslPort;
            // The thumbprint is then stripped of spaces and upper-cased, so "ab 12" becomes
            // "AB12"; a null setting throws here.
            this._sslCert = config.FCCSslCertificate;

            // nuke spaces in thumbprint
            _sslCert = _sslCert.Replace(" ", "").ToUpperInvariant();

        }

        protected override HttpServer CreateHttpServer(IPAddress address, int port)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly);
            // validOnly is false, so expired or untrusted certificates still match. If none is
            // found, Start fails with the exception below; if several are found, the first is
            // used.
            X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindByThumbprint, _sslCert, false);
            if (certificates.Count == 0)
                throw new System.Exception("Cannot find certificate with thumbprint '" + _sslCert + "'!");
            X509Certificate2 cert = certificates[0];
            return new HttpsServer(address, _sslPort, cert);
        }

        protected override string ServiceDescription
        {
            get { return "JSON SSL"; }
        }
    }
}
