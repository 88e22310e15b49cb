/*
 * Declares nested enums, delegates and a struct for the RbaMsrDevice partial class. They cover
 * compatibility flags, card-removal and hard-reset actions, configuration write results, message
 * filtering and post-transaction behavior.
 */
using System;
using MsrLib;
using MsrLib.Logging;

namespace ObviRia {
	internal partial class RbaMsrDevice : MsrDeviceDriverBase, IRbaDevice {
		#region Nested Types

		/// <summary>
		/// Bit flags that can be combined; for example, Suppress1401 with RBA20STB gives 5.
		/// </summary>
		[Flags]
		enum CompatFlags {
			None = 0,
			Suppress1401 = 1,
			OnlineWithoutResponse = 2,
			RBA20STB = 4
		}

		enum CardRemovalAction {
			Ignore = 0,
			EndTransaction = 1,
			StartFallback = 2,
			WaitForSignature = 3,
			RestartTransaction = 4
		}

		enum HardResetAction {
			Ignore = 0,
			TransactionEnd_Complete = 1,
			TransactionEnd_UserCancel = 2,
			GoToAdvertising = 3,
			ResendAmount = 4,
			StartFallback = 5
		}

		/// <summary>
		/// Shaped like the framework TryParse methods so a parser can be passed as a value.
		/// </summary>
		delegate bool TryParseFunc<T>(string s, out T parsed);

		/// <summary>
		/// Options for kludges that workaround bugs in clients and servers with regard to old versions of configs/auths.
		/// </summary>
		[Flags]
		enum KludgeOptions {
			/// <summary>
			/// Also a flag set, so both options together give 3.
			/// </summary>
			AssumeUnencrypted = 0x01,
			ManualEntryHack = 0x02
		}

		/// <summary>
		/// The numbers are assigned explicitly, so each result is identified by its value rather
		/// than its position, and CommError alone is negative.
		/// </summary>
		enum WriteConfigResult {
			CommError = -1,
			Unspecified = 0,
			Failure = 1,
			Success = 2,
			InvalidId = 3,
			NotUpdated = 4,
			InvalidFormat = 5,
			CannotExecute = 9
		}

		struct SpinTheBinData {
			public string message;
			public char entryModeCode;
			public char track1Code;
			public char track2Code;
			public char reserved;
			public string counter_acctnum;
			public string card_bin;
			public string track1;
			public string track2;
			public string src;

			// client handling
			public char use_card_type;
		}

		enum Emv3310Reason {
			Unknown = 0,
			Handle3302 = 1,
			Handle3303 = 2,
			Handle3305 = 3
		}

		enum FakeTransCardReadErrorClass {
			BadSwipe = 0,
			BadContactless = 1,
			BadChip = 2
		}

		/// <summary>
		/// Returns true or false for one MessageInfo, letting a caller pick out messages of
		/// interest.
		/// </summary>
		delegate bool MessageFilter(MessageInfo mi);

		/// <summary>
		/// The values are signed: -1 continues reading, 0 discards the message and 1 ends the read.
		/// </summary>
		enum MessageFilterResult {
			KeepReading = -1,
			EatMessage = 0,
			ReadComplete = 1
		}

		enum PostTransactionBehavior {
			Reset = 0,
			GotoAdvertising = 1,
			WaitForReset = 2
		}

		#endregion
	}
}
