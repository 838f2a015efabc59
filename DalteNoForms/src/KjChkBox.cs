/*
 * Draws a two-state check button entirely by custom painting: a gradient background, a square box
 * at the left edge with an optional checkmark, and text at fixed client offsets. The mouse
 * handlers set the hover and pressed flags, toggle the checked state on release, and then
 * invalidate. OnPaint reads those flags together with Enabled and picks one of three drawing
 * methods. Every public property stores a colour or an offset in a field that the drawing methods
 * read at paint time. The three drawing methods share one box geometry derived from the client
 * height. They differ in colours, in the minimum border and in whether the checkmark depends on
 * the state.
 */
using System;
using System.ComponentModel ;
using System.Drawing ;
using System.Drawing.Drawing2D ;
using System.Windows.Forms ;

namespace DalteNo.Forms {
    /// <summary>
    /// Check button drawn entirely by OnPaint below; base.OnPaint is never called, so no standard
    /// button face appears. Each mouse-up flips the checked state.
    /// </summary>
    public class KjChkBox : Button {
        /// <summary>
        /// Checked state. OnPaint reads it to choose between the checked and unchecked drawings,
        /// and the disabled drawing reads it to decide on the checkmark and the text colour.
        /// </summary>
        private bool _OnOff ;
        /// <summary>
        /// Pointer flags set by the mouse handlers. The enabled drawings test isMouseDown before
        /// isMouseOver, so pressing wins over hovering, and the disabled drawing ignores both.
        /// </summary>
        private bool isMouseOver, isMouseDown ;
        /// <summary>
        /// Text origin in client pixels, passed straight to DrawString as the text's top-left
        /// corner. The initial values match the DefaultValue attributes on TextPosX and TextPosY.
        /// </summary>
        private int _textPosX = 30 ;
        private int _textPosY = 14 ;

        /// <summary>
        /// Every colour that has a property below has a DefaultValue equal to its initializer here,
        /// so the designer treats it as unchanged until it is edited.
        /// </summary>
        Color pushedBgColor     = Color.Black ;
        Color pushedFtColor     = Color.Yellow ;
        Color normalFtColor     = Color.White ;
        Color normalBg1Color    = Color.Black ;
        Color normalBg2Color    = Color.DarkGray ;
        Color hoverFtColor      = Color.White ;
        Color hoverBg1Color     = Color.Black ;
        Color hoverBg2Color     = Color.LightGray ;
        Color cRectBorderColor  = Color.Black ;
        /// <summary>
        /// No property sets this field, so the box fill keeps its initial colour unless the code
        /// assigns it directly.
        /// </summary>
        Color cRectDisColor     = Color.White ;
        Color cRectOnColor      = Color.White ;
        Color cRectOffColor     = Color.White ;
        /// <summary>
        /// Disabled text colours, chosen by the checked state in DrawButton_Disable.
        /// </summary>
        Color disFtOnColor      = Color.Silver ;
        Color disFtOffColor     = Color.Silver ;
        /// <summary>
        /// Ends of the disabled background gradient, drawn at 45 degrees over the whole client
        /// area.
        /// </summary>
        Color disBg1Color       = Color.White ;
        Color disBg2Color       = Color.Black ;

        /// <summary>
        /// All state comes from the field initializers, so a new button starts unchecked, not
        /// hovered, not pressed and with the default colours.
        /// </summary>
        public KjChkBox() {
        }

        /// <summary>
        /// DefaultValue False matches the field's initial false, so the designer writes nothing for
        /// an unchecked button.
        /// </summary>
        [DefaultValue(typeof(bool ), "False")]
        [Category("CHECK BOX")]
        [Description("check or not")]
        public bool BoxChecked {
            get { return _OnOff ; }
            set {
                _OnOff = value ;
                // Before the handle exists or while hidden, the value is only stored, and the
                // first paint picks it up. The same rule applies to every property below.
                if (this.IsHandleCreated && this.Visible)
                    Invalidate() ;
            }
        }
        /// <summary>
        /// Measured from the client area's left edge, not from the box. The pressed drawings add 2
        /// to it.
        /// </summary>
        [Category("Text position")]
        [DefaultValue(typeof(int ), "30")]
        [Description("textのX-offset")]
        public int TextPosX {
            get { return _textPosX ; }
            set {
                _textPosX = value ;
                if (this.IsHandleCreated && this.Visible)
                    Invalidate() ;
            }
        }
        /// <summary>
        /// Measured from the client area's top edge. Values are not clamped, so the text can be
        /// drawn partly or wholly outside the control.
        /// </summary>
        [DefaultValue(typeof(int ), "14")]
        [Category("Text position")]
        [Description("textのY-offset")]
        public int TextPosY {
            get { return _textPosY ; }
            set {
                _textPosY = value ;
                if (this.IsHandleCreated && this.Visible)
                    Invalidate() ;
            }
        }

