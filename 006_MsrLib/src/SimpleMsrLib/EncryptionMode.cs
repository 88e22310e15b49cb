/*
 * Encryption choices: none (0), Triple DES (1) or AES (2).
 */
namespace SimpleMsrLib
{
    internal enum EncryptionMode {
        None = 0,
        TripleDES = 1,
        AES = 2
    }
}
