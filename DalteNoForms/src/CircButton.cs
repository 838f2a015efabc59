/*
 * Draws an elliptical Windows Forms button whose fill, border and text change with the mouse
 * state. The mouse handlers set two flags, isMouseOver and isMouseDown, and request a repaint.
 * OnPaint then has DrawButton rebuild the shape from those flags and the colour, width and
 * text-position properties. While pressed, the shape and text are shifted by 2 pixels and the
 * border is thickened. Each paint also sets the control's Region to the ellipse, so the visible
 * and clickable area follows the drawn outline.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace DalteNo.Forms
{
    public class CircButton : Button
    {
        /// <summary>
        /// Set on enter and cleared on leave; selects the hover fill over the normal gradient in
        /// DrawButton.
        /// </summary>
        private bool isMouseOver = false;
        /// <summary>
        /// True between mouse down and mouse up; drives the 2-pixel press offset, thicker border,
        /// pressed fill and pressed text colour.
        /// </summary>
        private bool isMouseDown = false;

        /// <summary>
        /// Font for drawing the text while focused, with the bold bit of Font flipped; built on the
        /// first paint that finds it null, then reused.
        /// </summary>
        private Font _FontFocus = null;

        public CircButton()
            : base()
        {
        }

        public float Opacity
        {
            get { return this._opac; }
            set
            {
                this._opac = value;
            }
        }


        /// <summary>
        /// Left edge in pixels where the text is drawn, relative to the control; 2 is added while
        /// pressed.
        /// </summary>
        public int TextPosX
        {
            get { return this._textPosX; }
            set
            {
                this._textPosX = value;
                // Repaints only once a window handle exists and the control is visible; otherwise
                // the new value is picked up by the next paint. The other appearance setters below
                // follow the same rule.
                if (this.IsHandleCreated && this.Visible == true)
                {
                    this.Invalidate();
                }
            }
        }


        public int TextPosY
        {
            get { return this._textPosY; }
            set
            {
                this._textPosY = value;
                if (this.IsHandleCreated && this.Visible == true)
                {
                    this.Invalidate();
                }
            }
        }

        /// <summary>
        /// The designer default here matches the field's initial value, so an unchanged colour is
        /// not written into designer code; the other DefaultValue attributes below pair with their
        /// fields the same way.
        /// </summary>
        [System.ComponentModel.DefaultValue(typeof(System.Drawing.Color), "GreenYellow")]
        [System.ComponentModel.Description("マウスが押されたときの色")]
        public Color MouseDownColor
        {
            get { return this.mouseDownColor; }
            set
            {
                this.mouseDownColor = value;
                if (this.IsHandleCreated && this.Visible == true)
                {
                    this.Invalidate();
                }
            }
        }

        [System.ComponentModel.Description("境界の色")]
        [System.ComponentModel.DefaultValue(typeof(System.Drawing.Color), "HotTrack")]
        public Color BorderColor
        {
            get { return borderColor; }
            set
            {
                borderColor = value;
                if (this.IsHandleCreated && this.Visible == true)
                {
                    this.Invalidate();
                }
            }
        }

        [System.ComponentModel.Description("Mouse が上に来たときの色1")]
        [System.ComponentModel.Category("Ellipse Button")]
        [System.ComponentModel.DefaultValue(typeof(System.Drawing.Color), "Gray")]
        public Color MouseOvertColor
        {
            get { return this.mouseOvertColor; }
            set
            {
                this.mouseOvertColor = value;
                if (this.IsHandleCreated && this.Visible == true)
                {
                    this.Invalidate();
                }
            }
        }

        [System.ComponentModel.Description("Mouse が上に来たときの色2")]
        [System.ComponentModel.DefaultValue(typeof(System.Drawing.Color), "LightGray")]
        [System.ComponentModel.Category("Ellipse Button")]
        public Color MouseOver2Color
        {
            get { return this.mouseOver2Color; }
            set
            {
                this.mouseOver2Color = value;
                if (this.IsHandleCreated && this.Visible == true)
                {
                    this.Invalidate();
                }
            }
        }


        /// <summary>
        /// Base pen width of the outline; DrawButton adds 2 to it while the button is pressed.
        /// </summary>
        public float BorderWidth
        {
            get { return this._borderWidth; }
            set
            {
                this._borderWidth = value;
                if (this.IsHandleCreated && this.Visible == true)
                {
                    this.Invalidate();
                }
            }
        }

        public Color FontPushedColor
        {
            get { return this.fontPushedColor; }
            set
            {
                this.fontPushedColor = value;
                if (this.IsHandleCreated && this.Visible == true)
                {
                    this.Invalidate();
                }
            }
        }

        public Color FontNormalColor
        {
            get { return this.fontNormalColor; }
            set
            {
                this.fontNormalColor = value;
                if (this.IsHandleCreated && this.Visible == true)
                {
                    this.Invalidate();
                }
            }
        }


        public Color BackColor2
        {
            get { return this.backColor2; }
            set
            {
                this.backColor2 = value;
                if (this.IsHandleCreated && this.Visible == true)
                {
                    this.Invalidate();
                }
            }
        }


        protected override void OnPaint(PaintEventArgs pe)
        {
            Opacity = _opac;
            this.DrawButton(pe.Graphics);
        }


        protected override void OnMouseEnter(EventArgs e)
        {
            // The base handler runs first so the normal events still fire before the flag changes
            // and the repaint is queued.
            base.OnMouseEnter(e);
            this.isMouseOver = true;
            this.Invalidate();
        }


        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            this.isMouseOver = false;
            this.Invalidate();
        }


        /// <summary>
        /// Clearing the flag and invalidating restores the unshifted shape and normal colours.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            this.isMouseDown = false;
            this.Invalidate();
        }


        protected override void OnMouseDown(MouseEventArgs mevent)
        {
            base.OnMouseDown(mevent);
            this.isMouseDown = true;
            this.Invalidate();
        }


        /// <summary>
        /// Paints background, outline and text in that order, so the border is drawn over the fill
        /// and the text over both.
        /// </summary>
        protected void DrawButton(Graphics gr)
        {
            System.Drawing.Drawing2D.GraphicsPath p = null;


            // Pressed: an offset of 2 gives, for a 100x40 button, an ellipse at (2,2) sized 98x38,
            // so only the top-left edge moves inward.
            if (this.isMouseDown)
            {
                p = this.GetPath_Ellipse(2F, 2F);
            }
            else
            {
                p = this.GetPath_Ellipse(0, 0);
            }


            // Not hovered uses the BackColor-to-BackColor2 gradient at 45 degrees over the client
            // area. When hovered, a pressed button gets a solid MouseDownColor and an unpressed
            // one gets the hover gradient.
            if (this.isMouseOver == false)
            {
                System.Drawing.Drawing2D.LinearGradientBrush brush = new System.Drawing.Drawing2D.LinearGradientBrush(this.ClientRectangle, this.BackColor, this.backColor2, 45F);
                gr.FillPath(brush, p);
                brush.Dispose();
            }
            else
            {
                if (this.isMouseDown == true)
                {
                    System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(this.mouseDownColor);
                    gr.FillPath(brush, p);
                    brush.Dispose();
                }
                else
                {
                    System.Drawing.Drawing2D.LinearGradientBrush brush = new System.Drawing.Drawing2D.LinearGradientBrush(this.ClientRectangle, this.mouseOvertColor, this.mouseOver2Color, 45F);
                    gr.FillPath(brush, p);
                    brush.Dispose();
                }
            }

            // With the default width of 4 the pen is 6 while pressed and 4 otherwise.
            float penWidth = this._borderWidth;
            if (this.isMouseDown == true)
            {
                penWidth += 2F;
            }

            System.Drawing.Pen pen = new Pen(this.BorderColor, penWidth);

            // High-quality smoothing is set just before the outline so its curved edge is
            // antialiased.
            gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            gr.DrawPath(pen, p);
            pen.Dispose();

            // Falls back to a 9-point bold Arial when no font is set.
            if (this.Font == null)
            {
                this.Font = new Font(new FontFamily("Arial"), 9, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
            }

            if (this._FontFocus == null)
            {
                try
                {
                    // XOR toggles bold: a bold font yields a non-bold focus font and a regular one
                    // yields bold, so focus is always shown by a change in weight.
                    System.Drawing.FontStyle p2 = this.Font.Style ^ System.Drawing.FontStyle.Bold;
                    // A family that cannot render the requested style can make the Font
                    // constructor throw; the empty catch leaves _FontFocus null so the check below
                    // falls back to the normal font.
                    this._FontFocus = new System.Drawing.Font(this.Font, p2);
                }
                catch
                {
                }

                if (this._FontFocus == null)
                {
                    this._FontFocus = this.Font;
                }
            }

            System.Drawing.SolidBrush br = null;
            // The text moves by the same 2 pixels as the pressed ellipse so it appears to sink
            // with the button; the focused font is used only when the control has focus.
            if (this.isMouseDown)
            {
                br = new System.Drawing.SolidBrush(this.fontPushedColor);

                if (this.Focused == true)
                {
                    gr.DrawString(this.Text, this._FontFocus, br, this._textPosX + 2, this._textPosY + 2);
                }
                else
                {
                    gr.DrawString(this.Text, this.Font, br, this._textPosX + 2, this._textPosY + 2);
                }
            }
            else
            {
                br = new System.Drawing.SolidBrush(this.fontNormalColor);

                if (this.Focused == true)
                {
                    gr.DrawString(this.Text, this._FontFocus, br, this._textPosX, this._textPosY);
                }
                else
                {
                    gr.DrawString(this.Text, this.Font, br, this._textPosX, this._textPosY);
                }
            }

            // The window region is replaced with the current ellipse on every paint, which clips
            // drawing and mouse hits to that shape.
            this.Region = new System.Drawing.Region(p);
            br.Dispose();
            br = null;

            // The path is disposed only after the Region has been built from it.
            p.Dispose();
            p = null;
        }


        /// <summary>
        /// Builds a five-pointed star inscribed in a circle of radius r, half the shorter side. The
        /// points are at multiples of 1.2566370614359172 radians (2π/5, a fifth of a turn),
        /// measured clockwise from straight up.
        /// </summary>
        protected System.Drawing.Drawing2D.GraphicsPath GetPath_Hoshigata()
        {
            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
            // Example: a 100x60 control gives r = 30, so the first point is (0, -30).
            int r = System.Math.Min(this.Width, this.Height) / 2;
            Point[] points = new Point[]
				{
					new Point((int)(r * System.Math.Sin(0)) , (int)(r * -System.Math.Cos(0))),
					new Point((int)(r * System.Math.Sin(1.2566370614359172 * 1)) , (int)(r * -System.Math.Cos(1.2566370614359172 * 1))),
					new Point((int)(r * System.Math.Sin(1.2566370614359172 * 2)) , (int)(r * -System.Math.Cos(1.2566370614359172 * 2))),
					new Point((int)(r * System.Math.Sin(1.2566370614359172 * 3)) , (int)(r * -System.Math.Cos(1.2566370614359172 * 3))),
					new Point((int)(r * System.Math.Sin(1.2566370614359172 * 4)) , (int)(r * -System.Math.Cos(1.2566370614359172 * 4)))
				};

            // Joining every second point (0, 2, 4, 1, 3) draws the star; winding fill mode also
            // fills the central pentagon that these lines cross over.
            path.FillMode = System.Drawing.Drawing2D.FillMode.Winding;
            path.AddLine(points[0], points[2]);
            path.AddLine(points[2], points[4]);
            path.AddLine(points[4], points[1]);
            path.AddLine(points[1], points[3]);
            path.AddLine(points[3], points[0]);

            // The translation by (r, r) moves the centre from the origin into the control, so the
            // first point (0, -30) becomes (30, 0).
            path.Transform(new System.Drawing.Drawing2D.Matrix(1, 0, 0, 1, r, r));
            return path;
        }


        /// <summary>
        /// Width and height are reduced by the offset, so the right and bottom edges stay at the
        /// control's edges while the top-left corner moves to (x, y).
        /// </summary>
        protected System.Drawing.Drawing2D.GraphicsPath GetPath_Ellipse(float x, float y)
        {
            float w = this.Width - x;
            float h = this.Height - y;

            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
            path.FillMode = System.Drawing.Drawing2D.FillMode.Winding;
            path.AddEllipse(x, y, w, h);
            return path;
        }


        /// <summary>
        /// Holds the Opacity value; OnPaint reads it, but drawing does not use it.
        /// </summary>
        private float _opac = 1.0F;
        private float _borderWidth = 4.0F;
        private Color borderColor = SystemColors.HotTrack;
        private Color mouseOvertColor = Color.Gray;
        private Color mouseOver2Color = Color.LightGray;
        private Color mouseDownColor = Color.GreenYellow;
        private Color backColor2 = Color.YellowGreen;
        private Color fontPushedColor = Color.Yellow;
        private Color fontNormalColor = Color.Black;
        /// <summary>
        /// Default text origin of (8, 8) pixels from the top-left corner of the control.
        /// </summary>
        private int _textPosX = 8;
        private int _textPosY = 8;
    }
}
