/*
 * Draws signature strokes onto a GDI+ Graphics with a given pen: each MoveTo with the pen down
 * draws a line from the previous point to the new one, and every MoveTo records its point as the
 * next start.
 */
using System.Drawing;

namespace MsrLib
{
    // implements ISigCapRenderer interface by handing off to a GDI+ graphics object
    public class GraphicsSigCapRenderer : ISigCapRenderer
    {
        private readonly System.Drawing.Graphics _g;
        private readonly System.Drawing.Pen _pen;
        /// <summary>
        /// Begins as (0,0), so a first MoveTo with the pen down draws from the origin.
        /// </summary>
        private Point lastPoint;

        public GraphicsSigCapRenderer( Graphics g, Pen pen )
        {
            if ( g == null ) {
                throw new System.ArgumentNullException( "g" );
            }
            if ( pen == null ) {
                throw new System.ArgumentNullException( "pen" );
            }
            this._g = g;
            this._pen = pen;
        }

        public void Start()
        {
        }

        public void MoveTo( Point pt, bool penDown )
        {
            if ( penDown ) {
                _g.DrawLine( _pen, pt, lastPoint );
            }
            lastPoint = pt;
        }

        public void Finish()
        {
        }
    }
}
