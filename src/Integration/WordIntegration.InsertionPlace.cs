/*
 * Picks where a new picture goes in a Word document, working through late-bound COM calls on
 * Word's Document, Range and Paragraph objects. CursorInsertionPoint accepts the user's cursor
 * only when it lies in the main text of the same document, outside tables, contents and the title,
 * introduction and conclusion bookmarks, and returns -1 otherwise. OwnParagraphAt turns a position
 * into an empty body-text paragraph: it moves past an existing picture and its caption and keeps
 * the new paragraph ahead of page or section breaks and out of table cells. When the cursor sets
 * no place, PlaceBeforeConclusion (by bookmark) and PlaceBeforeConclusionHeading (by heading text)
 * look for the start of the work's final conclusion, and OwnParagraphAtEnd gives the end of the
 * document. HeadingAfter, ConclusionLastConfident and the line tests decide from text and
 * formatting whether a conclusion is really the last section before references or appendices.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace WindowCapture.Integration
{
    public static partial class WordIntegration
    {
        /// <summary>Позиция курсора в основном тексте работы, из которой вставляется рисунок;
        /// -1, когда курсор места не задаёт (другой документ, таблица, содержание, титульный лист,
        /// введение, вывод или конец текста).</summary>
        private static int CursorInsertionPoint(object doc, object appSelection)
        {
            // Any COM failure in these checks is logged and turned into -1, so a broken selection
            // gives "no place" instead of an exception.
            try
            {
                object sel = null;
                // The selection in this document's own window is preferred; if reading it throws
                // or gives null, the application-wide selection passed in is used.
                try { sel = Com.Get(Com.Get(doc, "ActiveWindow"), "Selection"); } catch { }
                if (sel == null) sel = appSelection;
                if (sel == null) return -1;
                object selDoc = Com.Get(Com.Get(sel, "Range"), "Document");
                // Full paths are compared case-insensitively; a cursor left in another open
                // document gives -1.
                if (!string.Equals(Com.GetString(selDoc, "FullName"),
                                   Com.GetString(doc, "FullName"), StringComparison.OrdinalIgnoreCase))
                    return -1;
                // The string argument is only a label for InsMainStory's logging; a selection
                // outside the main text gives -1.
                if (!InMainStory(sel, "место у курсора")) return -1;
                // End is used, not Start, so with a selected block the picture goes after the
                // selection.
                int start = Com.GetInt(sel, "End");
                int textEnd = DocumentTextEnd(doc);
                // A cursor at position 0 of a non-empty text sets no place.
                if (start <= 0 && textEnd > 0) return -1;
                // The collapsed range at the cursor is what the table, contents and paragraph
                // checks below examine, not the whole selection.
                object cursor = Com.Call(doc, "Range", start, start);
                // Information(wdWithInTable = 12)
                if (Convert.ToBoolean(Com.Get(cursor, "Information", 12))) return -1;
                if (InsideTableOfContents(doc, cursor)) return -1;
                // Only the cursor's own paragraph is read; this catches contents lines and a
                // contents heading typed as plain text, which the field-based check above does not
                // see.
                string line = ParagraphText(Com.Call(Com.Get(cursor, "Paragraphs"), "Item", 1));
                if (IsContentsTextLine(line) || IsContentsHeading(line))
                {
                    WindowCapture.App.PerformanceLogger.Event("word", "курсор в содержании, набранном руками («{0}») — место не задаёт", Clip(CleanLine(line).Replace('\t', ' '), 50));
                    return -1;
                }
                object bookmarks = Com.Get(doc, "Bookmarks");
                // paraEnd lets the bookmark test below also reject a cursor that sits before a
                // bookmark but in the same paragraph that runs into it.
                int paraEnd = Com.GetInt(Com.Get(Com.Call(Com.Get(cursor, "Paragraphs"), "Item", 1), "Range"), "End");
                // Bookmarks that do not exist in the document are skipped one by one.
                foreach (string name in new string[] { "AF_TitlePage", IntroBookmark, ConclusionBookmark })
                {
                    if (!Convert.ToBoolean(Com.Call(bookmarks, "Exists", name))) continue;
                    object mark = Com.Get(Com.Call(bookmarks, "Item", name), "Range");
                    int markStart = Com.GetInt(mark, "Start");
                    int markEnd = Com.GetInt(mark, "End");
                    // Example: bookmark 100..300, cursor 90 in a paragraph ending at 105 gives 90
                    // <= 300 and 105 >= 100, so -1; if that paragraph ended at 95 the cursor would
                    // pass this test.
                    if (start <= markEnd && (start >= markStart || paraEnd >= markStart)) return -1;
                    // A cursor past the conclusion is kept only when a references or appendix
                    // heading lies between: conclusion ending at 300, cursor at 400 and
                    // "ПРИЛОЖЕНИЕ" at 350 passes; text directly after the conclusion gives -1.
                    if (name == ConclusionBookmark && start > markEnd && !AppendixBetween(doc, markEnd, start)) return -1;
                }
                // A position at or beyond the text end reported by DocumentTextEnd gives -1.
                if (start >= textEnd) return -1;
                // The conclusion span is read only to enrich the log line; it does not affect the
                // result.
                string conclusion = "";
                if (Convert.ToBoolean(Com.Call(bookmarks, "Exists", ConclusionBookmark)))
                {
                    object mark = Com.Get(Com.Call(bookmarks, "Item", ConclusionBookmark), "Range");
                    conclusion = ", вывод " + Com.GetInt(mark, "Start") + ".." + Com.GetInt(mark, "End");
                }
                WindowCapture.App.PerformanceLogger.Event("word", "место у курсора {0} из {1}{2}", start, textEnd, conclusion);
                return start;
            }
            catch (Exception e) { Log("CursorInsertionPoint: " + e.Message); return -1; }
        }

        /// <summary>Есть ли между from и to заголовок списка источников или приложения.</summary>
        private static bool AppendixBetween(object doc, int from, int to)
        {
            // The range text is split on '\r', Word's paragraph mark; a null text becomes empty
            // and yields false.
            string[] lines = (Com.GetString(Com.Call(doc, "Range", from, to), "Text") ?? "").Split('\r');
            foreach (string line in lines)
            {
                string c = CleanHeading(line);
                // "ПРИЛОЖЕНИ" has no ending so it matches both the singular and plural form;
                // "СПИСОК " keeps its space so only a separate word matches.
                if (c.StartsWith("СПИСОК ") || c.StartsWith("ПРИЛОЖЕНИ")) return true;
            }
            return false;
        }

        /// <summary>
        /// Style -1 is Word's built-in Normal style and outline level 10 is body text, so the
        /// paragraph is neither a heading nor a contents entry.
        /// </summary>
        private static void MakeBodyParagraph(object range)
        {
            Com.TrySet(range, "Style", -1);
            Com.TrySet(Com.Get(range, "ParagraphFormat"), "OutlineLevel", 10);
        }

        /// <summary>Пустой абзац основного текста для рисунка у позиции курсора.</summary>
        private static object OwnParagraphAt(object doc, int at)
        {
            object para = Com.Call(Com.Get(Com.Call(doc, "Range", at, at), "Paragraphs"), "Item", 1);         // абзац, в котором стоит курсор
            object pr = Com.Get(para, "Range");
            // paraStart is where the cursor's paragraph begins; both the "empty paragraph" and
            // "cursor at start" cases place the picture there.
            int paraStart = Com.GetInt(pr, "Start");
            // An empty paragraph under the cursor is reused as it is; the returned range is
            // collapsed at its start.
            if (IsEmptyParagraph(para))
            {
                object emptyStart = Com.Call(doc, "Range", paraStart, paraStart);
                int emptyLevel = Com.GetInt(Com.Get(para, "Format"), "OutlineLevel");
                // Levels 1 to 9 are heading levels; an empty heading line becomes body text and
                // loses page-break-before, so the picture is not shown as a heading or pushed to a
                // new page.
                if (emptyLevel >= 1 && emptyLevel <= 9)
                {
                    MakeBodyParagraph(emptyStart);
                    Com.TrySet(Com.Get(emptyStart, "ParagraphFormat"), "PageBreakBefore", 0);
                    WindowCapture.App.PerformanceLogger.Event("word", "место курсора — пустая строка в виде заголовка (уровень {0}) — приведена к основному тексту", emptyLevel);
                }
                else if (ListTypeOf(para) != 0)
                {
                    // Argument 1 asks Word to remove the number from this paragraph only; if it
                    // fails, the error is logged and the formatting below still runs.
                    try { Com.Call(Com.Get(emptyStart, "ListFormat"), "RemoveNumbers", 1); }
                    catch (Exception ex) { Log("OwnParagraphAt, номер пустого пункта: " + ex.Message); }
                    MakeBodyParagraph(emptyStart);                                        // был пунктом, а стал основным текстом
                    object prf = Com.Get(emptyStart, "ParagraphFormat");
                    // The list indent is cleared so the former list item lines up with ordinary
                    // text.
                    Com.TrySet(prf, "LeftIndent", 0f);
                    Com.TrySet(prf, "PageBreakBefore", 0);
                    WindowCapture.App.PerformanceLogger.Event("word", "место курсора — пустой пункт списка — номер снят, абзац приведён к основному тексту (пункты студента не тронуты)");
                }
                return emptyStart;
            }
            // A paragraph holding a picture never takes this branch; it falls through to the code
            // that places the new picture after it.
            if (at == paraStart && !HasPicture(para))
            {
                // Курсор в начале непустого абзаца: рисунок встаёт перед ним.
                if (paraStart > 0)
                {
                    // paraStart - 1 is the last character of the previous paragraph, so this
                    // reaches the paragraph just before the cursor's one.
                    object prev = Com.Get(Com.Call(Com.Get(Com.Call(doc, "Range", paraStart - 1, paraStart - 1), "Paragraphs"), "Item", 1), "Range");
                    int prevBefore = ManualPageBreakBefore(doc, prev, Com.GetInt(prev, "Start"));
                    // A manual break found inside the previous paragraph (at or after 0 and before
                    // paraStart) means the cursor paragraph opens a new page; the picture goes
                    // before that break instead.
                    if (prevBefore >= 0 && prevBefore < paraStart)
                    {
                        WindowCapture.App.PerformanceLogger.Event("word", "место курсора — начало абзаца за разрывом страницы: рисунок до разрыва ({0})", prevBefore);
                        return OpenParagraphBefore(doc, prevBefore, false);
                    }
                }
                // The new paragraph mark lands at paraStart, so the empty paragraph begins there
                // and the cursor's paragraph shifts one character later; that is why
                // Range(paraStart, paraStart) addresses the new one.
                Com.Call(pr, "InsertParagraphBefore");
                object paraPlus = Com.Call(doc, "Range", paraStart, paraStart);
                MakeBodyParagraph(paraPlus);
                Com.TrySet(Com.Get(paraPlus, "ParagraphFormat"), "PageBreakBefore", 0);
                return paraPlus;
            }
            // Курсор внутри или в конце абзаца: рисунок встаёт за ним.
            object cur = para;
            // A table right after the cursor paragraph is remembered in nextInTable, and nextPara
            // is cleared so the skipping below never walks into table cells.
            object nextPara = NextParagraph(cur);
            bool nextInTable = nextPara != null && InTableParagraph(nextPara);
            if (nextInTable) nextPara = null;
            // за текстом уже стоит рисунок — новый встаёт за ним
            if (!HasPicture(cur) && nextPara != null && HasPicture(nextPara))
            {
                // Example: text, then a picture, then "Рисунок 1 — …": cur moves to the picture
                // here and to the caption in the next step, so the new figure follows the existing
                // caption.
                cur = nextPara;
                nextPara = NextParagraph(cur);
            }
            // и за его подписью
            if (HasPicture(cur) && nextPara != null && FigureCaptionStart.IsMatch(ParagraphText(nextPara)))
            {
                cur = nextPara;
                nextPara = NextParagraph(cur);
            }
            // After skipping a picture or caption, the paragraph that now follows may itself be a
            // table, so the same handling is repeated.
            if (nextPara != null && InTableParagraph(nextPara))
            {
                nextInTable = true;
                nextPara = null;
            }
            if (!nextInTable)
            {
                object curRange = Com.Get(cur, "Range");
                // Form feed '\f' is the character Word uses for manual page and section breaks;
                // '\r' after it is the paragraph mark.
                string curText = Com.GetString(curRange, "Text") ?? "";
                // Абзац кончается разрывом страницы или раздела — рисунок встаёт до разрыва.
                if (curText.TrimEnd('\r').EndsWith("\f") && !HasPicture(cur))
                {
                    // SplitTrailingBreak gives the break position or a negative value; only a
                    // non-negative one moves the picture before the break.
                    int split = SplitTrailingBreak(doc, curRange, curText);
                    if (split >= 0)
                    {
                        WindowCapture.App.PerformanceLogger.Event("word", "место курсора — абзац перед разрывом раздела или страницы: рисунок встаёт до разрыва ({0})", split);
                        return OpenParagraphBefore(doc, split, false);
                    }
                }
            }
            // Следующий абзац пуст — рисунок встаёт в него.
            if (nextPara != null && IsEmptyParagraph(nextPara))
            {
                // An empty following paragraph is reused as it stands, collapsed at its start.
                int emptyStart = Com.GetInt(Com.Get(nextPara, "Range"), "Start");
                return Com.Call(doc, "Range", emptyStart, emptyStart);
            }
            object range = Com.Get(cur, "Range");
            // Both branches below leave the new empty paragraph starting at end, which the range
            // built after them relies on.
            int end = Com.GetInt(range, "End");
            if (nextInTable)
            {
                // Абзац за таблицей вставляется перед последним знаком, а не в ячейку.
                Com.Call(Com.Call(doc, "Range", end - 1, end - 1), "InsertParagraphAfter");
                WindowCapture.App.PerformanceLogger.Event("word", "за местом курсора таблица — рисунок встаёт перед ней, не в ячейку");
            }
            else Com.Call(range, "InsertParagraphAfter");                              // пустая строка за CUR
            object added = Com.Call(doc, "Range", end, end);
            MakeBodyParagraph(added);
            return added;
        }

        /// <summary>Следующий абзац, null на конце документа.</summary>
        private static object NextParagraph(object paragraph)
        {
            // An exception from Next is turned into null as well, so callers need only a null
            // check.
            try { return Com.Call(paragraph, "Next"); } catch { return null; }
        }

        private static string ParagraphText(object paragraph)
        {
            // A missing text comes back as "" so callers can trim and test it without null checks.
            return Com.GetString(Com.Get(paragraph, "Range"), "Text") ?? "";
        }

        private static bool HasPicture(object paragraph)
        {
            // Only inline pictures are counted; a failed read counts as no picture.
            try { return Com.GetInt(Com.Get(Com.Get(paragraph, "Range"), "InlineShapes"), "Count") > 0; }
            catch { return false; }
        }

        private static bool InTableParagraph(object paragraph)
        {
            // Information(wdWithInTable = 12)
            try { return Convert.ToBoolean(Com.Get(Com.Get(paragraph, "Range"), "Information", 12)); }
            catch (Exception ex) { Log("InTableParagraph: " + ex.Message); return false; }
        }

        private static int ListTypeOf(object paragraph)
        {
            // 0 means no list formatting; a failed read is logged and also gives 0.
            try { return Com.GetInt(Com.Get(Com.Get(paragraph, "Range"), "ListFormat"), "ListType"); }
            catch (Exception ex) { Log("ListTypeOf: " + ex.Message); return 0; }
        }

        private static bool IsEmptyParagraph(object paragraph)
        {
            // A paragraph counts as empty when it has no inline picture and holds only marks,
            // spaces, tabs, cell markers or break characters, so a line with just a page break is
            // empty.
            return !HasPicture(paragraph) && ParagraphText(paragraph).Trim('\r', '\n', ' ', '\t', '\v', '\a', '\f').Length == 0;
        }

        /// <summary>Место в конце документа; за непустым последним абзацем добавляется новый абзац основного текста.</summary>
        private static object OwnParagraphAtEnd(object doc)
        {
            // A last paragraph with visible text gets a new body-text paragraph after it; an empty
            // last paragraph is reused.
            object last = Com.Get(Com.Get(doc, "Paragraphs"), "Last");
            object range = Com.Get(last, "Range");
            string lastText = Com.GetString(range, "Text") ?? "";
            if (lastText.Trim('\r', '\n', ' ', '\t', '\v', '\a', '\f').Length > 0)
            {
                Com.Call(range, "InsertParagraphAfter");
                object added = Com.Get(Com.Get(Com.Get(doc, "Paragraphs"), "Last"), "Range");
                MakeBodyParagraph(added);
            }
            object content = Com.Get(doc, "Content");
            // Collapsing the whole Content to its end gives a zero-length range after the last
            // paragraph, whether or not one was just added.
            Com.Call(content, "Collapse", 0);                    // конец — за последним абзацем
            return content;
        }

        /// <summary>Начало заголовка вывода по закладке вывода; -1, когда закладке нельзя доверять.</summary>
        private static int PlaceBeforeConclusion(object doc, out int markStart, out int markEnd)
        {
            // The out values are set before anything can throw, so an early failure still reports
            // -1 for both.
            markStart = -1; markEnd = -1;
            try
            {
                GeneratedSectionRange(doc, ConclusionBookmark, out markStart, out markEnd);
                // A span starting at 0, empty or reversed is not trusted as a conclusion.
                if (markStart <= 0 || markEnd <= markStart) return -1;
                object body = Com.Call(doc, "Range", markStart, markEnd);
                // Pictures or tables inside the bookmark mean it covers more than the conclusion,
                // so placing before it is not trusted.
                if (Com.GetInt(Com.Get(body, "InlineShapes"), "Count") > 0 || Com.GetInt(Com.Get(body, "Tables"), "Count") > 0)
                {
                    WindowCapture.App.PerformanceLogger.Event("word", "закладка вывода захватила рисунки — рисунок идёт в конец документа");
                    return -1;
                }
                object firstParagraph = Com.Get(Com.Call(Com.Get(body, "Paragraphs"), "Item", 1), "Range");
                if (!IsSectionHeading(Com.GetString(firstParagraph, "Text"), false))
                {
                    WindowCapture.App.PerformanceLogger.Event("word", "закладка вывода не начинается с его заголовка — рисунок идёт в конец документа");
                    return -1;
                }
                int docEnd = Com.GetInt(Com.Get(doc, "Content"), "End");
                // Pictures already after the conclusion mean new ones belong after them, so the
                // bookmark place is dropped.
                if (markEnd < docEnd && Com.GetInt(Com.Get(Com.Call(doc, "Range", markEnd, docEnd), "InlineShapes"), "Count") > 0)
                {
                    WindowCapture.App.PerformanceLogger.Event("word", "за выводом уже стоят рисунки — новый встаёт за ними");
                    return -1;
                }
                // This is the start of the paragraph containing markStart, which is earlier than
                // markStart when the bookmark begins mid-paragraph.
                return Com.GetInt(firstParagraph, "Start");
            }
            catch (Exception ex) { Log("PlaceBeforeConclusion: " + ex.Message); return -1; }
        }

        /// <summary>Начало заголовка вывода всей работы, найденного по тексту; -1, когда нет уверенности,
        /// что это последний раздел работы.</summary>
        private static int PlaceBeforeConclusionHeading(object doc, object appSelection)
        {
            try
            {
                bool anyHeading = false;                                        // в тексте есть заголовок раздела
                bool anyInline = false;                                         // или вывод, начатый в абзаце
                // A quick scan of the whole text, skipping contents lines, checks that a section
                // heading under 80 characters or an inline conclusion exists before the slower
                // per-paragraph COM walk.
                string[] lines = (Com.GetString(Com.Get(doc, "Content"), "Text") ?? "").Split('\r');
                foreach (string line in lines)
                {
                    if (IsContentsTextLine(line)) continue;
                    if (line.Length < 80 && IsSectionHeading(CleanLine(line), false))
                    {
                        anyHeading = true;
                        break;
                    }
                    if (!anyInline && IsWorkInlineSection(line)) anyInline = true;
                }
                if (!anyHeading && !anyInline) return -1;

                // The last argument is true only when the scan found no heading line, only an
                // inline conclusion.
                var items = SectionHeadingParagraphs(doc, false, !anyHeading);
                // Items at or after the first references or appendix start are dropped; an item
                // whose start cannot be read is kept.
                int appendixAt = FirstAppendixStart(doc);                       // список источников и приложения не считаются
                if (appendixAt < int.MaxValue)
                {
                    items = items.FindAll(item =>
                    {
                        try { return Com.GetInt(Com.Get(item, "Range"), "Start") < appendixAt; }
                        catch { return true; }
                    });
                }
                object best = null;
                bool bestInline = false;
                // Every match overwrites best, so the last section heading before the appendices
                // wins.
                foreach (object para in items)
                {
                    string name = ParagraphText(para);
                    if (IsSectionHeading(name, false)) best = para;            // последний заголовок вывода
                }
                // Inline conclusions are tried only when no heading matched, again keeping the
                // last one.
                if (best == null)
                {
                    foreach (object para in items)
                    {
                        string text = ParagraphText(para);
                        if (IsWorkInlineSection(text))
                        {
                            best = para;
                            bestInline = true;
                        }
                    }
                }
                if (best == null) return -1;

                object target = Com.Get(best, "Range");
                int headingStart = Com.GetInt(target, "Start");
                string headingShort = CleanLine(Com.GetString(target, "Text"));
                // The name is cut to 60 characters plus "…"; this short form is used for the logs
                // and for the conclusion-name test below.
                if (headingShort.Length > 60) headingShort = headingShort.Substring(0, 60) + "…";
                if (headingStart <= 0) return -1;

                // A chapter or numbered conclusion such as "3.2. Вывод" or "Вывод по главе 1"
                // gives -1; inline conclusions skip this test.
                if (!bestInline && !IsWorkConclusionHeading(headingShort))
                {
                    WindowCapture.App.PerformanceLogger.Event("word", "«{0}» — вывод главы или задания, а не работы — рисунок в конец документа, как прежде", headingShort);
                    return -1;
                }

                int docEnd = Com.GetInt(Com.Get(doc, "Content"), "End");
                object shapesAfter = Com.Get(Com.Call(doc, "Range", headingStart, docEnd), "InlineShapes");
                if (Com.GetInt(shapesAfter, "Count") > 0)
                {
                    // Only the first picture after the heading is checked: if a closing-part
                    // heading lies before it, all such pictures sit in references or appendices
                    // and are ignored.
                    int after = Com.GetInt(Com.Get(Com.Call(shapesAfter, "Item", 1), "Range"), "Start");
                    if (!ClosingPartBetween(doc, headingStart, after))
                    {
                        WindowCapture.App.PerformanceLogger.Event("word", "за заголовком «{0}» уже стоят рисунки — новый встаёт за ними, в конец документа", headingShort);
                        return -1;
                    }
                    WindowCapture.App.PerformanceLogger.Event("word", "рисунки за «{0}» — только в списке источников или приложениях, их не считаю", headingShort);
                }
                // With an inline conclusion any following text counts, so anything written after
                // it gives -1.
                string nextHeading = HeadingAfter(best, bestInline);
                if (nextHeading != null)
                {
                    WindowCapture.App.PerformanceLogger.Event("word", "за «{0}» идёт {1} «{2}» — это не конец работы, рисунок в конец документа, как прежде",
                        headingShort, bestInline ? "текст" : "раздел", nextHeading.Length > 60 ? nextHeading.Substring(0, 60) + "…" : nextHeading);
                    return -1;
                }

                int cursor = SelectionEndIn(doc, appSelection);
                // A cursor after the conclusion and inside references or appendices also gives -1
                // rather than a place before the conclusion.
                if (cursor > headingStart && AppendixBetween(doc, headingStart, cursor))
                {
                    WindowCapture.App.PerformanceLogger.Event("word", "курсор за «{0}», в списке источников или приложениях — рисунок в конец документа", headingShort);
                    return -1;
                }

                string confidence;
                // The last gate: ConclusionLastConfident must confirm that nothing under the
                // heading looks like a further section.
                if (!ConclusionLastConfident(best, headingShort, bestInline, out confidence))
                {
                    WindowCapture.App.PerformanceLogger.Event("word", "«{0}» — не уверена, что это последний раздел работы ({1}): рисунок в конец документа, как в 3.88", headingShort, confidence);
                    return -1;
                }
                WindowCapture.App.PerformanceLogger.Event("word", "«{0}» — последний раздел работы: {1}", headingShort, confidence);
                WindowCapture.App.PerformanceLogger.Event("word", "курсор места не задаёт (позиция {0}) — рисунок в конец основной части, перед «{1}» ({2})", cursor, headingShort, headingStart);
                return headingStart;
            }
            catch (Exception ex)
            {
                Log("PlaceBeforeConclusionHeading: " + ex.Message);
                WindowCapture.App.PerformanceLogger.Event("word", "место перед выводом не найдено ({0}) — рисунок в конец документа", Short(ex));
                return -1;
            }
        }

        private static bool ConclusionLastConfident(object heading, string name, bool inline, out string why)
        {
            try
            {
                string clean = CleanHeading(name);
                // A heading starting with "ЗАКЛЮЧЕНИЕ" and an inline conclusion are accepted
                // without further checks.
                if (clean.StartsWith("ЗАКЛЮЧЕНИЕ")) { why = "«ЗАКЛЮЧЕНИЕ» — раздел всей работы"; return true; }
                if (inline) { why = "вывод одним абзацем, за ним ни текста, ни разделов"; return true; }

                int level = Com.GetInt(Com.Get(heading, "Format"), "OutlineLevel");
                // For a styled heading (levels 1 to 9) the walk goes back, at most 1500
                // paragraphs, for a non-empty paragraph of the same level; finding one means the
                // headings are Word styles, and the heading is accepted.
                if (level >= 1 && level <= 9)
                {
                    object before = null;
                    try { before = Com.Call(heading, "Previous"); } catch { }
                    for (int hops = 0; before != null && hops < 1500; hops++)
                    {
                        if (CleanLine(ParagraphText(before)).Length > 0
                            && Com.GetInt(Com.Get(before, "Format"), "OutlineLevel") == level)
                        {
                            why = "заголовки работы — стилями Word (уровень " + level + ", как у «"
                                + Clip(CleanLine(ParagraphText(before)), 40) + "»)";
                            return true;
                        }
                        try { before = Com.Call(before, "Previous"); } catch { before = null; }
                    }
                }

                int body = 0;
                bool afterNumbered = false;                     // предыдущий абзац под выводом — пункт списка
                object para = NextParagraph(heading);
                // Otherwise the paragraphs under the heading are read until a closing-part heading
                // or the end; any of the tests below failing gives false.
                for (; para != null; para = NextParagraph(para))
                {
                    string cur = ParagraphText(para);
                    string c = CleanLine(cur);
                    if (c.Length == 0 && !HasPicture(para)) continue;
                    if (IsClosingPartHeading(c))
                    {
                        break;
                    }
                    // Example: a sixth non-empty paragraph under the heading makes body 6 and
                    // gives false.
                    if (++body > 5) { why = "под ним больше пяти абзацев"; return false; }
                    // '\a' is Word's cell marker, so text containing it comes from a table.
                    if (cur.IndexOf('\a') >= 0 || HasPicture(para)) { why = "под ним таблица или рисунок"; return false; }
                    int numbered = ListNumberOf(para);
                    int listType = Com.GetInt(Com.Get(Com.Get(para, "Range"), "ListFormat"), "ListType");
                    if (listType != 0)
                    {
                        // A list item numbered 2 or more that does not follow another item
                        // continues numbering from before the conclusion: a lone "3." gives false,
                        // while "1." then "2." passes.
                        if (numbered >= 2 && !afterNumbered)
                        {
                            why = "«" + Clip(c, 50) + "» — продолжение нумерации из части до вывода";
                            return false;
                        }
                        afterNumbered = true;
                        continue;
                    }
                    afterNumbered = false;
                    if (Regex.IsMatch(c, "^\\d")) { why = "«" + Clip(c, 50) + "» начинается с номера — может быть заголовком части"; return false; }
                    // A plain paragraph must end like a sentence, optionally followed by a quote,
                    // "»" or ")"; anything else may be a part heading.
                    if (!Regex.IsMatch(c, "[.!?…][\")»]?$")) { why = "«" + Clip(c, 50) + "» — не предложение, может быть заголовком части"; return false; }
                    if (WholeBold(para) || IsCapsHeadingLine(c)) { why = "«" + Clip(c, 50) + "» выделен как заголовок"; return false; }
                }
                // Reaching here means no test failed; body 0 means the conclusion has no text yet.
                why = body == 0 ? "под ним пусто — вывод ещё не написан" : "под ним только текст вывода (" + body + " абз.)";
                return true;
            }
            catch (Exception ex) { Log("ConclusionLastConfident: " + ex.Message); why = "не прочитано: " + Short(ex); return false; }
        }

        /// <summary>Заголовок вывода всей работы: заголовок раздела без номера подраздела
        /// и не вывод главы или части.</summary>
        internal static bool IsWorkConclusionHeading(string text)
        {
            string c = CleanLine(text);
            if (!IsSectionHeading(c, false)) return false;
            // Only a two-level number at the start rejects the heading: "3.2. Вывод" gives false,
            // "3. Вывод" passes on to the part test.
            if (Regex.IsMatch(c, @"^\d+\.\d+")) return false;                // «3.2. Вывод» — внутренний раздел
            return !IsPartConclusionName(CleanHeading(c));
        }

        /// <summary>Заголовок вывода главы или части: «Вывод по главе 1», «Выводы к части второй».</summary>
        internal static bool IsPartConclusionName(string heading)
        {
            Match m = PartConclusion.Match(heading ?? "");
            if (!m.Success) return false;
            string part = m.Groups["part"].Value;
            // A part word ending in "АМ" or "ЯМ" (a plural form such as "ГЛАВАМ") is not treated
            // as the conclusion of one chapter or part.
            if (part.EndsWith("АМ") || part.EndsWith("ЯМ")) return false;
            if (part.StartsWith("ГЛАВ") || part.StartsWith("РАЗДЕЛ") || part.StartsWith("ПОДРАЗДЕЛ")
                || part.StartsWith("ПАРАГРАФ") || part.StartsWith("ЧАСТ") || part.StartsWith("ПУНКТ"))
                return true;
            // Without a recognised part word, the middle and tail groups are joined and tested
            // against PartOrdinal.
            string head = m.Groups["mid"].Value + " " + m.Groups["tail"].Value;
            return PartOrdinal.IsMatch(head);
        }

        /// <summary>Первый абзац за выводом, похожий на начало нового раздела или задания; null, если
        /// до списка источников, приложений или конца документа такого нет.
        /// anyText — любой текст за выводом тоже считается.</summary>
        private static string HeadingAfter(object headingParagraph, bool anyText)
        {
            object para = NextParagraph(headingParagraph);
            bool typedNumberSeen = false;       // набранный номер уже встречался
            bool firstListNumberSeen = false;   // номер списка уже встречался

            for (int step = 0; para != null; step++)
            {
                // After 3000 paragraphs a non-null text is returned, so the caller treats the
                // conclusion as not the end.
                if (step >= 3000) return "(за выводом больше 3000 абзацев)";
                string current = ParagraphText(para);
                string text = CleanLine(current);
                if (text.Length == 0 || current.IndexOf('\u0007') >= 0) { para = NextParagraph(para); continue; }
                // A references, appendix or attachment heading ends the search with null: the
                // conclusion is last.
                if (IsClosingPartHeading(text)) return null;
                bool pic = HasPicture(para);

                int num;
                // Only the first numbered list item is judged: if it is "2." or higher it
                // continues a numbering and is returned; a number 0 or 1 stops later list checks;
                // an unnumbered paragraph keeps the check open.
                if (!pic && !firstListNumberSeen)
                {
                    num = ListNumberOf(para);
                    if (num >= 2) return text;
                    if (num >= 0) firstListNumberSeen = true;
                }

                Match typed = TypedNumber.Match(text);
                // Typed numbers follow the same rule: the first one found must be 1 or lower,
                // otherwise that line is returned.
                if (!pic && typed.Success && !typedNumberSeen)
                {
                    if (int.Parse(typed.Groups[1].Value) >= 2) return text;
                    typedNumberSeen = true;
                }

                // Short non-picture lines are tested against the heading signs in order; the first
                // one that matches returns the line.
                if (text.Length <= 180 && !pic)
                {
                    if (IsStructuralLine(text)) return text;
                    int level = Com.GetInt(Com.Get(para, "Format"), "OutlineLevel");
                    if (level >= 1 && level <= 9) return text;
                    if (IsTaskHeadingText(text) || IsTaskStartText(text) || IsPartStartText(text)
                        || IsQuestionsHeadingText(text)) return text;   // «Задание 2», «Опыт 3», «Вопросы»
                    if (IsCapsHeadingLine(text)) return text;
                    if (text.Length <= 90 && !IsCaptionLine(text) && !Regex.IsMatch(text, "[.,;:]$")
                        && DocumentFormatter.Classify(Com.Get(para, "Range"), text) == DocumentFormatter.Kind.Heading) return text;
                    // Whole-bold lines up to 120 characters count as headings unless they end in a
                    // comma or semicolon or look like a caption.
                    if (text.Length <= 120 && !IsCaptionLine(text) && !Regex.IsMatch(text, "[,;]$") && WholeBold(para))
                        return text;
                }
                // With anyText, any non-caption text without a picture counts.
                if (anyText && !pic && !IsCaptionLine(text)) return text;
                para = NextParagraph(para);
            }
            return null;
        }

        /// <summary>Номер пункта нумерованного списка; -1 для абзаца без номера.</summary>
        private static int ListNumberOf(object paragraph)
        {
            try
            {
                object lf = Com.Get(Com.Get(paragraph, "Range"), "ListFormat");
                int type = Com.GetInt(lf, "ListType");
                // без нумерации (0), маркер (2), маркер-рисунок (6)
                if (type == 0 || type == 2 || type == 6) return -1;
                // "3.", "3)" or "3" give 3; letters, Roman numerals and multi-level strings such
                // as "1.2." give -1.
                Match m = Regex.Match(Com.GetString(lf, "ListString") ?? "", @"^\s*(\d{1,3})[.)]?\s*$");
                return m.Success ? int.Parse(m.Groups[1].Value) : -1;
            }
            catch (Exception ex) { Log("ListNumberOf: " + ex.Message); return -1; }
        }

        /// <summary>Начало части работы с номером: «Опыт 1», «Шаг 2. …», «Лабораторное задание 3».</summary>
        private static bool IsPartStartText(string line)
        {
            string c = CleanLine(line);
            // Lines empty or longer than 300 characters are rejected before the regex.
            if (c.Length == 0 || c.Length > 300) return false;
            // A number alone or a number with a separator and text matches: "Опыт 2: …" passes,
            // "Опыт 2 показал …" does not.
            return Regex.IsMatch(c,
                @"^(?:Опыт|Шаг|Часть|Этап|Эксперимент|Пункт|Лабораторное\s+задание|Практическое\s+задание)\s*(?:№\s*)?\d{1,2}(?:\s*[.):—–-]\s*\S.*)?$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>Строка прописными буквами — заголовок.</summary>
        private static bool IsCapsHeadingLine(string line)
        {
            string c = CleanLine(line);
            // Lines over 120 characters or ending in a comma, semicolon or colon are rejected.
            if (c.Length > 120 || Regex.IsMatch(c, @"[,;:]$")) return false;
            int letters = 0;
            foreach (char ch in c)
            {
                if (!char.IsLetter(ch)) continue;
                if (char.IsLower(ch)) return false;                     // строчная — не заголовок
                letters++;
            }
            // At least 8 letters and two separate runs of capitals are needed: "ЗАКЛЮЧЕНИЕ" is one
            // run and fails, "СПИСОК ЛИТЕРАТУРЫ" passes.
            return letters >= 8 && Regex.Matches(c, @"\p{Lu}{2,}").Count >= 2;
        }

        /// <summary>Заголовок закрывающей части работы: список источников, приложение или вложение практики.</summary>
        private static bool IsClosingPartHeading(string line)
        {
            // Unlike the test below, this one also accepts practice attachments, checked on the
            // cleaned line without trailing dots or colons.
            return line.Length <= 180
                && (IsBibliographyHeadingText(line) || AppendixHeadingKind(line) != 0
                    || PracticeAttachment.IsMatch(CleanLine(line).TrimEnd('.', ':')));
        }

        /// <summary>Заголовок списка источников или приложения.</summary>
        private static bool IsReferencesOrAppendixHeading(string line)
        {
            return line.Length <= 180 && (IsBibliographyHeadingText(line) || AppendixHeadingKind(line) != 0);
        }

        /// <summary>Есть ли между from и to заголовок закрывающей части (строки содержания не считаются).</summary>
        private static bool ClosingPartBetween(object doc, int from, int to)
        {
            // An empty or reversed span gives false without reading text.
            if (to <= from) return false;
            string[] lines = (Com.GetString(Com.Call(doc, "Range", from, to), "Text") ?? "").Split('\r');
            foreach (string raw in lines)
            {
                // Contents lines are skipped so a contents entry for an appendix is not taken as
                // the appendix itself.
                if (IsContentsTextLine(raw)) continue;
                if (IsClosingPartHeading(CleanLine(raw))) return true;
            }
            return false;
        }

        /// <summary>Заголовок задания: «Задание 2», «Задача № 3. …».</summary>
        private static bool IsTaskHeadingText(string line)
        {
            string c = CleanLine(line);
            string core = c.TrimEnd('.', ':').Trim();
            if (core.Length == 0 || core.Length > 90) return false;
            // A bare "Задание 2" or "Задача № 3:" matches here after trailing dots and colons are
            // trimmed.
            if (Regex.IsMatch(core, @"^(?:Задание|Упражнение|Задача|Этап|Часть)\s*(?:№\s*)?\d{1,2}$", RegexOptions.IgnoreCase)) return true;
            // With a title after the number, the line must not end in a period, comma or
            // semicolon: "Задание 1. Построение графика" passes, "Задание 1. Построить график."
            // does not.
            return !Regex.IsMatch(c, @"[.,;]$")
                && Regex.IsMatch(core, @"^(?:Задание|Упражнение|Задача|Этап|Часть)\s*(?:№\s*)?\d{1,2}\s*[.):—–-]\s*\S", RegexOptions.IgnoreCase);
        }

        /// <summary>Абзац, начинающийся с номера задания: «Задание 1. …».</summary>
        private static bool IsTaskStartText(string line)
        {
            string c = CleanLine(line);
            // Unlike the heading test, this allows up to 300 characters and a final period, so
            // "Задание 1. Построить график." matches; "Этап" and "Часть" are not accepted here.
            return c.Length > 0 && c.Length <= 300
                && Regex.IsMatch(c, @"^(?:Задание|Упражнение|Задача)\s*(?:№\s*)?\d{1,2}\s*[.):—–-]\s*\S",
                    RegexOptions.IgnoreCase);
        }
    }
}
