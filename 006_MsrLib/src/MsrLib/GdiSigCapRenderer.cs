/*
 * Draws pen strokes into an off-screen GDI bitmap with one bit per pixel and hands the result out
 * as a Bitmap. The constructor creates a memory device context and a two-colour DIB section, then
 * selects the DIB section into that context and keeps the bitmap it displaced. Each MoveTo call
 * either moves the current pen position or draws a line from it, so a stroke is built from
 * successive calls. Nested SafeHandle types own the GDI handles, and Dispose puts the displaced
 * bitmap back before it deletes the context and the DIB section.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace MsrLib
{
	public class GdiSigCapRenderer : ISigCapRenderer, IDisposable
	{
		/// <summary>
		/// Owns a GDI object handle and deletes it with DeleteObject when it is released. A zero
		/// handle counts as invalid, so nothing is deleted for it.
		/// </summary>
		private class HGDIOBJ : SafeHandle
		{
			public override bool IsInvalid
			{
				get
				{
					return handle == IntPtr.Zero;
				}
			}

			[DllImport("gdi32")]
			protected static extern bool DeleteObject(IntPtr hObject);

			public HGDIOBJ()
				: base(IntPtr.Zero, ownsHandle: true)
			{
			}

			public HGDIOBJ(IntPtr handle)
				: this(handle, ownsHandle: true)
			{
			}

			/// <summary>
			/// Starts from zero and stores the handle only when it is nonzero, so passing zero
			/// gives an invalid handle that is never released.
			/// </summary>
			public HGDIOBJ(IntPtr handle, bool ownsHandle)
				: base(IntPtr.Zero, ownsHandle)
			{
				if (handle != IntPtr.Zero)
				{
					SetHandle(handle);
				}
			}

			protected override bool ReleaseHandle()
			{
				return DeleteObject(handle);
			}
		}

		/// <summary>
		/// Typed wrapper for bitmap handles, so calls that take a bitmap accept only bitmaps.
		/// Release is inherited from the base class.
		/// </summary>
		private class HBITMAP : HGDIOBJ
		{
			public HBITMAP()
				: base(IntPtr.Zero)
			{
			}

			public HBITMAP(IntPtr handle)
				: base(handle)
			{
			}

			public HBITMAP(IntPtr handle, bool ownsHandle)
				: base(handle, ownsHandle)
			{
			}
		}

		/// <summary>
		/// Device-context base class holding the drawing calls used here. Each subclass decides how
		/// its context goes back to the system, and failures of the native calls surface as
		/// exceptions.
		/// </summary>
		private abstract class HDC : SafeHandle
		{
			public override bool IsInvalid
			{
				get
				{
					return handle == IntPtr.Zero;
				}
			}

			[DllImport("gdi32")]
			private static extern IntPtr SelectObject(HDC hdc, HGDIOBJ hgdiobj);

			[DllImport("gdi32")]
			private static extern bool MoveToEx(HDC hdc, int x, int y, out Point oldPosition);

			[DllImport("gdi32")]
			private static extern bool MoveToEx(HDC hdc, int x, int y, IntPtr zero);

			[DllImport("gdi32")]
			private static extern bool LineTo(HDC hdc, int x, int y);

			protected HDC()
				: base(IntPtr.Zero, ownsHandle: true)
			{
			}

			protected HDC(IntPtr handle)
				: this(handle, ownsHandle: true)
			{
			}

			protected HDC(IntPtr handle, bool ownsHandle)
				: base(IntPtr.Zero, ownsHandle)
			{
				if (handle != IntPtr.Zero)
				{
					SetHandle(handle);
				}
			}

			/// <summary>
			/// Selects the bitmap into this context and returns the bitmap it replaced. The
			/// returned wrapper does not own its handle, so disposing or finalizing it never
			/// deletes a bitmap that this class did not create.
			/// </summary>
			public HBITMAP SelectBitmap(HBITMAP newBitmap)
			{
				if (newBitmap == null)
				{
					throw new ArgumentNullException("newBitmap");
				}
				IntPtr handle = SelectObject(this, newBitmap);
				if (handle == IntPtr.Zero)
				{
					throw new SystemException("SelectObject() failed!");
				}
				return new HBITMAP(handle, ownsHandle: false);
			}

			public void LineTo(Point pt)
			{
				if (!LineTo(this, pt.X, pt.Y))
				{
					throw new Exception("LineTo failed!");
				}
			}

			public void MoveTo(Point pt)
			{
				if (!MoveToEx(this, pt.X, pt.Y, IntPtr.Zero))
				{
					throw new Exception("MoveToEx failed!");
				}
			}
		}

		/// <summary>
		/// Wraps the device context borrowed from a Graphics object. That context must be returned
		/// through ReleaseHdc, not deleted through GDI.
		/// </summary>
		private class GraphicsHDC : HDC
		{
			private readonly Graphics g;

			public GraphicsHDC(Graphics g)
				: this(g, g.GetHdc(), ownsHandle: true)
			{
			}

			public GraphicsHDC(Graphics g, IntPtr hdc, bool ownsHandle)
				: base(IntPtr.Zero, ownsHandle)
			{
				this.g = g;
				SetHandle(hdc);
			}

			/// <summary>
			/// Hands the context back to the Graphics and marks the handle invalid before the base
			/// dispose runs. On the finalizer path disposing is false, so no release happens.
			/// </summary>
			protected override void Dispose(bool disposing)
			{
				if (disposing)
				{
					g.ReleaseHdc(handle);
					SetHandleAsInvalid();
				}
				base.Dispose(disposing);
			}

			/// <summary>
			/// Reports success without doing anything, because the real release happens in Dispose.
			/// </summary>
			protected override bool ReleaseHandle()
			{
				return true;
			}
		}

		/// <summary>
		/// Context made by CreateCompatibleDC and released with DeleteDC.
		/// </summary>
		private class CreatedDC : HDC
		{
			[DllImport("gdi32")]
			protected static extern bool DeleteDC(IntPtr hdc);

			public CreatedDC()
				: base(IntPtr.Zero)
			{
			}

			public CreatedDC(IntPtr handle)
				: this(handle, ownsHandle: true)
			{
			}

			public CreatedDC(IntPtr handle, bool ownsHandle)
				: base(handle, ownsHandle)
			{
			}

			protected override bool ReleaseHandle()
			{
				return DeleteDC(handle);
			}
		}

		/// <summary>
		/// Context obtained for a window. Its release passes the stored window handle together with
		/// the context.
		/// </summary>
		private class GottenDC : HDC
		{
			private IntPtr hwnd;

			[DllImport("gdi32")]
			protected static extern bool ReleaseDC(IntPtr hwnd, IntPtr hdc);

			public GottenDC(IntPtr hwnd, IntPtr handle)
				: this(hwnd, handle, ownsHandle: true)
			{
			}

			public GottenDC(IntPtr hwnd, IntPtr handle, bool ownsHandle)
				: base(handle, ownsHandle)
			{
				this.hwnd = hwnd;
			}

			protected override bool ReleaseHandle()
			{
				return ReleaseDC(hwnd, handle);
			}
		}

		/// <summary>
		/// The fields run blue, green, red, reserved to match the GDI palette entry layout, while
		/// the constructor takes red first.
		/// </summary>
		private struct RGBQUAD
		{
			public byte Blue;

			public byte Green;

			public byte Red;

			public byte Reserved;

			public RGBQUAD(byte red, byte green, byte blue)
			{
				Red = red;
				Green = green;
				Blue = blue;
				Reserved = 0;
			}
		}

		private struct BITMAPINFO
		{
			public BITMAPINFOHEADER Header;

			/// <summary>
			/// Marshalled inline as exactly two palette entries, which is the number a one-bit
			/// bitmap uses, so the array must hold two entries.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
			public RGBQUAD[] Colors;
		}

		private struct BITMAPINFOHEADER
		{
			public int biSize;

			public int biWidth;

			public int biHeight;

			public short biPlanes;

			public short biBitCount;

			public int biCompression;

			public int biSizeImage;

			public int biXPelsPerMeter;

			public int biYPelsPerMeter;

			public int biClrUsed;

			public int biClrImportant;
		}

		private const int BI_RGB = 0;

		private HDC hdc;

		/// <summary>
		/// The bitmap that was selected into the new context before the DIB section replaced it.
		/// Dispose puts it back.
		/// </summary>
		private HBITMAP old_bitmap;

		private HBITMAP dib_section;

		[DllImport("gdi32")]
		private static extern bool GdiFlush();

		[DllImport("gdi32")]
		private static extern CreatedDC CreateCompatibleDC(HDC hdc);

		[DllImport("gdi32")]
		private static extern CreatedDC CreateCompatibleDC(IntPtr hdc);

		[DllImport("gdi32.dll")]
		private static extern HBITMAP CreateDIBSection(HDC hdc, [In] ref BITMAPINFO pbmi, int use_1, out IntPtr ppvBits, IntPtr hSection, int dwOffset);

		public GdiSigCapRenderer(Size bitmapSize)
			: this(bitmapSize, PixelFormat.Format1bppIndexed)
		{
		}

		protected GdiSigCapRenderer(Size bitmapSize, PixelFormat pixelFormat)
		{
			if (pixelFormat != PixelFormat.Format1bppIndexed)
			{
				throw new NotSupportedException("At present, only Format1bppIndexed is supported");
			}
			// A zero argument gives a memory context that is compatible with the screen.
			hdc = CreateCompatibleDC(IntPtr.Zero);
			BITMAPINFO bITMAPINFO = default(BITMAPINFO);
			bITMAPINFO.Header.biSize = Marshal.SizeOf(typeof(BITMAPINFOHEADER));
			bITMAPINFO.Header.biWidth = bitmapSize.Width;
			// A positive height makes the DIB bottom-up.
			bITMAPINFO.Header.biHeight = bitmapSize.Height;
			bITMAPINFO.Header.biPlanes = 1;
			bITMAPINFO.Header.biBitCount = 1;
			bITMAPINFO.Header.biCompression = 0;
			bITMAPINFO.Header.biSizeImage = 0;
			bITMAPINFO.Header.biXPelsPerMeter = 0;
			bITMAPINFO.Header.biYPelsPerMeter = 0;
			bITMAPINFO.Header.biClrUsed = 0;
			bITMAPINFO.Header.biClrImportant = 0;
			// Palette index 0 is white and index 1 is black, so a pixel drawn in black is stored
			// as bit 1.
			bITMAPINFO.Colors = new RGBQUAD[2]
			{
				new RGBQUAD(byte.MaxValue, byte.MaxValue, byte.MaxValue),
				new RGBQUAD(0, 0, 0)
			};
			BITMAPINFO pbmi = bITMAPINFO;
			// Usage 0 selects the RGB colour mode of CreateDIBSection. The pixel pointer is not
			// needed.
			dib_section = CreateDIBSection(hdc, ref pbmi, 0, out var _, IntPtr.Zero, 0);
			if (dib_section == null || dib_section.IsInvalid)
			{
				// Closes the context at once so it is not left to the finalizer when construction
				// fails.
				hdc.Close();
				throw new Exception("CreateDIBSection failed!");
			}
			// Keeps the displaced bitmap so that Dispose can select it again.
			old_bitmap = hdc.SelectBitmap(dib_section);
		}

		public void Dispose()
		{
			if (hdc != null)
			{
				if (old_bitmap != null)
				{
					// Selecting the old bitmap again takes the DIB section out of the context
					// first, because GDI does not delete a bitmap that is still selected into a
					// device context.
					hdc.SelectBitmap(old_bitmap);
					old_bitmap = null;
				}
				hdc.Dispose();
				hdc = null;
			}
			if (dib_section != null)
			{
				dib_section.Dispose();
			}
		}

		/// <summary>
		/// Builds a GDI+ Bitmap from the DIB section handle, so callers get the strokes drawn up to
		/// that point.
		/// </summary>
		public Bitmap GetBitmap()
		{
			if (dib_section == null)
			{
				throw new ObjectDisposedException("GdiSigCapRenderer");
			}
			return Image.FromHbitmap(dib_section.DangerousGetHandle());
		}

		public void Start()
		{
		}

		/// <summary>
		/// With the pen down, draws a line from the current position to the point, and that point
		/// becomes the new current position. With the pen up, it only moves the position, so a
		/// stroke is a pen-up move followed by pen-down calls.
		/// </summary>
		public void MoveTo(Point newPoint, bool penDown)
		{
			if (penDown)
			{
				hdc.LineTo(newPoint);
			}
			else
			{
				hdc.MoveTo(newPoint);
			}
		}

		public void Finish()
		{
		}
	}
}
