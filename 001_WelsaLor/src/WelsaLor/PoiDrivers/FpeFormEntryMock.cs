/*
 * Simulates a point-of-interaction device answering form entry requests, with the behaviour chosen
 * by the request's form id. Secure forms build a timestamped SfeDataEncoder payload of fixed mock
 * fields, encrypt it with the RSA public key of the first supplied certificate, and return it in
 * Base64. The signature form decodes an embedded signature, and the basic forms echo a fixed value
 * or one supplied through altConfig. Each form handler first runs GetMockFormEntryInfo, which
 * turns altConfig into a forced error or a delay and waits under the request's timeout and
 * cancellation token.
 */
using MsrLib.Logging;
using MsrLib.SigCap;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace WelsaLor.PoiDrivers
{
    internal class FpeFormEntryMock
    {
        /// <summary>
        /// Field ids written into the encoded payload; the mock data methods pair each one with a
        /// MOCK_ value.
        /// </summary>
        private const int SFE_FIELD_SSN = 2;
        private const int SFE_FIELD_PHONE = 3;
        private const int SFE_FIELD_INCOME = 4;
        private const int SFE_FIELD_EXPENSE = 5;
        private const int SFE_FIELD_RENTOWN = 6;
        private const string SFE_VALUE_RENTOWN_RENT = "1";
        private const string SFE_VALUE_RENTOWN_OWN = "2";
        private const int SFE_FIELD_SSN4 = 7;
        private const int SFE_FIELD_ROUTING_NUMBER = 8;
        private const int SFE_FIELD_ACCOUNT_NUMBER = 9;

        private const string MOCK_SSN = "123456789";
        private const string MOCK_SSN4 = "6789";
        private const string MOCK_PHONE = "9001231234";
        private const string MOCK_INCOME = "15000000";
        private const string MOCK_EXPENSE = "50000";
        private const string MOCK_RENTOWN = SFE_VALUE_RENTOWN_OWN;
        private const string MOCK_ROUTING = "123123123";
        private const string MOCK_ACCOUNT = "123456789";

        private ResponseBase RunMockedFormEntryRequest(IMsrLogger logger, FormEntryRequest req, MsrLib.IMsrDeviceInstance dev)
        {
            // A null formId is treated as empty and falls to the default error 3143, as does any
            // id not listed; the _es and _fr variants share the base form's mock data.
            switch (req.formId ?? "")
            {
                default:
                    return req.CreateErrorResponse("E", "3143");
                case "sfeCreditApp":
                case "sfeCreditApp_es":
                case "sfeCreditApp_fr":
                    return MockFormEntry_SecureFormEntry(logger, req, dev, MockCreditAppData);
                case "sfeAccountLookup":
                case "sfeAccountLookup_es":
                case "sfeAccountLookup_fr":
                    return MockFormEntry_SecureFormEntry(logger, req, dev, MockAccountLookupData);
                case "sfeBankAccount":
                case "sfeBankAccount_es":
                case "sfeBankAccount_fr":
                    return MockFormEntry_SecureFormEntry(logger, req, dev, MockBankAccountData);
                case "tcsig":
                    return MockFormEntry_tcsig(logger, req, dev);
                case "tccode":
                    return MockFormEntry_basicInput(logger, req, dev, "000");
                case "confirmData":
                    return MockFormEntry_basicInput(logger, req, dev, "Y");
            }
        }

        /// <summary>
        /// Fills the credit application payload with five numeric fields; rent/own is always sent
        /// as the own value "2".
        /// </summary>
        private void MockCreditAppData(FormEntryRequest r, SfeDataEncoder e)
        {
            e.AddNumeric(SFE_FIELD_SSN, MOCK_SSN);
            e.AddNumeric(SFE_FIELD_PHONE, MOCK_PHONE);
            e.AddNumeric(SFE_FIELD_INCOME, MOCK_INCOME);
            e.AddNumeric(SFE_FIELD_EXPENSE, MOCK_EXPENSE);
            e.AddNumeric(SFE_FIELD_RENTOWN, SFE_VALUE_RENTOWN_OWN);
        }

        private void MockAccountLookupData(FormEntryRequest r, SfeDataEncoder e)
        {
            e.AddNumeric(SFE_FIELD_SSN4, MOCK_SSN4);
            e.AddNumeric(SFE_FIELD_PHONE, MOCK_PHONE);
        }

        private void MockBankAccountData(FormEntryRequest r, SfeDataEncoder e)
        {
            e.AddNumeric(SFE_FIELD_ROUTING_NUMBER, MOCK_ROUTING);
            e.AddNumeric(SFE_FIELD_ACCOUNT_NUMBER, MOCK_ACCOUNT);
        }

        /// <summary>
        /// Certificate problems are returned before the simulated delay runs, so a bad certificate
        /// gives 3144 at once, even with a sleep or cancel altConfig.
        /// </summary>
        private ResponseBase MockFormEntry_SecureFormEntry(IMsrLogger logger, FormEntryRequest req, MsrLib.IMsrDeviceInstance dev, Action<FormEntryRequest, SfeDataEncoder> mocker)
        {
            byte[] fpe_data;
            RSACryptoServiceProvider rsa;
            X509Certificate2[] certs;

            try { certs = req.GetCertificates(); }
            catch(Exception ex) {
                logger.LogMessage(MsrLogLevel.Error, "Error parsing certificate data: {0}", ex);
                return req.CreateErrorResponse("E", "3144", "Cert data is invalid");
            }
            if (certs == null || certs.Length < 1)
                return req.CreateErrorResponse("E", "3144", "Cert data is required");

            // Only the first certificate is used, and its key must be an RSACryptoServiceProvider;
            // any other key type is rejected.
            rsa = certs[0].PublicKey.Key as RSACryptoServiceProvider;
            if (rsa == null)
                return req.CreateErrorResponse("E", "3144", "Public key is wrong type");

            var info = GetMockFormEntryInfo(logger, req, dev);
            if (info.UseResponse != null)
                return info.UseResponse;

            // The encoder is disposed right after the ciphertext is taken; the true passed to
            // Encrypt selects OAEP padding.
            using (var sfe_data = new SfeDataEncoder(214))
            {
                sfe_data.WriteTimestamp();
                mocker(req, sfe_data);
                fpe_data = sfe_data.GetCiphertext(b => rsa.Encrypt(b, true));
            }

            var rsp = req.CreateResponse();
            rsp.data = Convert.ToBase64String(fpe_data);
            return rsp;
        }

        /// <summary>
        /// Returns an info object whose UseResponse, when set, replaces the normal reply. altConfig
        /// "cancel" and "timeout" set fixed errors. "sleep.N" delays by N milliseconds, e.g.
        /// "sleep.1500" waits 1.5 seconds. Any other value, including null, gives no delay.
        /// </summary>
        private MockFormEntryInfo GetMockFormEntryInfo(IMsrLogger logger, FormEntryRequest req, MsrLib.IMsrDeviceInstance dev)
        {
            var info = new MockFormEntryInfo();

            // parse alt config
            int sleepTime = 0;
            switch (req.altConfig)
            {
                case "cancel":
                    info.UseResponse = req.CreateErrorResponse("E", "3133"); // client cancel
                    break;
                case "timeout":
                    info.UseResponse = req.CreateErrorResponse("E", "3128");
                    break;
                default:
                    // The is string test guards against null; a non-numeric suffix such as
                    // "sleep.x" makes int.Parse throw out of this method.
                    if (req.altConfig is string && req.altConfig.StartsWith("sleep."))
                        sleepTime = int.Parse(req.altConfig.Substring(6));
                    break;
            }

            // schedule delay
            System.Threading.Tasks.Task sleepTask;
            // With no delay, an already completed task is used, so the Wait below returns at once
            // and one code path serves both cases.
            if (sleepTime == 0)
            {
                var src = new System.Threading.Tasks.TaskCompletionSource<int>();
                src.SetResult(0);
                sleepTask = src.Task;
            }
            else
            {
                // The sleep runs on a separate task; a timeout or cancellation only ends the wait,
                // not the sleep itself.
                sleepTask = new System.Threading.Tasks.Task(() => System.Threading.Thread.Sleep(sleepTime));
                sleepTask.Start();
            }

            // wait for delay + check for timeout / cancel
            var timeout = req.timeout;
            // The timeout is in milliseconds for Task.Wait and is clamped: 0 or less becomes
            // 120000 (two minutes), and anything above 600000 becomes 600000 (ten minutes); e.g.
            // 30000 stays 30000.
            if (timeout <= 0)
                timeout = 120000;
            else if (timeout > 600000)
                timeout = 600000;

            try
            {
                // Wait returns false when the timeout elapses first and throws
                // OperationCanceledException when the token is cancelled during the wait; these
                // give 3128 and 3137, and a response set here replaces one set from altConfig.
                if (!sleepTask.Wait(timeout, req.CancellationToken))
                {
                    info.UseResponse = req.CreateErrorResponse("E", "3128"); // timeout
                }
            }
            catch (OperationCanceledException)
            {
                info.UseResponse = req.CreateErrorResponse("E", "3137");
            }

            return info;
        }

        private ResponseBase MockFormEntry_tcsig(IMsrLogger logger, FormEntryRequest req, MsrLib.IMsrDeviceInstance dev)
        {
            var info = GetMockFormEntryInfo(logger, req, dev);
            if (info.UseResponse != null)
                return info.UseResponse;

            // The embedded signature is decoded with the 308200 encoding and then serialized again
            // in the format the request asks for; data is always "1".
            var sig_data = new SigCapDataEncoding308200().Decode(mock_sig_data);
            var sig = SerializedSignatureData.Create(sig_data, req.sigFormat);

            var rsp = req.CreateResponse();
            rsp.data = "1";
            rsp.sigFormat = sig.Format;
            rsp.signature = sig.Data;
            return rsp;
        }

        private ResponseBase MockFormEntry_basicInput(IMsrLogger logger, FormEntryRequest req, MsrLib.IMsrDeviceInstance dev, string default_data)
        {
            var info = GetMockFormEntryInfo(logger, req, dev);
            if (info.UseResponse != null)
                return info.UseResponse;

            string data;
            // altConfig "data.X" returns X as the entered data, e.g. "data.N" gives "N"; otherwise
            // the caller's default is used, which is "000" for tccode and "Y" for confirmData.
            if (req.altConfig is string && req.altConfig.StartsWith("data."))
                data = req.altConfig.Substring(5);
            else
                data = default_data;

            var rsp = req.CreateResponse();
            rsp.data = data;
            return rsp;
        }

        /// <summary>
        /// Carries the optional response that cuts a mock form short; null means carry on normally.
        /// </summary>
        private class MockFormEntryInfo
        {
            public ResponseBase UseResponse;
        }

        private static readonly byte[] mock_sig_data = Convert.FromBase64String("MIIAXEBASkFHQUVDVUFMQktAREFJQFA4AP9c/1UGDEJ7DgwORHtFeUV8SHsAgChKQEV/RTtARH5OQE5CSUBFQUULQHZBewQMFkJHQFwAS3RARX9Ef0UAe/9bAF5JJnlAfER9R0VDREBLfEh+REJ+SHhQAIAlQkBPQUUAfv9DGwCAIUV9R3hMfEdAR1BQAgCAXf9YfUR6RnxGOkVERX4UQHtFS0hCAIBc/1Q1KCMzfER9RXxFT0dDRn1Ie0IwAFtpO31SAgBI/1YATlUpfEp/RBIeRXsUDCN9SH1HfktAUQBWZEFHAQxBewcMFEN7HRNASUFHQEYAT0BARUV7Q3sUBH1EQEVFTER9HACAIP87OkBEf0V/REBEfE18Tn1Ec0AnR0JEQEx9AFd6IntFfkhGQw9EQE19RXwVPQBISgQMFkR4AE1KA0RATnkEKCJ7QnxEfEc7QEVHQ0d+AIAqWTAA/nb/XiECG39EBkNGQEdFRDwEKDkD");

    }
}
