/*
 * Formats an open Word document through late-bound COM calls so that it meets coursework and
 * lab-report layout rules. Format is the entry point. It sets the margins, then makes one pass
 * over the paragraphs. In that pass each paragraph is sorted into a Kind by Classify and styled at
 * once, while figure captions, empty paragraphs and runs of code paragraphs are collected. Later
 * passes use those lists in a fixed order. Renumber builds an old-to-new figure map, and
 * FixReferences rewrites references with it. UnifyCaptionSeparators and CleanWhitespace run next.
 * DeleteEmpty runs last so the collected paragraph indexes still point at the same paragraphs.
 * Page numbers are set at the end, and screen updating is switched off for the whole run and
 * restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using WindowCapture.App;
using WindowCapture.Models;

namespace WindowCapture.Integration
{
    /// <summary>
    /// Приводит оформление Word-документа к требованиям к курсовым и лабораторным работам:
    /// абзацы выравниваются по ширине с отступом первой строки, рисункам и подписям к ним
    /// ставятся единые правила, номера рисунков приводятся в порядок и исправляются в ссылках.
    /// </summary>
    public static class DocumentFormatter
    {
        /// <summary>
        /// Моноширинные шрифты листингов: абзац таким шрифтом, не похожий на прозу, считается кодом.
        /// </summary>
        private static readonly HashSet<string> MonospaceFonts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Courier New", "Courier", "Consolas", "Lucida Console", "Lucida Sans Typewriter",
            "Cascadia Code", "Cascadia Mono", "JetBrains Mono", "Source Code Pro", "Fira Code",
            "Fira Mono", "DejaVu Sans Mono", "Liberation Mono", "PT Mono", "Menlo", "Monaco",
            "Roboto Mono", "Ubuntu Mono", "Noto Sans Mono", "Hack"
        };

        /// <summary>
        /// Подпись листинга относится к листингу, как «Рисунок N» — к рисунку.
        /// </summary>
        internal static readonly Regex ListingCaptionRe = new Regex(
            @"^\s*Листинг\s+\d+(?:\.\d+)*\s*(?:[\-—–]\s*\S.*)?$", RegexOptions.Singleline);

        /// <summary>
        /// Matches a whole table caption such as "Таблица 2.1 – Исходные данные", or just "Таблица
        /// 3". The number may be dotted, and a dash must be followed by some non-blank title text.
        /// </summary>
        internal static readonly Regex TableCaptionRe = new Regex(
            @"^\s*Таблица\s+\d+(?:\.\d+)*\s*(?:[\-—–]\s*\S.*)?$", RegexOptions.Singleline);

        /// <summary>
        /// Group 1 is the run of digits right after the word and group 2 is whatever follows an
        /// optional dash. Singleline lets the rest of the text span line breaks inside the
        /// paragraph.
        /// </summary>
        internal static readonly Regex CaptionRe = new Regex(
            @"^\s*Рисунок\s+(\d+)\s*[\-—–]?\s*(.*)$", RegexOptions.Singleline);

        /// <summary>
        /// Finds figure references such as "рис. 3", "рисунок 3" or "рисунках 2, 3 и 4". The
        /// lookbehind rejects matches inside a longer word. Group 1 is the first number and group 2
        /// is a tail of further numbers joined by commas, "и" or dashes. The (?!\d) keeps each tail
        /// number whole.
        /// </summary>
        internal static readonly Regex ReferenceRe = new Regex(
            @"(?<!\p{L})рис(?:унок|унк\w*)?\.?\s*(\d+)((?:\s*(?:,|и|–|-)\s*\d+(?!\d))*)",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Recognises list-item starts: "1. ", "2) ", a letter with a bracket such as "а) ", or a
        /// dash or bullet. Each must be followed by a space and then text.
        /// </summary>
        private static readonly Regex ListItemRe = new Regex(
            @"^(\d+[.)]|[а-яa-z][)]|[–—\-•·])\s+\S", RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches a paragraph that opens with the word "Примечание" or "Примечания".
        /// </summary>
        private static readonly Regex NoteRe = new Regex(
            @"^Примечани[ея]\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Treats a line as a numbered formula when it contains "=" and ends with a number in
        /// brackets. For example "E = m·a (2.1)" matches.
        /// </summary>
        private static readonly Regex FormulaRe = new Regex(
            @"=.*\(\d+(\.\d+)*\)\s*$", RegexOptions.CultureInvariant);

        /// <summary>
        /// The whole paragraph must be one of the structural section names, optionally followed by
        /// ":" or ".". Appendix headings may carry a short letter or number, as in "ПРИЛОЖЕНИЕ А".
        /// Bibliography headings match on "СПИСОК … ИСТОЧНИКОВ/ЛИТЕРАТУРЫ".
        /// </summary>
        internal static readonly Regex StructuralRe = new Regex(
            @"^(ВВЕДЕНИЕ|ЗАКЛЮЧЕНИЕ|СОДЕРЖАНИЕ|ОГЛАВЛЕНИЕ|РЕФЕРАТ|АННОТАЦИЯ|" +
            @"ТЕРМИНЫ И ОПРЕДЕЛЕНИЯ|ОБОЗНАЧЕНИЯ И СОКРАЩЕНИЯ|ПЕРЕЧЕНЬ СОКРАЩЕНИЙ(\s.*)?|" +
            @"СПИСОК\s.*(ИСТОЧНИКОВ|ЛИТЕРАТУРЫ)|ПРИЛОЖЕНИЯ|ПРИЛОЖЕНИЕ(\s+[А-ЯA-Z0-9]{1,3})?)\s*[:.]?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Короткие строки-заголовки лабораторной работы: «Цель работы», «Задание», «Ход работы», «Выводы».
        /// </summary>
        internal static readonly Regex LabHeadingRe = new Regex(
            @"^(ЦЕЛЬ РАБОТЫ|ЗАДАНИЕ|ХОД РАБОТЫ|ВЫВОДЫ?)\s*[:.]?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Кегль заголовков лабораторной, если в настройках свой кегль заголовков не задан.
        /// </summary>
        internal const float LabHeadingPt = 16f;

        /// <summary>
        /// Returns the configured heading size when it is positive. A null Options or a size of 0
        /// falls back to 16 pt.
        /// </summary>
        internal static float LabHeadingSize(Options o)
        {
            // For example, HeadingSize 0 gives 16 and HeadingSize 18 gives 18.
            return o != null && o.HeadingSize > 0 ? o.HeadingSize : LabHeadingPt;
        }

        /// <summary>
        /// Знаки, характерные для кода, а не для прозы.
        /// </summary>
        internal static readonly Regex CodeSigns = new Regex(
            @"[;{}=<>\[\]#\\|&*""'`$^~]|//|\+\+|->|\w\(", RegexOptions.CultureInvariant);

        /// <summary>
        /// Looks for fragments of institution and ministry names anywhere in the text, ignoring
        /// case. On its own it marks the first page as a title page.
        /// </summary>
        private static readonly Regex TitleOrgRe = new Regex(
            @"министерств|университет|колледж|институт|академи|техникум|училищ|кафедр|факультет|учреждени|ФГБОУ|ФГАОУ|ГБПОУ|ГАПОУ|ГБОУ",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Signature words of a title page ("выполнил", "проверил" and similar). They count only
        /// together with a year line.
        /// </summary>
        private static readonly Regex TitleSignRe = new Regex(
            @"выполнил|проверил|руководител|принял\b|преподаватель\s*:",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches a line that holds only a four-digit year starting with 19 or 20. An optional
        /// capitalised word with a comma may come before it, and an optional "г." after it. The
        /// line must be bounded by line or paragraph breaks, or by the ends of the text.
        /// </summary>
        private static readonly Regex TitleYearRe = new Regex(
            @"(^|[\r\n\v])\s*([А-ЯЁ][а-яё\-]+,?\s*)?(19|20)\d{2}\s*(г\.?)?\s*([\r\n\v]|$)",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Values written to Word's paragraph Alignment property: 0 left, 1 centre, 3 justified.
        /// PutPageNumber passes 2 for right directly.
        /// </summary>
        private const int AlignLeft = 0, AlignCenter = 1, AlignJustify = 3;
        /// <summary>
        /// LineSpacingRule values. With 5, LineSpacing is given in points, where 12 points equal
        /// one line.
        /// </summary>
        private const int LineSpaceSingle = 0, LineSpaceMultiple = 5;
        private const int StyleHeading1 = -2, StyleHeading2 = -3;
        /// <summary>
        /// Find options: Wrap = 0 stops at the end of the searched range, and Replace = 2 replaces
        /// every match.
        /// </summary>
        private const int FindStop = 0, ReplaceAll = 2;
        private const int FieldsUpdate = 0;

        /// <summary>
        /// Layout settings with defaults for a typical coursework standard. FromTemplate overlays
        /// template values on these defaults.
        /// </summary>
        public class Options
        {
            public string FontName = "Times New Roman";
            public float BodySize = 14;
            public float CaptionSize = 12;
            public float LineSpacing = 1.5f;
            public float FirstLineIndentCm = 1.25f;
            public float MarginLeftMm = 30;
            public float MarginRightMm = 15;
            public float MarginTopMm = 20;
            public float MarginBottomMm = 20;
            public bool SetMargins = true;
            public bool StyleBody = true;
            public bool StyleCaptions = true;
            public bool CenterImages = true;
            public bool RenumberFigures = true;
            public bool FixReferences = true;
            public bool CleanWhitespace = true;
            public bool PageNumbers = true;
            public bool SkipFirstPage = true;

            /// <summary>Кегль заголовков; 0 — кегль основного текста.</summary>
            public float HeadingSize = 0f;

            /// <summary>Полужирность заголовков.</summary>
            public bool HeadingBold = true;

            /// <summary>Знак-тире подписей рисунков.</summary>
            public string FigureSeparator = " – ";

            /// <summary>Знак-тире подписей таблиц.</summary>
            public string TableSeparator = " – ";

            /// <summary>Вид работы: от него зависят правила заголовков.</summary>
            public WorkKind Kind = WorkKind.Unknown;

            /// <summary>
            /// Структурный заголовок (ВВЕДЕНИЕ, ЗАКЛЮЧЕНИЕ и т. п.) начинается с новой страницы; null — как true.
            /// </summary>
            public bool? HeadingNewPage = null;

            /// <summary>Подпись рисунка по левому краю; по умолчанию — по центру.</summary>
            public bool FigureCaptionLeft = false;

            /// <summary>Номер страницы в верхнем колонтитуле вместо нижнего.</summary>
            public bool PageNumberTop = false;

            /// <summary>Номер страницы справа вместо центра.</summary>
            public bool PageNumberRight = false;

            /// <summary>Нумеровать ли первую страницу; null — по наличию титульного листа.</summary>
            public bool? FirstPageNumbered = null;

            /// <summary>
            /// Настройки из шаблона оформления; значения вне разумных пределов пропускаются.
            /// </summary>
            public static Options FromTemplate(FormatTemplate t)
            {
                // Starts from the defaults, so a null template or any missing value keeps the
                // default.
                var o = new Options();
                if (t == null) return o;
                if (FormatTemplate.IsUsableFontName(t.Font)) o.FontName = t.Font.Trim();
                // Each numeric value is copied only if it is present and inside the inclusive
                // range. For example, a body size of 100 is outside 6..72, so the size stays 14.
                if (Sane(t.BodySizePt, 6, 72)) o.BodySize = t.BodySizePt.Value;
                if (Sane(t.CaptionSizePt, 6, 72)) o.CaptionSize = t.CaptionSizePt.Value;
                if (Sane(t.LineSpacing, 0.5f, 4)) o.LineSpacing = t.LineSpacing.Value;
                if (Sane(t.FirstLineIndentCm, 0, 5)) o.FirstLineIndentCm = t.FirstLineIndentCm.Value;
                if (Sane(t.MarginLeftMm, 5, 60)) o.MarginLeftMm = t.MarginLeftMm.Value;
                if (Sane(t.MarginRightMm, 5, 60)) o.MarginRightMm = t.MarginRightMm.Value;
                if (Sane(t.MarginTopMm, 5, 60)) o.MarginTopMm = t.MarginTopMm.Value;
                if (Sane(t.MarginBottomMm, 5, 60)) o.MarginBottomMm = t.MarginBottomMm.Value;
                if (t.PageNumbers.HasValue) o.PageNumbers = t.PageNumbers.Value;
                if (Sane(t.HeadingSizePt, 8, 36)) o.HeadingSize = t.HeadingSizePt.Value;
                if (t.HeadingBold.HasValue) o.HeadingBold = t.HeadingBold.Value;
                if (t.HeadingNewPage.HasValue) o.HeadingNewPage = t.HeadingNewPage.Value;

                // The dash is taken from the caption pattern of the template. A null result, when
                // the pattern has no dash after a number, keeps " – ".
                var fig = FigureSeparatorOf(t.FigureCaption);
                if (fig != null) o.FigureSeparator = fig;
                var tab = FigureSeparatorOf(t.TableCaption);
                if (tab != null) o.TableSeparator = tab;
                // Left alignment is chosen only when the value is "left" after trimming, ignoring
                // case. Any other value, or none, leaves captions centred.
                o.FigureCaptionLeft = !string.IsNullOrEmpty(t.FigureCaptionAlign)
                    && t.FigureCaptionAlign.Trim().ToLowerInvariant() == "left";
                // A null position becomes "", which sets neither flag. "top-right" sets both
                // flags, and "bottom-center" sets neither.
                string pos = (t.PageNumberPosition ?? "").Trim().ToLowerInvariant();
                if (pos.StartsWith("top")) o.PageNumberTop = true;
                if (pos.EndsWith("right")) o.PageNumberRight = true;
                if (t.FirstPageNumbered.HasValue) o.FirstPageNumbered = t.FirstPageNumbered.Value;
                return o;
            }

            /// <summary>Знак-тире из записи подписи в шаблоне; прочие дефисы приводятся к дефису-минусу.</summary>
            internal static string FigureSeparatorOf(string pattern)
            {
                // Looks for a number placeholder ("{N}", a standalone N, or digits), then a dash
                // and then visible text. Null, blank or dashless patterns give null.
                if (string.IsNullOrWhiteSpace(pattern)) return null;
                var m = Regex.Match(pattern, @"(?:\{N\}|(?<!\p{L})N(?!\p{L})|\d+)\s*([\-‐‑‒–—−])\s*\S");
                if (!m.Success) return null;
                string s = m.Groups[1].Value;
                // Hyphen-like variants are turned into the plain hyphen-minus, while en and em
                // dashes are kept. For example "Рисунок {N} ‑ Название" gives " - ".
                if (s == "‐" || s == "‑" || s == "−") s = "-";
                // The result always has exactly one space on each side, whatever the spacing in
                // the pattern. For example "1–X" gives " – ".
                return " " + s + " ";
            }

            /// <summary>
            /// True only for a present value within lo..hi, both bounds included.
            /// </summary>
            private static bool Sane(float? v, float lo, float hi)
            {
                return v.HasValue && v.Value >= lo && v.Value <= hi;
            }
        }

        /// <summary>
        /// Counters filled by Format and its helpers during one run. Warnings also carry plain
        /// information, such as the paragraph count.
        /// </summary>
        public class Report
        {
            public int Body, Captions, Images, Headings, Skipped;
            public int FiguresRenumbered;
            public int ReferencesFixed;
            public int EmptyParagraphsRemoved;
            public int SpaceRunsFixed;
            public int CaptionsUnified;
            public int KeptWithNext;
            public bool MarginsSet, PageNumbersSet;
            public readonly List<string> Warnings = new List<string>();

            /// <summary>
            /// Builds a one-line summary for the user.
            /// </summary>
            public string Summary()
            {
                var sb = new StringBuilder();
                // The "formatted" total is Body + Captions + Headings. Images, kept-with-next
                // bindings and space fixes are not part of it.
                sb.Append("Оформлено абзацев: ").Append(Body + Captions + Headings);
                // Each optional clause appears only when its counter is positive. Warnings are
                // never included here.
                if (FiguresRenumbered > 0) sb.Append(", рисунков перенумеровано: ").Append(FiguresRenumbered);
                if (ReferencesFixed > 0) sb.Append(", ссылок поправлено: ").Append(ReferencesFixed);
                if (EmptyParagraphsRemoved > 0) sb.Append(", пустых строк убрано: ").Append(EmptyParagraphsRemoved);
                if (CaptionsUnified > 0) sb.Append(", подписей рисунков приведено к одному виду: ").Append(CaptionsUnified);
                if (Skipped > 0) sb.Append(". Не тронуто: ").Append(Skipped);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Records a figure caption found during the pass.
        /// </summary>
        private class CaptionRef
        {
            /// <summary>
            /// The 1-based paragraph index at collection time. It stays valid only because no
            /// paragraph is deleted before Renumber and UnifyCaptionSeparators run.
            /// </summary>
            public int Index;
            public string Text;
        }

        /// <summary>
        /// Paragraph categories produced by Classify. Format styles each category differently, and
        /// Unknown paragraphs are left untouched.
        /// </summary>
        internal enum Kind { Empty, Caption, TableCaption, Image, Heading, Body, Unknown, Code }

        /// <summary>
        /// Абзац, вводящий следующий материал: оканчивается двоеточием или говорит «ниже», «следующий код» и т. п.
        /// </summary>
        internal static bool LeadIn(string text)
        {
            // True for texts up to 600 characters that end with ":" or that contain "ниже" or
            // "следующ…" followed by a word for code, a listing, a program, a table, a figure or a
            // formula. The letter lookarounds require whole words. For example "Код программы
            // приведён ниже." is true.
            return !string.IsNullOrEmpty(text) && text.Length <= 600
                && (text.TrimEnd().EndsWith(":")
                    || Regex.IsMatch(text, @"(?<!\p{L})(ниже|следующ\w+\s+(код|листинг\w*|программ\w*|таблиц\w*|рисун\w*|формул\w*))(?!\p{L})",
                        RegexOptions.IgnoreCase));
        }

        /// <summary>
        /// Formats the document in place and returns counters and warnings. Progress messages go to
        /// the optional callback.
        /// </summary>
        public static Report Format(dynamic doc, Options o, Action<string> progress)
        {
            // A null document throws. Null options are replaced by the defaults.
            if (doc == null) throw new ArgumentNullException("doc");
            if (o == null) o = new Options();
            var report = new Report();

            Say(progress, "Читаю документ…");
            // Screen updating is turned off while the many COM edits run. If reading the current
            // value fails, the saved value stays true, and the finally block restores true.
            dynamic app = Com.Get(doc, "Application");
            bool screenUpdating = true;
            try
            {
                screenUpdating = Convert.ToBoolean(Com.Get(app, "ScreenUpdating"));
                Com.TrySet(app, "ScreenUpdating", false);
            }
            catch { }

            try
            {
                // Margins are set before the pass because they change page breaks, and the
                // title-page check and PageOf depend on pagination.
                if (o.SetMargins) ApplyMargins(doc, o, report);

                // Первая страница титульная: ссылки, рисунки и колонтитулы на неё не распространяются.
                bool hasTitle = HasTitlePage(doc);
                // The title page is skipped only when the option is on and a title page is
                // actually detected. The warning covers the case where the user asked for a skip
                // but none was found.
                bool skipFirst = o.SkipFirstPage && hasTitle;
                if (o.SkipFirstPage && !hasTitle)
                    report.Warnings.Add("Титульного листа нет — первая страница оформлена как остальные");

                dynamic paras = Com.Get(doc, "Paragraphs");
                int count = Com.GetInt(paras, "Count");
                // The paragraph count is logged through Warnings as information, not as a problem.
                report.Warnings.Add("Абзацев в документе: " + count);

                var captions = new List<CaptionRef>();
                var emptyIndices = new List<int>();
                // Table ranges are read once before the pass as [start, end) character offsets.
                // Paragraphs whose start falls inside one are treated as table cells.
                List<int[]> tableSpans = TableSpans(doc);
                var codeBlocks = new List<dynamic>();
                // Character offsets of the code block being collected, with -1 meaning no open
                // block. flushBlock turns an open block into a Range in codeBlocks, which
                // CleanWhitespace later leaves alone. A failure is only reported.
                int blockStart = -1, blockEnd = -1;
                void flushBlock()
                {
                    if (blockStart < 0) return;
                    try { codeBlocks.Add(Com.Call(doc, "Range", blockStart, blockEnd)); }
                    catch (Exception ex) { report.Warnings.Add("Граница листинга: " + ex.Message); }
                    blockStart = -1;
                }
                // Пустые строки внутри листинга не рвут блок: они копятся, пока не станет ясно, продолжается ли код.
                int codeEnd = -1;
                // Indexes of empty paragraphs met inside an open code block. codeEnd is the end
                // offset of the last of them, used if the block turns out to continue.
                var blankRun = new List<int>();
                // The last non-empty paragraph, with its kind and text. This lets the current
                // paragraph bind it with KeepWithNext.
                string prevText = "";
                Kind prevKind = Kind.Unknown;
                dynamic prevPara = null;
                // Word paragraph collections are 1-based.
                for (int i = 1; i <= count; i++)
                {
                    // Progress is reported every 25 paragraphs so that the callback does not slow
                    // the loop.
                    if (i % 25 == 0) Say(progress, "Оформляю абзац " + i + " из " + count + "…");
                    dynamic para, range;
                    try
                    {
                        // A paragraph that cannot be fetched is counted as Skipped and the pass
                        // goes on.
                        para = Com.Call(paras, "Item", i);
                        range = Com.Get(para, "Range");
                    }
                    catch
                    {
                        report.Skipped++;
                        continue;
                    }

                    // На титульном листе только запоминаем подписи рисунков для нумерации.
                    if (skipFirst && PageOf(range) <= 1)
                    {
                        string t0 = Com.GetString(range, "Text").Trim('\r', '\n', '\x07', ' ');
                        // Title-page captions count toward figure numbering only when a picture
                        // stands right above them.
                        if (CaptionRe.IsMatch(t0) && UnderPicture(para))
                            captions.Add(new CaptionRef { Index = i, Text = t0 });
                        continue;
                    }
                    // Оглавление — поле TOC: его абзацы не трогаем.
                    if (WordIntegration.InsideTableOfContents(doc, range)) continue;

                    // A table-cell paragraph ends any open code block. prevPara is cleared so that
                    // no lead-in binding reaches across a table.
                    int at = Com.GetInt(range, "Start");
                    if (tableSpans.Exists(t => at >= t[0] && at < t[1]))
                    {
                        flushBlock(); StyleTableCell(para);
                        prevPara = null;
                        continue;
                    }
                    // The trim removes paragraph marks, the cell marker \x07 and spaces. A
                    // paragraph holding only a mark therefore gets length 0.
                    string text = Com.GetString(range, "Text").Trim('\r', '\n', '\x07', ' ');
                    Kind kind = Classify(range, text);
                    // An empty paragraph inside a code block is held back. It is neither styled
                    // nor queued for deletion until the next non-empty paragraph shows whether the
                    // listing goes on.
                    if (kind == Kind.Empty && blockStart >= 0)
                    {
                        blankRun.Add(i);
                        codeEnd = Com.GetInt(range, "End");
                        continue;
                    }
                    // If code follows, the held blanks join the block. Otherwise the block is
                    // closed at its last code paragraph and the blanks become ordinary deletable
                    // empties. For example, code, blank, blank, code gives one block. Code, blank,
                    // body gives a block ending at the code, and the blank is deleted when
                    // CleanWhitespace is on.
                    if (blankRun.Count > 0)
                    {
                        if (kind == Kind.Code) blockEnd = codeEnd;
                        else
                        {
                            flushBlock();
                            if (o.CleanWhitespace) emptyIndices.AddRange(blankRun);
                        }
                        blankRun.Clear();
                    }
                    // The first code paragraph opens a block. Each following one moves its end
                    // forward.
                    if (kind == Kind.Code)
                    {
                        if (blockStart < 0) blockStart = Com.GetInt(range, "Start");
                        blockEnd = Com.GetInt(range, "End");
                    }
                    else flushBlock();

                    // Вводный абзац держится со следующим за ним материалом, формула — с пояснением «где …».
                    if (kind != Kind.Empty && prevPara != null)
                    {
                        // Two bindings. A body lead-in is kept with the code, picture, table
                        // caption or formula that follows it. A numbered formula is kept with a
                        // following "где …" explanation. KeepWithNext = -1 is the COM value for
                        // true.
                        bool boundByLeadIn = prevKind == Kind.Body && LeadIn(prevText)
                            && (kind == Kind.Code || kind == Kind.Image
                                || kind == Kind.TableCaption || (kind == Kind.Unknown && FormulaRe.IsMatch(text)));
                        bool boundByFormula = prevKind == Kind.Unknown && FormulaRe.IsMatch(prevText)
                            && Regex.IsMatch(text, @"^где\s");
                        if (boundByLeadIn || boundByFormula)
                        {
                            Com.TrySet(Com.Get(prevPara, "Format"), "KeepWithNext", -1);
                            report.KeptWithNext++;
                        }
                    }
                    // Empty paragraphs do not replace the remembered previous paragraph, so a
                    // blank line between a lead-in and its material does not stop the check.
                    if (kind != Kind.Empty) { prevPara = para; prevKind = kind; prevText = text; }

                    if (kind == Kind.Empty)
                    {
                        // Empty indexes are only collected here. They are deleted at the end, in
                        // descending order, by DeleteEmpty.
                        if (o.CleanWhitespace) emptyIndices.Add(i);
                    }
                    else if (kind == Kind.Image)
                    {
                        if (o.CenterImages)
                        {
                            StyleImage(para, o);
                            report.Images++;
                        }
                    }
                    else if (kind == Kind.Caption)
                    {
                        if (o.StyleCaptions)
                        {
                            StyleCaption(para, range, o);
                            report.Captions++;
                        }
                        // The caption is recorded even when caption styling is off, because
                        // renumbering and reference fixing also rely on this list.
                        captions.Add(new CaptionRef { Index = i, Text = text });
                    }
                    else if (kind == Kind.TableCaption)
                    {
                        if (o.StyleCaptions)
                        {
                            StyleTableCaption(para, range, o);
                            report.Captions++;
                        }
                    }
                    else if (kind == Kind.Heading)
                    {
                        // Headings are styled regardless of the options and always counted.
                        StyleHeading(para, range, o);
                        report.Headings++;
                    }
                    else if (kind == Kind.Body)
                    {
                        if (o.StyleBody)
                        {
                            StyleBody(para, range, o);
                            report.Body++;
                        }
                    }
                    else if (kind == Kind.Code)
                    {
                        // Code is never restyled. It counts as Skipped unless it is empty, a
                        // listing caption, or already in the listing style.
                        if (text.Length > 0 && !ListingCaptionRe.IsMatch(text) && !IsListingStyle(range))
                            report.Skipped++;
                    }
                    else
                        report.Skipped++;
                }
                // Closes a block that runs to the end of the document. Blanks held after it are
                // deletable.
                flushBlock();
                if (blankRun.Count > 0 && o.CleanWhitespace) emptyIndices.AddRange(blankRun);

                // References are fixed only after renumbering, because they need its old-to-new
                // map and the list of old numbers.
                if (o.RenumberFigures && captions.Count > 0)
                {
                    Say(progress, "Перенумеровываю рисунки…");
                    var olds = new List<int>();
                    var map = Renumber(doc, paras, captions, report, olds);
                    if (o.FixReferences)
                    {
                        Say(progress, "Поправляю ссылки на рисунки…");
                        FixReferences(doc, paras, map, olds, captions.Count, report, skipFirst);
                    }
                }

                // Separators are unified after Renumber has turned numbers into fields. The
                // caption indexes are still valid here because nothing has been deleted yet.
                if (o.StyleCaptions && captions.Count > 0)
                    UnifyCaptionSeparators(paras, captions, o.FigureSeparator, report);

                // Whitespace replacements leave the paragraph count unchanged, so DeleteEmpty can
                // still rely on indexes gathered during the pass.
                if (o.CleanWhitespace)
                {
                    Say(progress, "Убираю лишние пробелы…");
                    CleanWhitespace(doc, report, skipFirst, codeBlocks);
                    DeleteEmpty(paras, emptyIndices, report);
                }

                if (o.PageNumbers)
                {
                    Say(progress, "Проставляю номера страниц…");
                    // hasTitle, rather than skipFirst, decides the default numbering of the first
                    // page.
                    report.PageNumbersSet = ApplyPageNumbers(doc, o, hasTitle, report);
                }

                Say(progress, "Готово");
                return report;
            }
            finally
            {
                // Restores the saved screen-updating state even when formatting threw.
                try { Com.TrySet(app, "ScreenUpdating", screenUpdating); } catch { }
            }
        }

        private static void Say(Action<string> progress, string text)
        {
            // A null callback means no progress output.
            if (progress != null) progress(text);
        }

        /// <summary>
        /// Sorts a paragraph by format and text, and the order of the checks decides ties. A
        /// paragraph with any inline picture is an Image, even if it also has text. Listing
        /// captions and monospace paragraphs in the listing style come before figure and table
        /// captions. Outline levels 1–9 and the named sections come before the monospace-code, list
        /// and formula checks. Only then do the short-line heading heuristics apply. For example,
        /// "1.2 Анализ требований" is short, has no final period and is numbered, so it is a
        /// Heading unless it belongs to a Word list.
        /// </summary>
        internal static Kind Classify(dynamic range, string text)
        {
            dynamic shapes;
            try
            {
                shapes = Com.Get(range, "InlineShapes");
                if (Com.GetInt(shapes, "Count") > 0) return Kind.Image;
            }
            catch { }

            bool mono = false;
            // Font.Name of a range with mixed fonts is not a single font name, so such a paragraph
            // does not count as monospace.
            try { mono = MonospaceFonts.Contains(Com.GetString(Com.Get(range, "Font"), "Name")); }
            catch { }
            bool monoStyle = mono && IsListingStyle(range);

            // An empty paragraph in the listing style stays part of the code. Any other empty
            // paragraph is Empty.
            if (text.Length == 0) return monoStyle ? Kind.Code : Kind.Empty;
            // Listing captions are classed as Code so that they join the listing block and get no
            // body styling.
            if (text.Length <= 300 && ListingCaptionRe.IsMatch(text)) return Kind.Code;
            if (monoStyle) return Kind.Code;
            if (CaptionRe.IsMatch(text)) return Kind.Caption;
            if (text.Length <= 300 && TableCaptionRe.IsMatch(text)) return Kind.TableCaption;
            // Lines of a typed table of contents are left alone as Unknown.
            if (text.Length <= 200 && WordIntegration.IsContentsTextLine(text))
                return Kind.Unknown;

            // Word uses level 10 for body text, so 1–9 marks a paragraph already set up as a
            // heading.
            int lvl = Com.GetInt(Com.Get(range, "ParagraphFormat"), "OutlineLevel");
            if (lvl >= 1 && lvl <= 9) return Kind.Heading;

            if (Regex.IsMatch(text.Trim(), @"^(Введение|Заключение|Выводы?|Ход работы|Основная часть|Практическая часть|Содержание|Оглавление)[:.]?$",
                    RegexOptions.IgnoreCase))
                return Kind.Heading;

            // Monospace text in any style is code unless LooksLikeProse says it reads as
            // sentences.
            if (mono && !LooksLikeProse(text)) return Kind.Code;

            // List items and notes of 20 or more characters get body styling. Shorter ones are
            // left as they are.
            if (ListItemRe.IsMatch(text) || NoteRe.IsMatch(text))
                return text.Length >= 20 ? Kind.Body : Kind.Unknown;

            if (FormulaRe.IsMatch(text)) return Kind.Unknown;

            // Короткая строка без конечной точки — заголовок, если она выделена, пронумерована,
            // набрана прописными или стоит по центру и при этом не является элементом списка.
            if (text.Length <= 90 && !text.EndsWith(".") && !text.EndsWith(",") && !text.EndsWith(":"))
            {
                bool bold = false;
                // Bold returns -1 only when the whole range is bold. A mixed range gives another
                // value and counts as not bold.
                try { bold = Convert.ToInt32(Com.Get(Com.Get(range, "Font"), "Bold")) == -1; }
                catch { }
                int align = Com.GetInt(Com.Get(range, "ParagraphFormat"), "Alignment");
                bool numbered = Regex.IsMatch(text, @"^\d+(\.\d+)*\s+\S");
                // A text counts as all capitals when upper-casing does not change it and it is
                // longer than 3 characters.
                bool allCaps = text == text.ToUpperInvariant() && text.Length > 3;
                if (bold || numbered || allCaps || align == AlignCenter)
                {
                    int listType = 0;
                    try { listType = Com.GetInt(Com.Get(range, "ListFormat"), "ListType"); }
                    catch { }
                    // A short emphasised line that is part of a Word list stays a list item and is
                    // not made a heading.
                    if (listType > 0) return Kind.Unknown;
                    return Kind.Heading;
                }
            }

            // Remaining texts of 20 characters or more are body text. Shorter leftovers stay
            // Unknown.
            if (text.Length >= 20) return Kind.Body;

            return Kind.Unknown;
        }

        /// <summary>
        /// Абзац в стиле «Код программы».
        /// </summary>
        internal static bool IsListingStyle(dynamic range)
        {
            // Compares the local style name exactly. Any COM error counts as "not the listing
            // style".
            try
            {
                dynamic st = Com.Get(range, "Style");
                return st != null && Com.GetString(st, "NameLocal") == "Код программы";
            }
            catch { return false; }
        }

        /// <summary>
        /// Похож ли абзац, набранный моноширинным шрифтом, на прозу, а не на код.
        /// </summary>
        internal static bool LooksLikeProse(string text)
        {
            // Needs at least 40 characters, a final ., !, ? or … (optionally followed by a closing
            // quote or bracket), no code sign, and at least five Cyrillic words of two or more
            // letters. For example "Функция возвращает длину строки в байтах." is prose.
            if (string.IsNullOrEmpty(text) || text.Length < 40) return false;
            if (!Regex.IsMatch(text, @"[.!?…]\s*[»)""]?\s*$")) return false;
            if (CodeSigns.IsMatch(text)) return false;
            return Regex.Matches(text, @"[А-Яа-яЁё]{2,}").Count >= 5;
        }

        /// <summary>Страница первого знака абзаца — для пропуска титульного листа; при ошибке не пропускать,
        /// а оформить как обычный абзац.</summary>
        internal static int PageOf(dynamic range)
        {
            // Information(3) gives the page number of the range end, so it is read on an empty
            // range at the paragraph's first character. On failure it returns 2 so
            // the paragraph is formatted normally rather than skipped as title page.
            try
            {
                int s = Convert.ToInt32(Com.Get(range, "Start"));
                dynamic first = Com.Call(Com.Get(range, "Document"), "Range", s, s);
                return Convert.ToInt32(Com.Get(first, "Information", 3));
            }
            catch { return 2; }
        }

        /// <summary>
        /// Body paragraphs use the body font and size in black, with multiple line spacing of 12 ×
        /// LineSpacing points. The default 1.5 gives 18. They get the first-line indent, no side
        /// indents, justification and no spacing before or after.
        /// </summary>
        private static void StyleBody(dynamic para, dynamic range, Options o)
        {
            dynamic font = Com.Get(range, "Font");
            Com.TrySet(font, "Name", o.FontName);
            Com.TrySet(font, "Size", o.BodySize);
            Com.TrySet(font, "Color", 0);
            dynamic fmt = Com.Get(para, "Format");
            Com.TrySet(fmt, "LineSpacingRule", LineSpaceMultiple);
            Com.TrySet(fmt, "LineSpacing", 12 * o.LineSpacing);
            Com.TrySet(fmt, "FirstLineIndent", Com.Cm(o.FirstLineIndentCm));
            Com.TrySet(fmt, "LeftIndent", 0f);
            Com.TrySet(fmt, "RightIndent", 0f);
            Com.TrySet(fmt, "Alignment", AlignJustify);
            Com.TrySet(fmt, "SpaceBefore", 0f);
            Com.TrySet(fmt, "SpaceAfter", 0f);
        }

        /// <summary>
        /// Подпись к рисунку — кеглем подписей, с одинарным интервалом, по центру или по левому краю.
        /// </summary>
        private static void StyleCaption(dynamic para, dynamic range, Options o)
        {
            // Caption font is reset to plain black text at the caption size. Italic and bold are
            // cleared.
            dynamic font = Com.Get(range, "Font");
            Com.TrySet(font, "Name", o.FontName);
            Com.TrySet(font, "Size", o.CaptionSize);
            Com.TrySet(font, "Color", 0);
            Com.TrySet(font, "Italic", 0);
            Com.TrySet(font, "Bold", 0);
            dynamic fmt = Com.Get(para, "Format");
            Com.TrySet(fmt, "LineSpacingRule", LineSpaceSingle);
            Com.TrySet(fmt, "FirstLineIndent", 0f);
            Com.TrySet(fmt, "LeftIndent", 0f);
            Com.TrySet(fmt, "Alignment", o.FigureCaptionLeft ? AlignLeft : AlignCenter);
            Com.TrySet(fmt, "SpaceBefore", 0f);
            Com.TrySet(fmt, "SpaceAfter", Com.Mm(4));
            // The caption is not kept with the next paragraph. The image paragraph above it
            // carries KeepWithNext, which keeps picture and caption together.
            Com.TrySet(fmt, "KeepWithNext", 0);
        }

        /// <summary>Подпись таблицы — по левому краю и на одной странице со своей таблицей.</summary>
        private static void StyleTableCaption(dynamic para, dynamic range, Options o)
        {
            // Table captions get the same font treatment as figure captions.
            dynamic font = Com.Get(range, "Font");
            Com.TrySet(font, "Name", o.FontName);
            Com.TrySet(font, "Size", o.CaptionSize);
            Com.TrySet(font, "Color", 0);
            Com.TrySet(font, "Italic", 0);
            Com.TrySet(font, "Bold", 0);
            dynamic fmt = Com.Get(para, "Format");
            // Outline level 10 (body text) keeps table captions out of the heading structure.
            Com.TrySet(fmt, "OutlineLevel", 10);
            Com.TrySet(fmt, "LineSpacingRule", LineSpaceSingle);
            Com.TrySet(fmt, "FirstLineIndent", 0f);
            Com.TrySet(fmt, "LeftIndent", 0f);
            Com.TrySet(fmt, "Alignment", AlignLeft);
            // Space goes above the caption, and KeepWithNext ties it to the table that follows.
            Com.TrySet(fmt, "SpaceBefore", Com.Mm(4));
            Com.TrySet(fmt, "SpaceAfter", 0f);
            Com.TrySet(fmt, "KeepWithNext", -1);
        }

        /// <summary>
        /// True when the paragraph directly above contains an inline picture. A missing previous
        /// paragraph or any error gives false.
        /// </summary>
        private static bool UnderPicture(dynamic para)
        {
            try
            {
                dynamic prev = Com.Call(para, "Previous", 1);
                return prev != null
                    && Com.GetInt(Com.Get(Com.Get(prev, "Range"), "InlineShapes"), "Count") > 0;
            }
            catch { return false; }
        }

        /// <summary>Границы таблиц документа.</summary>
        internal static List<int[]> TableSpans(dynamic doc)
        {
            // A failure while reading the tables ends the loop and returns the spans read so far,
            // possibly none.
            var spans = new List<int[]>();
            try
            {
                dynamic tables = Com.Get(doc, "Tables");
                int n = Com.GetInt(tables, "Count");
                for (int i = 1; i <= n; i++)
                {
                    dynamic tr = Com.Get(Com.Call(tables, "Item", i), "Range");
                    spans.Add(new int[] { Com.GetInt(tr, "Start"), Com.GetInt(tr, "End") });
                }
            }
            catch { }
            return spans;
        }

        /// <summary>Абзац ячейки таблицы: без отступа первой строки, вне оглавления и без
        /// выравнивания по ширине.</summary>
        private static void StyleTableCell(dynamic para)
        {
            // Cells lose the first-line indent and are taken out of the outline. Only justified
            // cells are switched to left alignment, and other alignments stay.
            dynamic fmt = Com.Get(para, "Format");
            Com.TrySet(fmt, "FirstLineIndent", 0f);
            Com.TrySet(fmt, "OutlineLevel", 10);
            if (Com.GetInt(fmt, "Alignment") == 3) Com.TrySet(fmt, "Alignment", 0);
        }

        private static void StyleImage(dynamic para, Options o)
        {
            // Pictures are centred without indents, with space above. KeepWithNext keeps each
            // picture on the page of its caption below.
            dynamic fmt = Com.Get(para, "Format");
            Com.TrySet(fmt, "Alignment", AlignCenter);
            Com.TrySet(fmt, "FirstLineIndent", 0f);
            Com.TrySet(fmt, "LeftIndent", 0f);
            Com.TrySet(fmt, "LineSpacingRule", LineSpaceSingle);
            Com.TrySet(fmt, "SpaceBefore", Com.Mm(4));
            Com.TrySet(fmt, "SpaceAfter", 0f);
            Com.TrySet(fmt, "KeepWithNext", -1);
        }

        private static void StyleHeading(dynamic para, dynamic range, Options o)
        {
            // Shared heading settings are applied first. The branches below then set alignment,
            // indent and page breaks by heading type.
            dynamic font = Com.Get(range, "Font");
            Com.TrySet(font, "Name", o.FontName);
            // HeadingSize 0 means the body size.
            Com.TrySet(font, "Size", o.HeadingSize > 0 ? o.HeadingSize : o.BodySize);
            Com.TrySet(font, "Color", 0);
            Com.TrySet(font, "Bold", o.HeadingBold ? -1 : 0);

            dynamic fmt = Com.Get(para, "Format");
            Com.TrySet(fmt, "LineSpacingRule", LineSpaceMultiple);
            Com.TrySet(fmt, "LineSpacing", 12 * o.LineSpacing);
            Com.TrySet(fmt, "LeftIndent", 0f);
            Com.TrySet(fmt, "RightIndent", 0f);
            Com.TrySet(fmt, "SpaceBefore", Com.Mm(6));
            Com.TrySet(fmt, "SpaceAfter", Com.Mm(3));
            Com.TrySet(fmt, "KeepWithNext", -1);

            // The trim also strips \x0C, so a heading that follows a manual page break in the same
            // paragraph still matches.
            string text = Com.GetString(range, "Text").Trim('\r', '\n', '\x07', ' ', '\x0C');
            bool structural = StructuralRe.IsMatch(text);
            // Requires at least one dotted part. "1.2 Обзор" matches and "1 Обзор" does not.
            var numbered = Regex.Match(text, @"^\d+((\.\d+)+)\.?\s");
            // Lab headings get special treatment only when the work kind is Lab.
            bool labHeading = o.Kind == WorkKind.Lab && LabHeadingRe.IsMatch(text);

            if (labHeading)
            {
                Com.TrySet(font, "Size", LabHeadingSize(o));
                Com.TrySet(font, "AllCaps", -1);
                Com.TrySet(font, "Italic", 0);
                Com.TrySet(fmt, "FirstLineIndent", 0f);
                Com.TrySet(fmt, "Alignment", AlignCenter);
            }
            else if (structural)
            {
                // Структурные заголовки — по центру, без отступа, прописными.
                Com.TrySet(fmt, "FirstLineIndent", 0f);
                Com.TrySet(fmt, "Alignment", AlignCenter);
                if (text != text.ToUpperInvariant())
                {
                    try
                    {
                        // The range stops one character short of the end so that the paragraph
                        // mark is left out. Math.Max keeps it from being inverted on an empty
                        // paragraph. Case 1 switches the text to upper case.
                        int s = Com.GetInt(range, "Start"), e = Com.GetInt(range, "End");
                        dynamic r = Com.Call(Com.Get(range, "Document"), "Range", s, Math.Max(s, e - 1));
                        Com.TrySet(r, "Case", 1);
                    }
                    catch { }
                }
                // A structural heading starts a new page unless the option is explicitly false, or
                // the paragraph already follows a page break, which would otherwise leave a blank
                // page.
                if ((o.HeadingNewPage == null || o.HeadingNewPage.Value) && !AfterPageBreak(para))
                    Com.TrySet(fmt, "PageBreakBefore", -1);
            }
            else
            {
                Com.TrySet(fmt, "FirstLineIndent", Com.Cm(o.FirstLineIndentCm));
                Com.TrySet(fmt, "Alignment", AlignLeft);
                // Dotted subsection headings have any page break before them cleared.
                if (numbered.Success) Com.TrySet(fmt, "PageBreakBefore", 0);
            }

            string upper = text.ToUpperInvariant();
            int level;
            // Outline level is chosen by heading type. Structural headings get 1, except contents,
            // abstract and annotation headings, which get 10 and so stay out of the table of
            // contents.
            if (structural)
                level = Regex.IsMatch(upper, @"^(СОДЕРЖАНИЕ|ОГЛАВЛЕНИЕ|РЕФЕРАТ|АННОТАЦИЯ)") ? 10 : 1;
            else if (numbered.Success)
                level = Math.Min(9, 1 + numbered.Groups[1].Value.Split('.').Length - 1);
            else if (Regex.IsMatch(upper, @"^\d+\s")
                     || Regex.IsMatch(upper, @"^(ВЫВОДЫ?|ХОД РАБОТЫ|ЦЕЛЬ РАБОТЫ|ЗАДАНИЕ|ОСНОВНАЯ ЧАСТЬ|ПРАКТИЧЕСКАЯ ЧАСТЬ|ЛИТЕРАТУРА)[:.]?$"))
                level = IntroSubsection(para, upper, o) ? 2 : 1;
            else
            {
                // Any other heading keeps an existing level of 1–9. Otherwise it gets level 2.
                level = Com.GetInt(fmt, "OutlineLevel");
                if (level < 1 || level > 9) level = 2;
            }

            Com.TrySet(fmt, "OutlineLevel", level);
        }

        /// <summary>
        /// «Цель работы» и «Задание» в курсовой — подразделы, если ближайший заголовок перед ними — ВВЕДЕНИЕ.
        /// </summary>
        private static bool IntroSubsection(dynamic para, string upper, Options o)
        {
            // Applies only to known non-lab work kinds, and only to the exact texts "ЦЕЛЬ РАБОТЫ"
            // and "ЗАДАНИЕ".
            if (o == null || o.Kind == WorkKind.Lab || o.Kind == WorkKind.Unknown) return false;
            if (!Regex.IsMatch(upper, @"^(ЦЕЛЬ РАБОТЫ|ЗАДАНИЕ)[:.]?$")) return false;
            try
            {
                dynamic p = para;
                // Walks back up to 40 paragraphs to the nearest one with outline level 1–9.
                // Earlier headings already received their levels in this pass, because Format
                // handles paragraphs in document order.
                for (int n = 0; n < 40; n++)
                {
                    p = Com.Call(p, "Previous", 1);
                    if (p == null) return false;
                    int lvl = Com.GetInt(Com.Get(p, "Format"), "OutlineLevel");
                    if (lvl < 1 || lvl > 9) continue;
                    string t = Com.GetString(Com.Get(p, "Range"), "Text")
                        .Trim('\r', '\n', '\x07', ' ', '\x0C', '\t');
                    string name = t.TrimEnd('.', ':').ToUpperInvariant();
                    // The nearest heading decides: true only if its text, without a final "." or
                    // ":", is ВВЕДЕНИЕ.
                    return name == "ВВЕДЕНИЕ";
                }
            }
            catch (Exception ex) { PerformanceLogger.Event("оформление", "подраздел введения не проверен: {0}", ex.Message); }
            return false;
        }

        /// <summary>Стоит ли абзац сразу после разрыва страницы.</summary>
        private static bool AfterPageBreak(dynamic para)
        {
            // Checks up to three paragraphs back. The start of the document or a paragraph
            // containing a page-break character (\x0C) counts as after a break. The first
            // non-empty paragraph without one counts as not after a break.
            try
            {
                dynamic p = para;
                for (int n = 0; n < 3; n++)
                {
                    p = Com.Call(p, "Previous", 1);
                    if (p == null) return true;
                    string t = Com.GetString(Com.Get(p, "Range"), "Text");
                    if (t.IndexOf('\x0C') >= 0) return true;
                    if (t.Trim('\r', '\n', '\x07', ' ').Length > 0) return false;
                }
            }
            catch { return true; }
            // Three blank paragraphs with no break among them also give false.
            return false;
        }

        private static void ApplyMargins(dynamic doc, Options o, Report report)
        {
            try
            {
                // If any step throws, MarginsSet stays false and the message goes to the warnings.
                dynamic ps = Com.Get(doc, "PageSetup");
                Com.TrySet(ps, "LeftMargin", Com.Mm(o.MarginLeftMm));
                Com.TrySet(ps, "RightMargin", Com.Mm(o.MarginRightMm));
                Com.TrySet(ps, "TopMargin", Com.Mm(o.MarginTopMm));
                Com.TrySet(ps, "BottomMargin", Com.Mm(o.MarginBottomMm));
                report.MarginsSet = true;
            }
            catch (Exception ex)
            {
                report.Warnings.Add("Поля страницы: " + ex.Message);
            }
        }

        /// <summary>
        /// Ставит номера подписей рисунков полями SEQ и обновляет их; возвращает соответствие
        /// старых номеров новым. Номер, стоявший у нескольких подписей, в соответствие не попадает.
        /// </summary>
        private static Dictionary<int, int> Renumber(dynamic doc, dynamic paragraphs, List<CaptionRef> captions, Report report, List<int> olds)
        {
            // First pass: the typed number of each caption is turned into a SEQ field, and its old
            // value is remembered. old stays -1 and card stays null when the caption cannot be
            // read.
            var captionParas = new List<dynamic>();
            foreach (var c in captions)
            {
                dynamic card = null;
                int old = -1;
                try
                {
                    dynamic para = Com.Call(paragraphs, "Item", c.Index);
                    card = Com.Get(para, "Range");
                    string text = Com.GetString(card, "Text");
                    var m = CaptionRe.Match(text);
                    if (m.Success) int.TryParse(m.Groups[1].Value, out old);

                    // Captions that already hold a SEQ Рисунок field are left as they are. Their
                    // displayed number is still recorded as old.
                    if (m.Success && !HasSeq(card, "Рисунок"))
                    {
                        int start = Com.GetInt(card, "Start");
                        dynamic numR = Com.Call(doc, "Range", start + m.Groups[1].Index, start + m.Groups[1].Index + m.Groups[1].Length);
                        // Offsets taken from Range.Text can drift from document positions when
                        // fields or hidden text come before them. The field is therefore inserted
                        // only if the text at the computed position is exactly the number.
                        if (Com.GetString(numR, "Text") == m.Groups[1].Value)
                            Com.Call(Com.Get(doc, "Fields"), "Add", numR, -1, @"SEQ Рисунок \* ARABIC", false);
                        else report.Warnings.Add("Подпись «" + c.Text + "»: номер не найден на месте — оставлен как есть");
                    }
                }
                catch (Exception ex)
                {
                    report.Warnings.Add("Подпись «" + c.Text + "»: " + ex.Message);
                }
                // olds keeps one entry per caption in caption order, so olds[k] and
                // captionParas[k] line up with captions[k].
                olds.Add(old);
                captionParas.Add(card);
            }

            // Updating every SEQ Рисунок field makes Word renumber the figures 1, 2, 3… in
            // document order.
            UpdateSeq(doc, "Рисунок", report);

            var usage = new Dictionary<int, int>();
            // Counts how many captions showed each old number. A number used twice cannot be
            // mapped to a single new number.
            foreach (int old in olds) if (old > 0) usage[old] = usage.ContainsKey(old) ? usage[old] + 1 : 1;
            var map = new Dictionary<int, int>();
            for (int k = 0; k < captions.Count; k++)
            {
                int num = -1;
                try
                {
                    var m = CaptionRe.Match(Com.GetString((object)captionParas[k], "Text"));
                    if (m.Success) int.TryParse(m.Groups[1].Value, out num);
                }
                catch { }
                // Warns when the k-th caption does not read k+1 after the update, including when
                // it could not be read and num stays -1.
                if (num != k + 1) report.Warnings.Add("Подпись " + (k + 1) + "-го рисунка показывает номер " + num + " — проверьте нумерацию вручную");

                int old = olds[k];
                // Example: captions showing 2, 5, 7 become 1, 2, 3, giving the map {2→1, 5→2,
                // 7→3}. With 1, 3, 3, 4 the second caption (3→2) is counted but not mapped,
                // because 3 was used twice.
                if (old <= 0 || num <= 0 || old == num) continue;
                report.FiguresRenumbered++;
                if (usage[old] > 1) continue;
                map[old] = num;
            }
            return map;
        }

        /// <summary>
        /// True if any field in the range has a code starting with "SEQ" and the given name as a
        /// whole word.
        /// </summary>
        private static bool HasSeq(dynamic range, string name)
        {
            try
            {
                dynamic fields = Com.Get(range, "Fields");
                int n = Com.GetInt(fields, "Count");
                for (int i = 1; i <= n; i++)
                {
                    dynamic f = Com.Call(fields, "Item", i);
                    string code = Com.GetString(Com.Get(f, "Code"), "Text");
                    if (Regex.IsMatch(code, @"^\s*SEQ\s+" + name + @"\b", RegexOptions.IgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        private static void UpdateSeq(dynamic doc, string name, Report report)
        {
            try
            {
                // Updates every matching SEQ field in the document. An error stops the loop and is
                // reported once.
                dynamic fields = Com.Get(doc, "Fields");
                int n = Com.GetInt(fields, "Count");
                for (int i = 1; i <= n; i++)
                {
                    dynamic f = Com.Call(fields, "Item", i);
                    string code = Com.GetString(Com.Get(f, "Code"), "Text");
                    if (Regex.IsMatch(code, @"^\s*SEQ\s+" + name + @"\b", RegexOptions.IgnoreCase))
                        Com.Call(f, "Update");
                }
            }
            catch (Exception ex)
            {
                report.Warnings.Add("Номера полей SEQ " + name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Правит номера в ссылках на рисунки по соответствию старых номеров новым; ссылки на номера,
        /// стоявшие у нескольких подписей, и ссылки на несуществующие рисунки попадают в предупреждения.
        /// </summary>
        internal static void FixReferences(dynamic doc, dynamic paragraphs, Dictionary<int, int> map, List<int> olds, int figures, Report report, bool skipFirstPage)
        {
            // known holds every old number. dupOld holds the numbers that stood at more than one
            // caption, whose references are left alone. unchanged and missing collect numbers for
            // warnings at the end.
            var known = new HashSet<int>();
            var dupOld = new HashSet<int>();
            foreach (int v in olds) if (v > 0 && !known.Add(v)) dupOld.Add(v);
            var unchanged = new SortedSet<int>();
            var missing = new SortedSet<int>();

            int count;
            try { count = Com.GetInt(paragraphs, "Count"); }
            catch { return; }
            for (int pi = 1; pi <= count; pi++)
            {
                dynamic range;
                string text;
                try
                {
                    range = Com.Get(Com.Call(paragraphs, "Item", pi), "Range");
                    text = Com.GetString(range, "Text");
                }
                catch { continue; }
                // Paragraphs without any reference are skipped cheaply, before the more costly COM
                // checks below.
                if (!ReferenceRe.IsMatch(text)) continue;

                string inner = text.Trim('\r', '\n', '\x07', ' ');
                // Captions themselves, code, the table of contents and the title page are not
                // rewritten.
                if (CaptionRe.IsMatch(inner) || ListingCaptionRe.IsMatch(inner) || TableCaptionRe.IsMatch(inner)) continue;
                try { if (MonospaceFonts.Contains(Com.GetString(Com.Get(range, "Font"), "Name")) || IsListingStyle(range)) continue; }
                catch { }
                if (WordIntegration.InsideTableOfContents(doc, range)) continue;
                if (skipFirstPage && PageOf(range) <= 1) continue;
                int start = Com.GetInt(range, "Start");

                // Замены идут с конца абзаца, чтобы смещения более ранних ссылок не сдвигались.
                var refs = new List<System.Text.RegularExpressions.Match>();
                foreach (System.Text.RegularExpressions.Match m in ReferenceRe.Matches(text)) refs.Add(m);
                for (int i = refs.Count - 1; i >= 0; i--)
                {
                    var m = refs[i];
                    var tokens = new List<KeyValuePair<int, string>>();
                    tokens.Add(new KeyValuePair<int, string>(m.Groups[1].Index, m.Groups[1].Value));
                    // Tail numbers are rewritten only when the match starts with a plural form
                    // ("рисунки", "рисунков", …). "рисунки 2 и 5" yields tokens 2 and 5, while
                    // "рис. 2, 5" yields only 2.
                    if (m.Groups[2].Length > 0 && Regex.IsMatch(m.Value, @"^рисунк(и|ов|ам|ами|ах)\b", RegexOptions.IgnoreCase))
                        foreach (System.Text.RegularExpressions.Match sm in Regex.Matches(m.Groups[2].Value, @"\d+"))
                            tokens.Add(new KeyValuePair<int, string>(m.Groups[2].Index + sm.Index, sm.Value));

                    bool changed = false, verifyDone = false;
                    // Tokens are replaced from last to first, so a change in length such as 9→10
                    // does not move the offsets of earlier tokens in the same match.
                    for (int t = tokens.Count - 1; t >= 0; t--)
                    {
                        int num;
                        if (!int.TryParse(tokens[t].Value, out num)) continue;
                        if (dupOld.Contains(num)) { unchanged.Add(num); continue; }

                        if (!map.ContainsKey(num))
                        {
                            // A number that is not in the map is left as it is. It is reported
                            // only when it is no old caption number and is larger than the figure
                            // count.
                            if (!known.Contains(num) && num > figures) missing.Add(num);
                            continue;
                        }
                        try
                        {
                            // The whole match is checked once against the document text at its
                            // computed position. If it differs, no token of that match is changed.
                            if (!verifyDone)
                            {
                                verifyDone = true;
                                dynamic matchRange = Com.Call(doc, "Range", start + m.Index, start + m.Index + m.Length);
                                changed = Com.GetString(matchRange, "Text") == m.Value;
                                if (!changed) report.Warnings.Add("Ссылка «" + m.Value + "» не найдена на своём месте (в абзаце есть поле) — не тронута");
                            }
                            if (!changed) break;
                            dynamic r = Com.Call(doc, "Range", start + tokens[t].Key, start + tokens[t].Key + tokens[t].Value.Length);
                            // Com.Set is used, so a failed write throws and is reported per
                            // reference by the catch below.
                            Com.Set(r, "Text", map[num].ToString());
                            report.ReferencesFixed++;
                        }
                        catch (Exception ex)
                        {
                            report.Warnings.Add("Ссылка на рисунок " + num + ": " + ex.Message);
                        }
                    }
                }
            }
            // Warnings are issued once per number, in ascending order, because both sets are
            // SortedSets.
            foreach (int n in missing)
                report.Warnings.Add("В тексте ссылка на рисунок " + n + ", а рисунков " + figures + " — поправьте ссылку вручную");
            foreach (int n in unchanged)
                report.Warnings.Add("Номер " + n + " был у нескольких подписей — ссылки на рисунок " + n + " не тронуты, проверьте их");
        }

        /// <summary>Первая страница — титульный лист по закладке AF_TitlePage, либо по тексту первой страницы.</summary>
        internal static bool HasTitlePage(dynamic doc)
        {
            // Any COM failure counts as having a title page.
            try
            {
                // An AF_TitlePage bookmark settles the question without looking at the text.
                if (System.Convert.ToBoolean(Com.Call(Com.Get(doc, "Bookmarks"), "Exists", "AF_TitlePage")))
                    return true;
                int end = Com.GetInt(Com.Get(doc, "Content"), "End");
                // GoTo(page, absolute, 2) returns the start of page two. When it is 0 the whole
                // document is used, and the text checked is capped at 4000 characters.
                int secondPage = Com.GetInt(Com.Call(doc, "GoTo", 1, 1, 2), "Start");
                int limit = secondPage > 0 ? secondPage : end;
                return LooksLikeTitle(Com.GetString(Com.Call(doc, "Range", 0, Math.Min(limit, Math.Min(end, 4000))), "Text"));
            }
            catch { return true; }
        }

        /// <summary>
        /// Похож ли текст на титульный лист: название учреждения, либо подписи «Выполнил», «Проверил» вместе с годом.
        /// </summary>
        internal static bool LooksLikeTitle(string text)
        {
            // Empty text is never a title. Otherwise an institution name is enough, or a signature
            // word together with a year line.
            if (string.IsNullOrEmpty(text)) return false;
            return TitleOrgRe.IsMatch(text) || (TitleSignRe.IsMatch(text) && TitleYearRe.IsMatch(text));
        }

        /// <summary>
        /// Приводит тире после номера в подписях рисунков к знаку из настроек.
        /// </summary>
        private static void UnifyCaptionSeparators(dynamic paragraphs, List<CaptionRef> captions, string sep, Report report)
        {
            foreach (var c in captions)
            {
                try
                {
                    dynamic range = Com.Get(Com.Call(paragraphs, "Item", c.Index), "Range");
                    // Group 1 captures the dash after the number with its surrounding spaces. A
                    // caption whose separator already equals sep is skipped.
                    var m = Regex.Match(Com.GetString(range, "Text"),
                        @"^\s*Рисунок\s+\d+(\s*[\-‐‑‒–—−]\s*)(?=\S)");
                    if (!m.Success || m.Groups[1].Value == sep) continue;

                    // Find runs on a duplicate so that the caption range itself is not moved. The
                    // arguments search for the captured separator with case matching and no
                    // wildcards, forward, stopping at the range end, and replace only the first
                    // hit with sep. No dash occurs earlier in "Рисунок N", so that first hit is
                    // the one after the number. For example "Рисунок 3 - Схема" becomes "Рисунок 3
                    // – Схема".
                    dynamic probe = Com.Get(range, "Duplicate");
                    dynamic find = Com.Get(probe, "Find");
                    Com.Call(find, "ClearFormatting");
                    Com.Call(Com.Get(find, "Replacement"), "ClearFormatting");
                    dynamic found = Com.Call(find, "Execute", m.Groups[1].Value, true, false, false, false, false,
                        true, 0, false, sep, 1);
                    if (found != null && Convert.ToBoolean(found)) report.CaptionsUnified++;
                }
                catch (Exception ex)
                {
                    report.Warnings.Add("Подпись «" + c.Text + "»: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Номер страницы — в колонтитул полем PAGE на всех страницах, без номера на первой, если документ имеет титульный лист.
        /// </summary>
        private static bool ApplyPageNumbers(dynamic doc, Options o, bool titlePage, Report report)
        {
            // An explicit option wins. Otherwise the first page is numbered only when there is no
            // title page.
            bool firstNumbered = o.FirstPageNumbered ?? !titlePage;
            try
            {
                dynamic sections = Com.Get(doc, "Sections");
                int sectionCount = Com.GetInt(sections, "Count");
                bool result = false;
                for (int s = 1; s <= sectionCount; s++)
                {
                    dynamic sec = Com.Call(sections, "Item", s);
                    if (s == 1)
                    {
                        // Only the first section gets a distinct first-page header and footer,
                        // switched on when the first page must stay unnumbered.
                        Com.TrySet(Com.Get(sec, "PageSetup"), "DifferentFirstPageHeaderFooter", firstNumbered ? 0 : -1);
                    }
                    dynamic hf = Com.Get(sec, o.PageNumberTop ? "Headers" : "Footers");
                    // Item 1 is the primary header or footer, and item 2 (used below) is the
                    // first-page one. other is the opposite edge, cleared of a bare number so that
                    // the number does not appear both at the top and at the bottom.
                    dynamic primary = Com.Call(hf, "Item", 1);
                    dynamic other = Com.Call(Com.Get(sec, o.PageNumberTop ? "Footers" : "Headers"), "Item", 1);
                    // A later section that is linked to the previous one shares its content and is
                    // not edited again.
                    if (s > 1 && Convert.ToBoolean(Com.Get(primary, "LinkToPrevious"))) continue;
                    ClearIfOnlyNumber(other);
                    if (s == 1 && !firstNumbered)
                    {
                        ClearIfOnlyNumber(Com.Call(Com.Get(sec, "Footers"), "Item", 2));
                        ClearIfOnlyNumber(Com.Call(Com.Get(sec, "Headers"), "Item", 2));
                    }
                    // The result is true if at least one section received a PAGE field. Sections
                    // with their own text are reported and left as they are.
                    if (PutPageNumber(primary, o)) result = true;
                    else report.Warnings.Add("В колонтитуле раздела " + s + " свой текст — номер страницы не ставлю поверх него");
                }
                return result;
            }
            catch (Exception ex)
            {
                report.Warnings.Add("Нумерация страниц: " + ex.Message);
                return false;
            }
        }

        /// <summary>Колонтитул пуст или содержит только номер страницы.</summary>
        private static bool OnlyNumber(dynamic headerFooter)
        {
            // A PAGE field shows its result in Range.Text, so an existing page number reads as
            // digits here.
            string text = Com.GetString(Com.Get(headerFooter, "Range"), "Text")
                           .Trim('\r', '\n', '\x07', ' ', '\t');
            // True for empty text or for up to four digits, optionally wrapped in dashes and
            // spaces, such as "– 12 –".
            return text.Length == 0 || Regex.IsMatch(text, @"^[\-–—\s]*\d{1,4}[\-–—\s]*$");
        }

        private static void ClearIfOnlyNumber(dynamic headerFooter)
        {
            try
            {
                // Only headers and footers that are empty or hold just a number are cleared.
                // Errors are ignored.
                if (!OnlyNumber(headerFooter)) return;
                DeletePageNumberFrames(headerFooter);
                Com.Call(Com.Get(headerFooter, "Range"), "Delete");
            }
            catch { }
        }

        private static void DeletePageNumberFrames(dynamic headerFooter)
        {
            try
            {
                dynamic pageNumbers = Com.Get(headerFooter, "PageNumbers");
                // Page-number frames are deleted from the highest index down, so removing one does
                // not move the items still to be deleted.
                for (int k = Com.GetInt(pageNumbers, "Count"); k >= 1; k--)
                    Com.Call(Com.Call(pageNumbers, "Item", k), "Delete");
            }
            catch { }
        }

        /// <summary>
        /// Ставит в колонтитул поле PAGE, если в нём нет своего текста.
        /// </summary>
        private static bool PutPageNumber(dynamic headerFooter, Options o)
        {
            // Headers and footers with their own text are left untouched, and false is returned.
            if (!OnlyNumber(headerFooter)) return false;
            {
                DeletePageNumberFrames(headerFooter);
                dynamic range = Com.Get(headerFooter, "Range");
                // Old content is removed first. Range is fetched again after each change because
                // the content has been replaced.
                Com.Call(range, "Delete");
                range = Com.Get(headerFooter, "Range");
                Com.Call(Com.Get(range, "Fields"), "Add", range, 33 /* wdFieldPage */, "", false);
                range = Com.Get(headerFooter, "Range");
                dynamic pf = Com.Get(range, "ParagraphFormat");
                // Alignment 2 is right and centre is the default. The number uses the body font
                // and size in black.
                Com.TrySet(pf, "Alignment", o.PageNumberRight ? 2 : AlignCenter);
                Com.TrySet(pf, "FirstLineIndent", 0f);
                Com.TrySet(pf, "LeftIndent", 0f);
                Com.TrySet(pf, "RightIndent", 0f);
                dynamic font = Com.Get(range, "Font");
                Com.TrySet(font, "Name", o.FontName);
                Com.TrySet(font, "Size", o.BodySize);
                Com.TrySet(font, "Color", 0);
                return true;
            }

        }
        /// <summary>
        /// Убирает лишние пробелы вне листингов и, при пропуске титульного листа, после первой страницы.
        /// </summary>
        private static void CleanWhitespace(dynamic doc, Report report, bool skipFirstPage, List<dynamic> codeBlocks)
        {
            // Cleaning starts at the document start. With the title page skipped, it starts at the
            // first paragraph found on page 2 or later.
            int from = Com.GetInt(Com.Get(doc, "Content"), "Start");
            if (skipFirstPage)
            {
                bool found = false;
                dynamic paras = Com.Get(doc, "Paragraphs");
                for (int i = 1; i <= Com.GetInt(paras, "Count"); i++)
                {
                    dynamic r = Com.Get(Com.Call(paras, "Item", i), "Range");
                    if (PageOf(r) > 1) { from = Com.GetInt(r, "Start"); found = true; break; }
                }
                // If no paragraph lies beyond the first page, nothing is cleaned.
                if (!found) return;
            }
            // Plain Find/Replace pairs, where "^p" is Word's code for a paragraph mark. They
            // collapse double spaces and remove spaces before a comma, before a period and before
            // a paragraph end.
            var swaps = new[]
            {
                new[] { "  ", " " },
                new[] { " ,", "," },
                new[] { " . ", ". " },
                new[] { " .^p", ".^p" },
                new[] { " ^p", "^p" }
            };
            int to = Com.GetInt(Com.Get(doc, "Content"), "End");
            // Листинги из чистки исключаются: в коде пробелы значимы.
            var bounds = new List<int[]>();
            if (codeBlocks != null)
                foreach (var cb in codeBlocks)
                {
                    int ds = Com.GetInt(cb, "Start"), de = Com.GetInt(cb, "End");
                    if (de > ds) bounds.Add(new[] { ds, de });
                }
            // Code blocks are sorted by start. Cleaning ranges are then built from the gaps
            // between them. Math.Max keeps pos from moving backwards when blocks overlap.
            bounds.Sort((a, b) => a[0].CompareTo(b[0]));
            var ranges = new List<dynamic>();
            int pos = from;
            foreach (var b in bounds)
            {
                if (b[0] > pos) ranges.Add(Com.Call(doc, "Range", pos, b[0]));
                pos = Math.Max(pos, b[1]);
            }
            // The last gap runs from the end of the last block to the end of the document.
            if (to > pos) ranges.Add(Com.Call(doc, "Range", pos, to));
            if (bounds.Count > 0)
                report.Warnings.Add("Листингов не тронуто чисткой пробелов: " + bounds.Count);
            // Ranges are processed from the last one to the first, so replacements never shift the
            // ranges still to be processed.
            for (int ri = ranges.Count - 1; ri >= 0; ri--)
            {
                var rng = ranges[ri];
                foreach (var s in swaps)
                    for (int guard = 0; guard < 3; guard++)
                        if (!ReplaceAllText(doc, s[0], s[1], report,
                                Com.GetInt(rng, "Start"), Com.GetInt(rng, "End"))) break;
            }
        }

        /// <summary>
        /// Заменяет все вхождения текста в заданном диапазоне документа; true — если что-то заменено.
        /// </summary>
        private static bool ReplaceAllText(dynamic doc, string from, string to, Report report, int start, int stop)
        {
            try
            {
                // An empty or inverted range replaces nothing.
                if (stop <= start) return false;
                dynamic rng = Com.Call(doc, "Range", start, stop);
                dynamic find = Com.Get(rng, "Find");
                Com.Call(find, "ClearFormatting");
                dynamic repl = Com.Get(find, "Replacement");
                Com.Call(repl, "ClearFormatting");
                Com.TrySet(find, "Text", from);
                Com.TrySet(repl, "Text", to);
                Com.TrySet(find, "Forward", true);
                // Wrap = stop keeps the replacement inside the given range.
                Com.TrySet(find, "Wrap", FindStop);
                Com.TrySet(find, "MatchCase", false);
                Com.TrySet(find, "MatchWildcards", false);
                // Only the Replace argument, ReplaceAll, is passed. The other settings come from
                // the properties set above.
                dynamic found = Com.Call(find, "Execute", Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, ReplaceAll);
                bool any = found != null && Convert.ToBoolean(found);
                // SpaceRunsFixed counts replace calls that changed something, not the number of
                // single replacements.
                if (any) report.SpaceRunsFixed++;
                return any;
            }
            catch (Exception ex)
            {
                report.Warnings.Add("Замена \"" + from + "\": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Удаляет пустые абзацы с конца документа, чтобы номера ещё не удалённых не сдвигались.
        /// </summary>
        private static void DeleteEmpty(dynamic paragraphs, List<int> indices, Report report)
        {
            // Deleting in descending index order keeps the indexes still to be deleted pointing at
            // the same paragraphs.
            indices.Sort();
            indices.Reverse();
            foreach (int idx in indices)
            {
                try
                {
                    dynamic para = Com.Call(paragraphs, "Item", idx);
                    dynamic range = Com.Get(para, "Range");
                    string text = Com.GetString(range, "Text").Trim('\r', '\n', '\x07', ' ');
                    // Emptiness is checked again at delete time, so a paragraph that gained text
                    // since it was collected is kept.
                    if (text.Length != 0) continue;
                    Com.Call(range, "Delete");
                    report.EmptyParagraphsRemoved++;
                }
                catch { }
            }
        }
    }
}
