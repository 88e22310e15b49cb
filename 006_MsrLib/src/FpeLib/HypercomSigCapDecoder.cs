/*
 * Decodes a base64 signature blob into points. The decoder reads big-endian resolution and size
 * fields from a header, then a bitstream read high bit first. Each symbol is a flag bit followed
 * either by absolute x and y for a move, or by two 6-bit signed deltas added to the running
 * position for a draw. The parser reads until too few bits remain for a draw, turns moves into
 * pen-up markers, and shifts drawn points so the smallest x and y become zero. The decoder is a
 * mutable struct, so all reads must go through one variable.
 */
using MsrLib;
using System;
using System.Collections.Generic;

namespace FpeLib
{
	//From Hypercom ICG145062-0001 (Common EMV Communications).
	internal struct HypercomSigCapPoint
	{
		public bool MoveOnly;
		public short X, Y;

		public HypercomSigCapPoint(bool moveOnly, int x, int y)
		{
			this.MoveOnly = moveOnly;
			this.X = (short)x;
			this.Y = (short)y;
		}
	}

	internal struct HypercomExtSigDecoder
	{
		private const byte BITS_PER_BYTE = 8;
        
        private const byte MOVE_Y_SIZE_BITS = 10;
        private const byte DRAW_X_SIZE_BITS = 6;
        private const byte DRAW_Y_SIZE_BITS = 6;

        private const int MIN_BITS_PER_SYMBOL = 1 /*point info*/ + DRAW_X_SIZE_BITS + DRAW_Y_SIZE_BITS;
		private const int MIN_BYTES_PER_SYMBOL = (MIN_BITS_PER_SYMBOL + BITS_PER_BYTE - 1) / BITS_PER_BYTE;

		private const int OFFSET_ID = 0;
        private const int OFFSET_HDRLEN = 1;
        private const int OFFSET_XRES = 2;
        private const int OFFSET_YRES = 4;
        private const int OFFSET_XSIZE = 6;
        private const int OFFSET_YSIZE = 8;
        
        private readonly byte[] buffer;
        private int offset;
        /// <summary>
        /// Unread bits left in buffer[offset], counting down from 8; when it reaches 0 the next
        /// byte starts.
        /// </summary>
        private byte bitsLeft;

        private int _x, _y;

		private readonly byte MOVE_X_SIZE_BITS;
		private readonly int xRes, yRes, xSize, ySize;

        /// <summary>
        /// Six-bit two's complement: 0x05 gives 5, while 0x3E has bit 0x20 set, so 0x3E ^ 0x3F = 1,
        /// plus 1 is 2, giving -2.
        /// </summary>
        private static int Decode6BitSigned(int b)
        {
            int ret = b & 0x3f;
            
            if((b & 0x20) != 0)
            {
				ret ^= 0x3f;
				ret++;
				return -ret;
            }
            else return ret;
        }

		public HypercomExtSigDecoder(byte[] buffer)
		{
			//Read header information
			this.xRes = ntohs(buffer, OFFSET_XRES);
			this.yRes = ntohs(buffer, OFFSET_YRES);
			this.xSize = ntohs(buffer, OFFSET_XSIZE);
			this.ySize = ntohs(buffer, OFFSET_YSIZE);

			// Move x widens to 11 bits when xRes is above 1024, e.g. 2048 gives 11 and 1024 gives
			// 10; move y stays 10.
			this.MOVE_X_SIZE_BITS = (this.xRes > 1024) ? (byte)11 : (byte)10;

			this.buffer = buffer;
			// Symbols start after the id byte, the length byte and that many header bytes, e.g. a
			// length of 8 gives offset 10.
			this.offset = 2 + buffer[OFFSET_HDRLEN];
			this.bitsLeft = BITS_PER_BYTE;
			this._x = 0;
			this._y = 0;
		}

		private static int ntohs(byte[] buffer, int offset)
		{
			return (buffer[offset] << 8) | (buffer[offset + 1]);
		}

		private static int ntohl(byte[] buffer, int offset)
		{
			return (buffer[offset] << 24) |
				(buffer[offset + 1] << 16) |
				(buffer[offset + 2] << 8) |
				(buffer[offset + 3]);
		}

		/// <summary>
		/// E.g. with 12 bytes, offset 10 and bitsLeft 3, 16 - 5 = 11 bits remain, below the 13 of a
		/// draw symbol, so reading stops.
		/// </summary>
		public bool EOF
		{
			// Checked in unread bits, counting the bit position. Ends once fewer than
			// MIN_BITS_PER_SYMBOL bits remain.
			get { return ((this.buffer.Length - this.offset) * BITS_PER_BYTE - (BITS_PER_BYTE - this.bitsLeft) < MIN_BITS_PER_SYMBOL); }
		}

