using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Atlas.Util
{
    public static class ProtoUtil
    {
        /// <summary>
        /// Decodes certificates given as PEM blocks ("-----BEGIN CERTIFICATE-----" ...), or as
        /// one base64 DER certificate when there is no block. Null or blank text gives null.
        /// </summary>
        public static X509Certificate2[] DecodeX509CertificateList(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            var certs = new List<X509Certificate2>();
            var pem = new Regex("-----BEGIN CERTIFICATE-----(.*?)-----END CERTIFICATE-----", RegexOptions.Singleline);
            foreach (Match m in pem.Matches(text))
                certs.Add(new X509Certificate2(Convert.FromBase64String(m.Groups[1].Value)));
            if (certs.Count == 0)
                certs.Add(new X509Certificate2(Convert.FromBase64String(text)));
            return certs.ToArray();
        }
    }
}
