/*
 * Fabricates transaction responses in process, choosing the outcome from the cents part of the
 * requested amount. DoFakeTransaction turns those cents into a code from 0 to 3 and fills a
 * TransactionResponse. Each response gets a made-up 32-character request id, and approvals also
 * get a masked card number; the two private generators build both values.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using MsrLib;
using MsrLib.Logging;
using MsrLib.Bluetooth;

namespace WelsaLor
{
    /// <summary>
    /// This is a crude, in-process "fake transaction" generator, so we don't need RTE running
    /// for testing.
    /// </summary>
    class MockTransactionProcessor
    {
        /// <summary>
        /// Serves as the alphabet for request ids; the card generator draws only from its first ten
        /// entries, which are the digits.
        /// </summary>
        static readonly string Base36 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// Builds 4 + 6 + 3 = 13 characters, the literal 0006, six random characters and the
        /// literal 000, then pads with 19 more random characters to reach 32.
        /// </summary>
        private static string GenerateFakeRequestId()
        {
            var r = new Random();
            var sb = new StringBuilder(32);
            sb.Append("0006");
            for (int i = 0; i < 6; i++)
                sb.Append(Base36[r.Next(Base36.Length)]);
            sb.Append("000");
            // Then fill the rest with random characters:
            while (sb.Length < 32)
                sb.Append(Base36[r.Next(Base36.Length)]);
            return sb.ToString();
        }

        /// <summary>
        /// r.Next(3, 6) yields 3, 4 or 5. A leading 3 gives 15 characters and the others give 16.
        /// The layout is four digits, then totalLen - 8 X's, then four digits, so code 4 gives, for
        /// example, 4123XXXXXXXX5678.
        /// </summary>
        private static string GenerateFakeCardNumber()
        {
            var r = new Random();
            var sb = new StringBuilder(16);
            int code = r.Next(3, 6);
            int totalLen = code == 3 ? 15 : 16;
            sb.Append((char)(code + '0'));
            for (int i = 0; i < 3; i++)
                sb.Append(Base36[r.Next(10)]);
            sb.Append('X', totalLen - 8);
            for (int i = 0; i < 4; i++)
                sb.Append(Base36[r.Next(10)]);

            return sb.ToString();
        }

        public static TransactionResponse DoFakeTransaction(TransactionRequest treq)
        {
            decimal amt = treq.TransactionAmount;
            // Keeps only the cents: 12.34 * 100 = 1234, and 1234 % 100 = 34. The cast truncates,
            // so 12.345 also gives 34, and a negative amount gives negative cents.
            int cents = (int)(amt * 100) % 100;

            // Integer division maps 0-24 cents to 0, 25-49 to 1, 50-74 to 2 and 75-99 to 3; 34
            // cents gives code 1.
            int code = cents / 25;

            // Builds 2500 with a scale of two decimal places, which is 25.00.
            decimal accountLimit = new decimal(2500, 0, 0, false, 2);

            TransactionResponse resp = new TransactionResponse();
            resp.RequestId = GenerateFakeRequestId();

            switch (code)
            {
                case 0:
                    resp.ApprovalCode = "123ABC";
                    resp.CardTypeCode = 0;
                    resp.Decision = "A";
                    resp.ErrorCode = "P00";
                    resp.Message = "APPROVED";
                    resp.MaskedCardNumber = GenerateFakeCardNumber();

                    // Cents 0-19 approve the full amount with no balance set. Cents 20-24 apply
                    // the 25.00 limit: 30.20 is capped to 25.00 with a balance of 0, while 10.20
                    // is approved in full with 14.80 left.
                    if (cents < 20)
                    {
                        resp.ApprovedAmount = treq.TransactionAmount;
                    }
                    else
                    {
                        if (treq.TransactionAmount > accountLimit)
                        {
                            resp.ApprovedAmount = accountLimit;
                            resp.AccountBalance = 0;
                        }
                        else
                        {
                            resp.ApprovedAmount = treq.TransactionAmount;
                            resp.AccountBalance = accountLimit - treq.TransactionAmount;
                        }
                    }
                    break;
                case 1:
                    resp.Decision = "R";
                    resp.ErrorCode = "P05";
                    resp.Message = "DO NOT HONOR";
                    break;
                case 2:
                    resp.Decision = "E";
                    resp.ErrorCode = "F101";
                    resp.Message = "Invalid fields in request";
                    break;
                case 3:
                    resp.Decision = "F";
                    resp.Message = "FAILURE";
                    // Exactly 99 cents gives F149 with no request id; 75-98 cents give F151.
                    if (cents == 99)
                    {
                        resp.ErrorCode = "F149";
                        resp.RequestId = null;
                    }
                    else
                        resp.ErrorCode = "F151";
                    break;
                // This branch is reached only when cents fall outside 0-99, for example with a
                // negative amount, where -34 / 25 = -1.
                default:
                    throw new Exception(String.Format
                        ("I divided a number 0-99 ({0}) by 25 and the result was not 0, 1, 2, or 3: {1}",
                        cents, code));
            }
            return resp;
        }
    }
}
