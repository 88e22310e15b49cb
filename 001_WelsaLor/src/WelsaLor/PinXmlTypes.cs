using System;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Drawing.Design;
using WelsaLor.Util;

namespace WelsaLor
{
	/// <summary>
	/// Base class for XML form entry request definitions (and responses).
	/// </summary>
	public abstract class FormEntryCommon : RequestBaseEx
	{
		public string formId { get; set; }

		[System.ComponentModel.Editor("System.ComponentModel.Design.MultilineStringEditor, System.Design, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", typeof(System.Drawing.Design.UITypeEditor))]
		public string certificate { get; set; }

		public string altConfig { get; set; }

		public SignatureFormatType sigFormat { get; set; }
        /// <summary>
        /// XmlSerializer calls this by naming convention, so sigFormat is omitted from the XML when
        /// it is None.
        /// </summary>
        public bool ShouldSerializesigFormat()
        { return sigFormat != SignatureFormatType.None; }

		public int timeout { get; set; }

		/// <summary>
		/// Serialises as a placeholders element holding one ph element per placeholder.
		/// </summary>
		[XmlArray("placeholders")]
		[XmlArrayItem("ph")]
		public FormPlaceholder[] placeholders { get; set; }

		/// <summary>
		/// Decodes the certificate text into certificate objects for the request.
		/// </summary>
		public System.Security.Cryptography.X509Certificates.X509Certificate2[] GetCertificates()
		{
			return Atlas.Util.ProtoUtil.DecodeX509CertificateList(certificate);
		}
	}

	/// <summary>
	/// Represents an XML request for form PIN entry.
	/// </summary>
	[XmlRoot("formEntryRequest")]
	public class FormEntryRequest : FormEntryCommon, IRequestBase<FormEntryResponse>
	{
		/// <summary>
		/// The base class builds responses through this hook, so the typed and untyped paths
		/// produce the same response.
		/// </summary>
		protected override ResponseBase CreateResponseImpl()
		{
			return CreateResponse();
		}

		public FormEntryResponse CreateResponse()
		{
			// The new response goes through InitializeResponseObject before it is returned.
			return this.InitializeResponseObject<FormEntryResponse>(new FormEntryResponse());
		}

		public override RequestType RequestType { get { return RequestType.FormEntry; } }


		public string certificateSource { get; set; }

		public string authToken { get; set; }
	}

	/// <summary>
	/// Represents an XML response to a form PIN entry request.
	/// </summary>
	[XmlRoot("formEntryResponse")]
	public class FormEntryResponse : ResponseBase
	{
		public string data { get; set; }

		public SignatureFormatType sigFormat { get; set; }
        /// <summary>
        /// Same rule as the request: sigFormat is left out of the response XML when it is None.
        /// </summary>
        public bool ShouldSerializesigFormat()
        { return sigFormat != SignatureFormatType.None; }

		public string signature { get; set; }

		public string certificateId { get; set; }
	}

	/// <summary>
	/// Represents a Placeholder in a form.
	/// </summary>
	[XmlRoot("formPlaceholder")]
	public sealed class FormPlaceholder
	{
		/// <summary>
		/// Gets/sets the Placeholder id
		/// </summary>
		[XmlAttribute("id")]
		public string id { get; set; }

		/// <summary>
		/// Gets/sets the Placeholder value
		/// </summary>
		[XmlAttribute("value")]
		[System.ComponentModel.Editor("System.ComponentModel.Design.MultilineStringEditor, System.Design, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", typeof(System.Drawing.Design.UITypeEditor))]
		public string value { get; set; }

		/// <summary>
		/// Double braces print literal braces, e.g. {id=a, value=b}.
		/// </summary>
		public override String ToString()
		{
			return string.Format("{{id={0}, value={1}}}", id, value);
		}
	}
}