        /// <summary>
        /// Read only by DrawButton_Disable, when the button is checked.
        /// </summary>
        [Description("Disable Checked Font色")]
        [DefaultValue(typeof( Color ), "Silver")]
        [Category("Disable")]
        public Color DisableFtOnColor {
            get { return disFtOnColor ; }
            set {
                disFtOnColor = value ;
                if (this.IsHandleCreated && this.Visible)
                    Invalidate() ;
            }
        }
        /// <summary>
        /// Read only by DrawButton_Disable, when the button is unchecked.
        /// </summary>
        [Description("Disable UnChecked Font色")]
        [DefaultValue(typeof( Color ), "Silver")] [Category("Disable")]
        public Color DisableFtOffColor {
            get { return disFtOffColor ; }
            set {
                disFtOffColor = value ;
                if (this.IsHandleCreated && this.Visible)
                    Invalidate() ;
            }
        }
        /// <summary>
        /// First end of the disabled background gradient.
        /// </summary>
        [Description("Disable Top BG1色")] [Category("Disable")]
        [DefaultValue(typeof( Color ), "White")]
        public Color DisableBg1Color {
            get { return disBg1Color ; }
            set {
                disBg1Color = value ;
                if (this.IsHandleCreated && this.Visible)
                    Invalidate() ;
            }
        }
        /// <summary>
        /// Second end of the disabled background gradient.
        /// </summary>
        [Description("Disable Top BG2色")] [Category("Disable")]
        [DefaultValue(typeof( Color ), "Black")]
        public Color DisableBg2Color {
            get { return disBg2Color ; }
            set {
                disBg2Color = value ;
                if (this.IsHandleCreated && this.Visible)
                    Invalidate() ;
            }
        }

