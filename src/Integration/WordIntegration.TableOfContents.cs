using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using WindowCapture.App;
using WindowCapture.Models;

namespace WindowCapture.Integration
{
    public static partial class WordIntegration
    {
        // ===== СОДЕРЖАНИЕ =====

        private const string ContentsTitle = "СОДЕРЖАНИЕ";

        /// <summary>
        /// Содержание полем Word: есть — обновляется; нет — заголовок «СОДЕРЖАНИЕ» и поле оглавления
        /// (уровни 1–3) встают сразу за титульным листом, а текст за ними начинается с новой страницы.
        /// false — с причиной в LastConnectError; правка, начатая до сбоя, остаётся (её откатывает вызывающий).
        /// </summary>
        public static bool InsertOrUpdateTableOfContentsWithTemplate(object doc, FormatTemplate template)
        {
            LastConnectError = null;
            if (doc == null) { LastConnectError = "Документ для вставки не выбран."; return false; }
            try
            {
                object tocs = Com.Get(doc, "TablesOfContents");
                if (Com.GetInt(tocs, "Count") > 0)
                {
                    object first = Com.Call(tocs, "Item", 1);
                    Com.Call(first, "Update");
                    PlainContents(Com.Get(first, "Range"), template);
                    PerformanceLogger.Event("документ", "содержание уже есть — обновлено");
                    return true;
                }
                bool newPage = template == null || template.HeadingNewPage != false;
                int at = PositionAfterTitlePage(doc);
                string lead = LeadBreak(doc, at);
                // A place at the end of a non-empty last paragraph gets its own paragraph first; the
                // contents then sit in the document's last paragraph and nothing follows them.
                string text = lead + ContentsTitle + "\r" + (lead.Length > 0 ? "" : "\r");
                Com.Set(Com.Call(doc, "Range", at, at), "Text", text);
                int headingStart = at + lead.Length;
                int tocAt = headingStart + ContentsTitle.Length + 1;

                object heading = Com.Call(doc, "Range", headingStart, headingStart + ContentsTitle.Length);
                StyleGeneratedHeading(heading);
                ApplyTemplateTypography(heading, template, true);
                object headingFormat = Com.Get(heading, "ParagraphFormat");
                // The contents heading is not listed in the contents themselves.
                Com.TrySet(headingFormat, "OutlineLevel", (int)WdOutlineLevel.wdOutlineLevelBodyText);
                // Behind the title page's break, or at the very start, no break of its own is needed.
                bool afterBreak = headingStart <= 0 || (Com.GetString(Com.Call(doc, "Range", Math.Max(0, headingStart - 2), headingStart), "Text") ?? "").TrimEnd('\r').EndsWith("\f");
                Com.TrySet(headingFormat, "PageBreakBefore", newPage && !afterBreak ? -1 : 0);
                // The field's paragraph was split off the text behind it and may carry its heading look.
                object place = Com.Call(doc, "Range", tocAt, tocAt);
                ResetToBodyStyle(place);
                object placeFormat = Com.Get(place, "ParagraphFormat");
                Com.TrySet(placeFormat, "OutlineLevel", (int)WdOutlineLevel.wdOutlineLevelBodyText);
                Com.TrySet(placeFormat, "PageBreakBefore", 0);

                int endBefore = Com.GetInt(Com.Get(doc, "Content"), "End");
                Com.Call(tocs, "Add", place);
                // The collection was empty, so the new field is the first one.
                object toc = Com.Call(Com.Get(doc, "TablesOfContents"), "Item", 1);
                Com.TrySet(toc, "UpperHeadingLevel", 1);
                Com.TrySet(toc, "LowerHeadingLevel", 3);
                // Headings made by the program and by «Оформить» carry outline levels, not always heading styles.
                Com.TrySet(toc, "UseOutlineLevels", true);

                if (lead.Length == 0)
                {
                    // All growth happened at tocAt, so the text that followed the place moved by it.
                    int next = at + text.Length + Com.GetInt(Com.Get(doc, "Content"), "End") - endBefore;
                    if (newPage && next < DocumentTextEnd(doc))
                    {
                        object after = Com.Get(Com.Call(Com.Get(Com.Call(doc, "Range", next, next), "Paragraphs"), "Item", 1), "Range");
                        if (!(Com.GetString(after, "Text") ?? "").StartsWith("\f"))
                            Com.TrySet(Com.Get(after, "ParagraphFormat"), "PageBreakBefore", -1);
                    }
                }
                // Updated after the text behind it went to a new page, so the page numbers are those of now.
                Com.Call(toc, "Update");
                PlainContents(Com.Get(toc, "Range"), template);
                PerformanceLogger.Event("документ", "содержание вставлено {0}, с позиции {1}", at > 0 ? "за титульным листом" : "в начало документа", headingStart);
                return true;
            }
            catch (Exception ex)
            {
                LastConnectError = IsDisconnected(ex) ? "Связь с Word потеряна. Откройте документ и повторите."
                                                      : "Не удалось собрать содержание: " + ex.Message;
                Log("InsertOrUpdateTableOfContentsWithTemplate: " + ex.Message);
                PerformanceLogger.Event("документ", "содержание: ОШИБКА {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Обновляет все поля оглавления (пункты и страницы) и возвращает им вид обычного текста;
        /// без полей — номера страниц в содержании, набранном вручную. false — содержания нет или Word отказал.
        /// </summary>
        public static bool RefreshTableOfContents(object doc)
        {
            if (doc == null) return false;
            try
            {
                object tocs = Com.Get(doc, "TablesOfContents");
                int count = Com.GetInt(tocs, "Count");
                if (count == 0)
                {
                    int changed;
                    return RefreshManualContentsPages(doc, out changed);
                }
                for (int i = 1; i <= count; i++)
                {
                    object toc = Com.Call(tocs, "Item", i);
                    Com.Call(toc, "Update");
                    PlainContents(Com.Get(toc, "Range"));
                }
                PerformanceLogger.Event("документ", "содержание обновлено: полей оглавления {0}", count);
                return true;
            }
            catch (Exception ex)
            {
                Log("RefreshTableOfContents: " + ex.Message);
                PerformanceLogger.Event("документ", "содержание не обновлено: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Обновляет первое поле оглавления — то, за которым стоит введение. Содержание, набранное вручную,
        /// не трогается: правка его строк выглядела бы для страховки изменённым текстом студента.
        /// </summary>
        private static void UpdateFirstTableOfContents(object doc)
        {
            try
            {
                object tocs = Com.Get(doc, "TablesOfContents");
                if (Com.GetInt(tocs, "Count") == 0) return;
                object toc = Com.Call(tocs, "Item", 1);
                Com.Call(toc, "Update");
                PlainContents(Com.Get(toc, "Range"));
            }
            catch (Exception ex) { Log("UpdateFirstTableOfContents: " + ex.Message); }
        }

        /// <summary>
        /// Пункты содержания после обновления поля — обычным текстом работы: шрифт и кегль основного текста
        /// (по выбранному шаблону, иначе по ГОСТ), чёрные, без выделения и подчёркивания ссылок,
        /// без абзацного отступа и интервалов между пунктами.
        /// </summary>
        public static void PlainContents(object range)
        {
            PlainContents(range, TemplateStore.Selected());
        }

        private static void PlainContents(object range, FormatTemplate template)
        {
            var o = DocumentFormatter.Options.FromTemplate(template);
            object font = Com.Get(range, "Font");
            Com.TrySet(font, "Name", o.FontName);
            Com.TrySet(font, "Size", o.BodySize);
            Com.TrySet(font, "Color", 0);
            Com.TrySet(font, "Bold", 0);
            Com.TrySet(font, "Italic", 0);
            Com.TrySet(font, "Underline", 0);
            object format = Com.Get(range, "ParagraphFormat");
            Com.TrySet(format, "FirstLineIndent", 0f);
            Com.TrySet(format, "LineSpacingRule", wdLineSpaceMultiple);
            Com.TrySet(format, "LineSpacing", 12f * o.LineSpacing);
            Com.TrySet(format, "SpaceBefore", 0f);
            Com.TrySet(format, "SpaceAfter", 0f);
        }

        /// <summary>Вид обычного текста всем полям оглавления документа (после обновления всех полей).</summary>
        public static void PlainAllContents(object doc)
        {
            try
            {
                object tocs = Com.Get(doc, "TablesOfContents");
                for (int i = 1, n = Com.GetInt(tocs, "Count"); i <= n; i++)
                    PlainContents(Com.Get(Com.Call(tocs, "Item", i), "Range"));
            }
            catch (Exception ex) { Log("PlainAllContents: " + ex.Message); }
        }

        /// <summary>"\r", если место внутри абзаца (не в начале): вставке нужен свой абзац.</summary>
        private static string LeadBreak(object doc, int at)
        {
            if (at <= 0) return "";
            string before = Com.GetString(Com.Call(doc, "Range", at - 1, at), "Text");
            return before == "\r" || before == "\f" ? "" : "\r";
        }

        // ===== ТИТУЛЬНЫЙ ЛИСТ =====

        /// <summary>Абзац шаблона титула: начало, оформление абзаца (порядок — как в MaterializeTitleFormatting)
        /// и шрифт кусками.</summary>
        private sealed class TitleParagraph
        {
            public int Start;
            public object[] Format;
            public readonly List<TitleChunk> Chunks = new List<TitleChunk>();
        }

        /// <summary>Кусок абзаца с одним шрифтом (порядок значений — как в ReadTitleFont).</summary>
        private sealed class TitleChunk
        {
            public int Start;
            public int End;
            public object[] Font;
        }

        /// <summary>
        /// Строки вида работы для титула через \n: первая — вид («ОТЧЁТ», «КУРСОВАЯ РАБОТА»…), вторая,
        /// если есть, — о чём отчёт («о выполнении лабораторной работы», «по практике»). Вид — выбранный,
        /// иначе записанный в документе, иначе узнанный по его началу; оттуда же — «практической», «проект»,
        /// «доклад». kind — вид, по которому собраны строки.
        /// </summary>
        private static string TitleKindLines(object doc, WorkKind chosen, out WorkKind kind)
        {
            // The old title page is still in place here, so its wording is read before it is removed.
            string head = GetDocumentStart(doc, 2000) ?? "";
            kind = chosen;
            string source = "выбран";
            if (kind == WorkKind.Unknown) { kind = ReadWorkKind(doc); source = "из свойств документа"; }
            if (kind == WorkKind.Unknown) { kind = WorkKinds.Detect(head); source = "по тексту документа"; }
            const RegexOptions ci = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
            string lines;
            switch (kind)
            {
                case WorkKind.Lab:
                    // The earliest mention decides between a laboratory and a practical work.
                    Match work = Regex.Match(head, @"(лабораторн|практическ)\w*\s+(?:работ|заняти)", ci);
                    lines = "ОТЧЁТ\nо выполнении " + (work.Success && work.Groups[1].Value.ToLowerInvariant() == "практическ" ? "практической" : "лабораторной") + " работы";
                    break;
                case WorkKind.Practice:
                    lines = "ОТЧЁТ\nпо практике";
                    break;
                case WorkKind.Course:
                    Match course = Regex.Match(head, @"курсов\w*\s+(работ|проект)", ci);
                    lines = course.Success && course.Groups[1].Value.ToLowerInvariant() == "проект" ? "КУРСОВОЙ ПРОЕКТ" : "КУРСОВАЯ РАБОТА";
                    break;
                case WorkKind.Thesis:
                    lines = "ВЫПУСКНАЯ КВАЛИФИКАЦИОННАЯ РАБОТА";
                    break;
                case WorkKind.Essay:
                    Match essay = Regex.Match(head, @"(?<!\p{L})(реферат|доклад)(?!\p{L})", ci);
                    lines = essay.Success && essay.Groups[1].Value.ToLowerInvariant() == "доклад" ? "ДОКЛАД" : "РЕФЕРАТ";
                    break;
                default:
                    lines = "ОТЧЁТ";
                    break;
            }
            PerformanceLogger.Event("титул", "вид работы: {0} ({1}) — «{2}»", WorkKinds.Short(kind),
                kind == WorkKind.Unknown ? "не узнан" : source, lines.Replace('\n', ' '));
            return lines;
        }

        /// <summary>
        /// Снимает титульный лист, вставленный программой раньше (по закладке AF_TitlePage), вместе с разрывом
        /// страницы за ним. Титул, набранный студентом без закладки, не трогается.
        /// </summary>
        private static void RemoveOldTitlePage(object doc)
        {
            object marks = Com.Get(doc, "Bookmarks");
            if (!Convert.ToBoolean(Com.Call(marks, "Exists", "AF_TitlePage"))) return;
            object mark = Com.Call(marks, "Item", "AF_TitlePage");
            object range = Com.Get(mark, "Range");
            int start = Com.GetInt(range, "Start"), end = Com.GetInt(range, "End");
            if (end > start)
            {
                int textEnd = DocumentTextEnd(doc);
                // The standard title leaves its page break outside the bookmark, a template title keeps it
                // inside; a break alone in its paragraph also takes that paragraph's mark.
                if (end < textEnd && !(Com.GetString(range, "Text") ?? "").EndsWith("\f") && CharAt(doc, end) == "\f") end++;
                if (end < textEnd && CharAt(doc, end) == "\r" && CharAt(doc, end - 1) == "\f") end++;
                Com.Call(Com.Call(doc, "Range", start, end), "Delete");
                PerformanceLogger.Event("титул", "прежний титульный лист снят ({0}..{1})", start, end);
            }
            if (Convert.ToBoolean(Com.Call(marks, "Exists", "AF_TitlePage")))
                Com.Call(Com.Call(marks, "Item", "AF_TitlePage"), "Delete");
        }

        private static string CharAt(object doc, int at)
        {
            return Com.GetString(Com.Call(doc, "Range", at, at + 1), "Text") ?? "";
        }

        /// <summary>
        /// Начало абзаца сразу за титульным листом и его разрывом страницы; 0 — титула нет.
        /// Титул — по закладке или первая страница, похожая на титульный лист (TitleZoneEnd).
        /// </summary>
        private static int PositionAfterTitlePage(object doc)
        {
            int end = TitleZoneEnd(doc);
            if (end <= 0) return 0;
            int textEnd = DocumentTextEnd(doc);
            if (end >= textEnd) return textEnd;
            if (CharAt(doc, end) == "\f") end++;
            if (end < textEnd && CharAt(doc, end) == "\r" && CharAt(doc, end - 1) == "\f") end++;
            // A title page whose last paragraph runs onto page 2 ends with that paragraph.
            string before = CharAt(doc, end - 1);
            if (before != "\r" && before != "\f")
                end = Math.Min(textEnd, Com.GetInt(Com.Get(Com.Call(Com.Get(Com.Call(doc, "Range", end, end), "Paragraphs"), "Item", 1), "Range"), "End"));
            return end;
        }

        /// <summary>
        /// Вид практики в названии: прилагательные перед словом «практика» в любом падеже
        /// («Учебная практика», «производственной практики»); местоимения вроде «этой» видом не считаются.
        /// </summary>
        private static readonly Regex PracticeKind = new Regex(
            @"(?<kind>(?:(?<!\p{L})(?!(?:этой|той|своей|моей|нашей|вашей|данной|настоящей|которой|такой|одной|каждой|любой|другой|всей)\s)[\p{L}-]+(?:ая|яя|ую|юю|ой|ей)\s+)+)практик(?:а|и|е|у|ой|ою)(?!\p{L})(?<tail>.*)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);

        /// <summary>
        /// Вид практики в дательном падеже для строки «по …» титула, когда дисциплина — сама практика:
        /// «Учебная практика» → «учебной практике»; уточнение «по …» или в скобках сохраняется.
        /// null — дисциплина не называет вида практики.
        /// </summary>
        private static string PracticeDative(string discipline)
        {
            string text = (discipline ?? "").Trim();
            Match m = PracticeKind.Match(text);
            if (!m.Success || m.Index > 0) return null;
            string tail = m.Groups["tail"].Value.Trim();
            bool keep = tail.StartsWith("(") || tail.StartsWith("по ", StringComparison.OrdinalIgnoreCase);
            return DativePractice(m.Groups["kind"].Value) + (keep ? " " + tail : "");
        }

        /// <summary>Вид практики, названный где-то в тексте темы, в дательном падеже: «…производственной
        /// практики в ООО…» → «производственной практике»; null — вида нет.</summary>
        private static string PracticeDativeIn(string topic)
        {
            Match m = PracticeKind.Match(topic ?? "");
            return m.Success ? DativePractice(m.Groups["kind"].Value) : null;
        }

        private static string DativePractice(string adjectives)
        {
            var words = new List<string>();
            foreach (string raw in adjectives.Split(new[] { ' ', '\t', '\u00A0' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string w = raw.ToLowerInvariant();
                string stem = w.Substring(0, w.Length - 2);
                bool soft = w.EndsWith("яя") || w.EndsWith("юю") || w.EndsWith("ей");
                // After ж, ш, ч, щ and ц an unstressed ending is written «ей»: «общая» → «общей».
                bool hush = stem.Length > 0 && "жшчщц".IndexOf(stem[stem.Length - 1]) >= 0;
                words.Add(stem + (soft || hush ? "ей" : "ой"));
            }
            return string.Join(" ", words.ToArray()) + " практике";
        }

        // ===== ЛАБОРАТОРНАЯ: РАЗДЕЛЫ =====

        /// <summary>Шапка работы в начале текста без титульного листа: «Отчёт по практической работе № 3»,
        /// «Лабораторная работа № 2», «Тема: …».</summary>
        private static readonly Regex LabHeaderLine = new Regex(
            @"^(?:отч[её]т\s+(?:о\s+выполнении\s+|по\s+)?)?(?:лабораторн|практическ)\w*\s+(?:работ|заняти)|^отч[её]т$|^(?:тема|на\s+тему)(?!\p{L})",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex InlineGoalLine = new Regex(
            @"^Цель(?:\s+работы)?\s*[:.—–-]\s*\S", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex InlineTaskLine = new Regex(
            @"^Задание(?:\s+(?:работы|на\s+работу))?\s*[:.—–-]\s*\S", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Начало основной части лабораторной: за титульным листом, а без него — за шапкой работы
        /// в начале текста (не дальше десяти абзацев).
        /// </summary>
        private static int LabBodyStart(object doc)
        {
            int start = PositionAfterTitlePage(doc);
            if (start > 0) return start;
            object para = Com.Get(Com.Get(doc, "Paragraphs"), "First");
            for (int g = 0; para != null && g < 10; g++, para = NextParagraph(para))
            {
                string line = CleanLine(ParagraphText(para));
                if (line.Length == 0 && !HasPicture(para)) continue;
                if (line.Length > 200 || !LabHeaderLine.IsMatch(line)) return Com.GetInt(Com.Get(para, "Range"), "Start");
                start = Com.GetInt(Com.Get(para, "Range"), "End");
            }
            return start;
        }

        /// <summary>
        /// Заголовки разделов лабораторной с позиции cutoff до списка источников или приложений, вне
        /// содержания и таблиц: «Цель работы» (goal), «Задание» (task) и заголовок основной части — «Ход
        /// работы» и его синонимы (work). В result (если он есть) отмечаются цель и задание, набранные
        /// в начале абзаца («Цель работы: …»).
        /// </summary>
        private static List<LabHead> FindLabHeads(object doc, int cutoff, LabArrangement result)
        {
            var heads = new List<LabHead>();
            int textEnd = DocumentTextEnd(doc);
            if (cutoff > textEnd) return heads;
            object paras = Com.Get(Com.Call(doc, "Range", cutoff, textEnd), "Paragraphs");
            int count = Math.Min(Com.GetInt(paras, "Count"), 3000);
            for (int i = 1; i <= count; i++)
            {
                object para = Com.Call(paras, "Item", i);
                object range = Com.Get(para, "Range");
                int start = Com.GetInt(range, "Start");
                string raw = Com.GetString(range, "Text") ?? "";
                string line = CleanLine(raw);
                if (start < cutoff || line.Length == 0 || line.Length > 300 || raw.IndexOf('\a') >= 0) continue;
                if (IsContentsTextLine(raw) || InsideTableOfContents(doc, range)) continue;
                if (IsClosingPartHeading(line)) break;
                string clean = CleanHeading(line);
                string key = clean == "ЦЕЛЬ РАБОТЫ" ? "goal" : clean == "ЗАДАНИЕ" ? "task" : IsMainPartName(clean) ? "work" : null;
                if (key != null)
                {
                    heads.Add(new LabHead { Key = key, Text = line, Start = start, End = Com.GetInt(range, "End"), Para = para });
                    continue;
                }
                if (result == null) continue;
                if (InlineGoalLine.IsMatch(line)) result.InlineGoal = true;
                else if (InlineTaskLine.IsMatch(line)) result.InlineTask = true;
            }
            return heads;
        }

        /// <summary>
        /// Заголовок раздела пуст — за ним (через пустые абзацы) сразу структурная строка, заголовок основной
        /// части или конец текста; так же его видит страховка. end — до куда снимать: начало того, что за ним.
        /// </summary>
        private static bool LabHeadEmpty(object para, out int end)
        {
            end = Com.GetInt(Com.Get(para, "Range"), "End");
            // A page break in an empty paragraph is passed over, as the guard does, but not removed.
            bool extend = true;
            for (object next = NextParagraph(para); next != null; next = NextParagraph(next))
            {
                string raw = ParagraphText(next);
                string line = CleanLine(raw);
                bool picture = HasPicture(next);
                if (line.Length == 0 && !picture)
                {
                    if (extend && raw.IndexOf('\f') < 0) end = Com.GetInt(Com.Get(next, "Range"), "End");
                    else extend = false;
                    continue;
                }
                if (picture || line.Length > 180) return false;
                if (!IsStructuralLine(line) && !IsMainPartName(CleanHeading(line))) return false;
                if (extend) end = Com.GetInt(Com.Get(next, "Range"), "Start");
                return true;
            }
            // The document's last paragraph mark cannot be deleted.
            end = Math.Min(end, DocumentTextEnd(Com.Get(Com.Get(para, "Range"), "Document")));
            return true;
        }

        /// <summary>
        /// Место заголовка «Ход работы» — начало основной части. afterHeads — за разделами «Цель работы»
        /// и «Задание» (их текст идёт до первого рисунка с его описанием или до следующего раздела); иначе —
        /// за содержанием, введением и целью или заданием, набранными в начале абзаца. Конец текста, если
        /// дальше ничего нет; -1 — место в таблице или не прочитано.
        /// </summary>
        private static int WorkHeadPlace(object doc, int cutoff, bool afterHeads)
        {
            try
            {
                int textEnd = DocumentTextEnd(doc);
                if (cutoff > textEnd) return -1;
                int from = cutoff;
                if (afterHeads)
                    foreach (var head in FindLabHeads(doc, cutoff, null))
                        if (head.Key != "work") from = Math.Max(from, head.End);
                if (from >= textEnd) return textEnd;
                object para = Com.Call(Com.Get(Com.Call(doc, "Range", from, from), "Paragraphs"), "Item", 1);
                // inSection: inside the intro, goal or task text, which runs on until a picture or a new section.
                bool inSection = afterHeads, inTask = false, listed = false;
                int description = -1;
                for (int g = 0; para != null && g < 3000; g++, para = NextParagraph(para))
                {
                    object range = Com.Get(para, "Range");
                    int start = Com.GetInt(range, "Start");
                    string raw = Com.GetString(range, "Text") ?? "";
                    string line = CleanLine(raw);
                    bool picture = HasPicture(para);
                    if (start < from || line.Length == 0 && !picture) continue;
                    if (InsideTableOfContents(doc, range) || IsContentsTextLine(raw) || IsContentsHeading(line)) continue;
                    bool table = InTableParagraph(para);
                    bool stop = picture || IsCaptionLine(line) || StartsNextSection(para, line);
                    bool listItem = ListTypeOf(para) != 0 || Regex.IsMatch(line, @"^(?:\d{1,2}[.)]|[–—•·-])\s");
                    if (stop && !afterHeads && IsSectionHeading(line, true) && !table)
                    {
                        // The intro belongs before the main part, so its text is passed over.
                        inSection = true;
                        description = -1;
                        continue;
                    }
                    // Under «Задание» a list of items ends the task: the first ordinary paragraph after it is the work.
                    if (!stop && inSection && !(afterHeads && listed && !listItem))
                    {
                        listed |= listItem;
                        // A description inserted by the program goes with the picture below it.
                        description = IsInsertedDescription(para) ? (description >= 0 ? description : start) : -1;
                        continue;
                    }
                    if (!stop && !afterHeads)
                    {
                        if (InlineGoalLine.IsMatch(line)) { inTask = false; continue; }
                        if (InlineTaskLine.IsMatch(line)) { inTask = true; continue; }
                        // Items of a task typed inline follow it as a list.
                        if (inTask && listItem) continue;
                    }
                    int place = stop && description >= 0 ? description : start;
                    if (table)
                    {
                        PerformanceLogger.Event("документ", "разделы лабораторной: начало основной части — в таблице ({0})", place);
                        return -1;
                    }
                    return place;
                }
                return textEnd;
            }
            catch (Exception ex)
            {
                Log("WorkHeadPlace: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Текст нового заголовка раздела: прописными, если имеющиеся заголовки разделов набраны прописными,
        /// иначе как в key.
        /// </summary>
        private static string LabHeadingText(List<LabHead> heads, string key)
        {
            foreach (var head in heads)
            {
                if (!Regex.IsMatch(head.Text, @"\p{L}")) continue;
                return head.Text == head.Text.ToUpperInvariant() ? key.ToUpperInvariant() : key;
            }
            return key;
        }

        /// <summary>
        /// Вставляет в позицию at раздел лабораторной: заголовок text и под ним строки (если есть) — каждая
        /// отдельным абзацем. Заголовок оформляется как раздел лабораторной, строки — как текст работы.
        /// </summary>
        private static void InsertLabBlock(object doc, int at, string text, List<string> lines, FormatTemplate template)
        {
            string lead = LeadBreak(doc, at);
            var parts = new List<string> { text };
            if (lines != null) parts.AddRange(lines);
            string joined = string.Join("\r", parts.ToArray());
            // Inside a paragraph (at the end of the text) the block opens with its own mark and takes
            // that paragraph's mark for its last line, so no empty paragraph is left behind.
            Com.Set(Com.Call(doc, "Range", at, at), "Text", lead.Length > 0 ? lead + joined : joined + "\r");
            int headStart = at + lead.Length;
            int headEnd = headStart + text.Length;
            StyleLabHeading(Com.Call(doc, "Range", headStart, headEnd), template, true);
            if (joined.Length > text.Length)
            {
                object body = Com.Call(doc, "Range", headEnd + 1, headStart + joined.Length);
                StyleGeneratedBody(body);
                ApplyTemplateTypography(body, template, false);
            }
            PerformanceLogger.Event("документ", "разделы лабораторной: «{0}» вставлен с позиции {1}, строк под ним {2}",
                text, headStart, parts.Count - 1);
        }

        /// <summary>Начало заголовка раздела лабораторной с ключом key (goal, task, work); -1 — его нет.</summary>
        private static int FindLabHeadStart(object doc, int cutoff, string key)
        {
            var head = FindLabHeads(doc, cutoff, null).Find(h => h.Key == key);
            return head != null ? head.Start : -1;
        }
    }
}
