/*
 * Shows the result of a formatting check as a control: a summary line, a line of facts, a preface,
 * a scrolling list of findings grouped under section headings, a section of notes on what was not
 * checked, and a status line. The constructor builds every child once; Relayout then positions the
 * header labels from the top, the buttons and status from the bottom, and lets the list take the
 * space between them before stacking the entries inside it. Clicking a finding that has a place
 * passes it to NormControl.Reveal, and the outcome appears in the status line. The optional
 * buttons raise Answered, with a guard that lets it fire only once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using WindowCapture.Helpers;
using WindowCapture.Integration;

namespace WindowCapture.UI
{
    // Отчёт нормоконтроля: итог, замечания по разделам (щелчок по замечанию
    // выделяет его место в Word) и что не проверялось. В окне отчёта внизу
    // «Закрыть» и, если есть что исправить оформлением, «Исправить оформление»;
    // экран сдачи показывает отчёт без них — у него своя кнопка «К проверке».
    internal sealed class NormControlView : Control
    {
        /// <summary>
        /// Raised once, with true for «Исправить оформление» and false for «Закрыть».
        /// </summary>
        internal event Action<bool> Answered;

        /// <summary>
        /// Kept for Reveal, which needs result.Document.
        /// </summary>
        private readonly NormControl.Result result;
        private readonly SmoothLabel summary, details, preface, status;
        private readonly GlassScrollPanel list;
        private readonly List<Control> entries = new List<Control>();   // заголовки разделов, замечания, заметки — по порядку
        private readonly RoundedActionButton fix, close;
        /// <summary>
        /// Set by the first Answer so that later clicks don't raise Answered again.
        /// </summary>
        private bool answered;
        /// <summary>
        /// Marker put in the Tag of section headings, so Relayout can tell them from note labels,
        /// which are also SmoothLabels, and add space above them.
        /// </summary>
        private static readonly object HeadTag = new object();

        /// <summary>
        /// Left and right margin for the header labels, the buttons and the list entries.
        /// </summary>
        private static int M { get { return Dpi.Px(20); } }
        private static int ButtonH { get { return Dpi.Px(34); } }

        /// <summary>
        /// Shows the buttons by default.
        /// </summary>
        internal NormControlView(NormControl.Result report) : this(report, true) { }

        /// <summary>
        /// answers — show the «Закрыть» / «Исправить оформление» buttons that raise Answered.
        /// </summary>
        internal NormControlView(NormControl.Result result, bool answers)
        {
            this.result = result;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Panel;
            ForeColor = Theme.Text;
            Font = AppFonts.Ui(9f);

            // Summary colour: Danger when there is any error, Warn when there are only remarks,
            // Good otherwise.
            summary = Label(result.Summary(), AppFonts.Accent(12f),
                result.Errors > 0 ? Theme.Danger : result.Remarks > 0 ? Theme.Warn : Theme.Good);
            var facts = new List<string>();
            if (!string.IsNullOrEmpty(result.DocumentName)) facts.Add("«" + result.DocumentName + "»");
            facts.Add(result.Rules);
            if (result.Pages > 0) facts.Add(NormControl.Plural(result.Pages, "страница", "страницы", "страниц"));
            facts.Add("проверено абзацев: " + result.Checked + " из " + result.Paragraphs);
            // Seconds with one decimal in Russian culture, so 2300 ms shows as "2,3 с".
            facts.Add((result.ElapsedMs / 1000.0).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " с");
            details = Label(string.Join(" · ", facts.ToArray()), AppFonts.Ui(8.5f), Theme.Muted);
            preface = Label(result.Preface ?? "", AppFonts.Ui(8.5f), Theme.Warn);
            bool places = result.Findings.Exists(f => f.HasPlace);
            // The hint appears only when at least one finding can be revealed; otherwise the
            // status is empty and takes no height.
            status = Label(places ? "Щёлкните замечание — его место выделится в Word. Документ отчёт не меняет." : "",
                AppFonts.Ui(8.5f), Theme.Muted);
            list = new GlassScrollPanel { Ground = Theme.Panel };

            // Замечания уже отсортированы по разделам: заголовок — при смене раздела.
            string category = null;
            foreach (NormControl.Finding f in result.Findings)
            {
                if (f.Category != category)
                {
                    category = f.Category;
                    // The count covers every finding of that category in the whole list, e.g.
                    // three findings in one section give a heading ending in "· 3"; a null
                    // category is titled "Прочее".
                    int count = result.Findings.FindAll(x => x.Category == category).Count;
                    entries.Add(Head((category ?? "Прочее") + " · " + count));
                }
                var row = new FindingRow(f);
                // The handler reads the finding from the clicked row itself.
                row.Click += (sender, e) => Reveal(((FindingRow)sender).Finding);
                entries.Add(row);
            }
            // The "not checked" section is added only when there are notes.
            if (result.Notes.Count > 0)
            {
                entries.Add(Head("Не проверялось"));
                foreach (string note in result.Notes) entries.Add(Label("• " + note, AppFonts.Ui(8.5f), Theme.Muted));
            }
            foreach (Control c in entries) list.Content.Controls.Add(c);
            // Hooks the children's wheel events, so scrolling works while the pointer is over a
            // row.
            list.HookChildWheelEvents(list.Content);

            Controls.Add(summary);
            Controls.Add(details);
            Controls.Add(preface);
            Controls.Add(list);
            Controls.Add(status);
            // Without answers, close and fix stay null, and Relayout then reserves no button area.
            if (answers)
            {
                close = new RoundedActionButton(false) { Text = "Закрыть", AccessibleName = "Закрыть отчёт" };
                close.Click += (sender, e) => Answer(false);
                Controls.Add(close);
                // Исправлять оформлением есть что, только если такие замечания нашлись.
                if (result.Findings.Exists(f => f.Formatting))
                {
                    fix = new RoundedActionButton(true)
                    {
                        Text = "Исправить оформление",
                        AccessibleName = "Исправить оформление",
                        AccessibleDescription = "Оформить документ по тем же правилам и проверить снова",
                    };
                    fix.Click += (sender, e) => Answer(true);
                    Controls.Add(fix);
                }
            }
        }

        private void Answer(bool yes)
        {
            if (answered) return;
            answered = true;
            // The handler is copied to a local so the null check and the call see the same
            // delegate.
            Action<bool> done = Answered;
            if (done != null) done(yes);
        }

        // Выделяет место замечания в Word; ответ Reveal — в строку состояния.
        private void Reveal(NormControl.Finding f)
        {
            // Findings without a place ignore clicks.
            if (!f.HasPlace) return;
            string problem = NormControl.Reveal(result.Document, f);
            // Reveal returns null on success, which gives e.g. "Выделено в Word, стр. 5. Документ
            // не изменён."; otherwise its message is shown in Warn colour.
            status.Text = problem ?? "Выделено в Word" + (f.Page > 0 ? ", стр. " + f.Page : "") + ". Документ не изменён.";
            status.ForeColor = problem != null ? Theme.Warn : Theme.Muted;
            // The status text may now wrap to a different height, which moves the list's bottom
            // edge.
            Relayout();
        }

        private static SmoothLabel Label(string text, Font font, Color ink)
        {
            // AutoSize is off because Relayout measures and sizes every label itself.
            return new SmoothLabel { Text = text, Font = font, ForeColor = ink, BackColor = Theme.Panel, AutoSize = false };
        }

        private static SmoothLabel Head(string text)
        {
            var head = Label(text.ToUpperInvariant(), AppFonts.Ui(7.5f, FontStyle.Bold), Theme.Muted);
            head.Tag = HeadTag;
            return head;
        }

        /// <summary>
        /// Height of text wrapped to width, measured the way SmoothLabel draws it; 0 for no text.
        /// </summary>
        internal static int TextHeight(string text, Font font, int width)
        {
            // Empty text gives 0, so an empty preface or status collapses along with its gap.
            if (string.IsNullOrEmpty(text)) return 0;
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                return (int)Math.Ceiling(g.MeasureString(text, font, Math.Max(1, width)).Height) + Dpi.Px(1);
            }
        }

        private static int Place(Control label, int y, int width, int gap)
        {
            int h = TextHeight(label.Text, label.Font, width);
            label.SetBounds(M, y, width, h);
            // Returns the y for the next label; the gap is added only when the label has height.
            return y + h + (h > 0 ? gap : 0);
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }

        /// <summary>
        /// Only clears the background; every child paints itself.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) { e.Graphics.Clear(Theme.Panel); }

        internal void Relayout()
        {
            // Skips calls that arrive before the list exists or while the control has no size.
            if (list == null || Width <= 0 || Height <= 0) return;
            // W is the content width between the margins, at least 120px.
            int W = Math.Max(Dpi.Px(120), Width - M * 2);
            int y = Dpi.Px(16);
            y = Place(summary, y, W, Dpi.Px(4));
            y = Place(details, y, W, Dpi.Px(8));
            y = Place(preface, y, W, Dpi.Px(8));

            // The bottom margin is 18px with buttons and 8px without.
            int bottom = close != null ? Height - Dpi.Px(18) : Height - Dpi.Px(8);
            if (close != null)
            {
                // Две кнопки рядом, если подписи влезают в половину ширины, иначе одна над другой.
                int each = (W - Dpi.Px(10)) / 2;
                // With Close alone, it spans the full width.
                if (fix == null) close.SetBounds(M, bottom - ButtonH, W, ButtonH);
                else if (TextRenderer.MeasureText(fix.Text, fix.Font).Width + Dpi.Px(20) <= each)
                {
                    close.SetBounds(M, bottom - ButtonH, each, ButtonH);
                    fix.SetBounds(M + W - each, bottom - ButtonH, each, ButtonH);
                }
                else
                {
                    // When stacked, Fix is at the bottom and Close sits 8px above it.
                    fix.SetBounds(M, bottom - ButtonH, W, ButtonH);
                    close.SetBounds(M, fix.Top - Dpi.Px(8) - ButtonH, W, ButtonH);
                }
                bottom = close.Top - Dpi.Px(8);
            }
            int statusH = TextHeight(status.Text, status.Font, W);
            status.SetBounds(M, bottom - statusH, W, statusH);
            // The status gets a gap above it only when it has text, so an empty status leaves the
            // list reaching the buttons.
            if (statusH > 0) bottom = status.Top - Dpi.Px(8);
            // The list spans the whole control width; its entries are inset by M inside it
            // instead. Its height is at least 40px.
            list.SetBounds(0, y, Width, Math.Max(Dpi.Px(40), bottom - y));

            int inner = Math.Max(Dpi.Px(100), list.Width - M * 2);
            int top = 0;
            foreach (Control c in entries)
            {
                var row = c as FindingRow;
                // Заголовок раздела отбит от предыдущих замечаний.
                if (top > 0 && ReferenceEquals(c.Tag, HeadTag)) top += Dpi.Px(8);
                if (row != null)
                {
                    // Fit sets the row's size for this width before it is placed, and top
                    // continues from the row's new Bottom.
                    row.Fit(inner);
                    row.Location = new Point(M, top);
                    top = row.Bottom + Dpi.Px(6);
                }
                else
                {
                    int h = TextHeight(c.Text, c.Font, inner);
                    c.SetBounds(M, top, inner, h);
                    top += h + Dpi.Px(4);
                }
            }
            list.SetupScroll();
            Invalidate();
        }

        /// <summary>
        /// One finding: a severity dot, the message, and a muted line with the page and the
        /// quote. A finding with a place in the text shows a hand cursor and is revealed on click.
        /// </summary>
        private sealed class FindingRow : Control
        {
            /// <summary>
            /// Exposed so the click handler in the outer view can pass it to Reveal.
            /// </summary>
            internal readonly NormControl.Finding Finding;
            /// <summary>
            /// The muted second line, built once from the severity, page, quote and formatting
            /// flag.
            /// </summary>
            private readonly string where;
            /// <summary>
            /// Owned by the row: replaced whenever Font changes and disposed with the row.
            /// </summary>
            private Font small;
            private RectangleF textBox, whereBox;

            internal FindingRow(NormControl.Finding finding)
            {
                Finding = finding;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Theme.Panel;
                Font = AppFonts.Ui(9f);
                var parts = new List<string>();
                parts.Add(finding.Severity);
                if (finding.Page > 0) parts.Add("стр. " + finding.Page);
                if (!string.IsNullOrEmpty(finding.Quote)) parts.Add("«" + finding.Quote + "»");
                if (finding.Formatting) parts.Add("исправит оформление");
                where = string.Join(" · ", parts.ToArray());
                Cursor = finding.HasPlace ? Cursors.Hand : Cursors.Default;
                AccessibleRole = AccessibleRole.ListItem;
                AccessibleName = finding.Message;
                AccessibleDescription = where;
                MakeFont();
            }

            private void MakeFont()
            {
                Font old = small;
                // 90% of the row font; the old font is disposed only after the new one exists.
                small = new Font(Font.FontFamily, Font.Size * 0.9f, FontStyle.Regular, Font.Unit);
                if (old != null) old.Dispose();
            }

            protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); MakeFont(); }

            private static int TextLeft { get { return Dpi.Px(26); } }
            private static int Pad { get { return Dpi.Px(9); } }

            internal void Fit(int width)
            {
                // Text column width is the row width minus the 26px left inset and 12px on the
                // right, at least 40px.
                int w = Math.Max(Dpi.Px(40), width - TextLeft - Dpi.Px(12));
                // A null message is measured as " " so the row still keeps one line of height.
                textBox = new RectangleF(TextLeft, Pad, w, TextHeight(Finding.Message ?? " ", Font, w));
                whereBox = new RectangleF(TextLeft, textBox.Bottom + Dpi.Px(2), w, TextHeight(where, small, w));
                // Row height is the bottom of the second line plus Pad, so the padding is equal
                // above and below.
                Size = new Size(width, (int)Math.Ceiling(whereBox.Bottom) + Pad);
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.Clear(Theme.Panel);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Draw.FillRounded(g, Theme.Field, ClientRectangle, Theme.RadiusPx);
                float mark = Dpi.PxF(9f);
                // Centres the severity dot vertically on the first line of the message.
                float markTop = textBox.Top + (Font.GetHeight(g) - mark) / 2f;
                using (var dot = new SolidBrush(Finding.IsError ? Theme.Danger : Theme.Warn))
                    g.FillEllipse(dot, Dpi.PxF(10f), markTop, mark, mark);
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                using (var ink = new SolidBrush(Theme.Text)) g.DrawString(Finding.Message ?? "", Font, ink, textBox);
                using (var ink = new SolidBrush(Theme.Muted)) g.DrawString(where, small, ink, whereBox);
            }

            protected override void Dispose(bool disposing)
            {
                // Disposes the smaller font this row created; the inherited Font is left to the
                // base class.
                if (disposing && small != null) { small.Dispose(); small = null; }
                base.Dispose(disposing);
            }
        }
    }
}
