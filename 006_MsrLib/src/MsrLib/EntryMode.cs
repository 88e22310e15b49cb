/*
 * Names the card entry modes as lowercase text tags; an unknown mode is represented by null.
 */
namespace MsrLib {
	internal static class EntryMode {
		public const string Unknown = null;
		public static readonly string Manual = "keyed";
		public static readonly string Swiped = "swiped";
		public static readonly string Rfid = "rfid";
		public static readonly string ICC = "icc";
		public static readonly string RfidICC = "ricc";
	}
}
