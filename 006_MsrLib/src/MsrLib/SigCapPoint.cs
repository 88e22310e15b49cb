/*
 * Represents one signature-capture sample as a pair of 16-bit coordinates. The point (-1, -1) is
 * reserved as the pen-up marker, and equality compares both coordinates.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace MsrLib
{
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
    [Serializable]
    public struct SigCapPoint : IEquatable<SigCapPoint>
    {
        public static readonly SigCapPoint PenUp = new SigCapPoint(-1, -1);

        public SigCapPoint(Int16 x, Int16 y)
        {
            _x = x;
            _y = y;
        }

        private readonly Int16 _x;

        public Int16 X { get { return _x; } }

        private readonly Int16 _y;

        public Int16 Y { get { return _y; } }

        public bool IsPenUp { get { return _x == -1 && _y == -1; } }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            return obj is SigCapPoint && Equals((SigCapPoint)obj);
        }

        public override int GetHashCode()
        {
            // Packs Y into the high 16 bits and X into the low 16, so (3, 2) gives 0x00020003 and
            // PenUp gives -1. Casting through UInt16 stops negative values from sign-extending
            // over the other half.
            return (UInt16)_y << 16 | (UInt16)_x;
        }

		public bool Equals(SigCapPoint other)
		{
			return this.X == other.X && this.Y == other.Y;
		}

        public static bool operator ==(SigCapPoint a, SigCapPoint b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(SigCapPoint a, SigCapPoint b)
        {
            return !a.Equals(b);
        }
    }
}
