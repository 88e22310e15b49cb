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
        /// The signature in the given format, base64: the SigCap (308200) encoding, SCD1 points or a PNG image.
        /// Other formats throw NotSupportedException.
        /// </summary>
        public static string SerializeSignature(ISigCapData signature, SignatureFormatType format)
        {
            switch (format)
            {
                case SignatureFormatType.sde308200:
                    return Convert.ToBase64String(new MsrLib.SigCap.SigCapDataEncoding308200().Encode(signature));
                case SignatureFormatType.scd1:
                    return SigDataFormatter.SerializeSigCapData(signature);
                case SignatureFormatType.png:
                    using (var bitmap = new Bitmap(Math.Max(1, signature.Size.Width), Math.Max(1, signature.Size.Height)))
                    using (var graphics = Graphics.FromImage(bitmap))
                    using (var pen = new Pen(Color.Black))
                    using (var png = new MemoryStream())
                    {
                        graphics.Clear(Color.White);
                        signature.Render(new GraphicsSigCapRenderer(graphics, pen));
                        bitmap.Save(png, ImageFormat.Png);
                        return Convert.ToBase64String(png.ToArray());
                    }
                default:
                    throw new NotSupportedException("Cannot write a signature as " + format);
            }
        }
    }
}
