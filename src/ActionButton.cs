/*
 * Draws a Button with its own face instead of the system look, tracking hover, press and focus
 * itself and repainting on every change. Mouse and key handlers set the hot and pressed flags.
 * SetHover either starts the timer, whose tick eases hover toward 0 or 1, or snaps hover straight
 * to its end value. OnPaint reads hover to blend the face, border and shadow colours through
 * Art.Mix and to slide the arrow on the primary button, and reads pressed to drop the face by two
 * pixels.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace HushSetup {
    // Owner-drawn button with a rounded gradient face, drop shadow and an
    // optional hover animation driven by a UI timer.
    sealed class ActionButton : Button {
        readonly Timer animation;
        readonly bool primary;
        readonly bool animate;
        bool hot;
        bool pressed;
        /// <summary>
        /// Blend amount from 0 (idle colours) to 1 (hover colours). Only the timer tick, SetHover
        /// and OnEnabledChanged change it.
        /// </summary>
        float hover;

        public ActionButton(bool primary, bool animate) {
            this.primary = primary;
            this.animate = animate;
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
            Cursor = Cursors.Hand;
            animation = new Timer { Interval = 16 };
            animation.Tick += (sender, args) => {
                float target = hot ? 1f : 0f;
                // Each 16 ms tick closes 24% of the remaining gap, so from 0 the values run 0.24,
                // 0.42, 0.56 and so on. After about 15 ticks the gap is under 0.02, and hover
                // snaps to the target and the timer stops.
                hover += (target - hover) * 0.24f;
                if (Math.Abs(target - hover) < 0.02f) { hover = target; animation.Stop(); }
                Invalidate();
            };
        }

        void SetHover(bool value) {
            hot = value;
            // Without animation, or while disabled, hover jumps straight to its end value. A
            // disabled button always gets 0, so its hover colours never show.
            if (animate && Enabled) animation.Start(); else hover = hot && Enabled ? 1f : 0f;
            Invalidate();
        }

        void SetPressed(bool value) {
            pressed = value;
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e) { SetHover(true); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { SetHover(false); base.OnMouseLeave(e); }
        /// <summary>
        /// Only the left button marks the face as pressed; the base handler runs first.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) SetPressed(true); }
        protected override void OnMouseUp(MouseEventArgs e) { SetPressed(false); base.OnMouseUp(e); }
        /// <summary>
        /// Losing capture without a MouseUp here would otherwise leave the face drawn pressed.
        /// </summary>
        protected override void OnMouseCaptureChanged(EventArgs e) { if (!Capture) SetPressed(false); base.OnMouseCaptureChanged(e); }
        /// <summary>
        /// Space drives the same pressed look for keyboard use as a mouse press does.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Space) SetPressed(true); base.OnKeyDown(e); }
        protected override void OnKeyUp(KeyEventArgs e) { if (e.KeyCode == Keys.Space) SetPressed(false); base.OnKeyUp(e); }
        protected override void OnLostFocus(EventArgs e) { SetPressed(false); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) {
            // The null check covers this handler running before the constructor has created the
            // timer.
            if (!Enabled && animation != null) { animation.Stop(); hover = 0f; pressed = false; }
            base.OnEnabledChanged(e);
        }
        protected override void Dispose(bool disposing) {
            if (disposing) animation.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The face drops only while pressed and either under the pointer or focused. Dragging
            // off with the button held therefore shows it raised again.
            int depress = Enabled && pressed && (hot || Focused) ? 2 : 0;
            // Leaves room for the shadow and focus ring. A 160×48 button gets a 151×38 face at
            // (4,3), with 5 px spare on the right and 7 px below.
            Rectangle face = new Rectangle(4, 3 + depress, Width - 9, Height - 10);
            // The shadow sits 3 px below the face when raised and 1 px below when pressed.
            Rectangle shadow = face; shadow.Offset(0, 3 - depress);

            Color top, bottom, border;
            if (!Enabled) {
                top = Color.FromArgb(49, 45, 47);
                bottom = Color.FromArgb(38, 35, 37);
                border = Color.FromArgb(69, 62, 65);
            } else if (primary) {
                top = Art.Mix(Color.FromArgb(255, 251, 249), Color.FromArgb(255, 239, 234), hover);
                bottom = Art.Mix(Color.FromArgb(229, 214, 215), Color.FromArgb(249, 191, 186), hover);
                border = Art.Mix(Color.FromArgb(249, 230, 229), Color.FromArgb(255, 111, 116), hover);
            } else {
                top = Art.Mix(Color.FromArgb(37, 34, 36), Color.FromArgb(61, 44, 48), hover);
                bottom = Art.Mix(Color.FromArgb(26, 24, 26), Color.FromArgb(39, 28, 32), hover);
                border = Art.Mix(Color.FromArgb(73, 65, 69), Color.FromArgb(133, 82, 87), hover);
            }

            // The shadow is filled first so the face covers all but its lower edge. The primary
            // button's shadow is reddish and deepens with hover.
            using (GraphicsPath path = Art.Rounded(shadow, 12)) using (SolidBrush paint = new SolidBrush(primary && Enabled ? Art.Mix(Color.FromArgb(56, 29, 33), Color.FromArgb(102, 42, 49), hover) : Color.FromArgb(10, 9, 10))) g.FillPath(paint, path);
            using (GraphicsPath path = Art.Rounded(face, 12))
            using (LinearGradientBrush paint = new LinearGradientBrush(face, top, bottom, LinearGradientMode.Vertical))
            using (Pen pen = new Pen(border)) { g.FillPath(paint, path); g.DrawPath(pen, path); }
            if (Enabled && Focused && ShowFocusCues) {
                using (GraphicsPath ring = Art.Rounded(Rectangle.Inflate(face, 3, 2), 14))
                using (Pen focus = new Pen(Color.FromArgb(255, 129, 132), 1.4f)) g.DrawPath(focus, ring);
            }

            Color text = Enabled ? ForeColor : Color.FromArgb(157, 146, 150);
            Rectangle content = Rectangle.Inflate(face, -13, 0);
            // Reserves 16 px on the right for the arrow, so the text centres in the remaining
            // space.
            if (primary) content.Width -= 16;
            TextRenderer.DrawText(g, Text, Font, content, text, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            if (primary) {
                // The arrow slides up to 4 px right as hover reaches 1. Its shaft runs from
                // arrowX−5 to arrowX+9, where the head's tip sits.
                float arrowX = face.Right - 33 + 4f * hover;
                float arrowY = face.Top + face.Height / 2f;
                using (Pen arrow = new Pen(text, 1.65f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
                    g.DrawLine(arrow, arrowX - 5f, arrowY, arrowX + 9f, arrowY);
                    g.DrawLines(arrow, new PointF[] { new PointF(arrowX + 4f, arrowY - 5f), new PointF(arrowX + 9f, arrowY), new PointF(arrowX + 4f, arrowY + 5f) });
                }
            }
        }
    }
}
