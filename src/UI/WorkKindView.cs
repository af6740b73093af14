/*
 * Three pieces of choice UI built from the app's own controls: WorkKindView asks for a kind of
 * work and can first offer to confirm a detected one, RulesView picks a rule set from the stored
 * templates or asks to load a new one, and LinkButton paints an underlined text link. Both panels
 * create every control once in the constructor inside a GlassScrollPanel's Content. They then set
 * tab order and stack the controls vertically in Relayout, which runs again on every resize of the
 * scroll panel. Each panel raises its Answered event at most once, through a guarded Answer
 * method.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.Helpers;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    /// <summary>
    /// A small reusable window: «Какая это работа?» — a button for each
    /// kind and one sentence of explanation beside each. «Не сейчас»
    /// closes without choosing. A detected kind asks to confirm:
    /// «Похоже на лабораторную — верно?» with a positive button.
    /// </summary>
    internal sealed class WorkKindView : Panel
    {
        private readonly GlassScrollPanel scroll;
        private readonly SmoothLabel question;
        private readonly SmoothLabel note;
        private readonly RoundedActionButton confirm;
        private readonly RoundedActionButton later;
        private readonly List<RoundedActionButton> options = new List<RoundedActionButton>();
        private readonly List<SmoothLabel> hints = new List<SmoothLabel>();
        private readonly WorkKind suggestion;
        /// <summary>
        /// Latches on the first Answer call, so later clicks on any button, or a direct Answer
        /// call, raise nothing.
        /// </summary>
        private bool answered;
        /// <summary>
        /// Recomputed through Dpi.Px on each read; used as the left edge and as each side margin in
        /// Relayout and Place.
        /// </summary>
        private static int M { get { return Dpi.Px(20); } }

        internal event Action<WorkKind> Answered;

        internal WorkKindView(WorkKind current, WorkKind suggestion)
        {
            this.suggestion = suggestion;
            BackColor = Theme.Panel;

            scroll = new GlassScrollPanel { Dock = DockStyle.Fill, Ground = Theme.Panel };
            Controls.Add(scroll);

            // Confirmation mode only when there is a real suggestion and no kind yet: current Lab
            // with suggestion Course gives the plain question and no confirm button.
            bool asking = suggestion != WorkKind.Unknown && current == WorkKind.Unknown;
            question = new SmoothLabel
            {
                Text = asking ? "Похоже на " + Accusative(suggestion) + " — верно?" : "Какая это работа?",
                ForeColor = Theme.Text, Font = AppFonts.AccentPx(13f, FontStyle.Bold), AutoSize = false
            };
            note = new SmoothLabel
            {
                Text = "От типа зависят проверка работы, введение и заключение, число источников, подготовка к защите и имя файла при сдаче. Тип сохранится в самом документе.",
                ForeColor = Theme.Muted, Font = AppFonts.Ui(9.5f), AutoSize = false
            };
            scroll.Content.Controls.Add(question);
            scroll.Content.Controls.Add(note);

            if (asking)
            {
                // Created only in confirmation mode; otherwise confirm stays null, and both the
                // tab-order code and Relayout check for that.
                confirm = new RoundedActionButton(true)
                {
                    Text = "Да, " + LowerFirst(WorkKinds.Short(suggestion)),
                    Height = Dpi.Px(38),
                    AccessibleName = "Да, это " + LowerFirst(WorkKinds.Title(suggestion))
                };
                confirm.Click += (s, e) => Answer(suggestion);
                scroll.Content.Controls.Add(confirm);
            }
            foreach (WorkKind kind in WorkKinds.All)
            {
                // Each Click lambda captures this per-iteration copy, so every button answers with
                // its own kind.
                WorkKind captureKind = kind;
                var button = new RoundedActionButton(false)
                {
                    Text = WorkKinds.Title(captureKind),
                    Height = Dpi.Px(38),
                    Selected = captureKind == current,
                    AccessibleName = WorkKinds.Title(captureKind),
                    AccessibleDescription = WorkKinds.Hint(captureKind) + (captureKind == current ? ". Выбран сейчас" : "")
                };
                button.Click += (s, e) => Answer(captureKind);
                var hint = new SmoothLabel
                {
                    Text = WorkKinds.Hint(captureKind),
                    ForeColor = Theme.Muted, Font = AppFonts.Ui(9f), AutoSize = false
                };
                options.Add(button);
                hints.Add(hint);
                scroll.Content.Controls.Add(button);
                scroll.Content.Controls.Add(hint);
            }
            later = new RoundedActionButton(false)
            {
                Text = current == WorkKind.Unknown ? "Не сейчас" : "Оставить как есть",
                Height = Dpi.Px(38),
                AccessibleDescription = "Тип не менять; всё работает как без типа работы"
            };
            // Both captions answer Unknown, so the listener cannot tell "not now" from "keep as
            // is" by the value alone.
            later.Click += (s, e) => Answer(WorkKind.Unknown);
            scroll.Content.Controls.Add(later);

            // Tab order follows the layout: confirm first if present, then the kinds in
            // WorkKinds.All order, then later; with N kinds, later gets N+1 when confirm exists
            // and N otherwise.
            int order = 0;
            if (confirm != null) confirm.TabIndex = order++;
            foreach (RoundedActionButton button in options) button.TabIndex = order++;
            later.TabIndex = order;
            // Runs after every child has been added to Content.
            scroll.HookChildWheelEvents(scroll.Content);
            scroll.Resize += (s, e) => Relayout();
            // The first layout runs here; after that, only a resize of the scroll panel or an
            // outside call re-stacks the controls.
            Relayout();
        }

        /// <summary>
        /// Returns the suggestion as passed in, even when no confirm button was shown for it.
        /// </summary>
        internal WorkKind Suggestion { get { return suggestion; } }

        /// <summary>
        /// The accusative phrase for a kind, for «Похоже на X — верно?».
        /// </summary>
        internal static string Accusative(WorkKind kind)
        {
            switch (kind)
            {
                case WorkKind.Lab:      return "лабораторную или практическую";
                case WorkKind.Practice: return "отчёт по практике";
                case WorkKind.Course:   return "курсовую";
                case WorkKind.Thesis:   return "дипломную работу (ВКР)";
                case WorkKind.Essay:    return "реферат или доклад";
                // Unknown, and any kind not listed, falls back to the generic word.
                default:                return "работу";
            }
        }

        private static string LowerFirst(string text)
        {
            // Null or empty text comes back unchanged.
            if (string.IsNullOrEmpty(text)) return text;
            // Acronyms stay as written: «диплома ВКР» would read oddly.
            if (text.Length > 1 && char.IsUpper(text[1])) return text;
            // A one-character string skips the acronym test and is lowercased; "Курсовая" becomes
            // "курсовая".
            return char.ToLowerInvariant(text[0]) + text.Substring(1);
        }

        internal void Answer(WorkKind kind)
        {
            if (answered) return;
            answered = true;
            // A local copy keeps the delegate from turning null between the check and the call if
            // a listener unsubscribes.
            Action<WorkKind> handler = Answered;
            if (handler != null) handler(kind);
        }

        internal void Relayout()
        {
            // Does nothing until both the scroll panel and the last button exist.
            if (scroll == null || later == null) return;
            // Width of the stacked controls: client width minus both margins, floored at 160
            // scaled units; with M of 20, a 300-wide client gives 260 and a 150-wide client gives
            // the 160 floor.
            int width = Math.Max(Dpi.Px(160), scroll.ClientSize.Width - M * 2);
            int y = Dpi.Px(16);
            Place(question, width, ref y, Dpi.Px(8));
            Place(note, width, ref y, Dpi.Px(14));
            if (confirm != null)
            {
                // The confirm button sits right under the note, with a larger 14 gap, before the
                // list of kinds.
                confirm.SetBounds(M, y, width, Dpi.Px(38));
                y += Dpi.Px(38) + Dpi.Px(14);
            }
            for (int index = 0; index < options.Count; index++)
            {
                // Each kind is a 38-high button, a 3 gap, then its hint label and a 10 gap, so
                // hints stay tight under their own button.
                options[index].SetBounds(M, y, width, Dpi.Px(38));
                y += Dpi.Px(38) + Dpi.Px(3);
                Place(hints[index], width, ref y, Dpi.Px(10));
            }
            // SetupScroll comes last so it sees the final bounds of every child.
            later.SetBounds(M, y + Dpi.Px(4), width, Dpi.Px(38));
            scroll.SetupScroll();
        }

        private static void Place(SmoothLabel label, int width, ref int y, int gap)
        {
            // The label's preferred height comes from wrapping at the given width; empty text gets
            // height zero but the gap is still added.
            int height = string.IsNullOrEmpty(label.Text) ? 0 : label.GetPreferredSize(new Size(width, 0)).Height;
            label.SetBounds(M, y, width, height);
            y += height + gap;
        }
    }

    /// <summary>
    /// «По каким правилам оформлять?» — pick which rules to apply:
    /// the national GOST default, one of the stored методички, or
    /// «Загрузить методичку…» to load a new one.
    /// </summary>
    internal sealed class RulesView : Panel
    {
        private readonly GlassScrollPanel scroll;
        private readonly SmoothLabel heading;
        private readonly SmoothLabel note;
        private readonly RoundedActionButton load;
        private readonly List<RoundedActionButton> options = new List<RoundedActionButton>();
        private bool answered;
        /// <summary>
        /// Bottom edge of the load button after the latest Relayout, in Content coordinates.
        /// </summary>
        internal int ContentBottom { get; private set; }
        private static int M { get { return Dpi.Px(20); } }

        /// <summary>The choice: "gost" for the default rules, "load" to load a new методичка, anything else is a template id.</summary>
        internal event Action<string> Answered;

        /// <param name="currentId">The id the document is already using (null = the default), drawn with the selection tint.</param>
        /// <param name="source">Where the current rules came from, shown in the note.</param>
        internal RulesView(string currentId, string source)
        {
            BackColor = Theme.Panel;
            scroll = new GlassScrollPanel { Dock = DockStyle.Fill, Ground = Theme.Panel };
            Controls.Add(scroll);

            heading = new SmoothLabel
            {
                Text = "По каким правилам оформлять?",
                ForeColor = Theme.Text, Font = AppFonts.AccentPx(13f, FontStyle.Bold), AutoSize = false
            };
            note = new SmoothLabel
            {
                ForeColor = Theme.Muted, Font = AppFonts.Ui(9.5f), AutoSize = false,
                Text = (string.IsNullOrEmpty(source) ? "" : "Сейчас правила взяты " + source + ". ") + "Правила применяются при «Оформить работу», в нормоконтроле и проверке перед сдачей. Выбор запоминается для этого документа."
            };
            scroll.Content.Controls.Add(heading);
            scroll.Content.Controls.Add(note);

            // The default option is created first, so it leads both the layout and the tab order,
            // and it is selected when currentId is null.
            RoundedActionButton gost = Option("gost", "По ГОСТу 7.32-2017", currentId == null);
            foreach (FormatTemplate template in TemplateStore.All())
                Option(template.Id, "Методичка: " + TemplateStore.Title(template), template.Id == currentId);
            load = new RoundedActionButton(false)
            {
                Text = "+ Загрузить методичку…",
                Height = Dpi.Px(38),
                AccessibleName = "Загрузить методичку",
                AccessibleDescription = "Разобрать методические указания из файла DOCX или PDF"
            };
            load.Click += (s, e) => Answer("load");
            scroll.Content.Controls.Add(load);
            // Options take tab stops in creation order, and the load button comes last.
            int order = 0;
            foreach (RoundedActionButton button in options) button.TabIndex = order++;
            load.TabIndex = order;
            scroll.HookChildWheelEvents(scroll.Content);
            scroll.Resize += (s, e) => Relayout();
            Relayout();
        }

        /// <summary>
        /// Adds the button to both the options list and Content, so creation order is layout and
        /// tab order.
        /// </summary>
        private RoundedActionButton Option(string id, string title, bool selected)
        {
            var button = new RoundedActionButton(false)
            {
                Text = title,
                Height = Dpi.Px(38),
                Selected = selected,
                AccessibleName = title,
                AccessibleDescription = selected ? "Выбрано сейчас" : ""
            };
            // The Click lambda captures this local, so each option answers with its own id.
            string answer = id;
            button.Click += (s, e) => Answer(answer);
            options.Add(button);
            scroll.Content.Controls.Add(button);
            return button;
        }

        internal void Answer(string choice)
        {
            if (answered) return;
            answered = true;
            Action<string> handler = Answered;
            if (handler != null) handler(choice);
        }

        internal void Relayout()
        {
            if (scroll == null || load == null) return;
            int width = Math.Max(Dpi.Px(160), scroll.ClientSize.Width - M * 2);
            int y = Dpi.Px(16);
            Place(heading, width, ref y, Dpi.Px(8));
            Place(note, width, ref y, Dpi.Px(14));
            // The template name can be long — shorten what is drawn (the
            // name itself stays whole in the accessible name).
            foreach (RoundedActionButton button in options)
            {
                // Shortening always starts from the full title kept in AccessibleName, never from
                // a Text already shortened by an earlier Relayout.
                string title = button.AccessibleName;
                string shown = title;
                // A screen graphics context lets text be measured without depending on the
                // button's own handle.
                using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
                {
                    graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    // The first pass cuts two characters and adds "…", a net loss of one; each
                    // later pass cuts the old "…" and one more character. It stops once the text
                    // fits within width minus 16, or once six characters or fewer remain, even if
                    // still too wide.
                    while (shown.Length > 6 && graphics.MeasureString(shown, button.Font).Width > width - Dpi.Px(16))
                        shown = shown.Substring(0, shown.Length - 2).TrimEnd() + "…";
                }
                button.Text = shown;
                button.SetBounds(M, y, width, Dpi.Px(38));
                y += Dpi.Px(38) + Dpi.Px(6);
            }
            // The load button sits 8 below the last option's 6 gap, setting it apart from the
            // list.
            load.SetBounds(M, y + Dpi.Px(8), width, Dpi.Px(38));
            // Read after SetBounds, so it reflects the current width's layout.
            ContentBottom = load.Bottom;
            scroll.SetupScroll();
        }

        private static void Place(SmoothLabel label, int width, ref int y, int gap)
        {
            int height = string.IsNullOrEmpty(label.Text) ? 0 : label.GetPreferredSize(new Size(width, 0)).Height;
            label.SetBounds(M, y, width, height);
            y += height + gap;
        }
    }

    /// <summary>
    /// A small text button drawn like an underlined link.
    /// </summary>
    internal sealed class LinkButton : Button
    {
        /// <summary>
        /// Quiet links use the muted and text colours instead of the accent.
        /// </summary>
        private readonly bool quiet;
        private bool hover;
        internal LinkButton(string text, bool quiet)
        {
            this.quiet = quiet;
            // User painting with double buffering means OnPaint draws the whole control, and every
            // resize repaints it.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Text = text;
            AccessibleName = text;
            AccessibleRole = AccessibleRole.Link;
            Font = AppFonts.Ui(9f);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Theme.Panel;
            Cursor = Cursors.Hand;
            TabStop = true;
            // GDI+ text rendering matches the DrawString in OnPaint and the MeasureString in
            // TextWidth.
            UseCompatibleTextRendering = true;
        }
        /// <summary>
        /// Measured width of the text, rounded up, plus 8 scaled units of padding, for sizing the
        /// button to its caption; null text measures as empty.
        /// </summary>
        internal int TextWidth
        {
            get
            {
                using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
                {
                    graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    return (int)Math.Ceiling(graphics.MeasureString(Text ?? "", Font).Width) + Dpi.Px(8);
                }
            }
        }
        /// <summary>
        /// Hover and focus changes each force a repaint, because the colour and focus rectangle
        /// depend on them.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            // Clearing with the parent's back colour lets the link blend into whatever holds it,
            // with Theme.Panel when there is no parent.
            graphics.Clear(Parent != null ? Parent.BackColor : Theme.Panel);
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            bool lit = hover || Focused;
            // A quiet link lights up on hover or focus; an accent link changes only on hover,
            // mixing the accent 0.4 toward the text colour.
            Color color = quiet ? (lit ? Theme.Text : Theme.Muted) : (hover ? Theme.Mix(Theme.Accent, Theme.Text, 0.4f) : Theme.Accent);
            // An underlined copy of the current font is created and disposed on each paint; a
            // single line, vertically centred, is cut with an ellipsis inside a 2-unit inset.
            using (Font under = new Font(Font, Font.Style | FontStyle.Underline))
            using (SolidBrush brush = new SolidBrush(color))
            using (StringFormat format = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                graphics.DrawString(Text ?? "", under, brush, new RectangleF(Dpi.Px(2), 0, Width - Dpi.Px(4), Height), format);
            // The focus rectangle is drawn only when the control has focus and focus cues are
            // shown, in the same colour as the text.
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(graphics, ClientRectangle, color, Theme.Panel);
        }
    }
}
