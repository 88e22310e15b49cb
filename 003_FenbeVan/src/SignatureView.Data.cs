using System.Security.Cryptography;
using Synolix.Codec.Standard;
using System.Drawing;
using System.Drawing.Imaging;
using MsrLib;
using WelsaLor;

namespace FenbeVan {
	/// <summary>
	///     <para>
	///         An MXP SignatureData type.
	///     </para>
	/// </summary>
	public abstract class FccSignatureData {
		/// <summary>
		///     <para>
		///         Gets the format description for this signature.
		///     </para>
		/// </summary>
		public abstract string FormatDescription { get; }

		/// <summary>
		///     <para>
		///         Gets the name of the format for this signature.
		///     </para>
		/// </summary>
		public string FormatName {
			// Set by the subclass constructors from the caller's value; the base class does not
			// check it.
			get; set;
		}

		/// <summary>
		///     <para>
		///         Renders the signature.
		///     </para>
		/// </summary>
		/// <returns>
		///     <para>An Image.</para>
		/// </returns>
		public abstract Image Render();
	}

	/// <summary>
	///     <para>
	///         An MXP SignatureData type containing vector point data.
	///     </para>
	/// </summary>
	public class FccSignatureDataPoints : FccSignatureData {
		/// <summary>
		/// Kept as given; Render reads it on every call and does not cache the image.
		/// </summary>
		readonly ISigCapData _scd;
		readonly string _formatDescription;

		/// <summary>
		///     <para>
		///         Gets the vector data in the form of an ISigCapData.
		///     </para>
		/// </summary>
		public ISigCapData SigCapData {
			get {
				return _scd;
			}
		}

		/// <summary>
		///     <para>
		///         Constructs a new FccSignatureDataPoints.
		///     </para>
		/// </summary>
		/// <param name="formatName">
		///     <para>The format name.</para>
		/// </param>
		/// <param name="scd">
		///     <para>Vector signature data.</para>
		/// </param>
		public FccSignatureDataPoints(string formatName, ISigCapData scd) {
			FormatName = formatName;
			_scd = scd;
		}

		/// <summary>
		///     <para>
		///         Gets the format description.
		///     </para>
		/// </summary>
		public override string FormatDescription {
			get {
				// Point data has no image format, so this is always null; callers must handle
				// null.
				return null;
			}
		}

		/// <summary>
		///     <para>
		///         Renders the signature as an image.
		///     </para>
		/// </summary>
		/// <returns>An Image.</returns>
		public override Image Render() {
			// Draws a new image on each call from the stored points.
			return SignatureUtil.RenderSignature(_scd);
		}
	}

	/// <summary>
	///     <para>
	///         An MXP SignatureData type containing an image.
	///     </para>
	/// </summary>
	public class FccSignatureDataImage : FccSignatureData {
		/// <summary>
		/// The caller's image is held as is; its RawFormat drives FormatDescription.
		/// </summary>
		readonly Image _image;

		/// <summary>
		///     <para>
		///         Constructs a new FccSignatureDataImage.
		///     </para>
		/// </summary>
		/// <param name="formatName">
		///     <para>The format name.</para>
		/// </param>
		/// <param name="image">
		///     <para>Signature image.</para>
		/// </param>
		public FccSignatureDataImage(string formatName, Image image) {
			FormatName = formatName;
			_image = image;
		}

		/// <summary>
		///     <para>
		///         Gets the format description.
		///     </para>
		/// </summary>
		public override string FormatDescription {
			get {
				// Names the image's stored format, not the format name given to the constructor;
				// throws if the image is null.
				return new ImageFormatConverter().ConvertToString(_image.RawFormat);
			}
		}

		/// <summary>
		///     <para>
		///         Renders the signature as an image.
		///     </para>
		/// </summary>
		/// <returns>An Image.</returns>
		public override Image Render() {
			// Returns the stored instance, not a copy, so disposing it disposes this signature's
			// image too.
			return _image;
		}
	}
}
