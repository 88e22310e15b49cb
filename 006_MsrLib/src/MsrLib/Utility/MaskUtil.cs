namespace MsrLib.Utility {
	public static class MaskUtil {
		/// <summary>
		/// Masks all but the first keepFirst and last keepLast characters of a card number or token.
		/// </summary>
		public static string GetMaskedPan(string pan, char maskChar, int keepFirst, int keepLast) {
			return MsrPaymentUtil.GetMaskedPan(pan, maskChar, keepFirst, keepLast);
		}
	}
}
