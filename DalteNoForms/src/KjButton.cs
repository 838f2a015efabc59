/*
 * Draws a WinForms button entirely by hand. The face has an outer gradient, an inset inner panel,
 * a small LED rectangle near the panel's top-left corner, a border and the text at fixed pixel
 * offsets. OnPaint picks one of three routines: disabled, LED on or LED off. The on and off
 * routines also read the hover and pressed flags that the mouse handlers set, which change the
 * inner fill, border width and text color and position. Every designer property stores its field
 * and repaints only when the control has a handle and is visible. All layout values are absolute
 * pixels and do not scale with the control's size.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace DalteNo.Forms
{
    /// <summary>
    /// A Button whose whole face comes from the DrawButton_ routines. The LED is a drawn indicator
    /// whose state is set through LED_Checked and is separate from the button's click.
    /// </summary>
    public class KjButton : Button
    {
        /// <summary>
        /// LED state that selects between DrawButton_ON and DrawButton_OFF. In this class only the
        /// LED_Checked setter changes it, so clicking the button never toggles the LED.
        /// </summary>
        bool _OnOff;

        /// <summary>
        /// Set by OnMouseEnter and cleared by OnMouseLeave; the on and off routines use it only
        /// when isMouseDown is false.
        /// </summary>
        bool isMouseOver;
        /// <summary>
        /// Set by OnMouseDown and cleared only by OnMouseUp, so it stays true if the pointer leaves
        /// while a button is held; the pressed look wins over the hover look.
        /// </summary>
        bool isMouseDown;

        #region Original Property
        #region テキスト-LED-距離2012-12-01
        /// <summary>
        /// Text origin in pixels from the client area's top-left; DrawString uses it as the
        /// top-left of the text, with no alignment or clipping to the inner panel.
        /// </summary>
        int _textPosX= 30;
        int _textPosY = 14;
        /// <summary>
        /// Used only for the length of the line drawn across the text in the disabled state, not to
        /// limit or wrap the text.
        /// </summary>
        int _textWidth = 60;

        /// <summary>
        /// Pen width for the outer border; the pen is centered on the ClientRectangle outline, so
        /// part of the stroke falls outside the client area.
        /// </summary>
        float _borderWidth = 4;
        /// <summary>
        /// Inset of the inner panel on the left and right; the panel loses twice this value in
        /// width (offsetX &lt;&lt; 1), e.g. a 100-pixel-wide control with 8 gives a panel at X 8
        /// that is 84 wide.
        /// </summary>
        int _offsetX = 8;
        /// <summary>
        /// Inset of the inner panel at the top and bottom, e.g. a 40-pixel-high control with 6
        /// gives a panel at Y 6 that is 28 high; a control shorter than twice the inset gets a
        /// negative height.
        /// </summary>
        int _offsetY = 6;
        /// <summary>
        /// The LED rectangle sits 3 pixels right of and below the inner panel's top-left corner, so
        /// with the defaults it covers X 11 to 20 and Y 9 to 13.
        /// </summary>
        int _ledWidth = 10;
        int _ledHeight = 5;

        /// <summary>
        /// DefaultValue only tells the designer which value need not be serialized; the actual
        /// starting value comes from the field initializer, so both must be changed together.
        /// </summary>
        [Category("X-Y Offset"), DefaultValue(typeof(bool), "False"), Description("LED ON OFF")]
        public bool LED_Checked
        {
            get { return this._OnOff; }
            set
            {
                _OnOff = value;
                // Before the handle exists or while hidden, no repaint is queued; the stored value
                // is picked up by the next OnPaint. All setters below follow the same pattern.
                if (IsHandleCreated && Visible) Invalidate();
            }
        }


        [Category("X-Y Offset"), DefaultValue(typeof(float), "4.0F"), Description("枠の幅")]
        public float BorderWidth
        {
            get { return _borderWidth; }
            // No range check: zero or negative widths go straight to the Pen constructor on the
            // next paint.
            set { _borderWidth = value; if (IsHandleCreated && Visible) Invalidate(); }
        }

        [Category("X-Y Offset"), DefaultValue(typeof(int), "6"), Description("内側RectのY-offset")]
        public int InnerRecOffsetY
        {
            get { return _offsetY; }
            set { _offsetY = value; if (IsHandleCreated && Visible) Invalidate(); }
        }

        [Category("X-Y Offset"), DefaultValue(typeof(int), "8"), Description("内側RectのX-offset")]
        public int InnerRecOffsetX
        {
            get { return _offsetX; }
            set { _offsetX = value; if (IsHandleCreated && Visible) Invalidate(); }
        }

        [Category("X-Y Offset"), DefaultValue(typeof(int), "30"), Description("textのX-offset")]
        public int TextPosX
        {
            get { return _textPosX; }
            set { _textPosX = value; if (IsHandleCreated && Visible) Invalidate(); }
        }

        [Category("X-Y Offset"), DefaultValue(typeof(int), "14"), Description("textのY-offset")]
        public int TextPosY
        {
            get { return _textPosY; }
            set { _textPosY = value; if (IsHandleCreated && Visible) Invalidate(); }
        }

        [Category("X-Y Offset"), DefaultValue(typeof(int), "60"), Description("textのWidth")]
        public int TextWidth
        {
            get { return _textWidth; }
            set { _textWidth = value; if (IsHandleCreated && Visible) Invalidate(); }
        }

        [Category("X-Y Offset"), DefaultValue(typeof(int), "10"), Description("LEDのWidth")]
        public int LED_Width
        {
            get { return _ledWidth; }
            set { _ledWidth = value; if (IsHandleCreated && Visible) Invalidate(); }
        }

        [Category("X-Y Offset"), DefaultValue(typeof(int), "5"), Description("LEDのHeight")]
        public int LED_Height
        {
            get { return _ledHeight; }
            set { _ledHeight = value; if (IsHandleCreated && Visible) Invalidate(); }
        }

        #endregion

        /// <summary>
        /// Pressed and hover colors are shared by the on and off states and are never used while
        /// the control is disabled.
        /// </summary>
        Color pushedBgColor = Color.Black;
        Color pushedFtColor = Color.Yellow;
        Color normalFtColor = Color.White;
        Color hoverFtColor = Color.White;
        Color hoverBg1Color = Color.Black;
        Color hoverBg2Color = Color.LightGray;

        #region LED ON
        /// <summary>
        /// LED-on colors: the LED fill plus the two gradient stops used for the outer background
        /// and, reversed, for the idle inner panel.
        /// </summary>
        Color ledOnColor = Color.LightGreen;
        Color ledOnBg1Color = Color.Black;
        Color ledOnBg2Color = Color.DimGray;
        #endregion

        #region LED OFF
        /// <summary>
        /// LED-off colors. The two background stops here also paint the outer background of the
        /// disabled state.
        /// </summary>
        Color ledOffColor = Color.DarkGreen;
        Color ledOffBg1Color = Color.White;
        Color ledOffBg2Color = Color.Black;
        #endregion

        /// <summary>
        /// Border color used by all three drawing routines.
        /// </summary>
        Color borderColor = SystemColors.HotTrack;

        #region Disable
        Color disableFtColor = Color.Silver;
        Color disableBg1Color = Color.Black;
        Color disableBg2Color = Color.DimGray;
        /// <summary>
        /// Initial value matches the "64, 0, 44" DefaultValue string on DisableLedColor, so the
        /// designer treats it as unchanged.
        /// </summary>
        Color disableLedColor = Color.FromArgb(64, 0, 44);
        #endregion


        #region Disable-setter-getter

        [Category("Disable"), DefaultValue(typeof(Color), "Silver"), Description("Disable Font色")]
        public Color DisableFtColor
        {
            get { return disableFtColor; }
            set { disableFtColor = value; if (IsHandleCreated && Visible) Invalidate(); }
        }

        [Category("Disable"), DefaultValue(typeof(Color), "64, 0, 44"), Description("Disable LED色")]
        public Color DisableLedColor
        {
            get { return disableLedColor; }
            set { disableLedColor = value; if (IsHandleCreated && Visible) Invalidate(); }
        }

        [Category("Disable"), DefaultValue(typeof(Color), "Black"), Description("Disable Top BG1色")]
        public Color DisableBg1Color
        {
            get { return disableBg1Color; }
            set { disableBg1Color = value; if (IsHandleCreated && Visible) Invalidate(); }
        }

        [Category("Disable"), DefaultValue(typeof(Color), "DimGray"), Description("Disable Top BG2色")]
        public Color DisableBg2Color
        {
            get { return disableBg2Color; }
            set { disableBg2Color = value; if (IsHandleCreated && Visible) Invalidate(); }
        }

        #endregion

        #region Pushed-setter-getter

        [Category("Pushed"), DefaultValue(typeof(Color), "Black"), Description("マウスが押されたときのBg色")]
        public Color PushedBgColor
        {
            get { return pushedBgColor; }
            set { pushedBgColor = value; if (IsHandleCreated && Visible) Invalidate(); }
        }

        [Category("Pushed"), DefaultValue(typeof(Color), "Yellow"), Description("マウスが押されたときのFont色")]
        public Color PushedFtColor
        {
            get { return pushedFtColor; }
            set { pushedFtColor = value; if (IsHandleCreated && Visible) Invalidate(); }
        }

        #endregion


        #region Hover-setter-getter

        [Category("Hover"), DefaultValue(typeof(Color), "Black"), Description("マウスOverのBg色1")]
        public Color HoverBg1Color
        {
            get { return hoverBg1Color; }
            set { hoverBg1Color = value; if (IsHandleCreated && Visible) Invalidate(); }
        }

        [Category("Hover"), DefaultValue(typeof(Color), "LightGray"), Description("マウスOverのBg色2")]
        public Color HoverBg2Color
        {
            get { return hoverBg2Color; }
            set { hoverBg2Color = value; if (IsHandleCreated && Visible) Invalidate(); }
        }


        [Category("Hover"), DefaultValue(typeof(Color), "White"), Description("マウスOverのFont色")]
        public Color HoverFtColor
        {
            get { return hoverFtColor; }
            set { hoverFtColor = value; if (IsHandleCreated && Visible) Invalidate(); }
        }

        #endregion



        #region Enable-setter-getter

        [Category("Enable"), DefaultValue(typeof(Color), "White"), Description("NormalのFont色")]
        public Color NormalFtColor
        {
            get { return normalFtColor; }
            set { normalFtColor = value; if (IsHandleCreated && Visible) Invalidate(); }
        }

        #endregion


        #region LED ON-setter-getter

        [Category("LED ON"), DefaultValue(typeof(Color), "Black"), Description("LED ONの BG1色")]
        public Color LedOnBg1Color
        {
            get { return ledOnBg1Color; }
            set { ledOnBg1Color = value; if (IsHandleCreated && Visible) Invalidate(); }
        }

        [Category("LED ON"), DefaultValue(typeof(Color), "DimGray"), Description("LED ONの BG2色")]
        public Color LedOnBg2Color
        {
            get { return ledOnBg2Color; }
            set { ledOnBg2Color = value; if (IsHandleCreated && Visible) Invalidate(); }
        }


        [Category("LED ON"), DefaultValue(typeof(Color), "LightGreen"), Description("LED ONの LED色")]
        public Color LedOnColor
        {
            get { return ledOnColor; }
            set { ledOnColor = value; if (IsHandleCreated && Visible) Invalidate(); }
        }

        #endregion


        #region LED OFF-setter-getter
        [Category("LED OFF"), DefaultValue(typeof(Color), "White"), Description("LED OFFの BG1色")]
        public Color LedOffBg1Color
        {
            get { return ledOffBg1Color; }
            set { ledOffBg1Color = value; if (IsHandleCreated && Visible) Invalidate(); }
        }

        [Category("LED OFF"), DefaultValue(typeof(Color), "Black"), Description("LED OFFの BG2色")]
        public Color LedOffBg2Color
        {
            get { return ledOffBg2Color; }
            set { ledOffBg2Color = value; if (IsHandleCreated && Visible) Invalidate(); }
        }


        [Category("LED OFF"), DefaultValue(typeof(Color), "DarkGreen"), Description("LED OFFの LED色")]
        public Color LedOffColor
        {
            get { return ledOffColor; }
            set { ledOffColor = value; if (IsHandleCreated && Visible) Invalidate(); }
        }
        #endregion

        [Category("LED Border"), DefaultValue(typeof(Color), "HotTrack"), Description("境界の色")]
        public Color BorderColor
        {
            get { return borderColor; }
            set { borderColor = value; if (IsHandleCreated && Visible) Invalidate(); }
        }
        #endregion

        #region Event-[OnPaint]


        /// <summary>
        /// Does not call base.OnPaint, so the standard button face is never drawn, and the Paint
        /// event, which the base method raises, is not raised for this control. The Enabled check
        /// comes first so the hover and pressed flags have no effect while disabled.
        /// </summary>
        protected override void OnPaint(PaintEventArgs pe)
        {
            if (!this.Enabled)
            {
                DrawButton_Disable(pe.Graphics);
                return;
            }


            if (this._OnOff)
                DrawButton_ON(pe.Graphics);
            else
                DrawButton_OFF(pe.Graphics);
        }

        /// <summary>
        /// Repaints so the switch between the disabled routine and the on/off routines shows as
        /// soon as Enabled changes.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e)
        {
            this.Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            // Base handler first, then the hover flag and a repaint, so the next OnPaint draws the
            // hover look.
            base.OnMouseEnter(e);
            isMouseOver = true;
            this.Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            isMouseOver = false;
            this.Invalidate();
        }


        /// <summary>
        /// Clears the pressed flag for any mouse button, since e.Button is not checked, and
        /// repaints to restore the unpressed look.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            isMouseDown = false;
            this.Invalidate();
        }

        /// <summary>
        /// Any mouse button sets the pressed flag; the on and off routines then thicken the border
        /// and shift the text.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs mevent)
        {
            base.OnMouseDown(mevent);
            isMouseDown = true;
            this.Invalidate();
        }
        #endregion

        #region DrawButton_X

        /// <summary>
        /// Disabled drawing ignores the mouse flags and keeps the border at _borderWidth. Its outer
        /// gradient uses the LED-off background colors at 45 degrees, and the inner panel uses the
        /// disable colors at 90 degrees, which blends them vertically.
        /// </summary>
        protected void DrawButton_Disable(Graphics gr)
        {
            //背景
            System.Drawing.Drawing2D.LinearGradientBrush lnb = new System.Drawing.Drawing2D.LinearGradientBrush(
                ClientRectangle, this.ledOffBg1Color, this.ledOffBg2Color,
                45);
            // The brush is disposed right after use and the variable reused for the inner panel,
            // so each gradient brush is freed before the next is created.
            gr.FillRectangle(lnb, ClientRectangle);
            lnb.Dispose();
            //ボタン
            Rectangle innerRec = new Rectangle(
               ClientRectangle.X + _offsetX,
               ClientRectangle.Y + _offsetY,
               ClientRectangle.Width - (_offsetX << 1),
               ClientRectangle.Height - (_offsetY << 1));
            // The inner panel is drawn over the outer fill, so only the inset margin of the outer
            // gradient stays visible.
            lnb = new System.Drawing.Drawing2D.LinearGradientBrush(
                innerRec, this.disableBg1Color, this.disableBg2Color,
                90);
            gr.FillRectangle(lnb, innerRec);
            lnb.Dispose();

            //LED
            SolidBrush br = new SolidBrush(disableLedColor);
            // Same LED position as in the on and off routines, drawn after the inner panel so it
            // sits on top of it.
            Rectangle ledRec = new Rectangle(//LEDの位置
                ClientRectangle.X + _offsetX + 3,
                ClientRectangle.Y + _offsetY + 3,
                _ledWidth,
                _ledHeight);
            gr.FillRectangle(br, ledRec);
            br.Dispose(); br = null;


            float outerBorderWidth = _borderWidth;
            Pen pen = new Pen(this.borderColor, outerBorderWidth);
            // Set only after the fills, so it affects the border, the text and the line; the
            // setting stays on this Graphics for the rest of the paint.
            gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality; //強制antialias
            gr.DrawRectangle(pen, ClientRectangle);
            pen.Dispose(); pen = null;

            //FontにSystem.Drawing.Fontオブジェクトが設定されているか調べる
            if (this.Font == null)
                //設定されていない場合
                //フォントを作成して、Buttonのデフォルトのフォントに設定しておく
                this.Font = new Font(new FontFamily("Arial"), 9, FontStyle.Bold, GraphicsUnit.Point, ((System.Byte)(128)));

            //文字列を描く
            //描くのに使用するブラシ

            Brush br2;
            //文字の位置
            br2 = new SolidBrush(this.disableFtColor);
            // Text is drawn from the unpressed offset with the disabled font color.
            gr.DrawString(this.Text, this.Font, br2, this._textPosX, this._textPosY);

            br2.Dispose();
            br2 = null;

            //更にLED影
            outerBorderWidth = 2;
            // A 2-pixel line in the inner panel's first color, drawn after the text so it crosses
            // over it.
            pen = new Pen(this.disableBg1Color, outerBorderWidth);
            // Vertical position is half the control height, e.g. Height 40 gives Y 20; the line
            // runs from TextPosX to TextPosX + TextWidth, so with the defaults X 30 to 90.
            Point pt1 = new Point(this._textPosX, ClientRectangle.Y + (Height >> 1));
            Point pt2 = new Point(this._textPosX + this._textWidth, ClientRectangle.Y + (Height >> 1));
            gr.DrawLine(pen, pt1, pt2);
            pen.Dispose(); pen = null;
        }



        /// <summary>
        /// Draws the LED-on state: outer gradient, inner panel by mouse state, LED, border, then
        /// text. DrawButton_OFF repeats the same layout with LED-off colors, so a layout change in
        /// one routine has to be repeated in the other and in the disabled routine.
        /// </summary>
        protected void DrawButton_ON(Graphics gr)
        {
            System.Drawing.Drawing2D.LinearGradientBrush lnb = new System.Drawing.Drawing2D.LinearGradientBrush(
                ClientRectangle, this.ledOnBg1Color, this.ledOnBg2Color,
                45);
            gr.FillRectangle(lnb, ClientRectangle);
            lnb.Dispose();
            //ボタン
            Rectangle innerRec = new Rectangle(
               ClientRectangle.X + _offsetX,
               ClientRectangle.Y + _offsetY,
               ClientRectangle.Width - (_offsetX << 1),
               ClientRectangle.Height - (_offsetY << 1));
            // Pressed is checked before hover, so a held button shows the flat pressed color even
            // while the pointer is over it.
            if (isMouseDown)
            {
                SolidBrush slb = new SolidBrush(this.pushedBgColor);
                gr.FillRectangle(slb, innerRec);
                slb.Dispose();
            }
            else if (isMouseOver)//Flat
            {
                lnb = new System.Drawing.Drawing2D.LinearGradientBrush(
                  innerRec, this.hoverBg1Color, this.hoverBg2Color,
                  45);
                gr.FillRectangle(lnb, innerRec);
                lnb.Dispose();
            }
            else//Normal
            {
                // Idle panel uses the LED-on stops in reverse order (Bg2 to Bg1), so its shading
                // runs opposite to the outer background's.
                lnb = new System.Drawing.Drawing2D.LinearGradientBrush(
                innerRec, this.LedOnBg2Color, this.ledOnBg1Color,
                45);
                gr.FillRectangle(lnb, innerRec);
                lnb.Dispose();
            }
            //LED
            SolidBrush br = new SolidBrush(LedOnColor);
            Rectangle ledRec = new Rectangle(//LEDの位置
                ClientRectangle.X + _offsetX + 3,
                ClientRectangle.Y + _offsetY + 3,
                _ledWidth,
                _ledHeight);
            gr.FillRectangle(br, ledRec);
            br.Dispose(); br = null;

            // Pressing widens the border by 2 pixels, e.g. 4 becomes 6.
            float outerBorderWidth = _borderWidth;
            if (isMouseDown)
                outerBorderWidth += 2;

            Pen pen = new Pen(this.borderColor, outerBorderWidth);
            gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            gr.DrawRectangle(pen, ClientRectangle);
            pen.Dispose(); pen = null;

            //FontにSystem.Drawing.Fontオブジェクトが設定されているか調べる
            if (this.Font == null)
                //設定されていない場合
                //フォントを作成して、Buttonのデフォルトのフォントに設定しておく
                this.Font = new Font(new FontFamily("Arial"), 9, FontStyle.Bold, GraphicsUnit.Point, ((System.Byte)(128)));

            //文字列を描く
            //描くのに使用するブラシ

            Brush br2 = null;
            //文字の位置
            if (isMouseDown)//押されている時
            {
                br2 = new SolidBrush(this.pushedFtColor);
                // Pressed text moves 2 pixels right and down, e.g. (30, 14) becomes (32, 16),
                // giving a sunken look together with the thicker border.
                gr.DrawString(this.Text, this.Font, br2, this._textPosX + 2, this._textPosY + 2);
            }
            else if (isMouseOver)//overの時 
            {
                br2 = new SolidBrush(this.hoverFtColor);
                gr.DrawString(this.Text, this.Font, br2, this._textPosX, this._textPosY);
            }
            else
            {
                br2 = new SolidBrush(this.normalFtColor);
                gr.DrawString(this.Text, this.Font, br2, this._textPosX, this._textPosY);
            }

            // br2 is assigned in every branch above, so it is not null here.
            br2.Dispose();
            br2 = null;
        }



        /// <summary>
        /// Same steps as DrawButton_ON, but with the LED-off background stops and LedOffColor for
        /// the LED; pressed and hover look the same in both states apart from the outer background
        /// and the LED.
        /// </summary>
        protected void DrawButton_OFF(Graphics gr)
        {
            System.Drawing.Drawing2D.LinearGradientBrush lnb = new System.Drawing.Drawing2D.LinearGradientBrush(
                ClientRectangle, this.ledOffBg1Color, this.ledOffBg2Color,
                45);
            gr.FillRectangle(lnb, ClientRectangle);
            lnb.Dispose();
            //ボタン
            Rectangle innerRec = new Rectangle(
               ClientRectangle.X + _offsetX,
               ClientRectangle.Y + _offsetY,
               ClientRectangle.Width - (_offsetX << 1),
               ClientRectangle.Height - (_offsetY << 1));
            // Pressed first, then hover, then idle, in the same order as the on state.
            if (isMouseDown)
            {
                SolidBrush slb = new SolidBrush(this.pushedBgColor);
                gr.FillRectangle(slb, innerRec);
                slb.Dispose();
            }
            else if (isMouseOver)//Flat
            {
                lnb = new System.Drawing.Drawing2D.LinearGradientBrush(
                  innerRec, this.hoverBg1Color, this.hoverBg2Color,
                  45);
                gr.FillRectangle(lnb, innerRec);
                lnb.Dispose();
            }
            else//Normal
            {
                // Idle panel reverses the LED-off stops (Bg2 to Bg1), so it runs opposite to the
                // outer gradient drawn above.
                lnb = new System.Drawing.Drawing2D.LinearGradientBrush(
                innerRec, this.LedOffBg2Color, this.ledOffBg1Color,
                45);
                gr.FillRectangle(lnb, innerRec);
                lnb.Dispose();
            }



            //LED
            SolidBrush br = new SolidBrush(LedOffColor);
            Rectangle ledRec = new Rectangle(//LEDの位置
                ClientRectangle.X + _offsetX + 3, 
                ClientRectangle.Y + _offsetY + 3,
                _ledWidth,
                _ledHeight);
            gr.FillRectangle(br, ledRec);
            br.Dispose(); br = null;

            float outerBorderWidth = _borderWidth;
            // Same 2-pixel border widening on press as in the on state.
            if (isMouseDown)
                outerBorderWidth += 2;

            Pen pen = new Pen(this.borderColor, outerBorderWidth);
            gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            gr.DrawRectangle(pen, ClientRectangle);
            pen.Dispose(); pen = null;

            //FontにSystem.Drawing.Fontオブジェクトが設定されているか調べる
            if (this.Font == null)
                //設定されていない場合
                //フォントを作成して、Buttonのデフォルトのフォントに設定しておく
                this.Font = new Font(new FontFamily("Arial"), 9, FontStyle.Bold, GraphicsUnit.Point, ((System.Byte)(128)));

            //文字列を描く
            //描くのに使用するブラシ

            Brush br2 = null;
            //文字の位置
            if (isMouseDown)//押されている時
            {
                br2 = new SolidBrush(this.pushedFtColor);
                // Same 2-pixel text shift on press as in the on state.
                gr.DrawString(this.Text, this.Font, br2, this._textPosX + 2, this._textPosY + 2);
            }
            else if (isMouseOver)//overの時 
            {
                br2 = new SolidBrush(this.hoverFtColor);
                gr.DrawString(this.Text, this.Font, br2, this._textPosX, this._textPosY);
            }
            else
            {
                br2 = new SolidBrush(this.normalFtColor);
                gr.DrawString(this.Text, this.Font, br2, this._textPosX, this._textPosY);
            }

            br2.Dispose();
            br2 = null;
        }

        #endregion


    }
}
