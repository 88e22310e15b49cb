/*
 * Drives a form-entry device through the MsrLib base class and adds custom-form parameters built
 * from the request. The base FormEntry calls CreateUserInputOptions, which asks for the form named
 * by formId and attaches a FormControl. That FormControl holds an optional encoding callback and
 * the placeholder values. The callback encrypts the entered secure fields into a timestamped
 * SfeDataEncoder payload, using the RSA key of the first request certificate, and returns Base64
 * text.
 */
using MsrLib;
using MsrLib.Fpe;
using MsrLib.Logging;
using MsrLib.Rba;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WelsaLor.PoiDrivers
{
    internal class FpePoiDriver : MsrLibPoiDriver
    {
        public FpePoiDriver(MsrLib.IMsrDeviceInstance dev) : base(dev)
        {
            if (dev != null)
                _logger = dev.GetLogger();
        }

        /// <summary>
        /// A mock has no device, so the logger is set directly; the Logger override reads this
        /// field rather than the device, which keeps logging usable without one.
        /// </summary>
        public static FpePoiDriver CreateMock(IMsrLogger logger)
        {
            return new FpePoiDriver(null) { _logger = logger };
        }

        private MsrLib.Logging.IMsrLogger _logger;

        public override MsrLib.Logging.IMsrLogger Logger => _logger;

        /// <summary>
        /// Line display requests get an empty success response instead of the base NotSupported
        /// reply.
        /// </summary>
        public override ResponseBase LineDisplay(LineDisplayRequest req)
        {
            return req.CreateResponse();
        }

        /// <summary>
        /// Returns null when the request has no certificate. Certificate problems throw
        /// FccException with code 3144, which passes out through CreateUserInputOptions and the
        /// base FormEntry.
        /// </summary>
        private SfeEncodeCallback GetSfeEncoder(FormEntryRequest req)
        {
            if (req.certificate == null)
                return null;

            X509Certificate2[] certs;
            try { certs = req.GetCertificates(); }
            catch(System.Exception ex) {
                Logger.LogMessage(MsrLogLevel.Error, "Error parsing certificate data: {0}", ex);
                throw new FccException("E", "3144", "CertDataParseError");
            }
            if (certs == null || certs.Length < 1)
                throw new FccException("E", "3144", "CertDataMissing");

            var rsa = certs[0].PublicKey.Key as RSACryptoServiceProvider;
            if (rsa == null)
                throw new FccException("E", "3144", "UnsupportedPublicKeyType");

            return (formData) => SfeEncodeImpl(formData, rsa);
        }

        /// <summary>
        /// Only keys shaped spd_&lt;type&gt;_&lt;id&gt; are encoded: "spd_n_3" adds field 3 as
        /// numeric, "spd_a_12" adds field 12 as a byte array, and other keys are skipped. An id too
        /// long for int makes int.Parse throw. With no key passed in, a new 2048-bit RSA key is
        /// generated for this call.
        /// </summary>
        private static string SfeEncodeImpl(IList<KeyValuePair<string, MsrLib.SecretString>> sfeData, RSACryptoServiceProvider _sfe_rsa) {
            if (_sfe_rsa == null)
                _sfe_rsa = new RSACryptoServiceProvider(2048);

            byte[] jfe_data;
            using (var sfe_data = new SfeDataEncoder(216))
            {
                sfe_data.WriteTimestamp();
                var regex = new System.Text.RegularExpressions.Regex("^spd_([an])_(\\d+)$");
                foreach (var kvp in sfeData)
                {
                    // Each secret's buffer is disposed as soon as its field is handled, including
                    // for skipped keys.
                    using (var val = kvp.Value.GetBuffer())
                    {
                        var match = regex.Match(kvp.Key);
                        if (!match.Success) continue;
                        var id_str = match.Groups[2].Value;
                        var type = match.Groups[1].Value;
                        int id = int.Parse(id_str);
                        switch (type)
                        {
                            case "n":
                                sfe_data.AddNumeric(id, val.Array);
                                break;
                            case "a":
                                sfe_data.AddByteArray(id, val.Array);
                                break;
                        }
                    }
                }
                jfe_data = sfe_data.GetCiphertext(b => _sfe_rsa.Encrypt(b, true));
            }
            return System.Convert.ToBase64String(jfe_data);
        }

        private IEnumerable<PlaceholderValue> GetPlaceholderValues(FormEntryRequest req)
        {
            if (req.placeholders == null || req.placeholders.Length == 0)
                return null;

            var v = new List<PlaceholderValue>();
            foreach (var ph in req.placeholders)
            {
                v.Add(new PlaceholderValue(ph.id, ph.value));
            }
            return v;
        }

        private FormControl GetFormControl(FormEntryRequest req)
        {
            // A FormControl is built when either a certificate or a placeholder array is present,
            // but its encoder or placeholder list can still be null; e.g. placeholders with no
            // certificate give a null encoder.
            if (req.certificate == null && req.placeholders == null)
                return null;

            var fc = new FormControl();
            fc.SfeEncoder = GetSfeEncoder(req);
            fc.PlaceholderValues = GetPlaceholderValues(req);
            return fc;
        }

        public override bool SupportsFormEntry => true;

        protected override MsrLib.UserInputOptions CreateUserInputOptions(FormEntryRequest req)
        {
            var opt = new MsrLib.UserInputOptions();
            opt.Mode = UserInputMode.CustomForm;
            opt.CustomForm = req.formId;
            opt.CustomFormParameters = GetFormControl(req);
            return opt;
        }
    }
}
