/*
 * Builds two panels for format guidelines. A strip of three buttons passes a fixed command string
 * to the caller's run callback. A library screen lists the templates from TemplateStore in an
 * owner-drawn ListBox and shows the selected one's summary in a read-only TextBox; each of the two
 * sits in its own GlassScrollPanel. Choosing stores the selection and raises Answered. FitContent
 * resizes both inner controls to their hosts' widths and to the text height, then resets
 * scrolling; it runs on host resize and on every change of selection.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.Helpers;

namespace WindowCapture.UI
{
    /// <summary>
    /// Панель методичек: список сохранённых, оформление по методичке и добавление новой из DOCX/PDF.
    /// </summary>
    internal sealed class GuidelinesControl : Panel
    {
        internal readonly RoundedActionButton Library = new RoundedActionButton(false);
        internal readonly RoundedActionButton Apply = new RoundedActionButton(false);
        internal readonly RoundedActionButton Add = new RoundedActionButton(false);
        private readonly ToolTip tips = new ToolTip();

        internal GuidelinesControl(Action<string> run)
        {
            BackColor = Theme.Panel; Height = Dpi.Px(38);
            Library.Text = "≡"; Library.AccessibleName = "Сохранённые методички";
            Add.Text = "+"; Add.AccessibleName = "Добавить методичку";
            Apply.Text = "Оформить по методичке"; Apply.AccessibleName = Apply.Text;
            Apply.Font = AppFonts.AccentPx(10.5f);
            // Each button only forwards its command string; the caller decides what each string
            // does.
            Library.Click += delegate { run("templates"); }; Apply.Click += delegate { run("methodformat"); }; Add.Click += delegate { run("guidelines"); };
            tips.SetToolTip(Library, "Посмотреть и выбрать сохранённую методичку");
            tips.SetToolTip(Add, "Добавить методичку из DOCX или PDF");
            Controls.AddRange(new Control[] { Library, Apply, Add });
            Resize += delegate { Arrange(); };
            Arrange();
        }
        private void Arrange()
        {
            // Library and Add are square-ish at the edges, and Apply fills the space between with
            // gaps of 2. At a width of 300 and unit scale: Library spans 0–34, Apply 36–264, Add
            // 266–300.
            int s = Dpi.Px(34);
            Library.SetBounds(0, 0, s, Height);
            Apply.SetBounds(Dpi.Px(36), 0, Math.Max(Dpi.Px(60), Width - Dpi.Px(72)), Height);
            Add.SetBounds(Math.Max(0, Width - s), 0, s, Height);
        }
        protected override void Dispose(bool disposing) { if (disposing) tips.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>
    /// Экран просмотра сохранённых методичек: у списка и деталей свои области прокрутки.
    /// </summary>
    internal sealed class TemplateLibrary : Panel
    {
        /// <summary>
        /// In this class it is raised only with true, after a template has been stored as selected.
        /// </summary>
        internal event Action<bool> Answered;

        private readonly ListBox list;
        private readonly TextBox details;
        private readonly GlassScrollPanel listHost;
        private readonly GlassScrollPanel detailsHost;
        private readonly RoundedActionButton choose;
        /// <summary>
        /// Kept in the same order as list.Items, so a list index maps straight to a template.
        /// </summary>
        private readonly System.Collections.Generic.List<Models.FormatTemplate> items;

        internal TemplateLibrary()
        {
            BackColor = Theme.Panel; Padding = Dpi.Px(new Padding(18));
            items = Models.TemplateStore.All();

            var title = new SmoothLabel { Text = "Сохранённые методички", Dock = DockStyle.Top, Height = Dpi.Px(34), ForeColor = Theme.Text, Font = AppFonts.AccentPx(13f, FontStyle.Bold) };
            // The cap keeps the row height within the 255 that ListBox.ItemHeight accepts.
            int itemH = Math.Min(255, Dpi.Px(48));
            // At least one row high, even when empty. With 3 rows of 48 the content is 144 and the
            // host 154; with 5 rows it is 240 and the host stops at 180, so the list scrolls.
            int listContentH = Math.Max(itemH, items.Count * itemH);
            listHost = new GlassScrollPanel { Dock = DockStyle.Top, Height = Math.Min(Dpi.Px(180), listContentH + Dpi.Px(10)), Ground = Theme.Field };
            detailsHost = new GlassScrollPanel { Dock = DockStyle.Fill, Ground = Theme.Panel };
            // IntegralHeight is off so the list keeps the exact height given, not one rounded to
            // whole rows.
            list = new ListBox { Height = listContentH, IntegralHeight = false, BorderStyle = BorderStyle.None, BackColor = Theme.Field, ForeColor = Theme.Text, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = itemH, Font = AppFonts.AccentPx(11f), AccessibleName = "Список сохранённых методичек" };
            foreach (var t in items) list.Items.Add(Models.TemplateStore.Title(t));
            list.DrawItem += delegate (object sender, DrawItemEventArgs e)
            {
                // Index is -1 when the list has no items.
                if (e.Index < 0) return;
                bool selected = (e.State & DrawItemState.Selected) != 0;
                using (var b = new SolidBrush(selected ? Theme.Hover : Theme.Field)) e.Graphics.FillRectangle(b, e.Bounds);
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                using (var b = new SolidBrush(selected ? Theme.Accent : Theme.Text))
                using (var format = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                    e.Graphics.DrawString(list.Items[e.Index].ToString(), list.Font, b, new RectangleF(e.Bounds.X + Dpi.Px(10), e.Bounds.Y, e.Bounds.Width - Dpi.Px(20), e.Bounds.Height), format);
                e.DrawFocusRectangle();
            };
            details = new TextBox { ReadOnly = true, Multiline = true, BorderStyle = BorderStyle.None, BackColor = Theme.Panel, ForeColor = Theme.Muted, Font = AppFonts.Ui(10f), ScrollBars = ScrollBars.None, AccessibleName = "Требования выбранной методички" };
            choose = new RoundedActionButton(true) { Dock = DockStyle.Bottom, Height = Dpi.Px(40), Text = "Использовать эту методичку", Enabled = false };
            choose.Click += delegate
            {
                // Guard for the case where no row is selected.
                if (list.SelectedIndex < 0) return;
                Models.TemplateStore.Select(items[list.SelectedIndex].Id);
                if (Answered != null) Answered(true);
            };
            list.SelectedIndexChanged += delegate
            {
                var t = list.SelectedIndex < 0 ? null : items[list.SelectedIndex];
                choose.Enabled = t != null;
                // The details text joins the title, the summary and the source file, separated by
                // blank lines.
                details.Text = t == null ? "Нет сохранённых методичек. Вернитесь назад и нажмите «+» рядом с оформлением по методичке." : Models.TemplateStore.Title(t) + "\r\n\r\n" + t.Summary() + "\r\n\r\nИсточник: " + t.SourceFile;
                FitContent();
            };
            listHost.Content.Controls.Add(list);
            detailsHost.Content.Controls.Add(details);
            listHost.HookChildWheelEvents(listHost.Content); detailsHost.HookChildWheelEvents(detailsHost.Content);
            // Docking lays out the last-added control first. So the title takes the top, the list
            // host sits under it, the button takes the bottom and the details fill the rest.
            Controls.Add(detailsHost); Controls.Add(choose); Controls.Add(listHost); Controls.Add(title);
            listHost.Resize += delegate { FitContent(); }; detailsHost.Resize += delegate { FitContent(); };
            var sel = Models.TemplateStore.Selected();
            // Preselects the stored current template, or the first row when none matches, since
            // FindIndex's -1 becomes 0. Setting the index raises SelectedIndexChanged, which fills
            // the details.
            list.SelectedIndex = items.Count == 0 ? -1 : Math.Max(0, items.FindIndex(delegate (Models.FormatTemplate t) { return sel != null && t.Id == sel.Id; }));
            // With no items the index stays -1 and no change event fires, so the empty message is
            // set here.
            if (items.Count == 0) details.Text = "Нет сохранённых методичек. Вернитесь назад и нажмите «+» рядом с оформлением по методичке.";
            FitContent();
        }

        private void FitContent()
        {
            if (list == null || details == null) return;
            // Widths leave a small margin inside each host, but never go below 80.
            list.Width = Math.Max(Dpi.Px(80), listHost.ClientSize.Width - Dpi.Px(8));
            details.Width = Math.Max(Dpi.Px(80), detailsHost.ClientSize.Width - Dpi.Px(10));
            details.Location = new Point(0, Dpi.Px(8));
            // Measures the wrapped text with unlimited height, using TextBox-style layout so the
            // height matches what the box shows.
            int textHeight = System.Windows.Forms.TextRenderer.MeasureText(details.Text, details.Font, new System.Drawing.Size(details.Width - Dpi.Px(4), int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height;
            details.Height = Math.Max(Dpi.Px(60), textHeight + Dpi.Px(12));
            // Called last, once both inner controls have their new sizes.
            listHost.SetupScroll(); detailsHost.SetupScroll();
        }
    }
}
