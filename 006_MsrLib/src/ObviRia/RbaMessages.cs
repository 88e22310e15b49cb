/*
 * Message shapes for the RBA device layer: the base type carries the source device, the raw bytes
 * and the message id, and each subclass adds the fields for one kind of message.
 */
using System;
using MsrLib;

namespace ObviRia
{
	internal class RbaGenericMessage
	{
		public readonly IRbaDevice RbaDevice;
		public readonly ArraySegment<byte> RawMessage;
		public readonly RbaMessageType MessageId;
	}

	internal class RbaOfflineMessage : RbaGenericMessage
	{
		public readonly string ReasonCode;
	}

	internal class RbaSessionKeyMessage : RbaGenericMessage
	{
		public readonly string StatusCode;
	}

	internal class RbaPaymentTypeMessage : RbaGenericMessage
	{
		public readonly int ForceType, PaymentType;
		public readonly decimal TransactionAmount;
	}

	internal class RbaArrayDataMessage : RbaGenericMessage
	{
		public readonly string[] UnitData;
	}

	internal class RbaHardResetMessage : RbaGenericMessage
	{
		public readonly int Destination;
	}

	internal class RbaStatusMessage : RbaGenericMessage
	{
		public readonly int State;
		public readonly string FirstMessageLine;
	}

	internal class RbaInfoCardMessage : RbaGenericMessage
	{
		public readonly string Track1;
		public readonly string Track2;
	}

	internal class RbaBinLookupMessage : RbaGenericMessage
	{
		/// <summary>
		/// Unlike the other message types, these fields are writable, so they can be set after
		/// construction.
		/// </summary>
		public int TrackNumber;
		public bool HaveTrack1, HaveTrack2;
	}
}
