/*
 * Decodes a signature string into pen nodes. Characters 32–95 carry coordinate bits, 96–111 start
 * a segment, 112 lifts the pen and anything else is unknown. A segment start sets the high bits of
 * the position, then three coordinate characters give a point; later triples in the same run are
 * signed deltas. Each point yields a node whose state moves Up to GoingDown to Down. A pen up
 * yields one only if the pen was not already up, out-of-order input sets Suspect, and a final EOF
 * node ends the run.
 */
using System.Collections.Generic;

namespace ObviRia
{
	// Decoder for SigCap_0v04_20100216.
	internal static class RbaSigCapDecoder
	{
		[System.Serializable]
		public struct PointS : System.IEquatable<PointS>
		{
			public short X;
			public short Y;

			public PointS(int x, int y)
			:	this(checked((short)x), checked((short)y))
			{
			}

			public PointS(short x, short y)
			{
				X = x;
				Y = y;
			}

			public override bool Equals(object obj)
			{
				return (obj is PointS && Equals((PointS)obj));
			}

			public bool Equals(PointS b)
			{
				return (X == b.X && Y == b.Y);
			}

			public override int GetHashCode()
			{
				// X goes in the high 16 bits and Y, unsigned, in the low 16, e.g. (1,-1) gives
				// 0x0001FFFF.
				return (X << 16) | (ushort)(Y);
			}

			public static bool operator == (PointS a, PointS b)
			{
				return a.Equals(b);
			}

			public static bool operator != (PointS a, PointS b)
			{
				return !a.Equals(b);
			}

			public override string ToString()
			{
				return ("(" + X + ", " + Y + ")");
			}

			public static readonly PointS Empty = new PointS();
		}

		public enum PenState : byte
		{
			Down = 0,
			GoingDown = 1,
			Up = 2,
			EOF = 3
		}

		[System.Serializable]
		public struct SigCapDecodeNode
		{
			public bool Suspect;
			public PenState PenState;
			private short _pad;
			public PointS Position;
		}

		private enum InputState
		{
			WaitSegStart,
			WaitCoordDataOnly,
			WaitCoordData,
			WaitCoordData2,
			WaitCoordData3,
			EOF,
		}

		private enum InputType
		{
			PenUp,
			SegStart,
			Coordinate,
			Unknown,
		}

		private static InputType GetInputType(byte b)
		{
			if (b < 32)
			{
				return InputType.Unknown;
			}
			if (b < 96)
			{
				return InputType.Coordinate;
			}
			if (b < 112)
			{
				return InputType.SegStart;
			}
			if (b == 112)
			{
				return InputType.PenUp;
			}
			return InputType.Unknown;
		}

		public static IEnumerable<SigCapDecodeNode> ParseData(string input)
		{
			// Because this is an iterator, the null check only fires on the first MoveNext, not at
			// the call.
			if (input == null)
			{
				throw new System.ArgumentNullException("input");
			}

			// One node is reused and each yield hands out a copy, so Suspect, once set, stays set
			// on every later node.
			SigCapDecodeNode output = new SigCapDecodeNode();
			InputState inputState = InputState.WaitSegStart;
			output.PenState = PenState.Up;
			bool orAfterSub = false;
			int x = 0, y = 0;
			int ax = 0, ay = 0;
			int i = 0;

			for (; i < input.Length; i++)
			{
				char inCh = input[i];
				byte inByte;
				InputType type;
				if (inCh <= 255)
				{
					inByte = (byte)inCh;
					type = GetInputType(inByte);
				}
				else
				{
					inByte = 0;
					type = InputType.Unknown;
				}

				switch (type)
				{
				case InputType.PenUp:
					{
						if (inputState != InputState.WaitCoordData || output.PenState != PenState.Down)
						{
							output.Suspect = true;
						}
						bool wasUp = (output.PenState == PenState.Up);
						output.PenState = PenState.Up;

						if (!wasUp)
						{
							yield return output;
						}
						inputState = InputState.WaitSegStart;
					}
					break;
				case InputType.SegStart:
					if (inputState != InputState.WaitSegStart && inputState != InputState.WaitCoordData)
					{
						output.Suspect = true;
					}
					// Byte bits 2–3 and 0–1 set x and y in steps of 512, e.g. 0x65 gives ax 512
					// and ay 512.
					ax = (inByte & 12) << 7;
					ay = (inByte & 3) << 9;
					x = y = 0;
					orAfterSub = false;
					inputState = InputState.WaitCoordDataOnly;
					break;
				case InputType.Coordinate:
					if (inputState == InputState.WaitSegStart)
					{
						output.Suspect = true;
					}
					inByte -= 32;
					
					if (inputState == InputState.WaitCoordData3)
					{
						x |= (inByte & 0x38) >> 3;
						y |= (inByte & 0x07);
						ax += x;
						ay += y;
						output.Position = new PointS(ax, ay);
						if (output.PenState == PenState.Up)
						{
							output.PenState = PenState.GoingDown;
						}
						else if (output.PenState == PenState.GoingDown)
						{
							output.PenState = PenState.Down;
						}
						yield return output;
						x = y = 0;
						orAfterSub = true;
						inputState = InputState.WaitCoordData;
					}
					else if (inputState == InputState.WaitCoordData2)
					{
						// After a point, bit 0x20 makes the 9-bit value negative: 0x3F gives 504
						// before the low bits are added, and ay -= 512 makes the step -8 plus
						// those bits.
						if (orAfterSub && (inByte & 0x20) != 0)
						{
							ay -= 512;
						}
						y = (inByte & 0x3F) << 3;
						inputState = InputState.WaitCoordData3;
					}
					else  //WaitCoordData or WaitCoordDataOnly
					{
						if (orAfterSub && (inByte & 0x20) != 0)
						{
							ax -= 512;
						}
						x = (inByte & 0x3F) << 3;
						inputState = InputState.WaitCoordData2;
					}
					break;
				// Unknown characters drop the point in progress and wait for a new segment.
				default:
					output.Suspect = true;
					inputState = InputState.WaitSegStart;
					break;
				}
			}
			output.PenState = PenState.EOF;
			yield return output;
		}
	}
}
