using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace MsrLib.SigCap
{
    /// <summary>
    /// An object that just contains an array of data points, and can be used to store, pass and retrieve signature
    /// capture data.
    /// </summary>
    /// <remarks>
    /// This class will be returned by
    /// <see cref="ISignatureCapture"/>'s
    /// <see cref="ISignatureCapture.StopSignatureCapture"/>
    /// method. 
    /// <para/>
    /// 
    /// Because it contains just an array of data points and nothing else, it's
    /// possible to use this class for your own internal storage of signature capture data
    /// too. For example, after you've returned from a call into
    /// <see cref="ISignatureCapture.StopSignatureCapture"/>
    /// and are done inspecting the returned value, you can optionally allow the library to
    /// release any memory it's using to store data points; this can be an analog card reader
    /// that's contstantly sampling the pen's position, thus eating quite a bit of memory,
    /// or a software client device that's internally buffering points.
    /// <para/>
    /// <i>If</i> such memory is released, the signature object that is returned from
    /// <see cref="ISignatureCapture.StopSignatureCapture"/>
    /// will contain no usable data.
    /// <para/>
    /// It is <b>strongly recommended</b> that you store your signature data, along with its
    /// metadata such as the signature that was presented on the screen, for later display
    /// when printing receipts.
    /// </remarks>
    public class SimpleSigCapData
        : ISigCapData, IEnumerable<SigCapPoint>, IEnumerable
    {
        #region Member Variables
        /// <summary>
        /// A flattened set of our data points
        /// </summary>
        private readonly SigCapPoint[] _dataPoints;
        private readonly System.Drawing.Size _size;
        #endregion

        #region Construct/Destruct/Initialize

        /// <summary>
        /// Creates an instance of this type that merely contains an array of data points
        /// </summary>
        /// <param name="dataPoints">
        /// An array of data points
        /// </param>
        public SimpleSigCapData (SigCapPoint[] dataPoints)
        {
            if (dataPoints == null)
                throw new ArgumentNullException ("dataPoints");

            // The caller's array is kept rather than copied, and Size is fixed below. Later edits
            // by the caller change rendering but not Size.
            _dataPoints = dataPoints;

            // Starting at 0 means negative coordinates never shrink the size below 1x1.
            int x = 0, y = 0;
            for (int i = 0; i < _dataPoints.Length; i++) {
                var dp = _dataPoints[i];
                if (dp.X > x)
                    x = dp.X;
                if (dp.Y > y)
                    y = dp.Y;
            }
            // Size covers the largest X and Y of all points, including pen-up ones. For example,
            // points reaching (199, 49) give 200x50, and no points give 1x1.
            _size = new Size (x + 1, y + 1);
        }


        #endregion

        #region Methods

        /// <summary>
        /// A clone of the constructor args
        /// </summary>
        /// <returns>
        /// A clone of the array of datapoints passed to the constructor
        /// </returns>
        public SigCapPoint[] GetDataPoints ()
        {
            // A copy of the array, so callers cannot reorder or replace the points held here.
            return (SigCapPoint[])_dataPoints.Clone ();
        }
        #endregion

        #region Properties

        #endregion

        #region ISignatureCapData Implementation
        /// <summary>
        /// Immutable
        /// </summary>
        public virtual bool Suspect { get { return false; } }

        public System.Drawing.Size Size { get { return _size; } }

        /// <summary>
        /// ISignatureCapData.Render Implementation
        /// </summary>
        /// <param name="renderer">
        /// Renderer to drive
        /// </param>
        public void Render (ISigCapRenderer renderer)
        {
            if (renderer == null)
                throw new ArgumentNullException ("renderer");

            SigCapPoint[] dataPoints = this._dataPoints;
            // Start and Finish are always called as a pair, even when there are no points.
            renderer.Start ();
            // The first point after a pen-up is a move with penDown false. Each later point before
            // the next pen-up draws from the previous one. Pen-up points are never sent to the
            // renderer.
            if (dataPoints.Length > 0) {
                bool penDown = false;
				foreach (var point in dataPoints) {
					if (point.IsPenUp) {
						penDown = false;
					} else {
						renderer.MoveTo (new Point ((int)point.X, (int)point.Y), penDown);
						penDown = true;
					}
				}
			}
			renderer.Finish ();
		}
		#endregion

		#region IEnumerable<SignatureCaptureDataPoint> Implementation
		/// <summary>
		/// <see cref="IEnumerable{SignatureCaptureDataPoint}.GetEnumerator"/> implementation
		/// </summary>
		/// <returns>
		/// <see cref="IEnumerator{SignatureCaptureDataPoint}"/>
		/// </returns>
		public IEnumerator<SigCapPoint> GetEnumerator ()
		{
			return ((IEnumerable<SigCapPoint>)_dataPoints).GetEnumerator ();
		}
		#endregion
		#region IEnumerable Implementation
		/// <summary>
		/// <see cref="System.Collections.IEnumerable.GetEnumerator"/> implementation
		/// </summary>
		/// <returns>
		/// <see cref="System.Collections.IEnumerator"/>
		/// </returns>
		IEnumerator IEnumerable.GetEnumerator ()
		{
			return ((IEnumerable)_dataPoints).GetEnumerator ();
		}
		#endregion
	}
}
