namespace MsrLib {
	/// <summary>
	/// Defines supported encryption modes.
	/// </summary>
	internal static class EncryptionMode {
		/// <summary>
		/// No encryption is represented by null rather than by a string.
		/// </summary>
		public const string None = null;
		public static readonly string TripleDES = "tdes";
		public static readonly string AES = "aes";
		public static readonly string RSA = "rsa";
	}
}