		private bool ReadBit()
		{
			byte bits = --this.bitsLeft;
			int val = (this.buffer[this.offset] >> bits);
			
			if(bits == 0)
			{
				this.bitsLeft = BITS_PER_BYTE;
				++this.offset;
			}

			return !((val & 1) == 0);
		}

		private static byte BitsLeftToMask(byte bitsLeft)
		{
			return (byte)((1 << bitsLeft) - 1);
		}

		/// <summary>
		/// Needs size no larger than bitsLeft: with bitsLeft 8 and size 6, the byte is shifted
		/// right 2 and masked with 0x3F, leaving bitsLeft 2.
		/// </summary>
		private int _ReadInt_Partial(byte size)
		{
			if(size == 0) return 0;
			
			byte bits = this.bitsLeft -= size;
			byte b = (byte)(this.buffer[this.offset] >> bits);

			b = (byte)(b & BitsLeftToMask(size));
			
			if(bits == 0)
			{
				this.bitsLeft = BITS_PER_BYTE;
				++this.offset;
			}
			
			return b;
		}

		/// <summary>
		/// Fields may span bytes: with bitsLeft 3 and size 10, the 3 low bits are taken, then
		/// shifted left 7 and joined with the top 7 bits of the next byte, leaving bitsLeft 1.
		/// </summary>
		private int ReadInt(byte size)
		{
			if(this.bitsLeft >= size)
				return (this._ReadInt_Partial(size));
			
			int ret = 0;
			
			//Do the 1st byte if its partial
			if(this.bitsLeft < BITS_PER_BYTE)
			{
				size -= this.bitsLeft;
				byte m = BitsLeftToMask(this.bitsLeft);
				ret = this.buffer[this.offset] & m;
				this.bitsLeft = BITS_PER_BYTE;
				++this.offset;
			}
			
			//Do all the complete bytes
			while(size >= BITS_PER_BYTE)
			{
				ret <<= BITS_PER_BYTE;
				ret |= this.buffer[this.offset++];
				size -= BITS_PER_BYTE;
			}
			
			//Do the last byte if its partial
			if(size > 0)
			{
				ret <<= size;
				ret |= this._ReadInt_Partial(size);
			}
			return ret;
		}

		public HypercomSigCapPoint ReadPoint()
		{
            //Point info
            //Get move-only flag (size always 1 bit)
            bool moveOnly = this.ReadBit();

			if(moveOnly)
			{
				//Read x coord offset
                this._x = this.ReadInt(this.MOVE_X_SIZE_BITS);
                this._y = this.ReadInt(MOVE_Y_SIZE_BITS);				
				
				return new HypercomSigCapPoint(moveOnly, this._x, this._y);
			}
			else
			{
                this._x += Decode6BitSigned(this.ReadInt(DRAW_X_SIZE_BITS));
                this._y += Decode6BitSigned(this.ReadInt(DRAW_Y_SIZE_BITS));

                return new HypercomSigCapPoint(moveOnly, this._x, this._y);
			}
		}
	}

	internal static class FpeSigDataParser
	{
		public static ISigCapData ParseSigCapData(string sigData)
		{
			if(string.IsNullOrEmpty(sigData)) return null;

			byte[] data = Convert.FromBase64String(sigData);
			
			HypercomExtSigDecoder dec = new HypercomExtSigDecoder(data);

			short minX = short.MaxValue, minY = short.MaxValue;

			List<SigCapPoint> points = new List<SigCapPoint>();
			while(!dec.EOF)
			{
				HypercomSigCapPoint p = dec.ReadPoint();
				if(p.MoveOnly)
				{
					points.Add(SigCapPoint.PenUp);
				}
				else
				{
					if(p.X < minX) minX = p.X;
					if(p.Y < minY) minY = p.Y;
					
					points.Add(new SigCapPoint(p.X, p.Y));
				}
			}

			SigCapPoint[] pts = points.ToArray();

			// Shifts each drawn point so the minimums become zero, e.g. (5,7) and (9,3) give a
			// minimum of (5,3) and become (0,4) and (4,0); pen-up markers are left unchanged.
			if(minX != 0 || minY != 0)
			{
				for(int i = 0; i < pts.Length; ++i)
				{
					if(!pts[i].IsPenUp)
					{
						pts[i] = new SigCapPoint(
							(short)(pts[i].X - minX), (short)(pts[i].Y - minY)
						);
					}
				}
			}

			return new MsrLib.SigCap.SimpleSigCapData(pts);
		}
	}
}
