/*
 * Shows read-only text in a borderless, themed modal dialog with a scrolling panel, a Copy button,
 * a Close button and an optional Apply button. The static Show normalizes line endings, builds the
 * dialog, runs it modally and returns whether Apply was pressed. The constructor makes the text
 * box as tall as its measured wrapped text, so the surrounding panel scrolls rather than the text
 * box. RoundedActionButton paints its own fill, edge and text from the theme, blending toward
 * hover colours by a glow value, and can stack its letters vertically.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using WindowCapture.Helpers;
using WindowCapture.Native;

namespace WindowCapture.UI {
    public class ReviewDialog : Form {
        private readonly TextBox body;
        private readonly Button btnApply;
        /// <summary>
        /// Apply becomes true only through the Apply button; the ✕ label, the Close button and
        /// Escape leave it false.
        /// </summary>
        public bool Apply { get; private set; }

        public ReviewDialog(string title, string text, string applyCaption) {
            AppIcon.Apply(this);
            Shown += delegate { AppFonts.ApplyAccent(this); };
            // Automatic form scaling is off, and every size below goes through Dpi.Px instead.
            AutoScaleMode = AutoScaleMode.None;
            Font = AppFonts.UiPx(12);
            Text = title;
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent; ClientSize = Dpi.Px(new Size(620, 460));
            BackColor = Theme.Panel; KeyPreview = true; ShowInTaskbar = false;
            var header = new SmoothLabel { Text = title, Font = AppFonts.Accent(10), ForeColor = Theme.Text, BackColor = Color.Transparent };
            header.SetBounds(Dpi.Px(20), Dpi.Px(16), Dpi.Px(500), Dpi.Px(26)); Controls.Add(header);
            var close = new SmoothLabel { Text = "✕", Font = AppFonts.Ui(11), ForeColor = Theme.Muted, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter };
            close.SetBounds(ClientSize.Width - Dpi.Px(44), Dpi.Px(14), Dpi.Px(28), Dpi.Px(26));
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right; close.Cursor = Cursors.Hand;
            close.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(close);
            var scroll = new GlassScrollPanel();
            // The panel keeps 20 px side margins, starts at 54 px and ends 64 px above the bottom,
            // which leaves room for the button row.
            scroll.SetBounds(Dpi.Px(20), Dpi.Px(54), ClientSize.Width - Dpi.Px(40), ClientSize.Height - Dpi.Px(118));
            scroll.Ground = Theme.Field;
            scroll.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(scroll);
            body = new TextBox {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.None, BorderStyle = BorderStyle.None,
                BackColor = Theme.Field, ForeColor = Theme.Text, Font = AppFonts.Ui(9.5f), Text = text ?? ""
            };
            int width = scroll.Width - Dpi.Px(18);
            // The height is the larger of the wrapped heights in the UI font and in the 9.5 accent
            // font, so the box is tall enough in either font; the using disposes the measuring
            // font.
            int measured = TextRenderer.MeasureText(body.Text, body.Font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak).Height;
            using (Font display = AppFonts.Accent(9.5f)) measured = Math.Max(measured, TextRenderer.MeasureText(body.Text, display, new Size(width, int.MaxValue), TextFormatFlags.WordBreak).Height);
            measured += Dpi.Px(12);
            // The box is never shorter than the panel, so short text still fills the field; the
            // measured height includes 12 px of padding.
            body.SetBounds(0, 0, width, Math.Max(scroll.Height, measured));
            // This puts the caret at the start with no text selected.
            body.Select(0, 0);
            scroll.Content.Controls.Add(body);
            // Scrolling is set up only after the text box has been added to the content.
            scroll.SetupScroll(); scroll.HookChildWheelEvents(scroll.Content);
            // The button row sits 50 px above the bottom edge and is 34 px tall.
            int y = ClientSize.Height - Dpi.Px(50), h = Dpi.Px(34);
            Button btnClose = MakeButton("Закрыть", false);
            int closeWidth = FitWidth(btnClose, Dpi.Px(120));
            btnClose.SetBounds(ClientSize.Width - Dpi.Px(20) - closeWidth, y, closeWidth, h); btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnClose.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(btnClose);
            // With a null or empty caption no Apply button is made and btnApply stays null.
            if (!string.IsNullOrEmpty(applyCaption)) {
                btnApply = MakeButton(applyCaption, true);
                int applyWidth = FitWidth(btnApply, Dpi.Px(150));
                // Apply is placed 10 px to the left of Close, so Close keeps the right edge.
                btnApply.SetBounds(btnClose.Left - Dpi.Px(10) - applyWidth, y, applyWidth, h); btnApply.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                btnApply.Click += delegate { Apply = true; DialogResult = DialogResult.OK; Close(); }; Controls.Add(btnApply);
            }
            Button btnCopy = MakeButton("Скопировать", false);
            btnCopy.SetBounds(Dpi.Px(20), y, FitWidth(btnCopy, Dpi.Px(130)), h); btnCopy.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // Empty text is not copied, and any clipboard exception is swallowed so a failed copy
            // leaves the dialog open.
            btnCopy.Click += delegate { try { if (!string.IsNullOrEmpty(body.Text)) Clipboard.SetText(body.Text); } catch { } };
            Controls.Add(btnCopy);
            // KeyPreview lets the form see Escape before the focused control; the key press is
            // suppressed and the dialog closes as Cancel.
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; e.Handled = true; DialogResult = DialogResult.Cancel; Close(); } };
            // The window has no title bar, so it can be dragged by its background or by the
            // header.
            MouseDown += Drag; header.MouseDown += Drag;
            ScreenGeometry.FitToWorkArea(this);
        }

        private void Drag(object sender, MouseEventArgs e) {
            if (e.Button != MouseButtons.Left) return;
            // Releasing capture and sending a non-client left press on the caption makes Windows
            // start a normal window drag.
            WinApi.ReleaseCapture(); WinApi.SendMessage(Handle, WinApi.WM_NCLBUTTONDOWN, (IntPtr)WinApi.HT_CAPTION, IntPtr.Zero);
        }
        private Button MakeButton(string text, bool primary) => new RoundedActionButton(primary) { Text = text, FlatStyle = FlatStyle.Flat, Font = AppFonts.Ui(9.5f, primary ? FontStyle.Bold : FontStyle.Regular), BackColor = primary ? Theme.AccentButton : Theme.Field, ForeColor = primary ? Theme.OnAccent : Theme.Text, FlatAppearance = { BorderColor = primary ? Theme.AccentButton : Theme.Border, BorderSize = 1 }, Cursor = Cursors.Hand };
        /// <summary>
        /// Measures the text in the button font and in the accent font of the same style, and takes
        /// the wider. If that width plus 2 px fits the minimum, the minimum is used; otherwise 24
        /// px of padding is added. With Dpi.Px leaving values unchanged, text 130 px wide and a
        /// minimum of 120 gives 154.
        /// </summary>
        private static int FitWidth(Button b, int minimum) {
            float advance;
            using (Graphics gfx = Graphics.FromHwnd(IntPtr.Zero))
            using (Font display = AppFonts.Accent(9.5f, b.Font.Style)) {
                gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                advance = Math.Max(gfx.MeasureString(b.Text, b.Font).Width, gfx.MeasureString(b.Text, display).Width);
            }
            int needed = (int)Math.Ceiling(advance);
            return needed + Dpi.Px(2) <= minimum ? minimum : needed + Dpi.Px(24);
        }
        /// <summary>
        /// Draws Dpi.Line nested one-pixel rectangles, each inset one more pixel, which forms a
        /// border of that thickness.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); using (var p = new Pen(Theme.Line, 1)) for (int i = 0; i < Dpi.Line; i++) e.Graphics.DrawRectangle(p, i, i, ClientSize.Width - 1 - i * 2, ClientSize.Height - 1 - i * 2); }
        /// <summary>
        /// The using disposes the dialog after ShowDialog returns and Apply has been read.
        /// </summary>
        public static bool Show(IWin32Window owner, string title, string text, string applyCaption) { using (var dialog = new ReviewDialog(title, Normalize(text), applyCaption)) { dialog.ShowDialog(owner); return dialog.Apply; } }
        /// <summary>
        /// \r\n is replaced first so it does not become two line breaks. For example "a\rb\r\nc"
        /// becomes "a\nb\nc" and then uses Environment.NewLine. Null or empty input is returned as
        /// it is.
        /// </summary>
        private static string Normalize(string text) { return string.IsNullOrEmpty(text) ? text : text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", Environment.NewLine); }
    }

    /// <summary>Flat rectangular action/filter button with the theme's hover glow.</summary>
    internal sealed class RoundedActionButton : Button
    {
        private readonly bool primary;
        private readonly HoverGlow glow;
        private bool pressed, stackedText, selected;
        /// <summary>
        /// Both setters call Invalidate so the change shows at once.
        /// </summary>
        internal bool Selected { get { return selected; } set { selected = value; Invalidate(); } }
        internal bool StackedText { get { return stackedText; } set { stackedText = value; Invalidate(); } }

        public RoundedActionButton(bool primary = false) {
            this.primary = primary;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            BackColor = Theme.Panel;
            FlatAppearance.MouseOverBackColor = Theme.Panel;
            FlatAppearance.MouseDownBackColor = Theme.Panel;
            Font = AppFonts.Ui(9f, primary ? FontStyle.Bold : FontStyle.Regular);
            Cursor = Cursors.Hand;
            DoubleBuffered = true;
            glow = new HoverGlow(this);
            MouseDown += delegate { pressed = true; Invalidate(); };
            MouseUp += delegate { pressed = false; Invalidate(); };
            // Leaving the control also clears pressed, so the pressed look does not stay if the
            // mouse leaves while the button is held.
            MouseLeave += delegate { pressed = false; Invalidate(); };
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            // The background is cleared to the parent's colour only when that colour is opaque,
            // and to the panel colour otherwise.
            g.Clear(Parent == null || Parent.BackColor.A != 255 ? Theme.Panel : Parent.BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Primary or selected buttons use the accent colours at half the glow weight; other
            // buttons blend at the full glow weight, and a press uses a fixed colour.
            bool active = primary || selected;
            Color fill = active
                ? (pressed ? Theme.AccentDeep
                   : Theme.Mix(Theme.AccentButton, Theme.AccentDeep, glow.Value * 0.5f))
                : (pressed ? Theme.Hover : Theme.Mix(Theme.ButtonFill, Theme.ButtonHover, glow.Value));
            Color edge = active ? Theme.AccentEdge : Theme.ButtonEdge;
            Color text = active ? Theme.OnAccent : Theme.Text;
            // A disabled button ignores every state above and uses the field, line and muted
            // colours.
            if (!Enabled) { fill = Theme.Field; edge = Theme.Line; text = Theme.Muted2; }
            Draw.Field(g, ClientRectangle, fill, edge);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (var brush = new SolidBrush(text))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                if (StackedText) DrawStackedText(g, brush);
                else g.DrawString(Text, Font, brush, ClientRectangle, format);
            }
            if (Focused && ShowFocusCues) {
                // The focus cue is inset 4 px from each edge.
                Rectangle cue = ClientRectangle; cue.Inflate(-Dpi.Px(4), -Dpi.Px(4));
                ControlPaint.DrawFocusRectangle(g, cue, text, fill);
            }
        }
        /// <summary>
        /// Upper-cases the text and splits it into text elements, so combining marks stay with
        /// their base letter. Each element gets an equal slot of (Height − 20) / count, starting 10
        /// px down, with a font size of at most 14 and at most 3 less than the slot. With scale 1,
        /// Height 120 and five letters, each slot is 20 px and the size is 14.
        /// </summary>
        private void DrawStackedText(Graphics g, Brush brush) {
            string letters = Text.ToUpperInvariant();
            int[] elements = StringInfo.ParseCombiningCharacters(letters);
            if (elements.Length == 0) return;
            float lineHeight = Math.Max(1, Height - Dpi.PxF(20)) / elements.Length;
            using (var font = AppFonts.UiDevicePx(Math.Min(Dpi.PxF(14), lineHeight - Dpi.PxF(3)))) {
                var format = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
                using (format) for (int i = 0; i < elements.Length; i++) {
                    // An element runs to the start of the next element or, for the last one, to
                    // the end of the string.
                    int end = i + 1 < elements.Length ? elements[i + 1] : letters.Length;
                    g.DrawString(letters.Substring(elements[i], end - elements[i]), font, brush, new RectangleF(Dpi.PxF(3), Dpi.PxF(10) + i * lineHeight, Width - Dpi.PxF(6), lineHeight), format);
                }
            }
        }
    }
}
