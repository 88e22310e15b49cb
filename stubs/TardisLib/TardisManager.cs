// Stand-in for TardisLib, the outside key store library of the token service: keeps this machine's
// RSA key pair in a named machine key container (real RSA), as FigaroService's TardisKeys calls it.
// Token decryption is the token service's work (ServiceUrl); its stand-in answers from the tokens the
// gateway stand-in (stubs/Freeway) issued and refuses any other.
using System;
using System.IO;
using System.Security.Cryptography;
using Freeway.Clients;
using Freeway.Clients.SoapWebReference;

namespace TardisLib
{
    /// <summary>
    /// Which key container the manager works on.
    /// </summary>
    public class TardisServiceParameters
    {
        public string KeyContainerName { get; set; }
        public string ValidationPassword { get; set; }
        public string ServiceUrl { get; set; }
    }

    /// <summary>
    /// A token the token service is asked to turn back into its card.
    /// </summary>
    public class TardisDecryptRequest
    {
        public string ClientId { get; set; }
        public string StoreId { get; set; }
        public string TerminalId { get; set; }
        public string Token { get; set; }
        public string ReferenceId { get; set; }
    }

    /// <summary>
    /// The card the token service returns for a token.
    /// </summary>
    public class TardisResponseData
    {
        public string accountNumber;
        public int expYear;
        public int expMonth;
    }

    /// <summary>
    /// Shows, generates and deletes the key pair held in the container the parameters name.
    /// </summary>
    public class TardisManager
    {
        private const int KeySize = 2048;
        private readonly TardisServiceParameters _parameters;

        public TardisManager(TardisServiceParameters parameters)
        {
            _parameters = parameters;
        }

        private CspParameters Container(bool existingOnly)
        {
            CspParameters cp = new CspParameters { KeyContainerName = _parameters.KeyContainerName, Flags = CspProviderFlags.UseMachineKeyStore };
            if (existingOnly)
                cp.Flags |= CspProviderFlags.UseExistingKey;
            return cp;
        }

        /// <summary>
        /// The stored key pair, or null when the container holds none.
        /// </summary>
        private RSACryptoServiceProvider OpenExisting()
        {
            try
            {
                return new RSACryptoServiceProvider(Container(true));
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the container name and, when a key pair is stored, its size and public key.
        /// </summary>
        public void GetKeyInformation(TextWriter output)
        {
            RSACryptoServiceProvider rsa = OpenExisting();
            output.WriteLine("Key container: " + _parameters.KeyContainerName);
            if (rsa == null)
            {
                output.WriteLine("No key pair");
                return;
            }
            output.WriteLine("Key size: " + rsa.KeySize);
            output.WriteLine("Public key: " + rsa.ToXmlString(false));
        }

        /// <summary>
        /// Creates a key pair. An existing pair is kept unless replace is true, in which case it is
        /// deleted and a new one made.
        /// </summary>
        public void GenerateKeys(bool replace, TextWriter output)
        {
            if (OpenExisting() != null)
            {
                if (!replace)
                {
                    output.WriteLine("Key pair already exists");
                    GetKeyInformation(output);
                    return;
                }
                DeleteKeys();
            }
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(KeySize, Container(false)))
                rsa.PersistKeyInCsp = true;
            output.WriteLine("Key pair generated");
            GetKeyInformation(output);
        }

        /// <summary>
        /// Removes the stored key pair, if any.
        /// </summary>
        public void DeleteKeys()
        {
            RSACryptoServiceProvider rsa = OpenExisting();
            if (rsa == null)
                return;
            rsa.PersistKeyInCsp = false;
            rsa.Clear();
        }

        /// <summary>
        /// The card number and expiry behind a token the gateway issued; an unknown token is refused.
        /// </summary>
        public object DecryptToken(TardisDecryptRequest request)
        {
            string pan;
            TokenInformation ti = SoapClient.Token(request.Token, out pan);
            if (ti == null)
                throw new InvalidOperationException("Token " + request.Token + " is unknown to the token service");
            return new TardisResponseData { accountNumber = pan, expYear = int.Parse(ti.cardExpirationYear), expMonth = int.Parse(ti.cardExpirationMonth) };
        }
    }
}
