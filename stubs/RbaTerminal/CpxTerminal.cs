// Stands in for a CPX (Telium) PIN pad on the network, the "cpx" mode of this program: a plain
// loopback TCP listener (the host connects out to it) that speaks the CPX framing, STX payload ETX
// LRC with ACK/NAK (ENQ is answered with ACK, CAN counts as an ACK), where "F0." and "F1." frames
// carry a 2-byte big-endian length before a payload that may hold ETX. It answers:
//  - attach: 50. cancel with "50.", 5D.x identity ("5D.x/" fields split on '/'; 5D.6 reports E2EE
//    on for a P2PE terminal, "p2pe" on the command line), 6T. clock with "6T.0";
//  - the key exchange: a 40. working key load with "40.0", keeping the MAC key (type 1); a 66. MAC
//    verify with "66.00" when the MAC matches the one the stand-in gateway makes (see Mac), else "66.01";
//  - a 58. screen that waits for no key with "58.0"; the text of each screen is kept in LastScreen;
//  - F1. EMV sync open/close session with its sync reply (status 0); an F1. EMV async command
//    (the Vega EMV_INIT chunks) with the EMV-level ACK, then an EMV_INIT reply with reason EMV_OK;
//  - F0. MSR read (type 4): once the 58. prompt that waits for the swipe arrives, an F0. MSR reply
//    with tracks 2 and 1 built from the card number: the card read of a swipe payment;
//  - 6I. E2EE prompt and read (a P2PE terminal's swipe payment): a 6I. reply with the SRED record
//    of a swipe, the card data masked and track 2 encrypted;
//  - every other message (display, smart card, beeps) is only ACKed.
// It does not emulate the Vega EMV transaction flow (no chip card is ever inserted). It serves
// one connection at a time and keeps no state between runs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RbaTerminal
{
	public sealed class CpxTerminal : LoopbackTerminal
	{
		const byte STX = 0x02, ETX = 0x03, ENQ = 0x05, ACK = 0x06, NAK = 0x15, CAN = 0x18;
		const string SerialNumber = "80000002";

		static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

		readonly string _cardNumber;
		readonly AutoResetEvent _ackOrNak = new AutoResetEvent(false);
		bool _acked;
		bool _msrArmed;
		string _macKey;
		byte _emvSequence;
		int _reads;

		public CpxTerminal(int port, string cardNumber)
			: base(port)
		{
			_cardNumber = cardNumber;
		}

		/// <summary>
		/// RbaTerminal cpx &lt;port&gt; &lt;card number&gt; [p2pe]
		/// </summary>
		public static int Run(string[] args)
		{
			if (args.Length != 3 && (args.Length != 4 || args[3] != "p2pe"))
			{
				Console.Error.WriteLine("usage: RbaTerminal cpx <port> <card number> [p2pe]");
				return 2;
			}
			CpxTerminal terminal = new CpxTerminal(int.Parse(args[1]), args[2]) { P2pe = args.Length == 4 };
			terminal.Start();
			Console.WriteLine("CPX stand-in terminal listening on 127.0.0.1:{0}; Enter stops it", terminal.Port);
			if (Console.ReadLine() == null)
				Thread.Sleep(Timeout.Infinite);
			terminal.Stop();
			return 0;
		}

		/// <summary>
		/// A P2PE terminal: 5D.6 reports E2EE on, so the driver reads cards with 6I. and gets the
		/// card data masked and track 2 encrypted instead of clear tracks.
		/// </summary>
		public bool P2pe { get; set; }

		/// <summary>
		/// The four lines of the last 58. screen, e.g. the host's "APPROVED" after a payment.
		/// </summary>
		public string LastScreen { get; private set; }

		/// <summary>
		/// When set, the next frame goes out with a wrong LRC first (then as it should).
		/// </summary>
		public bool CorruptNextFrame { get; set; }

		/// <summary>
		/// The NAKs the host has sent for this terminal's frames.
		/// </summary>
		public int NaksReceived { get; private set; }

		/// <summary>
		/// Reads frames and control bytes; each good frame is ACKed (EMV async frames are
		/// acknowledged at the EMV level instead) and answered on a worker, so the reader stays
		/// free to see the host's ACKs of the answers.
		/// </summary>
		protected override void Serve(NetworkStream stream)
		{
			BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();
			Thread worker = new Thread(() =>
			{
				foreach (byte[] message in received.GetConsumingEnumerable())
					Answer(message);
			}) { IsBackground = true };
			worker.Start();

			List<byte> frame = null;
			byte lrc = 0;
			int lengthLeft = -1;
			try
			{
				int b;
				while ((b = stream.ReadByte()) >= 0)
				{
					if (frame == null)
					{
						if (b == ENQ)
							stream.WriteByte(ACK);
						else if (b == ACK || b == NAK || b == CAN)
						{
							_acked = b != NAK;
							if (b == NAK)
								NaksReceived++;
							_ackOrNak.Set();
						}
						else if (b == STX)
						{
							frame = new List<byte>();
							lrc = 0;
							lengthLeft = -1;
						}
						continue;
					}
					lrc ^= (byte)b;
					if (lengthLeft > 0)
					{
						frame.Add((byte)b);
						lengthLeft--;
					}
					else if (b != ETX)
					{
						frame.Add((byte)b);
						// "F0." or "F1." and the two length bytes: the payload is counted
						if (frame.Count == 5 && frame[0] == 'F' && (frame[1] == '0' || frame[1] == '1') && frame[2] == '.')
							lengthLeft = (frame[3] << 8) | frame[4];
					}
					else
					{
						int last = stream.ReadByte();
						bool good = last >= 0 && (byte)(lrc ^ last) == 0;
						byte[] message = frame.ToArray();
						if (!good)
							stream.WriteByte(NAK);
						else
						{
							if (!IsEmvAsync(message))
								stream.WriteByte(ACK);
							received.Add(message);
						}
						frame = null;
					}
				}
			}
			catch (IOException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			received.CompleteAdding();
			worker.Join();
		}

		static bool IsEmvAsync(byte[] message)
		{
			return message.Length > 6 && message[0] == 'F' && message[1] == '1' && message[5] >= 4 && message[5] <= 6;
		}

		static byte[] Frame(byte[] payload)
		{
			byte[] frame = new byte[payload.Length + 3];
			frame[0] = STX;
			payload.CopyTo(frame, 1);
			byte lrc = ETX;
			foreach (byte b in payload)
				lrc ^= b;
			frame[payload.Length + 1] = ETX;
			frame[payload.Length + 2] = lrc;
			return frame;
		}

		/// <summary>
		/// Sends one frame and waits for its ACK; a NAK or no answer in 2 s sends it again, three
		/// tries in all.
		/// </summary>
		void Send(byte[] payload)
		{
			byte[] frame = Frame(payload);
			for (int tries = 0; tries < 3; tries++)
			{
				_ackOrNak.Reset();
				byte[] sent = frame;
				if (CorruptNextFrame)
				{
					CorruptNextFrame = false;
					sent = (byte[])frame.Clone();
					sent[sent.Length - 1] ^= 0xFF;
				}
				try
				{
					_stream.Write(sent, 0, sent.Length);
				}
				catch (Exception)
				{
					return;
				}
				if (_ackOrNak.WaitOne(2000) && _acked)
					return;
			}
		}

		void Send(string message)
		{
			Send(Latin1.GetBytes(message));
		}

		/// <summary>
		/// "Fx." and the length of what follows, big-endian.
		/// </summary>
		static byte[] LengthFrame(char kind, params byte[] payload)
		{
			byte[] message = new byte[5 + payload.Length];
			message[0] = (byte)'F';
			message[1] = (byte)kind;
			message[2] = (byte)'.';
			message[3] = (byte)(payload.Length >> 8);
			message[4] = (byte)payload.Length;
			payload.CopyTo(message, 5);
			return message;
		}

		void Answer(byte[] message)
		{
			string text = Latin1.GetString(message);
			if (text.StartsWith("F1."))
				AnswerEmv(message);
			else if (text.StartsWith("F0."))
				// type 4, command 3: the magnetic stripe reader is armed for a swipe
				_msrArmed = message.Length > 8 && message[5] == 4;
			else if (text.StartsWith("50."))
				Send("50.");
			else if (text.StartsWith("5D."))
				Send(Identity(text.Length > 3 ? text[3] : ' '));
			else if (text.StartsWith("6T."))
				Send("6T.0");
			else if (text.StartsWith("40."))
			{
				// 40., key type, '4', the 16-character key
				if (text[3] == '1')
					_macKey = text.Substring(5, 16);
				Send("40.0");
			}
			else if (text.StartsWith("66."))
				// 66.1, '1', sixteen '0', the 8-character MAC, the data
				Send(text.Length >= 77 && _macKey != null && text.Substring(21, 8) == Mac(_macKey, text.Substring(text.Length - 48)) ? "66.00" : "66.01");
			else if (text.StartsWith("6I."))
				// 6I. prompt lines of an E2EE read: the swipe
				Send(Swipe());
			else if (text.StartsWith("58.") && text.Length > 7)
			{
				// 58. key flag, "041", four 16-character lines
				LastScreen = text.Substring(7);
				if (text[3] == '0')
					Send("58.0");
				else if (_msrArmed)
				{
					_msrArmed = false;
					Send(Swipe());
				}
			}
		}

		/// <summary>
		/// The fields the driver reads from each 5D. reply: 0 make at 2, application version and
		/// date at 4-6; 3 model at 1; 8 and 1 serial numbers at 1; 6 E2EE flag at 1 (0: clear tracks,
		/// 1: a P2PE terminal).
		/// </summary>
		string Identity(char type)
		{
			switch (type)
			{
				case '0': return "5D.0/CPX/STANDIN/0/0100/20260101/0";
				case '3': return "5D.3/CPX-SIM";
				case '6': return "5D.6/" + (P2pe ? "1" : "0");
				default: return "5D." + type + "/" + SerialNumber;
			}
		}

		/// <summary>
		/// The MAC the stand-in gateway gives a key change: the first 4 bytes, in hex, of an
		/// HMAC-SHA256 under the MAC key over the MAC, field and PIN keys that end the key-load block.
		/// </summary>
		static string Mac(string key, string keys)
		{
			using (var hmac = new HMACSHA256(Latin1.GetBytes(key)))
				return BitConverter.ToString(hmac.ComputeHash(Latin1.GetBytes(keys)), 0, 4).Replace("-", "");
		}

		/// <summary>
		/// F1. EMV: [5] function, [6] sequence, [7] status; async commands carry the service at 33
		/// and the reason at 34. Open and close session are answered in kind, each async command is
		/// acknowledged (function 5, its sequence) and an EMV_INIT (service 0) is answered EMV_OK
		/// as an async command of this terminal, numbered from 128 after the session opened.
		/// </summary>
		void AnswerEmv(byte[] message)
		{
			if (message.Length < 7)
				return;
			byte function = message[5];
			if (function == 2 || function == 3)
			{
				if (function == 2)
					_emvSequence = 128;
				byte[] reply = new byte[28];
				reply[0] = function;
				Send(LengthFrame('1', reply));
			}
			else if (function == 4)
			{
				SendRaw(LengthFrame('1', 5, message[6]));
				if (message.Length > 34 && message[33] == 0)
				{
					byte[] reply = new byte[32];
					reply[0] = 4;
					reply[1] = _emvSequence++;
					reply[3] = 1;
					reply[28] = 0; // EMV_INIT
					reply[29] = 1; // EMV_OK
					SendRaw(LengthFrame('1', reply));
				}
			}
		}

		/// <summary>
		/// EMV async frames get an EMV-level answer, not an ACK.
		/// </summary>
		void SendRaw(byte[] payload)
		{
			byte[] frame = Frame(payload);
			try
			{
				_stream.Write(frame, 0, frame.Length);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// The F0. MSR reply (type 4): track 2 status 0, its length and its characters as digits
		/// (low 4 bits, '=' as 0x0D), then track 1 the same way, its characters less 32. Expiry
		/// December three years on, service code 101. A P2PE terminal gives the 6I. reply instead
		/// (see Sred).
		/// </summary>
		byte[] Swipe()
		{
			string expiry = ((DateTime.Now.Year + 3) % 100).ToString("00") + "12";
			string track2 = _cardNumber + "=" + expiry + "101" + "0000000000";
			string track1 = "B" + _cardNumber + "^STANDIN/TEST CARD^" + expiry + "101" + "0000000000";
			if (P2pe)
				return Latin1.GetBytes(Sred(expiry, track1.Split('^')[1], track2));
			List<byte> data = new List<byte> { 4, 0, (byte)track2.Length };
			foreach (char c in track2)
				data.Add((byte)(c & 0x0F));
			data.Add(0);
			data.Add((byte)track1.Length);
			foreach (char c in track1)
				data.Add((byte)(c - 32));
			return LengthFrame('0', data.ToArray());
		}

		/// <summary>
		/// The 6I. reply of a swipe: status 0, "002" tracks, then the SRED record the driver reads
		/// (TeliumUtil.ParseTeliumSredData): first 6 and last 4 digits, the PAN length in 2, the Luhn
		/// check ('1' passed), expiry, service code, a language character, the name with its length
		/// in 2, '1' encrypted and type 'B', the 24-character key serial number, track 2 encrypted
		/// with its length in 2 (IV and cipher text in hex, triple-DES under a key made from the key
		/// serial number as the RBA stand-in makes it), no AES PAN, no MAC data, a language character.
		/// </summary>
		string Sred(string expiry, string name, string track2)
		{
			bool luhn = _cardNumber.Reverse().Select((c, i) => i % 2 == 0 ? c - '0' : (c - '0') * 2 % 10 + (c - '0') / 5).Sum() % 10 == 0;
			string ksn = "FFFF" + SerialNumber + (++_reads).ToString("000000000000");
			using (var des = TripleDES.Create())
			{
				des.Key = MD5.Create().ComputeHash(Latin1.GetBytes(ksn));
				byte[] clear = Latin1.GetBytes(track2);
				string encrypted = BitConverter.ToString(des.IV.Concat(des.CreateEncryptor().TransformFinalBlock(clear, 0, clear.Length)).ToArray()).Replace("-", "");
				return "6I.0002" + _cardNumber.Substring(0, 6) + _cardNumber.Substring(_cardNumber.Length - 4) + _cardNumber.Length.ToString("00")
					+ (luhn ? '1' : '0') + expiry + "101" + "0" + name.Length.ToString("00") + name + "1B" + ksn + encrypted.Length.ToString("00") + encrypted + "00" + "00" + "0";
			}
		}
	}
}
