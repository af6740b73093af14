/*
 * Shows a modal dialog for entering assignment text, built from a small factory of themed buttons,
 * labels and text boxes. The constructor preloads the given text with normalized line breaks and
 * enables "Разобрать" only while the trimmed text has at least 30 characters. Each button sets
 * DialogResult before closing, and the caller reads the edited text through Value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.Helpers;
using WindowCapture.Native;

namespace WindowCapture.UI
{
    /// <summary>
    /// Диалог ввода текста задания. Кнопка «Разобрать» доступна, когда введено
    /// не меньше 30 значимых символов.
    /// </summary>
    internal sealed class AssignmentTextDialog : Form
    {
        private readonly TextBox box;

        /// <summary>
        /// Reads the text box directly, so it returns the current edited text with CRLF line
        /// breaks.
        /// </summary>
        public string Value { get { return box.Text; } }

        public AssignmentTextDialog(string text)
        {
            AppIcon.Apply(this);
            Shown += delegate { AppFonts.ApplyAccent(this); };
            Text = "Текст задания — Autoformat";
            AutoScaleMode = AutoScaleMode.None;
            Font = AppFonts.AccentPx(12);
            DarkTitleBar.Apply(this, "Текст задания", true);
            BackColor = Theme.Panel;
            ForeColor = Theme.Text;
            Size = Dpi.Px(new Size(640, 520));
            MinimumSize = Dpi.Px(new Size(460, 360));
            ScreenGeometry.FitToWorkArea(this);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            var layout = new TableLayoutPanel(){ Dock = DockStyle.Fill, Padding = Dpi.Px(new Padding(16)), ColumnCount = 1, RowCount = 3 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi.Px(44)));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi.Px(44)));
            layout.Controls.Add(AssignmentUi.Label("Вставьте условие задания целиком: цель, порядок выполнения, что показать в отчёте.", Theme.Muted), 0, 0);
            box = AssignmentUi.Text(true, 60000);
            box.AcceptsReturn = true;
            // Null becomes empty. CRLF is first collapsed to LF so the second replace does not
            // double it: "a\r\nb\nc" becomes "a\nb\nc", then "a\r\nb\r\nc".
            box.Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
            box.AccessibleName = "Текст задания";
            layout.Controls.Add(box, 0, 1);
            var btns = new FlowLayoutPanel(){Dock=DockStyle.Fill, FlowDirection=FlowDirection.RightToLeft};
            // DialogResult is set before Close so ShowDialog returns OK to the caller.
            var ok = AssignmentUi.Button("Разобрать", delegate { DialogResult = DialogResult.OK; Close(); }, Dpi.Px(150), true);
            btns.Controls.Add(ok);
            btns.Controls.Add(AssignmentUi.Button("Отмена", delegate { DialogResult = DialogResult.Cancel; Close(); }, Dpi.Px(100)));
            layout.Controls.Add(btns, 0, 2);
            Controls.Add(layout);
            // With "  abc  " the trimmed length is 3, so the button stays disabled.
            box.TextChanged += delegate { ok.Enabled = box.Text.Trim().Length >= 30; };
            // The text was assigned before the handler was attached, so the initial state must be
            // computed here.
            ok.Enabled = box.Text.Trim().Length >= 30;
            // Focuses the box and puts the caret after the preloaded text.
            Shown += delegate { box.Focus(); box.SelectionStart = box.TextLength; };
            // Sets DWM window attribute 20 to the 4-byte value 1 once a handle exists. Any
            // exception is ignored so the dialog still opens.
            HandleCreated += delegate { try { int dark = 1; WinApi.DwmSetWindowAttribute(Handle, 20, ref dark, 4); } catch { } };
        }
    }

    internal static class AssignmentUi
    {
        public static Button Button(string text, Action click, int width, bool primary = false)
        {
            var b = new RoundedActionButton(primary){ Text=text, Width=width, Height=Dpi.Px(32), Margin=Dpi.Px(new Padding(3)) };
            b.Click += delegate { click(); };
            return b;
        }

        /// <summary>
        /// The width is the larger of the text measured in the 13 px UI font plus 26 px and in the
        /// accent font plus 12 px, with a 64 px floor. For example, measurements of 90 and 100 give
        /// max(116, 112) = 116.
        /// </summary>
        public static Button FitButton(string text, Action click, bool primary = false)
        {
            int width;
            // A zero handle yields a screen Graphics, so measuring does not need a created
            // control.
            using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                using (var ui = AppFonts.UiPx(13)) width = (int)Math.Ceiling(g.MeasureString(text, ui).Width) + Dpi.Px(26);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                using (var sample = AppFonts.Accent(9, primary ? FontStyle.Bold : FontStyle.Regular))
                        width = Math.Max(width, (int)Math.Ceiling(g.MeasureString(text, sample).Width) + Dpi.Px(12));
            }
            return Button(text, click, Math.Max(Dpi.Px(64), width), primary);
        }

        public static Label Label(string text, Color color) { return new SmoothLabel { Text=text, ForeColor=color, BackColor=Theme.Panel, Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleLeft };
        }

        /// <summary>
        /// Vertical scroll bars appear only on multiline boxes. MaxLength caps typed input.
        /// </summary>
        public static TextBox Text(bool multiline, int max) { return new TextBox { Multiline=multiline, MaxLength=max, BackColor=Theme.Field, ForeColor=Theme.Text, BorderStyle=BorderStyle.FixedSingle, Dock=DockStyle.Fill, ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None }; }
    }
}
