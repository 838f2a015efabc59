/*
 * Draws a Button subclass entirely by itself. OnPaint picks a drawing routine from Enabled and two
 * private flags, isMouseDown and isMouseOver. The mouse overrides set or clear those flags and
 * then call Invalidate. Every routine paints in the same order: an outer diagonal gradient over
 * the whole client area, an inner rectangle inset by the X/Y offsets, a marker shape from
 * drawTriangle, the border, then the Text at a fixed point, so later layers cover earlier ones.
 * The public properties only store a value and request a repaint, and the routines read the fields
 * afresh on each paint.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DalteNo.Forms
{
    /// <summary>
    /// そうだ三角だけじゃんボタンのイメージで作りたかったけど
    /// 形的にマズいので流用最小限にした。
    /// </summary>
    public class KjTriangleButton : System.Windows.Forms.Button
    {
        /// <summary>
        /// 内部状態(Mouse Over)
        /// </summary>
        private bool isMouseOver = false;
        /// <summary>
        /// 内部状態(OnMouseDown)
        /// </summary>
        private bool isMouseDown = false;

        /// <summary>
        /// Text位置の初期値 X
        /// </summary>
        private int _textPosX = 10;
        /// <summary>
        /// Text位置の初期値 Y
        /// </summary>
        private int _textPosY = 10;
        /// <summary>
        /// Text領域の幅
        /// </summary>
        private int _textWidth = 60;
        /// <summary>
        /// BorderRect幅
        /// </summary>
        private float _borderWidth = 1.0f;
        /// <summary>
        /// inner Rect位置オフセットX
        /// </summary>
        private int _offsetX = 2;
        /// <summary>
        /// inner Rect位置オフセットY
        /// </summary>
        private int _offsetY = 2;

        /// <summary>
        /// 三角形 幅
        /// </summary>
        private int _triWidth = 10;
        /// <summary>
        /// 三角形 高さ
        /// </summary>
        private int _triHeight = 10;
        /// <summary>
        /// 三角形 基準位置(相対位置)オフセットX
        /// </summary>
        private int _triBaseX = 4;
        /// <summary>
        /// 三角形 基準位置(相対位置)オフセットY
        /// </summary>
        private int _triBaseY = 4;
        /// <summary>
        /// 押下されたときの変化量
        /// </summary>
        private int _moving = 1;

        /// <summary>
        /// 方向を変えたいので
        ///  0 dw
        ///  1 up
        ///  2 r
        ///  3 l
        ///  4 rect
        ///  5 leftdw
        ///  6 rightdw
        ///  7 leftup
        ///  8 rightup
        /// </summary>
        private int _direction = 0;
        /// <summary>
        /// マウスが押された時のFont色
        /// </summary>
        private Color pushedFtColor = Color.Yellow;
        /// <summary>
        /// マウスが押された時のBg色
        /// </summary>
        private Color pushedBgColor = Color.Black;
        /// <summary>
        /// 普通の Font色
        /// </summary>
        private Color normalFtColor = Color.Black;
        /// <summary>
        /// 普通の Bg1色
        /// </summary>
        private Color normalBg1Color = Color.White;
        /// <summary>
        /// 普通の Bg2色
        /// </summary>
        private Color normalBg2Color = Color.MidnightBlue;
        /// <summary>
        /// 普通の Bg3色
        /// </summary>
        private Color normalBg3Color = Color.Black;

        /// <summary>
        /// マウス掛かってる時の Font色
        /// </summary>
        private Color hoverFtColor = Color.White;
        /// <summary>
        /// マウス掛かってる時の Bg1色
        /// </summary>
        private Color hoverBg1Color = Color.LightGray;
        /// <summary>
        /// マウス掛かってる時の Bg2色
        /// </summary>
        private Color hoverBg2Color = Color.Black;
        /// <summary>
        /// マウス掛かってる時の Bg3色
        /// </summary>
        private Color hoverBg3Color = Color.Black;

        /// <summary>
        /// Normal▼色(発光状態)
        /// </summary>
        private Color triOnColor = Color.LightGreen;
        /// <summary>
        /// Normal▼色(消灯状態)
        /// </summary>
        private Color triOffColor = Color.DarkGreen;
        /// <summary>
        /// Disable▼色(消灯状態)
        /// </summary>
        private Color triDisColor = Color.FromArgb(64, 0, 44);

        /// <summary>
        /// 境界線の色
        /// </summary>
        private Color borderColor = System.Drawing.SystemColors.HotTrack;

        /// <summary>
        /// Disable Font色
        /// </summary>
        private Color disableFtColor = Color.Silver;
        /// <summary>
        /// Disable Bg1色
        /// </summary>
        private Color disableBg1Color = Color.DimGray;
        /// <summary>
        /// Disable Bg2色
        /// </summary>
        private Color disableBg2Color = Color.Black;
        /// <summary>
        /// Disable Bg3色(右下影色)
        /// </summary>
        private Color disableBg3Color = Color.Black;

        /*------------------------------------------------------
         * プロパティ
         * 
         *----------------------------------------------------*/
        #region プロパティ

        /// <summary>
        /// プロパティ setter getter
        /// 境界線の幅 デフォルト1.0
        /// </summary>
        [DefaultValue(typeof(float), "1.0F")]
        [Category("X-Y Offset"),
        Description("枠の幅")]
        public float BorderWidth
        {
            get
            {
                return this._borderWidth;
            }
            set
            {
                this._borderWidth = value;
                // Invalidate is requested only when a window handle exists and the control is
                // visible; otherwise nothing is queued, and the next OnPaint reads the field
                // directly. The value is the border pen width, and the pushed state adds 2.0 to
                // it, so the default 1.0 draws a 3.0-wide border while the mouse is down.
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// 内側RectのY-offset
        /// </summary>
        [DefaultValue(typeof(int), "2")]
        [Category("X-Y Offset"),
        Description("内側RectのY-offset")]
        public int InnerRecOffsetY
        {
            get
            {
                return this._offsetY;
            }
            set
            {
                // Applied at both top and bottom: the inner rectangle starts offsetY below the top
                // and loses twice offsetY from its height, so a 30-pixel-high client area with the
                // default 2 gives an inner band from y = 2 to y = 28 (height 26).
                this._offsetY = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// 内側RectのX-offset
        /// </summary>
        [DefaultValue(typeof(int), "2")]
        [Category("X-Y Offset"),
        Description("内側RectのX-offset")]
        public int InnerRecOffsetX
        {
            get
            {
                return this._offsetX;
            }
            set
            {
                // Symmetric like the Y offset: with a client width of 100 and the default 2, the
                // inner rectangle starts at x = 2 with width 96. When twice the offset equals the
                // client width, the inner width is zero, and the LinearGradientBrush constructor
                // used for the inner fill throws on a zero-size rectangle.
                this._offsetX = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// Text位置のX-offset
        /// </summary>
        [DefaultValue(typeof(int), "10")]// ちょいキビシめの位置設定
        [Category("Text Offset"),
        Description("textのX-offset")]
        public int TextPosX
        {
            get
            {
                return this._textPosX;
            }
            set
            {
                // The text is drawn with its top-left corner at (TextPosX, TextPosY) in client
                // coordinates, so the button's TextAlign has no effect on it; in the pushed state
                // both coordinates gain a fixed 2.
                this._textPosX = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// Text位置のY-offset
        /// </summary>
        [DefaultValue(typeof(int), "10")]// ちょいキビシめの位置設定
        [Category("Text Offset"),
        Description("textのY-offset")]
        public int TextPosY
        {
            get
            {
                return this._textPosY;
            }
            set
            {
                // Measured from the top of the client area to the top of the text's layout box, so
                // a taller font grows downward from this point and is clipped if it runs past the
                // bottom edge.
                this._textPosY = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// Text領域の幅
        /// </summary>
        [DefaultValue(typeof(int), "60")]
        [Category("Text Offset"),
        Description("textのWidth")]
        public int TextWidth
        {
            get
            {
                return this._textWidth;
            }
            set
            {
                this._textWidth = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// 三角形の幅
        /// </summary>
        [DefaultValue(typeof(int), "10")]
        [Category("Triangle"),
        Description("三角形のWidth")]
        public int Triangle_Width
        {
            get
            {
                return this._triWidth;
            }
            set
            {
                // Horizontal extent of the marker; points on its vertical centre line use width >>
                // 1, which rounds down, so a width of 11 puts the apex 5 pixels from the left
                // rather than 5.5.
                this._triWidth = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// 三角形の高さ
        /// </summary>
        [DefaultValue(typeof(int), "10")]
        [Category("Triangle"),
        Description("三角形のHeight")]
        public int Triangle_Height
        {
            get
            {
                return this._triHeight;
            }
            set
            {
                // Vertical extent of the marker; the left- and right-pointing shapes put their tip
                // at height >> 1, so an even height centres the tip exactly and an odd one puts it
                // half a pixel above centre.
                this._triHeight = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// 三角形 基点 X
        /// </summary>
        [DefaultValue(typeof(int), "4")]
        [Category("Triangle"),
        Description("三角形基点 X")]
        public int Triangle_baseX
        {
            get
            {
                return this._triBaseX;
            }
            set
            {
                // Left edge of the marker's bounding box in client coordinates, measured from the
                // control's corner rather than from the inner rectangle; the pushed state adds
                // Triangle_MovePushed to it.
                this._triBaseX = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// 三角形 基点 Y
        /// </summary>
        [DefaultValue(typeof(int), "4")]
        [Category("Triangle"),
        Description("三角形基点 Y")]
        public int Triangle_baseY
        {
            get
            {
                return this._triBaseY;
            }
            set
            {
                // Top edge of the marker's bounding box; the text is positioned independently by
                // TextPosY, so the marker and the text can overlap if both are placed near the
                // same corner.
                this._triBaseY = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// 押下した時の移動量
        /// </summary>
        [DefaultValue(typeof(int), "1")]
        [Category("Triangle"),
        Description("押下時の移動量")]
        public int Triangle_MovePushed
        {
            get
            {
                return this._moving;
            }
            set
            {
                // Added to both marker coordinates while the mouse is down, so the default 1 moves
                // the marker's box from (4,4) to (5,5) for a pressed look; a negative value would
                // shift it up and left instead.
                this._moving = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// 方向を変えたいので
        ///  0 dw
        ///  1 up
        ///  2 r
        ///  3 l
        ///  4 rect
        ///  5 leftdw
        ///  6 rightdw
        ///  7 leftup
        ///  8 rightup
        /// </summary>
        [DefaultValue(typeof(int), "0")]
        [Category("Triangle"),
        Description("方向 (Up,Down,Right,Left,Rect(4),Corner(5～8))")]
        public int Triangle_Direction
        {
            get
            {
                return this._direction;
            }
            set
            {
                // The value is stored first and then checked: anything below 0 or above 8 is reset
                // to 0, so setting 12 gives the down-pointing triangle. Because the field starts
                // at 0 and changes only here, drawTriangle's final else branch is reached only for
                // 8.
                this._direction = value;
                if (this._direction < 0 ||
                    this._direction > 8)
                {
                    this._direction = 0;
                }
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// isDisable Font色
        /// </summary>
        [DefaultValue(typeof(System.Drawing.Color), "Silver")]
        [Category("Disable"),
        Description("Disable Font色")]
        public System.Drawing.Color DisableFtColor
        {
            get
            {
                return this.disableFtColor;
            }
            set
            {
                // Brush colour of the Text when Enabled is false; the disabled routine draws the
                // text at the plain TextPosX/TextPosY with no pushed shift.
                this.disableFtColor = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// isDisable BackGround Color(Top)
        /// </summary>
        [DefaultValue(typeof(System.Drawing.Color), "DimGray")]
        [Category("Disable"),
        Description("Disable Top BG1色")]
        public System.Drawing.Color DisableBg1Color
        {
            get
            {
                return this.disableBg1Color;
            }
            set
            {
                // Used in both disabled gradients, as the start colour of the outer fill and the
                // end colour of the inner fill, so changing it alters both layers.
                this.disableBg1Color = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// isDisable BackGround Color(Bottom Left)
        /// </summary>
        [DefaultValue(typeof(System.Drawing.Color), "Black")]
        [Category("Disable"),
        Description("Disable Top BG2色")]
        public System.Drawing.Color DisableBg2Color
        {
            get
            {
                return this.disableBg2Color;
            }
            set
            {
                // Start colour of the disabled inner gradient only, at the inner rectangle's
                // top-left corner.
                this.disableBg2Color = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// isDisable BackGround Color(Bottom Right 影側)
        /// </summary>
        [DefaultValue(typeof(System.Drawing.Color), "Black")]
        [Category("Disable"),
        Description("Disable Top BG3色(右下影色)")]
        public System.Drawing.Color DisableBg3Color
        {
            get
            {
                return this.disableBg3Color;
            }
            set
            {
                // End colour of the disabled outer gradient, toward the bottom-right; only the
                // inset margin of that fill stays visible once the inner rectangle is painted over
                // it.
                this.disableBg3Color = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// isPushed BackGround Color(マウスが停止している)
        /// </summary>
        [DefaultValue(typeof(System.Drawing.Color), "Black")]
        [Category("Pushed"),
        Description("マウスが押されたときのBg色")]
        public System.Drawing.Color PushedBgColor
        {
            get
            {
                return this.pushedBgColor;
            }
            set
            {
                // Flat fill of the inner rectangle while the mouse is down, replacing the hover
                // gradient; the outer margin still uses the hover colours in that state.
                this.pushedBgColor = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// ピッシュドの文字色
        /// </summary>
        [DefaultValue(typeof(System.Drawing.Color), "Yellow")]
        [Category("Pushed"),
        Description("マウスが押されたときのFont色")]
        public System.Drawing.Color PushedFtColor
        {
            get
            {
                return this.pushedFtColor;
            }
            set
            {
                // Text colour while the mouse is down; that text is also drawn 2 pixels right and
                // down.
                this.pushedFtColor = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// ホバーの背景色
        /// </summary>
        [DefaultValue(typeof(System.Drawing.Color), "LightGray")]
        [Category("MouseOver"),
        Description("マウスOverのBg1色")]
        public System.Drawing.Color HoverBg1Color
        {
            get
            {
                return this.hoverBg1Color;
            }
            set
            {
                // Used in both hover gradients, as the outer start colour and the inner end
                // colour; it is also the outer start colour while pushed, because pushing reuses
                // the hover routine.
                this.hoverBg1Color = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// ホバーの背景色
        /// </summary>
        [DefaultValue(typeof(System.Drawing.Color), "Black")]
        [Category("MouseOver"),
        Description("マウスOverのBg2色")]
        public System.Drawing.Color HoverBg2Color
        {
            get
            {
                return this.hoverBg2Color;
            }
            set
            {
                // Start colour of the hover inner gradient; while pushed, the inner rectangle gets
                // the solid pushed colour instead, so this colour does not appear.
                this.hoverBg2Color = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// ホバーの背景色
        /// </summary>
        [DefaultValue(typeof(System.Drawing.Color), "Black")]
        [Category("MouseOver"),
        Description("マウスOverのBg3色(右下影色)")]
        public System.Drawing.Color HoverBg3Color
        {
            get
            {
                return this.hoverBg3Color;
            }
            set
            {
                // End colour of the outer gradient in both the hover and the pushed state.
                this.hoverBg3Color = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// ホバーの文字色
        /// </summary>
        [DefaultValue(typeof(System.Drawing.Color), "White")]
        [Category("MouseOver"),
        Description("マウスOverのFont色")]
        public System.Drawing.Color HoverFtColor
        {
            get
            {
                return this.hoverFtColor;
            }
            set
            {
                // Text colour while hovering without the button held down.
                this.hoverFtColor = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// ノーマルの背景色
        /// </summary>
        [DefaultValue(typeof(System.Drawing.Color), "White")]
        [Category("Normal"),
        Description("NormalのBg1色")]
        public System.Drawing.Color NormalBg1Color
        {
            get
            {
                return this.normalBg1Color;
            }
            set
            {
                // Start colour of the normal outer gradient and end colour of the normal inner
                // gradient.
                this.normalBg1Color = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// ノーマルの背景色
        /// </summary>
        [DefaultValue(typeof(System.Drawing.Color), "MidnightBlue")]
        [Category("Normal"),
        Description("NormalのBg2色")]
        public System.Drawing.Color NormalBg2Color
        {
            get
            {
                return this.normalBg2Color;
            }
            set
            {
                // Start colour of the normal inner gradient, at the inner top-left, so the inner
                // face shades the opposite way from the outer margin.
                this.normalBg2Color = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// ノーマルの背景色
        /// </summary>
        [DefaultValue(typeof(System.Drawing.Color), "Black")]
        [Category("Normal"),
        Description("NormalのBg3色(右下影色)")]
        public System.Drawing.Color NormalBg3Color
        {
            get
            {
                return this.normalBg3Color;
            }
            set
            {
                // End colour of the normal outer gradient; DrawButton_Normal reads it through this
                // property rather than the field.
                this.normalBg3Color = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// ノーマルの文字色
        /// </summary>
        [DefaultValue(typeof(System.Drawing.Color), "Black")]
        [Category("Normal"),
        Description("NormalのFont色")]
        public System.Drawing.Color NormalFtColor
        {
            get
            {
                return this.normalFtColor;
            }
            set
            {
                // Text colour in the normal state.
                this.normalFtColor = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// 三角▼の色
        /// </summary>
        [DefaultValue(typeof(System.Drawing.Color), "LightGreen")]
        [Category("Triangle"),
        Description("発光時の▼色")]
        public System.Drawing.Color TriangleOnColor
        {
            get
            {
                return this.triOnColor;
            }
            set
            {
                // Marker fill for hover and pushed, and for the normal state while the control has
                // focus.
                this.triOnColor = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// 三角▼の色
        /// </summary>
        [DefaultValue(typeof(System.Drawing.Color), "DarkGreen")]
        [Category("Triangle"),
        Description("消灯時の▼色")]
        public System.Drawing.Color TriangleOffColor
        {
            get
            {
                return this.triOffColor;
            }
            set
            {
                // Marker fill used by the normal routine when Focused is false.
                this.triOffColor = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// 三角▼の色
        /// </summary>
        [DefaultValue(typeof(System.Drawing.Color), "64, 0, 44")]
        [Category("Triangle"),
        Description("Disable時の▼色")]
        public System.Drawing.Color TriangleDisableColor
        {
            get
            {
                return this.triDisColor;
            }
            set
            {
                // Marker fill when Enabled is false; the disabled routine never shifts the marker.
                this.triDisColor = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }

        /// <summary>
        /// プロパティ setter getter
        /// 境界線の色
        /// </summary>
        [DefaultValue(typeof(System.Drawing.Color), "HotTrack")]
        [Category("Misc"),
        Description("境界の色")]
        public System.Drawing.Color BorderColor
        {
            get
            {
                return this.borderColor;
            }
            set
            {
                // Border pen colour in every state; only the pen width changes, growing by 2.0
                // while pushed.
                this.borderColor = value;
                if (this.IsHandleCreated && this.Visible) this.Invalidate();
            }
        }
        #endregion

        /*------------------------------------------------------
         *  Override
         * メソッド
         *----------------------------------------------------*/
        #region Override OnPaint
        /// <summary>
        /// OverrideメソッドOnPaint
        /// </summary>
        /// <param name="pe"></param>
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs pe)
        {
            // States are tested in priority order: disabled over pushed, pushed over hover, hover
            // over normal, so a disabled button under a held mouse still paints as disabled.
            // base.OnPaint is not called, so the standard button face is not drawn and Paint event
            // handlers on this button are not raised.
            if (!this.Enabled)
            {
                DrawButton_Disable(pe.Graphics);
                return;
            }
            if (isMouseDown)
            {
                // Pushed comes before hover: isMouseDown stays true until OnMouseUp clears it,
                // whatever the hover flag says.
                DrawButton_Pushed(pe.Graphics);
                return;
            }
            if (isMouseOver)
            {
                DrawButton_Over(pe.Graphics);
                return;
            }
            // Reached only when the control is enabled and neither mouse flag is set.
            DrawButton_Normal(pe.Graphics);
        }
        #endregion Override OnPaint

        #region Override OnEnabledChanged
        /// <summary>
        /// OverrideメソッドOnEnabledChanged
        /// </summary>
        /// <param name="e"></param>
        protected override void OnEnabledChanged(EventArgs e)
        {
            // The repaint is only queued here and happens later on the message loop, so OnPaint
            // reads the already-changed Enabled value whether Invalidate comes before or after the
            // base call.
            this.Invalidate();
            base.OnEnabledChanged(e);
        }
        #endregion Override OnEnabledChanged

        /*------------------------------------------------------
         *  Override
         * MouseEvent
         *----------------------------------------------------*/
        #region Override MouseEnter
        /// <summary>
        /// OverrideメソッドOnMouseEnter
        /// overだけど描画の変更フラグがあるのでMembers化
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseEnter( EventArgs e)
        {
            // The base call runs first, so MouseEnter subscribers see the event before the flag
            // changes; Invalidate then schedules a paint with the hover look.
            base.OnMouseEnter(e);
            isMouseOver = true;
            this.Invalidate();
        }// end of protected override void OnMouseEnter( EventArgs e)
        #endregion Override MouseEnter

        #region Override MouseLeave
        /// <summary>
        /// OverrideメソッドOnMouseLeave
        /// Memberの変更フラグを落として再描画
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clearing the hover flag leaves isMouseDown alone, so a button that the pointer
            // leaves while pressed keeps painting as pushed until mouse-up.
            isMouseOver = false;
            this.Invalidate();
        }// end of protected override void OnMouseLeave(EventArgs e)
        #endregion Override MouseLeave

        #region Override MouseUp
        /// <summary>
        /// OverrideメソッドOnMouseUp
        /// Memberの変更フラグを落として再描画
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Cleared after the base handling, whichever mouse button was released.
            isMouseDown = false;
            this.Invalidate();
        }// end of protected override void OnMouseUp(MouseEventArgs e)
        #endregion Override MouseUp

        #region Override OnMouseDown
        /// <summary>
        /// OverrideメソッドOnMouseDown
        /// Memberの変更フラグを立てて再描画
        /// </summary>
        /// <param name="mevent"></param>
        protected override void OnMouseDown( MouseEventArgs mevent)
        {
            base.OnMouseDown(mevent);
            // Set for any mouse button, including right or middle, so those also give the pushed
            // look until they are released.
            isMouseDown = true;
            this.Invalidate();
        }// end of protected override void OnMouseDown( MouseEventArgs mevent)
        #endregion Override OnMouseDown

        /*------------------------------------------------------
         *  描画関連
         * メソッド
         *----------------------------------------------------*/
        #region protected void DrawButton_Disable(Graphics gr)
        /// <summary>
        /// features 機能説明 :
        /// Disable時の描画を請け負います。
        /// </summary>
        /// <param name="gr"></param>
        protected void DrawButton_Disable(Graphics gr)
        {
            LinearGradientBrush linearGradientBrush;
            // At 45 degrees the gradient runs diagonally from disableBg1Color at the top-left
            // toward disableBg3Color at the bottom-right. Most of this layer is covered by the
            // inner fill, leaving only the offset margin visible; a zero-size client area makes
            // this constructor throw.
            linearGradientBrush = new LinearGradientBrush(this.ClientRectangle, disableBg1Color, disableBg3Color, 45.0f);
            gr.FillRectangle(linearGradientBrush, this.ClientRectangle);
            linearGradientBrush.Dispose();

            // inner rect
            Rectangle innerRec = this.ClientRectangle;
            // Inset on every side: Width minus (offsetX << 1) is Width minus 2·offsetX. With a
            // 100×30 client area and offsets of 2, the inner rectangle is (2, 2, 96, 26);
            // innerRec.X here still holds the ClientRectangle value because the reassignment
            // happens after this expression.
            innerRec = new Rectangle(innerRec.X + _offsetX, this.ClientRectangle.Y + _offsetY,
                this.ClientRectangle.Width - (_offsetX<<1), this.ClientRectangle.Height - (_offsetY<<1));
            // The colours swap roles compared with the outer fill (Bg2 to Bg1), so the inner face
            // shades the opposite way from the margin around it.
            linearGradientBrush = new LinearGradientBrush(innerRec, disableBg2Color, disableBg1Color, 45.0f);
            gr.FillRectangle(linearGradientBrush, innerRec);
            linearGradientBrush.Dispose();

            // Triangle
            drawTriangle(gr, this.triDisColor, 0);

            // border
            float bdw;
            bdw = this._borderWidth;
            // The border is drawn after the marker, so it lies on top where they meet; the
            // disabled state never widens the pen.
            Pen borderPen = new Pen(this.borderColor, bdw);
            // The antialiasing setting stays on the Graphics for the rest of this paint call.
            gr.SmoothingMode = SmoothingMode.HighQuality;
            // DrawRectangle with ClientRectangle puts the right and bottom lines at x = Width and
            // y = Height, just outside the client area, and the pen is centred on that outline.
            // Part of the border is therefore clipped, and the right and bottom sides look thinner
            // than the top and left.
            gr.DrawRectangle(borderPen, this.ClientRectangle);
            borderPen.Dispose();
            borderPen = null;

            // font
            if (this.Font == null) this.Font = new Font(new FontFamily("Arial"), 9.0f, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
            SolidBrush ftBrush = null;
            ftBrush = new SolidBrush(this.disableFtColor);
            // Text is drawn from its top-left point with no measuring, alignment or wrapping, so
            // long text runs past the right edge and is clipped.
            gr.DrawString(this.Text, this.Font, ftBrush, this._textPosX, this._textPosY);
            ftBrush.Dispose();
            ftBrush = null;
        }
        #endregion protected void DrawButton_Disable(Graphics gr)

        /// <summary>
        /// 機能説明:
        /// 方向に応じた三角形(または四角形)の描画。
        /// </summary>
        /// <param name="gr"></param>
        /// <param name="color"></param>
        /// <param name="offset"></param>
        private void drawTriangle(Graphics gr, Color color, int offset)
        {
            // Each call creates and disposes its own fill brush and a black 2-pixel outline pen,
            // so no drawing objects are kept between paints.
            SolidBrush brush = new SolidBrush(color);
            Pen tripen = new Pen(Color.FromArgb(0,0,0), 2.0f);
            int width = _triWidth;
            int height = _triHeight;
            // The offset moves the whole shape diagonally by the same amount in X and Y; pushed
            // painting passes Triangle_MovePushed, and every other caller passes 0.
            int px = _triBaseX + offset;
            int py = _triBaseY + offset;

            // Each branch sets p4; in every triangle branch it repeats p1 to close the outline,
            // and only the square uses it as a real fourth corner.
            Point p1;
            Point p2;
            Point p3;
            Point p4;

            // rect位置
            Point r1 = new Point(px, py);

            // direction
            if (this._direction == 0){
                // ▼
                // p1                   p1
                //      p3          p2       p3
                //  p2
                p1 = new Point(px,         py);
                // With the defaults (base 4,4, size 10×10, offset 0) this gives p1 (4,4), p2
                // (9,14), p3 (14,4): a flat top edge and a tip halfway across, one height down.
                p2 = new Point(px + (width >> 1), py + height);
                p3 = new Point(px + width, py);
                p4 = new Point(px,         py);
            } else if (this._direction == 1) {
                // ▲
                //      p2
                //  p1           p1       p2
                // p3                    p3
                p1 = new Point(px,         py + height);
                p2 = new Point(px + width, py + height);
                // Apex at the top centre; with the defaults the points are (4,14), (14,14) and
                // (9,4), the vertical mirror of direction 0.
                p3 = new Point(px + (width>>1), py);
                p4 = new Point(px,         py + height);
            } else if (this._direction == 2) {
                // 	▶
                // p1
                //    p2
                // p3
                p1 = new Point(px,         py);
                // Tip on the right at half height; the defaults give (4,4), (14,9) and (4,14).
                p2 = new Point(px + width, py + (height>>1));
                p3 = new Point(px,         py + height);
                p4 = new Point(px,         py);
            } else if (this._direction == 3) {
                // ◀
                //         p1
                //    p2
                //         p3
                p1 = new Point(px + width, py);
                // Mirror of direction 2 with the tip at the left edge; p1 and p4 both sit at the
                // top-right corner of the box.
                p2 = new Point(px,         py + (height>>1));
                p3 = new Point(px + width, py + height);
                p4 = new Point(px + width, py);
            } else if (this._direction == 4) {
                // ■
                // p1 p2
                // p4 p3
                p1 = new Point(px, py);
                // Four real corners clockwise from the top-left; the defaults give (4,4), (14,4),
                // (14,14) and (4,14).
                p2 = new Point(px + width, py);
                p3 = new Point(px + width, py + height);
                p4 = new Point(px, py + height);
            } else if (this._direction == 5) {
                // ◣ 左下
                // p1
                // p3 p2
                p1 = new Point(px,         py);
                // Right triangle with its right angle at p3, the bottom-left; the hypotenuse runs
                // from the box's top-left to its bottom-right corner.
                p2 = new Point(px + width, py + height);
                p3 = new Point(px,         py + height);
                p4 = new Point(px,         py);
            } else if (this._direction == 6) {
                // ◢ 右下
                //    p1
                // p3 p2
                p1 = new Point(px + width, py);
                // Right triangle with its right angle at p2, the bottom-right corner of the box.
                p2 = new Point(px + width, py + height);
                p3 = new Point(px, py + height);
                p4 = new Point(px + width, py);
            } else if (this._direction == 7) {
                // ◤ 左上
                // p1 p2
                // p3
                p1 = new Point(px        , py);
                // Right triangle with its right angle at p1, the top-left corner of the box.
                p2 = new Point(px + width, py);
                p3 = new Point(px        , py + height);
                p4 = new Point(px        , py);
            } else {
                // ◥ 右上
                // p1 p2
                //    p3
                p1 = new Point(px,         py);
                // Only direction 8 reaches this branch, since 0–7 are matched above and the
                // property resets other values to 0; the right angle is at p2, the top-right
                // corner.
                p2 = new Point(px + width, py);
                p3 = new Point(px + width, py + height);
                p4 = new Point(px,         py);
            }

            // direction Draw 
            if(this._direction != 4){
                // Three distinct vertices plus a repeat of the first; DrawPolygon closes the
                // figure by itself, so the repeat only adds a zero-length edge.
                Point[] points = new Point[4] { 
                    p1,
                    p2,
                    p3,
                    p4
                };
                gr.SmoothingMode = SmoothingMode.HighQuality;
                // The outline is drawn first and the fill second, so the fill covers the inner
                // half of the 2-pixel black stroke and about one pixel of outline shows around the
                // coloured shape.
                gr.DrawPolygon(tripen, points);               // 図形の枠
                gr.FillPolygon(brush, points, FillMode.Winding);
            }else{
                // The square lists its four corners and then r1, which equals p1, to return to the
                // start.
                Point[] points = new Point[5] { 
                    p1,
                    p2,
                    p3,
                    p4,
                    r1          // 最初の位置
                };
                gr.SmoothingMode = SmoothingMode.HighQuality;
                gr.DrawPolygon(tripen, points);               // 図形の枠
                // For convex shapes like these, Winding and Alternate fill modes cover the same
                // pixels.
                gr.FillPolygon(brush, points, FillMode.Winding);
            }

            // dispose
            brush.Dispose();
            brush = null;
            tripen.Dispose();
            tripen = null;
        }

        /// <summary>
        /// features 機能説明:
        /// 押下時に使われます。Overで同じ処理を行うのでそのまま
        /// </summary>
        /// <param name="gr"></param>
        protected void DrawButton_Pushed(Graphics gr)
        {
            // Pushed painting is the hover routine; the pushed differences (solid inner fill,
            // shifted marker and text, wider border) come from that routine testing isMouseDown
            // itself.
            DrawButton_Over(gr);
        }

        /// <summary>
        /// features 機能説明 :
        /// マウスOver時(押下時も)の描画を請け負います。
        /// </summary>
        /// <param name="gr"></param>
        protected void DrawButton_Over(Graphics gr)
        {
            LinearGradientBrush linearGradientBrush;
            // The outer gradient uses the hover colours even when called for the pushed state;
            // only the inner rectangle switches to pushedBgColor.
            linearGradientBrush = new LinearGradientBrush(this.ClientRectangle, hoverBg1Color, hoverBg3Color, 45.0f);
            gr.FillRectangle(linearGradientBrush, this.ClientRectangle);
            linearGradientBrush.Dispose();

            // inner rect
            Rectangle innerRec = this.ClientRectangle;
            innerRec = new Rectangle(innerRec.X + _offsetX, this.ClientRectangle.Y + _offsetY,
                this.ClientRectangle.Width - (_offsetX << 1), this.ClientRectangle.Height - (_offsetY << 1));
            // The inner fill depends on the flags: pushed gets a flat colour, and hover gets the
            // Bg2-to-Bg1 gradient. With neither flag set it uses the normal colours in Bg1-to-Bg2
            // order, the reverse of DrawButton_Normal's inner gradient.
            if (isMouseDown)
            {
                SolidBrush brush = new SolidBrush(pushedBgColor);
                gr.FillRectangle(brush, innerRec);
                brush.Dispose();
            }
            else if(isMouseOver)
            {
                linearGradientBrush = new LinearGradientBrush(innerRec, hoverBg2Color, hoverBg1Color, 45.0f);
                gr.FillRectangle(linearGradientBrush, innerRec);
                linearGradientBrush.Dispose();
            }
            else 
            {
                linearGradientBrush = new LinearGradientBrush(innerRec, normalBg1Color, normalBg2Color, 45.0f);
                gr.FillRectangle(linearGradientBrush, innerRec);
                linearGradientBrush.Dispose();
            }

            // Triangle
            if (isMouseDown)
            {
                // Pressed: the marker is lit and shifted by Triangle_MovePushed on both axes.
                drawTriangle(gr, this.triOnColor, this._moving);
            }
            else
            {
                // Hover lights the marker whether or not the control has focus, unlike the normal
                // routine.
                drawTriangle(gr, this.triOnColor, 0);
            }

            // border
            float bdw;
            bdw = this._borderWidth;
            // While pressed the border grows by 2.0, so the default 1.0 becomes 3.0; the pen stays
            // centred on the edge, so about half of the extra width falls inside the control.
            if (isMouseDown) bdw += 2.0f;
            Pen borderPen = new Pen(this.borderColor, bdw);
            gr.SmoothingMode = SmoothingMode.HighQuality;
            gr.DrawRectangle(borderPen, this.ClientRectangle);
            borderPen.Dispose();
            borderPen = null;

            // font
            if (this.Font == null) this.Font = new Font(new FontFamily("Arial"), 9.0f, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
            SolidBrush ftBrush = null;
            if (isMouseDown)
            {
                ftBrush = new SolidBrush(pushedFtColor);
                // Pressed text moves a fixed 2 pixels in each direction, not by
                // Triangle_MovePushed, so with the default move of 1 the text shifts twice as far
                // as the marker.
                gr.DrawString(this.Text, this.Font, ftBrush, this._textPosX + 2, this._textPosY + 2);
            }else if (isMouseOver) {
                ftBrush = new SolidBrush(hoverFtColor);
                gr.DrawString(this.Text, this.Font, ftBrush, this._textPosX, this._textPosY);
            } else {
                ftBrush = new SolidBrush(normalFtColor);
                gr.DrawString(this.Text, this.Font, ftBrush, this._textPosX, this._textPosY);
            }
            // Every branch above assigns ftBrush, so there is always an object to dispose here.
            ftBrush.Dispose();
            ftBrush = null;
        }

        /// <summary>
        /// features 機能説明 :
        /// 通常時の描画を請け負います。
        /// </summary>
        /// <param name="gr"></param>
        protected void DrawButton_Normal(Graphics gr)
        {
            LinearGradientBrush linearGradientBrush;
            // Outer layer from normalBg1Color at the top-left to the Bg3 colour at the
            // bottom-right, read through the NormalBg3Color property, which returns the same
            // field.
            linearGradientBrush = new LinearGradientBrush(this.ClientRectangle, normalBg1Color, NormalBg3Color, 45.0f);
            gr.FillRectangle(linearGradientBrush, this.ClientRectangle);
            linearGradientBrush.Dispose();

            // inner rect
            Rectangle innerRec = this.ClientRectangle;
            innerRec = new Rectangle(innerRec.X + _offsetX, this.ClientRectangle.Y + _offsetY,
                this.ClientRectangle.Width - (_offsetX << 1), this.ClientRectangle.Height - (_offsetY << 1));
            // The inner gradient reverses the outer one: normalBg2Color at the inner top-left,
            // fading to normalBg1Color.
            linearGradientBrush = new LinearGradientBrush(innerRec, normalBg2Color, normalBg1Color, 45.0f);
            gr.FillRectangle(linearGradientBrush, innerRec);
            linearGradientBrush.Dispose();

            // Focused時は明るくなるように
            if (this.Focused)
            {
                // In the normal state the marker colour shows focus: lit when Focused, dim
                // otherwise.
                this.drawTriangle(gr, this.triOnColor, 0);                
            }
            else
            {
                this.drawTriangle(gr, this.triOffColor, 0);
            }

            // border
            float bdw;
            bdw = this._borderWidth;
            // When reached from OnPaint, both mouse flags are false, so the pen keeps the plain
            // BorderWidth and the text below takes normalFtColor at (TextPosX, TextPosY).
            if (isMouseDown) bdw += 2.0f;
            Pen borderPen = new Pen(this.borderColor, bdw);
            gr.SmoothingMode = SmoothingMode.HighQuality;
            gr.DrawRectangle(borderPen, this.ClientRectangle);
            borderPen.Dispose();
            borderPen = null;

            // font
            if (this.Font == null) this.Font = new Font(new FontFamily("Arial"), 9.0f, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
            SolidBrush ftBrush = null;
            if (isMouseDown)
            {
                ftBrush = new SolidBrush(pushedFtColor);
                gr.DrawString(this.Text, this.Font, ftBrush, this._textPosX + 2, this._textPosY + 2);
            }
            else if (isMouseOver)
            {
                ftBrush = new SolidBrush(hoverFtColor);
                gr.DrawString(this.Text, this.Font, ftBrush, this._textPosX, this._textPosY);
            }
            else
            {
                ftBrush = new SolidBrush(normalFtColor);
                gr.DrawString(this.Text, this.Font, ftBrush, this._textPosX, this._textPosY);
            }
            ftBrush.Dispose();
            ftBrush = null;
        }
    }
}