        /// <summary>
        /// Used for both ends of the pressed gradient in the checked and unchecked drawings, which
        /// gives a solid fill.
        /// </summary>
        [DefaultValue(typeof( Color ), "Black")]
        [Category("Pushed")]
        [Description("マウスが押されたときのBg色")] 
        public Color PushedBgColor {
            get { return pushedBgColor ; }
            set {
                pushedBgColor = value ;
                if (this.IsHandleCreated && this.Visible)
                    Invalidate() ;
            }
        }
        /// <summary>
        /// Pressed text colour. In that state the text is also drawn 2 pixels right and down.
        /// </summary>
        [DefaultValue(typeof( Color ), "Yellow")]
        [Category("Pushed")]
        [Description("マウスが押されたときのFont色")]
        public Color PushedFtColor {
            get { return pushedFtColor ; }
            set {
                pushedFtColor = value ;
                if (this.IsHandleCreated && this.Visible)
                    Invalidate() ;
            }
        }
        /// <summary>
        /// First end of the 40-degree hover gradient, used when the pointer is over the button but
        /// no button is held.
        /// </summary>
        [DefaultValue(typeof( Color ), "Black")]
        [Category("Hover")]
        [Description("マウスOverのBg色1")]
        public Color HoverBg1Color {
            get { return hoverBg1Color ; }
            set {
                hoverBg1Color = value ;
                if (this.IsHandleCreated && this.Visible)
                    Invalidate() ;
            }
        }
        /// <summary>
        /// Second end of the hover gradient.
        /// </summary>
        [Category("Hover")] [Description("マウスOverのBg色2")]
        [DefaultValue(typeof( Color ), "LightGray")]
        public Color HoverBg2Color {
            get { return hoverBg2Color ; }
            set {
                hoverBg2Color = value ;
                if (this.IsHandleCreated && this.Visible)
                    Invalidate() ;
            }
        }
        /// <summary>
        /// Text colour while hovering. The text is drawn at the plain TextPosX and TextPosY
        /// offsets.
        /// </summary>
        [DefaultValue(typeof( Color ), "White")]
        [Description("マウスOverのFont色")] [Category("Hover")]
        public Color HoverFtColor {
            get { return hoverFtColor ; }
            set {
                hoverFtColor = value ;
                if (this.IsHandleCreated && this.Visible)
                    Invalidate() ;
            }
        }
        /// <summary>
        /// First end of the 45-degree gradient used when the button is neither pressed nor hovered.
        /// </summary>
        [Category("Normal")]
        [DefaultValue(typeof( Color ), "Black")]
        [Description("NormalのBg色1")]
        public Color NormalBg1Color {
            get { return normalBg1Color ; }
            set {
                normalBg1Color = value ;
                if (this.IsHandleCreated && this.Visible)
                    Invalidate() ;
            }
        }
        /// <summary>
        /// Second end of the normal gradient.
        /// </summary>
        [Description("NormalのBg色2")] [Category("Normal")]
        [DefaultValue(typeof( Color ), "DarkGray")]
        public Color NormalBg2Color {
            get { return normalBg2Color ; }
            set {
                normalBg2Color = value ;
                if (this.IsHandleCreated && this.Visible)
                    Invalidate() ;
            }
        }
        /// <summary>
        /// Text colour when the button is neither pressed nor hovered.
        /// </summary>
        [Category("Normal")] [Description("NormalのFont色")]
        [DefaultValue(typeof( Color ), "White")]
        public Color NormalFtColor {
            get { return normalFtColor ; }
            set {
                normalFtColor = value ;
                if (this.IsHandleCreated && this.Visible)
                    Invalidate() ;
            }
        }
        /// <summary>
        /// Despite its description, this sets only the colour of the pen that outlines the box. The
        /// box fill comes from cRectDisColor.
        /// </summary>
        [DefaultValue(typeof( Color ), "Black")]
        [Category("CHECK BOX")] [Description("CheckBoxの色")]
        public Color BorderColor {
            get { return cRectBorderColor ; }
            set {
                cRectBorderColor = value ;
                if (this.IsHandleCreated && this.Visible)
                    Invalidate() ;
            }
        }
        /// <summary>
        /// The disabled look takes priority over the checked state. Exceptions are caught and shown
        /// in a message box, so they do not leave the paint handler.
        /// </summary>
        protected override void OnPaint( PaintEventArgs pe ) {
            try {
                // Enabled is tested first, so a disabled control uses DrawButton_Disable whatever
                // the hover and pressed flags say.
                if ( ! Enabled ) {
                    DrawButton_Disable( pe.Graphics ) ;
                }
                else {
                    if ( _OnOff )
                        DrawButton_Checked( pe.Graphics ) ;
                    else
                        DrawButton_UnChecked( pe.Graphics ) ;
                }
            }
            catch (Exception ex) {
                // ToString includes the exception type, message and stack trace, so the dialog
                // shows the full failure text.
                MessageBox.Show( ex.ToString() ) ;
            }
        }
        /// <summary>
        /// Painting chooses the disabled path from Enabled, so a change needs a repaint.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) {
            // Invalidate only queues a repaint, so handlers of EnabledChanged run before the
            // control is redrawn in its new look.
            Invalidate() ;
            base.OnEnabledChanged(e) ;
        }
        protected override void OnMouseEnter( EventArgs e ) {
            // The base handler runs first, so MouseEnter subscribers run before the hover flag is
            // set. The repaint then picks the hover gradient.
            base.OnMouseEnter( e ) ;
            isMouseOver = true ;
            Invalidate();
        }

        protected override void OnMouseLeave( EventArgs e ) {
            // Clearing the flag returns to the normal gradient. isMouseDown is left as it is, so a
            // press dragged off the button still paints as pressed until mouse-up.
            base.OnMouseLeave( e ) ;
            isMouseOver = false ;
            Invalidate();
        }

        /// <summary>
        /// Writes _OnOff directly rather than through BoxChecked, so it raises no event. Any mouse
        /// button toggles the state.
        /// </summary>
        protected override void OnMouseUp( MouseEventArgs e ) {
            // The base handler runs before the flag and state change, so MouseUp subscribers still
            // see the old checked state.
            base.OnMouseUp( e ) ;
            isMouseDown = false ;
            // The toggle does not depend on the pointer position or on which button was released.
            if ( _OnOff )
                _OnOff = false ;
            else
                _OnOff = true ;

            Invalidate();
        }

        protected override void OnMouseDown( MouseEventArgs mevent ) {
            base.OnMouseDown( mevent ) ;
            // Until mouse-up, the enabled drawings use the solid pressed fill and the shifted
            // pressed text.
            isMouseDown = true ;
            Invalidate();
        }

