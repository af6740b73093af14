/*
 * Shows each found source as a numbered, checkable row before insertion, and lists sources that
 * already exist separately. The rows, the duplicate lines and the footer all sit in one scrolling
 * panel. Every check change calls Recount. Recount asks the plan for numbers that leave out the
 * unchecked items, relabels the rows, totals inserts and in-text citations, sets the button, then
 * calls Relayout. Go raises Answered(true). DroppedEntries then turns the unchecked rows into plan
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.Helpers;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    /// <summary>The pick step: every found source with a checkbox and its number, and what gets inserted.</summary>
    internal sealed class BibliographyPickView : Panel
    {
        private readonly BibliographyPlan plan;
        private readonly SmoothLabel heading;
        private readonly SmoothLabel intro;
        private readonly SmoothLabel footer;
        private readonly SmoothLabel dupCaption;
        private readonly List<Row> rows = new List<Row>();
        private readonly List<SmoothLabel> dupLines = new List<SmoothLabel>();
        private readonly GlassScrollPanel list;

        internal readonly RoundedActionButton Go;

        private Action<bool> answer;
        internal event Action<bool> Answered { add { answer += value; } remove { answer -= value; } }

        internal BibliographyPickView(BibliographyPlan plan)
        {
            this.plan = plan;
            BackColor = Theme.Panel;
            Padding = Dpi.Px(new Padding(18));

            heading = new SmoothLabel { Text = "Проверьте источники", Dock = DockStyle.Top, Height = Dpi.Px(34),
                ForeColor = Theme.Text, Font = AppFonts.AccentPx(13f, FontStyle.Bold) };
            list = new GlassScrollPanel { Dock = DockStyle.Fill, Ground = Theme.Panel };
            Go = new RoundedActionButton(primary: true) { Dock = DockStyle.Bottom, Height = Dpi.Px(40) };
            Go.Click += delegate { var a = answer; if (a != null) a(true); };

            // The intro says where entries will go: appended after the existing section, or in a
            // new section placed before the appendices or at the end.
            string where = plan.SectionExists
                ? "Дописываю в «" + plan.SectionHeading + "» после " + plan.ExistingEntries + " имеющихся записей."
                : "В работе нет списка источников — будет создан раздел «СПИСОК ИСПОЛЬЗОВАННЫХ ИСТОЧНИКОВ» " + (plan.BeforeAppendix ? "перед приложениями." : "в конце работы.");
            intro = Label(where + " Источники подобраны по каталогам по теме, а не прочитаны вами: снимите галочку у того, что к работе не подходит.",
                Theme.Muted, AppFonts.Ui(10f));

            foreach (var item in plan.Items)
            {
                // Duplicates get no checkbox row; they appear only in the read-only list below.
                if (item.Duplicate) continue;
                var row = new Row { Item = item };
                row.Check = new DarkCheckBox { Checked = true, AccessibleName = "Вставить источник: " + Short(item.Entry.Text, 60) };
                row.Number = Label("", Theme.Text, AppFonts.Ui(10.5f, FontStyle.Bold));
                row.Text = Label(item.Entry.Text ?? "", Theme.Text, AppFonts.Ui(10.5f));
                // The URL goes on its own line only when it is present and not already part of the
                // entry text (case-insensitive).
                string detail = string.IsNullOrEmpty(item.Entry.Url) || (item.Entry.Text ?? "").IndexOf(item.Entry.Url, StringComparison.OrdinalIgnoreCase) >= 0
                    ? "" : item.Entry.Url + "\r\n";
                detail += item.Citations == 0 ? "без ссылки в тексте" : "ссылок в тексте: " + item.Citations;
                row.Detail = Label(detail, Theme.Muted, AppFonts.Ui(9.5f));
                list.Content.Controls.Add(row.Check);
                // Equals this row's index once it is added, so the click handler can find its own
                // row without capturing the loop variable.
                int captured = rows.Count;
                row.Text.Cursor = Cursors.Hand;
                // Clicking the text flips the checkbox, which in turn raises CheckedChanged and so
                // Recount.
                row.Text.Click += delegate { rows[captured].Check.Checked = !rows[captured].Check.Checked; };
                row.Check.CheckedChanged += delegate { Recount(); };
                rows.Add(row);
            }

            if (plan.DuplicateCount > 0)
            {
                dupCaption = Label("Уже есть в списке — не дописываются:", Theme.Text, AppFonts.Ui(10f, FontStyle.Bold));
                foreach (var item in plan.Items)
                    if (item.Duplicate) dupLines.Add(Label("• " + Short(item.Entry.Text, 90) + " — № " + item.Number, Theme.Muted, AppFonts.Ui(9.5f)));
            }

            footer = Label("", Theme.Muted, AppFonts.Ui(9.5f));
            Controls.Add(list);
            Controls.Add(Go);
            Controls.Add(heading);
            list.HookChildWheelEvents(list.Content);
            list.Resize += delegate { Relayout(); };
            // Called last, because it writes to the footer and the button and calls Relayout,
            // which needs every label.
            Recount();
        }

        /// <summary>The entries of the sources the user unchecked.</summary>
        internal List<BibliographyEntry> DroppedEntries
        {
            get
            {
                var dropped = DroppedItems();
                return plan.EntriesToDrop(dropped);
            }
        }

        private List<BibliographyPlan.Item> DroppedItems()
        {
            var dropped = new List<BibliographyPlan.Item>();
            foreach (var row in rows)
                if (!row.Check.Checked) dropped.Add(row.Item);
            return dropped;
        }

        /// <summary>
        /// Null becomes empty, and text is trimmed before cutting; a 100-character entry with max
        /// 60 becomes 60 characters plus an ellipsis.
        /// </summary>
        private static string Short(string value, int max)
        {
            value = (value ?? "").Trim();
            return value.Length > max ? value.Substring(0, max) + "…" : value;
        }

        private SmoothLabel Label(string text, Color ink, Font font)
        {
            var l = new SmoothLabel { Text = text, ForeColor = ink, Font = font, AutoSize = false };
            list.Content.Controls.Add(l);
            return l;
        }

        /// <summary>Renumbers the checked rows and refreshes the footer and the button.</summary>
        internal void Recount()
        {
            var dropped = DroppedItems();
            // A number of zero or less means the row will not be inserted; it shows a dash and is
            // dimmed.
            var numbers = plan.NumbersWithout(dropped);
            int willInsert = 0, citations = 0;
            foreach (var row in rows)
            {
                int number = numbers[row.Item];
                row.Number.Text = number > 0 ? number + "." : "—";
                row.Text.ForeColor = number > 0 ? Theme.Text : Theme.Muted2;
                if (number > 0) { willInsert++; citations += row.Item.Citations; }
            }
            // A duplicate's citations count unless an unchecked item has the same number. Each
            // number is counted only once, even if several duplicates share it.
            var seenCitation = new HashSet<int>();
            var droppedNumbers = new HashSet<int>();
            foreach (var item in dropped) droppedNumbers.Add(item.Number);
            foreach (var dup in plan.Items)
                if (dup.Duplicate && !droppedNumbers.Contains(dup.Number) && seenCitation.Add(dup.Number))
                    citations += dup.Citations;

            footer.Text = "Ссылок [N] в тексте работы будет расставлено: " + citations
                + (plan.CitationsMissed > 0 ? " (ещё " + plan.CitationsMissed + " — абзац не найден, запись останется без ссылки)." : ".");
            // Three cases: some rows to insert; none to insert but citations to place; or nothing,
            // which disables the button.
            Go.Text = willInsert > 0 ? "Вставить выбранные: " + willInsert
                : citations > 0 ? "Только расставить ссылки" : "Нечего вставлять";
            Go.Enabled = willInsert > 0 || citations > 0;
            Go.AccessibleName = Go.Text;
            Relayout();
        }

        internal void Relayout()
        {
            if (list == null || footer == null) return;
            int width = Math.Max(Dpi.Px(140), list.ClientSize.Width - Dpi.Px(8));
            int marker = Dpi.Px(22), numberWidth = Dpi.Px(30);
            // The text column starts after the checkbox, a 6 px gap and the number column: 22 + 6
            // + 30 = 58 px at 100% scaling.
            int indent = marker + Dpi.Px(6) + numberWidth;
            int y = 0;
            Place(intro, 0, width, ref y, Dpi.Px(14));
            foreach (var row in rows)
            {
                int top = y;
                row.Check.Bounds = new Rectangle(0, top, marker, Dpi.Px(26));
                row.Number.Bounds = new Rectangle(marker + Dpi.Px(6), top + Dpi.Px(3), numberWidth, Dpi.Px(22));
                // Text starts 3 px below the row top, level with the number label.
                y = top + Dpi.Px(3);
                Place(row.Text, indent, width - indent, ref y, Dpi.Px(2));
                Place(row.Detail, indent, width - indent, ref y, Dpi.Px(12));
                // Makes a row at least as tall as the checkbox plus 8 px, so a short entry can't
                // overlap the next row.
                y = Math.Max(y, top + Dpi.Px(26) + Dpi.Px(8));
            }
            // The duplicate block exists only when the plan reported duplicates.
            if (dupCaption != null)
            {
                Place(dupCaption, 0, width, ref y, Dpi.Px(4));
                foreach (var line in dupLines) Place(line, 0, width, ref y, Dpi.Px(2));
                y += Dpi.Px(10);
            }
            Place(footer, 0, width, ref y, 0);
            list.SetupScroll();
        }

        private static void Place(SmoothLabel label, int left, int width, ref int y, int gap)
        {
            int h = string.IsNullOrEmpty(label.Text) ? 0 : label.GetPreferredSize(new Size(width, 0)).Height;
            label.Bounds = new Rectangle(left, y, width, h);
            y += h + gap;
        }

        /// <summary>
        /// Links one plan item to the controls that show it. Recount and DroppedItems go through
        /// the rows to read and update both.
        /// </summary>
        private sealed class Row
        {
            public BibliographyPlan.Item Item;
            public DarkCheckBox Check;
            public SmoothLabel Number;
            public SmoothLabel Text;
            public SmoothLabel Detail;
        }
    }
}
