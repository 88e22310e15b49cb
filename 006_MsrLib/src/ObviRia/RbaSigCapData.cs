/*
 * Turns an RBA signature string into signature-capture data. ParseSigData walks the decoder's
 * nodes, keeping pen-up markers and drawn points while tracking their bounding box. It then shifts
 * each drawn point so the box starts at zero and flips the vertical axis. Create marks the result
 * suspect if either the decoder or the caller reports a problem.
 */
using System.Collections.Generic;
using System.Linq;
using MsrLib;
using MsrLib.SigCap;

namespace ObviRia
{
    /// <summary>
    /// A signature capture data object from an unencrypted RBA user param 4 string.
    /// </summary>
    class RbaSigCapData : SimpleSigCapData
    {
        private bool _suspect;

        private RbaSigCapData(SigCapPoint[] points, bool suspect)
            : base(points)
        {
            _suspect = suspect;
        }

        public override bool Suspect
        {
            get
            {
                return _suspect;
            }
        }

        private static RbaSigDataInfo ParseSigData(string sig_data)
        {
            // Capacity is one slot per three input characters, rounded up; for example, 10
            // characters reserve 4 points.
            List<SigCapPoint> points = new List<SigCapPoint>((sig_data.Length + 2)/3);
            int min_x, min_y, max_x, max_y;

            min_x = min_y = int.MaxValue;
            max_x = max_y = int.MinValue;

            // Assume suspect if we encounter a decode error
            bool is_suspect = true;

            foreach (RbaSigCapDecoder.SigCapDecodeNode node in RbaSigCapDecoder.ParseData(sig_data))
            {
                switch (node.PenState)
                {
                    case RbaSigCapDecoder.PenState.Up:
                        points.Add(SigCapPoint.PenUp);
                        break;

                    case RbaSigCapDecoder.PenState.Down:
                    case RbaSigCapDecoder.PenState.GoingDown:
                        short sx = node.Position.X;
                        if (sx < min_x)
                        {
                            min_x = sx;
                        }
                        if (sx > max_x)
                        {
                            max_x = sx;
                        }

                        short sy = node.Position.Y;
                        if (sy < min_y)
                        {
                            min_y = sy;
                        }
                        if (sy > max_y)
                        {
                            max_y = sy;
                        }

                        points.Add(new SigCapPoint(sx, sy));
                        break;

                    case RbaSigCapDecoder.PenState.EOF:
                        // Only an EOF node can clear the suspect flag, so input that ends without
                        // one stays suspect.
                        is_suspect = node.Suspect;
                        break;
                }
            }

            SigCapPoint[] arr_points = points.ToArray();
            for (int i = 0; i < arr_points.Length; ++i)
            {
                SigCapPoint pt = arr_points[i];
                if (pt.IsPenUp)
                {
                    continue;
                }

                // Example: with min_x=10 and max_y=200, the point (15,50) becomes (5,150), so the
                // largest source Y maps to 0. If no point was drawn, the bounds keep their
                // sentinel values, but they are never used because every entry is pen-up.
                arr_points[i] = new SigCapPoint((short)(pt.X - min_x), (short)(max_y - pt.Y));
            }

            RbaSigDataInfo ret = new RbaSigDataInfo
            {
                Points = arr_points,
                Suspect = is_suspect
            };

            return ret;
        }

        public static ISigCapData Create(string sig_data, bool suspect)
        {
            RbaSigDataInfo info = ParseSigData(sig_data);
            // The result is suspect if either the parsed data or the caller's flag says so.
            return new RbaSigCapData(info.Points, info.Suspect || suspect);
        }

        /// <summary>
        /// Carries both results of ParseSigData back to Create.
        /// </summary>
        struct RbaSigDataInfo
        {
            public SigCapPoint[] Points;
            public bool Suspect;
        }
    }
}
