// Stands in for an FPE ("PosPortal" forms engine) PIN pad on the network, a mode of the RBA
// stand-in: the same loopback listener and STX payload ETX LRC framing with ACK/NAK, and these
// answers to the driver's messages:
//  - "T": "T" and the terminal type code; "G", "b2": only ACKed;
//  - "v" with GV fields: one "v" reply with a GV record for each variable (status '0' and its
//    value, or '1' for a variable it does not have); SV fields set variables;
//  - "v" with an FN field shows that form: "idle" fires the idle event (after IdleFormTime); "cardread" fires a swipe
//    (rswipe) and goes idle; "EMV_InsertCard" (a payment) fires tswipe; "authorize" fires authorize;
//    "payendsig" and "tcsig" fire a signature (tsig with sig), "payendnosig" none, and each then goes idle
//    after showing its message for MessageTime (a second), unless the host sends a message (the next
//    form) meanwhile;
//  - "P" file records: collected until the last one ('N'); after a PACKINGLIST file (one file name
//    a line) it asks for each file in turn with "R<name>" and then restarts ("@" does that too): it
//    closes the connection, as a terminal does when it reboots.
// The swipe is built from the card number on the command line, encrypted (triple DES under a key of
// this run, which nobody here can decrypt) with the masked tracks beside it.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RbaTerminal
{
	public sealed class FpeTerminal : Terminal
	{
		const char FS = '\x1C';
		const char TypeCode = 'I';
		const string SerialNumber = "80000001";

		static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

		readonly string _cardNumber;
		readonly Dictionary<string, string> _variables = new Dictionary<string, string>();
		readonly Dictionary<string, StringBuilder> _files = new Dictionary<string, StringBuilder>();
		readonly Queue<string> _packageFiles = new Queue<string>();
		readonly TripleDES _cipher = TripleDES.Create();
		string _writing;
		bool _inPackage;
		int _ksnCounter;

		public FpeTerminal(int port, string cardNumber) : base(port, cardNumber)
		{
			_cardNumber = cardNumber;
			_variables["TerminalType"] = "L5400";
			_variables["SerialNumber"] = SerialNumber;
			_variables["debit_aid_list"] = "";
			_variables["AppName"] = "FPE_SIM";
			_variables["ApplicationVersion"] = "1.00";
			_variables["OSVersion"] = "1.00";
			_variables["CurrentForm"] = "laneclosed";
		}

		/// <summary>
		/// How long an end form shows its message before it goes idle, in milliseconds.
		/// </summary>
		public int MessageTime = 1000;

		/// <summary>
		/// How long the idle form takes to come up before its idle event, in milliseconds.
		/// </summary>
		public int IdleFormTime;

		/// <summary>
		/// The files written to it, by name, as the host sent them.
		/// </summary>
		public IDictionary<string, string> Files
		{
			get
			{
				var files = new Dictionary<string, string>();
				lock (_files)
					foreach (var f in _files)
						files[f.Key] = f.Value.ToString();
				return files;
			}
		}

		protected override void Answer(string message)
		{
			if (message.Length == 0)
				return;
			switch (message[0])
			{
				case 'T':
					Send("T" + TypeCode);
					break;
				case 'v':
					AnswerV(message);
					break;
				case 'P':
					FileRecord(message);
					break;
				case '@':
					Restart();
					break;
			}
		}

		void AnswerV(string message)
		{
			var reply = new StringBuilder();
			string form = null;
			string name = null;
			bool asking = false;
			foreach (string field in message.Substring(1).Split(FS))
			{
				string code = field.Length >= 2 ? field.Substring(0, 2) : field;
				string value = field.Length >= 2 ? field.Substring(2) : "";
				switch (code)
				{
					case "GV":
					case "SV":
						asking = code == "GV";
						break;
					case "VN":
						name = value;
						string known;
						if (!asking)
							break;
						if (_variables.TryGetValue(value, out known))
							reply.Append(FS).Append("GV0").Append(FS).Append("VN").Append(value).Append(FS).Append("VV").Append(known);
						else
							reply.Append(FS).Append("GV1").Append(FS).Append("VN").Append(value);
						break;
					case "VV":
						if (!asking && name != null)
							_variables[name] = value;
						break;
					case "FN":
						form = value;
						break;
				}
			}
			if (reply.Length > 0)
				Send("v" + reply);
			if (form != null)
				ShowForm(form);
		}

		void ShowForm(string form)
		{
			_variables["CurrentForm"] = form;
			switch (form)
			{
				case "idle":
					Thread.Sleep(IdleFormTime);
					Fire("idle");
					break;
				case "cardread":
					Fire("rswipe", SwipeData());
					Fire("idle");
					break;
				case "EMV_InsertCard":
					Fire("tswipe", SwipeData());
					break;
				case "authorize":
					Fire("authorize", SwipeData());
					break;
				case "payendsig":
				case "tcsig":
					Fire("tsig", "sig", Signature());
					GoIdleAfterMessage();
					break;
				case "payendnosig":
					GoIdleAfterMessage();
					break;
			}
		}

		/// <summary>
		/// An end form shows its message for a moment, then goes idle; a message from the host in
		/// that moment (the next form) takes its place and no idle event comes.
		/// </summary>
		void GoIdleAfterMessage()
		{
			int received = Received;
			Thread.Sleep(MessageTime);
			if (Received == received)
				Fire("idle");
		}

		/// <summary>
		/// An event: "v", then FE records, the event name first, then name/value pairs.
		/// </summary>
		void Fire(string ev, params string[] vars)
		{
			var sb = new StringBuilder("v").Append(FS).Append("FE").Append(FS).Append("VNevent").Append(FS).Append("VV").Append(ev);
			for (int i = 0; i < vars.Length; i += 2)
				sb.Append(FS).Append("FE").Append(FS).Append("VN").Append(vars[i]).Append(FS).Append("VV").Append(vars[i + 1]);
			Send(sb.ToString());
		}

		/// <summary>
		/// The swipe's variables: expiry December three years on, service code 101 (not a chip
		/// card), a credit card by its BIN, the tracks encrypted (e2eEncType 4) with masked copies.
		/// </summary>
		string[] SwipeData()
		{
			string expiry = ((DateTime.Now.Year + 3) % 100).ToString("00") + "12";
			string track1 = "B" + _cardNumber + "^STANDIN/TEST CARD^" + expiry + "101" + "0000000000";
			string track2 = _cardNumber + "=" + expiry + "101" + "0000000000";
			string pan = _cardNumber.Substring(0, 6) + new string('*', _cardNumber.Length - 10) + _cardNumber.Substring(_cardNumber.Length - 4);
			string discretionary = new string('*', 10);
			_ksnCounter++;
			return new[] {
				"maskAccountNumber", pan,
				"entryMode", "swiped",
				"cardType", "credit",
				"BIN.Name", "credit",
				"ServiceCode", "101",
				"e2eEncType", "4",
				"Track1Data", "B" + pan + "^STANDIN/TEST CARD^" + expiry + "101" + discretionary,
				"Track2Data", pan + "=" + expiry + "101" + discretionary,
				"encTrack1Data", Encrypt(track1),
				"encTrack2Data", Encrypt(track2),
				"DUKPTP2P.KSN", "FFFF9876543210E" + _ksnCounter.ToString("00000"),
			};
		}

		string Encrypt(string track)
		{
			byte[] clear = Latin1.GetBytes(track);
			using (ICryptoTransform enc = _cipher.CreateEncryptor())
				return BitConverter.ToString(enc.TransformFinalBlock(clear, 0, clear.Length)).Replace("-", "");
		}

		/// <summary>
		/// One pen stroke, base64: a header (id, header length 8, x and y resolution and size,
		/// 16-bit big-endian), then bits: a move point ('1', x in 10 bits, y in 10 bits) and draw
		/// points ('0', x and y steps in 6-bit two's complement).
		/// </summary>
		static string Signature()
		{
			var bits = new List<bool>();
			Action<int, int> put = (value, count) => { for (int i = count - 1; i >= 0; i--) bits.Add(((value >> i) & 1) != 0); };
			put(1, 1); put(10, 10); put(20, 10);
			int[] steps = { 30, -20, 31, 10, 9, 0 };
			for (int i = 0; i < steps.Length; i += 2)
			{
				put(0, 1); put(steps[i] & 0x3F, 6); put(steps[i + 1] & 0x3F, 6);
			}
			byte[] data = new byte[10 + (bits.Count + 7) / 8];
			data[0] = 1;
			data[1] = 8;
			ushort[] header = { 320, 240, 320, 240 };
			for (int i = 0; i < header.Length; i++)
			{
				data[2 + 2 * i] = (byte)(header[i] >> 8);
				data[3 + 2 * i] = (byte)header[i];
			}
			for (int i = 0; i < bits.Count; i++)
				if (bits[i])
					data[10 + i / 8] |= (byte)(0x80 >> (i % 8));
			return Convert.ToBase64String(data);
		}

		/// <summary>
		/// "P", record type ('Y' more to come, 'N' last), length in 3 digits, file name, FS, data.
		/// </summary>
		void FileRecord(string record)
		{
			int fs = record.IndexOf(FS, 5);
			if (fs < 0)
				return;
			string name = record.Substring(5, fs - 5);
			string data = record.Substring(fs + 1, int.Parse(record.Substring(2, 3)));
			StringBuilder file;
			lock (_files)
			{
				// a record with no file under way starts one
				if (_writing == null)
					_files[name] = new StringBuilder();
				_writing = name;
				file = _files[name];
				file.Append(data);
			}
			if (record[1] != 'N')
				return;
			_writing = null;
			if (name.Equals("PACKINGLIST", StringComparison.OrdinalIgnoreCase))
			{
				_inPackage = true;
				_packageFiles.Clear();
				foreach (string line in file.ToString().Split('\r', '\n'))
					if (line.Trim().Length > 0)
						_packageFiles.Enqueue(line.Trim());
			}
			else if (!_inPackage)
			{
				return;
			}
			if (_packageFiles.Count > 0)
			{
				Send("R" + _packageFiles.Dequeue());
			}
			else
			{
				_inPackage = false;
				Restart();
			}
		}

		void Restart()
		{
			var stream = _stream;
			if (stream != null)
				stream.Close();
		}
	}
}
