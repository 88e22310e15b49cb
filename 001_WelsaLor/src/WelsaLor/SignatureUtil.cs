using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using MsrLib;

namespace WelsaLor
{
    public static class SignatureUtil
    {
        /// <summary>
        /// The signature in the given format: the SigCap (308200) encoding, SCD1 points (plain text, or base64 as
        /// scd1 and the old points format) or a PNG image, base64; none for the gateway. Other formats throw NotSupportedException.
        /// </summary>
        public static string SerializeSignature(ISigCapData signature, SignatureFormatType format)
        {
            switch (format)
            {
                case SignatureFormatType.sde308200:
                    return Convert.ToBase64String(new MsrLib.SigCap.SigCapDataEncoding308200().Encode(signature));
                case SignatureFormatType.ScdPointsNewLineDelimited:
                    return SigDataFormatter.SerializeSigCapData(signature);
                case SignatureFormatType.scd1:
                case SignatureFormatType.oldpoints:
                    return Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(SigDataFormatter.SerializeSigCapData(signature)));
                case SignatureFormatType.Gateway:
                    return ""; // only the proof of signature goes to the gateway, not the signature
                case SignatureFormatType.png:
                    using (var bitmap = RenderSignature(signature))
                    using (var png = new MemoryStream())
                    {
                        bitmap.Save(png, ImageFormat.Png);
                        return Convert.ToBase64String(png.ToArray());
                    }
                default:
                    throw new NotSupportedException("Cannot write a signature as " + format);
            }
        }

        /// <summary>
        /// The signature drawn in black on white, at its own size.
        /// </summary>
        public static Image RenderSignature(ISigCapData signature)
        {
            var bitmap = new Bitmap(Math.Max(1, signature.Size.Width), Math.Max(1, signature.Size.Height));
            using (var graphics = Graphics.FromImage(bitmap))
            using (var pen = new Pen(Color.Black))
            {
                graphics.Clear(Color.White);
                signature.Render(new GraphicsSigCapRenderer(graphics, pen));
            }
            return bitmap;
        }
    }
}