        /// <summary>
        /// Paints in order: background, box fill, box outline, optional checkmark, then text. Each
        /// later step paints over the earlier ones.
        /// </summary>
        protected void DrawButton_Disable( Graphics gr ) {
            // The brush spans the whole client rectangle, so the gradient covers the control edge
            // to edge.
            LinearGradientBrush brush = new LinearGradientBrush(this.ClientRectangle, disBg1Color, disBg2Color, 45f ) ;
            gr.FillRectangle( brush, this.ClientRectangle ) ;
            brush.Dispose() ;

            // Border is one thirty-second of the height, at least 2 when disabled. For example, a
            // height of 40 gives 40 >> 5 = 1, raised to 2; a height of 100 gives 3.
            int borderSize = this.ClientRectangle.Height >> 5 ;
            if (borderSize < 2)
                borderSize = 2 ;
            // The box is a square with side equal to the height less both borders, at least 3. For
            // example, a height of 40 with border 2 gives a 36 by 36 box inset 2 from the
            // top-left.
            int height = this.ClientRectangle.Height - borderSize -  borderSize ;
            // The floor of 3 keeps a visible box on very small controls. For example, a height of
            // 4 gives 4 - 2 - 2 = 0, raised to 3, so the box at y = 2 runs past the bottom edge.
            if ( height < 3 )
                height = 3 ;

            // The box fill uses cRectDisColor in every state, enabled or not.
            SolidBrush sb = new SolidBrush( cRectDisColor ) ;
            // Width and height are both set to the same value, so the box is square and hugs the
            // left edge.
            Rectangle r = new Rectangle( this.ClientRectangle.X + borderSize
                , this.ClientRectangle.Y + borderSize , height, height ) ;
            gr.FillRectangle( sb, r ) ;
            sb.Dispose() ;
            sb = null ;

            float size = borderSize ;
            // Pen width equals the border, and the stroke is centred on the box edge.
            Pen pen = new Pen( cRectBorderColor, size ) ;
            // The smoothing mode stays set on this Graphics for the rest of the paint, including
            // the checkmark and the text.
            gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality ;
            gr.DrawRectangle( pen, r ) ;
            pen.Dispose();
            pen = null ;
            // The checkmark glyph is drawn scaled into r, over the box fill and outline.
            if ( _OnOff )
                ControlPaint.DrawMenuGlyph( gr, r, MenuGlyph.Checkmark ) ;

            // Fallback used only if Font is null; it is assigned to the control, so later paints
            // reuse it.
            if (this.Font == null)
                this.Font = new Font( new FontFamily( "Arial" ), 9.0f,  FontStyle.Bold, GraphicsUnit.Point, ((System.Byte)(128 ))) ;
            sb = null ;

            // The disabled text colour follows the checked state, independently of the mouse
            // flags.
            if ( _OnOff )
                sb = new SolidBrush( disFtOnColor ) ;
            else
                sb = new SolidBrush( disFtOffColor ) ;

            // Text is placed at the absolute client offsets TextPosX and TextPosY, not relative to
            // the box.
            gr.DrawString(this.Text, this.Font, sb, _textPosX, _textPosY ) ;
            sb.Dispose();
            sb = null ;
        }

