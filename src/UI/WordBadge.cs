using System;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.Helpers;
using WindowCapture.Native;

namespace WindowCapture.UI
{
    /// <summary>
    /// Значок Autoformat у заголовка окна Word: круглая метка слева от кнопок окна, щелчок
    /// открывает панель документа (<see cref="WordPanel"/>).
    /// </summary>
    internal sealed class WordBadge : Form
    {
        /// <summary>Класс главного окна Word.</summary>
        public const string WordClass = "OpusApp";

        private readonly IntPtr word;

        internal WordBadge(IntPtr word)
        {
            this.word = word;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Theme.Accent;
            Cursor = Cursors.Hand;
            Text = "Autoformat";
            Size = new Size(Dpi.Px(26), Dpi.Px(26));
            Draw.ClipWindow(this, Dpi.Px(13));
            Click += delegate { WordPanel.Open(null); };
            Place();
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>У правого края заголовка Word, левее трёх системных кнопок окна.</summary>
        internal void Place()
        {
            Rectangle w = WinApi.GetWindowRectangle(word);
            if (w.Width <= 0) return;
            Location = new Point(w.Right - Dpi.Px(150) - Width - Dpi.Px(8), w.Top + Dpi.Px(6));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Theme.Accent);
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (Font f = AppFonts.AccentPx(12f, FontStyle.Bold))
            using (SolidBrush b = new SolidBrush(Theme.OnAccent))
            using (StringFormat c = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                e.Graphics.DrawString("A", f, b, ClientRectangle, c);
        }
    }
}
