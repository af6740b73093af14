/*
 * Reads an open Word document through the Com helper and builds a checklist of what still has to
 * be done before the work is handed in. Run takes a text snapshot of the content and splits it
 * into paragraphs. It records the title, contents, heading and listing ranges, plus anchors that
 * map text offsets back to document offsets. The checks (title, contents, captions, sources,
 * sections, numbering, empty sections, template leftovers, comments and highlights) read that
 * shared Pass state and each adds at most one Item to a Report, whose Places Show later reveals in
 * Word, finding them by text when only a needle and hint are known. Classify sorts items by who
 * can fix them and prices AI work with EstimateUnits, while RunNorm or NormStopped completes the
 * pending formatting item afterwards. Fix and FixAuto apply the automatic actions: refreshing or
 * inserting the contents list, and Renumber, which gathers every caption first, refuses mixed
 * cases and writes new numbers into captions and references.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using WindowCapture.App;
using WindowCapture.Models;

namespace WindowCapture.Integration
{
    /// <summary>
    /// «Проверка перед сдачей» — ГОСТ 7.32, раздел 6.4: «осуществляет внутренний контроль текста и
    /// иллюстраций с точки зрения наличия в них логических, фактических, стилистических, орфографических
    /// и грамматических ошибок». Это чтение документа, не изменение: для работ, написанных в других
    /// программах, и для текста, уже вставленного в Word без разбора.
    ///
    /// <para><b>Находится только воспроизводимое</b>: факт есть в документе (нет раздела, устарело
    /// содержание, рисунок без подписи, остался «Введите название»). Качество текста — смысл, орфография,
    /// тема — это работа студента и его научного руководителя, программа такие замечания не выдумывает.</para>
    /// </summary>
    public static class ReadyCheck
    {
        /// <summary>
        /// Severity of a checklist item. Finished checks produce Good, Warn or Bad. Pending marks
        /// the formatting item until RunNorm fills it. Classify gives Remedy.None to Good, Pending
        /// and Info items and never offers them a fix.
        /// </summary>
        public enum Level { Good, Warn, Bad, Pending, Info }

        /// <summary>Что с пунктом можно сделать.</summary>
        public enum Remedy
        {
            /// <summary>Это не проблема: делать нечего.</summary>
            None,
            /// <summary>Программа исправит сама: обновить содержание, перенумеровать рисунки.</summary>
            Auto,
            /// <summary>Целый раздел — напишет ИИ по теме, после подтверждения.</summary>
            Ai,
            /// <summary>Только вручную. <b>Программа не пишет работу за студента.</b></summary>
            Human
        }

        /// <summary>
        /// Stable item codes. Guard writes one of these onto every item it adds, overwriting
        /// whatever the check set, and Report.Find, RunNorm and NormStopped look the formatting
        /// item up by CodeNorm, so the visible titles can change freely.
        /// </summary>
        public const string CodeTitle = "title", CodeToc = "toc", CodeFigures = "figures",
            CodeTables = "tables", CodeSources = "sources", CodeEmpty = "empty",
            CodeLeftovers = "leftovers", CodeMarks = "marks", CodeNorm = "norm", CodeSections = "sections",
            CodeNumbering = "numbering", CodeReview = "review";

        /// <summary>Что пункт умеет сделать сам: у каждого пункта своё действие.</summary>
        public const string ActionUpdateToc = "toc.update", ActionInsertToc = "toc.insert",
            ActionRenumberFigures = "figures.renumber", ActionRenumberTables = "tables.renumber",
            ActionOpenNorm = "norm.open", ActionRunNorm = "norm.run";

        /// <summary>Ключи того, что может сделать ИИ.</summary>
        public const string AiIntro = "intro", AiConclusion = "conclusion", AiBibliography = "bibliography",
            AiReview = "review", AiDefense = "defense";

        /// <summary>
        /// Characters per token in EstimateUnits: 20000 characters of work text count as 5000 input
        /// tokens.
        /// </summary>
        internal const double CharsPerToken = 4.0;

        /// <summary>
        /// Upper bound on the places a check collects for one item; Add and the place loops stop at
        /// this count, so a document with hundreds of matches still gives a short list to step
        /// through.
        /// </summary>
        private const int MaxPlaces = 40;

        /// <summary>
        /// Whole-paragraph figure caption: «Рисунок» or «Рис.» followed by a number such as 3 or
        /// 2.4. Group 2 is the number and group 3 is the rest, which Captions and Renumber test for
        /// a lowercase start to reject running text like «рисунок 2 показывает». Singleline lets
        /// the rest span line breaks.
        /// </summary>
        private static readonly Regex FigureCaptionRe =
            new Regex(@"^(Рисунок|Рис\.)\s*(\d+(?:\.\d+)?)(.*)$", RegexOptions.Singleline);
        /// <summary>
        /// Same shape for tables, with the number in group 1 and the rest in group 2; unlike the
        /// figure pattern it needs at least one whitespace character between the word and the
        /// number.
        /// </summary>
        private static readonly Regex TableCaptionRe =
            new Regex(@"^Таблица\s+(\d+(?:\.\d+)?)(.*)$", RegexOptions.Singleline);
        /// <summary>
        /// Continuation headers repeat a table's number on later pages, so table captions matching
        /// this are skipped and never counted as duplicate numbers.
        /// </summary>
        private static readonly Regex ContinuationRe =
            new Regex(@"^(Продолжение|Окончание)\s+таблицы\s+\d", RegexOptions.IgnoreCase);
        /// <summary>
        /// In-text figure reference: a word starting with «рис» not preceded by a letter, the first
        /// number in group 1 and an optional tail of further numbers joined by commas, «и» or
        /// dashes in group 2. For «рисунки 1, 3–5» group 1 is «1» and group 2 is «, 3–5».
        /// </summary>
        internal static readonly Regex FigureRefRe =
            new Regex(@"(?<!\p{L})рис(?:унок|унк\p{L}*|\.)?\s*(\d+(?:\.\d+)?)"
                    + @"((?:\s*(?:,|\bи\b|–|—|-)\s*\d+(?:\.\d+)?)*)",
                RegexOptions.IgnoreCase);
        /// <summary>
        /// Table counterpart of FigureRefRe with the «табл» stem, same groups: «таблицы 2 и 4»
        /// gives «2» and « и 4».
        /// </summary>
        internal static readonly Regex TableRefRe =
            new Regex(@"(?<!\p{L})табл(?:иц\p{L}*|\.)?\s*(\d+(?:\.\d+)?)"
                    + @"((?:\s*(?:,|\bи\b|–|—|-)\s*\d+(?:\.\d+)?)*)",
                RegexOptions.IgnoreCase);
        /// <summary>
        /// Square-bracket citation of at most 60 characters on one line with no nested brackets;
        /// CiteNumbers then decides whether its inside is a source reference at all.
        /// </summary>
        private static readonly Regex CiteRe = new Regex(@"\[([^\[\]\r\n]{1,60})\]");
        /// <summary>
        /// Bibliography entry numbering: one to three digits, a dot or closing parenthesis, then a
        /// non-space character, as in «12. Title» or «3) Title». Group 1 feeds the order check in
        /// CheckSources.
        /// </summary>
        private static readonly Regex EntryNumberRe = new Regex(@"^(\d{1,3})\s*[.)]\s*\S");

        /// <summary>
        /// Pairs a label shown to the user with a culture-invariant regex; the label goes both into
        /// the item message and into every place label for that pattern.
        /// </summary>
        private static KeyValuePair<string, Regex> Leftover(string name, string pattern)
        {
            return new KeyValuePair<string, Regex>(name,
                new Regex(pattern, RegexOptions.CultureInvariant));
        }

        /// <summary>
        /// Что остаётся от шаблона и от полей Word и чего в обычном тексте не пишут.
        /// </summary>
        private static readonly KeyValuePair<string, Regex>[] Leftovers = new[]
        {
            Leftover("метка шаблона", @"%[A-Za-zА-Яа-яЁё_][A-Za-zА-Яа-яЁё0-9_]{2,30}%"),
            Leftover("подсказка шаблона", @"\[\s*Введите[^\]\r\n]{0,60}\]?"),
            Leftover("подсказка поля", "Щ[её]лкните\\s+(или\\s+коснитесь\\s+)?здесь,?\\s+чтобы\\s+ввести\\s+текст"
                + @"|Click\s+(or\s+tap\s+)?here\s+to\s+enter\s+text"),
            Leftover("заполнитель «ХХХ»", @"(?<![\p{L}\d])Х{3,}(?!\p{L})|(?<!\d)20[ХX]{2}(?![\p{L}\d])"),
            Leftover("«Lorem ipsum»", @"(?i)lorem\s+ipsum"),
            Leftover("сломанная ссылка Word", @"Ошибка!\s*Источник ссылки не найден"
                + @"|Error!\s*Reference source not found"),
            Leftover("сломанная закладка Word", @"Ошибка!\s*Закладка не определена|Error!\s*Bookmark not defined"),
            Leftover("сломанная нумерация Word", @"Ошибка!\s*Не указана последовательность"
                + @"|Error!\s*No sequence specified"),
            Leftover("пустые кавычки", @"«\s*»")
        };

        /// <summary>
        /// Monospaced fonts ReadCode searches for; text set in any of them is treated as a listing
        /// and left out of caption, reference, citation and leftover checks.
        /// </summary>
        private static readonly string[] CodeFonts = { "Courier New", "Consolas", "Courier",
            "Lucida Console", "Cascadia Code", "Cascadia Mono", "PT Mono", "JetBrains Mono" };

        /// <summary>
        /// Lowercase stems matched by substring against lowercased text, so inflected forms also
        /// hit. LooksLikeTitle, CheckTitle and SecondTitle each need an institution stem together
        /// with a role word.
        /// </summary>
        private static readonly string[] Institutions = { "министерств", "университет", "институт", "колледж",
            "академи", "техникум", "училищ", "кафедр", "факультет", "школ" };
        /// <summary>
        /// Role stems for the same test; at least one of these must occur next to an institution
        /// stem for text to count as a title page.
        /// </summary>
        private static readonly string[] Roles = { "выполнил", "проверил", "руководител", "студент",
            "обучающ", "принял", "преподавател", "исполнител" };
        /// <summary>
        /// Finds a topic phrase whose quotes enclose nothing but whitespace, such as «на тему “ ”»;
        /// CheckTitle turns a match into a Bad item.
        /// </summary>
        private static readonly Regex EmptyTopicRe = new Regex(@"(на\s+тему|тема(\s+работы)?)\s*:?\s*[«""“]\s*[»""”]",
            RegexOptions.IgnoreCase);
        private static readonly Regex TitleGroupRe = new Regex(
            @"(?<!\p{L})групп[аыеу]\s*[:№]?\s*([A-Za-zА-Яа-яЁё0-9][A-Za-zА-Яа-яЁё0-9\-–./_\x1e\u2011]{0,15})",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Профиль студента — для сверки группы на титуле.
        /// </summary>
        internal static Func<StudentProfile> Profile = () => CourseStore.Load().Profile;

        /// <summary>
        /// Weak reference to the last report passed to Classify; LatestFor reads it, and it does
        /// not keep the report alive once nothing else holds it.
        /// </summary>
        private static WeakReference latest;

        // ------------------------------------------------------------- результат

        public sealed class Place
        {
            /// <summary>
            /// Start and End of -1 mean the position is not known yet; Show then calls Locate,
            /// which searches for Needle beginning near Hint and writes the found bounds back here.
            /// </summary>
            public int Start = -1;  // доказано документом
            public int End = -1;
            public string Needle;   // дано текстом: доказываем поиском
            public int Hint;        // где искать сначала, по документу
            /// <summary>
            /// Shown next to the place; Show also prefixes it with «ready.» to build the finding
            /// code it passes to NormControl.Reveal, and RunNorm stores finding messages here.
            /// </summary>
            public string Label;
        }

        /// <summary>
        /// One checklist row. Checks return it without Code; Guard sets Code and a default Title,
        /// and Classify later derives Remedy from Level, Action and the Ai keys.
        /// </summary>
        public sealed class Item
        {
            public string Code;     // сверка, а не перевод: код, не заголовок
            public string Title;
            public string Message;
            public Level Level;
            /// <summary>Действие кнопкой пункта, один код.</summary>
            public string Action;
            public string ActionText;  // подпись кнопки
            /// <summary>Кто это исправит: программа, ИИ или сам студент.</summary>
            public Remedy Remedy;
            /// <summary>Что у пункта умеет сделать ИИ: ключ и подпись кнопки.</summary>
            public readonly List<KeyValuePair<string, string>> Ai = new List<KeyValuePair<string, string>>();
            /// <summary>
            /// Places the user can jump to; some carry document positions directly, others only a
            /// needle and a hint that Locate resolves on demand.
            /// </summary>
            public readonly List<Place> Places = new List<Place>();
            /// <summary>Для пункта «оформление»: отчёт нормоконтроля целиком.</summary>
            public NormControl.Result Norm;

            public override string ToString()
            {
                return Level + " " + Code + ": " + Message;
            }
        }

        /// <summary>Одна работа для ИИ с её оценкой в единицах.</summary>
        public sealed class AiNeed
        {
            /// <summary>Ключ работы для ИИ.</summary>
            public string Key;
            /// <summary>То же самое, но человеку в кнопке.</summary>
            public string Title;
            public int Count;       // сколько не хватает, для пункта «источники», иначе 0
            public int Units;       // оценка стоимости
            public Item Item;       // пункт, который это просит

            public override string ToString()
            {
                return Key + " «" + Title + "» ≈" + Units;
            }
        }

        /// <summary>Итог проверки документа.</summary>
        public sealed class Report
        {
            /// <summary>
            /// Items in the order Run adds them: title, contents, figures, tables, sources,
            /// sections, numbering, empty sections, leftovers, marks, then the pending formatting
            /// item. A check returning null adds nothing.
            /// </summary>
            public readonly List<Item> Items = new List<Item>();
            public readonly List<AiNeed> AiNeeds = new List<AiNeed>();
            /// <summary>На сколько источников до обычного числа для вида работы.</summary>
            public int SourcesNeeded;
            /// <summary>
            /// Filled by ReadTitleZone and read by DetectKind and CheckTitle; it is never null, but
            /// may be a fallback slice when no title page was confirmed.
            /// </summary>
            public string TitleText = "";
            /// <summary>
            /// The Word document object the report belongs to; LatestFor compares it by reference
            /// and RunNorm hands it to NormControl.Check.
            /// </summary>
            public object Document;
            public string DocumentName;
            public string FullName;
            public bool Saved;
            public WorkKind Kind = WorkKind.Unknown;
            /// <summary>
            /// Page count from Word; ReadTitleZone tries the first page as a title only when this
            /// is at least 2.
            /// </summary>
            public int Pages;
            /// <summary>
            /// Length of the whole snapshot text; Classify passes it to EstimateUnits for every AI
            /// need.
            /// </summary>
            public int Characters;
            public int Headings;
            /// <summary>
            /// Caption counts from CheckCaptions without orphaned captions; Sources is the number
            /// of entries under the bibliography heading.
            /// </summary>
            public int Figures;
            public int Tables;
            public int Sources;
            public long ElapsedMs;

            /// <summary>
            /// Each read builds a new list filtered by the remedy Classify assigned; before
            /// Classify runs every item has Remedy.None, so both lists are empty.
            /// </summary>
            public List<Item> Auto
            {
                get { return Items.FindAll(i => i.Remedy == Remedy.Auto); }
            }

            public List<Item> Human
            {
                get { return Items.FindAll(i => i.Remedy == Remedy.Human); }
            }

            /// <summary>
            /// First item with the code or null; Run adds each code at most once, so the first
            /// match is the only one.
            /// </summary>
            public Item Find(string code)
            {
                return Items.Find(i => i.Code == code);
            }

            public int Count(Level level)
            {
                return Items.FindAll(i => i.Level == level).Count;
            }

            /// <summary>
            /// Ready only with no Bad and no Warn items; Pending and Info are ignored. With 0 Bad
            /// and 3 Warn the text is «Почти готово: » plus the remark count worded by
            /// NormControl.Plural; any Bad puts the bad count first.
            /// </summary>
            public string Summary()
            {
                int bad = Count(Level.Bad), warn = Count(Level.Warn);
                if (bad == 0 && warn == 0) return "Готово к сдаче";
                if (bad == 0) return "Почти готово: " + NormControl.Plural(warn, "замечание", "замечания", "замечаний");
                return "Нужно поправить: " + bad
                     + (warn > 0 ? " · " + NormControl.Plural(warn, "замечание", "замечания", "замечаний") : "");
            }
        }

        /// <summary>Итог перенумерации подписей и ссылок.</summary>
        public sealed class RenumberResult
        {
            /// <summary>
            /// Captions is how many captions were found, Changed how many typed caption numbers
            /// were rewritten, References how many reference numbers were rewritten, Skipped how
            /// many references were left untouched because field text shifted positions.
            /// </summary>
            public int Captions, Changed, References, Skipped;
            /// <summary>
            /// True when the captions are Word sequence fields and Renumber updated all document
            /// fields instead of editing caption text.
            /// </summary>
            public bool Fields;
            /// <summary>
            /// Non-null means Renumber refused before making any edit; Fix returns this text as the
            /// failure reason.
            /// </summary>
            public string Problem;

            /// <summary>
            /// A refusal wins over the counts; with nothing changed and no fields updated the
            /// numbering is reported as already in order.
            /// </summary>
            public string Summary(bool tables)
            {
                if (Problem != null) return Problem;
                if (Changed == 0 && References == 0 && !Fields)
                    return (tables ? "Таблицы" : "Рисунки") + " уже пронумерованы по порядку";
                string text = "Перенумеровано: " + NormControl.Plural(Changed, "подпись", "подписи", "подписей")
                    + ", " + NormControl.Plural(References, "ссылка", "ссылки", "ссылок");
                if (Fields) text += ", поля Word обновлены";
                if (Skipped > 0) text += ". Не тронуто (поле внутри ссылки): " + Skipped;
                return text;
            }
        }

        // ------------------------------------------------------------ внутреннее

        private sealed class Para
        {
            public int S, E;        // [S, E), включая разделитель абзаца CR
            public string Raw;      // С метками: место в документе — вот оно
            public string Text;     // Без меток: этим проверяем смысл
            /// <summary>
            /// Whitespace-collapsed, uppercased form of Text used for heading, section-name and
            /// contents comparisons.
            /// </summary>
            public string Norm;
            public bool Skip, Title, Code, Picture;
            /// <summary>Своё место в списке абзацев.</summary>
            public int Index;
            public int Level;      // 0..9, у заголовков Word
            /// <summary>
            /// Set by ReadHeadings when a Word outline heading was matched to this paragraph;
            /// PlaceOf then uses the heading's exact document range instead of a text search.
            /// </summary>
            public Heading Heading;
        }

        /// <summary>
        /// A heading as Word's outline-level search reported it, with its document range and level,
        /// before it is tied to a paragraph of the snapshot.
        /// </summary>
        private sealed class Heading
        {
            public int Start, End;  // в документе
            public int Level;
            public string Text;
            public string Norm;
            /// <summary>
            /// Paragraph this heading was matched to, or null when no paragraph with the same
            /// normalized text followed the previous match.
            /// </summary>
            public Para Para;
        }

        /// <summary>
        /// A known pair of positions: Str in Pass.Text and Doc in the Word document. DocHint
        /// converts any text offset starting from the nearest anchor at or before it, so each added
        /// anchor improves the estimates after it.
        /// </summary>
        private sealed class Anchor
        {
            public int Str, Doc;
        }

        /// <summary>
        /// All state of one Run: snapshot text, paragraphs, skip and code ranges, anchors and
        /// headings. The reading steps fill it in a fixed order; the checks then read it, and
        /// CheckCaptions and CheckSources also write counts into R.
        /// </summary>
        private sealed class Pass
        {
            public readonly object Doc;
            public readonly Report R = new Report();
            public string Text = "";
            public readonly List<Para> Paras = new List<Para>();
            public readonly List<int[]> SkipStr = new List<int[]>();   // содержание, оглавления иллюстраций
            public readonly List<int[]> SkipDoc = new List<int[]>();   // то же, в документе
            public readonly List<int[]> CodeStr = new List<int[]>();   // где выделен код
            public readonly List<Anchor> Anchors = new List<Anchor>();
            /// <summary>
            /// Prefix counts of '\a': Bells[i] is how many occur before text offset i, so the count
            /// between two offsets is one subtraction. The array has Text.Length + 1 entries.
            /// </summary>
            public int[] Bells;
            public readonly List<Heading> Headings = new List<Heading>();
            /// <summary>
            /// Level range and position of the first Word contents table; the defaults 1 to 3 stay
            /// when there is none, and TocStr stays -1 when its text was not found in the snapshot.
            /// </summary>
            public int TocLower = 3, TocUpper = 1, TocStr = -1, TocStart, TocEnd;
            /// <summary>
            /// End of the title page as a text offset and as a document offset; both stay 0 when no
            /// title page was established.
            /// </summary>
            public int TitleEndStr, TitleEndDoc;
            /// <summary>
            /// True whenever the program's title bookmark exists, even when its range does not
            /// start at 0 and therefore gave no title end.
            /// </summary>
            public bool TitleByMark;
            /// <summary>
            /// Text of the first Word contents table, or null without one; MarkManualContents and
            /// CheckToc branch on that null.
            /// </summary>
            public string TocText;
            /// <summary>
            /// Lines of a typed contents list; filled only when at least two lines followed its
            /// heading.
            /// </summary>
            public readonly List<Para> ManualTocLines = new List<Para>();
            public Para ManualTocHead;
            /// <summary>
            /// Picture-like floating shapes among the first 100 shapes; DocEnd is the end of the
            /// content range and bounds every Find loop.
            /// </summary>
            public int FloatingPictures, DocEnd;
            public Pass(object doc) { Doc = doc; R.Document = doc; }
        }

        /// <summary>
        /// A caption from the snapshot: the number as written plus the chapter and index parsed
        /// from it. «2.3» gives Chapter 2 and Index 3, «4» gives Chapter 0 and Index 4.
        /// </summary>
        private sealed class Caption
        {
            public Para Para;
            public string Number;
            public int Chapter, Index;
        }

        // ------------------------------------------------------------------ запуск

        public static bool IsSafeFix(string action)
        {
            // Actions that rework a part that already exists: updating contents and renumbering.
            // Inserting a contents list is not in this set, though Classify still treats it as
            // Auto.
            return action == ActionUpdateToc
                || action == ActionRenumberFigures || action == ActionRenumberTables;
        }

        // ----------------------------------------------------------- оценка запроса

        /// <summary>
        /// Оценка запроса к ИИ в единицах — по числу токенов входа и вывода.
        /// </summary>
        public static int EstimateUnits(string key, int characters)
        {
            // Without a count the bibliography branch assumes 20 missing sources.
            return EstimateUnits(key, characters, 0);
        }

        /// <summary>
        /// Lower bound for a price range: a bibliography request may cost as little as 1 unit,
        /// every other key returns the same value as the upper estimate, and UnitsText then shows
        /// one number.
        /// </summary>
        public static int EstimateUnitsLow(string key, int characters, int count)
        {
            return key == AiBibliography ? 1 : EstimateUnits(key, characters, count);
        }

        public static string UnitsText(int low, int high)
        {
            // «3–7 ед.» when low is positive and below high, otherwise «≈7 ед.»; equal bounds or a
            // zero low show only the high value.
            return low > 0 && low < high ? low + "–" + high + " ед." : "≈" + high + " ед.";
        }

        public static int EstimateUnits(string key, int characters, int count)
        {
            // Text length is held to 0..220000 characters, so very long documents stop raising the
            // estimate beyond that size.
            double text = Math.Max(0, Math.Min(characters, 220000));
            double units;
            if (key == AiBibliography)
            {
                // Sources to find are the given count or 20; slots add 20 and are kept between 45
                // and 70. 10 missing gives 45 slots, 60 missing gives 70.
                int missingSources = count > 0 ? count : 20;
                int slots = Math.Min(70, Math.Max(45, missingSources + 20));
                // Вход — не больше 20000 знаков текста работы.
                double inputTokens = characters > 0
                    ? Math.Min(text, 20000d) / CharsPerToken : 20000d / CharsPerToken;
                // Worked example, 100000 characters and count 10: input 20000 / 4 = 5000 tokens,
                // output 45 × 60 + 1600 = 4300, plus 45 × 40 = 1800 gives 11100 tokens; units 1500
                // + 16650 = 18150, which the return turns into 8.
                double outputTokens = slots * 60 + 1200 + 400;
                double tokens = inputTokens + outputTokens + slots * 40;
                units = 1500 + tokens * 1.5;
            }
            else
            {
                // Длинный текст разбирается кусками, и каждый кусок добавляет свою долю токенов.
                int pieces = text > 46000 ? (int)Math.Ceiling(text / 44000d) : 0;
                // Pieces start only above 46000 characters: 100000 gives ceil(100000 / 44000) = 3
                // pieces and input 25000 + 7500 + 7500 = 40000 tokens. The second piece term is
                // capped at 13000, reached from 6 pieces on.
                double inputTokens = text / CharsPerToken + pieces * 2500 + Math.Min(pieces * 2500, 13000);
                // Review and defense reserve more output and scale the total; every other key adds
                // 1200. With 40000 input tokens an intro costs ceil(41200 / 2500) = 17 units and a
                // review ceil(66750 / 2500) = 27.
                if (key == AiReview) units = (inputTokens + 4500) * 1.5;
                else if (key == AiDefense) units = (inputTokens + 6000) * 1.25;
                else units = inputTokens + 1200;
            }
            // One unit per 2500 of the weighted count, rounded up, never below 1.
            return Math.Max(1, (int)Math.Ceiling(units / 2500d));
        }

        /// <summary>
        /// Документ уже открыт — иначе читать нечего. Исключения свои у каждого пункта: один сломанный
        /// не отменяет остальные.
        /// </summary>
        public static Report Run(object doc, WorkKind kind, Action<string> progress)
        {
            // Only a missing document aborts the run; past this point failures of single steps are
            // logged by Step and failures of checks become Warn items through Guard.
            if (doc == null) throw new ArgumentNullException("doc");
            var sw = Stopwatch.StartNew();
            var p = new Pass(doc);
            Say(progress, "Читаю документ…");
            p.R.DocumentName = Com.GetString(doc, "Name");
            p.R.FullName = Com.GetString(doc, "FullName");
            // When Word refuses the Saved property the document is treated as saved.
            try { p.R.Saved = Convert.ToBoolean(Com.Get(doc, "Saved")); }
            catch { p.R.Saved = true; }

            var content = Com.Get(doc, "Content");
            // The snapshot is Content.Text; every paragraph, skip range and regex offset below
            // refers to this string, while DocEnd, from the same range, bounds the Find loops.
            p.Text = Com.GetString(content, "Text") ?? "";
            p.DocEnd = Com.GetInt(content, "End");
            p.R.Characters = p.Text.Length;
            p.R.Pages = Com.GetInt(content, "Information", 4); // wdNumberOfPagesInDocument
            PerformanceLogger.Event("сдача",
                "проверка «{0}»: {1} знаков, {2} стр., тип {3}",
                new object[] { p.R.DocumentName, p.Text.Length, p.R.Pages, WorkKinds.Code(kind) });

            // Символы \a (конец ячейки) есть в тексте, но не в позициях документа: их счёт нужен для перевода позиций.
            p.Bells = new int[p.Text.Length + 1];
            // Example: text "a\ab" gives Bells 0, 0, 1, 1, so text offset 3 lies one position
            // after document offset 1 from the start, one less than in the text.
            for (int i = 0; i < p.Text.Length; i++) p.Bells[i + 1] = p.Bells[i] + (p.Text[i] == '\a' ? 1 : 0);
            // Первый якорь всегда есть: с него начинается текст.
            p.Anchors.Add(new Anchor { Str = 0, Doc = 0 });

            // Order matters: TitleText must exist before DetectKind, skip ranges before
            // SplitParagraphs marks Skip paragraphs, and paragraphs before headings and listings
            // are tied to them.
            Step(p, "титул", () => ReadTitleZone(p));
            // A kind passed by the caller wins; Unknown falls back to what the document property,
            // title or text say.
            p.R.Kind = kind != WorkKind.Unknown ? kind : DetectKind(p);
            Step(p, "содержание", () => ReadSkipRanges(p));
            // Called without Step, so an exception here leaves Run instead of being logged; every
            // later step and check needs the paragraph list.
            SplitParagraphs(p);
            MarkManualContents(p);

            Say(progress, "Ищу заголовки…");
            Step(p, "заголовки", () => ReadHeadings(p));
            // Anchors arrive out of order from the title, skip ranges and headings; they are
            // sorted once by text offset before ReadCode and DocHint use them.
            p.Anchors.Sort((a, b) => a.Str.CompareTo(b.Str));
            Step(p, "листинги", () => ReadCode(p));
            // Counts floating shapes of picture-like types among the first 100; a non-zero count
            // makes CheckCaptions stop judging figure captions as orphaned, since HasPictureNear
            // only sees pictures that appear as paragraph text.
            Step(p, "плавающие рисунки", () =>
            {
                var shapes = Com.Get(doc, "Shapes");
                int n = Com.GetInt(shapes, "Count");
                for (int i = 1; i <= Math.Min(n, 100); i++)
                {
                    int type = Com.GetInt(Com.Call(shapes, "Item", i), "Type");
                    // Рисунки, диаграммы, группы, полотна, SmartArt и графика:
                    if (type == 3 || type == 6 || type == 11 || type == 13 || type == 20 || type == 24 || type == 28)
                        p.FloatingPictures++;
                }
            });

            Say(progress, "Проверяю титул и содержание…");
            // Each Guard adds at most one item under its code, in this order; a check that returns
            // null, such as captions when none exist, adds nothing.
            Guard(p, CodeTitle, "Титульный лист", () => CheckTitle(p));
            Guard(p, CodeToc, "Содержание", () => CheckToc(p));

            // Рисунки и таблицы — по одному пункту на вид.
            Say(progress, "Сверяю рисунки и таблицы…");
            Guard(p, CodeFigures, "Рисунки", () => CheckCaptions(p, false));
            Guard(p, CodeTables, "Таблицы", () => CheckCaptions(p, true));

            Say(progress, "Сверяю список литературы…");
            Guard(p, CodeSources, "Список литературы", () => CheckSources(p));
            Guard(p, CodeSections, p.R.Kind == WorkKind.Lab ? "Вывод" : "Введение и заключение",
                () => CheckSections(p));
            Guard(p, CodeNumbering, "Нумерация разделов", () => CheckNumbering(p));
            Guard(p, CodeEmpty, "Пустые разделы", () => CheckEmpty(p));

            Say(progress, "Ищу остатки шаблона и пометки…");
            Guard(p, CodeLeftovers, "Остатки шаблона", () => CheckLeftovers(p));
            Guard(p, CodeMarks, "Примечания и выделение", () => CheckMarks(p));

            // Нормоконтроль идёт отдельно и дольше: пункт ждёт его результата.
            p.R.Items.Add(new Item { Code = CodeNorm, Title = "Нормоконтроль", Level = Level.Pending,
                Message = "Проверяю оформление: шрифт, поля, отступы, подписи…" });

            // Classify runs before the report is returned, so Remedy and AiNeeds are set and
            // LatestFor can find this report; the pending formatting item gets Remedy.None until
            // RunNorm fills it.
            Classify(p.R);
            p.R.ElapsedMs = sw.ElapsedMilliseconds;
            p.R.Headings = p.Headings.Count;
            var summary = new StringBuilder();
            foreach (var item in p.R.Items)
                if (item.Level != Level.Pending) summary.Append(item.Code).Append('=').Append(item.Level).Append(' ');
            PerformanceLogger.Event("сдача",
                "проверка: {0}; {1}за {2} мс", new object[] { p.R.Summary(), summary, p.R.ElapsedMs });
            foreach (var item in p.R.Items)
                if (item.Level == Level.Bad || item.Level == Level.Warn)
                    PerformanceLogger.Event("сдача", "  {0} {1}: {2}",
                        new object[] { item.Level == Level.Bad ? "плохо" : "внимание", item.Code, item.Message });
            return p.R;
        }

        private static void Say(Action<string> progress, string text)
        {
            if (progress != null) progress(text);
        }

        /// <summary>
        /// Сбой одного шага чтения не останавливает проверку.
        /// </summary>
        private static void Step(Pass p, string name, Action run)
        {
            // Cancellation is rethrown so a cancelled run stops; any other exception is logged
            // with the step name and the run continues with whatever Pass holds so far.
            try { run(); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { PerformanceLogger.Error("сдача", "чтение: " + name, ex); }
        }

        /// <summary>
        /// Отказ пункта — тоже пункт: упавшая проверка попадает в отчёт с причиной.
        /// </summary>
        private static void Guard(Pass p, string code, string title, Func<Item> check)
        {
            Item item;
            try { item = check(); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                PerformanceLogger.Error("сдача", "пункт " + code, ex);
                // A failing check becomes a Warn item carrying the exception message, so the
                // checklist still shows that this point was not verified.
                item = new Item { Level = Level.Warn, Message = "Не удалось проверить: " + ex.Message };
            }
            // null means the check does not apply to this document and leaves no row in the
            // report.
            if (item == null) return;
            // The code is always overwritten here; the Guard title is used only when the check did
            // not set one.
            item.Code = code;
            if (string.IsNullOrEmpty(item.Title)) item.Title = title;
            p.R.Items.Add(item);
        }

        // --------------------------------------------------------------- чтение

        private static void ReadTitleZone(Pass p)
        {
            var doc = p.Doc;
            int titleEnd = -1;
            // Своя закладка программы — точный ответ: мы сами её вставили:
            var marks = Com.Get(doc, "Bookmarks");
            // The program's own title bookmark counts as the title only when its range starts at
            // 0; otherwise TitleByMark is still set but the end stays unknown and first-page
            // detection below runs.
            if (Convert.ToBoolean(Com.Call(marks, "Exists", "AF_TitlePage")))
            {
                var r = Com.Get(Com.Call(marks, "Item", "AF_TitlePage"), "Range");
                if (Com.GetInt(r, "Start") == 0) titleEnd = Com.GetInt(r, "End");
                p.TitleByMark = true;
            }
            string firstPage = null;
            // With no usable bookmark and at least two pages, the start of the range Word's GoTo
            // returns is taken as the end of page one, and that page becomes the title only if
            // LooksLikeTitle accepts its text.
            if (titleEnd < 0 && p.R.Pages >= 2)
            {
                int first = Com.GetInt(Com.Call(doc, "GoTo", 1, 1, 2), "Start");
                if (first > 0)
                {
                    firstPage = Com.GetString(Com.Call(doc, "Range", 0, first), "Text") ?? "";
                    // Первая страница — титул, только если на ней видны его признаки:
                    if (LooksLikeTitle(firstPage)) titleEnd = first;
                    else PerformanceLogger.Event("сдача",
                        "первая страница без признаков титула — её заголовки, рисунки и текст проверяются как работа");
                }
            }
            if (titleEnd > 0)
            {
                string cover = Com.GetString(Com.Call(doc, "Range", 0, titleEnd), "Text");
                // Anchors need text offsets, so the cover's range text must be a literal prefix of
                // the snapshot; otherwise TitleEndStr stays 0 and no paragraph is flagged as
                // title.
                if (p.Text.StartsWith(cover, StringComparison.Ordinal))       // якоря — по тексту!
                {
                    p.TitleEndStr = cover.Length;
                    p.TitleEndDoc = titleEnd;
                    p.Anchors.Add(new Anchor { Str = cover.Length, Doc = titleEnd });
                }
            }
            // Fallback chain: the confirmed title, else the first page text when it is a prefix of
            // the snapshot, else at most the first 2500 characters, so DetectKind and CheckTitle
            // always get some text.
            string titleText = p.TitleEndStr > 0
                ? p.Text.Substring(0, p.TitleEndStr)
                : firstPage != null && firstPage.Length > 0 && p.Text.StartsWith(firstPage, StringComparison.Ordinal)
                    ? firstPage : p.Text.Substring(0, Math.Min(2500, p.Text.Length));
            p.R.TitleText = titleText;
        }

        /// <summary>
        /// Титул — по названию учебного заведения рядом с ролями («Выполнил», «Проверил»).
        /// </summary>
        private static bool LooksLikeTitle(string text)
        {
            // Needs an institution stem and a role stem anywhere in the lowercased text; null is
            // read as empty and yields false.
            var zone = (text ?? "").ToLowerInvariant();
            return Array.Exists(Institutions, w => zone.Contains(w)) && Array.Exists(Roles, w => zone.Contains(w));
        }

        /// <summary>Вид работы: сохранённый в документе, иначе — по титулу или тексту.</summary>
        private static WorkKind DetectKind(Pass p)
        {
            // A kind stored in the document property wins; detection from text uses the title text
            // when it is non-empty, otherwise the whole snapshot.
            var stored = WorkKinds.FromCode(WordSubmit.ReadProperty(p.Doc, "AutoformatWorkKind"));
            if (stored != WorkKind.Unknown) return stored;
            return WorkKinds.Detect(p.R.TitleText.Length > 0 ? p.R.TitleText : p.Text);
        }

        /// <summary>Содержание и перечни иллюстраций: их строки — не текст работы.</summary>
        private static void ReadSkipRanges(Pass p)
        {
            // Contents tables and figure lists are both excluded from checks; only the first
            // contents table also sets the level range and position CheckToc uses.
            foreach (string kind in new[] { "TablesOfContents", "TablesOfFigures" })
            {
                var all = Com.Get(p.Doc, kind);
                int count = Com.GetInt(all, "Count");
                for (int i = 1; i <= count; i++)
                {
                    var table = Com.Call(all, "Item", i);
                    var range = Com.Get(table, "Range");
                    int start = Com.GetInt(range, "Start"), end = Com.GetInt(range, "End");
                    // The document range is recorded before any text search, so InSkipDoc covers
                    // this list even when its text is not found in the snapshot.
                    p.SkipDoc.Add(new[] { start, end });
                    string text = Com.GetString(range, "Text");
                    bool toc = kind == "TablesOfContents" && i == 1;
                    if (toc)
                    {
                        // Levels are kept consistent: upper at least 1, lower never above upper in
                        // reverse.
                        p.TocUpper = Math.Max(1, Com.GetInt(table, "UpperHeadingLevel"));
                        p.TocLower = Math.Max(p.TocUpper, Com.GetInt(table, "LowerHeadingLevel"));
                        p.TocText = text;
                        p.TocStart = start;
                        p.TocEnd = end;
                    }
                    // Lists with fewer than two characters of text are not searched for in the
                    // snapshot and get no text range or anchors.
                    if (text.Length < 2) continue;
                    // The search starts before the list's document offset, pulled back by twice
                    // the cell marks counted up to that offset plus 64 characters: start 5000 with
                    // 10 marks searches from 4916.
                    int from = Math.Max(0, Math.Min(p.Text.Length,
                        start - 2 * p.Bells[Math.Min(start, p.Text.Length)] - 64));
                    int at = p.Text.IndexOf(text, Math.Min(from, p.Text.Length), StringComparison.Ordinal);
                    // If the text is not found after the estimate, the whole snapshot is searched
                    // from its start before the list is given up.
                    if (at < 0) at = p.Text.IndexOf(text, StringComparison.Ordinal);
                    if (at < 0) continue;
                    p.SkipStr.Add(new[] { at, at + text.Length });
                    // Both ends become anchors, tying text offsets to the list's exact document
                    // range.
                    p.Anchors.Add(new Anchor { Str = at, Doc = start });
                    p.Anchors.Add(new Anchor { Str = at + text.Length, Doc = end });
                    if (toc) p.TocStr = at;
                }
            }
        }

        /// <summary>
        /// Ranges are half-open: the end offset itself is outside.
        /// </summary>
        private static bool InSkipStr(Pass p, int at)
        {
            foreach (var range in p.SkipStr) if (at >= range[0] && at < range[1]) return true;
            return false;
        }

        private static bool InSkipDoc(Pass p, int at)
        {
            foreach (var range in p.SkipDoc) if (at >= range[0] && at < range[1]) return true;
            return false;
        }

        private static void SplitParagraphs(Pass p)
        {
            string text = p.Text;
            int start = 0;
            // The loop runs up to Text.Length inclusive, so the last paragraph is emitted even
            // without a trailing CR, and an empty text still yields one empty paragraph.
            for (int i = 0; i <= text.Length; i++)
            {
                if (i < text.Length && text[i] != '\r') continue;
                var para = new Para { S = start, E = i };
                // Raw keeps everything between separators, Text trims whitespace and control marks
                // at both ends, Norm is the uppercase comparison form.
                para.Raw = text.Substring(start, i - start);
                para.Text = Clean(para.Raw);
                para.Norm = Normalize(para.Text);
                // Skip and Title depend only on where the paragraph starts; a paragraph starting
                // before TitleEndStr is title even if it runs past it.
                para.Skip = InSkipStr(p, start);
                para.Title = start < p.TitleEndStr;
                para.Index = p.Paras.Count;
                para.Picture = para.Text.Length > 0 && para.Text.Trim('/', '\u0001', ' ').Length == 0;
                p.Paras.Add(para);
                start = i + 1;
                // A '\a' right after a CR is stepped over, so the next paragraph begins after it.
                if (start < text.Length && text[start] == '\a') start++;
            }
        }

        /// <summary>Содержание, набранное вручную: его строки не проверяются как текст работы.</summary>
        private static void MarkManualContents(Pass p)
        {
            // Typed contents are looked for only when Word has no contents table of its own.
            if (p.TocText != null) return;
            // The first paragraph outside the title and skip ranges reading exactly «СОДЕРЖАНИЕ»
            // or «ОГЛАВЛЕНИЕ» is taken as the heading of a typed list.
            int head = p.Paras.FindIndex(x => !x.Skip && !x.Title && (x.Norm == "СОДЕРЖАНИЕ" || x.Norm == "ОГЛАВЛЕНИЕ"));
            if (head < 0) return;
            var lines = new List<Para>();
            // Non-empty paragraphs after it are collected while WordIntegration.IsContentsTextLine
            // accepts their raw text; the first one rejected ends the list.
            for (int i = head + 1; i < p.Paras.Count; i++)
            {
                var para = p.Paras[i];
                if (para.Text.Length == 0) continue;
                if (!WordIntegration.IsContentsTextLine(para.Raw)) break;
                lines.Add(para);
            }
            // The heading is remembered even when the list turns out too short to mark.
            p.ManualTocHead = p.Paras[head];
            // A single matching line is not treated as a contents list: nothing is marked Skip and
            // ManualTocLines stays empty.
            if (lines.Count < 2) return;
            foreach (var line in lines) line.Skip = true;
            p.ManualTocLines.AddRange(lines);
        }

        private static string Clean(string raw)
        {
            // Strips whitespace and Word control marks from both ends only; characters inside are
            // kept.
            return (raw ?? "").Trim(' ', '\t', '\f', '\v', '\a', '\u000E', '\u00A0', '\n', '\r', '\u200B');
        }

        private static string Normalize(string text)
        {
            // Tabs and vertical tabs become spaces, whitespace runs collapse to one space, then
            // uppercase: «1.1\tВведение  » becomes «1.1 ВВЕДЕНИЕ».
            return Regex.Replace((text ?? "").Replace('\v', ' ').Replace('\t', ' '), @"\s+", " ")
                .Trim().ToUpperInvariant();
        }

        private static bool HasContent(string text, int from, int to)
        {
            // True at the first character in [from, to) that is not whitespace or a control mark;
            // a negative from starts at 0 and a range past the text stops at its end.
            for (int i = Math.Max(0, from); i < to && i < text.Length; i++)
            {
                switch (text[i])
                {
                    case ' ': case '\t': case '\r': case '\n': case '\v': case '\f':
                    case '\a': case '\u000E': case '\u00A0': case '\u200B':
                        continue;
                    default:
                        return true;
                }
            }
            return false;
        }

        /// <summary>Заголовки — по уровню структуры абзаца в Word, затем по известным названиям разделов.</summary>
        private static void ReadHeadings(Pass p)
        {
            // At least four outline levels are searched, more when the contents table covers
            // deeper levels.
            int levels = Math.Max(4, p.TocLower);
            var found = new List<Heading>();
            // One formatted Find per level with empty search text and only the outline level set;
            // a hit may span several consecutive paragraphs, which AddFound splits.
            for (int level = 1; level <= levels; level++)
            {
                var content = Com.Get(p.Doc, "Content");
                var find = Com.Get(content, "Find");
                Com.Call(find, "ClearFormatting");
                Com.TrySet(find, "Text", "");
                Com.TrySet(find, "Format", true);
                Com.TrySet(find, "Forward", true);
                Com.TrySet(find, "Wrap", 0);
                Com.TrySet(find, "MatchWildcards", false);
                Com.TrySet(Com.Get(find, "ParagraphFormat"), "OutlineLevel", level);
                int last = -1;
                // At most 3000 hits per level; the loop also stops when a start does not move
                // forward or the range is empty, so a Find that returns the same hit again cannot
                // loop forever.
                for (int i = 0; i < 3000; i++)
                {
                    if (!Convert.ToBoolean(Com.Call(find, "Execute"))) break;
                    int s = Com.GetInt(content, "Start"), e = Com.GetInt(content, "End");
                    if (s <= last || e <= s) break;
                    last = s;
                    AddFound(found, s, e, Com.GetString(content, "Text"), level);
                    // Collapsing the range to its end makes the next Execute search after this
                    // hit.
                    Com.Call(content, "Collapse", 0); // wdCollapseEnd
                    if (e >= p.DocEnd) break;
                }
            }
            // Hits from all levels are merged and sorted by document position before they are
            // matched to paragraphs.
            found.Sort((a, b) => a.Start.CompareTo(b.Start));
            int next = 0;
            // Headings are matched in document order: each search starts after the previous
            // matched paragraph, skips Skip paragraphs and compares normalized text. An unmatched
            // heading is still kept, only without a paragraph.
            foreach (var heading in found)
            {
                // Headings inside a contents list or figure list, and headings with no text, are
                // dropped.
                if (InSkipDoc(p, heading.Start) || heading.Norm.Length == 0) continue;
                int i = next;
                while (i < p.Paras.Count && (p.Paras[i].Skip || p.Paras[i].Norm != heading.Norm)) i++;
                if (i >= p.Paras.Count)
                {
                    p.Headings.Add(heading);
                    continue;
                }
                var para = p.Paras[i];
                para.Level = heading.Level;
                para.Heading = heading;
                heading.Para = para;
                p.Headings.Add(heading);
                // Each match gives an exact anchor from the paragraph start to the heading's
                // document start.
                p.Anchors.Add(new Anchor { Str = para.S, Doc = heading.Start });
                next = i + 1;
            }
            // Paragraphs Word does not mark as headings still get level 1 when their text, at most
            // 60 characters, is a known structural or lab section name.
            foreach (var para in p.Paras)
            {
                if (para.Level > 0 || para.Skip || para.Title || para.Norm.Length == 0 || para.Norm.Length > 60) continue;
                if (IsStructural(para.Norm) || IsLabSection(para.Norm)) para.Level = 1;
            }
        }

        /// <summary>Листинги — по стилю «Код программы» и по моноширинным шрифтам.</summary>
        private static void ReadCode(Pass p)
        {
            // One search by the listing style, then one per monospaced font; a style or font Word
            // will not accept for Find is skipped.
            var hits = new List<KeyValuePair<string, int>>();
            var searches = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("style", "Код программы")
            };
            foreach (string font in CodeFonts) searches.Add(new KeyValuePair<string, string>("font", font));
            foreach (var search in searches)
            {
                var content = Com.Get(p.Doc, "Content");
                var find = Com.Get(content, "Find");
                Com.Call(find, "ClearFormatting");
                Com.TrySet(find, "Text", "");
                Com.TrySet(find, "Format", true);
                Com.TrySet(find, "Forward", true);
                Com.TrySet(find, "Wrap", 0);
                bool set = search.Key == "style"
                    ? Com.TrySet(find, "Style", search.Value)
                    : Com.TrySet(Com.Get(find, "Font"), "Name", search.Value);
                if (!set) continue;
                int last = -1;
                // At most 500 hits per search, with the same forward-progress guard as
                // ReadHeadings.
                for (int i = 0; i < 500; i++)
                {
                    if (!Convert.ToBoolean(Com.Call(find, "Execute"))) break;
                    int s = Com.GetInt(content, "Start"), e = Com.GetInt(content, "End");
                    if (s <= last || e <= s) break;
                    last = s;
                    string text = Com.GetString(content, "Text");
                    // Hits with no text left after Clean are dropped; the rest are kept with their
                    // document start.
                    if (Clean(text).Length > 0) hits.Add(new KeyValuePair<string, int>(text, s));
                    Com.Call(content, "Collapse", 0);
                    if (e >= p.DocEnd) break;
                }
            }
            // Each hit is mapped into the snapshot by searching from the latest anchor whose
            // document offset is not past the hit, so the same text earlier in the document is not
            // mistaken for it.
            foreach (var hit in hits)
            {
                string text = hit.Key;
                int from = 0;
                foreach (var anchor in p.Anchors) if (anchor.Doc <= hit.Value && anchor.Str > from) from = anchor.Str;
                int at = p.Text.IndexOf(text, Math.Min(from, p.Text.Length), StringComparison.Ordinal);
                if (at < 0) continue;
                // Every paragraph overlapping the found text is flagged Code, and the text range
                // goes to CodeStr for CheckLeftovers.
                foreach (var para in p.Paras) if (para.E >= at && para.S < at + text.Length) para.Code = true;
                p.CodeStr.Add(new[] { at, at + text.Length });
            }
        }

        /// <summary>
        /// Same half-open rule as InSkipStr.
        /// </summary>
        private static bool InCode(Pass p, int at)
        {
            foreach (var range in p.CodeStr) if (at >= range[0] && at < range[1]) return true;
            return false;
        }

        private static void AddFound(List<Heading> found, int s, int e, string text, int level)
        {
            // exact means the returned text has the range's length, so offsets of lines inside it
            // can be trusted and each non-empty line becomes its own heading. Otherwise only the
            // first line is considered, spanning the whole range, and nothing is added if it is
            // empty. Example: s = 100 and text "Введение\rГлава\r" give ranges 100–108 and
            // 109–114.
            bool exact = text.Length == e - s;
            int offset = 0;
            foreach (string line in text.Split('\r'))
            {
                string clean = Clean(line);
                if (clean.Length > 0)
                    found.Add(new Heading { Start = exact ? s + offset : s,
                        End = exact ? s + offset + line.Length : e,
                        Level = level, Text = clean, Norm = Normalize(clean) });
                offset += line.Length + 1;
                if (!exact) return;
            }
        }

        /// <summary>Примерная позиция в документе по позиции в тексте — от ближайшего якоря.</summary>
        private static int DocHint(Pass p, int str)
        {
            // Picks the anchor with the largest text offset not past str, adds the character
            // distance and subtracts the cell marks in between, then steps 16 back so a Find
            // starts a little before the target. Anchor (1000, 1200) and str 1050 with 2 marks
            // between give 1248 − 16 = 1232.
            str = Math.Max(0, Math.Min(p.Text.Length, str));
            var best = p.Anchors[0];
            foreach (var anchor in p.Anchors) if (anchor.Str <= str && anchor.Str >= best.Str) best = anchor;
            int docPos = best.Doc + (str - best.Str) - (p.Bells[str] - p.Bells[Math.Min(best.Str, p.Text.Length)]);
            return Math.Max(0, docPos - 16);
        }

        private static Place PlaceAt(Pass p, int str, int length, string label)
        {
            // The needle is clipped at the text end; Start stays -1, so the place has to be
            // located before it is shown.
            string needle = p.Text.Substring(str, Math.Max(0, Math.Min(length, p.Text.Length - str)));
            return new Place { Needle = needle, Hint = DocHint(p, str), Label = label };
        }

        private static Place PlaceOf(Pass p, Para para, string label)
        {
            // A paragraph with a matched heading gets the heading's exact range; any other
            // paragraph gets a needle of at most 200 characters of its trimmed text, taken from
            // where that text begins in Raw.
            if (para.Heading != null && para.Heading.Start >= 0)
                return new Place { Start = para.Heading.Start, End = para.Heading.End, Needle = para.Text, Label = label };
            int at = para.Raw.IndexOf(para.Text.Length > 0 ? para.Text : para.Raw, StringComparison.Ordinal);
            return PlaceAt(p, para.S + Math.Max(0, at), Math.Min(para.Text.Length, 200), label);
        }

        // ----------------------------------------------------------------- титул

        private static Item CheckTitle(Pass p)
        {
            // The same institution and role test as LooksLikeTitle, but on TitleText, which may be
            // a fallback slice even when no title was confirmed.
            string zone = p.R.TitleText.ToLowerInvariant();
            bool institution = Array.Exists(Institutions, w => zone.Contains(w));
            bool roles = Array.Exists(Roles, w => zone.Contains(w));
            // separate needs two pages and a title end confirmed by the bookmark or by the first
            // page.
            bool separate = p.R.Pages >= 2 && p.TitleEndStr > 0;
            Item item;
            // A title from the program's bookmark starts Good whatever its content; the checks
            // below can still lower it.
            if (p.TitleByMark)
                item = new Item { Level = Level.Good, Message = "Титульный лист вставлен программой (закладка AF_TitlePage)" };
            else if (institution && roles && separate)
                item = new Item { Level = Level.Good, Message = "Титульный лист на первой странице" };
            else if (institution && roles)
                item = new Item { Level = Level.Warn, Message = "Похоже на титул, но он не отделён от текста разрывом страницы" };
            else
                return new Item { Level = Level.Warn,
                    Message = "Титульного листа не видно: на первой странице нет названия учебного заведения, "
                        + "«Выполнил», «Проверил». Вставить его можно кнопкой «Титульный лист» в меню панели",
                    Places = { TitlePlace(p) } };
            // From here a title exists; the problems collected below can turn it to Warn, or to
            // Bad for an empty topic.
            item.Places.Add(TitlePlace(p));

            var problems = new List<string>();
            bool bad = false;
            // The kind named on the title page is compared with the report's kind, which may come
            // from the caller, the document property or the same text.
            var onTitle = WorkKinds.Detect(p.R.TitleText);
            if (onTitle != WorkKind.Unknown && p.R.Kind != WorkKind.Unknown && onTitle != p.R.Kind)
                problems.Add("на титуле другой вид работы — «" + WorkKinds.Title(onTitle) + "», а у работы — «"
                    + WorkKinds.Title(p.R.Kind) + "»");
            // An empty topic is the only title problem rated Bad.
            if (EmptyTopicRe.IsMatch(p.R.TitleText))
            {
                problems.Add("тема пустая: «»");
                bad = true;
            }
            string group = "";
            // The profile is read through the replaceable Profile delegate; any failure is logged
            // and the group comparison is skipped.
            try
            {
                var profile = Profile();
                if (profile != null) group = (profile.Group ?? "").Trim();
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("сдача", "профиль для сверки группы", ex);
            }
            var m = TitleGroupRe.Match(p.R.TitleText);
            // Groups compare through GroupKey, so case, spaces, dots, commas and dash variants do
            // not matter: «ис–21.» and «ИС-21» both give «ИС-21».
            if (group.Length > 0 && m.Success && GroupKey(m.Groups[1].Value) != GroupKey(group))
                problems.Add("группа «" + m.Groups[1].Value.TrimEnd('.', ',') + "», а в профиле — «" + group + "»");
            // SecondTitle is checked only when a title end is known.
            if (SecondTitle(p)) problems.Add("похоже, титульных листа два — второй сразу за первым");
            if (problems.Count == 0) return item;
            item.Level = bad ? Level.Bad : Level.Warn;
            item.Message = "Титульный лист: " + string.Join("; ", problems.ToArray());
            return item;
        }

        private static string GroupKey(string group)
        {
            return Regex.Replace((group ?? "").ToUpperInvariant().Replace('–', '-').Replace('—', '-')
                .Replace('\u001E', '-').Replace('\u2011', '-'), @"[\s.,]", "");
        }

        /// <summary>Второй титул сразу за первым — до первого заголовка работы.</summary>
        private static bool SecondTitle(Pass p)
        {
            // Looks at up to 4000 characters after the title, ending earlier at the first heading
            // paragraph; an institution stem there together with «выполнил», «проверил» or
            // «обучающ» counts as a second title.
            if (p.TitleEndStr <= 0) return false;
            int end = Math.Min(p.Text.Length, p.TitleEndStr + 4000);
            var heading = p.Paras.Find(x => x.S >= p.TitleEndStr && x.Level > 0 && !x.Skip);
            if (heading != null) end = Math.Min(end, heading.S);
            if (end <= p.TitleEndStr) return false;
            string next = p.Text.Substring(p.TitleEndStr, end - p.TitleEndStr).ToLowerInvariant();
            return Array.Exists(Institutions, w => next.Contains(w)) && Regex.IsMatch(next, "выполнил|проверил|обучающ");
        }

        private static Place TitlePlace(Pass p)
        {
            // Without a known title end the place covers only offset 0; otherwise it ends one
            // position before the title end.
            int end = p.TitleEndDoc > 0 ? p.TitleEndDoc : Math.Min(p.DocEnd, 1);
            return new Place { Start = 0, End = Math.Max(0, end - 1), Label = "титульный лист" };
        }

        // ------------------------------------------------------------- содержание

        private static string HintKey
        {
            // The first 34 characters of the hint phrase; CheckToc treats finding this prefix as a
            // contents list that was never built.
            get
            {
                string phrase = "Содержание соберётся по заголовкам: щёлкните здесь правой кнопкой "
                    + "и выберите «Обновить поле» (или «Содержание» в панели Autoformat у Word).";
                return phrase.Length > 34 ? phrase.Substring(0, 34) : phrase;
            }
        }

        /// <summary>
        /// Виды работ, для которых содержание обязательно.
        /// </summary>
        private static bool NeedsToc(WorkKind kind)
        {
            // Kinds for which a missing contents list is Bad rather than Warn.
            return kind == WorkKind.Course || kind == WorkKind.Thesis || kind == WorkKind.Practice
                || kind == WorkKind.Essay;
        }

        /// <summary>
        /// Содержание сверяется с заголовками: пункты, порядок и номера страниц.
        /// </summary>
        private static Item CheckToc(Pass p)
        {
            var kind = p.R.Kind;
            // A hint found in the text counts only when there is no Word contents table or that
            // table itself contains it; the place is the table range or the hint text.
            int hintAt = p.Text.IndexOf(HintKey, StringComparison.Ordinal);
            if (hintAt >= 0 && (p.TocText == null || p.TocText.Contains(HintKey)))
                return new Item { Level = Level.Bad,
                    Message = "Содержание ещё не собрано: в нём подсказка вместо пунктов",
                    Action = ActionUpdateToc, ActionText = "Обновить содержание",
                    Places = { p.TocText != null
                        ? new Place { Start = p.TocStart, End = p.TocEnd, Label = "содержание" }
                        : PlaceAt(p, hintAt, HintKey.Length, "содержание") } };

            if (p.TocText == null)
            {
                // Without a Word contents table, a heading «СОДЕРЖАНИЕ» or «ОГЛАВЛЕНИЕ» outside
                // the title means the list was typed by hand.
                var manual = p.Paras.Find(x => !x.Title && (x.Norm == "СОДЕРЖАНИЕ" || x.Norm == "ОГЛАВЛЕНИЕ"));
                if (manual != null)
                {
                    int manualMatched, manualStale;
                    string firstStale;
                    ManualTocPages(p, out manualMatched, out manualStale, out firstStale);
                    // Ровно — только если каждая строка нашлась и номер к ней пришёлся:
                    bool ok = manualMatched > 0 && manualStale == 0 && manualMatched == p.ManualTocLines.Count;
                    // A typed list is always Warn; the wording depends on stale pages, all lines
                    // matching, or neither, and with no collected lines the neutral text is used.
                    return new Item { Level = Level.Warn,
                        Message = manualStale > 0
                            ? "Содержание набрано вручную, и номера страниц в нём устарели ("
                                + NormControl.Plural(manualStale, "пункт", "пункта", "пунктов")
                                + ", первый — «" + Short(firstStale)
                                + "»): сами они не обновляются. Надёжнее собрать его заново кнопкой «Содержание»"
                            : ok
                                ? "Содержание набрано вручную: номера страниц сейчас верны ("
                                    + NormControl.Plural(manualMatched, "пункт", "пункта", "пунктов")
                                    + "), но после правок сами не обновятся. Надёжнее собрать его заново кнопкой «Содержание»"
                                : "Содержание набрано вручную — номера страниц в нём не обновятся сами. "
                                    + "Надёжнее собрать его заново кнопкой «Содержание»",
                        Places = { PlaceOf(p, manual, "содержание") } };
                }
            }

            if (p.TocText == null)
            {
                // No contents at all: Bad for kinds that require one, Warn otherwise.
                var item = new Item { Level = NeedsToc(kind) ? Level.Bad : Level.Warn,
                    Message = "В документе нет содержания" };
                // Без размеченных заголовков собирать нечего — кнопка предложит то, что не получится:
                int headings = p.Headings.FindAll(h =>
                    h.Level >= 1 && h.Level <= 3 && !InSkipDoc(p, h.Start)).Count;
                // The insert action is offered only when some heading of level 1 to 3 lies outside
                // the skip ranges.
                if (headings > 0) { item.Action = ActionInsertToc; item.ActionText = "Собрать содержание"; }
                else item.Message += ", а заголовки не размечены — сначала «Оформить», затем «Содержание»";
                return item;
            }

            var place = new Place { Start = p.TocStart, End = p.TocEnd, Label = "содержание" };
            // Word's own text for a contents field without entries, in Russian or English, means
            // the list was built but found no headings.
            if (Regex.IsMatch(p.TocText, "Элементы оглавления не найдены|No table of contents entries found",
                RegexOptions.IgnoreCase))
                return new Item { Level = Level.Bad,
                    Message = "Содержание пустое: в документе нет размеченных заголовков. Сначала «Оформить»",
                    Places = { place } };

            // Строки содержания: абзац — пункт, табуляция + цифры в конце — страница.
            var entries = new List<KeyValuePair<string, string>>();
            // Each line is split at tabs: the last part is the page when it is Arabic or Roman
            // digits, the rest is the title. Without such a page the whole line, tabs turned into
            // spaces, is the title and the page is empty.
            foreach (string raw in p.TocText.Split('\r'))
            {
                string line = raw.Trim('\a', '\f', ' ');
                if (line.Length == 0) continue;
                string[] parts = line.Split('\t');
                string page = parts.Length > 1 ? parts[parts.Length - 1].Trim() : "";
                string title = parts.Length > 1 ? string.Join(" ", parts, 0, parts.Length - 1) : line;
                if (!Regex.IsMatch(page, @"^([0-9]+|[IVXLCDMivxlcdm]+)$")) { title = line.Replace('\t', ' '); page = ""; }
                entries.Add(new KeyValuePair<string, string>(TocKey(title), page));
            }

            // Only headings inside the contents table's own level range and outside skip ranges
            // are expected in it.
            var headings2 = p.Headings.FindAll(h =>
                h.Level >= p.TocUpper && h.Level <= p.TocLower && !InSkipDoc(p, h.Start));
            var missing = new List<Heading>();
            var extra = new List<string>();
            int pos = 0;
            var matched = new List<KeyValuePair<Heading, string>>();

            // Greedy in-order matching: each heading is searched forward from the entry after the
            // last match; entries passed over become extra, a heading not found becomes missing.
            // Entries A, X, B with headings A, B give X as extra; headings A, C, B with entries A,
            // B give C as missing.
            foreach (var h in headings2)
            {
                string key = TocKey(h.Text);
                int found = pos;
                while (found < entries.Count && entries[found].Key != key) found++;
                if (found >= entries.Count) { missing.Add(h); continue; }
                for (int e = pos; e < found; e++) extra.Add(entries[e].Key);
                matched.Add(new KeyValuePair<Heading, string>(h, entries[found].Value));
                pos = found + 1;
            }
            for (int e = pos; e < entries.Count; e++) extra.Add(entries[e].Key);

            // The update action is set up front and kept by every outcome except Good.
            var item2 = new Item { Action = ActionUpdateToc, ActionText = "Обновить содержание" };
            if (missing.Count > 0 || extra.Count > 0)
            {
                item2.Level = Level.Bad;
                var parts = new List<string>();
                // The message names the first missing and first extra entry and counts the rest.
                if (missing.Count > 0) parts.Add("нет " + Quote(missing[0].Text)
                    + (missing.Count > 1 ? " и ещё " + (missing.Count - 1) : ""));
                if (extra.Count > 0) parts.Add("лишнее " + Quote(Title(extra[0], p))
                    + (extra.Count > 1 ? " и ещё " + (extra.Count - 1) : ""));
                item2.Message = "Содержание устарело: " + string.Join("; ", parts.ToArray());
                foreach (var h in missing)
                    if (item2.Places.Count < MaxPlaces)
                        item2.Places.Add(new Place { Start = h.Start, End = h.End, Needle = h.Text,
                            Label = "заголовок не в содержании" });
                // The contents range is appended after the heading places, even when the heading
                // places already reached the cap.
                item2.Places.Add(place);
                return item2;
            }

            // Названия совпадают — сверяем номера страниц:
            int wrong = 0;
            // Pages are compared only for matched entries with a numeric page; Roman numbers fail
            // int.TryParse and are skipped, and at most 300 pages are checked.
            Heading firstWrong = null;
            int checkedPages = 0;
            foreach (var m in matched)
            {
                if (m.Value.Length == 0 || checkedPages >= 300) continue;      // не все форматы указывают страницу
                int listed;
                if (!int.TryParse(m.Value, out listed)) continue;
                checkedPages++;
                // Word reports the page of a collapsed range at the heading start; a result of 0
                // or less is not counted as a mismatch.
                object range = Com.Call(p.Doc, "Range", m.Key.Start, m.Key.Start);
                int page = Com.GetInt(range, "Information", 1); // wdActiveEndPageNumber
                if (page > 0 && page != listed)
                {
                    wrong++;
                    if (firstWrong == null) firstWrong = m.Key;
                }
            }
            // Titles and order already match at this point, so stale page numbers are only Warn.
            if (wrong > 0)
            {
                item2.Level = Level.Warn;
                item2.Message = "Номера страниц в содержании устарели ("
                    + NormControl.Plural(wrong, "пункт", "пункта", "пунктов") + ")";
                item2.Places.Add(new Place { Start = firstWrong.Start, End = firstWrong.End,
                    Needle = firstWrong.Text, Label = "заголовок" });
                item2.Places.Add(place);
                return item2;
            }
            return new Item { Level = Level.Good,
                Message = "Содержание совпадает с заголовками (" + NormControl.Plural(matched.Count,
                    "пункт", "пункта", "пунктов") + ")", Places = { place } };
        }

        /// <summary>
        /// Ручное содержание: номер страницы каждой строки сверяется со страницей найденного заголовка.
        /// </summary>
        private static void ManualTocPages(Pass p, out int matched, out int stale, out string firstStale)
        {
            matched = 0;
            stale = 0;
            firstStale = null;
            if (p.ManualTocLines.Count == 0) return;
            // Targets are searched only after the last typed contents line, so the list cannot
            // match its own lines.
            int after = p.ManualTocLines[p.ManualTocLines.Count - 1].Index + 1;
            foreach (var line in p.ManualTocLines)
            {
                // Splits a line into a title and a trailing page, separated by tabs or a leader of
                // three or more dots or ellipsis characters: «1.2 Анализ ....... 7» gives «1.2
                // Анализ» and 7. Lines without a trailing number are not counted.
                var m = Regex.Match(line.Raw.TrimEnd('\r', '\a', ' '), @"^(.*)(?:\t+|\s*(?:\.{3,}|…+)\s*)(\d+)\s*$");
                if (!m.Success) continue;
                string key = TocKey(m.Groups[1].Value.Trim(' ', '\t', '.'));
                int listed = int.Parse(m.Groups[2].Value);
                Para target = null;
                // The first later paragraph of at most 150 characters whose TocKey equals the
                // line's key becomes its target.
                for (int i = after; i < p.Paras.Count && target == null; i++)
                {
                    var t = p.Paras[i];
                    if (!t.Skip && !t.Title && t.Text.Length > 0 && t.Text.Length <= 150 && TocKey(t.Text) == key) target = t;
                }
                if (target == null) continue;
                matched++;
                // The position is the exact heading start when known, otherwise DocHint at the
                // paragraph middle with its 16-character step-back added again and capped below
                // the document end.
                int at = target.Heading != null && target.Heading.Start >= 0
                    ? target.Heading.Start : Math.Min(p.DocEnd - 1, DocHint(p, (target.S + target.E) / 2) + 16);
                int page = Com.GetInt(Com.Call(p.Doc, "Range", at, at), "Information", 1);
                if (page > 0 && page != listed)
                {
                    stale++;
                    if (firstStale == null) firstStale = m.Groups[1].Value.Trim();
                }
            }
            PerformanceLogger.Event("сдача",
                "содержание набрано вручную: строк {0}, заголовков найдено {1}, номер страницы не тот у {2}",
                new object[] { p.ManualTocLines.Count, matched, stale });
        }

        private static string TocKey(string text)
        {
            // Key for comparing contents lines and headings: normalized, then a leading Arabic
            // number, a Roman number with a dot, or «ГЛАВА n» and «РАЗДЕЛ n» removed, and trailing
            // dots dropped. «1.2. Анализ рынка.» and «Анализ рынка» both give «АНАЛИЗ РЫНКА».
            string key = Normalize(text);
            key = Regex.Replace(key, @"^(\d+(\.\d+)*\.?|[IVXLC]+\.)\s+", "");
            key = Regex.Replace(key, @"^(ГЛАВА|РАЗДЕЛ)\s+\d+\.?\s*", "");
            return key.TrimEnd('.', ' ');
        }

        private static string Title(string key, Pass p)
        {
            return key.Length > 60 ? key.Substring(0, 60) + "…" : key;
        }

        private static string Quote(string text)
        {
            // Trims, cuts to 60 characters plus an ellipsis and wraps in guillemets; null gives
            // «».
            text = (text ?? "").Trim();
            if (text.Length > 60) text = text.Substring(0, 60).TrimEnd() + "…";
            return "«" + text + "»";
        }

        // -------------------------------------------------- рисунки и таблицы

        private static List<Caption> Captions(Pass p, bool tables)
        {
            var list = new List<Caption>();
            foreach (var para in p.Paras)
            {
                // Contents, title and listing paragraphs, empty ones and ones longer than 300
                // characters are never captions.
                if (para.Skip || para.Title || para.Code) continue;
                if (para.Text.Length == 0 || para.Text.Length > 300) continue;
                if (tables && ContinuationRe.IsMatch(para.Text)) continue;
                var m = (tables ? TableCaptionRe : FigureCaptionRe).Match(para.Text);
                if (!m.Success) continue;
                string rest = m.Groups[tables ? 2 : 3].Value;
                if (Regex.IsMatch(rest, @"^\s+\p{Ll}")) continue;      // «рисунок 2 иллюстрирует»
                string number = m.Groups[tables ? 1 : 2].Value;
                var c = new Caption { Para = para, Number = number };
                // The number is split at its first dot; without a dot Chapter stays 0, which is
                // how running and per-chapter numbering are told apart.
                int dot = number.IndexOf('.');
                if (dot > 0)
                {
                    int.TryParse(number.Substring(0, dot), out c.Chapter);
                    int.TryParse(number.Substring(dot + 1), out c.Index);
                }
                else int.TryParse(number, out c.Index);
                list.Add(c);
            }
            return list;
        }

        /// <summary>
        /// Есть ли у подписи рисунок: выше (через пустые абзацы и соседние подписи) или сразу ниже.
        /// </summary>
        private static bool HasPictureNear(Pass p, Para caption)
        {
            // Looks upward through empty paragraphs and neighbouring figure captions, at most six
            // non-empty paragraphs, for a picture paragraph; any other text ends the upward
            // search.
            int i = caption.Index - 1;
            int seen = 0;
            while (i >= 0 && seen < 6)
            {
                var near = p.Paras[i];
                if (near.Text.Length == 0) { i--; continue; }   // пустые абзацы вокруг рисунка не мешают
                seen++;
                if (near.Picture) return true;
                if (FigureCaptionRe.IsMatch(near.Text)) { i--; continue; } // соседняя подпись — смотрим выше
                break;
            }
            // Downward only the first non-empty paragraph counts, so a picture right under its
            // caption also qualifies; none at all gives false.
            i = caption.Index + 1;
            while (i < p.Paras.Count)
            {
                var near = p.Paras[i];
                if (near.Text.Length == 0) { i++; continue; }
                return near.Picture;
            }
            return false;
        }

        /// <summary>Подписи рисунков или таблиц: нумерация, рисунок рядом, ссылки в тексте.</summary>
        private static Item CheckCaptions(Pass p, bool tables)
        {
            var all = Captions(p, tables);
            string many = tables ? "таблиц" : "рисунков";
            // Orphans are sought only for figures and only when the document has no floating
            // pictures; with any floating picture no figure caption is treated as orphaned.
            var orphans = !tables && p.FloatingPictures == 0
                ? all.FindAll(c => !HasPictureNear(p, c.Para)) : new List<Caption>();
            // Numbering and reference checks below use only captions with a picture; the counts
            // stored in the report exclude orphans.
            var captions = all.FindAll(c => !orphans.Contains(c));
            if (tables) p.R.Tables = captions.Count; else p.R.Figures = captions.Count;
            // No captions means no item, but the count field above is still set to 0.
            if (all.Count == 0) return null;

            var item = new Item();
            var errors = new List<string>();
            var remarks = new List<string>();
            foreach (var c in orphans) Add(item, PlaceOf(p, c.Para, "подпись без рисунка"));
            if (orphans.Count > 0)
                remarks.Add((orphans.Count == 1 ? "подпись " : "подписи ")
                    + string.Join(", ", orphans.GetRange(0, Math.Min(3, orphans.Count))
                        .ConvertAll(c => Quote(c.Para.Text)).ToArray())
                    + " без рисунка — удалите её или вставьте рисунок");

            // Mixed numbering, some «3» and some «2.1», is one error that marks the
            // running-numbered captions; the order checks are then skipped.
            if (captions.Exists(c => c.Chapter > 0) && captions.Exists(c => c.Chapter == 0))
            {
                errors.Add("нумерация смешанная: часть — сквозная, часть — по главам");
                foreach (var c in captions)
                    if (c.Chapter == 0) Add(item, PlaceOf(p, c.Para, "подпись"));
            }
            else
            {
                // Per chapter numbers must go 1, 2, 3: last resets when the chapter changes.
                // Captions 1.1, 1.3 give «пропущен номер: после 1.1 идёт 1.3»; 2 then 1 give a
                // wrong start and then a broken order.
                var seen = new HashSet<string>();
                int chapter = -1, last = 0;
                foreach (var c in captions)
                {
                    if (c.Chapter != chapter) { last = 0; chapter = c.Chapter; }
                    string label = (tables ? "Таблица " : "Рисунок ") + c.Number;
                    if (!seen.Add(c.Number))
                    {
                        errors.Add("номер " + c.Number + " повторяется");
                        Add(item, PlaceOf(p, c.Para, label));
                    }
                    else if (c.Index > last + 1)
                    {
                        errors.Add(last == 0 ? "нумерация начинается с " + c.Number
                            : "пропущен номер: после " + Num(c, last) + " идёт " + c.Number);
                        Add(item, PlaceOf(p, c.Para, label));
                    }
                    else if (c.Index <= last)
                    {
                        errors.Add("нарушен порядок: после " + Num(c, last) + " идёт " + c.Number);
                        Add(item, PlaceOf(p, c.Para, label));
                    }
                    last = Math.Max(last, c.Index);
                }
            }

            // numbers holds every caption number, orphans included, so a reference to an orphaned
            // caption is not reported as unknown.
            var numbers = new HashSet<string>();
            foreach (var c in all) numbers.Add(c.Number);
            // Caption paragraphs of both kinds are left out of reference scanning, so a caption is
            // never counted as a reference to itself.
            var captionParas = new HashSet<Para>();
            foreach (var c in Captions(p, false)) captionParas.Add(c.Para);
            foreach (var c in Captions(p, true)) captionParas.Add(c.Para);
            var referenced = new HashSet<string>();
            var unknown = new List<string>();
            var refs = tables ? TableRefRe : FigureRefRe;
            string letter = tables ? "табл" : "рис";
            foreach (var para in p.Paras)
            {
                if (para.Skip || para.Title || para.Code || captionParas.Contains(para)) continue;
                // A cheap case-insensitive substring test before running the regex on the
                // paragraph.
                if (para.Raw.IndexOf(letter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                foreach (Match m in refs.Matches(para.Raw))
                {
                    string number = m.Groups[1].Value;
                    referenced.Add(number);
                    // The tail adds lists and ranges, so «рис. 2–4» also marks 3 as referenced.
                    AddTail(referenced, number, m.Groups[2].Value);
                    // Only the first number of a reference is checked against captions; numbers
                    // from the tail are never reported as unknown.
                    if (!numbers.Contains(number))
                    {
                        unknown.Add(number);
                        Add(item, PlaceAt(p, para.S + m.Index, m.Length,
                            "ссылка на " + (tables ? "таблицу " : "рисунок ") + number));
                    }
                }
            }
            if (unknown.Count > 0)
                errors.Add("ссылка на " + (tables ? "таблицу " : "рисунок ") + unknown[0] + ", а такого номера нет"
                    + (unknown.Count > 1 ? " (и ещё " + (unknown.Count - 1) + ")" : ""));

            // Each caption number without a reference is reported once, even when several captions
            // carry it.
            var unreferenced = new List<string>();
            foreach (var c in captions)
            {
                if (referenced.Contains(c.Number) || unreferenced.Contains(c.Number)) continue;
                unreferenced.Add(c.Number);
                Add(item, PlaceOf(p, c.Para, (tables ? "Таблица " : "Рисунок ") + c.Number + " без ссылки"));
            }
            if (unreferenced.Count > 0)
                remarks.Add("нет ссылки в тексте на "
                    + (tables ? "таблиц" + (unreferenced.Count == 1 ? "у " : "ы ")
                        : "рисун" + (unreferenced.Count == 1 ? "ок " : "ки "))
                    + string.Join(", ", unreferenced.GetRange(0, Math.Min(6, unreferenced.Count)).ToArray())
                    + (unreferenced.Count > 6 ? "…" : ""));

            string counted = NormControl.Plural(captions.Count, tables ? "таблица" : "рисунок",
                tables ? "таблицы" : "рисунка", many);
            // With no issues the collected places are replaced by a single place at the first
            // caption.
            if (errors.Count == 0 && remarks.Count == 0)
            {
                item.Level = Level.Good;
                item.Message = counted + ", нумерация по порядку, на каждый есть ссылка";
                item.Places.Clear();
                item.Places.Add(PlaceOf(p, captions[0].Para, (tables ? "Таблица " : "Рисунок ") + captions[0].Number));
                return item;
            }
            // Numbering or unknown-reference errors make the item Bad; orphans and unreferenced
            // captions alone make it Warn.
            item.Level = errors.Count > 0 ? Level.Bad : Level.Warn;
            var parts = new List<string>(errors);
            parts.AddRange(remarks);
            item.Message = counted + ": " + Join(parts);
            // Перенумерация поможет только с порядком номеров, и только когда у каждой подписи есть рисунок:
            if (errors.Exists(e => e.StartsWith("номер") || e.StartsWith("пропущен") || e.StartsWith("нарушен")
                    || e.StartsWith("нумерация начинается")) && orphans.Count == 0)
            {
                // The renumber action matches the caption kind; Classify then marks the item Auto.
                item.Action = tables ? ActionRenumberTables : ActionRenumberFigures;
                item.ActionText = tables ? "Перенумеровать таблицы" : "Перенумеровать рисунки";
            }
            return item;
        }

        private static string Num(Caption c, int index)
        {
            // Writes a previous index in the caption's style: chapter 2 and index 3 give «2.3»,
            // chapter 0 gives «3».
            return c.Chapter > 0 ? c.Chapter + "." + index : index.ToString();
        }

        private static void Add(Item item, Place place)
        {
            // Drops places beyond MaxPlaces without error.
            if (item.Places.Count < MaxPlaces) item.Places.Add(place);
        }

        private static string Join(List<string> parts)
        {
            // At most three parts are shown and the rest are counted: five parts give three joined
            // by «; » followed by « и ещё 2».
            if (parts.Count <= 3) return string.Join("; ", parts.ToArray());
            return string.Join("; ", parts.GetRange(0, 3).ToArray()) + " и ещё " + (parts.Count - 3);
        }

        /// <summary>Хвост ссылки: «рисунки 1, 3–5» ссылается и на 4.</summary>
        private static void AddTail(HashSet<string> covered, string first, string tail)
        {
            // Walks the tail's numbers and dashes in order; a dash before a number makes a range
            // from the previous number. First «1» with tail «, 3–5» adds 3, 5 and the 4 between.
            // Dotted ranges are filled from the reference's first number within one chapter, so
            // «2.1–2.4» adds 2.2 and 2.3; spans over 50 are not filled.
            int previous;
            bool numeric = int.TryParse(first, out previous);
            bool range = false;
            foreach (Match m in Regex.Matches(tail, @"\d+(?:\.\d+)?|[–—-]"))
            {
                if (m.Value == "–" || m.Value == "—" || m.Value == "-")
                {
                    range = true;
                    continue;
                }
                covered.Add(m.Value);
                int current;
                if (numeric && int.TryParse(m.Value, out current))
                {
                    if (range && current > previous && current - previous <= 50)
                        for (int n = previous + 1; n < current; n++) covered.Add(n.ToString());
                    previous = current;
                }
                else if (range && first.Contains(".") && m.Value.Contains("."))
                {
                    string[] from = first.Split('.'), to = m.Value.Split('.');
                    int low, high;
                    if (from[0] == to[0] && int.TryParse(from[1], out low) && int.TryParse(to[1], out high)
                        && high > low && high - low <= 50)
                        for (int n = low + 1; n < high; n++) covered.Add(from[0] + "." + n);
                }
                range = false;
            }
        }

        // ------------------------------------------------------ список литературы

        private static bool IsSourcesTitle(string norm)
        {
            // Trailing dots and colons are ignored; besides the fixed names, any title starting
            // with «СПИСОК » and mentioning sources or literature counts.
            norm = norm.TrimEnd('.', ':');
            if (norm == "ЛИТЕРАТУРА" || norm == "БИБЛИОГРАФИЧЕСКИЙ СПИСОК" || norm == "БИБЛИОГРАФИЯ"
                || norm == "ИСПОЛЬЗОВАННЫЕ ИСТОЧНИКИ" || norm == "ИСТОЧНИКИ" || norm == "СПИСОК ЛИТЕРАТУРЫ")
                return true;
            return norm.StartsWith("СПИСОК ") && (norm.Contains("ИСТОЧНИК") || norm.Contains("ЛИТЕРАТУР"));
        }

        private static bool IsStructural(string norm)
        {
            // Section names that count as level-1 headings even without Word heading formatting;
            // appendices match «ПРИЛОЖЕНИЕ» or «ПРИЛОЖЕНИЯ» with an optional label of up to three
            // letters or digits.
            norm = norm.TrimEnd('.', ':');
            return norm == "СОДЕРЖАНИЕ" || norm == "ОГЛАВЛЕНИЕ" || norm == "ВВЕДЕНИЕ" || norm == "ЗАКЛЮЧЕНИЕ"
                || norm == "РЕФЕРАТ" || norm == "АННОТАЦИЯ" || norm == "ВЫВОД" || norm == "ВЫВОДЫ"
                || norm == "ТЕРМИНЫ И ОПРЕДЕЛЕНИЯ" || norm == "ПЕРЕЧЕНЬ СОКРАЩЕНИЙ И ОБОЗНАЧЕНИЙ"
                || norm == "СПИСОК СОКРАЩЕНИЙ" || IsSourcesTitle(norm)
                || Regex.IsMatch(norm, @"^ПРИЛОЖЕНИ[ЕЯ](\s+[А-ЯA-Z0-9]{1,3})?$");
        }

        private static bool IsLabSection(string norm)
        {
            norm = norm.TrimEnd('.', ':');
            return norm == "ЦЕЛЬ РАБОТЫ" || norm == "ЗАДАНИЕ" || norm == "ХОД РАБОТЫ"
                || norm == "ПОРЯДОК ВЫПОЛНЕНИЯ РАБОТЫ" || norm == "КОНТРОЛЬНЫЕ ВОПРОСЫ"
                || norm == "ОТВЕТЫ НА КОНТРОЛЬНЫЕ ВОПРОСЫ";
        }

        private static bool NeedsSources(WorkKind kind)
        {
            // Same kinds as NeedsToc; for them a missing list is Bad and a short list gets a
            // remark.
            return kind == WorkKind.Course || kind == WorkKind.Thesis || kind == WorkKind.Practice
                || kind == WorkKind.Essay;
        }

        /// <summary>Список литературы: есть ли, пронумерован ли, на каждый ли источник есть ссылка [N].</summary>
        private static Item CheckSources(Pass p)
        {
            var kind = p.R.Kind;
            int head = -1;
            // The first paragraph outside contents and title, at most 90 characters, whose
            // normalized text is a sources title starts the list.
            for (int i = 0; i < p.Paras.Count; i++)
            {
                var para = p.Paras[i];
                if (para.Skip || para.Title || para.Norm.Length == 0 || para.Norm.Length > 90) continue;
                if (IsSourcesTitle(para.Norm)) { head = i; break; }
            }
            var entries = new List<Para>();
            if (head >= 0)
            {
                // Entries run until a contents paragraph, a structural heading, an appendix or a
                // paragraph tied to a Word heading; empty paragraphs are passed over.
                for (int i = head + 1; i < p.Paras.Count; i++)
                {
                    var para = p.Paras[i];
                    if (para.Text.Length == 0) continue;
                    if (para.Skip) break;
                    if (IsStructural(para.Norm) || para.Norm.StartsWith("ПРИЛОЖЕНИЕ")) break;
                    if (para.Level > 0 && para.Heading != null) break;
                    entries.Add(para);
                }
            }
            // Paragraphs from the list heading to the last entry are excluded from citation
            // scanning; with no heading both bounds are int.MaxValue and nothing is excluded.
            int listStart = head >= 0 ? p.Paras[head].S : int.MaxValue;
            int listEnd = entries.Count > 0 ? entries[entries.Count - 1].E : listStart;
            p.R.Sources = entries.Count;

            var cited = new HashSet<int>();
            var outside = new List<Place>();
            int firstOutside = 0;
            int citations = 0;
            foreach (var para in p.Paras)
            {
                if (para.Skip || para.Title || para.Code || (para.S >= listStart && para.S <= listEnd)) continue;
                if (para.Raw.IndexOf('[') < 0) continue;
                // Only brackets CiteNumbers accepts count as citations. Numbers from 1 to the
                // entry count are marked cited; a citation with any other number is placed once
                // and the first such number is kept for the message.
                foreach (Match m in CiteRe.Matches(para.Raw))
                {
                    var numbers = CiteNumbers(m.Groups[1].Value);
                    if (numbers == null) continue;
                    citations++;
                    bool wrong = false;
                    foreach (int n in numbers)
                    {
                        if (n >= 1 && n <= entries.Count) cited.Add(n);
                        else if (!wrong)
                        {
                            wrong = true;
                            if (firstOutside == 0) firstOutside = n;
                        }
                    }
                    if (wrong && outside.Count < MaxPlaces)
                        outside.Add(PlaceAt(p, para.S + m.Index, m.Length, "ссылка " + m.Value));
                }
            }

            var ai = new KeyValuePair<string, string>(AiBibliography, "Подобрать источники");
            // Sources missing up to the usual count for the kind, never negative and 0 for kinds
            // that do not require a list; Classify uses it for the bibliography estimate.
            p.R.SourcesNeeded = NeedsSources(kind) ? Math.Max(0, WorkKinds.DefaultSources(kind) - entries.Count) : 0;
            // Without a list, citations in the text make it Bad; a lab then has no item, other
            // kinds get Bad or Warn by NeedsSources.
            if (head < 0)
            {
                if (citations > 0)
                    return new Item { Level = Level.Bad,
                        Message = "В тексте есть ссылки [N] (" + citations + "), а списка литературы нет",
                        Ai = { ai } };
                if (kind == WorkKind.Lab) return null;
                return new Item { Level = NeedsSources(kind) ? Level.Bad : Level.Warn,
                    Message = "Нет раздела «Список использованных источников»", Ai = { ai } };
            }

            var title = p.Paras[head];
            if (entries.Count == 0)
                return new Item { Level = Level.Bad, Message = "Раздел «" + title.Text + "» пустой",
                    Places = { PlaceOf(p, title, "список") }, Ai = { ai } };

            // Order is checked only when every entry starts with a number, and the entries must
            // then be numbered exactly 1, 2, 3 from the top.
            bool numbered = entries.TrueForAll(x => EntryNumberRe.IsMatch(x.Text));
            bool inOrder = true;
            if (numbered)
                for (int i = 0; i < entries.Count && inOrder; i++)
                    inOrder = int.Parse(EntryNumberRe.Match(entries[i].Text).Groups[1].Value) == i + 1;

            var item = new Item();
            var errors = new List<string>();
            var remarks = new List<string>();
            if (outside.Count > 0)
            {
                errors.Add("ссылка [" + firstOutside + "], а в списке "
                    + NormControl.Plural(entries.Count, "источник", "источника", "источников"));
                item.Places.AddRange(outside);
            }
            if (!inOrder)
            {
                remarks.Add("номера в списке идут не по порядку");
                Add(item, PlaceOf(p, title, "список"));
            }
            var uncited = new List<int>();
            for (int n = 1; n <= entries.Count; n++) if (!cited.Contains(n)) uncited.Add(n);
            // With no citations at all a single remark replaces listing every entry as uncited.
            if (citations == 0) remarks.Add("в тексте нет ни одной ссылки [N] на источники");
            else if (uncited.Count > 0)
            {
                remarks.Add("нет ссылок на " + (uncited.Count == 1 ? "источник " : "источники ")
                    + string.Join(", ", uncited.GetRange(0, Math.Min(8, uncited.Count))
                        .ConvertAll(x => x.ToString()).ToArray())
                    + (uncited.Count > 8 ? "…" : ""));
                // entries[n - 1] is the n-th entry in list order, whatever number is typed in it.
                foreach (int n in uncited) Add(item, PlaceOf(p, entries[n - 1], "источник " + n));
            }
            string counted = NormControl.Plural(entries.Count, "источник", "источника", "источников");
            int usual = WorkKinds.DefaultSources(kind);
            // Fewer than three quarters of the usual count gives a remark and the AI action: with
            // 20 usual, 14 entries get it and 15 do not.
            if (NeedsSources(kind) && entries.Count * 4 < usual * 3)
            {
                remarks.Add("мало источников — для работы такого типа обычно около " + usual);
                item.Ai.Add(ai);
            }
            if (errors.Count == 0 && remarks.Count == 0)
            {
                item.Level = Level.Good;
                item.Message = counted + ", на каждый есть ссылка, номера ссылок в пределах списка";
                item.Places.Add(PlaceOf(p, title, "список"));
                return item;
            }
            item.Level = errors.Count > 0 ? Level.Bad : Level.Warn;
            var parts = new List<string>(errors);
            parts.AddRange(remarks);
            item.Message = counted + ": " + Join(parts);
            // Every non-Good result points at least at the list heading.
            if (item.Places.Count == 0) item.Places.Add(PlaceOf(p, title, "список"));
            return item;
        }

        /// <summary>Номера внутри [..]: «3», «1, 4», «2–5», «7, с. 12». Не ссылка — null.</summary>
        internal static List<int> CiteNumbers(string inside)
        {
            var numbers = new List<int>();
            // Splits at commas and semicolons; each part must be a number of one to three digits
            // or a range of such numbers, and an empty part means the brackets are not a citation.
            foreach (string part in inside.Split(',', ';'))
            {
                string text = part.Trim();
                if (text.Length == 0) return null;
                var single = Regex.Match(text, @"^(\d{1,3})$");
                var range = Regex.Match(text, @"^(\d{1,3})\s*[–—-]\s*(\d{1,3})$");
                if (single.Success) numbers.Add(int.Parse(single.Groups[1].Value));
                else if (range.Success)
                {
                    int from = int.Parse(range.Groups[1].Value), to = int.Parse(range.Groups[2].Value);
                    // Ranges up to 50 wide are expanded; a wider or reversed range adds only its
                    // two ends, so «9–3» gives 9 and 3.
                    if (to >= from && to - from <= 50)
                        for (int n = from; n <= to; n++) numbers.Add(n);
                    else
                    {
                        numbers.Add(from);
                        numbers.Add(to);
                    }
                }
                else
                {
                    // After at least one number, a part starting with a page, volume or similar
                    // marker ends parsing, so «7, с. 12» gives 7; any other text rejects the whole
                    // bracket.
                    if (numbers.Count > 0 && Regex.IsMatch(text, @"^(с|c|С|стр|p|pp|т|Т|л|ч)\.?\s*\S")) break;
                    return null;
                }
            }
            // «1, 4» gives 1 and 4, «2–5» gives 2 to 5, «см. выше» gives null.
            return numbers.Count > 0 ? numbers : null;
        }

        // ------------------------------------------------------------- разделы

        private static List<Para> Heads(Pass p)
        {
            // Heading paragraphs from Word outline levels or known section names, outside title
            // and skip ranges, in document order.
            var list = new List<Para>();
            foreach (var para in p.Paras)
                if (para.Level > 0 && !para.Skip && !para.Title) list.Add(para);
            return list;
        }

        private static bool IsIntro(string norm)
        {
            return norm.TrimEnd('.', ':') == "ВВЕДЕНИЕ";
        }

        private static bool IsConclusion(string norm)
        {
            // Besides the fixed names, WordIntegration.IsWorkConclusionHeading can accept other
            // conclusion titles.
            norm = norm.TrimEnd('.', ':');
            return norm == "ЗАКЛЮЧЕНИЕ" || norm == "ВЫВОД" || norm == "ВЫВОДЫ" || norm == "ОБЩИЕ ВЫВОДЫ"
                || WordIntegration.IsWorkConclusionHeading(norm);
        }

        /// <summary>
        /// Введение и заключение (у лабораторной — вывод): есть ли и написаны ли. Собрать их может ИИ.
        /// </summary>
        private static Item CheckSections(Pass p)
        {
            WorkKind kind = p.R.Kind;
            if (kind == WorkKind.Unknown) return null;  // вид работы не известен — требования не известны
            var heads = Heads(p);
            var intro = heads.Find(h => IsIntro(h.Norm));
            var concl = heads.FindLast(h => IsConclusion(h.Norm));
            // Whether each section is written comes from WordIntegration.SectionFillFor on the
            // document itself; the headings found here only supply places.
            var introFill = WordIntegration.SectionFillFor(p.Doc, true, p.Text);
            var concFill = WordIntegration.SectionFillFor(p.Doc, false, p.Text);
            // У лабораторной введения обычно нет — требуется, только если раздел есть:
            bool introRequired = kind != WorkKind.Lab || introFill != WordIntegration.SectionFill.Missing;
            // Lowercased conclusion title for the kind, used in the messages and in the AI button
            // text.
            string conclusionWord = WorkKinds.ConclusionTitle(kind).ToLowerInvariant();

            var item = new Item();
            var needs = new List<string>();
            // A missing, pictures-only or empty introduction becomes a need and offers the AI
            // intro action; a place is added only when the heading was found.
            if (introRequired && introFill != WordIntegration.SectionFill.Written)
            {
                needs.Add(introFill == WordIntegration.SectionFill.Missing ? "нет введения"
                    : introFill == WordIntegration.SectionFill.Figures
                        ? "во введении только рисунки — текста введения нет"
                        : "введение пустое");
                if (intro != null) item.Places.Add(PlaceOf(p, intro, "введение"));
                item.Ai.Add(new KeyValuePair<string, string>(AiIntro, "Собрать введение"));
            }
            if (concFill != WordIntegration.SectionFill.Written)
            {
                // The wording agrees with the kind: for a lab the conclusion word takes masculine
                // forms («сам», «написан», «пуст»), otherwise neuter ones.
                needs.Add(concFill == WordIntegration.SectionFill.Missing
                    ? "нет раздела «" + WorkKinds.ConclusionTitle(kind) + "»"
                    : concFill == WordIntegration.SectionFill.Figures
                        ? "под «" + (concl != null ? concl.Text : WorkKinds.ConclusionTitle(kind))
                            + "» только рисунки — " + (kind == WorkKind.Lab
                                ? "сам " : "само ") + conclusionWord + " не написа"
                                + (kind == WorkKind.Lab ? "н" : "но")
                        : conclusionWord + " пуст" + (kind == WorkKind.Lab ? "" : "о"));
                if (concl != null) item.Places.Add(PlaceOf(p, concl, conclusionWord));
                item.Ai.Add(new KeyValuePair<string, string>(AiConclusion,
                    "Собрать " + conclusionWord));
            }
            // All written gives Good with places for both sections where found; any need makes the
            // whole item Bad.
            if (needs.Count == 0)
            {
                item.Level = Level.Good;
                item.Message = introRequired ? "Введение и " + conclusionWord + " написаны" : "Вывод написан";
                if (intro != null) item.Places.Add(PlaceOf(p, intro, "введение"));
                if (concl != null) item.Places.Add(PlaceOf(p, concl, conclusionWord));
            }
            else
            {
                item.Level = Level.Bad;
                string text = string.Join("; ", needs.ToArray());
                item.Message = char.ToUpper(text[0]) + text.Substring(1)
                    + ". Собрать можно по тексту работы — это ИИ, тратит единицы";
            }
            return item;
        }

        /// <summary>Номера разделов идут по порядку: 1.1 после 1.2, «3.2» после «3.1.1» — замечание.</summary>
        private static Item CheckNumbering(Pass p)
        {
            var numbered = new List<KeyValuePair<Para, int[]>>();
            foreach (var head in Heads(p))
            {
                // Only headings starting with up to four dot-separated numbers of one or two
                // digits, followed by text, count, e.g. «2.3.1 Модель».
                var m = Regex.Match(head.Text, @"^(\d{1,2}(?:\.\d{1,2}){0,3})\.?\s+\S");
                if (!m.Success) continue;
                numbered.Add(new KeyValuePair<Para, int[]>(head,
                    Array.ConvertAll(m.Groups[1].Value.Split('.'), int.Parse)));
            }
            // Fewer than two numbered headings give no item.
            if (numbered.Count < 2) return null;
            var item = new Item();
            var bad = new List<string>();
            var parent = new List<int>();   // текущий путь: 1 / 1.2 / 1.2.1
            foreach (var pair in numbered)
            {
                int[] n = pair.Value;
                string shown = string.Join(".", Array.ConvertAll(n, x => x.ToString()));
                string problem = null;
                // Every level but the last must equal the previous heading's number at that level;
                // the last must be one more than the previous one at that level, or 1 when the
                // previous path was shorter. After 1.2, «1.3» and «1.2.1» pass, «1.4» is a gap and
                // «2.1» stands in the wrong section.
                for (int i = 0; i < n.Length && problem == null; i++)
                {
                    int expect = i < parent.Count ? parent[i] + (i == n.Length - 1 ? 1 : 0) : 1;
                    if (i < n.Length - 1)
                    {
                        if (i >= parent.Count || n[i] != parent[i])
                            problem = "«" + shown + "» стоит в " + (parent.Count > 0
                                ? "разделе " + string.Join(".", parent.GetRange(0, Math.Min(parent.Count, n.Length - 1))
                                    .ConvertAll(x => x.ToString()).ToArray()) : "начале");
                    }
                    else if (n[i] != expect)
                    {
                        string prev = i < parent.Count ? string.Join(".", parent.GetRange(0, i + 1)
                                .ConvertAll(x => x.ToString()).ToArray())
                            : i > 0 ? string.Join(".", parent.GetRange(0, i).ConvertAll(x => x.ToString()).ToArray()) : "";
                        problem = n[i] < expect
                            ? "после «" + prev + "» идёт «" + shown + "» — порядок нарушен"
                            : (prev.Length > 0 && i < parent.Count ? "после «" + prev + "» идёт «" + shown + "» — номер пропущен"
                                : "«" + shown + "» — нумерация начинается не с 1");
                    }
                }
                if (problem != null)
                {
                    bad.Add(problem);
                    Add(item, PlaceOf(p, pair.Key, "раздел " + shown));
                }
                // The path always becomes the current number, even after a problem, so each bad
                // heading is reported once and the next ones are judged from it.
                parent = new List<int>(n);
            }
            if (bad.Count == 0)
                return new Item { Level = Level.Good,
                    Message = "Разделы пронумерованы по порядку (" + NormControl.Plural(numbered.Count,
                        "заголовок", "заголовка", "заголовков") + " с номером)" };
            item.Level = Level.Bad;
            item.Message = Join(bad);
            return item;
        }

        /// <summary>
        /// Между заголовком и следующим могут стоять вложенные (2.3.3 под 2.3) — такой заголовок не пустой,
        /// поэтому считаем по позиции, а не по одному абзацу.
        /// </summary>
        private static List<Para> EmptyHeads(Pass p, List<Para> heads)
        {
            var empty = new List<Para>();
            for (int i = 0; i < heads.Count; i++)
            {
                var head = heads[i];
                // The body is the text from after the heading's end to the next heading's start,
                // or to the text end for the last heading.
                int from = head.E + 1;
                int to = i + 1 < heads.Count ? heads[i + 1].S : p.Text.Length;
                if (i + 1 < heads.Count && heads[i + 1].Level > head.Level) continue; // дальше вложенный раздел
                if (head.Norm.StartsWith("ПРИЛОЖЕНИЯ") && i + 1 < heads.Count && heads[i + 1].Norm.StartsWith("ПРИЛОЖЕНИЕ"))
                    continue;                            // «ПРИЛОЖЕНИЯ» — раздел без текста, вложение — «ПРИЛОЖЕНИЕ А»
                if (p.TocStr >= 0 && p.TocText != null && p.TocStr >= from && p.TocStr < to) continue; // под ним содержание
                // Any character outside the whitespace and control marks HasContent skips makes
                // the section non-empty.
                if (HasContent(p.Text, from, to)) continue;
                empty.Add(head);
            }
            return empty;
        }

        private static Item CheckEmpty(Pass p)
        {
            var all = Heads(p);
            if (all.Count == 0) return null;
            // Введение и заключение проверяет свой пункт, когда вид работы известен:
            bool sections = p.R.Kind != WorkKind.Unknown;
            // With a known kind, introduction and conclusion are left to CheckSections; with an
            // unknown kind they are checked here too.
            var empty = EmptyHeads(p, all).FindAll(h =>
                !sections || (!IsIntro(h.Norm) && !IsConclusion(h.Norm)));
            if (empty.Count == 0)
                return new Item { Level = Level.Good,
                    Message = "Под каждым заголовком есть текст (" + NormControl.Plural(all.Count,
                        "заголовок", "заголовка", "заголовков") + ")" };
            // Any empty section makes the item Bad; the message names up to three of them.
            var item = new Item { Level = Level.Bad };
            item.Message = (empty.Count == 1 ? "Пустой раздел: " : "Пустые разделы (" + empty.Count + "): ")
                + string.Join(", ", empty.GetRange(0, Math.Min(3, empty.Count)).ConvertAll(x => Quote(x.Text)).ToArray())
                + (empty.Count > 3 ? "…" : "") + " — под заголовком нет текста";
            foreach (var h in empty) Add(item, PlaceOf(p, h, "пустой раздел"));
            return item;
        }

        private static Item CheckLeftovers(Pass p)
        {
            var item = new Item();
            var tags = new List<string>();
            int total = 0;
            // Every pattern runs over the whole snapshot, title and contents included; only
            // matches starting inside a listing are ignored. Each pattern gives one tag with its
            // count and first match.
            foreach (var entry in Leftovers)
            {
                int count = 0;
                string first = null;
                foreach (Match m in entry.Value.Matches(p.Text))
                {
                    if (InCode(p, m.Index)) continue;
                    total++;
                    count++;
                    if (first == null) first = m.Value;
                    // Each match is placed with up to 200 characters of its text and the pattern
                    // label.
                    Add(item, PlaceAt(p, m.Index, Math.Min(m.Length, 200), entry.Key + " " + Quote(m.Value)));
                }
                if (count > 0) tags.Add(entry.Key + (count > 1 ? " ×" + count : "") + " " + Quote(first));
            }
            if (total == 0) return new Item { Level = Level.Good,
                Message = "Меток %…%, «[Введите…]», «ХХХ» и ошибок полей Word нет" };
            item.Level = Level.Bad;
            item.Message = "Остались следы шаблона: " + Join(tags);
            return item;
        }

        private static Item CheckMarks(Pass p)
        {
            var item = new Item();
            var tags = new List<string>();
            object doc = p.Doc;

            // Comments are counted in full but only the first 10 get places; a failure reading one
            // of them is logged and skipped.
            int comments = Com.GetInt(Com.Get(doc, "Comments"), "Count");
            if (comments > 0)
            {
                tags.Add(NormControl.Plural(comments, "примечание", "примечания", "примечаний"));
                var all = Com.Get(doc, "Comments");
                for (int i = 1; i <= Math.Min(comments, 10); i++)
                {
                    try
                    {
                        var scope = Com.Get(Com.Call(all, "Item", i), "Scope");
                        Add(item, new Place { Start = Com.GetInt(scope, "Start"), End = Com.GetInt(scope, "End"),
                            Label = "примечание " + i });
                    }
                    catch (Exception ex)
                    {
                        PerformanceLogger.Error("сдача", "примечание " + i, ex);
                    }
                }
            }

            // Revisions follow the same rule: full count in the message, places for the first 10.
            int revisions = Com.GetInt(Com.Get(doc, "Revisions"), "Count");
            if (revisions > 0)
            {
                tags.Add("незавершённые исправления: " + revisions
                    + " — примите или отклоните их (Рецензирование)");
                var all = Com.Get(doc, "Revisions");
                for (int i = 1; i <= Math.Min(revisions, 10); i++)
                {
                    try
                    {
                        var r = Com.Get(Com.Call(all, "Item", i), "Range");
                        Add(item, new Place { Start = Com.GetInt(r, "Start"), End = Com.GetInt(r, "End"),
                            Label = "исправление " + i });
                    }
                    catch (Exception ex)
                    {
                        PerformanceLogger.Error("сдача", "исправление " + i, ex);
                    }
                }
            }
            bool tracking = false;
            // A failure reading the tracking flag counts as tracking off.
            try { tracking = Convert.ToBoolean(Com.Get(doc, "TrackRevisions")); } catch { }
            if (tracking) tags.Add("включён режим исправлений");

            int highlighted = 0;
            var content = Com.Get(doc, "Content");
            var find = Com.Get(content, "Find");
            Com.Call(find, "ClearFormatting");
            Com.TrySet(find, "Text", "");
            Com.TrySet(find, "Format", true);
            Com.TrySet(find, "Forward", true);
            Com.TrySet(find, "Wrap", 0);
            // Highlighted runs are found by a formatted Find with the same forward-progress guard;
            // at most 200 are counted.
            Com.TrySet(find, "Highlight", 1);   // любое выделение цветом
            int lastH = -1;
            for (int i = 0; i < 200; i++)
            {
                if (!Convert.ToBoolean(Com.Call(find, "Execute"))) break;
                int s = Com.GetInt(content, "Start"), e = Com.GetInt(content, "End");
                if (s <= lastH || e <= s) break;
                lastH = s;
                highlighted++;
                Add(item, new Place { Start = s, End = e, Label = "выделение цветом" });
                Com.Call(content, "Collapse", 0); // wdCollapseEnd
                if (e >= p.DocEnd) break;
            }
            // Reaching the 200-hit limit is shown as «200+».
            if (highlighted > 0) tags.Add("выделение цветом: " + (highlighted >= 200 ? "200+" : highlighted.ToString()) + " мест");

            if (tags.Count == 0) return new Item { Level = Level.Good,
                Message = "Примечаний, исправлений и выделения цветом нет" };
            // Comments, revisions, tracking and highlights are all Warn, never Bad.
            item.Level = Level.Warn;
            string text = string.Join("; ", tags.ToArray());
            item.Message = char.ToUpper(text[0]) + text.Substring(1);
            return item;
        }

        // -------------------------------------------------------------- нормоконтроль

        /// <summary>
        /// Дописывает в отчёт пункт нормоконтроля. Кнопки «Исправить» у оформления нет — только отчёт.
        /// </summary>
        public static void RunNorm(Report report, FormatTemplate template, Action<string> progress)
        {
            // Reuses the item Run left pending, or adds one when the report has none.
            var item = report.Find(CodeNorm);
            if (item == null)
            {
                item = new Item { Code = CodeNorm, Title = "Нормоконтроль" };
                report.Items.Add(item);
            }
            // The formatting check uses the report's document and kind; its result is kept whole
            // on the item for the full report view.
            var n = NormControl.Check(report.Document, template, progress, report.Kind);
            n.DocumentName = report.DocumentName;
            item.Norm = n;
            // Old places are cleared, then findings with a position that are not formatting-only
            // are added up to MaxPlaces.
            item.Places.Clear();
            // Any error makes it Bad, remarks alone Warn, neither Good.
            item.Level = n.Errors > 0 ? Level.Bad : n.Remarks > 0 ? Level.Warn : Level.Good;
            item.Message = (n.Errors == 0 && n.Remarks == 0 ? "Нарушений оформления не найдено"
                : n.Summary()) + " · " + n.Rules;
            item.Action = n.Findings.Count > 0 ? ActionOpenNorm : null;
            item.ActionText = n.Findings.Count > 0 ? "Открыть отчёт" : null;
            foreach (var f in n.Findings)
                if (f.HasPlace && !f.Formatting && item.Places.Count < MaxPlaces)
                    item.Places.Add(new Place { Start = f.Start, End = f.End, Label = f.Message });
            // Remedy is set here rather than by Classify: any formatting result that is not Good
            // is for the user to fix.
            item.Remedy = item.Level == Level.Good ? Remedy.None : Remedy.Human;
            PerformanceLogger.Event("сдача", "нормоконтроль в проверке: {0}, {1} мс",
                new object[] { n.Summary(), n.ElapsedMs });
        }

        /// <summary>Последний отчёт по этому документу, если он ещё жив.</summary>
        internal static Report LatestFor(object doc)
        {
            // Returns the report only while it is still alive and was built for this very document
            // object.
            var report = latest != null ? latest.Target as Report : null;
            return report != null && doc != null && ReferenceEquals(report.Document, doc) ? report : null;
        }

        /// <summary>Раскладывает пункты по тому, кто их исправит, и собирает работы для ИИ с оценкой.</summary>
        public static void Classify(Report report)
        {
            // Remembers the report for LatestFor and rebuilds AiNeeds from scratch, so calling it
            // again does not duplicate entries.
            if (report != null) latest = new WeakReference(report);
            report.AiNeeds.Clear();
            foreach (var item in report.Items)
            {
                // Good, Pending and Info items need nothing and get no AI needs.
                if (item.Level == Level.Good || item.Level == Level.Pending || item.Level == Level.Info)
                {
                    item.Remedy = Remedy.None;
                    continue;
                }
                // Priority: an automatic action wins over AI help, AI help over manual work.
                if (IsSafeFix(item.Action) || item.Action == ActionInsertToc)
                    item.Remedy = Remedy.Auto;
                else if (item.Ai.Exists(a => a.Key == AiIntro || a.Key == AiConclusion
                    || a.Key == AiBibliography)) item.Remedy = Remedy.Ai;
                else item.Remedy = Remedy.Human;
                // Each intro, conclusion or bibliography key becomes one AiNeed with its price;
                // review and defense keys are not collected here.
                foreach (var a in item.Ai)
                {
                    if (a.Key != AiIntro && a.Key != AiConclusion && a.Key != AiBibliography) continue;
                    // Bibliography asks for at least one source even when SourcesNeeded is 0; the
                    // other needs carry count 0.
                    int count = a.Key == AiBibliography ? Math.Max(report.SourcesNeeded, 1) : 0;
                    string title = a.Key == AiIntro ? "введение"
                        : a.Key == AiConclusion ? WorkKinds.ConclusionTitle(report.Kind).ToLowerInvariant()
                            : "подобрать " + NormControl.Plural(count, "источник", "источника", "источников");
                    report.AiNeeds.Add(new AiNeed { Key = a.Key, Title = title, Count = count,
                        Units = EstimateUnits(a.Key, report.Characters, count), Item = item });
                }
            }
        }

        // -------------------------------------------------------------- исправление

        /// <summary>
        /// Исправляет пункт его действием: обновить или собрать содержание, перенумеровать рисунки или
        /// таблицы. null — сделано, иначе причина отказа.
        /// </summary>
        public static string Fix(object doc, Item item, FormatTemplate template)
        {
            // Dispatch by action code; null means done, any string is the reason shown to the
            // user.
            if (item == null || string.IsNullOrEmpty(item.Action)) return "Этот пункт само не исправляется";
            switch (item.Action)
            {
                case ActionUpdateToc:       return UpdateContents(doc);
                case ActionInsertToc:       return InsertContents(doc, template);
                case ActionRenumberFigures:
                case ActionRenumberTables:  return Renumber(doc, item.Action == ActionRenumberTables)
                        .Problem;           // null — сделано
                default:
                    PerformanceLogger.Event("сдача",
                        "отказ: действие {0} не исправляется само", new object[] { item.Action });
                    return "Этот пункт само не исправляется";
            }
        }

        /// <summary>Что сделали и что нет — чтобы показать оба списка:</summary>
        public sealed class AutoResult
        {
            public readonly List<string> Done = new List<string>();
            public readonly List<string> Failed = new List<string>();
        }

        /// <summary>
        /// «Исправить всё» — каждый автоматический пункт своим действием.
        /// </summary>
        public static AutoResult FixAuto(object doc, Report report, FormatTemplate template)
        {
            var result = new AutoResult();
            if (doc == null || report == null) return result;
            // Actions run in this fixed order, each at most once, on the first Auto item that
            // carries it.
            string[] actions = { ActionRenumberFigures, ActionRenumberTables, ActionUpdateToc, ActionInsertToc };
            foreach (string action in actions)
            {
                var item = report.Items.Find(i => i.Action == action && i.Remedy == Remedy.Auto);
                if (item == null) continue;
                string what = action == ActionRenumberFigures ? "нумерация рисунков"
                    : action == ActionRenumberTables ? "нумерация таблиц"
                    : action == ActionInsertToc ? "содержание собрано" : "содержание обновлено";
                string problem;
                // An exception from one fix is logged and recorded as that fix's failure; the
                // remaining fixes still run.
                try { problem = Fix(doc, item, template); }
                catch (Exception ex) { PerformanceLogger.Error("сдача", "исправление " + action, ex); problem = ex.Message; }
                if (problem == null) result.Done.Add(what); else result.Failed.Add(what + ": " + problem);
            }
            PerformanceLogger.Event("сдача", "само исправлено: {0}; не вышло: {1}",
                new object[] { string.Join(", ", result.Done.ToArray()),
                    string.Join("; ", result.Failed.ToArray()) });
            return result;
        }

        /// <summary>Нормоконтроль не завершился: пункт предлагает запустить его снова.</summary>
        public static void NormStopped(Report report, string why)
        {
            var item = report.Find(CodeNorm);
            // Without a formatting item there is nothing to update; otherwise it turns into a Warn
            // prompt with the run-again action, and Remedy.None keeps it out of the Auto and Human
            // lists.
            if (item == null) return;
            item.Level = Level.Warn;
            item.Message = why;
            item.Norm = null;
            item.Action = ActionRunNorm;
            item.ActionText = "Проверить оформление";
            item.Remedy = Remedy.None;
        }

        /// <summary>Показывает место в Word; если позиция неизвестна — сначала ищет его по тексту.</summary>
        public static string Show(object doc, Place place)
        {
            if (doc == null) return "Документ не найден";
            if (place == null) return "У этого пункта нет места в тексте — он о документе целиком";
            try
            {
                // A place without a known start is located by text first; Locate writes the found
                // range into the place, so later calls go straight to it.
                if (place.Start < 0 && !Locate(doc, place))
                {
                    PerformanceLogger.Event("сдача",
                        "показать: не найдено «{0}»", new object[] { Short(place.Needle) });
                    return "Не нашёл это место — документ могли изменить. Нажмите «Проверить снова»";
                }
                // The place is handed to the formatting module's reveal routine as a finding with
                // a «ready.» code.
                return NormControl.Reveal(doc, new NormControl.Finding { Code = "ready." + (place.Label ?? ""),
                    Start = place.Start, End = place.End });
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("сдача", "показать место", ex);
                return "Не удалось показать место в Word: " + ex.Message;
            }
        }

        private static string Short(string s)
        {
            s = s ?? "";
            return s.Length > 40 ? s.Substring(0, 40) + "…" : s;
        }

        /// <summary>
        /// Ищет место по тексту: сначала от подсказки, затем с начала документа.
        /// </summary>
        internal static bool Locate(object doc, Place place)
        {
            string needle = Clean(place.Needle ?? "");
            int cut = needle.IndexOfAny(new[] { '\r', '\a', '\v', '\f' });   // ищем только первую строку
            if (cut > 0) needle = needle.Substring(0, cut);
            if (needle.Length > 200) needle = needle.Substring(0, 200);      // Word не ищет строки длиннее 255 символов
            if (needle.Length == 0) return false;
            int end = Com.GetInt(Com.Get(doc, "Content"), "End");
            // Two attempts: from the hint to the end, then from the start; when the hint is
            // already 0 only one search is made.
            int[] bounds = { Math.Max(0, Math.Min(place.Hint, end)), 0 };
            foreach (int from in bounds)
            {
                var range = Com.Call(doc, "Range", from, end);
                var find = Com.Get(range, "Find");
                Com.Call(find, "ClearFormatting");
                // '^' is doubled because Word Find treats it as the start of a special-character
                // code; the search covers only the current range.
                bool found = Convert.ToBoolean(Com.Call(find, "Execute",
                    needle.Replace("^", "^^"), true, false, false, false, false, true, 0));
                if (found)
                {
                    // After a successful Find the range object spans the match, so its bounds
                    // become the place.
                    place.Start = Com.GetInt(range, "Start");
                    place.End = Com.GetInt(range, "End");
                    return true;
                }
                if (from == 0) break;
            }
            return false;
        }

        /// <summary>Смотри WordIntegration.RefreshTableOfContents.</summary>
        public static string UpdateContents(object doc)
        {
            PerformanceLogger.Event("сдача", "обновляю содержание");
            // First the shared refresh; if it fails, every field of the contents type is updated
            // directly and its result passed to WordIntegration.PlainContents, whose own failure
            // is ignored. Success needs at least one such field.
            if (WordIntegration.RefreshTableOfContents(doc)) return null;
            try
            {
                var fields = Com.Get(doc, "Fields");
                int n = Com.GetInt(fields, "Count");
                int done = 0;
                for (int i = 1; i <= n; i++)
                {
                    var field = Com.Call(fields, "Item", i);
                    if (Com.GetInt(field, "Type") != 13) continue; // wdFieldTOC
                    Com.Call(field, "Update");
                    try { WordIntegration.PlainContents(Com.Get(field, "Result")); } catch { }
                    done++;
                }
                if (done > 0) return null;
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("сдача", "обновление поля содержания", ex);
            }
            PerformanceLogger.Event("сдача", "отказ: содержание не обновилось");
            return "Не удалось обновить содержание";
        }

        /// <summary>
        /// «Собрать содержание»: смотри WordIntegration.InsertOrUpdateTableOfContentsWithTemplate.
        /// </summary>
        public static string InsertContents(object doc, FormatTemplate template)
        {
            PerformanceLogger.Event("сдача", "собираю содержание");
            if (WordIntegration.InsertOrUpdateTableOfContentsWithTemplate(doc, template)) return null;
            // The reason is WordIntegration's last connect error when there is one, otherwise a
            // generic text.
            string problem = WordIntegration.LastConnectError ?? "Не удалось собрать содержание";
            PerformanceLogger.Event("сдача", "отказ: {0}", new object[] { problem });
            return problem;
        }

        // ------------------------------------------------------ в тексте работы

        /// <summary>Подпись, найденная в документе для перенумерации.</summary>
        private sealed class CaptionSpot
        {
            public int Start, End;          // границы абзаца подписи
            /// <summary>
            /// Document offset and length of the number inside the caption: the span Renumber
            /// rewrites for typed captions.
            /// </summary>
            public int NumberAt, NumberLength;
            public string Number;           // как написано — по нему ищем ссылки
            public string Chapter;          // глава ("" — нумерация сквозная)
            public bool Field;              // номер — поле Word
            public bool Unsafe;             // перед номером поле: текст и позиции расходятся
        }

        /// <summary>
        /// Перенумеровывает подписи рисунков или таблиц по порядку и правит ссылки на них в тексте.
        /// Подписи-поля Word обновляет сам Word. Смешанные случаи не трогаются — отказ с причиной.
        /// </summary>
        public static RenumberResult Renumber(object doc, bool tables)
        {
            var result = new RenumberResult();
            var sw = Stopwatch.StartNew();
            // Captions are found by a case-sensitive Word Find for «Таблица» or «Рис»; «Рис» also
            // hits «Рисунок».
            string word = tables ? "Таблица" : "Рис";
            var caption = tables ? TableCaptionRe : FigureCaptionRe;

            // Содержание, перечни иллюстраций и титул не трогаем:
            int end = Com.GetInt(Com.Get(doc, "Content"), "End");
            // Positions inside contents and figure lists, and everything before the end of the
            // program's title bookmark, are protected from edits.
            var unsafeAt = new List<int[]>();
            foreach (string skip in new[] { "TablesOfContents", "TablesOfFigures" })
            {
                var all = Com.Get(doc, skip);
                for (int i = 1; i <= Com.GetInt(all, "Count"); i++)
                {
                    var range = Com.Get(Com.Call(all, "Item", i), "Range");
                    unsafeAt.Add(new[] { Com.GetInt(range, "Start"), Com.GetInt(range, "End") });
                }
            }
            int titleEnd = 0;
            try
            {
                var marks = Com.Get(doc, "Bookmarks");
                if (Convert.ToBoolean(Com.Call(marks, "Exists", "AF_TitlePage")))
                    titleEnd = Com.GetInt(Com.Get(Com.Call(marks, "Item", "AF_TitlePage"), "Range"), "End");
            }
            catch { }
            Func<int, bool> protect = at =>
            {
                if (at < titleEnd) return true;
                foreach (var s in unsafeAt) if (at >= s[0] && at < s[1]) return true;
                return false;
            };

            // Сначала все подписи — менять до полной проверки нельзя.
            var captions = new List<CaptionSpot>();
            // All captions are collected and checked first; every refusal below returns before a
            // single edit is made.
            foreach (var hit in FindAll(doc, word, true, end))
            {
                object range = Com.Call(doc, "Range", hit[0], hit[1]);
                object para = Com.Get(Com.Call(Com.Get(range, "Paragraphs"), "Item", 1), "Range");
                int start = Com.GetInt(para, "Start"), finish = Com.GetInt(para, "End");
                // Skips protected paragraphs and a further hit in the same paragraph as the
                // previous caption.
                if (protect(start) || captions.Count > 0 && captions[captions.Count - 1].Start == start) continue;
                var whole = Com.GetString(para, "Text");
                string trimmed = whole.TrimStart(' ', '\t', '\f', '\u00A0');
                int shift = whole.Length - trimmed.Length;
                // The hit must sit where the paragraph's text begins after leading spaces, tabs,
                // form feeds and no-break spaces.
                if (start + shift != hit[0]) continue;         // слово не в начале абзаца — не подпись
                string visible = trimmed.TrimEnd('\r', '\a');
                if (visible.Length > 300) continue;
                if (tables && ContinuationRe.IsMatch(visible)) continue;
                var m = caption.Match(visible);
                if (!m.Success || Regex.IsMatch(m.Groups[tables ? 2 : 3].Value, @"^\s+\p{Ll}"))
                    continue;

                var group = m.Groups[tables ? 1 : 2];
                // NumberAt adds the number's text offset to the paragraph start, which holds only
                // while document and text positions agree up to the number; the Unsafe test below
                // checks that for typed captions.
                var c = new CaptionSpot { Start = start, End = finish, Number = group.Value,
                    NumberAt = start + shift + group.Index, NumberLength = group.Length };
                int dot = group.Value.IndexOf('.');
                c.Chapter = dot > 0 ? group.Value.Substring(0, dot) : "";
                var fields = Com.Get(para, "Fields");
                // Any sequence field in the paragraph makes it a field caption, whose number Word
                // recomputes itself.
                for (int i = 1; i <= Com.GetInt(fields, "Count") && !c.Field; i++)
                    c.Field = Com.GetInt(Com.Call(fields, "Item", i), "Type") == 12; // wdFieldSequence
                if (!c.Field)
                {
                    // For typed captions the document text from the paragraph start to the
                    // number's end must equal the same prefix of the paragraph text; a mismatch
                    // marks the caption Unsafe.
                    int prefix = c.NumberAt + c.NumberLength;
                    string seen = Com.GetString(Com.Call(doc, "Range", start, prefix), "Text");
                    c.Unsafe = seen != whole.Substring(0, Math.Min(whole.Length, prefix - start));
                }
                captions.Add(c);
            }
            result.Captions = captions.Count;
            if (captions.Count == 0) { result.Problem = "Подписей " + (tables ? "таблиц" : "рисунков") + " не нашлось"; return result; }
            // Mixing per-chapter and running numbers is refused.
            if (captions.Exists(c => c.Chapter.Length > 0) && captions.Exists(c => c.Chapter.Length == 0))
            {
                result.Problem = "Нумерация смешанная (часть по главам) — поправьте подписи вручную";
                PerformanceLogger.Event("сдача",
                    "отказ перенумерации: {0}", new object[] { result.Problem });
                return result;
            }
            int fieldCaptions = captions.FindAll(c => c.Field).Count;
            // A mix of field captions and typed captions is refused; all fields or all text are
            // both accepted.
            if (fieldCaptions > 0 && fieldCaptions < captions.Count)
            {
                result.Problem = "Часть подписей — поля Word, часть — текст: перенумеруйте вручную";
                PerformanceLogger.Event("сдача",
                    "отказ перенумерации: {0}", new object[] { result.Problem });
                return result;
            }
            // A single Unsafe caption stops the whole renumbering.
            var odd = captions.Find(c => c.Unsafe);
            if (odd != null)
            {
                result.Problem = "У подписи " + (tables ? "таблицы " : "рисунка ") + odd.Number
                    + " перед номером поле Word — перенумеруйте вручную";
                PerformanceLogger.Event("сдача",
                    "отказ перенумерации: {0}", new object[] { result.Problem });
                return result;
            }

            // Новые номера: старый номер → новый, для подписей и для ссылок.
            var hints = new Dictionary<string, string>();
            var seenPer = new Dictionary<string, int>();
            var edits = new List<Edit>();
            // Numbers are reassigned per chapter in document order, and each old number maps to
            // the new number of its first occurrence. Captions 1, 3, 3, 4 become 1, 2, 3, 4 and
            // the map keeps 3 → 2, so references to «3» change to 2.
            foreach (var c in captions)
            {
                int n;
                seenPer.TryGetValue(c.Chapter, out n);
                seenPer[c.Chapter] = ++n;
                string now = c.Chapter.Length > 0 ? c.Chapter + "." + n : n.ToString();
                if (!hints.ContainsKey(c.Number)) hints[c.Number] = now;
                // Поля обновляет сам Word:
                if (now == c.Number || c.Field) continue;
                edits.Add(new Edit { Start = c.NumberAt, End = c.NumberAt + c.NumberLength, Text = now });
                result.Changed++;
            }

            // Ссылки ищутся одним проходом по общему началу слова: «рис.» и «рисунок» совпадали бы дважды.
            var refs = tables ? TableRefRe : FigureRefRe;
            string letter = tables ? "табл" : "рис";
            // References are found by the lowercase stem with case ignored, skipping protected
            // areas and the caption paragraphs themselves.
            foreach (var hit in FindAll(doc, letter, false, end))
            {
                if (protect(hit[0]) || captions.Exists(c => hit[0] >= c.Start && hit[0] < c.End)) continue;
                var para = Com.Get(Com.Call(Com.Get(Com.Call(doc, "Range", hit[0], hit[1]), "Paragraphs"), "Item", 1), "Range");
                int pStart = Com.GetInt(para, "Start"), pEnd = Com.GetInt(para, "End");

                // Берём ссылку с хвостом («рисунки 1–3») и символ перед ней — для проверки границы слова.
                int slack = hit[0] > pStart ? hit[0] - 1 : hit[0];
                // The read ends at most 80 characters after the hit, at the document end or before
                // the paragraph mark, but never before the hit's own end.
                int hi = Math.Min(Math.Min(end, hit[0] + 80), Math.Max(hit[1], pEnd - 1));
                string near = Com.GetString(Com.Call(doc, "Range", slack, hi), "Text");
                bool clipped = near.Length != hi - slack;       // внутри поле: позиции текста не совпадают
                int offset = hit[0] - slack;
                var refMatch = refs.Match(near, offset);
                // The reference must start exactly at the hit; a match further on belongs to a
                // later hit.
                if (!refMatch.Success || refMatch.Index != offset) continue;

                var list = new List<Edit>();
                // The first number and each number of the tail become edits at their document
                // offsets.
                AddRefEdit(list, hints, slack + refMatch.Groups[1].Index, refMatch.Groups[1].Value);
                int tailAt = refMatch.Groups[2].Index;
                foreach (Match num in Regex.Matches(refMatch.Groups[2].Value, @"\d+(?:\.\d+)?"))
                    AddRefEdit(list, hints, slack + tailAt + num.Index, num.Value);
                if (list.Count == 0) continue;
                // When field text shifted positions the whole reference is counted as skipped
                // instead of edited.
                if (clipped) result.Skipped++;
                else { edits.AddRange(list); result.References += list.Count; }
            }

            // С конца: длина номера меняется, и ранние позиции остаются верными.
            edits.Sort((a, b) => b.Start.CompareTo(a.Start));
            object app = Com.Get(doc, "Application");
            object undo = null;
            try
            {
                // All edits and the field update go into one custom undo record when Word offers
                // UndoRecord; without it the edits are made anyway.
                undo = Com.Get(app, "UndoRecord");
                Com.Call(undo, "StartCustomRecord", tables ? "Перенумерация таблиц" : "Перенумерация рисунков");
            }
            catch { undo = null; }
            try
            {
                foreach (var e in edits)
                    Com.Set(Com.Call(doc, "Range", e.Start, e.End), "Text", e.Text);
                // Field captions got no text edits; updating every document field recomputes their
                // numbers, then WordIntegration.PlainAllContents runs on the document.
                if (fieldCaptions > 0)
                {
                    Com.Call(Com.Get(doc, "Fields"), "Update");
                    WordIntegration.PlainAllContents(doc);
                    result.Fields = true;
                }
            }
            finally
            {
                // The undo record is closed even when an edit throws, and a failure to close it is
                // ignored.
                if (undo != null) { try { Com.Call(undo, "EndCustomRecord"); } catch { } }
            }
            PerformanceLogger.Event("сдача",
                "перенумерация {0}: подписей {1}, изменено {2}, ссылок {3}, пропущено {4}, поля {5}, {6} мс",
                new object[] { tables ? "таблиц" : "рисунков", result.Captions, result.Changed,
                    result.References, result.Skipped, result.Fields, sw.ElapsedMilliseconds });
            return result;
        }

        /// <summary>Ссылка с номером, которого нет среди подписей, не трогается.</summary>
        private static void AddRefEdit(List<Edit> edits, Dictionary<string, string> map, int at, string number)
        {
            // Numbers that keep their value produce no edit either.
            string now;
            if (!map.TryGetValue(number, out now) || now == number) return;
            edits.Add(new Edit { Start = at, End = at + number.Length, Text = now });
        }

        /// <summary>
        /// A pending replacement of document range [Start, End) with Text.
        /// </summary>
        private sealed class Edit
        {
            public int Start, End;
            public string Text;
        }

        /// <summary>
        /// Collects the ranges of a plain-text Find over the content in document order, at most
        /// 5000; stops when Word finds nothing more, the start stops advancing or a hit reaches
        /// end.
        /// </summary>
        private static List<int[]> FindAll(object doc, string text, bool matchCase, int end)
        {
            var list = new List<int[]>();
            object content = Com.Get(doc, "Content");
            var find = Com.Get(content, "Find");
            Com.Call(find, "ClearFormatting");
            int last = -1;
            for (int i = 0; i < 5000; i++)
            {
                bool found = Convert.ToBoolean(Com.Call(find, "Execute", text, matchCase, false, false,
                    false, false, true, 0));
                if (!found) break;
                int s = Com.GetInt(content, "Start"), e = Com.GetInt(content, "End");
                if (s <= last || e <= s) break;
                last = s;
                list.Add(new[] { s, e });
                Com.Call(content, "Collapse", 0);
                if (e >= end) break;
            }
            return list;
        }
    }
}