        /// <summary>
        /// Same geometry as DrawButton_Disable, but the background and text depend on the mouse
        /// flags and the minimum border is 1.
        /// </summary>
        protected void DrawButton_Checked( Graphics gr ) {
            LinearGradientBrush brush = null ;
            // Pressed outranks hover. The pressed brush uses the same colour at both ends, so it
            // fills solidly.
            if (isMouseDown)
                brush = new LinearGradientBrush( this.ClientRectangle, pushedBgColor, pushedBgColor, 35f) ;
            else if (isMouseOver)
                // マウスがボタン上にあるとき
                brush = new LinearGradientBrush( this.ClientRectangle, hoverBg1Color, hoverBg2Color, 40f) ;
            else
                brush = new LinearGradientBrush( this.ClientRectangle, normalBg1Color, normalBg2Color, 45f) ;

            gr.FillRectangle( brush, this.ClientRectangle ) ;
            brush.Dispose() ;

            // Here the minimum border is 1, not 2 as in the disabled drawing.
            int borderSize = this.ClientRectangle.Height >> 5 ;
            // For example, a height of 23 gives 23 >> 5 = 0, raised to 1, so the box is 23 - 1 - 1
            // = 21 pixels square at (1, 1).
            if (borderSize < 1)
                borderSize = 1 ;
            int height = this.ClientRectangle.Height - borderSize -  borderSize ;
            if ( height < 3 )
                height = 3 ;

            SolidBrush sb = new SolidBrush( cRectDisColor ) ;
            Rectangle r = new Rectangle( this.ClientRectangle.X + borderSize
                , this.ClientRectangle.Y + borderSize , height, height ) ;
            gr.FillRectangle( sb, r ) ;
            sb.Dispose() ;
            sb = null ;

            float size = borderSize ;
            Pen pen = new Pen( cRectBorderColor, size ) ;
            // Smoothing is set before the outline, so the wide pen stroke is anti-aliased.
            gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality ;
            gr.DrawRectangle( pen, r ) ;
            pen.Dispose();
            pen = null ;
            // The checked drawing always shows the mark.
            ControlPaint.DrawMenuGlyph( gr, r, MenuGlyph.Checkmark ) ;
            if (this.Font == null)
                this.Font = new Font( new FontFamily( "Arial" ), 9.0f,  FontStyle.Bold, GraphicsUnit.Point, ((System.Byte)(128 ))) ;
            sb = null ;
            // Text colour and offset follow the same pressed, hover, normal order as the
            // background.
            if (isMouseDown) {
                sb = new SolidBrush( pushedFtColor ) ;
                // Pressed text shifts 2 pixels right and down to look pushed in.
                gr.DrawString(this.Text, this.Font, sb, _textPosX + 2, _textPosY + 2 ) ;
            }
            else if (isMouseOver) {
                sb = new SolidBrush( hoverFtColor ) ;
                gr.DrawString(this.Text, this.Font, sb, _textPosX, _textPosY ) ;
            }
            else {
                sb = new SolidBrush( normalFtColor ) ;
                gr.DrawString(this.Text, this.Font, sb, _textPosX, _textPosY ) ;
            }

            sb.Dispose();
            sb = null ;
        }

        /// <summary>
        /// Identical to DrawButton_Checked except that no checkmark is drawn.
        /// </summary>
        protected void DrawButton_UnChecked( Graphics gr ) {
            LinearGradientBrush brush = null ;
            // Same priority as the checked drawing: pressed, then hover, then normal.
            if (isMouseDown)
                brush = new LinearGradientBrush( this.ClientRectangle, pushedBgColor, pushedBgColor, 35f) ;
            else if (isMouseOver)
                // マウスがボタン上にあるとき
                brush = new LinearGradientBrush( this.ClientRectangle, hoverBg1Color, hoverBg2Color, 40f) ;
            else
                brush = new LinearGradientBrush( this.ClientRectangle, normalBg1Color, normalBg2Color, 45f) ;

            gr.FillRectangle( brush, this.ClientRectangle ) ;
            brush.Dispose() ;

            // Uses the same border rule as the checked drawing, so toggling never moves or resizes
            // the box. Only disabling changes it: a 30-pixel height gives a 28-pixel box when
            // enabled and a 26-pixel box when disabled.
            int borderSize = this.ClientRectangle.Height >> 5 ;
            if (borderSize < 1)
                borderSize = 1 ;
            int height = this.ClientRectangle.Height - borderSize -  borderSize ;
            if ( height < 3 )
                height = 3 ;

            SolidBrush sb = new SolidBrush( cRectDisColor ) ;
            Rectangle r = new Rectangle( this.ClientRectangle.X + borderSize
                , this.ClientRectangle.Y + borderSize , height, height ) ;
            gr.FillRectangle( sb, r ) ;
            sb.Dispose() ;
            sb = null ;

            float size = borderSize ;
            Pen pen = new Pen( cRectBorderColor, size ) ;
            gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality ;
            gr.DrawRectangle( pen, r ) ;
            pen.Dispose();
            pen = null ;
            // Same font fallback as the checked drawing; there is no checkmark in this state.
            if (this.Font == null)
                this.Font = new Font( new FontFamily( "Arial" ), 9.0f,  FontStyle.Bold, GraphicsUnit.Point, ((System.Byte)(128 ))) ;
            sb = null ;
            // Pressed text is offset by 2 pixels on both axes, matching the checked drawing, so
            // toggling does not shift the text.
            if (isMouseDown) {
                sb = new SolidBrush( pushedFtColor ) ;
                gr.DrawString(this.Text, this.Font, sb, _textPosX + 2, _textPosY + 2 ) ;
            }
            else if (isMouseOver) {
                sb = new SolidBrush( hoverFtColor ) ;
                gr.DrawString(this.Text, this.Font, sb, _textPosX, _textPosY ) ;
            }
            else {
                sb = new SolidBrush( normalFtColor ) ;
                gr.DrawString(this.Text, this.Font, sb, _textPosX, _textPosY ) ;
            }

            sb.Dispose();
            sb = null ;
        }
    }
}
