/*
 * Compares the formatting actually found in a Word document with a rule set, reading everything
 * through late-bound COM calls made via Com. The public Check overloads settle the options, the
 * rules label and the work kind, then build a Pass. The Pass reads the title page bounds, the
 * table-of-contents ranges and the tables before it walks the paragraphs, because each paragraph
 * is filtered and classified against them. While it walks, it runs the per-paragraph checks and
 * collects captions. The document-wide checks then run over those collections. FinishFindings
 * counts the results, adds pages and text anchors and sorts them, and Reveal later uses a
 * finding's offsets and anchor to select that place in Word.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using WindowCapture.App;
using WindowCapture.Models;
using WindowCapture.Native;

namespace WindowCapture.Integration
{
    // Нормоконтроль оформления работы в Word. Сравнивает то, что реально лежит
    // в документе, с правилами: по ГОСТ 7.32 — когда работу оформляют
    // не по методичке, по методичке — её же значениями, которые снимают с
    // шаблона. Тут работают только правила оформления: ни грамматику, ни стиль,
    // ни смысл текст не оценивают.
    //
    // Замечания приходят пользователю списком мест: каждое можно найти в тексте
    // (Start/End — смещения в документе, Page — страница). Что можно исправить
    // автоматически, а что решает человек — отмечено в самом замечании.
    //
    // Внешних сборок не требует: проход по документу — Range.Paragraphs,
    // Fields, PageSetup и закладки, чтение — Word COM через Com.
    public static class NormControl
    {
        // Категории замечаний, в них же они группируются в отчёте.
        public const string CatMargins = "Поля страницы";
        /// <summary>
        /// Each finding's Category holds one of these strings, and CategoryOrder puts them in this
        /// order in the report.
        /// </summary>
        public const string CatBody = "Основной текст";
        public const string CatHeadings = "Заголовки и структура";
        public const string CatFigures = "Рисунки";
        public const string CatTables = "Таблицы";
        public const string CatSources = "Ссылки на источники";
        public const string CatPages = "Номера страниц";
        public const string CatSpacing = "Пробелы и пустые строки";

        // Выравнивание абзаца, wdParagraphAlignment (по левому краю — 0 … по
        // ширине — 3; 5, 7 и 8 — тоже варианты выравнивания по ширине).
        private const int AlignLeft = 0, AlignCenter = 1, AlignRight = 2;
        /// <summary>
        /// Distribute (4) has its own name in AlignName and is not among the justified codes 3, 5,
        /// 7 and 8, so CheckBody reports a distributed paragraph as not justified.
        /// </summary>
        private const int AlignJustify = 3, AlignDistribute = 4;

        // Междустрочный интервал, wdLineSpacing.
        private const int SpaceSingle = 0, Space15 = 1, SpaceDouble = 2;
        /// <summary>
        /// With the multiple rule, Word's LineSpacing is in points and the checks divide it by 12
        /// to get lines, so 18 pt gives 1.5. The at-least and exactly rules have no multiplier and
        /// are reported separately as fixed spacing.
        /// </summary>
        private const int SpaceAtLeast = 3, SpaceExactly = 4, SpaceMultiple = 5;

        // Так пишет Word неизвестный размер: "не определено".
        private const float Undefined = 9999999f;

        // Range.Information, wdActiveEndPageNumber и общее число страниц.
        private const int InfoPage = 3, InfoPages = 4;
        // WdFieldType: номер страницы.
        private const int FieldPage = 33;
        // Range.GoTo: перейти к странице.
        private const int GoToPage = 1, GoToAbsolute = 1;

        // Насколько абзац может отличаться от правила, чтобы не считаться
        // нарушением: точность Word хранит дробную (отступ "1,25 см").
        private const float IndentTolerancePt = 0.5f;
        /// <summary>
        /// The Margin check converts points to millimetres first, so this tolerance is compared in
        /// millimetres. With a 30 mm rule, any value from 29.5 to 30.5 mm passes.
        /// </summary>
        private const float MarginToleranceMm = 0.5f;
        /// <summary>
        /// Applies to body, heading and caption font sizes: 13.8 pt against a 14 pt rule passes,
        /// 13.5 pt does not.
        /// </summary>
        private const float SizeTolerancePt = 0.25f;
        /// <summary>
        /// Measured in lines, not points: 1.54 against a 1.5 rule passes, 1.6 fails.
        /// </summary>
        private const float SpacingTolerance = 0.05f;

        /// <summary>
        /// Num formats every number in messages with this culture, so 1.25 prints with a comma, as
        /// "1,25".
        /// </summary>
        private static readonly System.Globalization.CultureInfo Ru =
            System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

        // «Рисунок 2.3 – Вывод»; дефис после номера допустим.
        private static readonly Regex FigureCaptionRe =
            new Regex(@"^\s*Рисунок\s+(\d+(?:\.\d+)*)(.*)$", RegexOptions.Singleline);

        // «Таблица 3 – Состав отчётов», «Таблица 1.2 – …»; «Таблица 1 Название»
        // без дефиса тоже встречается.
        private static readonly Regex TableCaptionRe =
            new Regex(@"^\s*Таблица\s+(\d+(?:\.\d+)*)(.*)$", RegexOptions.Singleline);

        // «Продолжение таблицы 3», «Окончание таблицы 3».
        private static readonly Regex ContinuationRe =
            new Regex(@"^\s*(Продолжение|Окончание)\s+таблицы\s+\d",
                RegexOptions.IgnoreCase);

        // Сокращённая подпись «Рис. 3 – …» / «Рис. 3.2 …» — по ГОСТ пишут
        // «Рисунок».
        private static readonly Regex ShortFigureRe =
            new Regex(@"^\s*Рис\.\s*\d+(?:\.\d+)*\s*([–—\-:.]|\s\p{Lu})");

        // Ссылка на рисунок: «рис. 2.3», «рисунке 3», «рисунках 1–3» и
        // «рисунков 1, 2 и 3»; хвост Group(2) — остальные номера списка.
        // Слово должно кончаться: «гистограммы» — не ссылка на «рис.».
        private static readonly Regex FigureRefRe =
            new Regex(@"(?<!\p{L})рис(?:унок|унк\p{L}*|\.)?\s*(\d+)((?:\s*(?:,|\bи\b|–|—|-)\s*\d+)*)",
                RegexOptions.IgnoreCase);

        /// <summary>
        /// Mirrors FigureRefRe for "табл.", "таблица", "таблице" and similar forms. Group 1 is the
        /// first number and Group 2 is the tail of further numbers, which AddTail expands.
        /// </summary>
        private static readonly Regex TableRefRe =
            new Regex(@"(?<!\p{L})табл(?:иц\p{L}*|\.)?\s*(\d+)((?:\s*(?:,|\bи\b|–|—|-)\s*\d+)*)",
                RegexOptions.IgnoreCase);

        // Ссылка на источник в тексте — «[1]», «[2, 3]», «[4–6]»; «[sic]» и
        // другие вставки без цифр не считаются ссылкой.
        private static readonly Regex CiteRe =
            new Regex(@"\[([^\[\]\r\n]{1,60})\]");

        // Двойной пробел внутри строки. Группа пробелов целиком — иначе в
        // длинной группе одно место посчиталось бы несколько раз.
        private static readonly Regex DoubleSpaceRe =
            new Regex(@"(?<=\S) {2,}(?=\S)");

        // Сокращение может кончаться точкой, за которой правило про одну точку
        // в конце подписи обязано замолчать: «т.д.», «и т.д.», «рис.», «пр.»,
        // «им. И.И. Иванова».
        private static readonly Regex AbbreviationEndRe =
            new Regex(@"(?<!\p{L})(т\.\s?д|т\.\s?п|т\.\s?е|др|пр|см|рис|табл|им|гг?|вв?|стр|с)\.$",
                RegexOptions.IgnoreCase);

        // Номер позиции списка литературы в начале абзаца: «3. Иванов…»,
        // «12) Петров…».
        private static readonly Regex EntryNumberRe =
            new Regex(@"^\s*(\d{1,3})\s*[.)]?\s+\S");

        // Одно замечание. Start..End — смещения в документе (-1 — места нет,
        // замечание о документе целиком).
        public sealed class Finding
        {
            /// <summary>
            /// Code is built from a rule prefix plus a suffix, such as "caption.dash" or
            /// "table.noref". The report groups findings by Category and CategoryOrder sorts them.
            /// </summary>
            public string Category;      // одна из категорий выше
            public string Code;          // машинный код правила
            public bool IsError;         // true — нарушение, false — замечание/совет
            /// <summary>
            /// Only marks the finding. Nothing here changes the document. Several rules take this
            /// flag from options such as CleanWhitespace or RenumberFigures.
            /// </summary>
            public bool Formatting;      // исправляется автоматически, без решения человека
            public string Message;       // что не так, для человека
            public int Start = -1;       // смещения в документе (-1 — места нет)
            public int End = -1;
            /// <summary>
            /// FinishFindings fills this in after all checks have run. It stays 0 for findings with
            /// no place or when Word could not answer.
            /// </summary>
            public int Page;             // номер страницы (1-based, 0 — неизвестна)
            public string Quote;         // кусок текста вокруг замечания
            /// <summary>
            /// FinishFindings sets this to at most 24 characters starting at Start, and only when
            /// End &gt; Start. Reveal compares it with the current text to detect edits.
            /// </summary>
            public string Anchor;        // текст из документа на момент проверки

            /// <summary>
            /// Drives the wording in the report; the counters Errors and Remarks in Result split
            /// findings the same way.
            /// </summary>
            public string Severity { get { return IsError ? "ошибка" : "замечание"; } }

            /// <summary>
            /// Whole-document findings, such as a missing introduction or missing page numbers, are
            /// created with Start = -1, and Reveal refuses to show them.
            /// </summary>
            public bool HasPlace { get { return Start >= 0; } }

            public override string ToString()
            {
                return Severity + " " + Code + " @" + Start + ".." + End +
                    " стр." + Page + ": " + Message;
            }
        }

        /// <summary>
        /// Everything one check produces: findings, notes about what was not checked, counters and
        /// the document reference. Pass creates one Result and returns it from Check.
        /// </summary>
        public sealed class Result
        {
            /// <summary>
            /// Sorted by FinishFindings: by category order, then by Start, then by the order in
            /// which the checks found them.
            /// </summary>
            public readonly List<Finding> Findings = new List<Finding>();
            /// <summary>
            /// Plain notes about what was not checked. They are not counted as errors or remarks.
            /// </summary>
            public readonly List<string> Notes = new List<string>();  // что не проверялось и почему
            // По какому стандарту проверено: "по ГОСТ 7.32-2017" или "по методичке".
            public string Rules = "по ГОСТ 7.32-2017";

            /// <summary>
            /// Both counters are filled only by FinishFindings, one per finding, according to
            /// IsError.
            /// </summary>
            public int Errors;
            public int Remarks;
            public int Paragraphs;       // абзацев в документе
            /// <summary>
            /// Paragraphs counts every paragraph read outside the title page and contents,
            /// including empty ones. Checked counts only those actually compared with some rule or
            /// recorded as a caption.
            /// </summary>
            public int Checked;          // из них сверены с правилами
            /// <summary>
            /// Incremented when reading a paragraph throws, and also for paragraphs whose kind has
            /// no rule, such as figure sentences that only look like captions.
            /// </summary>
            public int Skipped;          // не удалось прочитать
            public int Pages;            // страниц
            public long ElapsedMs;
            public string DocumentName;  // имя документа в Word
            public string Preface;       // предупреждение, показываемое перед отчётом
            /// <summary>
            /// Keeps the COM document so that Reveal can be called later with this same reference.
            /// </summary>
            public object Document;       // та же COM-ссылка, что передали в Check

            /// <summary>
            /// Joins the two counts with Plural, so 3 errors and 21 remarks give "3 ошибки, 21
            /// замечание". With both counts at zero it gives the no-violations text.
            /// </summary>
            public string Summary()
            {
                if (Errors == 0 && Remarks == 0) return "Нарушений не найдено";
                var parts = new List<string>();
                if (Errors > 0) parts.Add(Plural(Errors, "ошибка", "ошибки", "ошибок"));
                if (Remarks > 0) parts.Add(Plural(Remarks, "замечание", "замечания", "замечаний"));
                return string.Join(", ", parts.ToArray());
            }
        }

        // Абзац документа, как его прочитал проход.
        private sealed class Para
        {
            /// <summary>
            /// Start and End are the Word range offsets, with End past the paragraph mark. Raw is
            /// the range text as Word returned it. Text is Raw trimmed for rule matching.
            /// </summary>
            public int Start;
            public int End;
            public string Raw;
            public string Text;
            /// <summary>
            /// Comes from DocumentFormatter.Classify, and ReadParagraph's switch decides from it
            /// which rules apply.
            /// </summary>
            public DocumentFormatter.Kind Kind;
            public bool InTable;
            /// <summary>
            /// Range and Paragraph are live COM objects that the later checks read again, for font,
            /// spacing, page breaks and list numbering.
            /// </summary>
            public object Range;
            public object Paragraph;

            // Текст абзаца совпадает по длине с его диапазоном: смещения внутри
            // текста можно переводить в смещения документа.
            public bool Exact { get { return Raw.Length == End - Start; } }
        }

        /// <summary>
        /// A figure or table caption reduced to what the numbering checks need. For "Рисунок 2.3 –
        /// Схема", Number is 2 and Chapter is true.
        /// </summary>
        private sealed class Caption
        {
            public Para Para;
            public int Number;
            public bool Chapter;
        }

        /// <summary>
        /// Offsets and size of one Word table. CheckTables treats a table with fewer than 2 rows or
        /// 2 columns as layout and skips it.
        /// </summary>
        private sealed class TableInfo
        {
            public int Start;
            public int End;
            public int Rows;
            public int Columns;
        }

        // ---------------------------------------------------------------
        // Запуск
        // ---------------------------------------------------------------

        public static Result Check(object doc, FormatTemplate template,
            Action<string> progress)
        {
            // Passes WorkKind.Unknown, so the private overload works out the kind itself through
            // KindOf.
            return Check(doc, template, progress, WorkKind.Unknown);
        }

        // По методичке, если она есть: значения берутся со снятого с неё
        // шаблона; без шаблона — по ГОСТ 7.32.
        public static Result Check(object doc, FormatTemplate template,
            Action<string> progress, WorkKind kind)
        {
            // The label goes into Result.Rules and into the log. The gost flag below is true
            // exactly when no template was given.
            var rules = template == null ? "по ГОСТ 7.32-2017"
                : "по методичке «" + TemplateStore.Title(template) + "»";
            return Check(doc, DocumentFormatter.Options.FromTemplate(template),
                template == null, progress, rules, template, kind);
        }

        // По правилам из настроек программы; gost = true — вдобавок правила
        // ГОСТ 7.32 для заголовков и структуры работы.
        public static Result Check(object doc, DocumentFormatter.Options o,
            bool gost, Action<string> progress)
        {
            // Unlike the template overload, this one never sets a heading size or boldness from a
            // template, so CheckHeading uses the body size and expects bold headings.
            return Check(doc, o, gost, progress, gost ? "по ГОСТ 7.32-2017" : "по методичке",
                null, WorkKind.Unknown);
        }

        private static Result Check(object doc, DocumentFormatter.Options o, bool gost,
            Action<string> progress, string rules, FormatTemplate template, WorkKind kind)
        {
            // A null document is the only argument rejected. Null options fall back to a default
            // Options object, and a null progress callback is accepted because Say checks for it.
            if (doc == null) throw new ArgumentNullException("doc");
            if (o == null) o = new DocumentFormatter.Options();
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var pass = new Pass(doc, o, gost, progress);
            // An explicit kind wins. Otherwise the saved or detected kind is used, and Unknown
            // simply turns off the lab-specific heading and structure rules.
            pass.Kind = kind != WorkKind.Unknown ? kind : KindOf(doc);
            // Heading sizes outside 6 to 72 pt are ignored, leaving HeadingSize at -1, so
            // CheckHeading falls back to 16 pt for lab section headings or to the body size.
            if (template != null && template.HeadingSizePt.HasValue
                && template.HeadingSizePt.Value >= 6
                && template.HeadingSizePt.Value <= 72)
            {
                pass.HeadingSize = template.HeadingSizePt.Value;
                pass.HeadingSizeFromTemplate = true;
            }
            // Without a template value, HeadingBold keeps its default of true.
            if (template != null && template.HeadingBold.HasValue)
                pass.HeadingBold = template.HeadingBold.Value;
            pass.Result.Rules = rules;
            // Ход и итог проверки — в журнал.
            PerformanceLogger.Event("нормоконтроль", "проверка «{0}» {1}, вид работы {2}",
                Com.GetString(doc, "Name"), rules,
                pass.Kind == WorkKind.Unknown ? "не известен" : WorkKinds.Code(pass.Kind));
            // Runs the whole check synchronously on the caller's thread. Progress text goes only
            // through the callback.
            pass.Run();
            var r = pass.Result;
            r.ElapsedMs = watch.ElapsedMilliseconds;
            PerformanceLogger.Event("нормоконтроль",
                "итог: {0}; абзацев {1}, проверено {2}, пропущено {3}, страниц {4}, {5} мс",
                r.Summary(), r.Paragraphs, r.Checked, r.Skipped, r.Pages, r.ElapsedMs);
            // For example, with 55 findings the first 40 are logged, followed by one line "…и ещё
            // 15".
            const int cap = 40; // огромные документы: лог — не отчёт
            var logged = 0;
            foreach (var f in r.Findings)
            {
                // The post-increment means the test sees 0 through 39 for the first 40 findings,
                // and the 41st finding triggers the summary line and stops the loop.
                if (logged++ >= cap)
                {
                    PerformanceLogger.Event("нормоконтроль",
                        "…и ещё {0}", r.Findings.Count - cap);
                    break;
                }
                PerformanceLogger.Event("нормоконтроль", "{0} [{1}{2}] стр. {3}: {4}",
                    f.IsError ? "замечание" : "совет", f.Code ?? f.Category ?? "",
                    f.Formatting ? ", уберёт оформление" : "", f.Page, f.Message);
            }
            foreach (var n in r.Notes)
                PerformanceLogger.Event("нормоконтроль", "не проверялось: {0}", n);
            return r;
        }

        // Какую работу проверяем: запомненный в закладке форматировщика выбор
        // (см. WordIntegration.ReadWorkKind), а иначе — по началу документа.
        private static WorkKind KindOf(object doc)
        {
            try
            {
                // A kind saved earlier by the formatter takes priority over detecting it from the
                // text.
                var saved = WordIntegration.ReadWorkKind(doc);
                if (saved != WorkKind.Unknown) return saved;
                // Only the start of the document is given to detection, so the kind depends on how
                // the title page and the first sections read.
                return WorkKinds.Detect(WordIntegration.GetDocumentStart(doc, 2500));
            }
            catch (Exception e)
            {
                // A COM failure is not fatal. The check goes on with Unknown, and the log says
                // that sections are treated as in a course work.
                PerformanceLogger.Event("нормоконтроль",
                    "вид работы не прочитан ({0}) — разделы проверяются как у курсовой", e.Message);
                return WorkKind.Unknown;
            }
        }

        // ---------------------------------------------------------------
        // Показ места нарушения в Word
        // ---------------------------------------------------------------

        // Выделяет в Word место замечания и выводит окно документа вперёд.
        // Возвращает null, если всё получилось, или сообщение для пользователя:
        // например, что документ меняли после проверки и место могло сместиться.
        public static string Reveal(object doc, Finding f)
        {
            // Findings with Start = -1 describe the whole document and have no range to select.
            if (f == null || !f.HasPlace)
                return "У этого пункта нет места в тексте — он о документе целиком";
            if (doc == null) return "Документ не найден";
            try
            {
                // Offsets are clamped to the current end of the document, which may have shrunk
                // since the check. Stop is kept between start and the end, so the range is never
                // reversed.
                var end = Com.GetInt(Com.Get(doc, "Content"), "End");
                var start = Math.Min(f.Start, end);
                var stop = Math.Min(Math.Max(f.End, start), end);

                // Тот ли текст стоит на месте, что был при проверке.
                var moved = false;
                // Reads the same number of characters at the same offset. Any difference means the
                // text moved, but the place is still selected and only the returned message
                // changes.
                if (!string.IsNullOrEmpty(f.Anchor))
                {
                    var now = Com.GetString(Com.Call(doc, "Range", new object[]
                    {
                        start, Math.Min(end, start + f.Anchor.Length),
                    }), "Text");
                    moved = now != f.Anchor;
                }

                var range = Com.Call(doc, "Range", new object[] { start, stop });
                var window = Com.Get(doc, "ActiveWindow");
                var app = Com.Get(doc, "Application");
                // If Visible cannot be read, the window is treated as hidden: it is neither
                // restored nor brought forward, and only the selection happens.
                var visible = false;
                try { visible = Convert.ToBoolean(Com.Get(app, "Visible")); }
                catch { }
                // Свёрнутое окно видимого Word разворачивается.
                if (visible && Com.GetInt(window, "WindowState") == 2)    // wdWindowStateMinimize
                    Com.TrySet(window, "WindowState", 0);                 // wdWindowStateNormal
                // Selection comes first, and ScrollIntoView then moves the view to the range. A
                // failure of the scroll is ignored, because the selection already marks the place.
                Com.Call(range, "Select");
                try { Com.Call(window, "ScrollIntoView", new object[] { range, true }); }
                catch { }
                if (visible)
                {
                    try { Com.Call(window, "Activate"); }
                    catch { }
                    // Uses the window handle for SetForegroundWindow. When the handle cannot be
                    // read, it falls back to activating the whole application.
                    var handle = IntPtr.Zero;
                    try { handle = new IntPtr(Convert.ToInt64(Com.Get(window, "Hwnd"))); }
                    catch { }
                    if (handle != IntPtr.Zero) WinApi.SetForegroundWindow(handle);
                    else
                    {
                        try { Com.Call(app, "Activate"); }
                        catch { }
                    }
                }
                PerformanceLogger.Event("нормоконтроль", "показано место {0} ({1}..{2}){3}",
                    f.Code, start, stop, moved ? ", текст сместился" : "");
                // A shifted document still counts as shown. The message only asks the user to run
                // the check again.
                return moved
                    ? "Документ меняли после проверки — место могло сместиться. Запустите нормоконтроль ещё раз."
                    : null;
            }
            catch (Exception e)
            {
                // Any COM failure is logged, and the user gets a message instead of an exception.
                PerformanceLogger.Error("нормоконтроль", "показ места в Word", e);
                return "Не удалось показать место в Word: " + e.Message;
            }
        }

        // Моноширинный шрифт — признак листинга кода: такой абзац по правилам
        // основного текста не проверяют.
        private static bool Monospaced(string font)
        {
            // Matches substrings without regard to case, so "Courier New" or any family whose name
            // contains "Mono" counts as monospaced. A null or empty name never does.
            return !string.IsNullOrEmpty(font) &&
                Regex.IsMatch(font, "Courier|Consolas|Mono|Lucida Console|Menlo", RegexOptions.IgnoreCase);
        }

        private static bool SameFont(string a, string b)
        {
            // Null is treated as an empty name, and the surrounding spaces and letter case are
            // ignored, so " times new roman" equals "Times New Roman".
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static string AlignName(int align)
        {
            // Turns a Word alignment code into words for messages. Codes 5, 7 and 8 read as
            // justified, and any other unknown code reads as "особое".
            switch (align)
            {
                case AlignLeft: return "по левому краю";
                case AlignCenter: return "по центру";
                case AlignRight: return "по правому краю";
                case AlignDistribute: return "распределённое";
                default:
                    return IsJustifiedName(align) ? "по ширине" : "особое";
            }
        }

        private static bool IsJustifiedName(int align)
        {
            // Same test as Pass.IsJustified: the justify variants 3, 5, 7 and 8 all count as
            // justified.
            return align == AlignJustify || align == 5 || align == 7 || align == 8;
        }

        private static string Num(double v, string format)
        {
            // All numbers shown to the user go through the ru-RU culture, which gives a decimal
            // comma.
            return v.ToString(format, Ru);
        }

        private static string Pt(float v)
        {
            // Rounds to one decimal place and drops a trailing zero, so 13.96 becomes "14 пт" and
            // 10.5 becomes "10,5 пт".
            return Num(Math.Round(v, 1), "0.#") + " пт";
        }

        private static string Cm(float pt)
        {
            // Converts points to centimetres (72 pt per inch, 2.54 cm per inch): 35.4 pt gives
            // 1.2488, which rounds to "1,25 см".
            return Num(Math.Round(pt * 2.54 / 72.0, 2), "0.##") + " см";
        }

        /// <summary>
        /// Russian noun agreement. Numbers ending in 11 to 14 take the "many" form; otherwise the
        /// last digit decides. So 1 and 21 take one, 22 takes few, and 5, 12 and 112 take many.
        /// </summary>
        internal static string Plural(int n, string one, string few, string many)
        {
            var m = n % 100;
            var d = n % 10;
            return n + " " + (
                m >= 11 && m <= 14 ? many
                : d == 1 ? one
                : d >= 2 && d <= 4 ? few
                : many);
        }

        // Разделы замечаний в отчёте выводятся в таком порядке, а не в порядке
        // проходов.
        public static readonly string[] CategoryOrder = new[]
        {
            CatMargins, CatBody, CatHeadings, CatFigures, CatTables, CatSources, CatPages, CatSpacing,
        };

        // Кусок текста вокруг замечания для отчёта. length <= 0 — показать начало
        // абзаца. Непечатаемые заменяются пробелами, чтобы отчёт можно было
        // рисовать строкой.
        internal static string Snippet(string text, int index, int length)
        {
            // A null or empty text gives an empty string rather than an exception.
            if (string.IsNullOrEmpty(text)) return "";
            // Replaces Word's control characters (paragraph mark, cell end, tab, line break, page
            // break) one for one with spaces. The length is unchanged, so index still points at
            // the same character.
            var s = text.Replace('\r', ' ').Replace('\u0007', ' ')
                .Replace('\t', ' ').Replace('\u000B', ' ').Replace('\u000C', ' ');
            // Without a length, shows the start of the paragraph, trimmed and cut to 60 characters
            // with an ellipsis.
            if (length <= 0)
            {
                s = s.Trim();
                return s.Length <= 60 ? s : s.Substring(0, 60).TrimEnd() + "…";
            }
            // Keeps up to 24 characters on each side of the match. For index 100 and length 2 in a
            // 300-character text, characters 76 to 125 are shown, with "…" on both ends.
            var from = Math.Max(0, index - 24);
            var to = Math.Min(s.Length, index + length + 24);
            var cut = s.Substring(from, to - from);
            return (from > 0 ? "…" : "") + cut + (to < s.Length ? "…" : "");
        }

        // ---------------------------------------------------------------
        // Один проход по документу
        // ---------------------------------------------------------------

        private sealed class Pass
        {
            /// <summary>
            /// State of one check run. The fields are filled by the Read… methods in Run and then
            /// consumed by the Check… methods, so one Pass is used once.
            /// </summary>
            public readonly Result Result = new Result();

            private readonly object doc;
            private readonly DocumentFormatter.Options o;
            private readonly bool gost;
            private readonly Action<string> progress;

            /// <summary>
            /// Only paragraphs outside the title page and the contents, in document order.
            /// Neighbour, AnchorAt's binary search and the IndexOf look-backs all rely on that
            /// order.
            /// </summary>
            private readonly List<Para> paras = new List<Para>();     // все абзацы
            /// <summary>
            /// Each entry is {start, end}, and InSkipRange treats it as half-open, so a paragraph
            /// starting exactly at end is checked.
            /// </summary>
            private readonly List<int[]> skipRanges = new List<int[]>(); // содержание, таблицы иллюстраций
            private readonly List<TableInfo> tables = new List<TableInfo>();
            private readonly List<Caption> figures = new List<Caption>();
            /// <summary>
            /// Caption-like table paragraphs collected while reading. CheckTables later decides
            /// which of them belong to a table, and References skips them as reference sources.
            /// </summary>
            private readonly List<Para> tableCaptionParas = new List<Para>();
            /// <summary>
            /// Any short "Рис. N" caption here turns off the figure reference check in
            /// CheckFigures.
            /// </summary>
            private readonly List<Para> shortCaptions = new List<Para>();
            /// <summary>
            /// Maps a document offset to its page, so that findings sharing a Start cost one page
            /// lookup.
            /// </summary>
            private readonly Dictionary<int, int> pageCache = new Dictionary<int, int>();

            /// <summary>
            /// Stays -1 without the bookmark, and IsTitle then relies only on the first-page rule.
            /// </summary>
            private int titleEnd = -1;      // конец титульного листа, закладка
            private int page2Start = int.MaxValue; // где закончилась страница 1, если закладки нет
            /// <summary>
            /// Start of the first paragraph that passed the title and contents filters, including
            /// an empty one. CheckMargins and CheckTables ignore everything before it.
            /// </summary>
            private int firstChecked = -1;  // первый проверяемый символ документа
            /// <summary>
            /// Like firstChecked, but at the first non-empty, non-break paragraph, past any leading
            /// page-break characters. CheckMargins anchors margin findings here.
            /// </summary>
            private int firstContent = -1;  // первый смысловой символ: за ним начинается текст
            private int listingParagraphs;  // абзацев моноширинного листинга кода
            private int listIndentSkipped;  // абзацев списков, чьи отступы не проверялись
            private int tableParagraphs;    // абзацев внутри таблиц — не проверялись
            private int landscapeSections;  // альбомных/зеркальных разделов — не проверялись

            /// <summary>
            /// Set by Check only for a template size between 6 and 72 pt. CheckHeading uses it for
            /// every heading in place of its own fallback.
            /// </summary>
            public float HeadingSize = -1f; // кегль заголовков по шаблону; -1 — не задан
            public bool HeadingSizeFromTemplate; // HeadingSize взят из шаблона методички
            public bool HeadingBold = true; // заголовки должны быть полужирными

            public WorkKind Kind = WorkKind.Unknown; // какую работу проверяем

            /// <summary>
            /// Run of consecutive empty paragraphs carried across ReadParagraph calls. FlushEmpty
            /// reports it and resets it when a non-empty paragraph or the end of the document
            /// arrives.
            /// </summary>
            private NormControl.Para emptyFirst, emptyLast;
            private int emptyRun;

            public Pass(object doc, DocumentFormatter.Options o, bool gost,
                Action<string> progress)
            {
                this.doc = doc;
                this.o = o;
                this.gost = gost;
                this.progress = progress;
                Result.Document = doc;
            }

            public void Run()
            {
                Say("Читаю документ…");
                Result.DocumentName = Com.GetString(doc, "Name");
                var content = Com.Get(doc, "Content");
                // The page count is needed before ReadTitle, which only looks for page 2 when
                // there are at least two pages, and later by the structure and page-number checks.
                Result.Pages = Com.GetInt(content, "Information", InfoPages);

                // The reads must come first, in this order: ReadParagraph consults titleEnd and
                // page2Start, the skip ranges and the table ranges for every paragraph.
                ReadTitle();
                ReadSkipRanges();
                ReadTables();
                ReadParagraphs();

                // Each document-wide check runs inside Part, so a COM failure in one becomes a
                // note and the rest still run. They only read the collections built above.
                Part("Проверяю поля страниц…", "поля страниц", CheckMargins);
                Part("Сверяю нумерацию рисунков…", "рисунки", CheckFigures);
                Part("Сверяю таблицы…", "таблицы", CheckTables);
                Part("Проверяю заголовки…", "структура", CheckStructure);
                Part("Ищу номера страниц…", "номера страниц", CheckPageNumbers);

                // Notes record what was counted but not checked, so the user can see why some
                // paragraphs have no findings.
                if (listIndentSkipped > 0)
                    Result.Notes.Add("Отступы в списках (" + listIndentSkipped +
                        ") не проверялись: у перечислений свои отступы");
                if (tableParagraphs > 0)
                    Result.Notes.Add("Текст в таблицах (" + Plural(tableParagraphs, "абзац", "абзаца", "абзацев") +
                        ") по правилам основного текста не проверялся");
                if (listingParagraphs > 0)
                    Result.Notes.Add("Абзацы моноширинным шрифтом (" + listingParagraphs +
                        ") считаются листингом и не проверялись");
                if (landscapeSections > 0)
                    Result.Notes.Add("Поля альбомных и зеркальных разделов (" +
                        landscapeSections + ") не проверялись");

                // When every paragraph was filtered out, the note explains why. With first-page
                // skipping and a one-page document, that page counts as the title page.
                if (Result.Paragraphs == 0)
                    Result.Notes.Add(o.SkipFirstPage && Result.Pages <= 1
                        ? "В документе одна страница — она считается титульным листом, проверять нечего"
                        : "Проверять нечего: в документе нет текста вне титульного листа");

                Say("Готовлю отчёт…");
                // Must come last: it counts the findings from all the checks, then assigns pages
                // and anchors and sorts them.
                FinishFindings();
            }

            private void Say(string text)
            {
                // The callback is optional. Any exception it throws is not caught by Say itself.
                if (progress != null) progress(text);
            }

            /// <summary>
            /// Wraps one check. Cancellation is passed on unchanged so the caller can stop the run.
            /// Any other exception is logged and turned into a "could not check" note, and Run
            /// moves on to the next check.
            /// </summary>
            private void Part(string status, string name, Action run)
            {
                Say(status);
                try
                {
                    run();
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    PerformanceLogger.Error("нормоконтроль", name, e);
                    Result.Notes.Add("Не удалось проверить: " + name + " (" + e.Message + ")");
                }
            }

            // ------- Разбор документа -------

            // Титульный лист — диапазон закладки AF_TitlePage, которую ставит
            // форматировщик; при «не проверять первую страницу» — ещё и вся
            // первая страница.
            private void ReadTitle()
            {
                try
                {
                    // The bookmark is optional. A missing one or a failed read leaves titleEnd at
                    // -1 without stopping the check.
                    var bm = Com.Get(doc, "Bookmarks");
                    if (Convert.ToBoolean(Com.Call(bm, "Exists", new object[] { "AF_TitlePage" })))
                        titleEnd = Com.GetInt(Com.Get(Com.Call(bm, "Item", new object[] { "AF_TitlePage" }), "Range"), "End");
                }
                catch (Exception e)
                {
                    PerformanceLogger.Error("нормоконтроль", "закладка титульного листа", e);
                }

                // Page 2's start is only needed when the first page is skipped, and only exists in
                // documents of two or more pages.
                if (!o.SkipFirstPage || Result.Pages < 2) return;
                try
                {
                    // Позиция начала второй страницы.
                    var done = Com.Call(doc, "GoTo", new object[] { GoToPage, GoToAbsolute, 2 });
                    var start = Com.GetInt(done, "Start");
                    // The GoTo result is accepted only if PageOf confirms that the position really
                    // is on page 2. Otherwise page2Start stays at MaxValue and IsTitle asks for
                    // the page of each paragraph.
                    if (start > 0 &&
                        DocumentFormatter.PageOf(Com.Call(doc, "Range", new object[] { start, start })) == 2)
                        page2Start = start;
                }
                catch { }
            }

            // Содержание и таблицы иллюстраций не проверяются: их абзацы
            // оформлены по своим правилам.
            private void ReadSkipRanges()
            {
                // Both collections are read separately, so a failure reading one still keeps the
                // ranges of the other.
                foreach (var name in new[] { "TablesOfContents", "TablesOfFigures" })
                {
                    try
                    {
                        var toc = Com.Get(doc, name);
                        var count = Com.GetInt(toc, "Count");
                        for (var i = 1; i <= count; i++)
                        {
                            // Word collections are 1-based. Each range is stored as its start and
                            // end offsets.
                            var r = Com.Get(Com.Call(toc, "Item", new object[] { i }), "Range");
                            skipRanges.Add(new[] { Com.GetInt(r, "Start"), Com.GetInt(r, "End") });
                        }
                    }
                    catch (Exception e)
                    {
                        PerformanceLogger.Error("нормоконтроль", name, e);
                    }
                }
            }

            private void ReadTables()
            {
                try
                {
                    // One try covers the whole loop. If reading a table throws, the tables already
                    // added stay and the rest are not recorded.
                    var tables = Com.Get(doc, "Tables");
                    var count = Com.GetInt(tables, "Count");
                    for (var i = 1; i <= count; i++)
                    {
                        var t = Com.Call(tables, "Item", new object[] { i });
                        var r = Com.Get(t, "Range");
                        this.tables.Add(new TableInfo
                        {
                            Start = Com.GetInt(r, "Start"),
                            End = Com.GetInt(r, "End"),
                            Rows = Com.GetInt(Com.Get(t, "Rows"), "Count"),
                            Columns = Com.GetInt(Com.Get(t, "Columns"), "Count"),
                        });
                    }
                }
                catch (Exception e)
                {
                    PerformanceLogger.Error("нормоконтроль", "таблицы", e);
                }
            }

            private bool InSkipRange(int pos)
            {
                // Half-open test: pos equal to a range's end is outside it.
                foreach (var r in skipRanges)
                    if (pos >= r[0] && pos < r[1]) return true;
                return false;
            }

            // Абзац — внутри таблицы?
            private bool InTable(int pos)
            {
                // Only the paragraph's start offset is tested, against every table's [Start, End).
                foreach (var t in tables)
                    if (pos >= t.Start && pos < t.End) return true;
                return false;
            }

            private bool IsTitle(object range, int start)
            {
                // Anything starting before the end of the title-page bookmark counts as title,
                // whatever the page.
                if (titleEnd > 0 && start < titleEnd) return true;
                if (!o.SkipFirstPage) return false;
                // Positions from page 2 onward are decided without a COM call. Only paragraphs
                // before it, or every paragraph when page 2 was not found, ask PageOf.
                if (start >= page2Start) return false;
                return DocumentFormatter.PageOf(range) <= 1;
            }

            private void ReadParagraphs()
            {
                // Walks the paragraphs with First and Next rather than by index, and reports
                // progress against the initial Count.
                var paragraphs = Com.Get(doc, "Paragraphs");
                var total = Com.GetInt(paragraphs, "Count");
                var p = Com.Get(paragraphs, "First");
                var index = 0;
                // The limit of total + 5 stops the walk even if Next keeps returning paragraphs
                // beyond the original count.
                while (p != null && index < total + 5)
                {
                    index++;
                    // Progress is reported every 25 paragraphs, so a 1000-paragraph document sends
                    // 40 messages.
                    if (index % 25 == 0) Say("Проверяю абзац " + index + " из " + total + "…");
                    try
                    {
                        // A failure in one paragraph counts it as skipped and the walk continues.
                        // A failure to move to the next paragraph ends the walk with a note.
                        ReadParagraph(p);
                    }
                    catch (Exception e)
                    {
                        Result.Skipped++;
                        PerformanceLogger.Error("нормоконтроль", "абзац " + index, e);
                    }
                    try
                    {
                        p = Com.Call(p, "Next");
                    }
                    catch (Exception e)
                    {
                        PerformanceLogger.Error("нормоконтроль", "переход к абзацу " + (index + 1), e);
                        Result.Notes.Add("Проверка остановилась на абзаце " + index + " из " + total);
                        p = null;
                    }
                }
                // Reports an empty run that reaches the end of the document, since no later
                // non-empty paragraph will flush it.
                FlushEmpty();
            }

            private void ReadParagraph(object p)
            {
                var range = Com.Get(p, "Range");
                var start = Com.GetInt(range, "Start");
                // Title and contents paragraphs are not added to paras at all, so no later check
                // sees them.
                if (IsTitle(range, start)) return;     // титульный лист — отдельная работа
                if (InSkipRange(start)) return;        // содержание, таблицы иллюстраций

                var para = new Para
                {
                    Paragraph = p,
                    Range = range,
                    Start = start,
                    End = Com.GetInt(range, "End"),
                    Raw = Com.GetString(range, "Text"),
                };
                // Removes paragraph marks, newlines, spaces and cell ends at both ends. Raw stays
                // untouched for offset mapping.
                para.Text = para.Raw.Trim('\r', '\n', ' ', '\a');
                para.InTable = InTable(start);
                para.Kind = DocumentFormatter.Classify(range, para.Text);
                paras.Add(para);
                // Counts every paragraph kept, including empty ones and those later skipped.
                Result.Paragraphs++;
                if (firstChecked < 0) firstChecked = start;

                // Empty paragraphs only extend the current run and take part in no other rule.
                if (para.Kind == DocumentFormatter.Kind.Empty)
                {
                    // Returns before FlushEmpty, so an empty cell neither starts, extends nor ends
                    // a run of empty paragraphs.
                    if (para.InTable) return; // пустые ячейки — не «отбивка между абзацами»
                    if (emptyRun == 0) emptyFirst = para;
                    emptyLast = para;
                    emptyRun++;
                    return;
                }
                // Any non-empty paragraph ends the run, including a paragraph holding only a page
                // break.
                FlushEmpty();

                // Абзац из одного разрыва страницы — не текст; разрывы в начале
                // первого смыслового абзаца не считаются его началом.
                if (IsBreakOnly(para.Text)) return;
                if (firstContent < 0)
                {
                    var skipped = 0;
                    // Skips leading page-break characters only when Raw maps one to one onto the
                    // range. For Raw "\fВВЕДЕНИЕ\r" at 500, firstContent becomes 501.
                    while (para.Exact && skipped < para.Raw.Length &&
                        (para.Raw[skipped] == '\f' || para.Raw[skipped] == '\x000E')) skipped++;
                    firstContent = start + skipped;
                }
                // Runs before the kind dispatch, so double spaces are reported in headings,
                // captions and table text as well. Only monospaced text is exempt.
                CheckDoubleSpaces(para);

                // Подписи таблиц и «Продолжение/Окончание таблицы N» собираются
                // здесь, привязка к таблицам — в CheckTables.
                if (TableCaptionRe.IsMatch(para.Text) || ContinuationRe.IsMatch(para.Text))
                {
                    // «Таблица 2 содержит три колонки.» — текст про таблицу,
                    // а не её подпись.
                    if (!LooksLikeSentence(TableCaptionRe, para.Text))
                    {
                        tableCaptionParas.Add(para);
                        Result.Checked++;
                        return;
                    }
                }

                // «Рис. 3 – …» — сокращение вместо «Рисунок».
                if (para.Kind != DocumentFormatter.Kind.Caption && para.Text.Length <= 200 &&
                    ShortFigureRe.IsMatch(para.Text))
                {
                    shortCaptions.Add(para);
                    Add(CatFigures, "caption.short", false, false, "Подпись сокращена: " +
                        "по ГОСТ пишут «Рисунок 1 – Название», а не «Рис. 1»", para);
                    Result.Checked++;
                    return;
                }

                switch (para.Kind)
                {
                    case DocumentFormatter.Kind.Caption:
                        // Текст про рисунок, а не подпись к нему, — пропускается.
                        if (LooksLikeSentence(FigureCaptionRe, para.Text))
                        {
                            Result.Skipped++;
                            return;
                        }
                        Result.Checked++;
                        CheckCaptionText(para, FigureCaptionRe, "caption", CatFigures,
                            "рисунка", "Рисунок");
                        // If the text does not match, Groups[1] is empty, TryParse fails and
                        // Number stays 0, with Chapter false.
                        var m = FigureCaptionRe.Match(para.Text);
                        var cap = new Caption
                        {
                            Para = para,
                            Chapter = m.Groups[1].Value.IndexOf('.') >= 0, // «2.3»: отдельная нумерация на главу
                        };
                        // Only the part before the first dot becomes the number: "2.3" gives
                        // Number 2, and Chapter marks the per-chapter scheme.
                        int.TryParse(m.Groups[1].Value.Split('.')[0], out cap.Number);
                        figures.Add(cap);
                        // Alignment, font and size of captions inside tables are not checked, and
                        // none at all when StyleCaptions is off.
                        if (!para.InTable && o.StyleCaptions) CheckCaptionFormat(para);
                        break;
                    case DocumentFormatter.Kind.Heading:
                        // Заголовок: без точки в конце, оформление — в CheckHeading.
                        Result.Checked++;
                        // The dot and formatting rules only apply to headings of at most 150
                        // characters outside tables, and longer ones are counted as checked only.
                        if (!para.InTable && para.Text.Length <= 150 && EndsWithDot(para.Text))
                            Add(CatHeadings, "heading.dot", true, false,
                                "Точка в конце заголовка не ставится", para);
                        if (!para.InTable && para.Text.Length <= 150) CheckHeading(para);
                        break;
                    case DocumentFormatter.Kind.Body:
                        // Table text is counted for the note and excluded from Checked.
                        if (para.InTable)
                        {
                            tableParagraphs++;
                            break;
                        }
                        Result.Checked++;
                        // With StyleBody off, the paragraph still counts as checked, but no body
                        // rule is applied.
                        if (o.StyleBody) CheckBody(para);
                        break;
                    // Picture paragraphs count as checked, and no formatting rule applies to them.
                    case DocumentFormatter.Kind.Image:
                        Result.Checked++;
                        break;
                    // Listing lines in tables count as table text. Outside tables, listing
                    // captions count as checked and the other lines count for the listing note.
                    case DocumentFormatter.Kind.Code:
                        // Листинг кода по правилам основного текста не проверяется.
                        if (para.InTable)
                        {
                            tableParagraphs++;
                            break;
                        }
                        // Подпись листинга считается проверенной.
                        if (DocumentFormatter.ListingCaptionRe.IsMatch(para.Text))
                        {
                            Result.Checked++;
                            break;
                        }
                        listingParagraphs++;
                        break;
                    // Any other kind outside a table counts as skipped.
                    default:
                        // Текст в таблице по правилам основного текста не проверяется.
                        if (para.InTable) tableParagraphs++;
                        else Result.Skipped++;
                        break;
                }
            }

            // Абзац, состоящий только из разрывов страницы, раздела, строки
            // и пробелов.
            private static bool IsBreakOnly(string text)
            {
                // An empty text also returns true, though empty paragraphs are handled before this
                // is called.
                foreach (var c in text)
                    if (c != '\f' && c != '\x000B' && c != '\x000E' && c != ' ') return false;
                return true;
            }

            // Слишком длинный абзац или продолжение после номера со строчной
            // буквы («Рисунок 2 показывает…») — это текст, а не подпись.
            private static bool LooksLikeSentence(Regex re, string text)
            {
                // For "Рисунок 2 показывает…", Group 2 starts with a space and a lowercase letter,
                // so it is a sentence. For "Рисунок 2 – Схема", the dash makes it a caption.
                if (text.Length > 300) return true;
                var m = re.Match(text);
                return m.Success && Regex.IsMatch(m.Groups[2].Value, @"^\s+\p{Ll}");
            }

            // Одна точка в конце, которая не завершает сокращение и не часть
            // многоточия.
            private static bool EndsWithDot(string text)
            {
                // "Заголовок." gives true. "Далее..." gives false through the double-dot test, and
                // "и т.д." gives false through AbbreviationEndRe.
                var t = text.TrimEnd();
                if (!t.EndsWith(".") || t.EndsWith("..")) return false;
                return !AbbreviationEndRe.IsMatch(t);
            }

            // Больше одного пустого абзаца подряд — замечание об отбивке
            // пустыми строками.
            private void FlushEmpty()
            {
                // One empty paragraph is allowed. From two on, a single finding covers the start
                // of the first to the end of the last, worded with Plural.
                if (emptyRun >= 2)
                    Add(CatSpacing, "empty.run", false, o.CleanWhitespace,
                        "Пустые строки подряд: " + Plural(emptyRun, "пустой абзац", "пустых абзаца", "пустых абзацев") +
                        ". Отбивку задают интервалом, а не пустыми абзацами", emptyFirst.Start, emptyLast.End, null);
                emptyRun = 0;
                emptyFirst = emptyLast = null;
            }

            // Шрифт и кегль абзаца. Если они в абзаце разные, перечитываются
            // по тексту без знака конца абзаца.
            private void ReadFont(Para para, out string name, out float size)
            {
                var font = Com.Get(para.Range, "Font");
                name = FontName(font);
                size = FontSize(font);
                // Word gives an empty name or the Undefined size when a range mixes fonts. The
                // text is then reread without the closing paragraph mark, which carries its own
                // formatting, provided that anything remains.
                if ((name != null && name.Length == 0 || size >= Undefined) &&
                    para.End - (para.Raw.EndsWith("\r") ? 1 : 0) > para.Start)
                {
                    font = Com.Get(Com.Call(doc, "Range", new object[]
                    {
                        para.Start, para.End - (para.Raw.EndsWith("\r") ? 1 : 0),
                    }), "Font");
                    name = FontName(font);
                    size = FontSize(font);
                }
            }

            /// <summary>
            /// Returns null when the name cannot be read and "" for mixed fonts. Callers treat the
            /// two cases differently.
            /// </summary>
            private static string FontName(object font)
            {
                try
                {
                    var v = Com.Get(font, "Name");
                    return v == null ? null : v.ToString().Trim();
                }
                catch { return null; }
            }

            /// <summary>
            /// Returns -1 when the size cannot be read. The checks only compare sizes above 0, so
            /// an unread size is never reported.
            /// </summary>
            private static float FontSize(object font)
            {
                try
                {
                    return Convert.ToSingle(Com.Get(font, "Size"));
                }
                catch { return -1f; }
            }

            // Шрифт, кегль, междустрочный интервал, отступ первой строки,
            // выравнивание — как в методичке.
            private void CheckBody(Para para)
            {
                // Normalize upper-cases the text, so "Введение." and "СПИСОК ЛИТЕРАТУРЫ" are
                // recognised and left to the heading rules.
                var norm = Normalize(para.Text);
                // Структурные заголовки и приложения — не основной текст.
                if (IsStructural(norm) || norm.StartsWith("ПРИЛОЖЕНИЕ")) return;

                string fontName;
                float size;
                ReadFont(para, out fontName, out size);
                // A monospaced body paragraph is moved to the listing count, and none of the rules
                // below apply to it.
                if (!string.IsNullOrEmpty(fontName) && Monospaced(fontName))
                {
                    listingParagraphs++;
                    return;
                }

                // Three cases: unread (null) means no check, mixed ("") gives a remark, and a
                // single wrong font gives an error.
                if (fontName == null) { /* шрифт не прочитан: сравнивать не с чем */ }
                else if (fontName.Length == 0)
                {
                    // Несколько шрифтов в абзаце с формулами — не замечание.
                    if (Com.GetInt(Com.Get(para.Range, "OMaths"), "Count") == 0)
                        Add(CatBody, "body.mixedfont", false, true,
                            "В абзаце несколько шрифтов, нужен один: «" + o.FontName + "»", para);
                }
                else if (!SameFont(fontName, o.FontName))
                    Add(CatBody, "body.font", true, true,
                        "Шрифт «" + fontName + "», нужен «" + o.FontName + "»", para);

                // A mixed size is only a remark. A single wrong size is an error, except an unread
                // size of -1, which is ignored.
                if (size >= Undefined)
                    Add(CatBody, "body.mixedsize", false, true,
                        "В абзаце разный кегль, нужно " + Pt(o.BodySize), para);
                else if (size > 0 && Math.Abs(size - o.BodySize) > SizeTolerancePt)
                    Add(CatBody, "body.size", true, true,
                        "Абзац набран " + Pt(size) + ", нужно " + Pt(o.BodySize), para);

                var pf = para.Paragraph;
                var rule = Com.GetInt(pf, "LineSpacingRule");
                var value = Com.GetFloat(pf, "LineSpacing"); // в пунктах
                // Converts Word's rule into lines: single gives 1, 1.5 lines gives 1.5, double
                // gives 2, and multiple gives points / 12. For example, 24 pt under multiple gives
                // 2 lines.
                var lines = rule == SpaceSingle ? 1f
                    : rule == Space15 ? 1.5f
                    : rule == SpaceDouble ? 2f
                    : rule == SpaceMultiple ? value / 12f
                    : -1f; // фиксированный интервал — сравнить не с чем
                if (lines > 0)
                {
                    if (Math.Abs(lines - o.LineSpacing) > SpacingTolerance)
                        Add(CatBody, "body.spacing", true, true,
                            "Междустрочный интервал " + Num(lines, "0.0#") + ", нужен " + Num(o.LineSpacing, "0.0#"), para);
                }
                else if (rule == SpaceAtLeast || rule == SpaceExactly)
                    Add(CatBody, "body.spacing.fixed", false, true,
                        "Интервал задан «" + (rule == SpaceExactly ? "точно " : "не менее ") + Pt(value) +
                        "», нужен множитель " + Num(o.LineSpacing, "0.0#"), para);

                // Отступы: у абзацев списков они свои и не проверяются.
                var first = Com.GetFloat(pf, "FirstLineIndent");
                var left = Com.GetFloat(pf, "LeftIndent");
                var right = Com.GetFloat(pf, "RightIndent");
                var indentWrong = first < Undefined && Math.Abs(first - Com.Cm(o.FirstLineIndentCm)) > IndentTolerancePt;
                var leftIndentWrong = left < Undefined && Math.Abs(left) > IndentTolerancePt;
                var rightIndentWrong = right < Undefined && Math.Abs(right) > IndentTolerancePt;
                // List paragraphs with any wrong indent are only counted for the note and give no
                // finding. Their alignment is still checked below.
                if (indentWrong || leftIndentWrong || rightIndentWrong)
                    if (Com.GetInt(Com.Get(para.Range, "ListFormat"), "ListType") != 0)
                        listIndentSkipped++; // нумерованный или маркированный список: у него свои отступы
                    else
                    {
                        if (indentWrong)
                            Add(CatBody, "body.indent", true, true, (first < 0
                                ? "Выступ первой строки " + Cm(-first)
                                : "Отступ первой строки " + Cm(first)) +
                                ", нужен отступ " + Num(o.FirstLineIndentCm, "0.0#") + " см", para);
                        if (leftIndentWrong)
                            Add(CatBody, "body.leftindent", false, true,
                                "Абзац сдвинут от левого поля на " + Cm(left), para);
                        if (rightIndentWrong)
                            Add(CatBody, "body.rightindent", false, true,
                                "Абзац не доходит до правого поля на " + Cm(right), para);
                    }

                // Any non-justified alignment is an error, including centred or distributed body
                // text.
                var align = Com.GetInt(pf, "Alignment");
                if (!IsJustified(align))
                    Add(CatBody, "body.align", true, true,
                        "Выравнивание " + AlignName(align) + ", нужно по ширине", para);
            }

            private static bool IsJustified(int align)
            {
                // Same set as IsJustifiedName, used by CheckBody.
                return align == AlignJustify || align == 5 || align == 7 || align == 8;
            }

            // Структурные элементы работы: содержание, введение, заключение,
            // реферат, термины, перечень сокращений и список источников.
            private static bool IsStructural(string norm)
            {
                // Exact comparison with normalized text, so "Введение:" matches while "Введение в
                // тему" does not.
                return norm == "СОДЕРЖАНИЕ" || norm == "ВВЕДЕНИЕ" || norm == "ЗАКЛЮЧЕНИЕ"
                    || norm == "РЕФЕРАТ" || norm == "ТЕРМИНЫ И ОПРЕДЕЛЕНИЯ"
                    || norm == "ПЕРЕЧЕНЬ СОКРАЩЕНИЙ И ОБОЗНАЧЕНИЙ"
                    || IsSourcesTitle(norm);
            }

            // Заголовок списка источников: «СПИСОК ИСПОЛЬЗОВАННЫХ ИСТОЧНИКОВ»,
            // «СПИСОК ЛИТЕРАТУРЫ», просто «ЛИТЕРАТУРА» и т. п.
            private static bool IsSourcesTitle(string norm)
            {
                // Accepts several exact names, plus any title starting with "СПИСОК " that
                // contains the root of the word for sources or for literature.
                if (norm == "ЛИТЕРАТУРА" || norm == "БИБЛИОГРАФИЧЕСКИЙ СПИСОК"
                    || norm == "БИБЛИОГРАФИЯ" || norm == "ИСПОЛЬЗОВАННЫЕ ИСТОЧНИКИ"
                    || norm == "ИСТОЧНИКИ")
                    return true;
                // «СПИСОК ИСПОЛЬЗОВАННЫХ ИСТОЧНИКОВ», «СПИСОК ИСПОЛЬЗУЕМОЙ
                // ЛИТЕРАТУРЫ» — главное слово названия списка есть.
                return norm.StartsWith("СПИСОК ") &&
                    (norm.Contains("ИСТОЧНИК") || norm.Contains("ЛИТЕРАТУР"));
            }

            private void CheckHeading(Para para)
            {
                var pf = para.Paragraph;
                var text = para.Text.Trim();
                // Messages quote at most 40 characters of the heading.
                var quoted = "«" + (text.Length > 40 ? text.Substring(0, 40) + "…" : text) + "»";
                // Lab section headings are recognised only when the work is known to be a lab. Any
                // other heading matching StructuralRe gets the structural-element rules.
                var structural = DocumentFormatter.StructuralRe.IsMatch(text);
                var structLab = Kind == WorkKind.Lab && DocumentFormatter.LabHeadingRe.IsMatch(text);
                var align = Com.GetInt(pf, "Alignment");

                // The alignment, new-page and indent rules apply only in GOST mode. Font, size,
                // bold and spacing are checked in both modes.
                if (gost)
                {
                    // Разделы лабораторной — посередине строки.
                    if (structLab)
                    {
                        if (align != AlignCenter)
                            Add(CatHeadings, "heading.lab.align", true, true,
                                "Заголовок " + quoted + " — посередине строки, как разделы лабораторной, а не " +
                                AlignName(align), para);
                    }
                    else if (structural)
                    {
                        // Структурный элемент — посередине строки и с новой страницы.
                        if (align != AlignCenter)
                            Add(CatHeadings, "heading.struct.align", true, true,
                                "Заголовок " + quoted + " — посередине строки (структурный элемент " +
                                "по ГОСТ 7.32), а не " + AlignName(align), para);
                        if (!StartsNewPage(para))
                            Add(CatHeadings, "heading.newpage", true, true,
                                "Заголовок " + quoted + " начинают с новой страницы", para);
                    }
                    else
                    {
                        // The visible indent of a section heading is the left indent plus the
                        // first-line indent: left 0 and first 35.4 pt pass against 1.25 cm, while
                        // left 35.4 and first 0 pass too.
                        float first = Com.GetFloat(pf, "FirstLineIndent");
                        float left = Com.GetFloat(pf, "LeftIndent");
                        if (align == AlignCenter || align == AlignRight)
                            Add(CatHeadings, "heading.center", true, true,
                                "Заголовок раздела " + quoted + " " + AlignName(align) +
                                " — по ГОСТ 7.32 его начинают с абзацного отступа", para);
                        else if (first < Undefined && left < Undefined &&
                            Math.Abs(first + left - Com.Cm(o.FirstLineIndentCm)) > IndentTolerancePt)
                            Add(CatHeadings, "heading.indent", true, true, "Заголовок раздела " + quoted +
                                " — с абзацного отступа " + Num(o.FirstLineIndentCm, "0.0#") +
                                " см, а не " + Cm(first + left), para);
                    }
                }

                string font;
                float size;
                ReadFont(para, out font, out size);
                // Only a single readable font is compared. Mixed or unread fonts give no heading
                // finding.
                if (!string.IsNullOrEmpty(font) && !SameFont(font, o.FontName))
                    Add(CatHeadings, "heading.font", true, true,
                        "Шрифт заголовка " + quoted + " «" + font + "», нужен «" + o.FontName + "»", para);

                // The template size wins. Otherwise lab section headings want 16 pt and every
                // other heading wants the body size.
                var want = HeadingSize > 0 ? HeadingSize : (structLab ? 16f : o.BodySize);
                if (size > 0 && size < Undefined && Math.Abs(size - want) > SizeTolerancePt)
                    Add(CatHeadings, "heading.size", true, !HeadingSizeFromTemplate,
                        "Заголовок " + quoted + " набран " + Pt(size) + ", нужно " + Pt(want) +
                        (HeadingSizeFromTemplate ? " (по методичке)" : ""), para);

                // Word returns -1 for bold, 0 for not bold and another value for mixed, so a
                // partly bold heading matches neither branch.
                var bold = Com.GetInt(Com.Get(para.Range, "Font"), "Bold");
                if (HeadingBold && bold == 0)
                    Add(CatHeadings, "heading.bold", false, true,
                        "Заголовок " + quoted + " не полужирный", para);
                else if (!HeadingBold && bold == -1)
                    Add(CatHeadings, "heading.bold", false, false,
                        "Заголовок " + quoted + " полужирный, а методичка просит обычный", para);

                // Same rule-to-lines conversion as in CheckBody. Fixed spacing gives -1 and is not
                // reported for headings.
                var rule = Com.GetInt(pf, "LineSpacingRule");
                var value = Com.GetFloat(pf, "LineSpacing");
                var lines = rule == SpaceSingle ? 1f
                    : rule == Space15 ? 1.5f
                    : rule == SpaceDouble ? 2f
                    : rule == SpaceMultiple ? value / 12f
                    : -1f;
                if (lines > 0 && Math.Abs(lines - o.LineSpacing) > SpacingTolerance)
                    Add(CatHeadings, "heading.spacing", false, true,
                        "Междустрочный интервал заголовка " + quoted + " " + Num(lines, "0.0#") +
                        ", нужен " + Num(o.LineSpacing, "0.0#"), para);
            }

            // Разрыв страницы перед абзацем: свойство PageBreakBefore или
            // разрыв прямо в начале абзаца (Range.Text = «\f…»), причём разрыв
            // может стоять в конце предыдущего абзаца.
            private bool StartsNewPage(Para para)
            {
                // Tests in order: the PageBreakBefore property, a break character at the start of
                // the paragraph, breaks in up to three earlier empty or break-only paragraphs, and
                // then the page numbers on both sides of the start.
                try
                {
                    if (Com.GetInt(para.Paragraph, "PageBreakBefore") != 0) return true;
                }
                catch { }
                if (para.Raw.Length > 0 && (para.Raw[0] == '\f' || para.Raw[0] == '\x000E')) return true;
                var i = paras.IndexOf(para);
                // The first paragraph after the title page, or one missing from paras, is treated
                // as starting a page.
                if (i <= 0) return true;
                // Разрыв может стоять в одном из предыдущих пустых абзацев.
                for (int j = i - 1, seen = 0; j >= 0 && seen < 3; j--, seen++)
                {
                    var prev = paras[j];
                    // Also catches a break at the end of the nearest text paragraph, because Raw
                    // is tested before the loop stops at that text paragraph.
                    if (prev.Raw.IndexOf('\f') >= 0) return true;
                    if (prev.Kind != DocumentFormatter.Kind.Empty && !IsBreakOnly(prev.Text)) break;
                }
                if (para.Start <= 0) return true;
                try
                {
                    // Символ перед абзацем — на предыдущей странице ⇒ разрыв
                    // перед ним уже был.
                    var here = Com.Call(doc, "Range", new object[] { para.Start, para.Start });
                    var p1 = Com.GetInt(here, "Information", InfoPage);
                    var prev = Com.Call(doc, "Range", new object[] { para.Start - 1, para.Start - 1 });
                    var p0 = Com.GetInt(prev, "Information", InfoPage);
                    // When the character before the paragraph is on another page, a break already
                    // came before it. A failed page read returns true, so no finding is made.
                    return p1 > 0 && p0 > 0 && p1 != p0;
                }
                catch { return true; }
            }

            // Подпись рисунка: по методичке — по левому краю, иначе — по центру;
            // шрифт основного текста и кегль подписи.
            private void CheckCaptionFormat(Para para)
            {
                var pf = para.Paragraph;
                var align = Com.GetInt(pf, "Alignment");
                // FigureCaptionLeft switches the rule from centred to left-aligned captions, and
                // only the matching rule is checked.
                if (o.FigureCaptionLeft)
                {
                    if (align != AlignLeft)
                        Add(CatFigures, "caption.left", true, true,
                            "Подпись рисунка по методичке — по левому краю, а она " + AlignName(align), para);
                }
                else if (align != AlignCenter)
                    Add(CatFigures, "caption.center", true, true,
                        "Подпись рисунка не по центру, а " + AlignName(align), para);

                string font;
                float size;
                ReadFont(para, out font, out size);
                if (!string.IsNullOrEmpty(font) && !SameFont(font, o.FontName))
                    Add(CatFigures, "caption.font", true, true,
                        "Шрифт подписи «" + font + "», нужен «" + o.FontName + "»", para);
                // Captions are compared with CaptionSize, not the body size. Mixed or unread sizes
                // are skipped.
                if (size > 0 && size < Undefined && Math.Abs(size - o.CaptionSize) > SizeTolerancePt)
                    Add(CatFigures, "caption.size", true, true,
                        "Подпись набрана " + Pt(size) + ", нужно " + Pt(o.CaptionSize), para);
            }

            // Текст подписи: между номером и названием — разделитель из
            // настроек (тире или дефис), точка в конце не ставится.
            private void CheckCaptionText(Para para, Regex re, string code, string category,
                string genitive, string word)
            {
                // The same method serves figures and tables. The regex gives the number in Group 1
                // and everything after it in Group 2.
                var m = re.Match(para.Text);
                if (!m.Success) return;
                var rest = m.Groups[2].Value;
                // Подпись без названия разделитель не проверяет.
                if (rest.Trim().Length > 0 && rest.Trim() != ".")
                {
                    var figure = code == "caption";
                    // The separator comes from the options and defaults to " – ". Only its trimmed
                    // form matters, so it is either a dash or a hyphen rule.
                    var wanted = figure ? (o.FigureSeparator ?? " – ") : (o.TableSeparator ?? " – ");
                    var want = wanted.Trim();
                    bool dashWanted = want == "–" || want == "—";
                    // Looks for any hyphen, dash or minus character right after the number. Only
                    // en and em dashes count as dashes, and the rest count as hyphens.
                    var dash = Regex.Match(rest, @"^\s*([\-‐‑‒–—−])");
                    if (dash.Success)
                    {
                        var found = dash.Groups[1].Value;
                        var isDash = found == "–" || found == "—";
                        // For example, with " - " wanted and "–" found, the finding reads "тире
                        // вместо дефиса". Only figure captions are marked as formatting fixes.
                        var fine = dashWanted ? isDash : !isDash;
                        if (!fine)
                            Add(category, code + ".dash", true, figure,
                                "В подписи " + genitive + " " + (isDash ? "тире" : "дефис") +
                                " вместо " + (dashWanted ? "тире" : "дефиса") + ": «" + word + " " +
                                m.Groups[1].Value + " " + want + " …»", para);
                    }
                    else
                    {
                        // No dash at all after the number, as in "Рисунок 3 Схема" or "Рисунок 3:
                        // Схема", gives a separator finding showing the wanted form.
                        Add(category, code + ".sep", true, false,
                            "Между номером и названием " + genitive + " нужно " + (dashWanted ? "тире" : "«" + want + "»") +
                            ": «" + word + " " + m.Groups[1].Value + " " + want + " Название»", para);
                    }
                }
                if (EndsWithDot(para.Text))
                    Add(category, code + ".dot", true, false,
                        "Точка в конце подписи " + genitive + " не ставится", para);
            }

            // Двойные пробелы внутри строки; в листингах кода пробелы
            // выравнивают колонки и не проверяются.
            private void CheckDoubleSpaces(Para para)
            {
                // Matches run on Raw, so their indexes can be mapped through Place.
                var m = DoubleSpaceRe.Matches(para.Raw);
                if (m.Count == 0) return;
                try
                {
                    string font;
                    float size;
                    // If the font cannot be read, the paragraph is still checked: the exception is
                    // swallowed, and Monospaced(null) is false.
                    ReadFont(para, out font, out size);
                    if (Monospaced(font)) return;
                }
                catch { }
                // Only the first group is placed in the document. The message gives the count,
                // e.g. "Двойные пробелы: 3 места".
                var first = m[0];
                int from, to;
                Place(para, first.Index, first.Length, out from, out to);
                Add(CatSpacing, "space.double", false, o.CleanWhitespace,
                    m.Count == 1 ? "Двойной пробел" : "Двойные пробелы: " + m.Count + " места",
                    from, to, Snippet(para.Raw, first.Index, first.Length).Replace("  ", "··"));
            }

            // Поля страницы в каждом разделе с проверяемым текстом. Альбомные
            // разделы и разделы с зеркальными полями не проверяются.
            private void CheckMargins()
            {
                // Margins are checked only when the margin option is on and at least one paragraph
                // passed the title filter.
                if (!o.SetMargins || firstChecked < 0) return;
                var sections = Com.Get(doc, "Sections");
                var count = Com.GetInt(sections, "Count");
                for (var i = 1; i <= count; i++)
                {
                    var section = Com.Call(sections, "Item", new object[] { i });
                    var range = Com.Get(section, "Range");
                    var start = Com.GetInt(range, "Start");
                    // Раздел, кончающийся до первого проверяемого абзаца, —
                    // титульный лист.
                    if (Com.GetInt(range, "End") <= firstChecked) continue;
                    var setup = Com.Get(section, "PageSetup");
                    // Orientation 1 is landscape. These sections and those with mirror margins are
                    // only counted for the note.
                    if (Com.GetInt(setup, "Orientation") == 1 ||
                        Com.GetInt(setup, "MirrorMargins") != 0)
                    {
                        landscapeSections++;
                        continue;
                    }
                    // Место замечания — не раньше первого смыслового символа.
                    var check = Math.Max(start, firstContent >= 0 ? firstContent : firstChecked);
                    // The section number is added to messages only when there is more than one
                    // section.
                    var sectionNo = count > 1 ? " (раздел " + i + ")" : "";
                    Margin(setup, "LeftMargin", o.MarginLeftMm, "margin.left", "Левое поле", sectionNo, check);
                    Margin(setup, "RightMargin", o.MarginRightMm, "margin.right", "Правое поле", sectionNo, check);
                    Margin(setup, "TopMargin", o.MarginTopMm, "margin.top", "Верхнее поле", sectionNo, check);
                    Margin(setup, "BottomMargin", o.MarginBottomMm, "margin.bottom", "Нижнее поле", sectionNo, check);
                }
            }

            private void Margin(object ps, string property, float wantMm, string code,
                string title, string where, int at)
            {
                // Values of 0 or less and the Undefined marker are ignored. Points are converted
                // to mm: 85.05 pt gives 30.0 mm.
                var pt = Com.GetFloat(ps, property);
                if (pt <= 0 || pt >= Undefined) return;
                var mm = pt * 25.4f / 72f;
                if (Math.Abs(mm - wantMm) <= MarginToleranceMm) return;
                // The finding has Start equal to End, so it has a place and a page but no anchor
                // text.
                Add(CatMargins, code, true, true,
                    title + " " + Num(Math.Round(mm, 1), "0.#") + " мм, нужно " + Num(wantMm, "0.#") + " мм" + where,
                    at, at, null);
            }

            // Сквозная нумерация рисунков и ссылки на них в тексте. При
            // нумерации по главам и при сокращённых подписях ссылки не сверяются.
            private void CheckFigures()
            {
                if (figures.Count == 0) return;
                // A single chapter-numbered caption, like "2.3", switches off both the sequence
                // and the reference checks for all figures.
                var byChapter = figures.Exists(c => c.Chapter);
                if (byChapter)
                {
                    Result.Notes.Add("Рисунки пронумерованы по главам — сквозная нумерация и ссылки на них не проверялись");
                }
                else
                {
                    // RenumberFigures marks numbering findings as fixable by the formatter.
                    Sequence(figures, "figure", CatFigures, "рисунка", "рисунков", o.RenumberFigures);
                    if (shortCaptions.Count > 0)
                    {
                        Result.Notes.Add("Есть подписи «Рис. N» — ссылки на рисунки не проверялись: номера неоднозначны");
                    }
                    else
                        References(FigureRefRe, figures, CatFigures, "figure", "рисунок", "рисунка", true);
                }
            }

            // По порядку и подряд: 1, 2, 3 — без пропусков и повторов.
            private void Sequence(List<Caption> caps, string code, string category,
                string genitive, string plural, bool formatting)
            {
                // Walks the captions in document order. For 1, 2, 4, 4, 3 it reports a gap after
                // 2, a repeat of 4, and an order break after 4. A first caption of 2 gives
                // "начинается с 2".
                var repeated = new HashSet<int>();
                var expected = 0;
                foreach (var cap in caps)
                {
                    var n = cap.Number;
                    if (repeated.Contains(n))
                        Add(category, code + ".dup", true, formatting,
                            "Номер " + genitive + " " + n + " повторяется", cap.Para);
                    else if (n > expected + 1)
                        Add(category, code + ".gap", true, formatting,
                            expected == 0 ? ("Нумерация " + plural + " начинается с " + n + ", а не с 1")
                            : "Пропущен номер " + genitive + ": после " + expected + " идёт " + n, cap.Para);
                    else if (n <= expected)
                        Add(category, code + ".order", true, formatting,
                            "Нарушен порядок нумерации " + plural + ": после " + expected + " идёт " + n, cap.Para);
                    repeated.Add(n);
                    // The last number becomes the new expectation even after a finding, so one gap
                    // is not reported again for every later caption.
                    expected = n;
                }
            }

            // Ссылки в тексте: ссылка на несуществующий номер и подпись, на
            // которую нет ни одной ссылки. Сами подписи ссылками не считаются.
            private void References(Regex re, List<Caption> caps, string category,
                string code, string nominative, string genitive, bool checkMissing)
            {
                // Caption paragraphs of all kinds are excluded as sources of references, so
                // "Рисунок 3 – …" does not count as a reference to figure 3.
                var exists = new HashSet<int>();
                var skip = new HashSet<Para>();
                foreach (var cap in caps) { exists.Add(cap.Number); skip.Add(cap.Para); }
                foreach (var p in tableCaptionParas) skip.Add(p);
                foreach (var p in shortCaptions) skip.Add(p);
                var refs = new HashSet<int>();
                foreach (var p in paras)
                {
                    // A cheap pre-filter: paragraphs without the first three letters of the word
                    // ("рис" or "таб") are never run through the regex.
                    if (skip.Contains(p) || p.Raw.IndexOf(nominative.Substring(0, 3),
                        StringComparison.OrdinalIgnoreCase) < 0) continue;
                    foreach (Match m in re.Matches(p.Raw))
                    {
                        int n;
                        if (!int.TryParse(m.Groups[1].Value, out n)) continue;
                        refs.Add(n);
                        // All the numbers named in the reference count as referenced, including
                        // those inside a range.
                        AddTail(refs, n, m.Groups[2].Value);
                        // Missing-number findings need checkMissing. For tables, that is true only
                        // when every counted table had a caption, since an uncaptioned table could
                        // be the one referenced.
                        if (!checkMissing || exists.Contains(n)) continue;
                        int from, to;
                        Place(p, m.Index, m.Length, out from, out to);
                        Add(category, code + ".badref", true, false,
                            "Ссылка на " + (code == "figure" ? "рисунок " : "таблицу ") + n +
                            ", а такого номера нет", from, to, Snippet(p.Raw, m.Index, m.Length));
                    }
                }
                // Each unreferenced number is reported once, even if duplicate captions share it.
                var noted = new HashSet<int>();
                foreach (var cap in caps)
                {
                    if (refs.Contains(cap.Number) || !noted.Add(cap.Number)) continue;
                    Add(category, code + ".noref", true, false,
                        "На " + (code == "figure" ? "рисунок " : "таблицу ") + cap.Number +
                        " нет ссылки в тексте", cap.Para);
                }
            }

            // Остальные номера ссылки: «рис. 1–3», «табл. 1, 2 и 3»; диапазон
            // раскрывается, если он не длиннее 50 номеров.
            private static void AddTail(HashSet<int> covered, int first, string tail)
            {
                // For first 1 and tail " – 3", the dash sets pending and 3 adds 2 and 3. For "1, 2
                // и 5", only 2 and 5 are added.
                var last = first;
                var pending = false;
                foreach (Match m in Regex.Matches(tail, @"\d+|[–—-]"))
                {
                    int n;
                    if (!int.TryParse(m.Value, out n)) { pending = true; continue; }
                    var limit = 50;
                    // A range is filled in only when it grows and spans at most 50 numbers. For
                    // "1–200", only 200 is added besides 1.
                    if (pending && n > last && n - last <= limit)
                        for (var k = last + 1; k < n; k++) covered.Add(k);
                    covered.Add(n);
                    last = n;
                    pending = false;
                }
            }

            // Подписи таблиц: над таблицей, нумерация подряд, ссылки в тексте.
            private void CheckTables()
            {
                var counted = new List<Caption>();
                var noCaption = 0;
                var single = 0;
                foreach (var t in tables)
                {
                    // Tables before the first checked paragraph belong to the title page, and
                    // tables inside a contents range are ignored.
                    if (firstChecked < 0 || t.Start < firstChecked) continue;
                    if (InSkipRange(t.Start)) continue;

                    // Таблица в одну строку или один столбец — вёрстка.
                    if (t.Rows < 2 || t.Columns < 2)
                    {
                        single++;
                        continue;
                    }

                    // Продолжение таблицы на следующей странице своей подписи
                    // не требует.
                    var above = Neighbour(t.Start, true);
                    if (above != null && ContinuationRe.IsMatch(above.Text)) continue;
                    // Only paragraphs collected in ReadParagraph count as captions, so a sentence
                    // such as "Таблица 2 содержит…" above a table does not.
                    if (above != null && tableCaptionParas.Contains(above))
                        counted.Add(TableCaption(above));
                    else
                    {
                        // Подпись под таблицей, если она не относится к следующей.
                        var below = Neighbour(t.End, false);
                        if (below != null && tableCaptionParas.Contains(below) &&
                            !CaptionOfNextTable(below))
                        {
                            Add(CatTables, "table.below", true, false,
                                "Подпись таблицы стоит под ней, нужна над таблицей", below);
                            counted.Add(TableCaption(below));
                        }
                        else
                        {
                            // The remark is placed at the table start. Any uncaptioned table also
                            // turns off the missing-number check in References.
                            noCaption++;
                            Add(CatTables, "table.nocaption", false, false,
                                "У таблицы нет подписи «Таблица N – Название» над ней", t.Start, t.Start, null);
                        }
                    }
                }
                if (single > 0)
                    Result.Notes.Add("Таблицы в одну строку или один столбец (" + single +
                        ") считаются вёрсткой и не проверялись");

                // Separator and end-dot rules run for every counted caption, even when numbering
                // is by chapter.
                foreach (var c in counted)
                    CheckCaptionText(c.Para, TableCaptionRe, "table", CatTables, "таблицы", "Таблица");
                if (counted.Count == 0) return;
                if (counted.Exists(c => c.Chapter))
                {
                    Result.Notes.Add("Таблицы пронумерованы по главам — нумерация и ссылки на них не проверялись");
                    return;
                }
                // Table numbering findings are never marked as fixable by the formatter.
                Sequence(counted, "table", CatTables, "таблицы", "таблиц", false);
                References(TableRefRe, counted, CatTables, "table", "таблицу", "таблицы", noCaption == 0);
            }

            private Caption TableCaption(Para p)
            {
                var m = TableCaptionRe.Match(p.Text);
                var cap = new Caption { Para = p, Chapter = m.Groups[1].Value.IndexOf('.') >= 0 };
                // "Таблица 1.2 – …" gives Number 1 and Chapter true. A continuation line does not
                // match, so its Number stays 0.
                int.TryParse(m.Groups[1].Value.Split('.')[0], out cap.Number);
                return cap;
            }

            // Ближайший непустой абзац до или после позиции; не дальше одного
            // пустого абзаца и не внутри таблицы.
            private Para Neighbour(int pos, bool before)
            {
                // Before: the last paragraph ending at or before pos. After: the first paragraph
                // starting at or after pos. Both scans assume paras is in document order.
                var index = -1;
                if (before)
                {
                    for (var i = paras.Count - 1; i >= 0; i--)
                        if (paras[i].End <= pos) { index = i; break; }
                }
                else
                {
                    for (var i = 0; i < paras.Count; i++)
                        if (paras[i].Start >= pos) { index = i; break; }
                }
                var blanks = 0;
                while (index >= 0 && index < paras.Count)
                {
                    var n = paras[index];
                    // Reaching another table's text means there is no caption between the two
                    // tables.
                    if (n.InTable) return null;
                    if (n.Kind != DocumentFormatter.Kind.Empty)
                        return n;
                    // At most one empty paragraph may separate the caption from the table.
                    // Caption, empty, empty, table gives null.
                    if (++blanks > 1) return null;
                    index += before ? -1 : 1;
                }
                return null;
            }

            private bool CaptionOfNextTable(Para caption)
            {
                // Walks forward from a caption found below a table. If another table follows after
                // at most one empty paragraph, the caption is taken as that table's.
                var i = paras.IndexOf(caption);
                for (int j = i + 1, blanks = 0; j < paras.Count; j++)
                {
                    if (paras[j].InTable) return true;
                    if (paras[j].Kind != DocumentFormatter.Kind.Empty || ++blanks > 1) return false;
                }
                return false;
            }

            // ------- Структура и источники -------

            private static string Normalize(string text)
            {
                // Upper-cases, collapses whitespace and strips trailing dots and colons: "Список
                // литературы." gives "СПИСОК ЛИТЕРАТУРЫ".
                return Regex.Replace(text.ToUpperInvariant(), @"\s+", " ").Trim().TrimEnd('.', ':').Trim();
            }

            // Наличие введения, заключения и списка источников, заголовки
            // структурных элементов прописными; строки содержания пропускаются.
            private void CheckStructure()
            {
                Para sources = null;
                var intro = false;
                var conclusion = false;
                foreach (var p in paras)
                {
                    // Only short paragraphs outside tables can be structure headings. The
                    // 90-character limit keeps body sentences out.
                    if (p.InTable || p.Text.Length == 0 || p.Text.Length > 90) continue;
                    // Contents lines typed by hand would otherwise look like the headings they
                    // list.
                    if (WordIntegration.IsContentsTextLine(p.Raw)) continue;
                    var norm = Normalize(p.Text);
                    // The first matching sources title is kept. CheckCitations reads the list of
                    // entries that follows it.
                    if (norm == "ВВЕДЕНИЕ") intro = true;
                    else if (WordIntegration.IsWorkConclusionHeading(p.Text)) conclusion = true;
                    else if (IsSourcesTitle(norm) && sources == null) sources = p;
                    // Only in GOST mode: a structural heading not written in capitals gets a
                    // remark that shows the capitalized form.
                    if (gost && IsStructural(norm) && p.Text != p.Text.ToUpperInvariant())
                        Add(CatHeadings, "heading.case", false, false,
                            "Заголовок «" + p.Text.Trim() + "» пишут прописными: «" + norm + "»", p);
                }
                // Структура проверяется у работ от трёх страниц; лабораторной
                // введение и список источников не нужны.
                var lab = Kind == WorkKind.Lab;
                // Documents shorter than three pages get no structure findings. A lab needs only
                // the conclusion, under the name "Вывод".
                if (Result.Pages >= 3)
                {
                    if (!intro && !lab)
                        Add(CatHeadings, "struct.intro", false, false,
                            "Не найден раздел «ВВЕДЕНИЕ»", -1, -1, null);
                    if (!conclusion)
                        Add(CatHeadings, "struct.conclusion", false, false,
                            "Не найден раздел «" + (lab ? "Вывод" : "ЗАКЛЮЧЕНИЕ") + "»", -1, -1, null);
                    if (sources == null && !lab)
                        Add(CatHeadings, "struct.sources", false, false,
                            "Не найден «СПИСОК ИСПОЛЬЗОВАННЫХ ИСТОЧНИКОВ»", -1, -1, null);
                    // For a lab, missing introduction and sources are only logged, not reported.
                    if (lab && (!intro || sources == null))
                        PerformanceLogger.Event("нормоконтроль",
                            "лабораторная: {0} — каркас ЛР их не предполагает",
                            !intro && sources == null ? "ВВЕДЕНИЕ и СПИСОК не требуются"
                            : !intro ? "ВВЕДЕНИЕ не требуется" : "СПИСОК не требуется");
                }
                // Citations run in their own Part, so a failure there gets its own note while the
                // structure findings stay.
                Part("Сверяю ссылки на источники…", "ссылки на источники", () => CheckCitations(sources));
            }

            // Ссылки [N] в тексте сверяются со списком источников, если он
            // пронумерован 1, 2, 3… подряд.
            private void CheckCitations(Para heading)
            {
                // Without a sources heading the entry list stays empty, the list counts as
                // unnumbered, and citations are only counted.
                var headingIndex = heading == null ? -1 : paras.IndexOf(heading);
                var entries = new List<Para>();
                if (headingIndex >= 0)
                {
                    for (var i = headingIndex + 1; i < paras.Count; i++)
                    {
                        var n = paras[i];
                        // Empty and break-only paragraphs inside the list are skipped without
                        // ending it.
                        if (n.Kind == DocumentFormatter.Kind.Empty || IsBreakOnly(n.Text)) continue;
                        if (n.InTable) break; // таблица — список кончился
                        var t = Normalize(n.Text);
                        // Список кончается на приложении, следующем структурном
                        // элементе, выводах или заголовке прописными.
                        if (t.StartsWith("ПРИЛОЖЕНИЕ") || IsStructural(t) || t == "ВЫВОДЫ") break;
                        // A heading of more than three characters written in capitals ends the
                        // list.
                        if (n.Kind == DocumentFormatter.Kind.Heading && n.Text.Length > 3 && n.Text == n.Text.ToUpperInvariant()) break;
                        entries.Add(n);
                    }
                }
                // Each entry must carry the number of its position: 1, 2, 4 fails at the third
                // entry. An empty list never counts as numbered.
                var numbered = entries.Count > 0;
                for (var i = 0; numbered && i < entries.Count; i++)
                    numbered = EntryNumber(entries[i]) == i + 1;

                // Сам список источников ссылками не считается.
                var listStart = heading == null ? int.MaxValue : heading.Start;
                var listEnd = entries.Count > 0 ? entries[entries.Count - 1].End : listStart;
                var cites = 0;
                foreach (var p in paras)
                {
                    if (p.Start >= listStart && p.Start < listEnd) continue;
                    // Skips the regex for paragraphs without an opening bracket.
                    if (p.Raw.IndexOf('[') < 0) continue;
                    foreach (Match m in CiteRe.Matches(p.Raw))
                    {
                        var numbers = CiteNumbers(m.Groups[1].Value);
                        if (numbers == null) continue; // «[sic]» и прочее без номеров
                        cites++;
                        if (!numbered) continue;
                        // Each bracket gives at most one finding, at its first bad number: "[3,
                        // 12]" with 10 entries reports 12. A range "[4–6]" only tests its end
                        // points.
                        foreach (var n in numbers)
                            if (n < 1 || n > entries.Count)
                            {
                                int from, to;
                                Place(p, m.Index, m.Length, out from, out to);
                                Add(CatSources, "cite.badref", true, false,
                                    "Ссылка [" + n + "], а в списке источников " +
                                    Plural(entries.Count, "позиция", "позиции", "позиций"),
                                    from, to, Snippet(p.Raw, m.Index, m.Length));
                                break;
                            }
                    }
                }
                // The note appears only when there were citations to check and the list was
                // missing or not numbered 1, 2, 3….
                if (cites > 0 && !numbered)
                    Result.Notes.Add(heading == null
                        ? "Список источников не найден — ссылки [N] не проверялись"
                        : "Список источников не пронумерован 1, 2, 3… подряд — ссылки [N] не проверялись");
            }

            // Номер записи списка источников: из текста абзаца, а если его там
            // нет — из автоматической нумерации Word; -1 — номера нет.
            private int EntryNumber(Para p)
            {
                // A typed number wins: "3. Иванов…" gives 3. Otherwise Word's list label, such as
                // "3." or "3)", is used.
                var m = EntryNumberRe.Match(p.Text);
                if (m.Success) return int.Parse(m.Groups[1].Value);
                try
                {
                    var label = Com.GetString(Com.Get(p.Range, "ListFormat"), "ListString").Trim();
                    var num = Regex.Match(label, @"^(\d{1,3})[.)]?$");
                    if (num.Success) return int.Parse(num.Groups[1].Value);
                }
                catch { }
                return -1;
            }

            // Номера внутри скобок: "[1]", "[2–4]", "[5, 6]", "[3, с. 12]";
            // null — в скобках не ссылка.
            private static List<int> CiteNumbers(string inside)
            {
                // Splits on commas and semicolons. "[1,]" has an empty part and gives null, as
                // does "[sic]", whose first part is not a number.
                var numbers = new List<int>();
                foreach (var part in inside.Split(new[] { ',', ';' }))
                {
                    var s = part.Trim();
                    if (s.Length == 0) return null;
                    var single = Regex.Match(s, @"^(\d{1,3})$");
                    // Numbers have at most three digits, so "[12, 2019]" gives null and the whole
                    // bracket is ignored.
                    var range = Regex.Match(s, @"^(\d{1,3})\s*[–—-]\s*(\d{1,3})$");
                    if (single.Success) numbers.Add(int.Parse(single.Groups[1].Value));
                    else if (range.Success)
                    {
                        numbers.Add(int.Parse(range.Groups[1].Value));
                        numbers.Add(int.Parse(range.Groups[2].Value));
                    }
                    else
                    {
                        // После номера — указание страницы, тома и т. п.
                        if (numbers.Count > 0 && Regex.IsMatch(s,
                            @"^(с|c|С|стр|p|pp|т|Т|л|ч)\.?\s*\S")) break;
                        return null;
                    }
                }
                return numbers.Count > 0 ? numbers : null;
            }

            // Номера страниц: поле PAGE в каком-нибудь колонтитуле.
            private void CheckPageNumbers()
            {
                // No check when page numbers are off, for a one-page document, or when no
                // paragraph was read.
                if (!o.PageNumbers || Result.Pages < 2 || Result.Paragraphs == 0) return;
                var stories = Com.Get(doc, "StoryRanges");
                // WdStoryType: колонтитулы всех видов и надписи.
                int[] kinds = { 9, 11, 8, 7, 10, 6, 5 };
                // A story kind that Item cannot return is skipped. For each kind, linked sections
                // are followed through NextStoryRange, at most 200 of them.
                foreach (var kind in kinds)
                {
                    object story;
                    try { story = Com.Call(stories, "Item", new object[] { kind }); }
                    catch { continue; }
                    for (var order = 0; story != null && order < 200; order++)
                    {
                        // Any PAGE field in any of these stories counts as page numbering, and the
                        // method returns without a finding.
                        if (HasPageField(story)) return;
                        try { story = Com.Get(story, "NextStoryRange"); }
                        catch { story = null; }
                    }
                }
                // One whole-document finding with no place.
                Add(CatPages, "pages.none", true, true,
                    "Нет номеров страниц: в колонтитулах нет поля номера страницы", -1, -1, null);
            }

            private static bool HasPageField(object story)
            {
                // Looks only at the top-level Fields of the story, checking each field's Type
                // against the page-number field type.
                var fields = Com.Get(story, "Fields");
                var count = Com.GetInt(fields, "Count");
                for (var i = 1; i <= count; i++)
                    if (Com.GetInt(Com.Call(fields, "Item", new object[] { i }), "Type") == FieldPage)
                        return true;
                return false;
            }

            // ------- Замечания -------

            private void Add(string category, string code, bool error, bool formatting,
                string message, Para para)
            {
                // A paragraph finding spans the whole paragraph and quotes the start of its text.
                Add(category, code, error, formatting, message, para.Start, para.End,
                    Snippet(para.Text, 0, 0));
            }

            private void Add(string category, string code, bool error, bool formatting,
                string message, int start, int end, string quote)
            {
                // Page and Anchor are left empty here. FinishFindings fills them after all checks.
                Result.Findings.Add(new Finding
                {
                    Category = category,
                    Code = code,
                    IsError = error,
                    Formatting = formatting,
                    Message = message,
                    Start = start,
                    End = end,
                    Quote = quote,
                });
            }

            // Начала всех страниц одним проходом GoTo — быстрее, чем спрашивать
            // страницу у каждого замечания. null — если позиции не растут или
            // Word не ответил.
            private List<int> PageStarts()
            {
                // Page 1 starts at 0. Each later page is found with one GoTo, so a 30-page
                // document costs 29 calls.
                var starts = new List<int> { 0 };
                try
                {
                    for (var page = 2; page <= Result.Pages; page++)
                    {
                        var rng = Com.Call(doc, "GoTo", new object[] { GoToPage, GoToAbsolute, page });
                        var start = Com.GetInt(rng, "Start");
                        // A start that does not grow, such as GoTo returning the same place past
                        // the last page, makes the whole table unusable, and null is returned.
                        if (start <= starts[starts.Count - 1]) return null;
                        starts.Add(start);
                    }
                    return starts;
                }
                catch (Exception e)
                {
                    PerformanceLogger.Error("нормоконтроль", "начала страниц", e);
                    return null;
                }
            }

            private static int PageFromStarts(List<int> starts, int pos)
            {
                // Counts the page starts at or before pos. With starts {0, 1200, 2500}, pos 1300
                // is on page 2 and pos 2500 on page 3.
                var page = 1;
                for (var i = 1; i < starts.Count && starts[i] <= pos; i++) page = i + 1;
                return page;
            }

            // Текст документа на месте замечания — чтобы при показе понять,
            // не менялся ли документ после проверки.
            private string AnchorAt(int start, int end)
            {
                // Binary search over paras, which are sorted by Start and do not overlap, for the
                // paragraph containing start.
                var lo = 0;
                var hi = paras.Count - 1;
                while (lo <= hi)
                {
                    var mid = (lo + hi) / 2;
                    var c = paras[mid];
                    if (start < c.Start) hi = mid - 1;
                    else if (start >= c.End) lo = mid + 1;
                    else
                    {
                        // When the anchor lies within one exact paragraph, it is cut from Raw
                        // without a COM call. For a paragraph 1000..1050, offsets 1010..1034 give
                        // Raw.Substring(10, 24).
                        if (c.Exact && end <= c.End)
                            return c.Raw.Substring(start - c.Start, end - start);
                        break;
                    }
                }
                // Otherwise the text is read from Word, for example when the place spans
                // paragraphs or lies outside paras, like a table position.
                return Com.GetString(Com.Call(doc, "Range", new object[]
                {
                    start, end,
                }), "Text");
            }

            // Место совпадения в документе: если текст абзаца не совпадает с
            // его диапазоном по длине — весь абзац.
            private static void Place(Para para, int index, int length, out int start, out int end)
            {
                // For an exact paragraph at 500, a match at index 12 of length 3 maps to 500 + 12
                // = 512 .. 515.
                if (para.Exact)
                {
                    start = para.Start + index;
                    end = start + length;
                }
                else
                {
                    // Offsets inside a non-exact Raw cannot be trusted, so the whole paragraph is
                    // marked.
                    start = para.Start;
                    end = para.End;
                }
            }

            // Счёт ошибок и замечаний, страницы и якоря мест, сортировка по
            // разделам отчёта и месту в документе.
            private void FinishFindings()
            {
                // Distinct start offsets decide how to find pages: one GoTo per page, or one
                // Information call per place.
                var lines = new HashSet<int>();
                foreach (var f in Result.Findings)
                    if (f.HasPlace) lines.Add(f.Start);
                // More distinct places than max(8, page count) switches to the bulk table. A
                // 30-page document with 50 places uses it, and one with 5 places asks per place.
                var fast = lines.Count > Math.Max(8, Result.Pages) ? PageStarts() : null;

                foreach (var f in Result.Findings)
                {
                    if (f.IsError) Result.Errors++;
                    else Result.Remarks++;
                    if (!f.HasPlace) continue;
                    int page;
                    // Findings at the same Start share one page lookup.
                    if (!pageCache.TryGetValue(f.Start, out page))
                    {
                        if (fast != null) page = PageFromStarts(fast, f.Start);
                        else
                        {
                            try
                            {
                                page = Com.GetInt(Com.Call(doc, "Range", new object[]
                                {
                                    f.Start, f.Start,
                                }), "Information", InfoPage);
                            }
                            catch { page = 0; }
                        }
                        pageCache[f.Start] = page;
                    }
                    f.Page = page;
                    // Only findings with a non-empty span get an anchor, at most 24 characters
                    // long, so margin and table findings at a single point have none.
                    if (f.End > f.Start) f.Anchor = AnchorAt(f.Start, Math.Min(f.End, f.Start + 24));
                }

                // Устойчивая сортировка: при равных разделе и месте — порядок
                // нахождения.
                var order = new Dictionary<Finding, int>();
                // List.Sort is not stable, so the original index breaks ties between findings in
                // the same category and place.
                for (var i = 0; i < Result.Findings.Count; i++) order[Result.Findings[i]] = i;
                Result.Findings.Sort((a, b) =>
                {
                    // A category missing from CategoryOrder gets index -1 and sorts before all the
                    // others.
                    var cat = Array.IndexOf(CategoryOrder, a.Category).CompareTo(Array.IndexOf(CategoryOrder, b.Category));
                    if (cat != 0) return cat;
                    var start = a.Start.CompareTo(b.Start);
                    return start != 0 ? start : order[a].CompareTo(order[b]);
                });
            }
        }
    }
}
