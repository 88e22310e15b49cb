/*
 * A Windows Forms test client that builds a request, sends it to a server and shows the reply as
 * an object, as text, as a hex dump, as a receipt and as a signature image. The request is either
 * an object edited in the pgRequest property grid or typed text, depending on which request tab is
 * active. btnSubmit_Click picks a TestMessageHandler from the interface tab and the wire format
 * combo; that handler supplies the codec factory, optional pre-filter, metadata and validation
 * steps, and the transport factory. Sending runs on a thread-pool thread, and ProcessSubmitResult
 * marshals the decoded reply or the exception back to the UI thread. The _cts field links a
 * running submit to the Cancel button. The DoSubmit methods take other routes: a length-framed TCP
 * socket (SendRequestToServer) or an HTTP XML post (postXMLData).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

using MiscUtils;

using MiscUtil;
using MsrLib;
using MsrLib.SigCap;
using OperaServiceLibrary.ReceiptData;
using WelsaLor;
using Synolix.Codec.Standard;
using FenbeVan.Formatters;
using WelsaLor.SynolixConn;

namespace FenbeVan
{
	/// <summary>
	/// The main window; besides the controls it holds the receipt header strings read from app
	/// settings and the cancellation source of the current submit.
	/// </summary>
	public class TestClient : Form
	{
		/// <summary>
		/// Created anew by each btnSubmit_Click, and its token is handed to the transport;
		/// btnCancelSubmit_Click cancels it, and it stays null until the first submit, which is why
		/// the cancel handler checks for null.
		/// </summary>
		private CancellationTokenSource _cts;

        #region constructor
        /// <summary>
        /// InitializeComponent must run first, because every later step reads or fills designer
        /// controls; NewRequest relies on tcInterface's designer-selected first tab (Transaction)
        /// and so starts with a POSRequest.
        /// </summary>
        public TestClient()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			//
			// Register select-all behavior for the text boxes
			//
			MiscUtils.TextBoxUtil.RegisterSelectAllHandler(txtRawRequest, txtRawResponse, txtTextRequest, txtTextResponse);

			//
			// Initialize the request object
			//
			NewRequest();

			// GetSubmitSource reads these tags; the Raw request tab has no tag, so selecting it
			// yields Unknown and disables Submit.
			tabRequestObject.Tag = SubmitSource.Object;
			tabRequestText.Tag = SubmitSource.Text;

			// Sets the initial Submit state; tcRequest_SelectedIndexChanged keeps it up to date
			// afterwards.
			btnSubmit.Enabled = GetSubmitSource() != SubmitSource.Unknown;

			// populate list of messaging encodings
			lstObjectMessageFormat.Items.AddRange(new object[] { 
				new StandardMessageFormatter(
					"POS_REQ", 
					() => new POSRequestCodec("POS_REQ"),
					() => new POSResponseCodec()),
			});
			// DoSubmitObject casts SelectedItem without a null check, so a selection is set here.
			lstObjectMessageFormat.SelectedIndex = 0;

			// GetSelectedWireFormat casts these items back to TestMessageEncoding; the combo is
			// not a drop-down list, so typed text that matches no item gives a null SelectedItem
			// there.
			lstTextMessageFormat.Items.AddRange(new object[] {
				TestMessageEncoding.Xml,
				TestMessageEncoding.Nvp,
			});
			lstTextMessageFormat.SelectedIndex = 0;

            // Produces "host:port" text that ParseEndPoint parses again at send time; a missing
            // app-settings key adds an empty string to the concatenation.
            txtNVPServer.Text = ConfigurationManager.AppSettings["address"] + ":" + ConfigurationManager.AppSettings["NVPport"];
			txtXMLServer.Text = ConfigurationManager.AppSettings["address"] + ":" + ConfigurationManager.AppSettings["XMLport"];
			// A fixed-width font keeps the hex dump columns and the text renderings aligned.
			MakeMonospace(txtRawRequest);
			MakeMonospace(txtRawResponse);
			MakeMonospace(txtTextRequest);
			MakeMonospace(txtTextResponse);

			// MakeReceipt prints the merchant name and the three address lines at the top of the
			// receipt when they are not empty.
			MerchantName = ConfigurationManager.AppSettings["MerchantName"];
			Address1 = ConfigurationManager.AppSettings["Address1"];
			Address2 = ConfigurationManager.AppSettings["Address2"];
			Address3 = ConfigurationManager.AppSettings["Address3"];
			Footer = ConfigurationManager.AppSettings["footer"];
			Agreement = ConfigurationManager.AppSettings["agreement"];

			// Each entry pairs a URL path, appended to txtPoiDirectAddress by
			// DirectPoiTransportFactory, with a request factory used by NewRequest and the request
			// and response types given to DirectPoiCodecFactory.
			lstDirectPoiAction.Items.AddRange(new object[] {
				new DirectPoiActionSetting("/poi/formEntry",   () => new WelsaLor.FormEntryRequest(),   typeof(WelsaLor.FormEntryRequest),   typeof(WelsaLor.FormEntryResponse)),
				new DirectPoiActionSetting("/poi/devInfo",     () => new WelsaLor.DevInfoRequest(),     typeof(WelsaLor.DevInfoRequest),     typeof(WelsaLor.DevInfoResponse)),
				new DirectPoiActionSetting("/poi/lineDisplay", () => new WelsaLor.LineDisplayRequest(), typeof(WelsaLor.LineDisplayRequest), typeof(WelsaLor.LineDisplayResponse)),
				new DirectPoiActionSetting("/poi/sigCap",      () => new WelsaLor.SigCapRequest(),      typeof(WelsaLor.SigCapRequest),      typeof(WelsaLor.SigCapResponse)),
			});
			// GetSelectedTestMessageHandler casts the selected item for the DirectPOI tab, so a
			// default selection is set here.
			lstDirectPoiAction.SelectedIndex = 0;
		}
		#endregion

		#region utility

		/// <summary>
		/// Only the family changes to the generic monospace one; size and unit are kept and the
		/// style is not carried over.
		/// </summary>
		static void MakeMonospace(Control c)
		{
			c.Font = MakeMonospace(c.Font);
		}

		static Font MakeMonospace(Font f)
		{
			return new Font(FontFamily.GenericMonospace
				, f.Size
				, f.Unit
				);
		}

		/// <summary>
		/// The grid always receives the object wrapped in AutoExpandableTypeDescriptor, and
		/// GetCurrentRequest casts back through that wrapper, so any code that assigns
		/// pgRequest.SelectedObject has to use the same wrapper; null clears the grid.
		/// </summary>
		private void SetRequestObject(object o)
		{
			pgRequest.SelectedObject = o == null ? null : new AutoExpandableTypeDescriptor(o);
		}

		private void SetResponseObject(object o)
		{
			pgResponse.SelectedObject = o == null ? null : new AutoExpandableTypeDescriptor(o);
		}
		#endregion

		#region Client message capabilities
		/// <summary>
		/// DoSubmitXML posts this string as it stands; nothing in this class assigns it.
		/// </summary>
		public string xml { get; set; }
		public string MerchantName { get; set; }
		public string Address1 { get; set; }
		public string Address2 { get; set; }
		public string Address3 { get; set; }
		public string Footer { get; set; }
		public string Agreement { get; set; }
		public string Disclaimer { get; set; }
		public string DCCMCDisclaimer { get; set; }
		public string DCCVSDisclaimer { get; set; }

		#endregion

		#region UI actions

		/// <summary>
		/// Chooses the request type from the interface tab: Transaction builds a fresh POSRequest,
		/// DirectPOI calls the selected action's factory, and with no action selected the grid
		/// keeps its old object.
		/// </summary>
		private void NewRequest()
		{
			if (tcInterface.SelectedTab == tabTransMode)
			{
				var posrq = new POSRequest();
				Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
				var file = System.Diagnostics.FileVersionInfo.GetVersionInfo(thisExe.Location);
				string verstr = file.FileVersion;
				posrq.ClientEnvironment = thisExe.GetName().Name + " " + verstr;
				// The "n" format gives 32 hex digits with no dashes, and the first 16 are
				// upper-cased, so a GUID starting a1b2c3d4-e5f6-0718 becomes "A1B2C3D4E5F60718".
				posrq.MerchantReferenceCode = System.Guid.NewGuid().ToString("n").Substring(0, 16).ToUpper();
				posrq.RequestType = POSRequestType.Authorization;

				SetRequestObject(posrq);
			}
			else if (tcInterface.SelectedTab == tabPoiDirect)
			{
				var selectedSetting = lstDirectPoiAction.SelectedItem as DirectPoiActionSetting;
				if (selectedSetting != null)
				{
					var newRequest = selectedSetting.CreateRequest();
					SetRequestObject(newRequest);
				}
			}
		}

		private void btnClear_Click(object sender, EventArgs e)
		{
			NewRequest();
		}

		/// <summary>
		/// Returns null when the grid is empty and throws InvalidCastException when the wrapped
		/// object is not a MessageBase.
		/// </summary>
		MessageBase GetCurrentRequest()
		{
			var wrap = (AutoExpandableTypeDescriptor)pgRequest.SelectedObject;
			if (wrap == null)
				return null;
			return (MessageBase)wrap.WrappedObject;
		}

        IPEndPoint ParseEndPoint(string s)
		{
			Uri u = new Uri("http://" + s + "/", UriKind.Absolute);
			string hostPart = u.Host;
			IPAddress ipAddress;
			if (!IPAddress.TryParse(hostPart, out ipAddress))
			{
				IPHostEntry hostEntry = Dns.GetHostEntry(hostPart);
				ipAddress = hostEntry.AddressList[0];
			}
			var port = (u.IsDefaultPort ? 0 : u.Port);
			return new IPEndPoint(ipAddress, port);
		}

		enum SubmitSource { Unknown, Object, Text }

		/// <summary>
		/// The tab's Tag holds a boxed SubmitSource; the "as SubmitSource?" cast yields null for an
		/// untagged tab, which maps to Unknown.
		/// </summary>
		SubmitSource GetSubmitSource()
		{
			var tab = tcRequest.SelectedTab;
			if (tab == null)
				return SubmitSource.Unknown;
			var r = tab.Tag as SubmitSource?;
			return r ?? SubmitSource.Unknown;
		}

		bool IsObjectMode()
		{
			return GetSubmitSource() == SubmitSource.Object;
		}

		/// <summary>
		/// Interface name and transport data come from the text boxes; LaneId is copied only in
		/// Object mode, which then needs a request in the grid, since GetCurrentRequest returns
		/// null for an empty one.
		/// </summary>
		MessageMetadata GetMessageMetadata()
		{
			var mm = new MessageMetadata();
			mm.InterfaceName = txtInterfaceName.Text;
			mm.TransportData = txtTransportData.Text;

			if (IsObjectMode())
			{
				var rq = GetCurrentRequest();
				mm.LaneId = rq.LaneId;
			}

			return mm;
		}

		/// <summary>
		/// The ASCII charset decides how bytes are shown in the dump's character column.
		/// </summary>
		static string HexDump(byte[] buffer)
		{
			var hd = new HexDumper(buffer);
			hd.Charset = Encoding.ASCII;
			StringWriter sw = new StringWriter();
			hd.Dump(sw);
			return sw.ToString();
		}

		/// <summary>
		/// Joins the two buffers so that header and body appear as one continuous listing with
		/// continuous offsets.
		/// </summary>
		static string HexDump(byte[] buf1, byte[] buf2)
		{
			var buffer = new byte[buf1.Length + buf2.Length];
			buf1.CopyTo(buffer, 0);
			buf2.CopyTo(buffer, buf1.Length);
			return HexDump(buffer);
		}

		/// <summary>
		/// Frames raw_treq with a length header, sends it over a new TCP connection to the NVP
		/// server field, then reads a header of the same style and a body of the length it states.
		/// Both dump boxes are filled on the way, and the returned array is the body alone, without
		/// the header.
		/// </summary>
		byte[] SendRequestToServer(MessageFormatter formatter, byte[] raw_treq)
		{
			// come up with the wire header format for the request
			MemoryStream full_req = new MemoryStream();
			byte[] req_header;
			if (formatter.IsCobolFormat)
			{
				// The COBOL-style header is "CBL1" plus the length as 8 zero-padded decimal
				// digits, so a 345-byte body gives the 12-byte header "CBL100000345".
				var reqHeaderString = "CBL1" + raw_treq.Length.ToString("D8");
				req_header = Encoding.ASCII.GetBytes(reqHeaderString);
			}
			else
			{
				// On a little-endian host this yields the big-endian length bytes: 345 becomes 00
				// 00 01 59.
				int nlen = IPAddress.HostToNetworkOrder(raw_treq.Length);
				req_header = BitConverter.GetBytes(nlen);
			}

			// construct the full request
			full_req.Write(req_header, 0, req_header.Length);
			full_req.Write(raw_treq, 0, raw_treq.Length);
			byte[] raw_full_req = full_req.ToArray();

			// The request dump is shown before connecting, so it stays visible if the connection
			// fails.
			txtRawRequest.Text = HexDump(raw_full_req);

			// The socket path always uses txtNVPServer, whatever the formatter.
			var dest = ParseEndPoint(txtNVPServer.Text);

			Socket s = new Socket(dest.AddressFamily
					, SocketType.Stream
					, ProtocolType.Tcp
					);
			s.Connect(dest);
			s.Send(raw_full_req);

			byte[] header;
			if (formatter.IsCobolFormat)
			{
				// The reply header size must match the request style: 12 bytes for "CBL1" plus 8
				// digits, 4 bytes for the binary length.
				header = new byte[12];
			}
			else
			{
				header = new byte[4];
			}
			int nreceived = 0;
			// Receive can return fewer bytes than asked for, so the loop repeats until the whole
			// header has arrived; a return of 0 means the peer closed the connection.
			while (nreceived<header.Length)
			{
				int n = s.Receive(header, nreceived, header.Length - nreceived, SocketFlags.None);
				if (n == 0)
					throw new Exception("Premature connection close");
				nreceived += n;
			}
			int replen;
			if (formatter.IsCobolFormat)
			{
				// Reads the 8 digits after the 4-byte prefix; the prefix itself is not checked,
				// and non-digit text makes int.Parse throw.
				replen = int.Parse(Encoding.ASCII.GetString(header, 4, 8));
			}
			else
			{
				// Reverses the big-endian conversion used when sending.
				replen = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(header, 0));
			}
			var raw_treply = new byte[replen];
			nreceived = 0;

			// Reads until exactly replen bytes of body are collected.
			while (nreceived<raw_treply.Length)
				nreceived += s.Receive(raw_treply, nreceived, raw_treply.Length-nreceived, SocketFlags.None);

			// Shows header and body together so the dump matches what came over the wire.
			txtRawResponse.Text = HexDump(header, raw_treply);

			return raw_treply;
		}

		/// <summary>
		/// Posts the xml property over HTTP to the XML server and deserializes the reply as
		/// POSResponse; the grid must hold a POSRequest, because it is cast for MakeReceipt.
		/// </summary>
		void DoSubmitXML()
		{
			var ep = ParseEndPoint(txtXMLServer.Text);
			var request = GetCurrentRequest();
			var posrq = (POSRequest)GetCurrentRequest();
			txtTextRequest.Text = "";
			txtTextRequest.Text = xml;
			txtRawRequest.Text = HexDump(Encoding.ASCII.GetBytes(xml));

			string destinationUrl = "http://" + ep.Address.ToString() + ":" + ep.Port.ToString();

			// postXMLData returns null for a non-OK status, and the StringReader constructor then
			// throws ArgumentNullException.
			var responseString = postXMLData(destinationUrl, xml);
			var xser = new XmlSerializer(typeof(POSResponse));
			var respobj = (POSResponse)xser.Deserialize(new StringReader(responseString));
			txtTextResponse.Text = PrettyPrint(responseString);
			txtRawResponse.Text = HexDump(Encoding.ASCII.GetBytes(responseString));
			pgResponse.SelectedObject = new AutoExpandableTypeDescriptor(respobj);
			MakeReceipt(posrq, respobj);
		}

		/// <summary>
		/// The text box is parsed as a POSRequest first; a parse error shows a message box and
		/// returns before anything is sent, and a valid request replaces the grid contents.
		/// </summary>
		void DoSubmitXMLText()
		{
			POSRequest posrq;
			try
			{
				var requestSerializer = new XmlSerializer(typeof(POSRequest));
				var parsedrq = (POSRequest)requestSerializer.Deserialize(new StringReader(txtTextRequest.Text.Trim()));
				posrq = parsedrq;
				txtRawRequest.Text = HexDump(Encoding.ASCII.GetBytes(txtTextRequest.Text));
				pgRequest.SelectedObject = new AutoExpandableTypeDescriptor(parsedrq);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Invalid XML",
						MessageBoxButtons.OK,
						MessageBoxIcon.Hand);
				return;
			}

			var ep = ParseEndPoint(txtXMLServer.Text);

			string destinationUrl = "http://" + ep.Address.ToString() + ":" + ep.Port.ToString();

			// The trimmed text is posted, while the dump above was taken from the untrimmed text.
			var responseString = postXMLData(destinationUrl, txtTextRequest.Text.Trim());
			var xser = new XmlSerializer(typeof(POSResponse));
			var respobj = (POSResponse)xser.Deserialize(new StringReader(responseString));
			txtTextResponse.Text = PrettyPrint(responseString);
			txtRawResponse.Text = HexDump(Encoding.ASCII.GetBytes(responseString));
			pgResponse.SelectedObject = new AutoExpandableTypeDescriptor(respobj);
			MakeReceipt(posrq, respobj);
		}

		/// <summary>
		/// Encodes the grid's POSRequest with the formatter selected in lstObjectMessageFormat,
		/// sends it through SendRequestToServer, decodes the reply and builds the receipt. The
		/// steps run in order: metadata, blank-string cleanup, store ID check, cookie, encode,
		/// send, decode.
		/// </summary>
		void DoSubmitObject()
		{
			//
			// Get metadata about request
			//
			var mm = GetMessageMetadata();

			//
			// Get the request
			//
			var request = GetCurrentRequest();
			var posrq = (POSRequest)GetCurrentRequest();

			//
			// Fix up empty strings
			//
			foreach (var fi in typeof (POSRequest).GetFields (BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
				// Each string field found on POSRequest that holds exactly "" is set to null; null
				// and whitespace values are left alone, and this changes the object shown in the
				// grid.
				if (fi.FieldType == typeof(string) && "".Equals(fi.GetValue(posrq)))
					fi.SetValue(posrq, null);
			}

			//
			// Store ID cannot end in "00"
			//
			try
			{
				// Rejects an ID that starts with '1' and whose characters before the last one end
				// in "00": "11005" checks "1100" and is rejected, while "11050" checks "1105" and
				// passes. Any exception in the check is swallowed and submission goes on.
				String mystore = posrq.StoreId;
				if (!string.IsNullOrEmpty(mystore) && mystore[0] == '1' && mystore.Substring(0, mystore.Length - 1).EndsWith("00"))
				{
					MessageBox.Show("Invalid Store ID", "Invalid Store ID", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
			}
			catch (Exception)
			{

			}

			//
			// Get the message format
			//
			var messageFormatter = (MessageFormatter)lstObjectMessageFormat.SelectedItem;


			//
			// create fcc_meta for the messaging layer.  
			//
			var fcc_meta = messageFormatter.CreateCookieData(mm);
			// The cookie must be attached before EncodeMessage so that the encoded bytes include
			// it.
			request.CodecCookie = fcc_meta;

			//
			// Serialize the request
			//
			var sw = new StringWriter ();
			var raw_mreq = new MemoryStream ();
			// The formatter writes the wire bytes to raw_mreq and a readable rendering to sw,
			// which goes to the Text tab.
			messageFormatter.EncodeMessage(raw_mreq, request, sw);
			var raw_treq = raw_mreq.ToArray();

			txtTextRequest.Text = sw.ToString();

			var raw_treply = SendRequestToServer(messageFormatter, raw_treq);

			var treply = new StringWriter();
			// DecodeReply returns the reply object and writes its text form to treply.
			var reply = messageFormatter.DecodeReply (raw_treply, treply);

			txtTextResponse.Text = treply.ToString();
			pgResponse.SelectedObject = new AutoExpandableTypeDescriptor(reply);

			// The cast throws InvalidCastException when the decoded reply is not a POSResponse.
			MakeReceipt(posrq, (POSResponse)reply);
		}

		/// <summary>
		/// Sends the raw text with the formatter selected in lstTextMessageFormat, after a store ID
		/// check done on the text itself.
		/// </summary>
		void DoSubmitText()
		{
			var mm = GetMessageMetadata();
			var mf = (MessageFormatter)lstTextMessageFormat.SelectedItem;

			var reqText = txtTextRequest.Text;
			string pattern = @"storeId=(\d*)";
			// match.Value includes the "storeId=" prefix: "storeId=11005&x=1" gives
			// "storeId=11005", and dropping its last character leaves "storeId=1100", which ends
			// in "00" and is rejected. Unlike the object path, this check does not require a
			// leading '1'.
			Match match = Regex.Match(reqText, pattern);
			try
			{
				// With no match, Value is "" and Substring(0, -1) throws
				// ArgumentOutOfRangeException, which the catch reports as a missing store ID.
				if (match.Value.Substring(0, match.Value.Length - 1).EndsWith("00"))
				{
					MessageBox.Show("Invalid Store ID", "Invalid Store ID", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
			}
			catch (Exception)
			{
				MessageBox.Show("Missing Store ID", "Incomplete Request", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			
			var raw_mreq = new MemoryStream();

			mf.EncodeMessage(raw_mreq, mm, reqText);

			var raw_treq = raw_mreq.ToArray();

			var raw_treply = SendRequestToServer(mf, raw_treq);

			var sw = new StringWriter();

			var reply = mf.DecodeReply(raw_treply, sw);

			txtTextResponse.Text = sw.ToString();
			// DecodeReply may return null, which clears the response grid.
			pgResponse.SelectedObject = reply == null ? null : new AutoExpandableTypeDescriptor(reply);
		}

		/// <summary>
		/// When the combo text matches no listed encoding, the typed text becomes the MIME type
		/// with class Unknown; transaction handlers reject that, while DirectPOI passes the typed
		/// MIME type on to its transport.
		/// </summary>
		WireFormatSpec GetSelectedWireFormat()
		{
			var enc = lstTextMessageFormat.SelectedItem as TestMessageEncoding;
			if (enc == null)
			{
				return new WireFormatSpec { Class = WireFormatClass.Unknown, MimeType = lstTextMessageFormat.Text };
			}
			else
			{
				return new WireFormatSpec {
					Class = enc.WireFormatClass,
					MimeType = enc.MimeType,
					DisplayName = enc.DisplayName,
				};
			}
		}

		/// <summary>
		/// ToString gives "XML (application/xml)" when a display name is set and the bare MIME type
		/// otherwise.
		/// </summary>
		class WireFormatSpec
		{
			public WireFormatClass Class;
			public string DisplayName;
			public string MimeType;

			public override string ToString()
			{
				if (DisplayName == null)
					return MimeType;
				return string.Format("{0} ({1})", DisplayName, MimeType);
			}
		}

		enum WireFormatClass
		{
			Unknown,
			Xml,
			Nvp,
			Json,
		}

		/// <summary>
		/// A fixed set of named encodings; GetSelectedWireFormat copies its three fields into a
		/// WireFormatSpec.
		/// </summary>
		class TestMessageEncoding
		{
			public readonly string DisplayName;
			public readonly string MimeType;
			public readonly WireFormatClass WireFormatClass;

			public TestMessageEncoding(string displayName, string mimeType, WireFormatClass wireFormatClass)
			{
				this.DisplayName = displayName;
				this.MimeType = mimeType;
				this.WireFormatClass = wireFormatClass;
			}

			public static readonly TestMessageEncoding Json = new TestMessageEncoding("JSON", "application/json", WireFormatClass.Json);
			public static readonly TestMessageEncoding Xml = new TestMessageEncoding("XML", "application/xml", WireFormatClass.Xml);
			public static readonly TestMessageEncoding Nvp = new TestMessageEncoding("NVP", "application/vnd.nvp", WireFormatClass.Nvp);

			public override string ToString()
			{
				return string.Format("{0} ({1})", DisplayName, MimeType);
			}
		}

		/// <summary>
		/// ToString returns the URL path, so the action combo lists entries such as "/poi/devInfo".
		/// </summary>
		class DirectPoiActionSetting
		{
			public readonly string UrlText;
			public readonly Func<object> CreateRequest;
			public readonly Type RequestType;
			public readonly Type ResponseType;

			public DirectPoiActionSetting(string urlText, Func<object> createRequest, Type requestType, Type responseType)
			{
				this.UrlText = urlText;
				this.CreateRequest = createRequest;
				this.RequestType = requestType;
				this.ResponseType = responseType;
			}

			public override string ToString()
			{
				return UrlText;
			}
		}

		/// <summary>
		/// Same store ID rule as DoSubmitObject, but a violation throws MessageException, which
		/// btnSubmit_Click shows in a message box; a non-POSRequest argument throws
		/// InvalidCastException.
		/// </summary>
		void ValidatePosRequest(object o)
		{
			var posrq = (POSRequest)o;
			//
			// Store ID cannot end in "00"
			//
			String mystore = posrq.StoreId;
			if (!string.IsNullOrEmpty(mystore) && mystore[0] == '1' && mystore.Substring(0, mystore.Length - 1).EndsWith("00"))
			{
				throw new MessageException("Invalid Store ID", MessageBoxIcon.Exclamation);
			}
		}

		/// <summary>
		/// Bundles the steps btnSubmit_Click runs for one kind of request: PreFilter,
		/// PopulateMetadata and Validate are skipped when null, whereas CodecFactory and
		/// TransportFactory are used unconditionally.
		/// </summary>
		class TestMessageHandler
		{
			public Type Type;
			public Type ResponseType;

            public string Name;

			public Action<object> PreFilter;
			public Action<TestMessageCodecMeta> PopulateMetadata;
			public ITestMessageCodecFactory CodecFactory;
			public Action<object> Validate;
			public Func<ITestMessageTransport> TransportFactory;

			public override string ToString()
			{
				// Falls back to the request type's name when Name is unset.
				var name = Name;
				if (name == null)
					name = Type.Name;
				return name;
			}
		}

		/// <summary>
		/// Transaction requests support only the Nvp and Xml classes; DirectPOI accepts any spec
		/// and uses the selected action; any other interface tab throws NotImplementedException.
		/// </summary>
		TestMessageHandler GetSelectedTestMessageHandler(WireFormatSpec spec)
		{
			//
			// Get the message format
			//

			if (tcInterface.SelectedTab == tabTransMode)
			{
				switch (spec.Class)
				{
				case WireFormatClass.Nvp:
					return GetPosRequestHandler_Nvp();
				case WireFormatClass.Xml:
					return GetPosRequestHandler_Xml();
				default:
					throw new MessageException("Transaction requests do not support format: " + spec.ToString());
				}


            }
			else if (tcInterface.SelectedTab == tabPoiDirect)
			{
				return GetDirectPoiHandler(spec, (DirectPoiActionSetting)lstDirectPoiAction.SelectedItem);
			}
			else
				throw new NotImplementedException();
        }

		/// <summary>
		/// A general form of the loop in DoSubmitObject: it works on the object's runtime type,
		/// sets string fields equal to "" to null in place, and ignores a null object.
		/// </summary>
		void StripBlanks(object o)
		{
			if (o == null)
				return;
			foreach (var fi in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				if (fi.FieldType == typeof(string) && "".Equals(fi.GetValue(o)))
					fi.SetValue(o, null);
			}
		}

		/// <summary>
		/// DirectPOI handlers set no PopulateMetadata and no Validate; the transport is created by
		/// a lambda that keeps spec and setting for when btnSubmit_Click calls it.
		/// </summary>
		TestMessageHandler GetDirectPoiHandler(WireFormatSpec spec, DirectPoiActionSetting setting)
		{
			var th = new TestMessageHandler();
			th.Type = null;
			th.ResponseType = null;
			th.PreFilter = StripBlanks;
			th.CodecFactory = new DirectPoiCodecFactory(setting.RequestType, setting.ResponseType);

			th.TransportFactory = () => DirectPoiTransportFactory(spec, setting);
            return th;
		}

		ITestMessageTransport DirectPoiTransportFactory(WireFormatSpec spec, DirectPoiActionSetting setting)
		{
			string urlTxt = txtPoiDirectAddress.Text + setting.UrlText;
			return new DirectPoiTransport(urlTxt, spec.MimeType);
		}

		/// <summary>
		/// Differs from the Nvp handler only in the metadata step and the transport.
		/// </summary>
		TestMessageHandler GetPosRequestHandler_Xml()
		{
			var th = new TestMessageHandler();
			th.Type = typeof(POSRequest);
			th.ResponseType = typeof(POSResponse);
			th.PreFilter = StripBlanks;
			th.PopulateMetadata = GetPosRequestMetadata_Xml;
			th.CodecFactory = new PosRequestCodecFactory();
			th.Validate = ValidatePosRequest;
			th.TransportFactory = PosRequestTransportFactory_Xml;
            return th;
		}

        /// <summary>
        /// Adds nothing, so XML requests carry only Encoding and an empty TransportData table.
        /// </summary>
        void GetPosRequestMetadata_Xml(TestMessageCodecMeta meta)
		{

		}

		/// <summary>
		/// The URL uses the resolved IP address instead of the host name typed in the box.
		/// </summary>
		ITestMessageTransport PosRequestTransportFactory_Xml()
		{
			var ep = ParseEndPoint(txtXMLServer.Text);
			string destinationUrl = "http://" + ep.Address.ToString() + ":" + ep.Port.ToString();
			return new FigaroXmlTransport(destinationUrl);
		}

		TestMessageHandler GetPosRequestHandler_Nvp()
		{
			var th = new TestMessageHandler();
			th.Type = typeof(POSRequest);
			th.ResponseType = typeof(POSResponse);
			th.PreFilter = StripBlanks;
			th.PopulateMetadata = GetPosRequestMetadata_Nvp;
			th.CodecFactory = new PosRequestCodecFactory();
			th.Validate = ValidatePosRequest;
			th.TransportFactory = PosRequestTransportFactory_Nvp;
			return th;
		}

		/// <summary>
		/// Stores the metadata under the "meta" key of the Hashtable that btnSubmit_Click creates
		/// before calling this.
		/// </summary>
		void GetPosRequestMetadata_Nvp(TestMessageCodecMeta obj) {
            obj.TransportData["meta"] = GetMessageMetadata();
        }

        ITestMessageTransport PosRequestTransportFactory_Nvp()
		{
			var ep = ParseEndPoint(txtNVPServer.Text);
			return new FigaroNvpTransport(ep, false);
		}

		/// <summary>
		/// Runs on the UI thread in this order: wire format, handler, codec metadata, request
		/// codec, serialization from the object or the text, validation, transport; only then are
		/// controls disabled and the work queued. A failure before queuing leaves the controls
		/// enabled and is shown in a message box.
		/// </summary>
		private void btnSubmit_Click(object sender, EventArgs e)
		{
			try
			{

				var wf = GetSelectedWireFormat();

				var th = GetSelectedTestMessageHandler(wf);

				var codecFactory = th.CodecFactory;

				var meta = new TestMessageCodecMeta();
				// The MIME type chosen in the combo tells the codec factory which codec to return.
				meta.Encoding = wf.MimeType;
				meta.TransportData = new Hashtable();

				if (th.PopulateMetadata != null)
					th.PopulateMetadata(meta);


				//
				// Get the request
				//
				ITestRequestCodec requestCodec = codecFactory.GetRequestCodec(meta);

				if (requestCodec == null)
					throw new MessageException("No request codec found");

				SerializedTestMessage request;

				switch (GetSubmitSource())
				{
				case SubmitSource.Object:
					object current_request = GetCurrentRequest();
					// PreFilter changes the grid's object in place, so cleaned values also show in
					// the grid.
					if (th.PreFilter != null)
						th.PreFilter(current_request);
					request = requestCodec.SerializeMessage(current_request, meta);
					txtTextRequest.Text = request.TextMessage;
					txtRawRequest.Text = request.RawMessageText;
					break;
				case SubmitSource.Text:
					// In Text mode the codec parses the text, and the resulting object replaces
					// the grid contents.
					request = requestCodec.SerializeMessage(txtTextRequest.Text.Trim(), meta);
					SetRequestObject(request.ObjectMessage);
					txtRawRequest.Text = request.RawMessageText;
					break;
				default:
					throw new MessageException("Cannot determine how to construct message, please activate either the 'Object' or 'Text' tab");
				}

				// Validation runs after serialization so that both modes check ObjectMessage,
				// which for Text mode is the parsed object.
				if (th.Validate != null)
					th.Validate(request.ObjectMessage);


				var transportFactory = th.TransportFactory;

				// make a transport of the specified type for the destination.
				var transport = transportFactory();
				if (transport == null)
					throw new MessageException("No transport factory found");

				//
				// send to the server
				DisableControlsDuringSubmit(true);
				// A new source for each submit, so cancelling affects only the request queued
				// below.
				_cts = new CancellationTokenSource();
				var submitParams = new SubmitRequestParams {
					Transport = transport,
					RequestObject = request.RawMessageData,
					CancellationToken = _cts.Token,
					ResponseCodecFactory = codecFactory,
				};

				// From here on, results and errors reach the UI only through ProcessSubmitResult.
				ThreadPool.QueueUserWorkItem(DoSubmitRequest, submitParams);
			}
			catch (Exception ex) {
				MessageException.DisplayMessageBox(ex, this, "Error", MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Everything that could start or change a request is disabled while submitting, and Cancel
		/// is enabled only then.
		/// </summary>
		void DisableControlsDuringSubmit(bool submitting)
		{
			btnSubmit.Enabled = !submitting;
			btnClear.Enabled = !submitting;
			pgRequest.Enabled = pgResponse.Enabled = !submitting;
			tcInterface.Enabled = !submitting;
			this.UseWaitCursor = submitting;

			btnCancelSubmit.Enabled = submitting;
		}

		/// <summary>
		/// Carries what the worker thread needs; RequestObject holds the serialized RawMessageData,
		/// not the grid object.
		/// </summary>
		class SubmitRequestParams
		{
			public ITestMessageTransport Transport;
			public object RequestObject;
			public CancellationToken CancellationToken;

			public ITestMessageCodecFactory ResponseCodecFactory;
		}

		/// <summary>
		/// Runs on a thread-pool thread and touches no control directly: it submits, builds
		/// response metadata from the transport's encoding and data, picks a response codec, and
		/// deserializes. Any exception, including one raised by the transport on cancellation, is
		/// passed on as the result.
		/// </summary>
		private void DoSubmitRequest(object _srp)
		{
			var submitParams = (SubmitRequestParams) _srp;
			try
			{
				ITestMessageTransport transport = submitParams.Transport;
				TestMessageTransportData tm = transport.SubmitRequest(submitParams.RequestObject, submitParams.CancellationToken);

				// now turn the tm into the page of stuff.
				TestMessageCodecMeta response_meta = new TestMessageCodecMeta
				{
					Encoding = tm.Encoding,
					TransportData = tm.TransportData,
				};

				var responseCodec = submitParams.ResponseCodecFactory.GetResponseCodec(response_meta);

				if (responseCodec == null)
					throw new MessageException("No response codec found for " + response_meta.Encoding);

				SerializedTestMessage deser_response = responseCodec.DeserializeResponse(tm.RawMessage, response_meta);

				ProcessSubmitResult(deser_response);
			}
			catch (Exception ex)
			{
				ProcessSubmitResult(ex);
			}
		}



		/// <summary>
		/// Re-enters itself on the UI thread through BeginInvoke when needed; the result is either
		/// an Exception or a SerializedTestMessage, and controls are re-enabled in both cases.
		/// </summary>
		void ProcessSubmitResult(object result)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new WaitCallback(ProcessSubmitResult), new object[] { result });
				return;
			}

			DisableControlsDuringSubmit(false);
			if (result is Exception)
			{
				// The raw request and text response boxes are emptied, and the exception object
				// itself is shown in the response grid.
				txtRawRequest.Text = txtTextResponse.Text = "";
				SetResponseObject(result);

				MessageException.DisplayMessageBox((Exception)result, this, "Communication error");
				return;
			}
			var serResponse = (SerializedTestMessage)result;

			try
			{
				var oresp = serResponse.ObjectMessage;

				SetResponseObject(oresp);
				txtRawResponse.Text = serResponse.RawMessageText;
				txtTextResponse.Text = serResponse.TextMessage;

				// A FormEntryResponse leads to signature display, a POSResponse to the receipt;
				// other response types are only shown in the grid and text boxes.
				if (oresp is FormEntryResponse)
					ProcessResponseMessage((FormEntryResponse)oresp);
				else if (oresp is POSResponse)
					ProcessResponseMessage((POSResponse)oresp);
			}
			catch (Exception ex)
			{
				MessageException.DisplayMessageBox(ex, this, "Error decoding response", MessageBoxIcon.Warning);
			}
		}

		void ProcessResponseMessage(FormEntryResponse fersp)
		{
			MakeSignature(new SignatureInfo { SignatureFormat = fersp.sigFormat, Signature = fersp.signature });
		}

		/// <summary>
		/// The receipt is built only when the grid still holds a POSRequest.
		/// </summary>
		void ProcessResponseMessage(POSResponse posrsp)
		{
			var rrq = GetCurrentRequest() as POSRequest;
			if (rrq != null)
				MakeReceipt(rrq, posrsp);
		}
		#endregion

		#region event handlers
		private void txtRawRequest_KeyDown(object sender, KeyEventArgs e)
		{
			// Ctrl+A selects all text in any text box this handler is attached to.
			if (!e.Handled && e.KeyData == (Keys.Control | Keys.A))
			{
				((TextBoxBase)sender).SelectAll();
				e.Handled = true;
			}
		}

		private void tcRequest_SelectedIndexChanged(object sender, EventArgs e)
		{
			btnSubmit.Enabled = GetSubmitSource() != SubmitSource.Unknown;
		}

		private void lstObjectMessageFormat_SelectedIndexChanged(object sender, EventArgs e)
		{

		}
		#endregion event handlers
		#region Generated Form utilities

		/// <summary>
		/// Posts the XML request to the given URL and returns
		/// the response body.
		/// </summary>
		/// <param name="destinationUrl">URI to post the data to. </param>
		/// <param name="requestXml">XML request to post.</param>
		/// <returns>the response body, or null if the status is not OK.</returns>
		public string postXMLData(string destinationUrl, string requestXml)
		{
			// Encodes the body as ASCII, so characters outside ASCII are sent as '?'.
			System.Net.HttpWebRequest request = (HttpWebRequest)WebRequest.Create(destinationUrl);

			// -1 is Timeout.Infinite, so neither the connection nor the read ever times out.
			request.ReadWriteTimeout = -1;
			request.Timeout = -1;

			byte[] bytes = System.Text.Encoding.ASCII.GetBytes(requestXml);

			request.ContentType = "text/xml; encoding='utf-8'";

			request.ContentLength = bytes.Length;

			request.Method = "POST";

			System.IO.Stream requestStream = request.GetRequestStream();
			requestStream.Write(bytes, 0, bytes.Length);
			requestStream.Close();

			// GetResponse throws WebException for error statuses, so null comes back only for
			// other non-OK statuses.
			HttpWebResponse response = (HttpWebResponse)request.GetResponse();
			if (response.StatusCode == System.Net.HttpStatusCode.OK)
			{
				Stream st = response.GetResponseStream();
				return new System.IO.StreamReader(st).ReadToEnd();
			}
			else
				return null;
		}

		private static string PrettyPrint(string xml)
		{
			return TestMessageCodec.PrettyPrintXml(xml);
		}

		/// <summary>
		/// Shows the signature first, then builds the receipt: header lines, local timestamp, and
		/// the response's receipt text with line endings converted. Errors are written into the
		/// receipt box instead of being thrown.
		/// </summary>
		private void MakeReceipt(POSRequest req, POSResponse resp)
		{
			MakeSignature(resp);
			if (resp.ReceiptText == null)
			{
				txtReceipt.Text = "No receipt data returned for this transaction";
			}
			else
			{
				try
				{
					// The request's ReceiptEol, or "\n" by default, is the line ending looked for
					// in ReceiptText, and each one becomes "\r\n" for the text box.
					string eol = req.ReceiptEol ?? "\n";
					string targetEol = "\r\n";
					var f = new ReceiptFormatter();
					f.EOL = targetEol;
					int width = req.ReceiptWidth ?? 40;
					int margin = req.ReceiptMargin ?? 0;
					// Width defaults to 40 and margin to 0; with width 40 and margin 4 the
					// formatter gets 44 as its first argument and 4 as its second.
					f.SetPrintWidth(width + margin, margin, 0);
					f.WriteBlankLine();
					f.WriteBlankLine();
					if (!string.IsNullOrEmpty(MerchantName))
						f.WriteLine(null, MerchantName, null);
					if (!string.IsNullOrEmpty(Address1))
						f.WriteLine(null, Address1, null);
					if (!string.IsNullOrEmpty(Address2))
						f.WriteLine(null, Address2, null);
					if (!string.IsNullOrEmpty(Address3))
						f.WriteLine(null, Address3, null);

					f.WriteBlankLine();
					// The timestamp is the client's clock at rendering time, not a value from the
					// response.
					f.WriteLine(DateTime.Now.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"), null, null);
					f.WriteBlankLine();

					f.WriteRaw(resp.ReceiptText.Replace(eol, targetEol));

					txtReceipt.Text = f.ToString();
				}
				catch (Exception ex)
				{
					txtReceipt.Text = "Error generating receipt data: " + ex.ToString();
				}
			}
		}

        struct ResponseInfo
        {
            public object RawResponse;
            public string ResponseEncoding;
            public Hashtable AdditionalData;
        }

		/// <summary>
		/// True only for data starting with the ASCII bytes "SCD1:" and having at least one byte
		/// after them.
		/// </summary>
		private static bool IsScdPoints(byte[] data)
		{
			return data.Length > 5 &&
				data[0] == (byte)'S' &&
				data[1] == (byte)'C' &&
				data[2] == (byte)'D' &&
				data[3] == (byte)'1' &&
				data[4] == (byte)':';
		}

		/// <summary>
		/// Parses one "x,y" pair into Int16 values: "12,34" gives point (12,34), "-1,-1" gives
		/// PenUp, and an entry with no comma or a value outside the Int16 range throws.
		/// </summary>
		private static SigCapPoint ParseScdPoint(string s)
		{
			int comma = s.IndexOf(',');
			string sx = s.Substring(0, comma);
			short x = Int16.Parse(sx);
			string sy = s.Substring(comma + 1);
			short y = Int16.Parse(sy);
			if (x == -1 && y == -1)
				return SigCapPoint.PenUp;
			return new SigCapPoint(x, y);
		}

		/// <summary>
		/// Splits on ':' and takes the point list from the fifth part and the format name from the
		/// first; "SCD1:a:b:c:1,2;-1,-1" gives format "SCD1" with point (1,2) followed by a pen-up.
		/// Each ';'-separated entry must be a pair, so an empty entry throws.
		/// </summary>
		private FccSignatureDataPoints ParseScdPoints(string scd_string)
		{
			var scdparts = scd_string.Split(':');
			var scd_points_str = scdparts[4];
			var scd_point_strs = scd_points_str.Split(';');
			var points = Array.ConvertAll(scd_point_strs, ParseScdPoint);
			ISigCapData sig_capdata = new SimpleSigCapData(points);
			return new FccSignatureDataPoints(scdparts[0], sig_capdata);
		}

		private FccSignatureData ParseSigCapData(byte[] scdBytes)
		{
			if (IsScdPoints(scdBytes))
				return ParseScdPoints(Encoding.ASCII.GetString(scdBytes));
			return null;
		}

		/// <summary>
		/// Png and ScdPoints arrive as base64, DeviceEncodedPoints as base64 decoded by
		/// SigCapDataEncoding308200, and ScdPointsNewLineDelimited as plain text; None returns null
		/// and any other value throws.
		/// </summary>
		private FccSignatureData ParseSignatureData(SignatureInfo resp)
		{
			var sigFormat = resp.SignatureFormat;
			string signature = resp.Signature;

			switch (sigFormat)
			{
			case SignatureFormatType.Png:
				{
					byte[] signatureBytes = Convert.FromBase64String(signature);
					var sigMemStream = new MemoryStream(signatureBytes);
					var image = Image.FromStream(sigMemStream);
					return new FccSignatureDataImage(sigFormat.ToString(), image);
				}
			case SignatureFormatType.DeviceEncodedPoints:
				{
					var sigEncodingMemBytes = Convert.FromBase64String(signature);

					var sigCapData = new SigCapDataEncoding308200().Decode(sigEncodingMemBytes);
					return new FccSignatureDataPoints(sigFormat.ToString(), sigCapData);
				}
			case SignatureFormatType.ScdPoints:
			case SignatureFormatType.ScdPointsNewLineDelimited:
				{
					if (sigFormat == SignatureFormatType.ScdPoints)
					{
						byte[] sigMemBytes = Convert.FromBase64String(signature);
						signature = Encoding.ASCII.GetString(sigMemBytes);
					}
					var ret = ParseScdPoints(signature);
					// Replaces the "SCD1" name taken from the data with the enum name, so the
					// label shows the format that was sent.
					ret.FormatName = sigFormat.ToString();
					return ret;
				}
			case SignatureFormatType.None:
				return null;
			default:
				throw new Exception("Unknown signature format ID: '" + sigFormat.ToString() + "'");
			}
		}

		/// <summary>
		/// Decodes the whole Signature as base64, tries the "SCD1:" point text first and only then
		/// an image.
		/// </summary>
		private FccSignatureData TryParseOldSignatureData(POSResponse resp)
		{
			var data = Convert.FromBase64String(resp.Signature);
			var scd = ParseSigCapData(data);
			if (scd != null)
			{
				scd.FormatName = "oldpoints";
				return scd;
			}
			var img = Image.FromStream(new MemoryStream(data));
			if (img != null)
			{
				return new FccSignatureDataImage("oldpng", img);
			}

			return null;
		}

		/// <summary>
		/// Writes e.g. "Format: ScdPoints Size: 1,234"; the size is the length of the signature
		/// string as received, so for base64 formats it counts base64 characters.
		/// </summary>
		void DescribeSignatureData(TextWriter tw, string rawSigData, FccSignatureData sigData)
		{
			tw.Write("Format: {0}", sigData.FormatName);
			var desc = sigData.FormatDescription;
			if (desc != null)
				tw.Write(" ({0})", desc);
			tw.WriteLine(" Size: {0:N0}", rawSigData.Length);
		}

		/// <summary>
		/// For comparison, re-encodes the same point data in every other format and lists each
		/// size; the original format and the two "no format" values are skipped.
		/// </summary>
		void DescribeOtherSignatureFormats(
			TextWriter tw,
			SignatureFormatType originalFormat,
			ISigCapData sigCapData
			)
		{
			// Cycle through the possible format values.
			// For each one, try and serialize the data in that format and note
			// the resulting size.
			// For text-based formats, things like point format and precision
			// will change the resulting size.

			foreach (SignatureFormatType otherFormat 
				in Enum.GetValues(typeof(SignatureFormatType)))
			{
				switch (otherFormat)
				{
				// default(SignatureFormatType) is the enum's zero value (None); none, "no OEM
				// format", is a different value and both are skipped.
				case default(SignatureFormatType):
				case SignatureFormatType.none:
					continue;
				}
				if (otherFormat == originalFormat)
				{
					continue;
				}
				// The size listed is the length of whatever SerializeSignature returns for that
				// format.
				var otherData = SignatureUtil.SerializeSignature(sigCapData, otherFormat);
				tw.WriteLine("If sent as {0}, size is {1:N0}", otherFormat, otherData.Length);
			}
		}

		private void MakeSignature(POSResponse resp)
		{
			MakeSignature(new SignatureInfo { SignatureFormat = resp.SignatureFormat, Signature = resp.Signature });
		}

		/// <summary>
		/// An empty signature hides the picture box with a note; otherwise the data is parsed,
		/// described, compared against other formats when it holds points, and rendered. Any
		/// exception goes to the label as full exception text and hides the picture.
		/// </summary>
		private void MakeSignature(SignatureInfo resp)
		{
			try {
                if (string.IsNullOrEmpty(resp.Signature))
                {
                    lblSigDataFormat.Text = "No signature data";
                    ClearSignature();
                    return;
                }
				FccSignatureData sigData = ParseSignatureData(resp);
				var tw = new StringWriter();
				DescribeSignatureData(tw, resp.Signature, sigData);
				// Only point data can be re-encoded into other formats; image data gets just the
				// basic description.
				if (sigData is FccSignatureDataPoints && ((FccSignatureDataPoints)sigData).SigCapData != null)
				{
					DescribeOtherSignatureFormats(tw, resp.SignatureFormat, ((FccSignatureDataPoints)sigData).SigCapData);
				}
				lblSigDataFormat.Text = tw.ToString();
				var image = sigData.Render();
				sigBox.Visible = true;
				sigBox.Image = image;
			}
			catch (Exception ex)
			{
				lblSigDataFormat.Text = "Error parsing signature data: " + ex.ToString();
				ClearSignature();
			}
		}


		class SignatureInfo
		{
			public SignatureFormatType SignatureFormat;
			public string Signature;
		}

		/// <summary>
		/// Only hides the box; the previous Image stays assigned until the next render.
		/// </summary>
		private void ClearSignature()
		{
			sigBox.Visible = false;
		}

		/// <summary>
		/// Scales so the width is at most newSize and never enlarges; the value in newWidth is
		/// passed as the thumbnail height. A 400x100 image with newSize 200 gives 200 by
		/// 100*200/400 = 50, and a 150x50 image stays 150x50.
		/// </summary>
		static Image ResizeImage(int newSize, Image originalImage)
		{
			if (originalImage.Width <= newSize)
				newSize = originalImage.Width;
			int newWidth = (originalImage.Height * newSize) / originalImage.Width;
			if (newWidth > newSize)
			{
				// Too tall.
				newSize = (originalImage.Width * newSize) / originalImage.Height;
				newWidth = newSize;
			}
			return originalImage.GetThumbnailImage(newSize, newWidth, null, IntPtr.Zero);
		}

		#endregion


		/// <summary>
		/// Walks from the clicked item to its ContextMenuStrip and on to the grid that opened it,
		/// so the handler works for any grid using this menu; an expanded item is collapsed before
		/// its value is reset.
		/// </summary>
		private void mnuResetPgItem_Click(object sender, EventArgs e)
		{
			try
			{
				var mi = (ToolStripItem)sender;
				var cms = (ContextMenuStrip)mi.Owner;
				var pg = (PropertyGrid)cms.SourceControl;
				

				var gi = pg.SelectedGridItem;
				if (gi.Expanded)
				{
					gi.Expanded = false;
				}

				pg.ResetSelectedProperty();
			}
			catch (Exception ex)
			{
				MessageException.DisplayMessageBox(ex, this, "Error");
			}
		}

		/// <summary>
		/// Hides and disables every item, then shows Reset only for property rows, enabling it when
		/// the descriptor can reset the value on the object that actually owns the property.
		/// </summary>
		private void mnuPgRequestContext_Opening(object sender, CancelEventArgs e)
		{
			e.Cancel = false;

			mnuCreatePgItem.Enabled = mnuCreatePgItem.Visible =
				mnuResetPgItem.Enabled = mnuResetPgItem.Visible =
				mnuPgAppendArrayElement.Enabled = mnuPgAppendArrayElement.Visible =
				mnuPgInsertArrayElement.Visible =
				mnuPgDeleteArrayElement.Visible =
				mnuPgMoveElementUp.Visible =
				mnuPgMoveElementDown.Visible =
				mnuPgMoveElementUp.Enabled =
				mnuPgMoveElementDown.Enabled =
				false;


			var cms = (ContextMenuStrip)sender;
			var pg = (PropertyGrid)cms.SourceControl;
			var gi = pg.SelectedGridItem;

			if (gi == null || gi.GridItemType != GridItemType.Property)
				return;

			var tc = gi as ITypeDescriptorContext;
			TypeConverter c = gi.PropertyDescriptor.Converter;

			if (tc != null)
			{
				mnuResetPgItem.Visible = true;
				var owner = tc.Instance;
				owner = GetPropertyOwner(gi.PropertyDescriptor, owner);
				if (gi.PropertyDescriptor.CanResetValue(owner))
				{
					mnuResetPgItem.Enabled = true;
				}
			}
		}

		/// <summary>
		/// When obj is an ICustomTypeDescriptor, such as a wrapper, it is asked for the object that
		/// really owns the property; otherwise obj is returned unchanged.
		/// </summary>
		private static object GetPropertyOwner(PropertyDescriptor pd, object obj)
		{
			ICustomTypeDescriptor t = obj as ICustomTypeDescriptor;
			if (t != null) obj = t.GetPropertyOwner(pd);
			return obj;
		}

		private void sigBox_Click(object sender, EventArgs e)
		{
			var pb = sigBox;
		}

		/// <summary>
		/// Only signals the token; the transport decides how to react, and controls are re-enabled
		/// when ProcessSubmitResult runs. The button is disabled at once so a second click does
		/// nothing.
		/// </summary>
		private void btnCancelSubmit_Click(object sender, EventArgs e)
		{
			if (_cts != null)
				_cts.Cancel();
			btnCancelSubmit.Enabled = false;
		}

		/// <summary>
		/// Opens the list on any click in the editable combo, not just on its arrow.
		/// </summary>
		private void lstTextMessageFormat_MouseClick(object sender, MouseEventArgs e)
		{
			((ComboBox)sender).DroppedDown = true;
		}

		private void lstDirectPoiAction_MouseClick(object sender, MouseEventArgs e)
		{
			((ComboBox)sender).DroppedDown = true;
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Designer-created controls; InitializeComponent assigns them all, so no code may use them
		/// before it has run.
		/// </summary>
		private PropertyGrid pgRequest;
		private PropertyGrid pgResponse;
		private SplitContainer splitContainer1;
		private Button btnClear;
		private Button btnSubmit;
		private Label label1;
		private TextBox txtInterfaceName;
		private TextBox txtTransportData;
		private Label label2;
		private ComboBox lstObjectMessageFormat;
		private Label label3;
		private TextBox txtNVPServer;
		private Label label4;
		private TabControl tcRequest;
		private TabPage tabRequestObject;
		private TabPage tabRequestRaw;
		private TextBox txtRawRequest;
		private TabControl tcResponse;
		private TabPage tabResponseRaw;
		private TabPage tabResponseObject;
		private TextBox txtRawResponse;
		private TabPage tabRequestText;
		private TextBox txtTextRequest;
		private TabPage tabResponseText;
		private TextBox txtTextResponse;
		private Label label6;
		private ComboBox lstTextMessageFormat;
		private TextBox txtXMLServer;
		private Label label7;
		private TabPage tabReceipt;
		private TextBox txtReceipt;
		private TabPage tabSignature;
		private PictureBox sigBox;
		private ContextMenuStrip mnuPgRequestContext;
		private ToolStripMenuItem mnuResetPgItem;
		private ToolStripMenuItem mnuCreatePgItem;
		private ToolStripMenuItem mnuPgAppendArrayElement;
		private ToolStripMenuItem mnuPgInsertArrayElement;
		private ToolStripMenuItem mnuPgDeleteArrayElement;
		private ToolStripMenuItem mnuPgMoveElementUp;
		private ToolStripMenuItem mnuPgMoveElementDown;
		private Label lblSigDataFormat;
		private Panel pnlSigBox;
		private TabControl tcInterface;
		private TabPage tabTransMode;
		private TabPage tabPoiDirect;
		private Label label5;
		private TextBox txtPoiDirectAddress;
		private Label label8;
		private ComboBox lstDirectPoiAction;
		private Button btnCancelSubmit;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// components holds designer components such as the context menu, and disposing it
			// releases them together with the form.
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TestClient));
			this.pgRequest = new System.Windows.Forms.PropertyGrid();
			this.mnuPgRequestContext = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.mnuResetPgItem = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuCreatePgItem = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuPgAppendArrayElement = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuPgInsertArrayElement = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuPgDeleteArrayElement = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuPgMoveElementUp = new System.Windows.Forms.ToolStripMenuItem();
			this.mnuPgMoveElementDown = new System.Windows.Forms.ToolStripMenuItem();
			this.pgResponse = new System.Windows.Forms.PropertyGrid();
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.txtXMLServer = new System.Windows.Forms.TextBox();
			this.label7 = new System.Windows.Forms.Label();
			this.btnSubmit = new System.Windows.Forms.Button();
			this.txtNVPServer = new System.Windows.Forms.TextBox();
			this.btnClear = new System.Windows.Forms.Button();
			this.label4 = new System.Windows.Forms.Label();
			this.txtTransportData = new System.Windows.Forms.TextBox();
			this.txtInterfaceName = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.tcRequest = new System.Windows.Forms.TabControl();
			this.tabRequestObject = new System.Windows.Forms.TabPage();
			this.label3 = new System.Windows.Forms.Label();
			this.lstObjectMessageFormat = new System.Windows.Forms.ComboBox();
			this.tabRequestText = new System.Windows.Forms.TabPage();
			this.label6 = new System.Windows.Forms.Label();
			this.lstTextMessageFormat = new System.Windows.Forms.ComboBox();
			this.txtTextRequest = new System.Windows.Forms.TextBox();
			this.tabRequestRaw = new System.Windows.Forms.TabPage();
			this.txtRawRequest = new System.Windows.Forms.TextBox();
			this.tcResponse = new System.Windows.Forms.TabControl();
			this.tabResponseObject = new System.Windows.Forms.TabPage();
			this.tabResponseText = new System.Windows.Forms.TabPage();
			this.txtTextResponse = new System.Windows.Forms.TextBox();
			this.tabResponseRaw = new System.Windows.Forms.TabPage();
			this.txtRawResponse = new System.Windows.Forms.TextBox();
			this.tabReceipt = new System.Windows.Forms.TabPage();
			this.txtReceipt = new System.Windows.Forms.TextBox();
			this.tabSignature = new System.Windows.Forms.TabPage();
			this.pnlSigBox = new System.Windows.Forms.Panel();
			this.sigBox = new System.Windows.Forms.PictureBox();
			this.lblSigDataFormat = new System.Windows.Forms.Label();
			this.tcInterface = new System.Windows.Forms.TabControl();
			this.tabTransMode = new System.Windows.Forms.TabPage();
			this.tabPoiDirect = new System.Windows.Forms.TabPage();
			this.label5 = new System.Windows.Forms.Label();
			this.txtPoiDirectAddress = new System.Windows.Forms.TextBox();
			this.lstDirectPoiAction = new System.Windows.Forms.ComboBox();
			this.label8 = new System.Windows.Forms.Label();
			this.btnCancelSubmit = new System.Windows.Forms.Button();
			this.mnuPgRequestContext.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.tcRequest.SuspendLayout();
			this.tabRequestObject.SuspendLayout();
			this.tabRequestText.SuspendLayout();
			this.tabRequestRaw.SuspendLayout();
			this.tcResponse.SuspendLayout();
			this.tabResponseObject.SuspendLayout();
			this.tabResponseText.SuspendLayout();
			this.tabResponseRaw.SuspendLayout();
			this.tabReceipt.SuspendLayout();
			this.tabSignature.SuspendLayout();
			this.pnlSigBox.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.sigBox)).BeginInit();
			this.tcInterface.SuspendLayout();
			this.tabTransMode.SuspendLayout();
			this.tabPoiDirect.SuspendLayout();
			this.SuspendLayout();
			// 
			// pgRequest
			// 
			this.pgRequest.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.pgRequest.CategoryForeColor = System.Drawing.SystemColors.InactiveCaptionText;
			this.pgRequest.ContextMenuStrip = this.mnuPgRequestContext;
			this.pgRequest.Location = new System.Drawing.Point(0, 33);
			this.pgRequest.Name = "pgRequest";
			this.pgRequest.Size = new System.Drawing.Size(517, 536);
			this.pgRequest.TabIndex = 0;
			this.pgRequest.ToolbarVisible = false;
			// 
			// mnuPgRequestContext
			// 
			this.mnuPgRequestContext.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.mnuResetPgItem,
			this.mnuCreatePgItem,
			this.mnuPgAppendArrayElement,
			this.mnuPgInsertArrayElement,
			this.mnuPgDeleteArrayElement,
			this.mnuPgMoveElementUp,
			this.mnuPgMoveElementDown});
			this.mnuPgRequestContext.Name = "mnPgRequestContext";
			this.mnuPgRequestContext.Size = new System.Drawing.Size(163, 158);
			this.mnuPgRequestContext.Opening += new System.ComponentModel.CancelEventHandler(this.mnuPgRequestContext_Opening);
			// 
			// mnuResetPgItem
			// 
			this.mnuResetPgItem.Name = "mnuResetPgItem";
			this.mnuResetPgItem.Size = new System.Drawing.Size(162, 22);
			this.mnuResetPgItem.Text = "&Reset";
			this.mnuResetPgItem.Click += new System.EventHandler(this.mnuResetPgItem_Click);
			// 
			// mnuCreatePgItem
			// 
			this.mnuCreatePgItem.Name = "mnuCreatePgItem";
			this.mnuCreatePgItem.Size = new System.Drawing.Size(162, 22);
			this.mnuCreatePgItem.Text = "&Create";
			// 
			// mnuPgAppendArrayElement
			// 
			this.mnuPgAppendArrayElement.Name = "mnuPgAppendArrayElement";
			this.mnuPgAppendArrayElement.Size = new System.Drawing.Size(162, 22);
			this.mnuPgAppendArrayElement.Text = "&Append Element";
			this.mnuPgAppendArrayElement.Visible = false;
			// 
			// mnuPgInsertArrayElement
			// 
			this.mnuPgInsertArrayElement.Name = "mnuPgInsertArrayElement";
			this.mnuPgInsertArrayElement.Size = new System.Drawing.Size(162, 22);
			this.mnuPgInsertArrayElement.Text = "&Insert Element";
			this.mnuPgInsertArrayElement.Visible = false;
			// 
			// mnuPgDeleteArrayElement
			// 
			this.mnuPgDeleteArrayElement.Name = "mnuPgDeleteArrayElement";
			this.mnuPgDeleteArrayElement.Size = new System.Drawing.Size(162, 22);
			this.mnuPgDeleteArrayElement.Text = "&Delete Element";
			this.mnuPgDeleteArrayElement.Visible = false;
			// 
			// mnuPgMoveElementUp
			// 
			this.mnuPgMoveElementUp.Name = "mnuPgMoveElementUp";
			this.mnuPgMoveElementUp.Size = new System.Drawing.Size(162, 22);
			this.mnuPgMoveElementUp.Text = "Move &Up";
			this.mnuPgMoveElementUp.Visible = false;
			// 
			// mnuPgMoveElementDown
			// 
			this.mnuPgMoveElementDown.Name = "mnuPgMoveElementDown";
			this.mnuPgMoveElementDown.Size = new System.Drawing.Size(162, 22);
			this.mnuPgMoveElementDown.Text = "Move &Down";
			this.mnuPgMoveElementDown.Visible = false;
			// 
			// pgResponse
			// 
			this.pgResponse.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.pgResponse.CategoryForeColor = System.Drawing.SystemColors.InactiveCaptionText;
			this.pgResponse.Location = new System.Drawing.Point(3, 3);
			this.pgResponse.Name = "pgResponse";
			this.pgResponse.Size = new System.Drawing.Size(571, 744);
			this.pgResponse.TabIndex = 0;
			this.pgResponse.ToolbarVisible = false;
			// 
			// splitContainer1
			// 
			this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer1.Location = new System.Drawing.Point(0, 0);
			this.splitContainer1.Name = "splitContainer1";
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.Controls.Add(this.label6);
			this.splitContainer1.Panel1.Controls.Add(this.lstTextMessageFormat);
			this.splitContainer1.Panel1.Controls.Add(this.btnCancelSubmit);
			this.splitContainer1.Panel1.Controls.Add(this.btnSubmit);
			this.splitContainer1.Panel1.Controls.Add(this.btnClear);
			this.splitContainer1.Panel1.Controls.Add(this.tcRequest);
			this.splitContainer1.Panel1.Controls.Add(this.tcInterface);
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.Controls.Add(this.tcResponse);
			this.splitContainer1.Size = new System.Drawing.Size(1120, 779);
			this.splitContainer1.SplitterDistance = 531;
			this.splitContainer1.TabIndex = 1;
			// 
			// txtXMLServer
			// 
			this.txtXMLServer.Location = new System.Drawing.Point(284, 7);
			this.txtXMLServer.Name = "txtXMLServer";
			this.txtXMLServer.Size = new System.Drawing.Size(139, 20);
			this.txtXMLServer.TabIndex = 10;
			// 
			// label7
			// 
			this.label7.AutoSize = true;
			this.label7.Location = new System.Drawing.Point(217, 9);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(66, 13);
			this.label7.TabIndex = 9;
			this.label7.Text = "XML Server:";
			// 
			// btnSubmit
			// 
			this.btnSubmit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnSubmit.Location = new System.Drawing.Point(364, 152);
			this.btnSubmit.Name = "btnSubmit";
			this.btnSubmit.Size = new System.Drawing.Size(75, 23);
			this.btnSubmit.TabIndex = 1;
			this.btnSubmit.Text = "Submit";
			this.btnSubmit.UseVisualStyleBackColor = true;
			this.btnSubmit.Click += new System.EventHandler(this.btnSubmit_Click);
			// 
			// txtNVPServer
			// 
			this.txtNVPServer.Location = new System.Drawing.Point(72, 6);
			this.txtNVPServer.Name = "txtNVPServer";
			this.txtNVPServer.Size = new System.Drawing.Size(139, 20);
			this.txtNVPServer.TabIndex = 6;
			// 
			// btnClear
			// 
			this.btnClear.Location = new System.Drawing.Point(10, 152);
			this.btnClear.Name = "btnClear";
			this.btnClear.Size = new System.Drawing.Size(75, 23);
			this.btnClear.TabIndex = 1;
			this.btnClear.Text = "Clear/New";
			this.btnClear.UseVisualStyleBackColor = true;
			this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(6, 9);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(66, 13);
			this.label4.TabIndex = 5;
			this.label4.Text = "NVP Server:";
			// 
			// txtTransportData
			// 
			this.txtTransportData.Location = new System.Drawing.Point(93, 58);
			this.txtTransportData.MaxLength = 16;
			this.txtTransportData.Name = "txtTransportData";
			this.txtTransportData.Size = new System.Drawing.Size(220, 20);
			this.txtTransportData.TabIndex = 2;
			this.txtTransportData.Text = "NVP Transport Data";
			// 
			// txtInterfaceName
			// 
			this.txtInterfaceName.Location = new System.Drawing.Point(93, 35);
			this.txtInterfaceName.MaxLength = 16;
			this.txtInterfaceName.Name = "txtInterfaceName";
			this.txtInterfaceName.Size = new System.Drawing.Size(220, 20);
			this.txtInterfaceName.TabIndex = 2;
			this.txtInterfaceName.Text = "PELLAREN";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(6, 61);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(81, 13);
			this.label2.TabIndex = 1;
			this.label2.Text = "Transport Data:";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(6, 38);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(81, 13);
			this.label1.TabIndex = 1;
			this.label1.Text = "Interface name:";
			// 
			// tcRequest
			// 
			this.tcRequest.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.tcRequest.Controls.Add(this.tabRequestObject);
			this.tcRequest.Controls.Add(this.tabRequestText);
			this.tcRequest.Controls.Add(this.tabRequestRaw);
			this.tcRequest.Location = new System.Drawing.Point(3, 181);
			this.tcRequest.Name = "tcRequest";
			this.tcRequest.SelectedIndex = 0;
			this.tcRequest.Size = new System.Drawing.Size(525, 595);
			this.tcRequest.TabIndex = 7;
			this.tcRequest.SelectedIndexChanged += new System.EventHandler(this.tcRequest_SelectedIndexChanged);
			// 
			// tabRequestObject
			// 
			this.tabRequestObject.Controls.Add(this.pgRequest);
			this.tabRequestObject.Location = new System.Drawing.Point(4, 22);
			this.tabRequestObject.Name = "tabRequestObject";
			this.tabRequestObject.Padding = new System.Windows.Forms.Padding(3);
			this.tabRequestObject.Size = new System.Drawing.Size(517, 569);
			this.tabRequestObject.TabIndex = 0;
			this.tabRequestObject.Text = "Object";
			this.tabRequestObject.UseVisualStyleBackColor = true;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(2, 87);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(85, 13);
			this.label3.TabIndex = 3;
			this.label3.Text = "Message format:";
			// 
			// lstObjectMessageFormat
			// 
			this.lstObjectMessageFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.lstObjectMessageFormat.FormattingEnabled = true;
			this.lstObjectMessageFormat.Location = new System.Drawing.Point(93, 84);
			this.lstObjectMessageFormat.Name = "lstObjectMessageFormat";
			this.lstObjectMessageFormat.Size = new System.Drawing.Size(220, 21);
			this.lstObjectMessageFormat.TabIndex = 4;
			this.lstObjectMessageFormat.SelectedIndexChanged += new System.EventHandler(this.lstObjectMessageFormat_SelectedIndexChanged);
			// 
			// tabRequestText
			// 
			this.tabRequestText.Controls.Add(this.txtTextRequest);
			this.tabRequestText.Location = new System.Drawing.Point(4, 22);
			this.tabRequestText.Name = "tabRequestText";
			this.tabRequestText.Padding = new System.Windows.Forms.Padding(3);
			this.tabRequestText.Size = new System.Drawing.Size(517, 569);
			this.tabRequestText.TabIndex = 2;
			this.tabRequestText.Text = "Text";
			this.tabRequestText.UseVisualStyleBackColor = true;
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.Location = new System.Drawing.Point(91, 157);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(85, 13);
			this.label6.TabIndex = 5;
			this.label6.Text = "Message format:";
			// 
			// lstTextMessageFormat
			// 
			this.lstTextMessageFormat.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.lstTextMessageFormat.DisplayMember = "MimeType";
			this.lstTextMessageFormat.FormattingEnabled = true;
			this.lstTextMessageFormat.Location = new System.Drawing.Point(182, 154);
			this.lstTextMessageFormat.Name = "lstTextMessageFormat";
			this.lstTextMessageFormat.Size = new System.Drawing.Size(176, 21);
			this.lstTextMessageFormat.TabIndex = 6;
			this.lstTextMessageFormat.MouseClick += new System.Windows.Forms.MouseEventHandler(this.lstTextMessageFormat_MouseClick);
			// 
			// txtTextRequest
			// 
			this.txtTextRequest.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.txtTextRequest.Location = new System.Drawing.Point(3, 33);
			this.txtTextRequest.Multiline = true;
			this.txtTextRequest.Name = "txtTextRequest";
			this.txtTextRequest.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtTextRequest.Size = new System.Drawing.Size(511, 533);
			this.txtTextRequest.TabIndex = 1;
			this.txtTextRequest.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtRawRequest_KeyDown);
			// 
			// tabRequestRaw
			// 
			this.tabRequestRaw.Controls.Add(this.txtRawRequest);
			this.tabRequestRaw.Location = new System.Drawing.Point(4, 22);
			this.tabRequestRaw.Name = "tabRequestRaw";
			this.tabRequestRaw.Padding = new System.Windows.Forms.Padding(3);
			this.tabRequestRaw.Size = new System.Drawing.Size(517, 569);
			this.tabRequestRaw.TabIndex = 1;
			this.tabRequestRaw.Text = "Raw";
			this.tabRequestRaw.UseVisualStyleBackColor = true;
			// 
			// txtRawRequest
			// 
			this.txtRawRequest.Dock = System.Windows.Forms.DockStyle.Fill;
			this.txtRawRequest.Location = new System.Drawing.Point(3, 3);
			this.txtRawRequest.Multiline = true;
			this.txtRawRequest.Name = "txtRawRequest";
			this.txtRawRequest.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtRawRequest.Size = new System.Drawing.Size(511, 563);
			this.txtRawRequest.TabIndex = 0;
			// 
			// tcResponse
			// 
			this.tcResponse.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.tcResponse.Controls.Add(this.tabResponseObject);
			this.tcResponse.Controls.Add(this.tabResponseText);
			this.tcResponse.Controls.Add(this.tabResponseRaw);
			this.tcResponse.Controls.Add(this.tabReceipt);
			this.tcResponse.Controls.Add(this.tabSignature);
			this.tcResponse.Location = new System.Drawing.Point(3, 3);
			this.tcResponse.Name = "tcResponse";
			this.tcResponse.SelectedIndex = 0;
			this.tcResponse.Size = new System.Drawing.Size(582, 773);
			this.tcResponse.TabIndex = 2;
			// 
			// tabResponseObject
			// 
			this.tabResponseObject.Controls.Add(this.pgResponse);
			this.tabResponseObject.Location = new System.Drawing.Point(4, 22);
			this.tabResponseObject.Name = "tabResponseObject";
			this.tabResponseObject.Padding = new System.Windows.Forms.Padding(3);
			this.tabResponseObject.Size = new System.Drawing.Size(574, 747);
			this.tabResponseObject.TabIndex = 0;
			this.tabResponseObject.Text = "Object";
			this.tabResponseObject.UseVisualStyleBackColor = true;
			// 
			// tabResponseText
			// 
			this.tabResponseText.Controls.Add(this.txtTextResponse);
			this.tabResponseText.Location = new System.Drawing.Point(4, 22);
			this.tabResponseText.Name = "tabResponseText";
			this.tabResponseText.Padding = new System.Windows.Forms.Padding(3);
			this.tabResponseText.Size = new System.Drawing.Size(574, 747);
			this.tabResponseText.TabIndex = 2;
			this.tabResponseText.Text = "Text";
			this.tabResponseText.UseVisualStyleBackColor = true;
			// 
			// txtTextResponse
			// 
			this.txtTextResponse.Dock = System.Windows.Forms.DockStyle.Fill;
			this.txtTextResponse.Location = new System.Drawing.Point(3, 3);
			this.txtTextResponse.Multiline = true;
			this.txtTextResponse.Name = "txtTextResponse";
			this.txtTextResponse.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtTextResponse.Size = new System.Drawing.Size(568, 741);
			this.txtTextResponse.TabIndex = 2;
			this.txtTextResponse.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtRawRequest_KeyDown);
			// 
			// tabResponseRaw
			// 
			this.tabResponseRaw.Controls.Add(this.txtRawResponse);
			this.tabResponseRaw.Location = new System.Drawing.Point(4, 22);
			this.tabResponseRaw.Name = "tabResponseRaw";
			this.tabResponseRaw.Padding = new System.Windows.Forms.Padding(3);
			this.tabResponseRaw.Size = new System.Drawing.Size(574, 747);
			this.tabResponseRaw.TabIndex = 1;
			this.tabResponseRaw.Text = "Raw";
			this.tabResponseRaw.UseVisualStyleBackColor = true;
			// 
			// txtRawResponse
			// 
			this.txtRawResponse.Dock = System.Windows.Forms.DockStyle.Fill;
			this.txtRawResponse.Location = new System.Drawing.Point(3, 3);
			this.txtRawResponse.Multiline = true;
			this.txtRawResponse.Name = "txtRawResponse";
			this.txtRawResponse.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtRawResponse.Size = new System.Drawing.Size(568, 741);
			this.txtRawResponse.TabIndex = 1;
			this.txtRawResponse.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtRawRequest_KeyDown);
			// 
			// tabReceipt
			// 
			this.tabReceipt.Controls.Add(this.txtReceipt);
			this.tabReceipt.Location = new System.Drawing.Point(4, 22);
			this.tabReceipt.Name = "tabReceipt";
			this.tabReceipt.Padding = new System.Windows.Forms.Padding(3);
			this.tabReceipt.Size = new System.Drawing.Size(574, 747);
			this.tabReceipt.TabIndex = 3;
			this.tabReceipt.Text = "Receipt";
			this.tabReceipt.UseVisualStyleBackColor = true;
			// 
			// txtReceipt
			// 
			this.txtReceipt.Dock = System.Windows.Forms.DockStyle.Fill;
			this.txtReceipt.Font = new System.Drawing.Font("Lucida Console", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.txtReceipt.Location = new System.Drawing.Point(3, 3);
			this.txtReceipt.Multiline = true;
			this.txtReceipt.Name = "txtReceipt";
			this.txtReceipt.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtReceipt.Size = new System.Drawing.Size(568, 741);
			this.txtReceipt.TabIndex = 0;
			this.txtReceipt.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtRawRequest_KeyDown);
			// 
			// tabSignature
			// 
			this.tabSignature.Controls.Add(this.pnlSigBox);
			this.tabSignature.Controls.Add(this.lblSigDataFormat);
			this.tabSignature.Location = new System.Drawing.Point(4, 22);
			this.tabSignature.Name = "tabSignature";
			this.tabSignature.Padding = new System.Windows.Forms.Padding(3);
			this.tabSignature.Size = new System.Drawing.Size(574, 747);
			this.tabSignature.TabIndex = 4;
			this.tabSignature.Text = "Signature";
			this.tabSignature.UseVisualStyleBackColor = true;
			// 
			// pnlSigBox
			// 
			this.pnlSigBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.pnlSigBox.AutoScroll = true;
			this.pnlSigBox.Controls.Add(this.sigBox);
			this.pnlSigBox.Location = new System.Drawing.Point(6, 65);
			this.pnlSigBox.Name = "pnlSigBox";
			this.pnlSigBox.Size = new System.Drawing.Size(565, 679);
			this.pnlSigBox.TabIndex = 2;
			// 
			// sigBox
			// 
			this.sigBox.BackColor = System.Drawing.SystemColors.ControlLightLight;
			this.sigBox.ErrorImage = null;
			this.sigBox.Location = new System.Drawing.Point(0, 0);
			this.sigBox.Name = "sigBox";
			this.sigBox.Size = new System.Drawing.Size(200, 100);
			this.sigBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.sigBox.TabIndex = 0;
			this.sigBox.TabStop = false;
			this.sigBox.Visible = false;
			this.sigBox.Click += new System.EventHandler(this.sigBox_Click);
			// 
			// lblSigDataFormat
			// 
			this.lblSigDataFormat.AutoSize = true;
			this.lblSigDataFormat.Location = new System.Drawing.Point(6, 9);
			this.lblSigDataFormat.Name = "lblSigDataFormat";
			this.lblSigDataFormat.Size = new System.Drawing.Size(168, 13);
			this.lblSigDataFormat.TabIndex = 1;
			this.lblSigDataFormat.Text = "Signature Data Format Information";
			// 
			// tcInterface
			// 
			this.tcInterface.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.tcInterface.Controls.Add(this.tabTransMode);
			this.tcInterface.Controls.Add(this.tabPoiDirect);
			this.tcInterface.Location = new System.Drawing.Point(3, 3);
			this.tcInterface.Name = "tcInterface";
			this.tcInterface.SelectedIndex = 0;
			this.tcInterface.Size = new System.Drawing.Size(517, 145);
			this.tcInterface.TabIndex = 11;
			// 
			// tabTransMode
			// 
			this.tabTransMode.Controls.Add(this.label3);
			this.tabTransMode.Controls.Add(this.txtXMLServer);
			this.tabTransMode.Controls.Add(this.label4);
			this.tabTransMode.Controls.Add(this.lstObjectMessageFormat);
			this.tabTransMode.Controls.Add(this.label7);
			this.tabTransMode.Controls.Add(this.label1);
			this.tabTransMode.Controls.Add(this.label2);
			this.tabTransMode.Controls.Add(this.txtInterfaceName);
			this.tabTransMode.Controls.Add(this.txtNVPServer);
			this.tabTransMode.Controls.Add(this.txtTransportData);
			this.tabTransMode.Location = new System.Drawing.Point(4, 22);
			this.tabTransMode.Name = "tabTransMode";
			this.tabTransMode.Padding = new System.Windows.Forms.Padding(3);
			this.tabTransMode.Size = new System.Drawing.Size(509, 119);
			this.tabTransMode.TabIndex = 0;
			this.tabTransMode.Text = "Transaction";
			this.tabTransMode.UseVisualStyleBackColor = true;
			// 
			// tabPoiDirect
			// 
			this.tabPoiDirect.Controls.Add(this.label8);
			this.tabPoiDirect.Controls.Add(this.lstDirectPoiAction);
			this.tabPoiDirect.Controls.Add(this.label5);
			this.tabPoiDirect.Controls.Add(this.txtPoiDirectAddress);
			this.tabPoiDirect.Location = new System.Drawing.Point(4, 22);
			this.tabPoiDirect.Name = "tabPoiDirect";
			this.tabPoiDirect.Padding = new System.Windows.Forms.Padding(3);
			this.tabPoiDirect.Size = new System.Drawing.Size(509, 119);
			this.tabPoiDirect.TabIndex = 1;
			this.tabPoiDirect.Text = "DirectPOI";
			this.tabPoiDirect.UseVisualStyleBackColor = true;
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(8, 9);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(41, 13);
			this.label5.TabIndex = 7;
			this.label5.Text = "Server:";
			// 
			// txtPoiDirectAddress
			// 
			this.txtPoiDirectAddress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.txtPoiDirectAddress.Location = new System.Drawing.Point(55, 6);
			this.txtPoiDirectAddress.Name = "txtPoiDirectAddress";
			this.txtPoiDirectAddress.Size = new System.Drawing.Size(451, 20);
			this.txtPoiDirectAddress.TabIndex = 8;
			this.txtPoiDirectAddress.Text = "http://127.0.0.1:8090";
			// 
			// lstDirectPoiAction
			// 
			this.lstDirectPoiAction.FormattingEnabled = true;
			this.lstDirectPoiAction.Location = new System.Drawing.Point(55, 32);
			this.lstDirectPoiAction.Name = "lstDirectPoiAction";
			this.lstDirectPoiAction.Size = new System.Drawing.Size(171, 21);
			this.lstDirectPoiAction.TabIndex = 9;
			this.lstDirectPoiAction.MouseClick += new System.Windows.Forms.MouseEventHandler(this.lstDirectPoiAction_MouseClick);
			// 
			// label8
			// 
			this.label8.AutoSize = true;
			this.label8.Location = new System.Drawing.Point(9, 35);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(40, 13);
			this.label8.TabIndex = 10;
			this.label8.Text = "Action:";
			// 
			// btnCancelSubmit
			// 
			this.btnCancelSubmit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancelSubmit.Enabled = false;
			this.btnCancelSubmit.Location = new System.Drawing.Point(445, 152);
			this.btnCancelSubmit.Name = "btnCancelSubmit";
			this.btnCancelSubmit.Size = new System.Drawing.Size(75, 23);
			this.btnCancelSubmit.TabIndex = 12;
			this.btnCancelSubmit.Text = "Cancel";
			this.btnCancelSubmit.UseVisualStyleBackColor = true;
			this.btnCancelSubmit.Click += new System.EventHandler(this.btnCancelSubmit_Click);
			// 
			// TestClient
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(1120, 779);
			this.Controls.Add(this.splitContainer1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "TestClient";
			this.Text = "FCC Test Client";
			this.mnuPgRequestContext.ResumeLayout(false);
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel1.PerformLayout();
			this.splitContainer1.Panel2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
			this.splitContainer1.ResumeLayout(false);
			this.tcRequest.ResumeLayout(false);
			this.tabRequestObject.ResumeLayout(false);
			this.tabRequestText.ResumeLayout(false);
			this.tabRequestText.PerformLayout();
			this.tabRequestRaw.ResumeLayout(false);
			this.tabRequestRaw.PerformLayout();
			this.tcResponse.ResumeLayout(false);
			this.tabResponseObject.ResumeLayout(false);
			this.tabResponseText.ResumeLayout(false);
			this.tabResponseText.PerformLayout();
			this.tabResponseRaw.ResumeLayout(false);
			this.tabResponseRaw.PerformLayout();
			this.tabReceipt.ResumeLayout(false);
			this.tabReceipt.PerformLayout();
			this.tabSignature.ResumeLayout(false);
			this.tabSignature.PerformLayout();
			this.pnlSigBox.ResumeLayout(false);
			this.pnlSigBox.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.sigBox)).EndInit();
			this.tcInterface.ResumeLayout(false);
			this.tabTransMode.ResumeLayout(false);
			this.tabTransMode.PerformLayout();
			this.tabPoiDirect.ResumeLayout(false);
			this.tabPoiDirect.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion

	}
}
