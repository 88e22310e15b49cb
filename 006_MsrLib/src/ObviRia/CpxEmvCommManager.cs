/*
 * Adds an EMV messaging layer on top of CpxCommManager by picking F1 messages apart by the type
 * byte at index 5 and building outgoing EMV frames. Sync traffic is passed to one callback. Async
 * commands from the terminal are sequence-checked, joined together when they arrive as
 * multi-packet messages, passed to a replaceable async listener, and then answered with an
 * EMV-level ACK or NAK. Outgoing async commands carry outSeqNum and block until ProcessEmvAsyncAck
 * signals the terminal's ACK or NAK through a shared event. EmvInit and SendEmvAsyncCommandAndWait
 * hold EmvAsyncCommandLock while they put a temporary listener in place, so they can catch the
 * reply to their own command.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using MsrLib.Logging;

namespace ObviRia
{
	class CpxEmvCommManager : CpxCommManager
	{
		#region EMV-specific CpxEmvCommManager stuff
#region Constants
#region EMV constants
		/// <summary>
		/// Application name used in every EMV message.
		/// </summary>
		private const string EmvApplicationName = "CA0C00_ApVis"; // NOTE: This cannot be changed

		/// <summary>
		/// The length of the largest EMV message content that can be sent, in bytes.
		/// </summary>
		public const int MaxEmvAsyncDataLength = 498;
#endregion
#region Message index consts

		// indecies into byte array of message follow from PR-ICD
		const int EmvCommand_CmdTypeIndex = 5;
		/// <summary>
		/// Offsets into a received or built EMV frame. Index 5 holds the type, 6 the sequence
		/// number and 7 the status, with the two 12-byte application names after them.
		/// </summary>
		const int EmvCommand_SeqIdIndex = 6;
		const int EmvCommand_StatusIndex = 7;
		const int EmvCommand_MsgVerIndex = 8;
		const int EmvCommand_EAppNameIndex = 9;
		const int EmvCommand_PAppNameIndex = 21;
		const int EmvCommand_DataStartIndex = 33;

		/// <summary>
		/// Async commands put service, reason and a little-endian length word in front of their
		/// payload. The payload itself starts at offset 37.
		/// </summary>
		const int EmvCommand_AsyncServiceIndex = 33;
		const int EmvCommand_AsyncReasonIndex = 34;
		const int EmvCommand_AsyncLengthLoIndex = 35;
		const int EmvCommand_AsyncLengthHiIndex = 36;
		const int EmvCommand_AsyncDataStartIndex = 37;
#endregion
#endregion

#region Public properties
		/// <summary>
		/// This name is written into the first 12-byte application-name slot of every outgoing EMV
		/// frame, cut or space-padded to 12 bytes.
		/// </summary>
		private string _paymentApplicationName = "MsrLib";
		public string PaymentApplicationName
		{
			get
			{
				return _paymentApplicationName;
			}
			set
			{
				_paymentApplicationName = value;
			}
		}

		/// <summary>
		/// Receives every sync-class message (types 0x01, 0x02, 0x03 and 0x10) that
		/// TryHandleEmvMessage routes here.
		/// </summary>
		private CpxEmvSyncResponseCallback _emvSyncResponseReceived;
		public CpxEmvSyncResponseCallback EmvSyncResponseReceived { get { return _emvSyncResponseReceived; } set { _emvSyncResponseReceived = value; } }

		/// <summary>
		/// Current async listener. EmvInit and SendEmvAsyncCommandAndWait swap it out for a while
		/// and restore it in their finally blocks.
		/// </summary>
		private CpxEmvAsyncMessageCallback _emvAsyncMessageReceived;
		public CpxEmvAsyncMessageCallback EmvAsyncMessageReceived
		{
			get
			{
				return _emvAsyncMessageReceived;
			}
			set
			{
				// Taking EmvAsyncCommandLock here makes a setter call wait until a pending EmvInit
				// or send-and-wait has restored the previous listener, so that restore cannot
				// overwrite the new value.
				lock(EmvAsyncCommandLock)
				{
					_emvAsyncMessageReceived = value;
				}
			}
		}
#endregion
#region OnEmv* events methods
		private void OnEmvSyncResponseReceived(byte[] message)
		{
			// The delegate is copied to a local first, so a concurrent reset to null between the
			// check and the call cannot cause a null dereference.
			CpxEmvSyncResponseCallback callback = _emvSyncResponseReceived;
			if(callback != null)
			{
				CpxEmvSyncMessage msg = new CpxEmvSyncMessage();
				msg.RawMessage = message;
				msg.DataOffset = EmvCommand_DataStartIndex;
                // The status and function are read straight from the raw frame, and the payload is
                // exposed by offset, not copied.
                msg.Status = (CpxEmvCommandStatus)message[EmvCommand_StatusIndex];
                msg.Function = (CpxEmvSyncFunction)message[EmvCommand_CmdTypeIndex];

				callback(this, msg);
			}
		}
#endregion
#region Message Parsing

#region Multi-message case 3 and 5 support
		/// <summary>
		/// Buffers incoming multi-message packets
		/// </summary>
		private List<ArraySegment<byte>> _multiMessageCache;

		/// <summary>
		/// Remembers the reported length for a multi-message transaction
		/// </summary>
		private int _multiMessagePackets;

		/// <summary>
		/// What type of message (service) is being multi-messaged presently?
		/// </summary>
		private VegaEmvService _multiMessageService = VegaEmvService.EMV_SERVICE_NONE;

		/// <summary>
		/// Clears all objects/signals involved in a multi-message
		/// </summary>
		private void ClearMultiMessage()
		{
			// After this, OnEmvAsyncMessageReceived treats the next packet as a fresh message,
			// because _multiMessageService is back to EMV_SERVICE_NONE.
			this._multiMessageCache = null;
			this._multiMessagePackets = 0;
			this._multiMessageService = VegaEmvService.EMV_SERVICE_NONE;
		}

		/// <summary>
		/// Delivers a finished multi-packet message. The payloads of all cached segments are joined
		/// into one array, and the header fields are taken from the final raw packet.
		/// </summary>
		private AsyncMessageProcessResult RaiseAsyncMultiMessage(byte[] rawmsg, CpxEmvAsyncMessageCallback cb)
		{
			// A count that differs from the announced packet total is only logged; the message is
			// still delivered.
			if(_multiMessageCache.Count != _multiMessagePackets && this.Logger != null)
			{
				Logger.LogMessage(MsrLogLevel.Warning, "The last piece of a multi-message {0} was packet #{1}, but the first message suggested I would get {2} packets!", this._multiMessageService, this._multiMessageCache.Count, this._multiMessagePackets);
			}

			if(this.Logger != null)
			{
				Logger.LogMessage(MsrLogLevel.Verbose, "Notifying our controller of a completed multi-message {0}", this._multiMessageService);
			}

			CpxEmvAsyncMessage msg = new CpxEmvAsyncMessage();

			int length = 0;
			// First pass sums the segment lengths so the array is allocated once. For example,
			// segments of 497, 497 and 6 bytes give a 1000-byte Data array.
			foreach(ArraySegment<byte> seg in _multiMessageCache)
			{
				length += seg.Count;
			}
			byte[] data = new byte[length];
			int pos = 0;
			foreach(ArraySegment<byte> seg in _multiMessageCache)
			{
				Array.Copy(seg.Array, seg.Offset, data, pos, seg.Count);
				pos += seg.Count;
			}

			// Service, reason, status and function come from the last packet only. Earlier packets
			// added just their payload bytes.
			msg.Service = (VegaEmvService)rawmsg[EmvCommand_AsyncServiceIndex];
			msg.Reason = (VegaEmvReason)rawmsg[EmvCommand_AsyncReasonIndex];
			msg.Status = (CpxEmvAsyncMessageStatus)rawmsg[EmvCommand_StatusIndex];
			msg.Function = (CpxEmvAsyncFunction)rawmsg[EmvCommand_CmdTypeIndex];

			msg.Data = data;
			msg.DataOffset = 0;
			msg.DataCount = data.Length;

			AsyncMessageResult result = cb(this, msg);

			// The cache is cleared after the callback returns, so the callback can still read the
			// multi-message fields.
			ClearMultiMessage();
			return new AsyncMessageProcessResult(result, msg);
		}

		/// <summary>
		/// Simple trampoline to call AckNakEmvMultiMessage(), since it expects an easy-to-pass-to-a-WiatCallback object
		/// </summary>
		/// <param name="original_message"></param>
		private void AckEmvMultiMessage(object original_message)
		{
			// Takes an object parameter so it can be handed to AsyncMessageProcessResult as a
			// post-ACK callback. Data holds the raw frame of the packet being acknowledged.
			CpxEmvAsyncMessage msg = (CpxEmvAsyncMessage)original_message;
			AckNakEmvMultiMessage(VegaEmvReason.EMV_ACK, msg.Data);
		}

		/// <summary>
		/// Simple trampoline to call AckNakEmvMultiMessage(), since it expects an easy-to-pass-to-a-WiatCallback object
		/// </summary>
		/// <param name="original_message"></param>
		private void NakEmvMultiMessage(object original_message)
		{
			CpxEmvAsyncMessage msg = (CpxEmvAsyncMessage)original_message;
			AckNakEmvMultiMessage(VegaEmvReason.EMV_NAK, msg.Data);
		}

		/// <summary>
		/// Trampoline to allow the result callback to easily request an app-level ACK or NAK of a multi-message
		/// </summary>
		/// <param name="reason">Whether to ack or nak (EMV_ACK or EMV_NAK)</param>
		/// <param name="original_message">Raw original message received from EMV library</param>
		private void AckNakEmvMultiMessage(VegaEmvReason reason, byte[] original_message)
		{
			// Six-byte application-level reply payload. Bytes 4 and 5 are overwritten below with
			// the length word of the packet being answered.
			byte[] message = {
				0xff, 0x08,
				0x00, 0x02,
				0x00, 0x00
			};

			// The length bytes are echoed unchanged, moreMessages bits included, so the reply
			// identifies which packet of the sequence is answered.
			message[4] = original_message[EmvCommand_AsyncLengthLoIndex];
			message[5] = original_message[EmvCommand_AsyncLengthHiIndex];

			CpxEmvCommandStatus scs;
			VegaEmvService service = (VegaEmvService)original_message[EmvCommand_AsyncServiceIndex];
			// This calls the core directly, so it waits only for EmvAsyncSendLock. It does not
			// wait for EmvAsyncCommandLock, which EmvInit or a send-and-wait may be holding while
			// it waits for a reply.
			bool result = this.SendEmvAsyncCommandCore(service, reason, new ArraySegment<byte>(message), out scs);

			if(!result && this.Logger != null)
			{
				Logger.LogMessage(MsrLogLevel.Warning, "Failed to respond to multi-message {0} with {1}: {2}", service, reason, scs);
			}
		}
#endregion

		/// <summary>
		/// Turns one received async command frame into a listener call and returns the result,
		/// which may carry a post-ACK callback. If there is no listener, or an exception is thrown,
		/// the result is a Failure with a null message.
		/// </summary>
		private AsyncMessageProcessResult OnEmvAsyncMessageReceived(byte[] message)
		{
			try
			{
				CpxEmvAsyncMessageCallback cb = _emvAsyncMessageReceived;
				if(cb != null)
				{
					// A closed-session status skips length decoding and multi-message handling.
					// Everything from offset 33 on is handed over with service NONE and reason
					// UNDEF.
					CpxEmvAsyncMessageStatus status = (CpxEmvAsyncMessageStatus)message[EmvCommand_StatusIndex];
					if(status == CpxEmvAsyncMessageStatus.EmvClosedSession)
					{
						CpxEmvAsyncMessage badmsg = new CpxEmvAsyncMessage();
						badmsg.Data = message;
						badmsg.DataOffset = EmvCommand_AsyncServiceIndex;
						badmsg.DataCount = message.Length - EmvCommand_AsyncServiceIndex;
						badmsg.Function = (CpxEmvAsyncFunction)message[EmvCommand_CmdTypeIndex];
						badmsg.Reason = VegaEmvReason.EMV_UNDEF;
						badmsg.Service = VegaEmvService.EMV_SERVICE_NONE;
						badmsg.Status = status;
						AsyncMessageResult badrv = cb(this, badmsg);
						return new AsyncMessageProcessResult(badrv, badmsg);
					}

					VegaEmvService service = (VegaEmvService)message[EmvCommand_AsyncServiceIndex];

					// The 16-bit length word packs a 9-bit payload size (0 to 511) and, in the
					// upper bits, the number of packets still to come. For example, lo 0x10 and hi
					// 0x04 give 1040, so datalength is 16 and moreMessages is 2.
					int len = message[EmvCommand_AsyncLengthLoIndex] | (message[EmvCommand_AsyncLengthHiIndex] << 8);
					int datalength = len & 0x1ff;
					int moreMessages = len >> 9;

					// A multi-message is already open. A packet for the same service extends it; a
					// packet for another service drops it and is then handled below as a new
					// message.
					if(_multiMessageService != VegaEmvService.EMV_SERVICE_NONE)
					{
						if(_multiMessageService != service)
						{
							if(this.Logger != null)
							{
								Logger.LogMessage(MsrLogLevel.Warning, "Got EMV async message service {0} while a multi-message was in progress for service {1} ({2} of {3} packets received)", service, _multiMessageService, _multiMessageCache.Count, _multiMessagePackets);
							}
							ClearMultiMessage();
						}
						else
						{
							// The segment points into the received array and does not copy it, so
							// that array must stay unchanged until the message is put together.
							_multiMessageCache.Add(new ArraySegment<byte>(message, EmvCommand_AsyncDataStartIndex, datalength));

							// When moreMessages is 0 this packet is the last one, and the whole
							// message goes to the listener now.
							if(moreMessages == 0)
							{
								// End of multi-packet buffer
								return RaiseAsyncMultiMessage(message, cb);
							}
							else
							{
								// More messages coming, ACK the last one
								if(this.Logger != null)
								{
									Logger.LogMessage(MsrLogLevel.Verbose, "Multi-message case 4 - {0} messages remain", moreMessages);
								}
								// Middle packets do not reach the listener. They only schedule an
								// application-level ACK, which runs after the transport ACK has
								// been sent.
								CpxEmvAsyncMessage previousMessage = new CpxEmvAsyncMessage();
								previousMessage.Data = message;
								return new AsyncMessageProcessResult(this.AckEmvMultiMessage, previousMessage);
							}
						}
					}

					// The first packet of a multi-message announces how many follow. moreMessages
					// 2 means 3 packets in all, including this one.
					if(moreMessages > 0)
					{
						if(this.Logger != null)
						{
							Logger.LogMessage(MsrLogLevel.Verbose, "Multi-message case 2 - {0} messages remain", moreMessages);
						}
						_multiMessagePackets = moreMessages + 1;
						_multiMessageCache = new List<ArraySegment<byte>>(_multiMessagePackets);
						_multiMessageCache.Add(new ArraySegment<byte>(message, EmvCommand_AsyncDataStartIndex, datalength));
						_multiMessageService = service;

						CpxEmvAsyncMessage previous = new CpxEmvAsyncMessage();
						previous.Data = message;
						return new AsyncMessageProcessResult(this.AckEmvMultiMessage, previous);
					}

					// Single-packet case: the listener gets a view into the raw frame starting at
					// the payload offset.
					CpxEmvAsyncMessage msg = new CpxEmvAsyncMessage();

					msg.Service = (VegaEmvService)message[EmvCommand_AsyncServiceIndex];
					msg.Reason = (VegaEmvReason)message[EmvCommand_AsyncReasonIndex];

					msg.Data = message;
					msg.DataOffset = EmvCommand_AsyncDataStartIndex;
					msg.DataCount = datalength;
					msg.Status = (CpxEmvAsyncMessageStatus)message[EmvCommand_StatusIndex];
					msg.Function = (CpxEmvAsyncFunction)message[EmvCommand_CmdTypeIndex];

					AsyncMessageResult rv = cb(this, msg);

					return new AsyncMessageProcessResult(rv, msg);
				}
			}
			catch(Exception ex)
			{
				object[] args = { ex };
				DebugOut("Unhandled exception handling EMV async message: {0}", args);
				if(this.Logger != null)
				{
					Logger.LogMessage(MsrLogLevel.Critical, "Unhandled exception handling EMV async message: {0}", args);
				}
			}

			// This is reached when there is no listener or an exception was thrown.
			// ProcessEmvAsyncCommand then answers with a GeneralFailure NAK.
			return new AsyncMessageProcessResult(AsyncMessageResult.Failure, null);
		}

#endregion

		/// <summary>
		/// paName replaces the default "MsrLib" name written into outgoing frames.
		/// </summary>
		public CpxEmvCommManager(string paName, IMsrLogger logger, TeliumStreamBase stream)
			: base(logger, stream)
		{
			this._paymentApplicationName = paName;
		}

		/// <summary>
		/// Writes exactly 12 bytes at offset. Each character is cast to a byte, the name is cut
		/// after 12 characters, and the rest is filled with spaces; a null name gives 12 spaces.
		/// </summary>
		private static void AppendAppName(byte[] buffer, int offset, string name)
		{
			int n = 0;

			if(name != null)
			{
				// Example: "MsrLib" fills 6 bytes, and the loop below pads the remaining 6 with
				// 0x20.
				for(; n < name.Length && n < 12; ++n)
				{
					buffer[offset++] = (byte)name[n];
				}
			}

			for(; n < 12; ++n)
			{
				buffer[offset++] = 0x20;
			}
		}
		/// <summary>
		/// Builds and writes a sync command frame. Function, two fixed bytes and two 12-byte names
		/// come first, followed by the optional data, which starts at offset 32.
		/// </summary>
		public bool SendEmvSyncCommand(CpxEmvSyncFunction function, byte[] data)
		{
			// 27 is 3 header bytes (function, 0x00, 0x01) plus 24 bytes of names. For example, 10
			// data bytes give a length of 37 and a 42-byte frame.
			int length = 27 + (data == null ? 0 : data.Length);
			byte[] message = new byte[5 + length];

			// fill in generic data
			message[0] = 0x46; // signals an EMV command/response
			message[1] = 0x31;
			message[2] = 0x2e;
			message[3] = (byte)(length >> 8);	// Length, byte 0
			message[4] = (byte)(length & 0xff);	// Length, byte 1

			// Byte 6 stays 0 and byte 7 is 1 in sync commands. These are the positions where
			// received frames carry the sequence number and status.
			message[5] = (byte)function;
			message[6] = 0x00;
			message[7] = 0x01;

			// App name
			AppendAppName(message, 8, PaymentApplicationName);
			// The two names fill offsets 8 to 31.
			AppendAppName(message, 8 + 12, EmvApplicationName);

			// Commands without data leave zeros in its place
			if(data != null)
			{
				// The data is copied right after the two names, at offset 32.
				Array.Copy(data, 0, message, 8 + 12 * 2, data.Length);
			}

			// All done!

			bool rv = this.WriteMessage(message, 0, message.Length);

			return rv;
		}
		public bool StartEmvSession()
		{
			return this.SendEmvSyncCommand(CpxEmvSyncFunction.OpenSession, null);
		}
		public bool StopEmvSession()
		{
			return this.SendEmvSyncCommand(CpxEmvSyncFunction.CloseSession, null);
		}
		/// <summary>
		/// The EMV-level ACK (type 0x05) always echoes lastAckedInSeq, so callers must update that
		/// field before calling this to acknowledge a new message.
		/// </summary>
		public bool SendEmvAsyncAck()
		{
			// Bytes 3 and 4 give a big-endian length of 2, which covers the type and sequence
			// bytes.
			byte[] message = { 0x46, 0x31, 0x2e, 0x00, 0x02, 0x05, lastAckedInSeq };
			WriteMessageNoAck(message, 0, message.Length);
			return true;
		}
		/// <summary>
		/// Builds a 33-byte NAK frame: a 5-byte header with length 28, then type 0x06, sequence,
		/// status, 0x01 and the two names. 5 + 4 + 24 fills the buffer exactly.
		/// </summary>
		private byte[] BuildEmvAsyncProblemMessage(byte seqnum, CpxEmvCommandStatus status)
		{
			byte[] message = {
				0x46, 0x31, 0x2e, 0x00,
				28
			};
			// The buffer is sized to EmvCommand_AsyncServiceIndex (33), so this NAK frame has no
			// service, reason or data fields.
			byte[] rv = new byte[EmvCommand_AsyncServiceIndex];
			Array.Copy(message, 0, rv, 0, message.Length);
			rv[message.Length] = 0x06;
			rv[message.Length+1] = seqnum;
			rv[message.Length+2] = (byte)status;
			rv[message.Length+3] = 0x01;
			AppendAppName(rv, message.Length + 4, PaymentApplicationName);
			AppendAppName(rv, message.Length + 4 + 12, EmvApplicationName);

			return rv;
		}
		/// <summary>
		/// Builds an outgoing async command (type 0x04) whose layout matches the index constants
		/// used when parsing received frames.
		/// </summary>
		private byte[] BuildEmvAsyncCommandMessage(byte seqnum, CpxEmvCommandStatus status, VegaEmvService service, VegaEmvReason reason, ArraySegment<byte> data)
		{
			// 28 header bytes, 4 bytes of service, reason and length, then the data. For example,
			// 10 data bytes give a length of 42 and a 47-byte frame.
			int length = 28 + 4 + data.Count;
			byte[] message = new byte[5 + length];

			message[0] = 0x46; // signals an EMV command/response
			message[1] = 0x31;
			message[2] = 0x2e;
			// The frame length at bytes 3 and 4 is big-endian, while the data length at bytes 35
			// and 36 is little-endian.
			message[3] = (byte)(length >> 8);	// Length, byte 0
			message[4] = (byte)(length & 0xff);	// Length, byte 1

			message[5] = 0x04;
			message[6] = seqnum;
			message[7] = (byte)status;

			message[8] = 0x01;

			// App name
			AppendAppName(message, 9, this.PaymentApplicationName);
			AppendAppName(message, 9 + 12, EmvApplicationName);

			// Service and reason sit at offsets 33 and 34, and the payload starts at 37, the same
			// offsets the receive side reads.
			message[33] = (byte)service;
			message[34] = (byte)reason;
			// Only the 16-bit count is written, with no moreMessages bits, so outgoing commands
			// are always single-packet.
			message[35] = (byte)(data.Count & 0xff);
			message[36] = (byte)(data.Count >> 8);
			if(data.Count > 0)
			{
				Array.Copy(data.Array, data.Offset, message, 37, data.Count);
			}

			return message;
		}

		/// <summary>
		/// Sends emvInitData as a chain of service-0 async commands. After each block it waits for
		/// the terminal's service-0 reply, and it stops at the first send failure, timeout or
		/// unaccepted reason.
		/// </summary>
		public bool EmvInit(byte[] emvInitData, int dataSize, out CpxEmvCommandStatus status)
		{
			lock(EmvAsyncCommandLock)
			{
				// Each block is one flag byte followed by up to 497 data bytes. The flag is 0x01
				// while more blocks follow and 0x00 on the last one.
				byte[] data_block = new byte[MaxEmvAsyncDataLength];
				data_block[0] = 0x01; // More data to come

				VegaEmvReason lastInitReason = VegaEmvReason.EMV_UNDEF;
				AutoResetEvent emvAcked = new AutoResetEvent(false);
				// The listener only takes service-0 messages and records their reason. It sets the
				// event after the transport ACK has gone out, so the next block is never sent
				// before that ACK.
				CpxEmvAsyncMessageCallback thisCallback = delegate(CpxEmvCommManager comm, CpxEmvAsyncMessage msg)
				{
					if((byte)(msg.Service) == 0)
					{
						// This message is addressed to us
						lastInitReason = msg.Reason;
						return new AsyncMessageResult(delegate(object state) { emvAcked.Set(); });
					}
					return AsyncMessageResult.Failure;
				};

				// Swap in our listener so we hear the response to the init message(s)
				CpxEmvAsyncMessageCallback callback = Interlocked.Exchange<CpxEmvAsyncMessageCallback>(ref this._emvAsyncMessageReceived, thisCallback);
				// With a dataSize of 0 the loop never runs, and true is returned with status still
				// NoAckResponse.
				try
				{
					status = CpxEmvCommandStatus.NoAckResponse;
					int offset = 0;
					while(offset < dataSize)
					{
						int thisDataSize = dataSize - offset;
						// Example: 1000 bytes go out as blocks of 497, 497 and 6. The flag stays
						// 0x01 for the first two, and the else branch clears it only for the
						// 6-byte block.
						if(thisDataSize > (MaxEmvAsyncDataLength-1))
						{
							thisDataSize = MaxEmvAsyncDataLength-1;
						}
						else
						{
							data_block[0] = 0x00; // more data not to follow
						}

						Array.Copy(emvInitData, offset, data_block, 1, thisDataSize);

						offset += thisDataSize;

						bool rv = SendEmvAsyncCommand((VegaEmvService)0, (VegaEmvReason)0xff, new ArraySegment<byte>(data_block, 0, thisDataSize + 1), out status);
						if(!rv)
						{
							return false;
						}

						// An accepted transport ACK is not enough; a service-0 reply from the
						// terminal must arrive within EmvCommandTimeout.
						rv = emvAcked.WaitOne(CpxCommManager.EmvCommandTimeout, false);
						if(!rv)
						{
							if(Logger != null)
								Logger.LogMessage(MsrLogLevel.Error, "No high-level ACK/OK response to EMV_INIT request");

							status = CpxEmvCommandStatus.ResponseTimeout;
							return rv;
						}

						// Only these four reasons let the next block be sent; any other reason
						// aborts the sequence with false.
						if(lastInitReason != VegaEmvReason.EMV_ACK
							&& lastInitReason != VegaEmvReason.EMV_OK
							&& lastInitReason != VegaEmvReason.EMV_OK_NO_MAC_KEY
							&& lastInitReason != VegaEmvReason.EMV_CONTACT_OK_CONTACTLESS_FAIL
						)
						{
							if(Logger != null)
							{
								Logger.LogMessage(MsrLogLevel.Error, "Response to EMV_INIT request was " + lastInitReason);
							}
							return false;
						}
					}

					emvAcked.Close();
				}
				finally
				{
					// Swap back the old listener
					_emvAsyncMessageReceived = callback;
				}

				return true;
			}
		}
		/// <summary>
		/// Sends a type-0x06 frame for seqnum without waiting for any reply. It is used for
		/// sequence errors, ACK problems and handler failures.
		/// </summary>
		private bool SendEmvAsyncProblemMessage(byte seqnum, CpxEmvCommandStatus status)
		{
			byte[] message = BuildEmvAsyncProblemMessage(seqnum, status);
			WriteMessageNoAck(message, 0, message.Length);
			return true;
		}

		/// <summary>
		/// Sequence number and status bundled together for SendEmvLongAck.
		/// </summary>
		private struct EmvLongAckParameters
		{
			public byte SeqNum;
			public CpxEmvCommandStatus Status;

			public EmvLongAckParameters(byte seqNum, CpxEmvCommandStatus status)
			{
				this.SeqNum = seqNum;
				this.Status = status;
			}
		}

		/// <summary>
		/// Object overload that only casts and forwards, for places that need an object parameter.
		/// </summary>
		private void SendEmvLongAck(object emv_long_ack_parameters)
		{
			this.SendEmvLongAck((EmvLongAckParameters)emv_long_ack_parameters);
		}

		private void SendEmvLongAck(EmvLongAckParameters parms)
		{
			this.SendEmvAsyncProblemMessage(parms.SeqNum, parms.Status);
		}

		private void SendEmvAsyncAck(object dummy)
		{
			this.SendEmvAsyncAck();
		}

		/// <summary>
		/// outSeqNum stamps outgoing async commands and only moves forward once the terminal has
		/// answered. The next field, lastAckedInSeq, starts at 127, so the first expected incoming
		/// sequence is 128; both are reset after a successful sync response.
		/// </summary>
		private byte outSeqNum = 0;

		/// <summary>
		/// Holds the sequence number of the last ACKed EMV async message (incoming)
		/// </summary>
		byte lastAckedInSeq = 127;

		/// <summary>
		/// The result of the pending send, shared between ProcessEmvAsyncAck on the receive side
		/// and SendEmvAsyncCommandCore. The event is non-null only while a send waits, and all
		/// three are handled under EmvAsyncCommandDestructLock.
		/// </summary>
		private bool _emvAsyncAcked;
		private CpxEmvCommandStatus _emvAsyncAckStatus;
		private ManualResetEvent _emvAsyncAckEvent;

		/// <summary>
		/// Matches an incoming ACK or NAK against the pending outgoing command and wakes the
		/// sender.
		/// </summary>
		private void ProcessEmvAsyncAck(byte sequenceNumber, bool isAck, CpxEmvCommandStatus status)
		{
			// When the sequence number does not match, a NAK is dropped and an ACK is answered
			// with an AckProblem NAK; neither reaches the waiting sender.
			if(sequenceNumber != outSeqNum)
			{
				DebugOut("Warning: EMV ACK/NAK on wrong sequence number");
				if(isAck == false)
				{
					return;
				}
				EmvLongAckParameters lap = new EmvLongAckParameters(sequenceNumber, CpxEmvCommandStatus.AckProblem);
				SendEmvLongAck(lap);
				return;
			}
			// The public handler sees every ACK or NAK with a matching sequence, even when no send
			// is waiting.
			EmvAsyncAckHandler handler = this.EmvAsyncAckHandler;
			if(handler!=null)
				handler(sequenceNumber, isAck, status);
			// The lock makes sure the event is not closed or set to null by
			// SendEmvAsyncCommandCore between the null check and Set.
			lock(EmvAsyncCommandDestructLock)
			{
				if(_emvAsyncAckEvent == null)
				{
					DebugOut("Warning: Got EMV async ack/nak (isAck = {0}, status = {1}) with no pending write", isAck, status);
					return;
				}
				_emvAsyncAcked = isAck;
				_emvAsyncAckStatus = status;
				_emvAsyncAckEvent.Set();
			}
		}

		/// <summary>
		/// Lock roles: CommandLock serializes public async commands and listener swaps, SendLock
		/// serializes frame sending and outSeqNum, and DestructLock guards the ack event and its
		/// result fields.
		/// </summary>
		private readonly object EmvAsyncCommandLock = new object();
		private readonly object EmvAsyncCommandDestructLock = new object();
		private readonly object EmvAsyncSendLock = new object();

		public EmvAsyncAckHandler EmvAsyncAckHandler;

		/// <summary>
		/// A null data array is sent as an empty segment, so the frame has a length word of 0 and
		/// no payload.
		/// </summary>
		public bool SendEmvAsyncCommand(VegaEmvService service, VegaEmvReason reason, byte[] data, out CpxEmvCommandStatus status)
		{
			return this.SendEmvAsyncCommand(service, reason, new ArraySegment<byte>(data == null ? new byte[0] : data), out status);
		}

		/// <summary>
		/// Sends an EMV async command and waits EmvCommandTimeout ms for the terminal's response on the same service.
		/// </summary>
		/// <param name="data">Data for the command</param>
		/// <param name="status">Command sending status -- delivery of the packet</param>
		/// <returns></returns>
		public CpxEmvAsyncMessage SendEmvAsyncCommandAndWait(VegaEmvService service, VegaEmvReason reason, byte[] data, out CpxEmvCommandStatus status)
		{
			return this.SendEmvAsyncCommandAndWait(service, reason, data, out status, CpxCommManager.EmvCommandTimeout);
		}

		/// <summary>
		/// Sends a command and returns the first async message for the same service, or one with
		/// service NONE (for example a closed-session notice). It returns null on a send failure or
		/// timeout, setting status to ResponseTimeout in the timeout case.
		/// </summary>
		public CpxEmvAsyncMessage SendEmvAsyncCommandAndWait(VegaEmvService service, VegaEmvReason reason, byte[] data, out CpxEmvCommandStatus status, int timeoutMs)
		{
			lock(this.EmvAsyncCommandLock)
			{
				CpxEmvAsyncMessage result = null;
				CpxEmvAsyncMessageCallback oldListener = null;

				AutoResetEvent emvResponseReceived = new AutoResetEvent(false);

				// Messages for other services are passed on to the listener that was active
				// before, so unrelated traffic is still handled during the wait.
				CpxEmvAsyncMessageCallback thisCallback = delegate(CpxEmvCommManager comm, CpxEmvAsyncMessage msg)
				{
					if(msg.Service == service || msg.Service == VegaEmvService.EMV_SERVICE_NONE)
					{
						result = msg;
						return new AsyncMessageResult(delegate(object state) { emvResponseReceived.Set(); });
					}
					if(oldListener != null)
						return oldListener(comm, msg);
					return AsyncMessageResult.Failure;
				};

				// Swap in our listener so we hear the response to our message
				oldListener = Interlocked.Exchange(ref _emvAsyncMessageReceived, thisCallback);
				try
				{
					// status is taken from the ACK or NAK. A NAK also returns false here, so the
					// method returns null without waiting for a reply.
					bool sent = this.SendEmvAsyncCommand(service, reason, data, out status);
					if(!sent)
						return null;

					// The reply event is set by a post-ACK callback, so result has already been
					// assigned when the wait ends.
					bool received = emvResponseReceived.WaitOne(timeoutMs, false);
					if(!received)
					{
						status = CpxEmvCommandStatus.ResponseTimeout;
						return null;
					}

					emvResponseReceived.Close();
					return result;
				}
				finally
				{
					// Swap back the old listener
					_emvAsyncMessageReceived = oldListener;
				}
			}
		}

		/// <summary>
		/// Public entry that takes EmvAsyncCommandLock, so it cannot run while EmvInit or a
		/// send-and-wait is in progress on another thread.
		/// </summary>
		public bool SendEmvAsyncCommand(VegaEmvService service, VegaEmvReason reason, ArraySegment<byte> data, out CpxEmvCommandStatus status)
		{
			lock(EmvAsyncCommandLock)
			{
				return SendEmvAsyncCommandCore(service, reason, data, out status);
			}
		}

		/// <summary>
		/// Sends one framed async command and blocks until it is ACKed or NAKed, retrying up to
		/// three times. It returns true only on an ACK, and status carries the status from the
		/// reply.
		/// </summary>
		private bool SendEmvAsyncCommandCore(VegaEmvService service, VegaEmvReason reason, ArraySegment<byte> data, out CpxEmvCommandStatus status)
		{
			lock(EmvAsyncSendLock)
			{
				// The frame is built once, so every retry goes out with the same sequence number.
				byte[] rawMessage = this.BuildEmvAsyncCommandMessage(outSeqNum, CpxEmvCommandStatus.Success, service, reason, data);
				byte[] framedMessage = CpxCommManager.CreateFramedMessage(rawMessage, 0, rawMessage.Length);

				lock(EmvAsyncCommandDestructLock)
				{
					// A fresh event and a cleared result are set up before the first write, so a
					// fast ACK cannot arrive with no waiter prepared.
					this._emvAsyncAcked = false;
					_emvAsyncAckEvent = new ManualResetEvent(false);
				}

				try
				{
					// try sending the command three times before giving up
					for(int count = 3; count > 0; --count)
					{
						// Each attempt waits EmvAckTimeout. Three silent attempts end in
						// NoAckResponse without advancing outSeqNum.
						this.WriteRawMessage(framedMessage);

						bool acked = _emvAsyncAckEvent.WaitOne(CpxCommManager.EmvAckTimeout, false);

						if(acked)
						{
							// The sequence advances on both ACK and NAK, because the same event is
							// set for either. As a byte it wraps from 255 to 0.
							++outSeqNum;
							status = _emvAsyncAckStatus;
							return _emvAsyncAcked;
						}
					}

					// timed out, return false
					status = CpxEmvCommandStatus.NoAckResponse;
					return false;
				}
				finally
				{
					lock(EmvAsyncCommandDestructLock)
					{
						// Clearing the event under the lock makes a late ACK hit the "no pending
						// write" branch in ProcessEmvAsyncAck instead of a closed handle.
						this._emvAsyncAckEvent.Close();
						this._emvAsyncAckEvent = null;
					}
				}
			}
		}

		/// <summary>
		/// Reads the status byte (index 7) from the raw frame of a sync message.
		/// </summary>
		public static CpxEmvCommandStatus GetEmvSyncCommandStatus(CpxEmvSyncMessage message)
		{
			return (CpxEmvCommandStatus)message.RawMessage[EmvCommand_StatusIndex];
		}

		/// <summary>
		/// Types 4, 5 and 6 are the async command, ACK and NAK; frames of 6 bytes or fewer are
		/// never treated as async.
		/// </summary>
		private static bool IsEmvAsyncMessage(byte[] message)
		{
			if(message.Length <= 6)
				return false;
			byte cmdtype = message[5];
			if(cmdtype == 5 || cmdtype == 4 || cmdtype == 6)
				return true;
			return false;
		}

		/// <summary>
		/// The transport-level ACK is skipped for EMV async frames, because those are answered with
		/// EMV-level ACK or NAK frames instead.
		/// </summary>
		protected override void SendAck(ReadMessageType msgType, byte[] message)
		{
			if(msgType == ReadMessageType.F1 && IsEmvAsyncMessage(message))
				return;
			base.SendAck(msgType, message);
		}

		protected override void SendNak(ReadMessageType msgType, byte[] message)
		{
			if(msgType == ReadMessageType.F1 && IsEmvAsyncMessage(message))
			{
				// The transport NAK for an async frame becomes an EMV-level GeneralFailure NAK
				// that uses the frame's own sequence byte.
				EmvLongAckParameters lap = new EmvLongAckParameters(message[6], CpxEmvCommandStatus.GeneralFailure);
				SendEmvLongAck(lap);
				return;
			}
			base.SendNak(msgType, message);
		}

		/// <summary>
		/// EMV async frames always bypass the base duplicate check. Retransmits are recognized by
		/// ProcessEmvAsyncCommand through lastAckedInSeq instead.
		/// </summary>
		protected override bool IsDuplicateMessage(ReadMessageType msgType, byte[] message)
		{
			if(msgType == ReadMessageType.F1 && message.Length > 5 && IsEmvAsyncMessage(message))
				return false;
			return base.IsDuplicateMessage(msgType, message);
		}

		/// <summary>
		/// Checks the incoming sequence, runs the listener, answers with an EMV ACK or NAK, and
		/// only then runs any post-ACK callback.
		/// </summary>
		private void ProcessEmvAsyncCommand(byte[] message)
		{
			// A repeat of the last ACKed number is just ACKed again without calling the listener.
			// Anything other than last+1 (with byte wraparound, so 255 is followed by 0) gets a
			// SequenceError NAK.
			byte inSeq = message[6];
			if(inSeq == this.lastAckedInSeq)
			{
				// Deliberately NOT processing as a RESEND message
				DebugOut("Got retransmit of EMV async message 0x{0:x2}", inSeq);
				SendEmvAsyncAck();
				return;
			}
			else if(inSeq != (byte)(this.lastAckedInSeq + 1))
			{
				// On an out-of-order frame lastAckedInSeq stays unchanged, so the frame with the
				// expected number can still be accepted.
				DebugOut("EMV async message out-of-order (last ACKed {0}, this message {1})", this.lastAckedInSeq, inSeq);
				EmvLongAckParameters lap = new EmvLongAckParameters(inSeq, CpxEmvCommandStatus.SequenceError);
				SendEmvLongAck(lap);
				return;
			}
			// Multi-packet middle packets report success here too, so they are ACKed and advance
			// the sequence.
			AsyncMessageProcessResult result = OnEmvAsyncMessageReceived(message);
			if(!result.Success)
			{
				VegaEmvService Service = (VegaEmvService)message[EmvCommand_AsyncServiceIndex];
				VegaEmvReason Reason = (VegaEmvReason)message[EmvCommand_AsyncReasonIndex];

				DebugOut("EMV async handler ({0} {1}) returned false!", Service.ToString(),
					(Service == VegaEmvService.EMV_CALL_BACK ? ((VegaEmvStep)Reason).ToString() : Reason.ToString()));

				// Send an EMV-layer NAK and give up.
				EmvLongAckParameters lap = new EmvLongAckParameters(inSeq, CpxEmvCommandStatus.GeneralFailure);
				SendEmvLongAck(lap);
			}
			else
			{
				// ACK this message (do not allow any other messages to be processed until the client is ready to receive more)
				// This seq number is now the last ACKed
				this.lastAckedInSeq = inSeq;
				// SendEmvAsyncAck reads lastAckedInSeq, which is why the field is updated on the
				// line above first.
				SendEmvAsyncAck();
			}

			// The post-ACK callback runs on both the success and the failure path, after the reply
			// has been written.
			result.InvokePostAckCallback();
		}

		/// <summary>
		/// Dispatches an F1 frame by its type byte. It returns false for frames of 6 bytes or fewer
		/// and for unknown types, so the base class handles them.
		/// </summary>
		private bool TryHandleEmvMessage(byte[] message)
		{
			if(message.Length <= 6)
			{
				return false; // message too short to figure it out
			}

			byte cmdType = message[EmvCommand_CmdTypeIndex];
			switch(cmdType)
			{
				// Incoming ACK for our outgoing async command; the sequence number is at index 6.
				case 0x05:
					// EMV Async command ACK
					ProcessEmvAsyncAck(message[EmvCommand_SeqIdIndex], true, CpxEmvCommandStatus.Success);
					return true;

				// Incoming NAK. Its status byte at index 7 becomes the status returned by
				// SendEmvAsyncCommandCore.
				case 0x06:
					// EMV Async command NAK
					ProcessEmvAsyncAck(message[EmvCommand_SeqIdIndex], false, (CpxEmvCommandStatus)message[7]);
					return true;

				case 0x04:
					// EMV Async EMV Command
					ProcessEmvAsyncCommand(message);
					return true;

				// A sync response with status 0 resets both sequence counters before the sync
				// callback runs, so the next incoming async message is expected with number 128.
				case 0x02:
					// EMV Sync message response
					if(message[EmvCommand_StatusIndex] == 0)
					{
						// Sync RESPONSE with successful status == OpenSession success (resets the in-sequence)
						this.lastAckedInSeq = 127;
						this.outSeqNum = 0;
					}
					OnEmvSyncResponseReceived(message);
					return true;

				// These sync types go to the sync callback without touching the sequence counters.
				case 0x01:
				case 0x03:
				case 0x10:
					// EMV Sync message command, response, notification
					OnEmvSyncResponseReceived(message);
					return true;
			}

			// Message not identified, leave it for someone else
			return false;
		}

		/// <summary>
		/// Only F1 messages are offered to the EMV handlers. All others, and F1 frames they do not
		/// recognize, go to the base class.
		/// </summary>
		protected override void OnMessageReceived(ReadMessageType msgType, byte[] message)
		{
			switch(msgType)
			{
				case CpxCommManager.ReadMessageType.F1:
					if(TryHandleEmvMessage(message))
					{
						// We ate that message
						return;
					}
					break;
			}

			// Handle remaining messages
			base.OnMessageReceived(msgType, message);
		}
		#endregion
	}
}
