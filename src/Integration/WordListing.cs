/*
 * Inserts code listings into a Word document over COM and turns runs of pasted plain-text code
 * into listings. Insert builds one caption paragraph plus one paragraph per code line, writes the
 * text at the cursor, and styles the caption and the code separately. ConvertPastedCode takes
 * paragraph runs from FindPastedCode, which classifies each line with CodeScore, then styles each
 * run and adds a caption where none stands above it. After either change, Renumber rewrites every
 * "Листинг N" number in document order. Both public methods group their edits in one custom undo
 * record, which the finally block closes on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using WindowCapture.App;

namespace WindowCapture.Integration
{
    /// <summary>
    /// Листинги кода в документе: подпись «Листинг N – Название» над кодом, сам код —
    /// моноширинным шрифтом, одинарным интервалом, без абзацного отступа (так листинг узнают
    /// оформление, проверка готовности и нормоконтроль). Листинги нумеруются по порядку.
    /// </summary>
    public static class WordListing
    {
        /// <summary>Стиль абзацев кода; есть не в каждом документе — тогда прямое оформление.</summary>
        internal const string StyleName = "Код программы";
        /// <summary>
        /// Used both for the style created in StyleCode and for the direct formatting it applies
        /// afterwards.
        /// </summary>
        private const string CodeFont = "Courier New";
        private const float CodeSize = 12f;
        private const string DefaultCaption = "Исходный код программы";

        /// <summary>
        /// Anchored at the start of the line and case-sensitive, so "SELECT " matches but "select "
        /// does not.
        /// </summary>
        private static readonly Regex Keyword = new Regex(
            @"^\s*(#include|#define|#import|import\s|from\s+\S+\s+import|using\s|package\s|namespace\s|public\s|private\s|protected\s|static\s|class\s|struct\s|interface\s|enum\s|def\s|function\s|func\s|fn\s|var\s|let\s|const\s|int\s|void\s|char\s|float\s|double\s|bool\s|string\s|return\b|if\s*\(|else\b|elif\s|for\s*\(|for\s+\w+\s+in\s|while\s*\(|switch\s*\(|case\s|try\b|catch\s*\(|except\b|print\(|printf\(|console\.|System\.|std::|begin\b|end\b|procedure\s|program\s|SELECT\s|INSERT\s|UPDATE\s|CREATE\s)",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// A trailing colon alone also matches ordinary prose, so CodeScore gives 2 only when this
        /// is combined with CodeSigns.
        /// </summary>
        private static readonly Regex CodeEnding = new Regex(@"[;{}]\s*$|\)\s*:\s*$|^\s*[{}]\s*$|:\s*$", RegexOptions.CultureInvariant);
        // Пункт обычного перечня: «— постановка задачи;», «1) сбор данных,», «а) отчёт.»;
        // без знака пункта — слова, из которых первое со строчной русской буквы.
        private static readonly Regex ProseListItem = new Regex(
            @"^(?:(?:[–—\-•·*]|\d{1,2}[.)]|[а-яa-z]\))\s+\p{L}|[а-яё]{2,}[\s,]+\p{L})", RegexOptions.CultureInvariant);

        /// <summary>
        /// Код из буфера — листингом на место курсора: если курсор внутри абзаца с текстом,
        /// листинг встаёт сразу за этим абзацем. Одна запись отмены.
        /// </summary>
        public static bool Insert(object doc, string code, string caption, out string reason)
        {
            reason = null;
            if (doc == null) { reason = "Документ для вставки не выбран"; return false; }
            if (string.IsNullOrWhiteSpace(code)) { reason = "Кода для листинга нет"; return false; }
            // A blank caption becomes the default; otherwise trailing dots are dropped, so
            // "Сортировка." gives "Сортировка".
            caption = string.IsNullOrWhiteSpace(caption) ? DefaultCaption : caption.Trim().TrimEnd('.');
            object app = Com.Get(doc, "Application");
            object undo = null;
            try
            {
                // If the undo record cannot be started, insertion still goes ahead, only without
                // one grouped undo entry.
                undo = Com.Get(app, "UndoRecord");
                Com.Call(undo, "StartCustomRecord", "Autoformat: листинг");
            }
            catch (Exception ex) { PerformanceLogger.Event("листинг", "запись отмены не начата — {0}", ex.Message); undo = null; }
            try
            {
                try { Com.Call(doc, "Activate"); } catch { }
                object selection = Com.Get(app, "Selection");
                // Word numbers the main text story 1; any higher story type means headers,
                // footnotes and the like.
                if (selection != null && Com.GetInt(selection, "StoryType") > 1)
                {
                    reason = "Курсор стоит не в основном тексте (колонтитул, сноска) — поставьте его в текст работы";
                    return false;
                }
                int contentEnd = Com.GetInt(Com.Get(doc, "Content"), "End");
                // With no selection the listing goes before the final paragraph mark of the
                // document.
                int cursor = selection == null ? contentEnd - 1 : Com.GetInt(selection, "Start");
                object paragraph = Com.Get(Com.Call(Com.Get(Com.Call(doc, "Range", cursor, cursor), "Paragraphs"), "Item", 1), "Range");
                int paraStart = Com.GetInt(paragraph, "Start"), paraEnd = Com.GetInt(paragraph, "End");
                bool emptyHere = (Com.GetString(paragraph, "Text") ?? "").Trim('\r', '\a', ' ', '\t', '\f').Length == 0;
                // Word's Information index 12 asks whether the range is inside a table.
                if (Convert.ToBoolean(Com.Get(paragraph, "Information", 12)))
                {
                    reason = "Курсор стоит в таблице — поставьте его в обычный абзац, под которым нужен листинг";
                    return false;
                }
                // Line endings are unified and trailing blank lines dropped, so "a\r\nb\r\n\r\n"
                // gives the two lines "a" and "b".
                string[] lines = code.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n').Split('\n');
                var block = new StringBuilder();
                // An empty paragraph is replaced in place, so only captions before its start
                // count; otherwise captions through the end of the current paragraph count.
                int number = ListingsBefore(doc, emptyHere ? paraStart : paraEnd) + 1;
                block.Append("Листинг ").Append(number).Append(" – ").Append(caption).Append('\r');
                // Tabs become single spaces and vertical tabs (manual line breaks) are removed, so
                // each code line is its own paragraph.
                foreach (string line in lines) block.Append(line.Replace('\t', ' ').Replace("\v", "").TrimEnd()).Append('\r');
                int at;
                string text = block.ToString();
                // Three cases: fill an empty paragraph, follow a non-final paragraph, or append
                // after the final one. In the last case a leading mark closes the current
                // paragraph, and the trailing mark is dropped because the document's final mark
                // ends the last code line.
                if (emptyHere) at = paraStart;                       // пустой абзац остаётся после листинга
                else if (paraEnd < contentEnd) at = paraEnd;         // за абзацем с курсором
                else { at = contentEnd - 1; text = "\r" + text.TrimEnd('\r'); }   // в конце документа
                Com.Set(Com.Call(doc, "Range", at, at), "Text", text);
                // Skips the leading paragraph mark added in the end-of-document case: with at =
                // 100 the caption starts at 101.
                int start = text.StartsWith("\r") ? at + 1 : at;
                // Position just after the caption's paragraph mark. With start 101 and the
                // 13-character caption "Листинг 2 – X", IndexOf gives 13, so captionEnd is 115 and
                // the caption range is 101..114 without its mark.
                int captionEnd = start + text.TrimStart('\r').IndexOf('\r') + 1;
                // Ends before the last code line's paragraph mark, so the formatting does not
                // spill into the paragraph that follows.
                int end = start + text.TrimStart('\r').TrimEnd('\r').Length;
                StyleCaption(Com.Call(doc, "Range", start, captionEnd - 1));
                StyleCode(doc, Com.Call(doc, "Range", captionEnd, end));
                // Подпись держится с кодом на одной странице.
                Com.TrySet(Com.Get(Com.Call(doc, "Range", start, captionEnd - 1), "ParagraphFormat"), "KeepWithNext", -1);
                // The new listing may come before existing ones, so every later caption number is
                // shifted here.
                int renumbered = Renumber(doc);
                PerformanceLogger.Event("листинг", "вставлен листинг {0} «{1}», строк {2}{3}", number, caption, lines.Length,
                    renumbered > 0 ? ", следующие перенумерованы: " + renumbered : "");
                return true;
            }
            catch (Exception ex)
            {
                // When the exception shows the link to Word is lost, WordIntegration.Forget is
                // called before the failure is reported.
                if (WordIntegration.IsDisconnected(ex)) WordIntegration.Forget();
                PerformanceLogger.Error("листинг", "вставка", ex);
                reason = "Не удалось вставить листинг: " + ex.Message;
                return false;
            }
            finally
            {
                // Runs on every path, including the early returns for footnotes and tables, so the
                // undo record is never left open.
                if (undo != null) try { Com.Call(undo, "EndCustomRecord"); } catch { }
            }
        }

        /// <summary>
        /// Код, вставленный в работу простым текстом (три строки кода подряд и больше), —
        /// в листинги: моноширинный шрифт и подпись над каждым. true — оформлено всё найденное;
        /// problem — что осталось (например, код в таблице).
        /// </summary>
        public static bool ConvertPastedCode(object doc, out int blocks, out string problem)
        {
            blocks = 0;
            problem = null;
            if (doc == null) { problem = "документ не выбран"; return false; }
            var runs = FindPastedCode(doc, out problem);
            // With nothing to convert, the result is true only when no code was skipped, for
            // example in tables.
            if (runs.Count == 0) return problem == null;
            object undo = null;
            try
            {
                undo = Com.Get(Com.Get(doc, "Application"), "UndoRecord");
                Com.Call(undo, "StartCustomRecord", "Autoformat: листинги");
            }
            catch { undo = null; }
            int failed = 0;
            try
            {
                // С конца — вставленные подписи не сдвигают ещё не обработанные блоки.
                for (int i = runs.Count - 1; i >= 0; i--)
                {
                    // Each run is a half-open [start, end) span of whole paragraphs in document
                    // positions.
                    int start = runs[i][0], end = runs[i][1];
                    try
                    {
                        StyleCode(doc, Com.Call(doc, "Range", start, end));
                        // At document start there is no paragraph above, so an empty string stands
                        // in and a caption is added.
                        string before = start > 0 ? LineBefore(doc, start) : "";
                        // A caption already above the block is kept, so running the conversion
                        // again does not duplicate captions.
                        if (!DocumentFormatter.ListingCaptionRe.IsMatch(before))
                        {
                            // The number here is provisional; Renumber at the end puts all
                            // captions in document order.
                            string caption = "Листинг " + (i + 1) + " – " + DefaultCaption + "\r";
                            Com.Set(Com.Call(doc, "Range", start, start), "Text", caption);
                            // The range ends one short of the inserted text so it excludes the
                            // caption's paragraph mark.
                            StyleCaption(Com.Call(doc, "Range", start, start + caption.Length - 1));
                            Com.TrySet(Com.Get(Com.Call(doc, "Range", start, start + caption.Length - 1), "ParagraphFormat"), "KeepWithNext", -1);
                        }
                        blocks++;
                    }
                    catch (Exception ex)
                    {
                        // One failing block does not stop the rest; failures are counted and
                        // reported through problem.
                        failed++;
                        PerformanceLogger.Error("листинг", "блок кода " + (i + 1), ex);
                    }
                }
                if (blocks > 0) Renumber(doc);
            }
            finally
            {
                if (undo != null) try { Com.Call(undo, "EndCustomRecord"); } catch { }
            }
            if (failed > 0) problem = (problem != null ? problem + "; " : "") + "не оформлено блоков: " + failed;
            PerformanceLogger.Event("листинг", "код простым текстом: найдено {0}, оформлено {1}{2}", runs.Count, blocks, problem != null ? " — " + problem : "");
            // True only when every found block was formatted and no code was left in tables.
            return failed == 0 && problem == null;
        }

        /// <summary>
        /// Блоки кода простым текстом: [начало, конец) по документу. Код в таблицах не
        /// трогается — о нём говорит problem.
        /// </summary>
        private static List<int[]> FindPastedCode(object doc, out string problem)
        {
            problem = null;
            var runs = new List<int[]>();
            object paragraphs = Com.Get(doc, "Paragraphs");
            int count = Com.GetInt(paragraphs, "Count");
            // These counters are shared with the close delegate, which judges and resets the
            // current run.
            int runStart = -1, runEnd = -1, lines = 0, strong = 0, inTables = 0;
            bool runInTable = false;
            // Example: 4 lines with 3 strong gives 6 > 4 and becomes a block; 4 lines with 2
            // strong gives 4 > 4, which is false, so the run is discarded.
            Action close = delegate
            {
                // Блок — не меньше трёх строк, и больше половины из них явно код.
                if (runStart >= 0 && lines >= 3 && strong * 2 > lines)
                {
                    if (runInTable) inTables++;
                    else runs.Add(new[] { runStart, runEnd });
                }
                runStart = runEnd = -1; lines = strong = 0; runInTable = false;
            };
            // End of the AF_TitlePage bookmark; if it is missing or the lookup fails, it stays 0
            // and no paragraph is excluded.
            int titleEnd = 0;
            try
            {
                object marks = Com.Get(doc, "Bookmarks");
                if (Convert.ToBoolean(Com.Call(marks, "Exists", "AF_TitlePage")))
                    titleEnd = Com.GetInt(Com.Get(Com.Call(marks, "Item", "AF_TitlePage"), "Range"), "End");
            }
            catch { }
            for (int i = 1; i <= count; i++)
            {
                object range = Com.Get(Com.Call(paragraphs, "Item", i), "Range");
                int start = Com.GetInt(range, "Start"), end = Com.GetInt(range, "End");
                string text = (Com.GetString(range, "Text") ?? "").TrimEnd('\r', '\a');
                // Title page paragraphs end any open run and are never treated as code.
                if (start < titleEnd) { close(); continue; }
                // Пустая строка внутри кода — часть листинга, если дальше снова код.
                if (text.Trim().Length == 0) continue;
                // Paragraphs already in the listing style or a monospace font score 0 and break
                // the run, so formatted code is not converted twice.
                bool mono = DocumentFormatter.IsListingStyle(range) || IsMonospace(Com.GetString(Com.Get(range, "Font"), "Name"));
                int score = mono ? 0 : CodeScore(text);
                if (score == 0) { close(); continue; }
                if (runStart < 0) runStart = start;
                runEnd = end;
                lines++;
                if (score == 2) strong++;
                // One table paragraph marks the whole run, which is then counted in inTables
                // instead of being returned.
                if (Convert.ToBoolean(Com.Get(range, "Information", 12))) runInTable = true;
            }
            // Closes a run that reaches the end of the document.
            close();
            if (inTables > 0) problem = "код в таблице (" + inTables + ") — оформите его сами";
            return runs;
        }

        /// <summary>0 — не код, 1 — похоже на код, 2 — явно код.</summary>
        internal static int CodeScore(string line)
        {
            string t = (line ?? "").Trim();
            // Lines longer than 220 characters are treated as prose.
            if (t.Length == 0 || t.Length > 220) return 0;
            if (DocumentFormatter.LooksLikeProse(t) || DocumentFormatter.CaptionRe.IsMatch(t) || DocumentFormatter.ListingCaptionRe.IsMatch(t)) return 0;
            // Обычная фраза: буквы, пробелы и знаки препинания, начало с заглавной буквы.
            if (Regex.IsMatch(t, @"^[А-ЯЁ][^;{}=<>\[\]#\\|&*`$^~]*[.!?:]?$") && !Keyword.IsMatch(t)) return 0;
            bool ends = CodeEnding.IsMatch(t), keyword = Keyword.IsMatch(line);
            // Точка с запятой в конце пункта перечня — знак прозы, а не кода: пункт без других
            // знаков кода кодом не считается.
            if (!keyword && ProseListItem.IsMatch(t) && !DocumentFormatter.CodeSigns.IsMatch(t.TrimEnd(';', ',', '.', ' '))) return 0;
            if (keyword || (ends && DocumentFormatter.CodeSigns.IsMatch(t))) return 2;
            // Comment-like openers score only 1; "#" followed by a space is excluded.
            if (t.StartsWith("//") || t.StartsWith("/*") || t.StartsWith("*") || (t.StartsWith("#") && !t.StartsWith("# ")) || t.StartsWith("--")) return 1;
            // Two code signs are enough for 1, unless the line holds three Cyrillic words of four
            // or more letters in a row.
            return DocumentFormatter.CodeSigns.Matches(t).Count >= 2 && !Regex.IsMatch(t, @"[а-яё]{4,}\s+[а-яё]{4,}\s+[а-яё]{4,}") ? 1 : 0;
        }

        /// <summary>
        /// Prefix match ignoring case, so "Courier New" and "Consolas Bold" both count as
        /// monospace.
        /// </summary>
        private static bool IsMonospace(string font)
        {
            return Regex.IsMatch(font ?? "", "^(Courier|Consolas|Lucida Console|Lucida Sans Typewriter|Cascadia|JetBrains Mono|Source Code Pro|Fira (Code|Mono)|DejaVu Sans Mono|Liberation Mono|PT Mono|Menlo|Monaco|Roboto Mono|Ubuntu Mono|Noto Sans Mono|Hack)", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Reads the paragraph holding position start - 1, the one just above the block; callers
        /// must pass start &gt; 0.
        /// </summary>
        private static string LineBefore(object doc, int start)
        {
            object previous = Com.Get(Com.Call(Com.Get(Com.Call(doc, "Range", start - 1, start - 1), "Paragraphs"), "Item", 1), "Range");
            return (Com.GetString(previous, "Text") ?? "").Trim('\r', '\a', ' ');
        }

        /// <summary>Подписей листингов до позиции — номер нового на единицу больше.</summary>
        private static int ListingsBefore(object doc, int position)
        {
            // The text is split at paragraph marks; table-of-contents lines are not counted, so
            // contents entries do not raise the number.
            if (position <= 0) return 0;
            string text = Com.GetString(Com.Call(doc, "Range", 0, position), "Text") ?? "";
            int n = 0;
            foreach (string line in text.Split('\r'))
                if (DocumentFormatter.ListingCaptionRe.IsMatch(line.Trim('\a', '\f', ' ')) && !WordIntegration.IsContentsTextLine(line)) n++;
            return n;
        }

        /// <summary>Номера подписей «Листинг N» по порядку; возвращает число исправленных.</summary>
        private static int Renumber(object doc)
        {
            // number counts captions in document order; changed counts only the captions whose
            // digits were rewritten.
            int changed = 0, number = 0;
            object paragraphs = Com.Get(doc, "Paragraphs");
            int count = Com.GetInt(paragraphs, "Count");
            for (int i = 1; i <= count; i++)
            {
                object range = Com.Get(Com.Call(paragraphs, "Item", i), "Range");
                string text = Com.GetString(range, "Text") ?? "";
                // A dash or end of paragraph must follow the number, so "Листинг 3 показывает" in
                // running text is not treated as a caption.
                Match m = Regex.Match(text, @"^(\s*Листинг\s+)(\d+)(?=\s*(?:[\-—–]|\r|$))");
                if (!m.Success || WordIntegration.IsContentsTextLine(text.TrimEnd('\r'))) continue;
                number++;
                if (m.Groups[2].Value == number.ToString()) continue;
                // Only the digits are replaced, so the rest of the caption keeps its text and
                // formatting.
                int start = Com.GetInt(range, "Start") + m.Groups[2].Index;
                object digits = Com.Call(doc, "Range", start, start + m.Groups[2].Length);
                // Номер полем Word не трогается: его текст не на своей позиции.
                if (Com.GetString(digits, "Text") != m.Groups[2].Value) continue;
                Com.Set(digits, "Text", number.ToString());
                changed++;
            }
            return changed;
        }

        /// <summary>
        /// Only the caption line is styled here; its paragraph mark is left outside the range.
        /// </summary>
        private static void StyleCaption(object range)
        {
            // Обычный стиль абзаца: листинг, вставленный перед заголовком или в его пустую
            // строку, иначе унаследовал бы стиль заголовка и попал бы в содержание.
            Com.TrySet(range, "Style", -1);              // wdStyleNormal
            object format = Com.Get(range, "ParagraphFormat");
            Com.TrySet(format, "Alignment", 0);          // по левому краю
            Com.TrySet(format, "FirstLineIndent", 0f);
            Com.TrySet(format, "LeftIndent", 0f);
            // Six points above separate the caption from the text before it; nothing is added
            // below, keeping it close to the code.
            Com.TrySet(format, "SpaceBefore", 6f);
            Com.TrySet(format, "SpaceAfter", 0f);
            Com.TrySet(format, "OutlineLevel", 10);      // основной текст, не заголовок
            object font = Com.Get(range, "Font");
            Com.TrySet(font, "Bold", 0);
            Com.TrySet(font, "Italic", 0);
        }

        /// <summary>
        /// The range covers the code paragraphs only, without the caption.
        /// </summary>
        private static void StyleCode(object doc, object range)
        {
            // Свой стиль, если документ его знает; иначе — прямое оформление ниже.
            if (!Com.TrySet(range, "Style", StyleName))
            {
                try
                {
                    // If adding the style fails, the failure is logged and the direct formatting
                    // below still gives the same font and spacing.
                    object style = Com.Call(Com.Get(doc, "Styles"), "Add", StyleName, 1);   // wdStyleTypeParagraph
                    Com.TrySet(Com.Get(style, "Font"), "Name", CodeFont);
                    Com.TrySet(Com.Get(style, "Font"), "Size", CodeSize);
                    Com.TrySet(range, "Style", StyleName);
                }
                catch (Exception ex) { PerformanceLogger.Event("листинг", "стиль «{0}» не создан — оформляю напрямую: {1}", StyleName, ex.Message); }
            }
            // Без своего стиля — обычный, а не унаследованный (например, заголовка).
            if (!DocumentFormatter.IsListingStyle(range)) Com.TrySet(range, "Style", -1);
            // Applied even when the style was set, so the code looks the same whatever the
            // document's own style defines.
            object font = Com.Get(range, "Font");
            Com.TrySet(font, "Name", CodeFont);
            Com.TrySet(font, "Size", CodeSize);
            Com.TrySet(font, "Bold", 0);
            Com.TrySet(font, "Italic", 0);
            object format = Com.Get(range, "ParagraphFormat");
            Com.TrySet(format, "Alignment", 0);
            Com.TrySet(format, "FirstLineIndent", 0f);
            Com.TrySet(format, "LeftIndent", 0f);
            Com.TrySet(format, "LineSpacingRule", 0);    // одинарный
            Com.TrySet(format, "SpaceBefore", 0f);
            Com.TrySet(format, "SpaceAfter", 0f);
            Com.TrySet(format, "OutlineLevel", 10);
        }
    }
}
