/*
 * Draws a button filled with a two-color linear gradient and centered caption text. The property
 * setters store colors and angle, and OnPaint reads them to fill an inset area before drawing the
 * text.
 */
using System.Drawing ;
using System.Drawing.Drawing2D ;
using System.Windows.Forms ;

namespace DalteNo.Forms {
    public class GradientButton : Button {
        /// <summary>
        /// Shared by every instance; each constructor sets it to center text both ways.
        /// </summary>
        private static StringFormat format = new StringFormat() ;

        private Color _startColor ;
        private Color _endColor ;
        private float _angle ;
        public GradientButton() {
            _startColor = SystemColors.InactiveCaption ;
            _endColor = SystemColors.ActiveCaption ;
            format.Alignment = StringAlignment.Center ;
            format.LineAlignment = StringAlignment.Center ;
            _angle = 180f ;
        }
        public Color EndColor {
            get { return _endColor ; }
            set {
                _endColor = value ;
                // Repaints only when a handle exists and the control is shown; otherwise the value
                // is used at the next paint.
                if (this.IsHandleCreated && this.Visible)
                    Invalidate() ;
            }
        }
        public Color StartColor {
            get { return _startColor ; }
            set {
                _startColor = value ;
                if (this.IsHandleCreated && this.Visible)
                    Invalidate() ;
            }
        }
        public float Angle {
            get { return _angle ; }
            set {
                _angle = value ;
                if (this.IsHandleCreated && this.Visible)
                    Invalidate() ;
            }
        }
        protected override void OnPaint(PaintEventArgs pe) {
            base.OnPaint(pe);

            Graphics g = pe.Graphics ;
            Rectangle r = ClientRectangle ;
            // Shrinks the area by 2 pixels per side, so a 100x30 client area becomes 96x26 at
            // (2,2).
            r.Inflate(-2, -2) ;
            using (Brush b = new LinearGradientBrush(new Rectangle(r.X, r.Y, r.Width, r.Height), _startColor, _endColor, _angle))
                g.FillRectangle(b, r) ;
            using (Brush tb = new SolidBrush(this.ForeColor))
                g.DrawString(this.Text, this.Font, tb, r, format);
        }
    }
}
