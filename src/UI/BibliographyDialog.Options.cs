/*
 * Shows the settings for an automatically built reference list and saves them. The constructor
 * loads saved options for the work kind and turns each stored value into a list position. It
 * builds a caption and a combo box for count, age, style and order, plus one checkbox, and lays
 * them out with Relayout. Changing the style or order updates the layout and the closing hint. Go
 * writes the chosen positions back into a new options object, persists it and raises
 * Answered(true).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.Helpers;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    /// <summary>The options step: how many sources, how recent they may be, what they look like.</summary>
    internal sealed class BibliographyOptionsView : Panel
    {
        private readonly SmoothLabel heading;
        private readonly SmoothLabel note;
        private readonly List<SmoothLabel> captions = new List<SmoothLabel>();
        private readonly SmoothLabel hint;
        private readonly GlassScrollPanel fields;

        internal readonly DarkComboBox Count;
        internal readonly DarkComboBox Age;
        internal readonly DarkComboBox Style;
        internal readonly DarkComboBox Order;
        internal readonly DarkCheckBox Abbreviate;
        internal readonly RoundedActionButton Go;

        /// <summary>
        /// True when the saved count was not picked by the user, so the shown count is a suggestion
        /// based on the work kind.
        /// </summary>
        private bool suggested;
        /// <summary>
        /// Count position at load time; Go compares against it to tell whether the user kept the
        /// suggestion.
        /// </summary>
        private int suggestedIndex;

        private Action<bool> answer;
        internal event Action<bool> Answered { add { answer += value; } remove { answer -= value; } }

        internal BibliographyOptions Options { get; private set; }

        internal BibliographyOptionsView() : this(WorkKind.Unknown) { }
        internal BibliographyOptionsView(WorkKind kind)
        {
            BackColor = Theme.Panel;
            Padding = Dpi.Px(new Padding(18));
            Options = BibliographyOptions.FromSettings(kind);
            // Read before any combo exists, so it reflects only what was stored.
            suggested = !Options.CountChosen;

            heading = new SmoothLabel { Text = "Правила списка", Dock = DockStyle.Top, Height = Dpi.Px(34),
                ForeColor = Theme.Text, Font = AppFonts.AccentPx(13f, FontStyle.Bold) };

            fields = new GlassScrollPanel { Dock = DockStyle.Fill, Ground = Theme.Panel };
            Go = new RoundedActionButton(primary: true) { Dock = DockStyle.Bottom, Height = Dpi.Px(40), Text = "Подобрать литературу",
                AccessibleDescription = "Подобрать источники по теме работы с выбранными правилами" };

            note = Label("Источники ищутся по теме работы в каталоге Российской государственной библиотеки и в Crossref. Каждая запись собирается из каталога, а не придумывается. Выбор запомнится.",
                Theme.Muted, AppFonts.Ui(10f));
            // Nearest snaps a stored count onto the fixed list, so IndexOf always finds it; for a
            // stored 11 the result is 10 at position 2.
            Count = Choice("Сколько источников", new List<string>(Array.ConvertAll(Counts, c => "До " + c)),
                Array.IndexOf(Counts, Nearest(Counts, Options.Count)));
            // These five labels must stay in the same order as Ages, since a position in one is
            // read as a position in the other.
            Age = Choice("Не старше", new List<string> { "3 года", "5 лет", "7 лет", "10 лет", "15 лет" },
                Array.IndexOf(Ages, Nearest(Ages, Options.Years)));
            Style = Choice("Оформление записей", new List<string> { "ГОСТ Р 7.0.100-2018", "ГОСТ 7.1-2003" },
                Options.Style == "7.1-2003" ? 1 : 0);
            Order = Choice("Порядок в списке", new List<string> { "По первой ссылке", "По алфавиту" },
                Options.Alphabetical ? 1 : 0);

            Abbreviate = new DarkCheckBox { Text = "Сокращать города: М., СПб.", ForeColor = Theme.Text,
                Font = AppFonts.Ui(10.5f), Checked = Options.Abbreviate, AccessibleName = "Сокращать названия городов" };
            fields.Content.Controls.Add(Abbreviate);

            hint = Label("", Theme.Muted, AppFonts.Ui(9.5f));

            // Taken after Choice has set the position, so it holds the suggested count's position.
            suggestedIndex = Count.SelectedIndex;
            if (suggested)
                App.PerformanceLogger.Event("документ", "список литературы: число по типу работы «{0}» — {1}",
                    WorkKinds.Short(kind), Counts[Math.Max(0, suggestedIndex)]);

            // SyncAbbreviate runs first, because the checkbox state depends on the new style; the
            // hint text also depends on the style.
            Style.SelectedIndexChanged += delegate { SyncAbbreviate(); Relayout(); };
            // The hint wording depends on the order, so the layout and hint are rebuilt.
            Order.SelectedIndexChanged += delegate { Relayout(); };
            Go.Click += delegate
            {
                // Math.Max guards a cleared selection (-1) by falling back to the first value.
                // CountChosen stays false only while a suggested count is left untouched, so it
                // can keep following the work kind next time. Abbreviate is saved as false under
                // the second style, even though the checkbox shows checked there.
                Options = new BibliographyOptions
                {
                    Count = Counts[Math.Max(0, Count.SelectedIndex)],
                    Years = Ages[Math.Max(0, Age.SelectedIndex)],
                    Style = Style.SelectedIndex == 1 ? "7.1-2003" : "7.0.100",
                    Alphabetical = Order.SelectedIndex == 1,
                    CountChosen = !suggested || Count.SelectedIndex != suggestedIndex,
                    Abbreviate = Style.SelectedIndex != 1 && Abbreviate.Checked,
                };
                Options.Remember();
                App.PerformanceLogger.Event("документ", "список литературы: правила — {0}", Options);
                // Copying the delegate first means a handler removed between the check and the
                // call can't produce a null call.
                var a = answer; if (a != null) a(true);
            };

            // Adding the Fill panel before the Bottom and Top controls lets those claim their
            // edges before it takes what is left.
            Controls.Add(fields);
            Controls.Add(Go);
            Controls.Add(heading);
            fields.HookChildWheelEvents(fields.Content);
            fields.Resize += delegate { Relayout(); };
            SyncAbbreviate();
            Relayout();
        }

        internal static readonly int[] Counts = { 5, 8, 10, 12, 15, 20, 25, 30, 40 };
        internal static readonly int[] Ages = { 3, 5, 7, 10, 15 };

        /// <summary>
        /// Keeps the first value whose distance is strictly smaller, so ties go to the earlier
        /// entry; for 11 in Counts, 10 and 12 are both 1 away and 10 wins.
        /// </summary>
        private static int Nearest(int[] values, int wanted)
        {
            int best = values[0];
            foreach (int v in values) if (Math.Abs(v - wanted) < Math.Abs(best - wanted)) best = v;
            return best;
        }

        /// <summary>
        /// Labels are created without auto-size because Place sets their height from the wrapped
        /// text.
        /// </summary>
        private SmoothLabel Label(string text, Color ink, Font font)
        {
            var l = new SmoothLabel { Text = text, ForeColor = ink, Font = font, AutoSize = false };
            fields.Content.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Captions are appended in call order, and Relayout relies on that order to pair each
        /// caption with its box. A negative position becomes 0.
        /// </summary>
        private DarkComboBox Choice(string caption, List<string> items, int selected)
        {
            captions.Add(Label(caption, Theme.Text, AppFonts.Ui(10.5f)));
            var box = new DarkComboBox { AccessibleName = caption };
            box.Items.AddRange(items.ToArray());
            box.SelectedIndex = Math.Max(0, selected);
            fields.Content.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// The second style forces the checkbox on and locks it. Any other style restores the
        /// loaded options value, which discards an unsaved toggle.
        /// </summary>
        private void SyncAbbreviate()
        {
            bool gost71 = Style.SelectedIndex == 1;
            Abbreviate.Enabled = !gost71;
            if (gost71) Abbreviate.Checked = true;
            else Abbreviate.Checked = Options.Abbreviate;
        }

        internal void Relayout()
        {
            // Returns while the constructor is still running and the controls Relayout uses are
            // not all created yet.
            if (fields == null || hint == null) return;
            int width = Math.Max(Dpi.Px(120), fields.ClientSize.Width - Dpi.Px(8));
            int y = 0;
            Place(note, width, ref y, Dpi.Px(14));
            // Stacks captions and boxes from top to bottom. Each box is 30 px tall with a 12 px
            // gap (scaled), and y carries the running offset.
            foreach (var stack in new[] { Count, Age, Style, Order })
            {
                Place(captions[Array.IndexOf(new DarkComboBox[] { Count, Age, Style, Order }, stack)], width, ref y, Dpi.Px(4));
                stack.Bounds = new Rectangle(0, y, width, Dpi.Px(30));
                y += Dpi.Px(30) + Dpi.Px(12);
            }
            Abbreviate.Bounds = new Rectangle(0, y, width, Dpi.Px(28));
            y += Dpi.Px(28) + Dpi.Px(10);
            string tail = Order.SelectedIndex == 1
                ? "По алфавиту: сначала русские источники, затем иностранные. Уже стоящие в списке записи не переставляются: их номера есть в тексте, новые встанут после них."
                : "По первой ссылке (ГОСТ 7.32): номер записи — по месту первой ссылки на неё в тексте, записи без ссылок — в конце.";
            // The hint is rebuilt on every layout so it matches the current order and style.
            hint.Text = tail + (Style.SelectedIndex == 1 ? " ГОСТ 7.1-2003 — с «[Текст]» после заглавия." : "");
            Place(hint, width, ref y, 0);
            fields.SetupScroll();
        }

        private static void Place(SmoothLabel label, int width, ref int y, int gap)
        {
            // An empty label gets zero height, but the gap is still added. A non-empty one gets
            // the height it needs when wrapped to the given width.
            int h = string.IsNullOrEmpty(label.Text) ? 0 : label.GetPreferredSize(new Size(width, 0)).Height;
            label.Bounds = new Rectangle(0, y, width, h);
            y += h + gap;
        }
    }
}
