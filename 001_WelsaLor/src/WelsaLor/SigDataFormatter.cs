/*
 * Turns captured signature data into one text line: an SCD1 header, an optional S flag for a
 * suspect signature, the width and height, then points as x,y pairs separated by semicolons, with
 * -1,-1 marking each pen lift.
 */
using System.Linq;
using System.Text;
using MsrLib;
using System.Drawing;

namespace WelsaLor
{
    public static class SigDataFormatter
    {
        public static string SerializeSigCapData(ISigCapData sig)
        {
            if (sig == null)
                return null;

            StringBuilder sb = new StringBuilder();
            sb.Append("SCD1:");
            if (sig.Suspect)
                sb.Append('S');
            Size sz = sig.Size;
            sb.Append(':').Append(sz.Width).Append(':').Append(sz.Height);
            sb.Append(':');

            SigCapPoint[] pts = sig.GetDataPoints();
            foreach (SigCapPoint p in pts)
            {
                if (p.IsPenUp)
                {
                    sb.Append("-1,-1");
                }
                else
                {
                    sb.Append(p.X).Append(',').Append(p.Y);
                }
                sb.Append(';');
            }
            // For a 320x200 signature with point (1,2) followed by a pen lift, this yields
            // SCD1::320:200:1,2;-1,-1. With no points, it removes the colon after the height
            // instead.
            sb.Length--; // Pull off the trailing semicolon
            return sb.ToString();
        }
    }
}
