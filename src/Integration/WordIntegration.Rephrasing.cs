/*
 * Automates a Word document through late-bound COM calls, mostly via the Com helpers and in places
 * through raw reflection. Four helpers tidy a title page between two character offsets.
 * FitTitleOnOnePage and BlankEmptyTitleFields return a shifted end offset, and later work on the
 * same title range must use that value. ExtractDescriptionsAndCaptions collects figure captions
 * and image descriptions with their 1-based paragraph indices. ApplyReplacements later consumes
 * those items, once Accepted and NewText are set on them, and writes them back bottom-up. The
 * remaining methods read and write custom document properties, including the recorded kind of
 * work, under a time-limited message filter.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using WindowCapture.App;

namespace WindowCapture.Integration
{
    public static partial class WordIntegration
    {
        /// <summary>
        /// Resets every paragraph in the from..to range that holds only paragraph marks, form
        /// feeds, spaces or tabs. Each such paragraph gets the body style, outline level 10 (Word's
        /// body-text level), and no page break before or keep-with-next. Any COM failure ends the
        /// whole loop and is only logged.
        /// </summary>
        static void NormalizeEmptyParagraphs(object doc, int from, int to)
        {
            try
            {
                // The Paragraphs collection is 1-based, so the loop runs from 1 to Count
                // inclusive.
                object paragraphs = Com.Get(Com.Call(doc, "Range", from, to), "Paragraphs");
                int count = Com.GetInt(paragraphs, "Count");
                for (int i = 1; i <= count; i++)
                {
                    object paragraph = Com.Call(paragraphs, "Item", i);
                    object range = Com.Get(paragraph, "Range");
                    string text = Com.GetString(range, "Text") ?? "";
                    // A paragraph holding only a manual page break (form feed) also counts as
                    // empty here and is reset.
                    if (text.Trim('\r', '\f', ' ', '\t').Length > 0) continue;
                    // A paragraph whose text looks blank but still carries an inline picture is
                    // left untouched.
                    if (Com.GetInt(Com.Get(range, "InlineShapes"), "Count") > 0) continue;

                    ResetToBodyStyle(range);
                    object format = Com.Get(paragraph, "Format");
                    Com.TrySet(format, "OutlineLevel", 10);
                    Com.TrySet(format, "PageBreakBefore", 0);
                    Com.TrySet(format, "KeepWithNext", 0);
                }
            }
            catch (Exception e) { Log("NormalizeEmptyParagraphs: " + e.Message); }
        }

        /* Пока титульный лист занимает больше одной страницы, удаляет по одному символу
           из самой длинной серии пустых абзацев шаблона (не более 40 проходов).
           Возвращает новый конец титульного листа. */
        static int FitTitleOnOnePage(object doc, int start, int end)
        {
            try
            {
                for (int pass = 0; pass < 40; pass++)
                {
                    // Information(3) is wdActiveEndPageNumber. The code compares the page of the
                    // first title character with the page of the character just before end. For
                    // example, pages 1 and 2 mean the title overflows, so one more character is
                    // trimmed.
                    int firstPage = Com.GetInt(Com.Call(doc, "Range", start, start), "Information", 3);
                    int lastPage = Com.GetInt(Com.Call(doc, "Range", end - 1, end - 1), "Information", 3);
                    if (lastPage <= firstPage) return end;

                    // Paragraphs are re-read on every pass because the previous pass deleted a
                    // character and shifted the offsets.
                    object paragraphs = Com.Get(Com.Call(doc, "Range", start, end), "Paragraphs");
                    int count = Com.GetInt(paragraphs, "Count");
                    // Finds the longest run of consecutive blank paragraphs. bestStart holds the
                    // start offset of that run's first paragraph. The comparison is strict, so
                    // between runs of equal length the earliest one wins. For example, runs of 2
                    // and 3 blank paragraphs choose the run of 3.
                    int bestStart = -1, bestLength = 0, runStart = -1, runLength = 0;
                    for (int i = 1; i <= count; i++)
                    {
                        object range = Com.Get(Com.Call(paragraphs, "Item", i), "Range");
                        string text = Com.GetString(range, "Text") ?? "";
                        // Unlike NormalizeEmptyParagraphs, form feeds are not trimmed here. A
                        // page-break paragraph therefore breaks a run and is never deleted.
                        if (text.Trim('\r', ' ', '\t').Length == 0)
                        {
                            if (runLength == 0) runStart = Com.GetInt(range, "Start");
                            runLength++;
                            if (runLength > bestLength)
                            {
                                bestLength = runLength;
                                bestStart = runStart;
                            }
                        }
                        else runLength = 0;
                    }
                    // With no blank paragraph left, nothing can shrink, so the title keeps its
                    // overflow.
                    if (bestStart < 0) return end;

                    // Deletes exactly one character at the start of the chosen run. That character
                    // is the paragraph mark of an empty paragraph, or a leading space or tab. At
                    // most 40 characters go in total.
                    Com.Call(Com.Call(doc, "Range", bestStart, bestStart + 1), "Delete");
                    // The deleted character lay inside start..end, so the end offset moves back by
                    // one to stay on the same place.
                    end--;
                }
            }
            catch (Exception e) { PerformanceLogger.Error("титульный лист", "подгонка шаблона под страницу", e); }
            // After an exception, the end adjusted so far is returned, so the deletions already
            // made remain counted.
            return end;
        }

        /* Сдвигает последнюю непустую строку титульного листа, если это короткая строка
           с годом, вниз к нижнему полю, увеличивая отступ перед ней, пока она и конец
           титульного листа остаются на той же странице. Иначе возвращает прежний отступ. */
        static void PushTitleFooterDown(object doc, int start, int end)
        {
            try
            {
                object paragraphs = Com.Get(Com.Call(doc, "Range", start, end), "Paragraphs");
                object anchor = null;
                // Walks the paragraphs from the last one upward. The first non-blank paragraph
                // decides everything: if it is longer than 60 characters or has no whole-word year
                // from 1900 to 2099, the method returns without changes.
                for (int i = Com.GetInt(paragraphs, "Count"); i >= 1 && anchor == null; i--)
                {
                    object item = Com.Call(paragraphs, "Item", i);
                    string text = (Com.GetString(Com.Get(item, "Range"), "Text") ?? "").Trim('\r', '\f', ' ', '\t');
                    if (text.Length == 0) continue;
                    if (text.Length > 60 || !Regex.IsMatch(text, @"\b(19|20)\d\d\b")) return;
                    anchor = item;
                }
                // A title range made only of blank paragraphs has no year line to move.
                if (anchor == null) return;
                int yearStart = Com.GetInt(Com.Get(anchor, "Range"), "Start");

                // The footer value is the distance in points from the page top to the bottom
                // margin. For example, a page height of 842 and a bottom margin of 57 give 785.
                float footer = Convert.ToSingle(Com.Get(Com.Get(doc, "PageSetup"), "PageHeight"))
                             - Convert.ToSingle(Com.Get(Com.Get(doc, "PageSetup"), "BottomMargin"));
                object format = Com.Get(anchor, "Format");
                float baseSpace = Convert.ToSingle(Com.Get(format, "SpaceBefore"));

                int titlePage, lastPage;
                float titleTopY, yearY;
                // The code uses Locate's out values as a page number and a vertical position.
                // Nothing moves unless both the title start and the year line are located and sit
                // on the same page.
                if (!Locate(doc, start, out titlePage, out titleTopY) || !Locate(doc, yearStart, out lastPage, out yearY) || lastPage != titlePage) return;

                // Computes the spacing that would bring the year line to 48 pt above the bottom
                // margin. For example, with baseSpace 0, footer 785 and yearY 500, need = 0 + 785
                // − 500 − 48 = 237.
                float need = baseSpace + footer - yearY - 48;
                // Makes up to 8 attempts, lowering need by 16 pt each time (237, 221, …, 125 in
                // the example above). The loop stops early once need no longer exceeds the
                // original spacing.
                for (int tries = 0; tries < 8 && need > baseSpace; tries++, need -= 16)
                {
                    // SpaceBefore is capped at 1500 pt whatever need comes to.
                    Com.TrySet(format, "SpaceBefore", Math.Min(need, 1500));
                    int shiftedPage, afterPage;
                    float shiftedY, afterBaseline;
                    // The first spacing is kept when both the year paragraph and the last title
                    // character still lie on the title page. Otherwise the next, smaller value is
                    // tried.
                    if (Locate(doc, yearStart, out shiftedPage, out shiftedY) && shiftedPage == titlePage && Locate(doc, end - 1, out afterPage, out afterBaseline) && afterPage == titlePage) return;
                }
                // If no attempt kept everything on one page, the original spacing is restored so
                // the layout stays as it was.
                Com.TrySet(format, "SpaceBefore", baseSpace);
            }
            catch (Exception e) { PerformanceLogger.Error("титульный лист", "год шаблона к нижнему полю", e); }
        }

        /* Убирает в титульном листе следы шаблона у незаполненных полей: пустые пары
           ёлочек или кавычек и строки с меткой пустого поля. Возвращает новый конец
           титульного листа. */
        static int BlankEmptyTitleFields(object doc, int start, int end, Dictionary<string, string> values)
        {
            // Gathers the label patterns only for fields whose value is null, empty or whitespace
            // and that have an entry in TitleLabels. A field without a pattern is ignored.
            var emptyLabels = new List<Regex>();
            foreach (var kv in values)
            {
                Regex label;
                if (string.IsNullOrWhiteSpace(kv.Value) && TitleLabels.TryGetValue(kv.Key, out label)) emptyLabels.Add(label);
            }
            // When no field is blank, the document is not touched and end comes back unchanged.
            if (emptyLabels.Count == 0) return end;

            int cleared = 0;
            try
            {
                object paragraphs = Com.Get(Com.Call(doc, "Range", start, end), "Paragraphs");
                int count = Com.GetInt(paragraphs, "Count");
                bool restLabelled = false;
                // Goes bottom-up for two reasons. Text replacements then never shift the offsets
                // of paragraphs still to be visited. Also, restLabelled can carry a result from a
                // paragraph up to the one above it.
                for (int i = count; i >= 1; i--)
                {
                    object range = Com.Get(Com.Call(paragraphs, "Item", i), "Range");
                    // Only trailing paragraph, cell-end and form-feed marks are dropped. The
                    // replacement range later covers just this text, so those marks survive.
                    string text = (Com.GetString(range, "Text") ?? "").TrimEnd('\r', '\a', '\f');
                    // Removes every empty pair of guillemets, straight quotes or typographic
                    // quotes. hadMark becomes true when at least one pair was removed.
                    string rest = text.Replace("«»", "").Replace("\"\"", "").Replace("“”", "").Replace("„“", "");
                    bool hadMark = rest.Length != text.Length;
                    bool labelled = emptyLabels.Exists(delegate(Regex label) { return label.IsMatch(rest); });
                    string replacement = null;
                    // The branches work in order. A line of only empty quotes is blanked. A label
                    // line is blanked if it had empty quotes itself or the line below was a
                    // blanked quote-only line. Otherwise empty quotes are stripped, keeping the
                    // rest without trailing spaces. Finally, an unquoted label line with text is
                    // blanked unless it ends with a colon.
                    if (hadMark && rest.Trim().Length == 0) replacement = "";
                    else if (labelled && (hadMark || restLabelled)) replacement = "";
                    else if (hadMark) replacement = rest.TrimEnd();
                    else if (labelled && rest.Trim().Length > 0 && emptyLabels.Exists(delegate(Regex label) { return label.IsMatch(rest.TrimEnd()); }) && !rest.TrimEnd().EndsWith(":")) replacement = "";
                    // The flag holds only when this paragraph had empty quotes and became blank.
                    // It lets the label line directly above be cleared as well.
                    restLabelled = hadMark && replacement != null && replacement.Trim().Length == 0;
                    // Paragraphs with no decision, or whose replacement equals the current text,
                    // are neither written nor counted.
                    if (replacement == null || replacement == text) continue;

                    int from = Com.GetInt(range, "Start");
                    // Writes over exactly the trimmed text, so the paragraph stays in place as an
                    // empty line instead of being removed.
                    Com.Set(Com.Call(doc, "Range", from, from + text.Length), "Text", replacement);
                    // The end offset shifts by the change in length. For example, blanking a
                    // 12-character line moves end back by 12.
                    end += replacement.Length - text.Length;
                    cleared++;
                }
            }
            catch (Exception e) { PerformanceLogger.Error("титульный лист", "пустые поля шаблона", e); }
            // Logs a summary line only when at least one line was rewritten.
            if (cleared > 0) PerformanceLogger.Event("документ", "титульный лист: убраны следы пустых полей — {0} строк", cleared);
            return end;
        }

        public static bool HasOpenDocuments()
        {
            try
            {
                // A null application result means no open documents. Any exception also yields
                // false.
                object app = GetRunningWordApp();
                if (app == null) return false;
                object docs = app.GetType().InvokeMember("Documents", System.Reflection.BindingFlags.GetProperty, null, app, null);
                int count = (int)docs.GetType().InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, docs, null);
                return count > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Extracts all paragraphs that need rephrasing: image descriptions and captions.
        /// </summary>
        public static List<DocumentTextItem> ExtractDescriptionsAndCaptions(object doc)
        {
            var items = new List<DocumentTextItem>();
            Log("=== ExtractDescriptionsAndCaptions start ===");
            try
            {
                // Goes through raw reflection on the COM object, paragraph by paragraph, from 1 to
                // Count.
                object paragraphs = doc.GetType().InvokeMember("Paragraphs",
                    System.Reflection.BindingFlags.GetProperty, null, doc, null);
                int count = (int)paragraphs.GetType().InvokeMember("Count",
                    System.Reflection.BindingFlags.GetProperty, null, paragraphs, null);

                Log("Total paragraphs: " + count);

                // The pattern is not anchored, so it can match anywhere in the paragraph. It takes
                // the first occurrence of the word, a number, and a hyphen, en dash or em dash
                // followed by optional spaces.
                var captionRegex = new System.Text.RegularExpressions.Regex(@"Рисунок\s+\d+\s*[\-—–]\s*");

                for (int i = 1; i <= count; i++)
                {
                    try
                    {
                        object item = paragraphs.GetType().InvokeMember("Item",
                            System.Reflection.BindingFlags.InvokeMethod, null, paragraphs, new object[] { i });
                        object range = item.GetType().InvokeMember("Range",
                            System.Reflection.BindingFlags.GetProperty, null, item, null);

                        // Skip the title page (page 1)
                        try
                        {
                            // Information(3) reports the page of the range's end. Paragraphs on
                            // page 1 are skipped, and when the check fails the paragraph is
                            // processed anyway.
                            object pageInfo = range.GetType().InvokeMember("Information",
                                System.Reflection.BindingFlags.GetProperty,
                                null, range, new object[] { 3 });
                            int pageNumber = Convert.ToInt32(pageInfo);
                            if (pageNumber <= 1)
                                continue;
                        }
                        catch (Exception pgEx)
                        {
                            Log("Page number check failed for para " + i + ": " + pgEx.Message + " — processing anyway");
                        }

                        string text = (string)range.GetType().InvokeMember("Text",
                            System.Reflection.BindingFlags.GetProperty, null, range, null);

                        if (string.IsNullOrWhiteSpace(text)) continue;
                        // Trimming happens after the whitespace check. A paragraph of only marks
                        // is therefore already skipped before it, and anything under 5 characters
                        // after trimming is dropped.
                        text = text.Trim('\r', '\n', '\a');
                        if (text.Length < 5) continue;

                        // Check for caption pattern "Рисунок N – description"
                        var match = captionRegex.Match(text);
                        if (match.Success)
                        {
                            // The prefix keeps everything up to and including the separator and
                            // its trailing spaces. For example, "Рисунок 3 – Схема сети" splits
                            // into the prefix "Рисунок 3 – " and the rest "Схема сети".
                            string prefix = text.Substring(0, match.Index + match.Length);
                            string rest = text.Substring(match.Index + match.Length).Trim();

                            // Only captions with a description after the separator are rephrased.
                            if (rest.Length > 2)
                            {
                                items.Add(new DocumentTextItem { ParagraphIndex = i, OriginalText = text, TextToRephrase = rest, IsCaption = true, CaptionPrefix = prefix });
                                Log("Found caption [" + i + "]: " + text.Substring(0, Math.Min(80, text.Length)));
                            }
                            // Every paragraph matching the caption pattern stops here, even one
                            // with too short a description, so it is never also taken as a
                            // description.
                            continue;
                        }

                        // Any other paragraph may be an image description:
                        // at least 20 characters and not mentioning a figure.
                        if (text.Length < 20) continue;
                        // Any paragraph that mentions the word at all is excluded from
                        // descriptions, not just captions.
                        if (text.Contains("Рисунок")) continue;

                        // Read formatting: font name, size and alignment
                        string fontName = "";
                        // These defaults are left in place when reading the format fails. That is
                        // why the empty-font fallback below can still accept the paragraph.
                        float fontSize = 0;
                        int alignment = -1;
                        try
                        {
                            object font = range.GetType().InvokeMember("Font",
                                System.Reflection.BindingFlags.GetProperty, null, range, null);
                            object fNameObj = font.GetType().InvokeMember("Name",
                                System.Reflection.BindingFlags.GetProperty, null, font, null);
                            object fSizeObj = font.GetType().InvokeMember("Size",
                                System.Reflection.BindingFlags.GetProperty, null, font, null);
                            object paraFormat = item.GetType().InvokeMember("Format",
                                System.Reflection.BindingFlags.GetProperty, null, item, null);
                            object alignObj = paraFormat.GetType().InvokeMember("Alignment",
                                System.Reflection.BindingFlags.GetProperty, null, paraFormat, null);
                            fontName = fNameObj != null ? fNameObj.ToString() : "";
                            fontSize = Convert.ToSingle(fSizeObj);
                            alignment = Convert.ToInt32(alignObj);
                        }
                        catch (Exception fEx)
                        {
                            Log("Format check failed for para " + i + ": " + fEx.Message);
                        }

                        Log("Para [" + i + "] font='" + fontName + "' size=" + fontSize
                            + " align=" + alignment + " len=" + text.Length
                            + " text='" + text.Substring(0, Math.Min(50, text.Length)) + "'");

                        // Description criteria:
                        // 1. At least 20 characters
                        // 2. Font is Times New Roman (contains "Times")
                        // 3. Font size is 12-15pt
                        // 4. Alignment is Justify(3) or Left(0) — NOT Center(1)
                        bool isDescription = false;
                        if (text.Length >= 20)
                        {
                            // Alignment 0 is left and 3 is justified, the values named in the
                            // criteria above.
                            if (fontName.Contains("Times") && fontSize >= 12 && fontSize <= 15 && (alignment == 3 || alignment == 0))
                            {
                                isDescription = true;
                            }
                            // Fallback for mixed formatting (fontSize > 100 means varying font per char)
                            else if (fontSize > 100 && alignment != 1 && text.Length >= 40)
                            {
                                isDescription = true;
                                Log("Para [" + i + "] accepted via fallback (mixed formatting)");
                            }
                            // Additional fallback: if font info is empty (object model issue),
                            // accept any paragraph of at least 40 characters
                            else if (fontName == "" && text.Length >= 40)
                            {
                                isDescription = true;
                                Log("Para [" + i + "] accepted via fallback (no format info)");
                            }
                        }

                        if (isDescription)
                        {
                            // For descriptions, the whole trimmed text is rephrased and there is
                            // no prefix. ParagraphIndex is the 1-based index that
                            // ApplyReplacements reuses.
                            items.Add(new DocumentTextItem { ParagraphIndex = i, OriginalText = text, TextToRephrase = text, IsCaption = false, CaptionPrefix = null });
                            Log("Found description [" + i + "]: " + text.Substring(0, Math.Min(60, text.Length)));
                        }
                    }
                    catch (Exception exInner)
                    {
                        // A failure on one paragraph is logged, and the scan goes on with the next
                        // one.
                        Log("Error processing paragraph " + i + ": " + exInner.Message);
                    }
                }

                Log("Total items found: " + items.Count);
            }
            catch (Exception ex)
            {
                Log("ExtractDescriptionsAndCaptions error: " + ex.Message);
            }
            // When the outer part fails, whatever was collected before the failure is returned,
            // possibly an empty list.
            return items;
        }

        /// <summary>
        /// Applies accepted replacements and formats new descriptions: Times New Roman 14 pt, justified, black, 1.5 spacing, 1.25 cm first-line indent.
        /// For captions, preserves the caption prefix and replaces the description.
        /// Processes bottom-up to keep paragraph indices stable.
        /// </summary>
        public static int ApplyReplacements(object doc, List<DocumentTextItem> items)
        {
            Log("=== ApplyReplacements start ===");
            int count = 0;
            // Sort by paragraph index descending (bottom-up)
            var sorted = new List<DocumentTextItem>(items);
            // Sorts a copy, so the caller's list keeps its order.
            sorted.Sort(delegate(DocumentTextItem a, DocumentTextItem b)
            {
                return b.ParagraphIndex.CompareTo(a.ParagraphIndex);
            });

            object paragraphs = doc.GetType().InvokeMember("Paragraphs", System.Reflection.BindingFlags.GetProperty, null, doc, null);

            foreach (var item in sorted)
            {
                // Items that are not accepted, or that have no new text, are neither written nor
                // counted.
                if (!item.Accepted || string.IsNullOrEmpty(item.NewText)) continue;

                try
                {
                    object para = paragraphs.GetType().InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, paragraphs, new object[] { item.ParagraphIndex });
                    object range = para.GetType().InvokeMember("Range", System.Reflection.BindingFlags.GetProperty, null, para, null);

                    // Skip paragraphs whose text changed since extraction.
                    string currentText = Com.GetString(range, "Text").Trim('\r', '\n', '\a');
                    // Compares ordinally after trimming marks on both sides. An item with no
                    // original text, or whose paragraph now reads differently, is skipped. This
                    // guards against an index that now points at another paragraph.
                    if (item.OriginalText == null || !string.Equals(currentText, item.OriginalText.Trim('\r', '\n', '\a'), StringComparison.Ordinal))
                    {
                        Log("Skipped changed paragraph " + item.ParagraphIndex);
                        continue;
                    }
                    if (item.IsCaption)
                    {
                        // Re-read current paragraph text
                        string currentParaText = (string)range.GetType().InvokeMember(
                            "Text", System.Reflection.BindingFlags.GetProperty, null, range, null);

                        // Find the separator (em dash, en dash or spaced hyphen) that closes the "Рисунок N"
                        string rephraseSep = null;
                        // The separator that occurs earliest in the text wins, so a dash inside
                        // the description never splits the caption.
                        string[] captionSeps = { " — ", GostFigureSeparator, " - " };
                        // The earliest match is tracked by position. prefixLen is only the
                        // separator's start offset and is not used as a length later.
                        int prefixLen = -1;
                        foreach (string candidate in captionSeps)
                        {
                            int at = currentParaText.IndexOf(candidate);
                            if (at >= 0 && (prefixLen < 0 || at < prefixLen)) { prefixLen = at; rephraseSep = candidate; }
                        }
                        if (prefixLen >= 0 && rephraseSep != null)
                        {
                            // Original paragraph end — must NOT include paragraph mark (\r)
                            int origEnd = (int)range.GetType().InvokeMember("End", System.Reflection.BindingFlags.GetProperty, null, range, null);

                            // Search a duplicate of the range for the separator with Find.Execute
                            object dupRange = Com.Get(range, "Duplicate");
                            object find = Com.Get(dupRange, "Find");
                            Com.Call(find, "ClearFormatting");
                            Com.Set(find, "Text", rephraseSep);
                            // With Wrap 0 the search cannot leave the paragraph. A forward search
                            // from its start lands on the first occurrence, the same one chosen
                            // above.
                            Com.Set(find, "Wrap", 0); // wdFindStop — no wrap
                            Com.Set(find, "Forward", true);
                            Com.Set(find, "MatchWildcards", false);
                            bool found = Convert.ToBoolean(Com.Call(find, "Execute"));
                            // If Find cannot locate the separator, the item is dropped silently
                            // and not counted.
                            if (!found) continue;
                            int rangeStart = Com.GetInt(dupRange, "End"); // just past found separator
                            // Replaces from just after the separator to one before the paragraph
                            // end, keeping the caption prefix and the paragraph mark. For example,
                            // Start 100 and End 116 with the separator ending at 112 rewrite
                            // offsets 112 to 115. Captions get no reformatting.
                            var replaceRange = doc.GetType().InvokeMember("Range",
                                System.Reflection.BindingFlags.InvokeMethod, null, doc,
                                new object[] { rangeStart, origEnd - 1 });
                            replaceRange.GetType().InvokeMember("Text",
                                System.Reflection.BindingFlags.SetProperty, null, replaceRange, new object[] { item.NewText });

                            count++;
                            Log("Replaced caption [" + item.ParagraphIndex + "]: " + item.NewText.Substring(0, Math.Min(40, item.NewText.Length)));
                        }
                        else
                        {
                            Log("Could not find dash separator in caption at paragraph " + item.ParagraphIndex);
                        }
                    }
                    else
                    {
                        // Replace description text
                        int start = (int)range.GetType().InvokeMember("Start", System.Reflection.BindingFlags.GetProperty, null, range, null);
                        int origEnd = (int)range.GetType().InvokeMember("End", System.Reflection.BindingFlags.GetProperty, null, range, null);

                        // Covers the paragraph text without its final mark, so the paragraph
                        // itself and its index stay intact.
                        var replaceRange = doc.GetType().InvokeMember("Range",
                            System.Reflection.BindingFlags.InvokeMethod, null, doc,
                            new object[] { start, origEnd - 1 });
                        replaceRange.GetType().InvokeMember("Text",
                            System.Reflection.BindingFlags.SetProperty, null, replaceRange, new object[] { item.NewText });

                        // Format the rewritten description: Times New Roman 14 pt, justified, black, spacing 1.5, indent 1.25 cm
                        // Re-read the paragraph after the text replacement — range offsets changed.
                        object para2 = paragraphs.GetType().InvokeMember("Item",
                            System.Reflection.BindingFlags.InvokeMethod, null, paragraphs, new object[] { item.ParagraphIndex });
                        object range2 = para2.GetType().InvokeMember("Range",
                            System.Reflection.BindingFlags.GetProperty, null, para2, null);

                        // Set TNR 14pt on the whole paragraph range
                        object font = range2.GetType().InvokeMember("Font",
                            System.Reflection.BindingFlags.GetProperty, null, range2, null);
                        font.GetType().InvokeMember("Name",
                            System.Reflection.BindingFlags.SetProperty, null, font, new object[] { "Times New Roman" });
                        font.GetType().InvokeMember("Size",
                            System.Reflection.BindingFlags.SetProperty, null, font, new object[] { (float)14 });
                        // Colour 0 is RGB black.
                        font.GetType().InvokeMember("Color",
                            System.Reflection.BindingFlags.SetProperty, null, font, new object[] { 0 }); // black

                        // Set paragraph format to match figure description style (Figure_text)
                        object pf = para2.GetType().InvokeMember("Format",
                            System.Reflection.BindingFlags.GetProperty, null, para2, null);
                        pf.GetType().InvokeMember("Alignment",
                            System.Reflection.BindingFlags.SetProperty, null, pf, new object[] { 3 }); // wdAlignParagraphJustify
                        pf.GetType().InvokeMember("LineSpacingRule",
                            System.Reflection.BindingFlags.SetProperty, null, pf, new object[] { 5 }); // wdLineSpaceMultiple
                        pf.GetType().InvokeMember("LineSpacing",
                            System.Reflection.BindingFlags.SetProperty, null, pf, new object[] { (float)18 }); // 18 pt = 1.5 lines
                        pf.GetType().InvokeMember("FirstLineIndent",
                            System.Reflection.BindingFlags.SetProperty, null, pf, new object[] { (float)35.4 }); // 1.25 cm = 35.4 pt

                        // The count includes only items whose text was actually written.
                        count++;
                        Log("Replaced description [" + item.ParagraphIndex + "]: " + item.NewText.Substring(0, Math.Min(40, item.NewText.Length)));
                    }
                }
                catch (Exception ex)
                {
                    Log("Error replacing paragraph " + item.ParagraphIndex + ": " + ex.Message);
                }
            }

            Log("Total replaced: " + count);
            return count;
        }

        /// <summary>
        /// Reads a string property from the document's custom document properties.
        /// Returns null when the property does not exist or the document is gone.
        /// </summary>
        public static string ReadDocProperty(object doc, string name)
        {
            if (doc == null || string.IsNullOrEmpty(name)) return null;
            try
            {
                // The using block wraps every property call, so the filter is disposed on each
                // return and on an exception.
                using (Native.OleMessageFilter.Impatient(1500))
                {
                object props = Com.Get(doc, "CustomDocumentProperties");
                int count = Com.GetInt(props, "Count");
                for (int i = 1; i <= count; i++)
                {
                    object prop = Com.Get(props, "Item", i);
                    // Names match case-insensitively, and the first match wins.
                    if (!string.Equals(Com.GetString(prop, "Name"), name, StringComparison.OrdinalIgnoreCase)) continue;
                    object value = Com.Get(prop, "Value");
                    // An existing property with a null value yields an empty string. A missing
                    // property yields null, so callers can tell the two apart.
                    return value == null ? "" : value.ToString();
                }
                return null;
                }
            }
            catch (Exception e)
            {
                // A disconnection error also triggers Forget. For the caller, every failure looks
                // like a missing property.
                if (IsDisconnected(e)) Forget();
                PerformanceLogger.Event("тип работы", "свойство «{0}» не прочитано: {1}", name, Short(e));
                return null;
            }
        }

        /// <summary>
        /// Writes a string property into the document's custom properties: the existing
        /// string property when the document already has it, a new one otherwise.
        /// Waits for Word's answer within a time limit.
        /// </summary>
        public static bool WriteDocProperty(object doc, string name, string value)
        {
            if (doc == null || string.IsNullOrEmpty(name)) return false;
            try
            {
                using (Native.OleMessageFilter.Impatient(3000))
                {
                object props = Com.Get(doc, "CustomDocumentProperties");
                int count = Com.GetInt(props, "Count");
                for (int i = 1; i <= count; i++)
                {
                    object prop = Com.Get(props, "Item", i);
                    if (!string.Equals(Com.GetString(prop, "Name"), name, StringComparison.OrdinalIgnoreCase)) continue;
                    if (Com.GetInt(prop, "Type") == 4) // msoPropertyTypeString
                    {
                        // A null value is stored as an empty string.
                        Com.Set(prop, "Value", value ?? "");
                        LastConnectError = null;
                        return true;
                    }
                    // A property of that name but another type is deleted, then re-added below as
                    // a string.
                    Com.Call(prop, "Delete");
                    break;
                }
                // The arguments are the name, no link to content, string type and the value.
                Com.Call(props, "Add", name, false, 4, value ?? "");
                // Success clears LastConnectError, so a message from an earlier failure is not
                // shown again.
                LastConnectError = null;
                return true;
                }
            }
            catch (Exception e)
            {
                if (IsDisconnected(e)) Forget();
                // The user-facing message differs between a lost Word connection and any other
                // refusal.
                LastConnectError = IsDisconnected(e)
                    ? "Word перезапускался, и связь с ним потеряна. Повторите — программа подключится заново."
                    : "Word не дал записать сведения в документ: " + e.Message;
                PerformanceLogger.Event("тип работы", "свойство «{0}» не записано: {1}", name, Short(e));
                return false;
            }
        }

        /// <summary>
        /// Reads the recorded kind of work from the report's document properties.
        /// Null when the report was never filled, or the kind is unknown.
        /// </summary>
        public static Models.WorkKind ReadWorkKind(object doc)
        {
            // The property name must stay the same as in WriteWorkKind, or a recorded kind will
            // not be found.
            return Models.WorkKinds.FromCode(ReadDocProperty(doc, "AutoformatWorkKind"));
        }

        /// <summary>
        /// Records the kind of work next to the report, so that its reopening can
        /// show the same program again.
        /// </summary>
        public static bool WriteWorkKind(object doc, Models.WorkKind kind)
        {
            string code = Models.WorkKinds.Code(kind);
            // A kind without a code is refused before Word is contacted.
            if (string.IsNullOrEmpty(code)) return false;
            bool ok = WriteDocProperty(doc, "AutoformatWorkKind", code);
            PerformanceLogger.Event("тип работы", ok ? "записан в свойство документа: {0}" : "в свойство документа не записан: {0}", code);
            return ok;
        }

        /// <summary>
        /// Plain text at the start of the report, for guessing the kind of work:
        /// at most the given number of characters, paragraph and cell marks turned
        /// into newlines. Null when the document cannot be read.
        /// </summary>
        public static string GetDocumentStart(object doc, int chars)
        {
            if (doc == null || chars <= 0) return null;
            try
            {
                using (Native.OleMessageFilter.Impatient(1500))
                {
                // The range end is clamped to the content end. For example, chars 2000 on an
                // 800-character document reads 0..800.
                int end = Com.GetInt(Com.Get(doc, "Content"), "End");
                string text = Com.GetString(Com.Call(doc, "Range", 0, Math.Min(end, chars)), "Text");
                // A document with no text gives an empty string, while null is kept for read
                // failures.
                if (string.IsNullOrEmpty(text)) return "";
                // Both paragraph marks and table cell-end marks become newlines.
                return text.Replace('\r', '\n').Replace('\a', '\n');
                }
            }
            catch (Exception e)
            {
                if (IsDisconnected(e)) Forget();
                PerformanceLogger.Event("тип работы", "начало документа не прочитано: {0}", Short(e));
                return null;
            }
        }

        /// <summary>
        /// The heading of the work's closing section in upper case: ВЫВОД for a
        /// laboratory work, otherwise the kind's conclusion title.
        /// </summary>
        public static string ConclusionHeading(Models.WorkKind kind)
        {
            // Only the non-lab heading passes through an invariant upper-casing. The lab heading
            // is already a literal in capitals.
            return kind == Models.WorkKind.Lab ? "ВЫВОД" : Models.WorkKinds.ConclusionTitle(kind).ToUpperInvariant();
        }
    }
}
