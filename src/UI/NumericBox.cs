using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using WindowCapture.Helpers;

namespace WindowCapture.UI
{
    /// <summary>
    /// Common body of the dark number fields (<see cref="DarkNumeric"/>,
    /// <see cref="DarkFloatNumeric"/>, <see cref="DarkFontSizeNumeric"/>): a rounded field with
    /// the value and two arrows on the right. The arrows, Up/Down and PageUp/PageDown step the
    /// value; typed digits are collected and applied on Enter or when the field loses focus, Esc
    /// drops them.
    /// </summary>
    public abstract class NumericBox : Control
    {
        private string typed;
        private int pressed;   // +1 upper arrow, -1 lower arrow, 0 none

        protected NumericBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
                   | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            ForeColor = Theme.Text;
            TabStop = true;
        }

        protected override Size DefaultSize { get { return Dpi.Px(new Size(80, 26)); } }

        /// <summary>The value as shown in the field.</summary>
        protected abstract string Shown { get; }

        /// <summary>One step up (+1) or down (−1).</summary>
        protected abstract void Nudge(int direction);

        /// <summary>Applies typed text; text that is not a number leaves the value as it was.</summary>
        protected abstract void Commit(string text);

        /// <summary>Whether the character may be typed: digits and the minus sign; subclasses add more.</summary>
        protected virtual bool Accepts(char c) { return char.IsDigit(c) || c == '-'; }

        private int ArrowWidth { get { return Dpi.Px(18); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Color back = BackColor.A == 255 ? BackColor : Parent != null ? Parent.BackColor : Theme.Panel;
            if (back.A < 255) back = Theme.Panel;
            g.Clear(back);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var field = new Rectangle(0, 0, Width - 1, Height - 1);
            Draw.Field(g, field, Enabled ? Theme.Field : Theme.Panel, Focused ? Theme.Accent : Theme.Border);

            // Arrow column: a hairline to the left of it, each half lit while pressed.
            int aw = ArrowWidth, ax = Width - aw - Dpi.Px(2);
            using (var pen = new Pen(Theme.Line, Dpi.Line))
                g.DrawLine(pen, ax, Dpi.Px(4), ax, Height - Dpi.Px(5));
            int half = Height / 2;
            if (pressed != 0)
                using (var brush = new SolidBrush(Theme.Hover))
                    g.FillRectangle(brush, ax + 1, pressed > 0 ? Dpi.Px(2) : half, aw - 1, half - Dpi.Px(2));
            Color arrow = Enabled ? Theme.Muted : Theme.Muted2;
            float cx = ax + aw / 2f, d = Dpi.PxF(3.5f);
            using (var brush = new SolidBrush(arrow))
            {
                float up = half / 2f + Dpi.PxF(1), down = half + half / 2f - Dpi.PxF(1);
                g.FillPolygon(brush, new[] { new PointF(cx - d, up + d / 2), new PointF(cx + d, up + d / 2), new PointF(cx, up - d / 2) });
                g.FillPolygon(brush, new[] { new PointF(cx - d, down - d / 2), new PointF(cx + d, down - d / 2), new PointF(cx, down + d / 2) });
            }

            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            var text = new RectangleF(Dpi.Px(8), 0, Math.Max(1, ax - Dpi.Px(10)), Height);
            using (var brush = new SolidBrush(!Enabled ? Theme.Muted2 : typed != null ? Theme.Accent : ForeColor))
            using (var format = new StringFormat(StringFormatFlags.NoWrap) { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.None })
                g.DrawString(typed ?? Shown, Font, brush, text, format);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (!Focused) Focus();
            if (e.Button != MouseButtons.Left || e.X < Width - ArrowWidth - Dpi.Px(2)) return;
            Apply();
            pressed = e.Y < Height / 2 ? 1 : -1;
            Nudge(pressed);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (pressed == 0) return;
            pressed = 0;
            Invalidate();
        }

        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Up: case Keys.Down: case Keys.PageUp: case Keys.PageDown: return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            switch (e.KeyCode)
            {
                case Keys.Up: Apply(); Nudge(1); break;
                case Keys.Down: Apply(); Nudge(-1); break;
                case Keys.PageUp: Apply(); for (int i = 0; i < 10; i++) Nudge(1); break;
                case Keys.PageDown: Apply(); for (int i = 0; i < 10; i++) Nudge(-1); break;
                case Keys.Back:
                    typed = (typed ?? Shown);
                    if (typed.Length > 0) typed = typed.Substring(0, typed.Length - 1);
                    break;
                case Keys.Delete: typed = ""; break;
                default: return;
            }
            e.Handled = true;
            Invalidate();
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (!Accepts(e.KeyChar)) return;
            // The first typed character replaces the shown value, like a selected field.
            typed = (typed ?? "") + e.KeyChar;
            e.Handled = true;
            Invalidate();
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Enter and Esc act on the typed text first; without typing they reach the dialog.
            if (typed != null && keyData == Keys.Enter) { Apply(); return true; }
            if (typed != null && keyData == Keys.Escape) { typed = null; Invalidate(); return true; }
            return base.ProcessDialogKey(keyData);
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Apply();
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        /// <summary>Applies and clears the typed text, if any.</summary>
        private void Apply()
        {
            if (typed == null) return;
            string text = typed;
            typed = null;
            if (text.Trim().Length > 0) Commit(text.Trim());
            Invalidate();
        }
    }
}
