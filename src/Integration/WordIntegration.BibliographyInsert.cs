/*
 * Puts a bibliography into an open Word document through COM calls, and lays out the main sections
 * of a lab report. InsertBibliography plans its work with BuildBibliographyWork, then either
 * appends to an existing list or creates a new section before the first appendix heading (found by
 * FindAppendixHeading) or at the end, and then places [N] marks with InsertCitationMark.
 * ArrangeLab removes empty lab headings, inserts missing ones, checks the result with a TextGuard
 * and then styles the headings. Each public entry point runs inside one custom undo record and
 * undoes it when it fails after writing. Another group stores and reads paragraph fingerprints in
 * a document variable, using GuardNorm and GuardFingerprint.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Models;

namespace WindowCapture.Integration
{
    public static partial class WordIntegration
    {
        /// <summary>Первый заголовок приложения после защищённой части документа (вне оглавления и таблиц):
        /// новый раздел списка литературы встаёт перед ним.</summary>
        private static object FindAppendixHeading(object doc, string[] lines, int protectedEnd)
        {
            // Only distinct lines that AppendixHeadingKind classifies as appendix headings become
            // search keys, so each heading text is searched in the document once.
            var keys = new List<string>();
            foreach (string key in lines)
            {
                if (AppendixHeadingKind(key) != 0 && !keys.Contains(key)) keys.Add(key);
            }
            object best = null;
            int bestStart = int.MaxValue;
            foreach (string key in keys)
            {
                // Up to 20 paragraphs starting with each key are checked. The earliest acceptable
                // one across all keys wins, because a paragraph at or after the current bestStart
                // is skipped.
                foreach (object p in FindParagraphsByStart(doc, key, 20))
                {
                    int st = Com.GetInt(p, "Start");
                    // Headings inside the protected part, the table of contents or a table are not
                    // real appendix starts.
                    if (st >= bestStart || st < protectedEnd || InsideTableOfContents(doc, p) || InTable(p)) continue;
                    int kind = AppendixHeadingKind(Com.GetString(p, "Text"));
                    if (kind == 0) continue;
                    int ol = OutlineOf(p);
                    // A kind-2 match counts only when the paragraph carries a heading outline
                    // level from 1 to 9; kind 1 needs no outline level.
                    if (kind == 2 && (ol < 1 || ol > 9)) continue;
                    best = p;
                    bestStart = st;
                }
            }
            if (best != null) PerformanceLogger.Event("документ", "список литературы: приложения с позиции {0} — раздел встанет перед ними", bestStart);
            return best;
        }

        /// <summary>Абзац, к которому относится цитата: ищется по началу строки, точные совпадения — прежде;
        /// если по началу абзацев не нашлось вовсе — полным проходом по абзацам.</summary>
        private static object LocateCitationParagraph(object doc, string[] lines, string[] normLines, string want,
                                                      int protectedEnd, BibliographySection section)
        {
            // Texts shorter than 12 characters are too weak to match a paragraph, so no location
            // is returned.
            if (want.Length < 12) return null;
            // Matching uses at most the first 60 characters. For example, a 100-character citation
            // text is matched by its first 60 and then checked for a full-length start.
            string prefix = want.Length > 60 ? want.Substring(0, 60) : want;
            var byPrefix = new List<string>();
            var exact = new List<string>();
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i], norm = normLines[i];
                // Lines are compared in normalized form, but the raw line is kept because
                // FindParagraphsByStart searches the document by raw text. Duplicate raw lines are
                // dropped.
                if (!norm.StartsWith(prefix, StringComparison.Ordinal) || byPrefix.Contains(line)) continue;
                byPrefix.Add(line);
                if (norm.StartsWith(want, StringComparison.Ordinal)) exact.Add(line);
            }
            if (byPrefix.Count == 0) return null;
            // When any line starts with the whole wanted text, only those lines are tried; lines
            // that merely share the prefix are ignored.
            var ordered = exact.Count > 0 ? exact : byPrefix;
            Func<object, string, bool> takes = (p, text) => CitationCandidate(p, text, protectedEnd, section);
            bool prefixFound = false;
            foreach (string line in ordered)
            {
                foreach (object p in FindParagraphsByStart(doc, line, 20))
                {
                    prefixFound = true;
                    if (takes(p, Com.GetString(p, "Text") ?? "")) return p;
                }
            }
            // The costly full scan of up to 6000 paragraphs runs only when no paragraph was found
            // by start at all. If paragraphs were found but all were rejected by
            // CitationCandidate, the result is null.
            return prefixFound ? null : ScanParagraphs(doc, takes, 6000);
        }

        /// <summary>Вставляет список литературы — новым разделом «СПИСОК ИСПОЛЬЗОВАННЫХ ИСТОЧНИКОВ» перед первым
        /// из приложений или в конец документа, либо дописывая имеющийся список — и ставит ссылки [N] в тексте.
        /// Всё — одной отменяемой записью; при сбое вставленное откатывается.</summary>
        public static BibliographyInsertResult InsertBibliography(object doc, List<BibliographyEntry> entries, List<BibliographyCitation> citations,
                                                                  FormatTemplate template = null, bool alphabetical = false)
        {
            // The error text is reset on every call, so callers read it only after a null result.
            LastConnectError = null;
            if (doc == null) { LastConnectError = "Документ для вставки не выбран."; return null; }
            if (entries == null || entries.Count == 0) { LastConnectError = "Нет записей для списка."; return null; }
            // A null citation list is treated as empty, so the section is still inserted.
            citations = citations ?? new List<BibliographyCitation>();
            object undoRecord = null;
            bool wrote = false, recorded = false;
            try
            {
                // Everything up to EndCustomRecord in the finally block forms one entry in Word's
                // undo list, so one Undo removes the whole insertion.
                undoRecord = Com.Get(Com.Get(doc, "Application"), "UndoRecord");
                Com.Call(undoRecord, "StartCustomRecord", "Autoformat: список литературы");
                // The plan decides whether an existing section is extended (Section set), the new
                // order of entries, their numbers and the citation spots. CreatedSection and
                // BeforeAppendix are derived from it.
                var work = BuildBibliographyWork(doc, entries, citations, alphabetical);
                var result = new BibliographyInsertResult
                {
                    Duplicates = work.Plan.DuplicateCount,
                    CitationsMissed = work.Missed,
                    CreatedSection = work.Section == null,
                    BeforeAppendix = work.Section == null && work.Appendix != null,
                };
                // With only duplicates, no entries are written, but citation marks can still be
                // placed for numbers the plan assigned.
                if (work.NewOrder.Count > 0)
                {
                    var texts = new List<string>();
                    foreach (int index in work.NewOrder) texts.Add(entries[index].Text);
                    // wrote is set before any COM write, so a failure partway through still
                    // triggers the rollback in finally.
                    wrote = true;
                    int sFrom, sTo;
                    if (work.Section != null) AppendBibliographyEntries(doc, work, texts, template, out sFrom, out sTo);
                    else CreateBibliographySection(doc, work, texts, template, out sFrom, out sTo);
                    // The bookmark spans from the heading start (an existing heading's start when
                    // appending) to the end of the last inserted entry.
                    MarkGeneratedSection(doc, BibliographyBookmark,
                        Com.Call(doc, "Range", sFrom, sTo));
                    result.Added = work.NewOrder.Count;
                    // Number is indexed by position in entries, so NewOrder maps the first and
                    // last written entries to their numbers. For example, if NewOrder = [4, 1] and
                    // Number[4] = 7, Number[1] = 8, the result reports 7–8.
                    result.FirstNumber = work.Number[work.NewOrder[0]];
                    result.LastNumber = work.Number[work.NewOrder[work.NewOrder.Count - 1]];
                }
                // с конца, чтобы смещение последующих диапазонов не задевало уже вставленное
                for (int i = work.Spots.Count - 1; i >= 0; i--)
                {
                    var spot = work.Spots[i];
                    foreach (int number in SpotNumbers(work, spot))
                    {
                        wrote = true;
                        if (InsertCitationMark(doc, spot.Paragraph, number)) result.CitationsPlaced++;
                        else result.CitationsMissed++;
                    }
                }
                // The table of contents is refreshed only after a change, so a new section heading
                // appears in it.
                if (wrote) RefreshTableOfContents(doc);
                PerformanceLogger.Event("документ",
                    "список литературы: вставлено записей {0} (№ {1}–{2}), повторов пропущено {3}, ссылок {4}, без места {5}, {6}",
                    result.Added, result.FirstNumber, result.LastNumber, result.Duplicates, result.CitationsPlaced, result.CitationsMissed,
                    !result.CreatedSection ? "дописано в имеющийся" : result.BeforeAppendix ? "новый раздел перед приложениями" : "новый раздел в конце");
                // This flag is set last, just before returning, so an exception at any earlier
                // step leaves recorded false.
                recorded = true;
                return result;
            }
            catch (Exception ex)
            {
                LastConnectError = IsDisconnected(ex) ? "Связь с Word потеряна. Откройте документ и повторите."
                                                      : "Не удалось вставить список литературы: " + ex.Message;
                PerformanceLogger.Event("документ", "список литературы: ОШИБКА вставки — {0}", ex.Message);
                return null;
            }
            finally
            {
                // The custom record is always closed, even on failure. Undo then runs only if
                // something was written and the method did not reach its success return.
                if (undoRecord != null)
                {
                    try
                    {
                        Com.Call(undoRecord, "EndCustomRecord");
                        if (!recorded && wrote) Com.Call(doc, "Undo", 1);
                    }
                    catch (Exception ex)
                    {
                        // If closing the record or undoing fails, the document may hold part of
                        // the insertion, and the user is told to undo by hand.
                        LastConnectError = "Список вставлен не полностью. Используйте отмену в Word: " + ex.Message;
                    }
                }
            }
        }

        /// <summary>Строка записи: при своей нумерации — с номером и разделителем; если нумерует Word — без номера,
        /// иначе номера задвоились бы. Переносы строк внутри записи заменяются пробелами, чтобы запись
        /// осталась одним абзацем.</summary>
        private static string EntryLine(BibliographyWork work, int index, string text, bool typedNumbers, string delimiter)
        {
            // Carriage returns, line feeds and vertical tabs would start new paragraphs or lines
            // in Word, so they become spaces.
            text = (text ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('\v', ' ').Trim();
            // For example, number 3, delimiter "." and text "Иванов И. И." give "3. Иванов И. И.".
            return typedNumbers ? work.Number[index] + delimiter + " " + text : text;
        }

        /// <summary>Новый раздел одной вставкой: заголовок и записи — перед первым приложением, а если приложений
        /// нет — в конец документа.</summary>
        private static void CreateBibliographySection(object doc, BibliographyWork work, List<string> texts, FormatTemplate template,
                                                      out int headingStart, out int lastEnd)
        {
            var lines = new List<string>();
            for (int i = 0; i < texts.Count; i++)
                lines.Add(EntryLine(work, work.NewOrder[i], texts[i], typedNumbers: true, delimiter: "."));
            // Entries are joined with paragraph marks, so a single text insertion creates one
            // paragraph for each entry.
            string body = string.Join("\r", lines.ToArray());

            int insertAt;
            string chunk;
            if (work.Appendix != null)
            {
                // Inserting at the appendix start pushes the appendix down. The trailing "\r" in
                // the chunk ends the last entry before the appendix heading.
                insertAt = Com.GetInt(work.Appendix, "Start");
                chunk = BibliographyTitle + "\r" + body + "\r";
                headingStart = insertAt;
            }
            else
            {
                insertAt = DocumentTextEnd(doc);
                // A leading paragraph mark is added only when the text before the insertion point
                // does not already end a paragraph, so the title always starts its own paragraph.
                bool leavesStart = insertAt == 0 || Com.GetString(Com.Call(doc, "Range", insertAt - 1, insertAt), "Text") == "\r";
                string lead = leavesStart ? "" : "\r";
                chunk = lead + BibliographyTitle + "\r" + body;
                headingStart = insertAt + lead.Length;
            }
            Com.Set(Com.Call(doc, "Range", insertAt, insertAt), "Text", chunk);

            // Positions are computed from string lengths instead of being read back from Word. For
            // example, with headingStart 1000 and a 10-character title, the heading spans
            // 1000–1011 including its mark; a 50-character body then ends the entries at 1062,
            // including the mark after the last entry.
            int headingEnd = headingStart + BibliographyTitle.Length + 1;
            lastEnd = headingEnd + body.Length + 1;
            object heading = Com.Call(doc, "Range", headingStart, headingEnd);
            object entries = Com.Call(doc, "Range", headingEnd, lastEnd);
            // номера уже записаны в тексте — нумерация списка Word снимается
            RemoveListNumbers(heading);
            RemoveListNumbers(entries);
            StyleGeneratedHeading(heading);
            ApplyTemplateTypography(heading, template, sectionHeading: true);
            // Two characters before the heading are read, and a trailing paragraph mark is
            // dropped. If what remains ends with a page break "\f", PageBreakBefore is set to 0;
            // otherwise it is set to -1 (true in COM).
            object headingFormat = Com.Get(heading, "ParagraphFormat");
            // если перед заголовком уже стоит разрыв страницы, свой разрыв не ставится
            Com.TrySet(headingFormat, "PageBreakBefore",
                (headingStart <= 0 ? "" : Com.GetString(Com.Call(doc, "Range", Math.Max(0, headingStart - 2), headingStart), "Text") ?? "").TrimEnd('\r').EndsWith("\f") ? 0 : -1);
            Com.TrySet(headingFormat, "SpaceBefore", 0f);
            StyleGeneratedBody(entries);
            ApplyTemplateTypography(entries, template, sectionHeading: false);

            if (work.Appendix != null)
            {
                // первое приложение начинается с новой страницы, если перед ним нет разрыва
                object nextParagraph = Com.Get(Com.Call(Com.Get(Com.Call(doc, "Range", lastEnd, lastEnd), "Paragraphs"), "Item", 1), "Range");
                // The paragraph at lastEnd is the appendix heading, which now follows the new
                // section and gets its own page unless its text begins with a page break.
                string next = (Com.GetString(nextParagraph, "Text") ?? "");
                if (!next.StartsWith("\f"))
                    Com.TrySet(Com.Get(nextParagraph, "ParagraphFormat"), "PageBreakBefore", -1);
            }
        }

        /// <summary>Дописка в имеющийся список: новые записи встают за последней записью (или за заголовком,
        /// если записей нет). За записями они берут шрифт соседней записи; без записей — оформляются как новый раздел.</summary>
        private static void AppendBibliographyEntries(object doc, BibliographyWork work, List<string> texts, FormatTemplate template,
                                                      out int headingStart, out int lastEnd)
        {
            var section = work.Section;
            // New entries go after the last entry, or right after the heading when the list is
            // empty.
            var anchor = section.LastEntry ?? section.Heading;
            // Numbers are typed into the text when the list is empty or is not numbered by Word;
            // with Word's automatic numbering they are left out so they do not appear twice.
            bool typedNumbers = section.LastEntry == null || !section.AutoNumbered;
            var lines = new List<string>();
            for (int i = 0; i < texts.Count; i++)
                lines.Add(EntryLine(work, work.NewOrder[i], texts[i], typedNumbers, section.Delimiter));
            string body = string.Join("\r", lines.ToArray());

            int anchorStart = Com.GetInt(anchor, "Start");
            object first = Com.Call(doc, "Range", anchorStart, anchorStart + 1);
            // The font is read from the anchor's first character before the insertion, while the
            // range still holds only the old text. It is used only when a previous entry exists.
            object firstFont = Com.Get(first, "Font");
            string fontName = Com.GetString(firstFont, "Name");
            float fontSize = Com.GetFloat(firstFont, "Size");

            // The insertion point is just before the anchor's paragraph mark. Inserting "\r" +
            // body there ends the anchor paragraph and puts the new entries after it; the anchor's
            // old mark then closes the last new entry.
            int insertAt = Com.GetInt(anchor, "End") - 1;
            Com.Set(Com.Call(doc, "Range", insertAt, insertAt), "Text", "\r" + body);
            headingStart = Com.GetInt(section.Heading, "Start");
            // The final +1 takes in that old mark. For example, with insertAt 500 and a
            // 40-character body, the new entries span 501–542.
            lastEnd = insertAt + 1 + body.Length + 1;

            object added = Com.Call(doc, "Range", insertAt + 1, lastEnd);
            // With no previous entry there is no font to copy, so the new entries get the same
            // styling as a freshly created section.
            if (section.LastEntry == null)
            {
                RemoveListNumbers(added);
                StyleGeneratedBody(added);
                ApplyTemplateTypography(added, template, sectionHeading: false);
            }
            else
            {
                object font = Com.Get(added, "Font");
                if (!string.IsNullOrEmpty(fontName)) Com.TrySet(font, "Name", fontName);
                // Only a size from 6 to 72 points is copied; otherwise the size the inserted text
                // received is kept.
                if (fontSize >= 6 && fontSize <= 72) Com.TrySet(font, "Size", fontSize);
                Com.TrySet(font, "Bold", 0);
                Com.TrySet(font, "Italic", 0);
                Com.TrySet(font, "Underline", 0);
                Com.TrySet(font, "Color", 0);
                object format = Com.Get(added, "ParagraphFormat");
                // Outline level 10 is body text in Word, so the entries do not appear in the table
                // of contents even if the anchor was a heading. The page break is cleared for the
                // same reason.
                Com.TrySet(format, "OutlineLevel", 10);
                Com.TrySet(format, "PageBreakBefore", 0);
            }
        }

        /// <summary>Своя нумерация записей: Word иначе подставит свою, и списки разойдутся.</summary>
        private static void RemoveListNumbers(object range)
        {
            // Failures are ignored, for example when the range has no list formatting to remove.
            try { Com.Call(Com.Get(range, "ListFormat"), "RemoveNumbers", 1); } catch { }
        }

        /// <summary>Ставит ссылку [N] в конец абзаца — перед завершающими знаками препинания. Если там уже стоит
        /// блок в квадратных скобках, номер дописывается в него через «; » (ГОСТ Р 7.0.5-2008, п. 5.3: «[1; 3; 5–7]»).
        /// После сокращения («т.д.», «др.», «пр.») ссылка встаёт за ним. Если хвост абзаца не читается (поле),
        /// ссылка дописывается в самый конец.</summary>
        private static bool InsertCitationMark(object doc, object paragraph, int number)
        {
            try
            {
                int start = Com.GetInt(paragraph, "Start");
                // The paragraph is looked up again from its start position, because earlier
                // insertions may have changed the stored paragraph object's extent.
                object para = Com.Get(Com.Call(Com.Get(Com.Call(doc, "Range", start, start), "Paragraphs"), "Item", 1), "Range");
                start = Com.GetInt(para, "Start");
                int end = Com.GetInt(para, "End") - 1;   // маркер абзаца не трогаем

                // последние символы абзаца
                string tail = null;
                int tailStart = end;
                // The tail is read in windows of 60, 24 and then 8 characters. A window is
                // accepted only when its text length equals its character count, which fails when
                // a field inside it expands; a smaller window may then avoid the field.
                foreach (int back in new[] { 60, 24, 8 })
                {
                    tailStart = Math.Max(start, end - back);
                    string t = Com.GetString(Com.Call(doc, "Range", tailStart, end), "Text") ?? "";
                    if (t.Length == end - tailStart) { tail = t; break; }
                }
                string n = number.ToString();
                // When no window reads cleanly, the mark goes just before the paragraph mark
                // without any punctuation handling.
                if (tail == null)
                {
                    Com.Set(Com.Call(doc, "Range", end, end), "Text", " [" + n + "]");
                    PerformanceLogger.Event("документ", "список литературы: [{0}] в конце абзаца с полем — после знака препинания", n);
                    return true;
                }
                // Trailing spaces and control characters are skipped from the end; a paragraph
                // with nothing else in its tail gets no mark.
                int i = tail.Length;
                while (i > 0 && tail[i - 1] <= ' ' || (i > 0 && char.IsWhiteSpace(tail[i - 1]))) i--;
                if (i == 0) return false;
                // mark steps back over closing punctuation, so for "…в работе." it stops before
                // the period and the reference goes in front of it.
                int mark = i;
                while (mark > 0 && ".!?…:;".IndexOf(tail[mark - 1]) >= 0) mark--;
                if (mark > 0 && tail[mark - 1] == ']')
                {
                    // готовый блок ссылок перед знаками препинания: номер дописывается в него
                    int open = tail.LastIndexOf('[', mark - 1);
                    if (open >= 0)
                    {
                        // The block is the text between "[" and the "]" at mark-1; for "[3]" it is
                        // "3".
                        string block = tail.Substring(open + 1, mark - 2 - open);
                        // Only a bracket block that starts with a number is treated as a reference
                        // block; other bracketed text gets a new mark after it instead.
                        if (Regex.IsMatch(block, @"^\s*\d"))
                        {
                            foreach (var part in block.Split(';'))
                            {
                                Match m = Regex.Match(part, @"^\s*(\d+)");
                                if (m.Success && m.Groups[1].Value == n) return true;          // уже есть (повтор)
                            }
                            // tailStart is the document position of the tail's first character, so
                            // tailStart+mark-1 is the closing bracket. "; N" goes in just before it,
                            // giving "[3; 5]".
                            Com.Set(Com.Call(doc, "Range", tailStart + mark - 1, tailStart + mark - 1), "Text", "; " + n);
                            return true;
                        }
                    }
                }
                // The abbreviation check applies only when punctuation was stripped. For example,
                // "и т.д." makes the reference go after the period, giving "и т.д. [5].", so the
                // sentence still ends with a period.
                bool abbreviated = mark < i && Regex.IsMatch(tail.Substring(0, i), @"(?:\bт\.\s?[дп]|\bдр|\bпр)\.$",
                                                              RegexOptions.IgnoreCase);
                if (abbreviated)
                {
                    // точка сокращения остаётся при нём, ссылка встаёт за ним с завершающей точкой
                    Com.Set(Com.Call(doc, "Range", tailStart + i, tailStart + i), "Text", " [" + n + "].");
                    return true;
                }
                // In the ordinary case the reference goes before the trailing punctuation:
                // "текст." becomes "текст [5].".
                Com.Set(Com.Call(doc, "Range", tailStart + mark, tailStart + mark), "Text", " [" + n + "]");
                return true;
            }
            catch (Exception ex)
            {
                PerformanceLogger.Event("документ", "список литературы: ссылка [{0}] не поставлена — {1}", number, ex.Message);
                return false;
            }
        }

        // ===== СТРАХОВКА ТЕКСТА =====

        /// <summary>Причина последнего отказа страховки; раскладка выводит её в «Действия».
        /// Пусто, если правка прошла или отказа не было.</summary>
        public static string LastGuardReason
        {
            // Read by callers after ArrangeLab; it is reset at the start of each call and set only
            // when the guard refuses.
            get => lastGuardReason;
            private set => lastGuardReason = value;
        }

        /// <summary>
        /// Stores fingerprints of the given paragraphs, comma-joined, in the named document
        /// variable. Paragraphs that are empty after normalization are skipped. Errors are only
        /// logged.
        /// </summary>
        private static void RecordGeneratedText(object doc, string variable, IEnumerable<string> paragraphs)
        {
            try
            {
                var set = new List<string>();
                foreach (string s in paragraphs) { string n = GuardNorm(s); if (n.Length > 0) set.Add(GuardFingerprint(n)); }
                object vars = Com.Get(doc, "Variables");
                string value = string.Join(",", set.ToArray());
                bool updated = false;
                // An existing variable with this name is overwritten; otherwise a new one is
                // added, so the document holds at most one such value.
                for (int i = 1, total = Com.GetInt(vars, "Count"); i <= total && !updated; i++)
                {
                    object item = Com.Call(vars, "Item", i);
                    if (Com.GetString(item, "Name") != variable) continue;
                    Com.Set(item, "Value", value);
                    updated = true;
                }
                if (!updated) Com.Call(vars, "Add", variable, value);
            }
            catch (Exception ex) { Log("RecordGeneratedText " + variable + ": " + ex.Message); }
        }

        /// <summary>Отпечатки сгенерированного текста, запомненные в переменной документа;
        /// null, если переменной нет или её не удалось прочесть.</summary>
        private static HashSet<string> ReadGeneratedText(object doc, string variable)
        {
            try
            {
                object vars = Com.Get(doc, "Variables");
                for (int i = 1, n = Com.GetInt(vars, "Count"); i <= n; i++)
                {
                    object item = Com.Call(vars, "Item", i);
                    if (Com.GetString(item, "Name") != variable) continue;
                    // An existing variable always yields a set, possibly empty; only a missing
                    // variable or a read error gives null, so callers can tell "nothing recorded"
                    // from "recorded nothing".
                    var set = new HashSet<string>();
                    foreach (string h in (Com.GetString(item, "Value") ?? "").Split(','))
                        if (h.Length > 0) set.Add(h);
                    return set;
                }
            }
            catch (Exception ex) { Log("ReadGeneratedText " + variable + ": " + ex.Message); }
            return null;
        }

        /// <summary>Нормализация для сверки текста: CleanLine, затем пробельные подряды схлопываются в один пробел.</summary>
        private static string GuardNorm(string raw)
        {
            return Regex.Replace(CleanLine(raw), @"\s+", " ");
        }

        /// <summary>Отпечаток абзаца: FNV-1a, 64 бита, по символам.</summary>
        private static string GuardFingerprint(string norm)
        {
            // These are the standard 64-bit offset basis and prime. Each UTF-16 char is mixed in
            // whole, not byte by byte, and the ulong multiplication wraps on overflow.
            ulong h = 14695981039346656037UL;
            foreach (char c in norm) { h = (h ^ c) * 1099511628211UL; }
            // "x16" gives exactly 16 lowercase hexadecimal digits, zero-padded, so fingerprints
            // compare as fixed-width strings.
            return h.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Counts paragraph marks ("\r") in a string; null counts as zero.
        /// </summary>
        private static int CountMarks(string s)
        {
            int n = 0;
            foreach (char c in s ?? "") if (c == '\r') n++;
            return n;
        }

        // ===== ЛАБОРАТОРНАЯ: СТРУКТУРА ОТЧЁТА =====

        private static List<string> LabLines(IList<string> lines)
        {
            var result = new List<string>();
            if (lines == null) return result;
            foreach (string raw in lines)
            {
                // одна строка может нести несколько абзацев — каждый становится отдельной строкой
                string cell = Regex.Replace((raw ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace('\v', '\n'), @"[ \t]+", " ").Trim();
                foreach (string part in cell.Split('\n'))
                    if (part.Trim().Length > 0) result.Add(part.Trim());
            }
            return result;
        }

        /// <summary>Раскладка основной части лабораторной: пустые заголовки «Цель работы» и «Задание», которым
        /// нечем наполниться, снимаются; недостающие «Ход работы», «Задание» (перед «Ходом работы») и «Цель работы»
        /// (перед «Заданием») вставляются; затем страховка проверяет, что чужой текст не задет, и заголовки
        /// оформляются. Всё — одной отменяемой записью; при отказе страховки или сбое правка откатывается.</summary>
        public static LabArrangement ArrangeLab(object doc, IList<string> goal, IList<string> task, FormatTemplate template)
        {
            var result = new LabArrangement();
            LastGuardReason = null;
            object undoRecord = null;
            bool wrote = false, recorded = false;
            TextGuard guard = null;
            // Goal and task text are split into lines before the try block; their line counts
            // decide whether a heading can be filled.
            var goalLines = LabLines(goal);
            var taskLines = LabLines(task);
            try
            {
                if (doc == null) { result.Problem = "документ не открыт"; return result; }
                undoRecord = Com.Get(Com.Get(doc, "Application"), "UndoRecord");
                Com.Call(undoRecord, "StartCustomRecord", "Autoformat: разделы лабораторной");
                // The guard snapshot is taken before any change, so Holds and Restored can compare
                // against the original text.
                guard = TextGuard.Take(doc, "разделы лабораторной", false, null);
                // Headings are searched only after cutoff, which keeps matches out of the part of
                // the document that comes before the lab body.
                int cutoff = LabBodyStart(doc);
                var heads = FindLabHeads(doc, cutoff, result);
                var goalHead = heads.Find(h => h.Key == "goal");
                var taskHead = heads.Find(h => h.Key == "task");
                var workHead = heads.Find(h => h.Key == "work");
                foreach (var h in heads) if (!result.Existing.Contains(h.Text)) result.Existing.Add(h.Text);
                PerformanceLogger.Event("документ", "разделы лабораторной: с позиции {0}; есть — {1}; цель {2}, задание {3} (строк из задания {4}/{5})",
                    cutoff, heads.Count == 0 ? "ничего" : string.Join(", ", result.Existing.ToArray()),
                    goalHead != null ? "заголовком" : result.InlineGoal ? "абзацем" : "нет",
                    taskHead != null ? "заголовком" : result.InlineTask ? "абзацем" : "нет",
                    goalLines.Count, taskLines.Count);

                // пустой заголовок, которому нечем наполниться, снимается до вставок — вместе с его пустым содержимым
                foreach (var head in new[] { taskHead, goalHead })
                {
                    if (head == null) continue;
                    // A heading is removed only when there is no text for it and LabHeadEmpty
                    // confirms that nothing follows it. end marks where its empty content stops,
                    // and the guard is told about the deletion first so Holds accepts it.
                    var source = head.Key == "goal" ? goalLines : taskLines;
                    if (source.Count > 0) continue;            // есть чем заполнить — остаётся
                    if (!LabHeadEmpty(head.Para, out var end)) continue;
                    guard.DeletingEmptyLabHeading(head.Start, end);
                    Com.Call(Com.Call(doc, "Range", head.Start, end), "Delete");
                    wrote = true;
                    result.Removed.Add(head.Text);
                    PerformanceLogger.Event("документ", "разделы лабораторной: пустой «{0}» снят — задания нет, заполнить нечем", head.Text);
                    // The removed heading is cleared, so the later insertion steps treat it as
                    // missing.
                    if (ReferenceEquals(head, goalHead)) goalHead = null; else taskHead = null;
                }

                // «Ход работы» вставляется, только если его заголовка нет и основная часть не озаглавлена иначе
                bool bodyTitled = goalHead == null && taskHead == null && !NeedsWorkHeadingByStructure(doc);
                if (workHead == null && bodyTitled)
                    PerformanceLogger.Event("документ", "разделы лабораторной: основная часть озаглавлена студентом — «Ход работы» не вставляю");
                if (workHead == null && !bodyTitled)
                {
                    int at = WorkHeadPlace(doc, cutoff, goalHead != null || taskHead != null);
                    if (at >= 0)
                    {
                        string text = LabHeadingText(heads, "Ход работы");
                        InsertLabBlock(doc, at, text, null, template);
                        wrote = true;
                        result.Inserted.Add(text);
                    }
                    else PerformanceLogger.Event("документ", "разделы лабораторной: место «Ход работы» не найдено — не вставляю");
                }
                // Positions are looked up again after each insertion, because every insertion
                // shifts what follows. When no work heading exists, its intended place is used
                // instead.
                int workStart = FindLabHeadStart(doc, cutoff, "work");
                if (workStart < 0) workStart = WorkHeadPlace(doc, cutoff, false);

                // «Задание» встаёт перед «Ходом работы», если его нет ни заголовком, ни абзацем
                if (taskHead == null && !result.InlineTask && taskLines.Count > 0 && workStart >= 0)
                {
                    // The task block goes at the work heading's position, so it ends up before it.
                    string text = LabHeadingText(heads, "Задание");
                    InsertLabBlock(doc, workStart, text, taskLines, template);
                    wrote = true;
                    result.Inserted.Add(text);
                }
                if (goalHead == null && !result.InlineGoal && goalLines.Count > 0)
                {
                    // The goal goes before the task heading if there is one, otherwise before the
                    // work heading or its place. Because the task is inserted first, the resulting
                    // order is goal, task, work.
                    int at = FindLabHeadStart(doc, cutoff, "task");
                    if (at < 0) at = FindLabHeadStart(doc, cutoff, "work");
                    if (at < 0) at = WorkHeadPlace(doc, cutoff, false);
                    if (at >= 0)
                    {
                        string text = LabHeadingText(heads, "Цель работы");
                        InsertLabBlock(doc, at, text, goalLines, template);
                        wrote = true;
                        result.Inserted.Add(text);
                    }
                }

                // проверка страховки — до оформления заголовков
                string verdict;
                // The guard is checked before styling, so a refusal throws, leaves recorded false
                // and undoes all insertions and deletions.
                if (!guard.Holds(null, null, out verdict)) throw new TextGuardException(verdict);

                // оформление заголовков отчёта
                foreach (var head in FindLabHeads(doc, LabBodyStart(doc), null))
                {
                    // Headings are searched again in the changed document; only those matching
                    // LabHeadingRe are styled.
                    if (!DocumentFormatter.LabHeadingRe.IsMatch(head.Text)) continue;
                    StyleLabHeading(Com.Get(head.Para, "Range"), template, sectionOpens: false);
                    result.Styled++;
                }

                // Styling alone counts as a write, so a later failure still triggers the undo.
                wrote |= result.Styled > 0;
                PerformanceLogger.Event("документ", "разделы лабораторной: вставлено {0}; снято пустых {1}; оформлено заголовков {2}",
                    result.Inserted.Count == 0 ? "ничего" : string.Join(", ", result.Inserted.ToArray()),
                    result.Removed.Count == 0 ? "нет" : string.Join(", ", result.Removed.ToArray()),
                    result.Styled);
                recorded = true;
                return result;
            }
            catch (TextGuardException ex)
            {
                // A guard refusal is reported through both LastGuardReason and Problem; other
                // failures set only Problem.
                LastGuardReason = ex.Message;
                result.Problem = ex.Message;
                Log("ArrangeLab: страховка — " + ex.Message);
                PerformanceLogger.Event("документ", "разделы лабораторной: откат — {0}", ex.Message);
                return result;
            }
            catch (Exception ex)
            {
                Log("ArrangeLab: " + ex.Message);
                result.Problem = "Word не принял правку: " + ex.Message;
                PerformanceLogger.Error("документ", "разделы лабораторной", ex);
                return result;
            }
            finally
            {
                if (undoRecord != null)
                {
                    try
                    {
                        Com.Call(undoRecord, "EndCustomRecord");
                        // The undo runs only after writes without a successful return. It is timed
                        // so Restored can judge whether the document came back.
                        if (!recorded && wrote)
                        {
                            // время отката передаётся страховке для проверки восстановления
                            var sw = Stopwatch.StartNew();
                            Com.Call(doc, "Undo", 1);
                            // The manual-undo hint is added only when a problem was already
                            // reported and the guard finds the text not fully restored.
                            if (guard != null && !guard.Restored(sw.ElapsedMilliseconds) && result.Problem != null)
                                result.Problem += ". Откат вернул не всё — отмените изменение в Word (Ctrl+Z)";
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("ArrangeLab, откат: " + ex.Message);
                        PerformanceLogger.Event("страховка", "разделы лабораторной: откат не выполнен: {0}", ex.Message);
                    }
                }
            }
        }

    }
}
