// Stands in for an RBA PIN pad terminal on the network: a plain loopback TCP listener (the host
// connects out to it) that speaks the RBA framing, STX payload ETX LRC with ACK/NAK, and answers
// the driver's messages by their id:
//  - attach: 00. (offline), 11. status, 07. unit data, 08. health, 22. application id, 01. online;
//  - 04. payment type is echoed;
//  - 28. sets and 29. reads a variable, 60. writes and 61. reads a config setting (reply status
//    '2' = success, '3' = unknown id), from the small tables below;
//  - 10. hard reset is answered with a 10. reset message when config 0007/0009 is "1";
//  - 87. card read: a swipe, "23.0M<track 1>FS<track 2>", with tracks built from the card number
//    (a P2PE terminal, "p2pe" on the command line: masked tracks, FS and the encrypted ones);
//  - 33.01.0000 (the card-inserted query): "33.01.0000" and the card status (ChipInserted);
//  - 24. form: "24.0" and the first character of KeyedInput as the button pressed; 21./27. data
//    entry and 25. terms: status '0' and KeyedInput as the entry; the form or prompt is kept in
//    LastDisplay;
//  - 13. amount: the same swipe as a 50. authorization request for that amount; the host's 50.
//    approval or decline is kept in LastAuthorizationReply;
//  - 20. signature: "20.0", with a short stroke in the signature variables 000712/000700;
//  - software update: 62. file writes, 00. offline and 97. reboot are kept (AnswerSoftwareUpdate);
//    63. find file answers a written file's size and CRC-32, or '1' for a file it does not hold;
//  - every other message is only ACKed.
// It serves one connection at a time and keeps no state between runs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RbaTerminal
{
	public class Terminal : LoopbackTerminal
	{
		const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15;
		const char FS = '\x1C', GS = '\x1D';
		const string SerialNumber = "80000001";

		static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

		readonly string _cardNumber;
		readonly Dictionary<string, string> _config = new Dictionary<string, string>();
		readonly Dictionary<string, string> _variables = new Dictionary<string, string>();
		readonly AutoResetEvent _ackOrNak = new AutoResetEvent(false);
		bool _acked;
		/// <summary>
		/// The good frames read so far, counted as they arrive (before they are answered).
		/// </summary>
		protected int Received;
		int _transactionNumber;

		/// <summary>
		/// A P2PE terminal: card reads report encryption mode 11, masked tracks and the encrypted
		/// ones (variable 000411) instead of clear tracks.
		/// </summary>
		public bool P2pe
		{
			get { return _variables["000414"] == "11"; }
			set { _variables["000395"] = _variables["000414"] = value ? "11" : "0"; }
		}

		public Terminal(int port, string cardNumber)
			: base(port)
		{
			_cardNumber = cardNumber;

			// Config group/index: save state on 20.x, auth complete timer, on-demand mode,
			// post-transaction behavior (1: back to idle by itself), spin the BIN, kludges,
			// key id, contactless, country, EMV, card type map, PIN/AID lists, 23.x reply format,
			// reset message.
			string[] config = {
				"0009", "0006", "1", "0007", "0022", "25", "0007", "0015", "0",
				"0007", "0023", "1", "0005", "0002", "0", "0014", "0003", "0",
				"0091", "0015", "0", "0008", "0001", "0", "0007", "0044", "0",
				"0019", "0001", "0", "0014", "0004", "", "0014", "0005", "",
				"0014", "0006", "", "0014", "0007", "", "0013", "0014", "0", "0007", "0009", "0" };
			for (int i = 0; i < config.Length; i += 3)
				_config[config[i] + GS + config[i + 1]] = config[i + 2];

			// Variables: key status (no keys), encryption status of 23.x and 50.x reads (0: clear
			// tracks), payment type (B: credit), cash back cents.
			_variables["000810"] = "";
			_variables["000395"] = "0";
			_variables["000414"] = "0";
			_variables["000404"] = "B";
			_variables["000305"] = "0";
		}

		/// <summary>
		/// The host's last 50. message: "50." serial, '0', transaction number, "AP" or "ER", ...
		/// </summary>
		public string LastAuthorizationReply { get; private set; }

		/// <summary>
		/// A chip card sits in the reader, as the card-inserted query reports it.
		/// </summary>
		public bool ChipInserted { get; set; }

		/// <summary>
		/// What the "user" keys in on a form or a data entry prompt; "1" by default.
		/// </summary>
		public string KeyedInput { get; set; } = "1";

		/// <summary>
		/// The last 21./24./25./27. message: the form or prompt shown.
		/// </summary>
		public string LastDisplay { get; private set; }

		/// <summary>
		/// Reads frames and ACK/NAK bytes; each good frame is ACKed and answered on a worker, so
		/// the reader stays free to see the host's ACKs of the answers.
		/// </summary>
		protected override void Serve(NetworkStream stream)
		{
			BlockingCollection<string> received = new BlockingCollection<string>();
			Thread worker = new Thread(() =>
			{
				foreach (string message in received.GetConsumingEnumerable())
					Answer(message);
			}) { IsBackground = true };
			worker.Start();

			List<byte> frame = null;
			byte lrc = 0;
			bool waitLrc = false;
			try
			{
				int b;
				while ((b = stream.ReadByte()) >= 0)
				{
					if (waitLrc)
					{
						waitLrc = false;
						bool good = (byte)(lrc ^ b) == 0;
						string message = Latin1.GetString(frame.ToArray());
						// The host goes on at the ACK, so the 50. it only tells the terminal is kept first.
						if (good && message.StartsWith("50."))
							LastAuthorizationReply = message;
						stream.WriteByte(good ? ACK : NAK);
						if (good)
						{
							Interlocked.Increment(ref Received);
							received.Add(message);
						}
						frame = null;
					}
					else if (frame == null)
					{
						if (b == ACK || b == NAK)
						{
							_acked = b == ACK;
							_ackOrNak.Set();
						}
						else if (b == STX)
						{
							frame = new List<byte>();
							lrc = 0;
						}
					}
					else
					{
						lrc ^= (byte)b;
						if (b == ETX)
							waitLrc = true;
						else
							frame.Add((byte)b);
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

		/// <summary>
		/// Sends one frame and waits for its ACK; a NAK or no answer in 2 s sends it again, three
		/// tries in all.
		/// </summary>
		protected void Send(string message)
		{
			byte[] payload = Latin1.GetBytes(message);
			byte[] frame = new byte[payload.Length + 3];
			frame[0] = STX;
			payload.CopyTo(frame, 1);
			byte lrc = ETX;
			foreach (byte b in payload)
				lrc ^= b;
			frame[payload.Length + 1] = ETX;
			frame[payload.Length + 2] = lrc;
			for (int tries = 0; tries < 3; tries++)
			{
				_ackOrNak.Reset();
				try
				{
					_stream.Write(frame, 0, frame.Length);
				}
				catch (Exception)
				{
					return;
				}
				if (_ackOrNak.WaitOne(2000) && _acked)
					return;
			}
		}

		protected virtual void Answer(string message)
		{
			int dot = message.IndexOf('.');
			string id = dot < 0 ? message : message.Substring(0, dot);
			string body = dot < 0 ? "" : message.Substring(dot + 1);
			switch (id)
			{
				case "33":
					// The driver's card-inserted query, 33.01.0000: 'I' when a chip card is in the reader.
					if (body == "01.0000")
						Send("33.01.0000" + FS + (ChipInserted ? "00I" : "000"));
					break;
				case "01":
				case "04":
					Send(message);
					break;
				case "07":
					Send("07." + string.Join(FS.ToString(), "STANDIN", "SIM100", SerialNumber, "16384", "65536", "0100",
						"0200", "0300", "1800", "0400", "0500", "100", "0", SerialNumber));
					break;
				case "08":
					Send("08." + string.Join(FS.ToString(), "0", "0", "0", "0", "0", "1", "SIM100", SerialNumber, "0300",
						"1800", "0200", "0100", "0400", "0500", "16384", "65536", "010120", "0", "PEN_OK", "RBA_SIM",
						"STANDIN", "0100"));
					break;
				case "10":
					if (GetConfig("0007" + GS + "0009") == "1")
						Send("10.");
					break;
				case "11":
					Send("11.00");
					break;
				case "13":
					Send(AuthorizationRequest(body));
					break;
				case "20":
					_variables["000712"] = "1";
					_variables["000700"] = EncodeStroke(10, 10, 40, 30, 80, 20);
					Send("20.0");
					break;
				case "22":
					Send("22.RBA_SIM" + FS + "1800");
					break;
				case "21":
				case "24":
				case "25":
				case "27":
					LastDisplay = message;
					Send(id + ".0" + (id == "24" ? KeyedInput.Substring(0, 1) : KeyedInput));
					break;
				case "28":
					// 28.[9|1]0<6-digit id><value>
					if (body.Length >= 8)
						_variables[body.Substring(2, 6)] = body.Substring(8);
					break;
				case "29":
					ReadVariable(body.Length >= 8 ? body.Substring(2, 6) : body);
					break;
				case "60":
					string[] write = body.Split(new char[] { GS }, 3);
					if (write.Length == 3)
						_config[write[0] + GS + write[1]] = write[2];
					Send("60." + (write.Length == 3 ? "2" : "5"));
					break;
				case "61":
					string[] read = body.Split(GS);
					string value = GetConfig(body);
					Send("61." + (value == null ? "3" : "2") + read[0] + GS + (read.Length > 1 ? read[1] : "") + GS + value);
					break;
				case "87":
					Swipe();
					Send("23.0M" + _variables["000406"] + FS + _variables["000407"] + (P2pe ? FS + _variables["000411"] : ""));
					break;
				case "00":
				case "62":
				case "97":
					AnswerSoftwareUpdate(id, body);
					break;
				case "63":
					// 63.<path> FS <hash code>: the file is looked up by its name without the directory.
					string path = body.Split(FS)[0];
					byte[] file;
					if (!Files.TryGetValue(path.Substring(path.LastIndexOf('/') + 1), out file))
						Send("63.1");
					else
					{
						var crc = new ICSharpCode.SharpZipLib.Checksum.Crc32();
						crc.Update(file);
						Send("63.0" + file.Length + FS + crc.Value.ToString("x8"));
					}
					break;
			}
		}

		// Software update (the host's PAL engine): files written by 62. records, cycles offline
		// (00.) and reboots (97.) received, kept for a run to see.
		public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
		public int OfflineCount, RebootCount;
		string _fileName;
		List<byte> _fileData;

		/// <summary>
		/// 62.: record type ('0' whole file, '1' first, '2' next, '3' last, '9' abort), '8', the
		/// segment number in 2, "0000", the unpack and UIB flags, the file name and FS in the first
		/// record, then the data, where 255 starts a pair (255 255 is 255, 255 x is x - 32). The
		/// last record is answered "62.0" and the file's size. 97. drops the connection as the
		/// terminal restarts.
		/// </summary>
		void AnswerSoftwareUpdate(string id, string body)
		{
			if (id == "00")
				Interlocked.Increment(ref OfflineCount);
			else if (id == "97")
			{
				Interlocked.Increment(ref RebootCount);
				_stream.Close();
			}
			else if (body.Length >= 10 && body[0] != '9')
			{
				string data = body.Substring(10);
				if (body[0] == '0' || body[0] == '1')
				{
					int fs = data.IndexOf(FS);
					_fileName = data.Substring(0, fs);
					data = data.Substring(fs + 1);
					_fileData = new List<byte>();
				}
				for (int i = 0; i < data.Length; i++)
					_fileData.Add(data[i] != '\xFF' ? (byte)data[i] : data[++i] == '\xFF' ? (byte)255 : (byte)(data[i] - 32));
				if (body[0] == '0' || body[0] == '3')
				{
					Files[_fileName] = _fileData.ToArray();
					Send("62.0" + _fileData.Count);
				}
			}
		}

		/// <summary>
		/// Group 11 holds the card type entries: 26 characters, the last one ('0') meaning no
		/// signature prompt after the authorization.
		/// </summary>
		string GetConfig(string key)
		{
			string value;
			if (_config.TryGetValue(key, out value))
				return value;
			return key.StartsWith("11" + GS) ? new string('0', 26) : null;
		}

		void ReadVariable(string id)
		{
			string value;
			bool known = _variables.TryGetValue(id, out value);
			Send("29." + (known ? "2" : "3") + "0" + id + value);
		}

		/// <summary>
		/// The card's tracks as a swipe leaves them in variables 000406/000407: expiry December
		/// three years on, service code 101.
		/// </summary>
		void Swipe()
		{
			string expiry = ((DateTime.Now.Year + 3) % 100).ToString("00") + "12";
			string track1 = "B" + _cardNumber + "^STANDIN/TEST CARD^" + expiry + "101" + "0000000000";
			string track2 = _cardNumber + "=" + expiry + "101" + "0000000000";
			if (!P2pe)
			{
				_variables["000406"] = track1;
				_variables["000407"] = track2;
				return;
			}
			// Masked tracks (first 6 and last 4 digits) and, in variable 000411, the key serial
			// number and both tracks triple-DES encrypted under a key made from it, in hex.
			string pan = _cardNumber.Substring(0, 6) + new string('*', _cardNumber.Length - 10) + _cardNumber.Substring(_cardNumber.Length - 4);
			_variables["000406"] = track1.Replace(_cardNumber, pan);
			_variables["000407"] = track2.Replace(_cardNumber, pan);
			string ksn = "FFFF" + SerialNumber + _transactionNumber.ToString("00000000");
			using (var des = TripleDES.Create())
			{
				des.Key = MD5.Create().ComputeHash(Latin1.GetBytes(ksn));
				byte[] clear = Latin1.GetBytes(track1 + FS + track2);
				byte[] encrypted = des.CreateEncryptor().TransformFinalBlock(clear, 0, clear.Length);
				_variables["000411"] = ksn + ":" + clear.Length + ":" + des.IV.Length + ":" + BitConverter.ToString(des.IV.Concat(encrypted).ToArray()).Replace("-", "");
			}
		}

		/// <summary>
		/// The 50. request: 43 characters the driver does not read, the serial number at 46, '0',
		/// the transaction number at 55, '0', entry mode 'B' (swiped) at 60, then the fields
		/// track 2, PIN data (none) and the amount in cents.
		/// </summary>
		string AuthorizationRequest(string cents)
		{
			Swipe();
			_transactionNumber = (_transactionNumber + 1) % 10000;
			return "50." + new string('0', 43) + SerialNumber + "0" + _transactionNumber.ToString("0000") + "0" + "B"
				+ _variables["000407"] + FS + FS + int.Parse(cents, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// One pen stroke in the signature encoding: a segment start ('`'), the first point as
		/// three characters (x bits 3-8, y bits 3-8, x and y bits 0-2), each later point as a
		/// 9-bit two's-complement step, then pen up ('p'). Points stay below 512.
		/// </summary>
		static string EncodeStroke(params int[] xy)
		{
			StringBuilder sb = new StringBuilder("`");
			int px = 0, py = 0;
			for (int i = 0; i < xy.Length; i += 2)
			{
				int x = (xy[i] - px) & 0x1FF, y = (xy[i + 1] - py) & 0x1FF;
				sb.Append((char)(32 + (x >> 3))).Append((char)(32 + (y >> 3))).Append((char)(32 + (((x & 7) << 3) | (y & 7))));
				px = xy[i];
				py = xy[i + 1];
			}
			return sb.Append('p').ToString();
		}
	}
}
