/*
 * Drives Word over COM through the Com helper to apply quoted text corrections, build a new
 * defense speech document, keep pairs of pictures on a shared page, cross-check figure caption
 * counts and extract body text for generated sections. FigurePages is read before and after
 * formatting; that list feeds FirstBrokenPair and RepackFigures, and both give up when the picture
 * count has changed. FindQuote reconciles offsets in the document's Content text with Range
 * positions. Most methods log failures and call Forget when IsDisconnected matches the exception;
 * FigureCountsAgree only logs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using WindowCapture.App;
using WindowCapture.Models;

namespace WindowCapture.Integration
{
    public static partial class WordIntegration
    {
        // ===== ИСПРАВЛЕНИЯ ТЕКСТА =====

        /// <summary>
        /// Правки проверки работы: каждая цитата ищется в тексте документа и заменяется своей
        /// заменой; оформление берётся у первой буквы цитаты. Все правки — одной записью
        /// отмены. Возвращает число внесённых; не найденные цитаты — в missed.
        /// </summary>
        public static int ApplyTextFixes(object documentObject, List<DocumentFix> fixes, out List<string> missed)
        {
            // missed is assigned first so the out parameter is set on every return path, including
            // the early ones.
            missed = new List<string>();
            LastConnectError = null;
            if (documentObject == null) { LastConnectError = "Документ для правки не выбран."; return 0; }
            if (fixes == null || fixes.Count == 0) return 0;
            int changed = 0;
            object undo = null;
            try
            {
                // The custom undo record groups all replacements into one undo step; if obtaining
                // or starting it throws, undo stays null and the fixes are still applied, just
                // without grouping.
                undo = Com.Get(Com.Get(documentObject, "Application"), "UndoRecord");
                Com.Call(undo, "StartCustomRecord", "Autoformat: исправления");
            }
            catch (Exception ex) { Log("ApplyTextFixes: запись отмены — " + ex.Message); undo = null; }
            try
            {
                foreach (DocumentFix fix in fixes)
                {
                    if (fix == null) continue;
                    // Word's text marks paragraphs with \r, so CRLF and LF in the quote are turned
                    // into \r before searching; without this a multi-line quote would never match.
                    string quote = (fix.Quote ?? "").Replace("\r\n", "\r").Replace('\n', '\r');
                    // A null replacement or a quote that is only whitespace is reported as an
                    // empty fix; an empty-string replacement is allowed and deletes the quoted
                    // text.
                    if (quote.Trim().Length == 0 || fix.Replacement == null)
                    {
                        missed.Add("Пустая правка: " + (fix.Note ?? "без пояснения"));
                        continue;
                    }
                    // Each fix searches the current text, so text changed by an earlier fix in the
                    // list is no longer found by a later quote.
                    object range = FindQuote(documentObject, quote);
                    if (range == null)
                    {
                        // The quote is clipped to 90 characters and its paragraph marks are
                        // flattened to spaces so the report stays on one line.
                        missed.Add("«" + Clip(quote.Replace('\r', ' '), 90) + "» — в тексте не найдено (текст мог измениться)");
                        continue;
                    }
                    Com.Set(range, "Text", fix.Replacement.Replace("\r\n", "\r").Replace('\n', '\r'));
                    changed++;
                }
                PerformanceLogger.Event("документ", "исправления: внесено {0} из {1}, не найдено {2}", changed, fixes.Count, missed.Count);
            }
            catch (Exception ex)
            {
                // An exception ends the loop; replacements made before it stay in the document and
                // are counted in the returned value.
                if (IsDisconnected(ex)) Forget();
                LastConnectError = "Не удалось внести исправления: " + ex.Message;
                Log("ApplyTextFixes: " + ex.Message);
            }
            finally
            {
                // Closing the undo record in finally keeps it from staying open after a failure;
                // its own errors are swallowed so they cannot replace the result.
                if (undo != null) try { Com.Call(undo, "EndCustomRecord"); } catch { }
            }
            return changed;
        }

        /// <summary>
        /// Диапазон документа с точно этим текстом; null — нет. Позиция ищется в тексте
        /// документа; знаки конца ячейки (\a) в тексте есть, а в позициях — нет, поэтому при
        /// расхождении позиция сдвигается на их число.
        /// </summary>
        private static object FindQuote(object doc, string quote)
        {
            string all = Com.GetString(Com.Get(doc, "Content"), "Text") ?? "";
            // Every occurrence is tried in order, advancing one character at a time, so
            // overlapping matches are also candidates.
            for (int at = all.IndexOf(quote, StringComparison.Ordinal); at >= 0; at = all.IndexOf(quote, at + 1, StringComparison.Ordinal))
            {
                int bells = 0;
                // The cell-end marks before the match give the second candidate start: a match at
                // 50 with three \a before it tries Range(50, 50+length) and then Range(47,
                // 47+length).
                for (int i = 0; i < at; i++) if (all[i] == '\a') bells++;
                // With no \a before the match both candidates are the same start, and the same
                // range is simply built twice.
                foreach (int start in new[] { at, at - bells })
                {
                    if (start < 0) continue;
                    object range = Com.Call(doc, "Range", start, start + quote.Length);
                    // Only a range whose text reads back exactly as the quote is accepted;
                    // otherwise the next occurrence is tried, and null means none fitted.
                    if (Com.GetString(range, "Text") == quote) return range;
                }
            }
            return null;
        }

        // ===== ДОКЛАД К ЗАЩИТЕ =====

        /// <summary>
        /// Новый документ Word с докладом и вопросами к защите: Times New Roman 14, полуторный
        /// интервал, заголовки по центру. Документ не сохраняется — это решает человек.
        /// </summary>
        public static bool CreateDefenseDocument(DefensePrep prep, string workName)
        {
            LastConnectError = null;
            if (prep == null || string.IsNullOrWhiteSpace(prep.Speech)) { LastConnectError = "Доклада нет."; return false; }
            try
            {
                // A running Word is reused when found; otherwise a new instance is started from
                // the Word.Application ProgID.
                object app = GetRunningWordApp();
                if (app == null)
                {
                    Type word = Native.ComActivation.TypeFromProgID("Word.Application");
                    if (word == null) { LastConnectError = "Microsoft Word не установлен."; return false; }
                    app = Activator.CreateInstance(word);
                    LastConnectError = null;
                }
                object doc = Com.Call(Com.Get(app, "Documents"), "Add");
                // Headings are remembered by exact text and later found paragraph by paragraph, so
                // a speech line identical to a heading also gets heading formatting.
                var headings = new List<string>();
                var text = new StringBuilder();
                headings.Add("ДОКЛАД К ЗАЩИТЕ");
                text.Append("ДОКЛАД К ЗАЩИТЕ\r");
                if (!string.IsNullOrWhiteSpace(workName))
                {
                    // workName is treated as a file name: it is trimmed, the extension is dropped
                    // and the rest is wrapped in «».
                    string title = "«" + System.IO.Path.GetFileNameWithoutExtension(workName.Trim()) + "»";
                    headings.Add(title);
                    text.Append(title).Append('\r');
                }
                // Line breaks are unified to \n before splitting; each non-blank line, trimmed,
                // becomes one paragraph.
                foreach (string line in prep.Speech.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                    if (line.Trim().Length > 0) text.Append(line.Trim()).Append('\r');
                if (prep.Questions != null && prep.Questions.Count > 0)
                {
                    headings.Add("ВОПРОСЫ И ОТВЕТЫ");
                    text.Append("ВОПРОСЫ И ОТВЕТЫ\r");
                    int number = 1;
                    foreach (DefenseQuestion q in prep.Questions)
                    {
                        if (q == null || string.IsNullOrWhiteSpace(q.Question)) continue;
                        // Numbers advance only for questions that are kept, so skipped null or
                        // blank questions leave no gaps; each answer is flattened into a single
                        // paragraph.
                        text.Append(number++).Append(". ").Append(q.Question.Trim()).Append('\r');
                        if (!string.IsNullOrWhiteSpace(q.Answer)) text.Append("Ответ: ").Append(q.Answer.Trim().Replace('\n', ' ').Replace('\r', ' ')).Append('\r');
                    }
                }
                object content = Com.Get(doc, "Content");
                // Trimming the trailing \r avoids an empty last paragraph.
                Com.Set(content, "Text", text.ToString().TrimEnd('\r'));
                object font = Com.Get(content, "Font");
                Com.TrySet(font, "Name", "Times New Roman");
                Com.TrySet(font, "Size", 14f);
                object format = Com.Get(content, "ParagraphFormat");
                Com.TrySet(format, "LineSpacingRule", wdLineSpaceMultiple);
                // With the multiple rule Word measures spacing in points where 12 is single, so 18
                // gives one and a half lines.
                Com.TrySet(format, "LineSpacing", 18f);
                Com.TrySet(format, "FirstLineIndent", Com.Cm(1.25f));
                Com.TrySet(format, "Alignment", wdAlignParagraphJustify);
                Com.TrySet(format, "SpaceAfter", 0f);
                object paragraphs = Com.Get(doc, "Paragraphs");
                int count = Com.GetInt(paragraphs, "Count");
                // Word's Paragraphs collection is indexed from 1.
                for (int i = 1; i <= count; i++)
                {
                    object range = Com.Get(Com.Call(paragraphs, "Item", i), "Range");
                    string line = (Com.GetString(range, "Text") ?? "").TrimEnd('\r');
                    if (!headings.Contains(line)) continue;
                    // -1 is True for Word COM boolean properties.
                    Com.TrySet(Com.Get(range, "Font"), "Bold", -1);
                    object pf = Com.Get(range, "ParagraphFormat");
                    Com.TrySet(pf, "Alignment", wdAlignParagraphCenter);
                    Com.TrySet(pf, "FirstLineIndent", 0f);
                    Com.TrySet(pf, "SpaceAfter", 12f);
                }
                // The document is shown and activated but never saved here.
                Com.TrySet(app, "Visible", true);
                try { Com.Call(doc, "Activate"); } catch { }
                PerformanceLogger.Event("документ", "защита: открыт новый документ, доклад {0} слов, вопросов {1}", prep.SpeechWords, prep.Questions == null ? 0 : prep.Questions.Count);
                return true;
            }
            catch (Exception ex)
            {
                if (IsDisconnected(ex)) Forget();
                LastConnectError = "Не удалось открыть новый документ в Word: " + ex.Message;
                Log("CreateDefenseDocument: " + ex.Message);
                return false;
            }
        }

        // ===== РИСУНКИ ПО СТРАНИЦАМ =====

        /// <summary>Рисунки документа (встроенные картинки) по порядку.</summary>
        private static List<object> PicturesInOrder(object doc)
        {
            var pictures = new List<object>();
            // Only inline shapes are read; floating shapes are not part of the list.
            object shapes = Com.Get(doc, "InlineShapes");
            int count = Com.GetInt(shapes, "Count");
            for (int i = 1; i <= count; i++)
            {
                object shape = Com.Call(shapes, "Item", i);
                int type = Com.GetInt(shape, "Type");
                if (type == 3 || type == 4) pictures.Add(shape);   // картинка или связанная картинка
            }
            return pictures;
        }

        /// <summary>
        /// Page on which the shape's range ends, read through Range.Information.
        /// </summary>
        private static int PageOfShape(object shape)
        {
            return Com.GetInt(Com.Get(shape, "Range"), "Information", wdActiveEndPageNumber);
        }

        /// <summary>
        /// Страница каждого рисунка по порядку — до оформления и после него, чтобы заметить
        /// пары, которые стояли на одной странице и разошлись. Пусто — не прочитано.
        /// </summary>
        public static List<int> FigurePages(object doc)
        {
            var pages = new List<int>();
            if (doc == null) return pages;
            try
            {
                foreach (object shape in PicturesInOrder(doc)) pages.Add(PageOfShape(shape));
            }
            catch (Exception ex)
            {
                if (IsDisconnected(ex)) Forget();
                Log("FigurePages: " + ex.Message);
                // Any failure clears the list, so a partly read list is never compared.
                pages.Clear();
            }
            return pages;
        }

        /// <summary>
        /// Первая пара соседних рисунков, что стояла на одной странице, а теперь на разных;
        /// -1 — таких нет (или число рисунков изменилось, и пары не сравнить).
        /// </summary>
        public static int FirstBrokenPair(List<int> pagesBefore, List<int> pagesAfter)
        {
            // The result is the index of the first picture of the pair: before [2,2,3] and after
            // [2,3,3] give 0, since pictures 0 and 1 shared page 2 and now sit on pages 2 and 3. A
            // page of 0 or less before is never treated as shared.
            if (pagesBefore == null || pagesAfter == null || pagesBefore.Count != pagesAfter.Count) return -1;
            for (int i = 0; i + 1 < pagesBefore.Count; i++)
                if (pagesBefore[i] > 0 && pagesBefore[i] == pagesBefore[i + 1] && pagesAfter[i] != pagesAfter[i + 1]) return i;
            return -1;
        }

        /// <summary>
        /// Разошедшиеся пары рисунков возвращаются на одну страницу: оба рисунка ужимаются
        /// шагами по 6 %, пока не встанут вместе, но не ниже допустимой высоты.
        /// </summary>
        public static void RepackFigures(object doc, List<int> pagesBefore)
        {
            if (doc == null || pagesBefore == null) return;
            try
            {
                List<object> pictures = PicturesInOrder(doc);
                if (pictures.Count != pagesBefore.Count) { Log("RepackFigures: число рисунков изменилось — не трогаю"); return; }
                int repacked = 0, left = 0;
                for (int i = 0; i + 1 < pictures.Count; i++)
                {
                    // Pairs are chosen by the same rule as FirstBrokenPair, and pairs still
                    // together are skipped.
                    if (pagesBefore[i] <= 0 || pagesBefore[i] != pagesBefore[i + 1]) continue;
                    object a = pictures[i], b = pictures[i + 1];
                    if (PageOfShape(a) == PageOfShape(b)) continue;
                    // Each picture's floor is the larger of MinPictureHeight and its starting
                    // height times MaxShrink, so shrinking is bounded relative to the size before
                    // repacking.
                    float floorA = Math.Max(MinPictureHeight, Com.GetFloat(a, "Height") * MaxShrink);
                    float floorB = Math.Max(MinPictureHeight, Com.GetFloat(b, "Height") * MaxShrink);
                    bool together = false;
                    // At most eight 6 % steps, which ends near 0.94^8 ≈ 0.61 of the starting
                    // height if the floors allow it.
                    for (int step = 0; step < 8 && !together; step++)
                    {
                        float ha = Com.GetFloat(a, "Height") * 0.94f, hb = Com.GetFloat(b, "Height") * 0.94f;
                        // The step is refused before either picture would go under its floor;
                        // width and height share the factor, so proportions are kept.
                        if (ha < floorA || hb < floorB) break;
                        Com.Set(a, "Width", Com.GetFloat(a, "Width") * 0.94f);
                        Com.Set(a, "Height", ha);
                        Com.Set(b, "Width", Com.GetFloat(b, "Width") * 0.94f);
                        Com.Set(b, "Height", hb);
                        together = PageOfShape(a) == PageOfShape(b);
                    }
                    // After a pair is rejoined, i is advanced past b so that picture is not paired
                    // again with the next one.
                    if (together) { repacked++; i++; } else left++;
                }
                PerformanceLogger.Event("word", "рисунки по два на странице: возвращено пар {0}, не вышло {1}", repacked, left);
            }
            catch (Exception ex)
            {
                if (IsDisconnected(ex)) Forget();
                Log("RepackFigures: " + ex.Message);
            }
        }

        /// <summary>
        /// Быстрый подсчёт подписей рисунков (по тексту документа, им считается номер нового
        /// рисунка) против полного — абзац за абзацем, без строк содержания.
        /// </summary>
        public static bool FigureCountsAgree(object doc, out int cheap, out int full)
        {
            cheap = full = 0;
            if (doc == null) return false;
            try
            {
                // The quick count runs CountFigureCaptions over the whole text; the full count
                // tests each paragraph on its own.
                cheap = CountFigureCaptions(Com.GetString(Com.Get(doc, "Content"), "Text"));
                object paragraphs = Com.Get(doc, "Paragraphs");
                int count = Com.GetInt(paragraphs, "Count");
                for (int i = 1; i <= count; i++)
                {
                    object range = Com.Get(Com.Call(paragraphs, "Item", i), "Range");
                    string raw = Com.GetString(range, "Text") ?? "";
                    if (IsContentsTextLine(raw.TrimEnd('\r')) || !IsCaptionLine(CleanLine(raw.TrimEnd('\r')))) continue;
                    // The table-of-contents check costs COM calls, so it runs only for paragraphs
                    // that already passed the text tests.
                    if (InsideTableOfContents(doc, range)) continue;
                    full++;
                }
            }
            catch (Exception ex)
            {
                Log("FigureCountsAgree: " + ex.Message);
                return false;
            }
            // An error also returns false, as a mismatch does, with whatever counts were reached.
            return cheap == full;
        }

        // ===== ТЕКСТ ДЛЯ РАЗДЕЛОВ =====

        /// <summary>
        /// Текст работы, по которому нейросеть пишет введение и заключение: без титульного
        /// листа и строк содержания, до списка источников или приложений. null — не прочитан.
        /// </summary>
        public static string GetSectionSource(object d)
        {
            if (d == null) return null;
            try
            {
                // Text is read from just after the title page up to DocumentTextEnd; an empty or
                // inverted span gives null.
                int start = PositionAfterTitlePage(d);
                int end = DocumentTextEnd(d);
                if (end <= start) return null;
                string text = Com.GetString(Com.Call(d, "Range", start, end), "Text") ?? "";
                var kept = new StringBuilder();
                foreach (string raw in text.Split('\r'))
                {
                    string line = CleanLine(raw);
                    if (line.Length == 0) continue;
                    // The raw line goes to the heading tests; the first bibliography heading or
                    // appendix heading of kind 1 ends the text, and nothing after it is kept.
                    if (IsBibliographyHeadingText(raw) || AppendixHeadingKind(raw) == 1) break;
                    if (IsContentsTextLine(line)) continue;
                    string upper = line.ToUpperInvariant();
                    // The contents heading itself is dropped along with the contents lines.
                    if (upper == "СОДЕРЖАНИЕ" || upper == "ОГЛАВЛЕНИЕ") continue;
                    kept.Append(line).Append('\n');
                }
                string source = kept.ToString().Trim();
                return source.Length == 0 ? null : source;
            }
            catch (Exception ex)
            {
                if (IsDisconnected(ex)) Forget();
                Log("GetSectionSource: " + ex.Message);
                return null;
            }
        }
    }
}
