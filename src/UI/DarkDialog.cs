/*
 * Borderless themed modal used in place of the system message box, with up to three buttons mapped
 * to Yes, No and Cancel. The constructor measures the body text to size the window, caps the
 * height to the working area of the screen under the cursor, puts the text into a scrolling panel
 * and lays out the buttons from right to left. OnPaint draws a rounded border, and OnHandleCreated
 * asks for rounded window corners. Say and Ask build the dialog, show it through Dialogs.Show and
 * reduce the result to whether Yes was chosen.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using WindowCapture.Helpers;
using WindowCapture.Native;

namespace WindowCapture.UI
{
    /// <summary>Тёмный диалог вместо системного MessageBox — в стиле приложения.</summary>
    public sealed class DarkDialog : Form
    {
        private static int Pad { get { return Dpi.Px(24); } }
        private readonly string body;
        private readonly Font bodyFont;

        /// <summary>Вызывается после показа диалога.</summary>
        internal static Action<DarkDialog> Opened;

        private DarkDialog(string caption, string text, string accept, string reject, string third)
        {
            AppIcon.Apply(this);
            Shown += delegate { var h = Opened; if (h != null) h(this); };

            // Null text becomes empty so both measuring and the label get a string.
            body = text ?? "";
            bodyFont = AppFonts.UiPx(13f);

            Text = caption ?? "Autoformat";
            FormBorderStyle = FormBorderStyle.None;
            // Sizes are already scaled through Dpi.Px, so WinForms must not scale them a second
            // time.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Theme.Panel;
            ForeColor = Theme.Text;
            Font = AppFonts.UiPx(12f);
            KeyPreview = true;

            ShowInTaskbar = false;
            MinimizeBox = MaximizeBox = false;

            int width = Dpi.Px(460);
            int height;
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // The wrap width matches the label width set below (panel width minus 12 px). For
                // example, where Px returns its argument: 460 − 48 − 12 = 400.
                height = (int)Math.Ceiling(g.MeasureString(
                    body, bodyFont,
                    width - Pad * 2 - Dpi.Px(12)).Height) + Dpi.Px(4);
            }
            int buttons = Dpi.Px(44);
            /* Окно всегда помещается на экран. Мало места — у текста полоса
             * прокрутки. */
            int maxHeight = Math.Max(Dpi.Px(240),
                Screen.FromPoint(Cursor.Position).WorkingArea.Height - Dpi.Px(48));
            // Title bar + 20 + text + 22 + 44 for the buttons + 20. When this exceeds maxHeight,
            // the window is capped and the text scrolls.
            ClientSize = new Size(width,
                Math.Min(maxHeight, DarkTitleBar.Height + Dpi.Px(20) + height
                    + Dpi.Px(22) + buttons + Dpi.Px(20)));

            DarkTitleBar.Apply(this, caption ?? "Autoformat", false);

            // Taken from the final ClientSize, so a capped window still shows the buttons 20 px
            // above its bottom edge.
            int buttonsY = ClientSize.Height - Dpi.Px(20) - buttons;

            /* Текст может быть длинным — прокручивается, чтобы оставить место под
             * кнопки. */
            var content = new GlassScrollPanel
            {
                Ground = Theme.Panel,
                Location = new Point(Pad, DarkTitleBar.Height + Dpi.Px(16)),
                Size = new Size(width - Pad * 2,
                    buttonsY - Dpi.Px(10) - (DarkTitleBar.Height + Dpi.Px(16))),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            };
            // The label keeps its full measured height, so when the panel is shorter the panel
            // scrolls.
            var label = new SmoothLabel
            {
                Text = body,
                Font = bodyFont,
                ForeColor = Theme.Text,
                Size = new Size(content.Width - Dpi.Px(12), height),
                BackColor = Theme.Panel,
            };
            content.Content.Controls.Add(label);
            Controls.Add(content);
            // Scrolling is set up only after the label is inside the panel and the panel is on the
            // form.
            content.SetupScroll();
            content.HookChildWheelEvents(content.Content);

            /* Ширина кнопок зависит от текста — кнопки расставляются справа налево. */
            int right = ClientSize.Width - Pad;

            // The accept button is always present, primary and rightmost; each AddButton returns
            // its width so the next button starts to its left.
            right -= AddButton(accept ?? "Хорошо", true, right, buttonsY, DialogResult.Yes);
            if (!string.IsNullOrEmpty(reject))
            {
                right -= Dpi.Px(10);
                right -= AddButton(reject, false, right, buttonsY, DialogResult.No);
            }
            if (!string.IsNullOrEmpty(third))
            {
                right -= Dpi.Px(10);
                // The third button's width is not subtracted because nothing is placed after it.
                AddButton(third, false, right, buttonsY, DialogResult.Cancel);
            }

            KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape)
                {
                    // Escape gives No when a reject button exists, otherwise Yes, so a one-button
                    // notice counts as acknowledged. With three buttons Escape still gives No, not
                    // Cancel.
                    DialogResult = string.IsNullOrEmpty(reject) ? DialogResult.Yes : DialogResult.No;
                    Close();
                }
                else if (e.KeyCode == Keys.Return)
                {
                    // Enter always accepts, whatever button has focus; KeyPreview lets the form
                    // see the key first.
                    DialogResult = DialogResult.Yes;
                    Close();
                }
            };
        }

        private int AddButton(string caption, bool primary, int right, int y, DialogResult answer)
        {
            var button = new RoundedActionButton(primary);
            button.Text = caption;
            int width;
            int captionWidth;
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
            using (Font f = AppFonts.UiPx(13f))
            {
                // The first measure uses a 13 px UI font with 34 px padding. The second measures
                // the caption in the button's own font with grid-fitted antialiasing.
                width = (int)Math.Ceiling(g.MeasureString(caption, f).Width) + Dpi.Px(34);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                captionWidth = (int)Math.Ceiling(g.MeasureString(caption, button.Font).Width);
            }
            // For example, a 60 px caption gives 94, which is raised to the 110 px minimum.
            width = Math.Max(Dpi.Px(110), width);
            /* Подпись должна помещаться без обрезания. */
            if (captionWidth + Dpi.Px(2) > width) width = captionWidth + Dpi.Px(24);
            button.SetBounds(right - width, y, width, Dpi.Px(38));
            button.Cursor = System.Windows.Forms.Cursors.Hand;
            button.Click += delegate { DialogResult = answer; Close(); };
            Controls.Add(button);
            button.BringToFront();
            return width;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Inset by half the pen width so the stroke stays inside the window bounds.
            int inset = Dpi.Line / 2;
            using (var path = Draw.RoundedRect(
                new Rectangle(inset, inset, Width - Dpi.Line, Height - Dpi.Line), Theme.RadiusPx))
            using (var pen = new Pen(Theme.Border, Dpi.Line))
            {
                g.DrawPath(pen, path);
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // If the call fails, the window keeps square corners.
            try { WinApi.TryEnableRoundedCorners(Handle, 2); } catch (Exception) { }
        }

        // -- удобные статические вызовы ----------------------------------------

        public static void Say(IWin32Window owner, string caption, string text, string button = null)
        {
            // The result is discarded; a notice only needs to be closed.
            Ask(owner, caption, text, button ?? "Хорошо", null);
        }

        public static bool Ask(IWin32Window owner, string caption, string text,
                               string accept, string reject)
        {
            try
            {
                using (var dialog = new DarkDialog(caption, text, accept, reject, null))
                {
                    // CenterParent has no parent to center on without an owner.
                    if (owner == null) dialog.StartPosition = FormStartPosition.CenterScreen;
                    // Only Yes counts; closing with No, Cancel or any other way returns false.
                    return Dialogs.Show(dialog, owner) == DialogResult.Yes;
                }
            }
            catch (Exception ex)
            {
                // Any exception while building or showing the dialog is logged and treated as a
                // refusal.
                WindowCapture.App.PerformanceLogger.Error("окна", "диалог «" + caption + "»", ex);
                return false;
            }
        }
    }
}
