/*
 * Works out where report pictures go in an open Word document and fits them to the page, using COM
 * calls made through Com. An insertion place comes from the live selection (SelectionEndIn,
 * checked by InMainStory) or from a paragraph that OpenParagraphBefore opens before a heading,
 * stepping around manual breaks found by ManualPageBreakBefore and SplitTrailingBreak.
 * RestoreConclusionMark then shifts the conclusion bookmark by however much the document grew.
 * After a picture is inserted, FitReportPicture scales it to the space left on the page. When
 * PullBlocks is set, it then runs the layout passes in order: drop an unneeded break, stretch
 * pictures on a finished page, give a tall picture its own page, and shrink a picture until its
 * caption rejoins it. Many helpers catch their own failures, log them and return -1, 0, null or
 * false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WindowCapture.Core;

namespace WindowCapture.Integration
{
    /// <summary>
    /// Работа напрямую с запущенным Microsoft Word (через COM-автоматизацию).
    /// </summary>
    public static partial class WordIntegration
    {
        /// <summary>
        /// True only when the paragraph's whole range reports Bold equal to WdBool.True; any other
        /// value, such as one returned for mixed formatting, or a failed COM read gives false.
        /// </summary>
        static bool WholeBold(object paragraph) {
            try {
                return Convert.ToInt32(Com.Get(Com.Get(Com.Get(paragraph, "Range"), "Font"), "Bold")) == WdBool.True;
            } catch (Exception ex) {
                Log("WholeBold: " + ex.Message);
                return false;
            }
        }

        static bool IsQuestionsHeadingText(string line) {
            // Trailing dots and colons are stripped first, so "Контрольные вопросы:" and "Ответы
            // на контрольные вопросы." both match; the anchors require the whole cleaned line to
            // be one of the two phrases, ignoring case.
            string text = CleanLine(line).TrimEnd('.', ':').Trim();
            return System.Text.RegularExpressions.Regex.IsMatch(text,
                @"^(?:Ответы\s+на\s+)?контрольные\s+вопросы$|^Вопросы\s+для\s+самопроверки$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Конец выделения (= начало курсора), если выделение живо и в открытом документе;
        /// иначе -1.
        /// </summary>
        static int SelectionEndIn(object doc, object appSelection) {
            // The outer try turns any COM failure, including a stale selection, into -1, which
            // callers treat as "no cursor".
            try {
                // сначала выделение окна самого документа
                object sel = null;
                try {
                    // The document's own window is tried first because the application-wide
                    // selection may belong to a different window.
                    sel = Com.Get(Com.Get(doc, "ActiveWindow"), "Selection");
                } catch { /* окно документа недоступно */ }
                if (sel == null) sel = appSelection;      // не вышло — приложенный, как было
                if (sel == null) return -1;
                // Paths are compared ignoring case; if the selection lies in another document, its
                // position means nothing here.
                if (!string.Equals(Com.GetString(Com.Get(Com.Get(sel, "Range"), "Document"), "FullName"),
                        Com.GetString(doc, "FullName"), StringComparison.OrdinalIgnoreCase)) return -1;   // чужое окно
                // выделение в сноске, колонтитуле или надписи — позиция не той истории;
                // сравнивать позиции историй нельзя
                if (!InMainStory(sel, "курсор за выводом")) return -1;
                // End rather than Start is used, so with a non-empty selection the insertion goes
                // after the selected text.
                return Com.GetInt(sel, "End");
            } catch (Exception ex) {
                Log("SelectionEndIn: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Курсор стоит в основном тексте (история 1 — wdMainTextStory)?
        /// Иначе решение идёт так, будто курсора нет.
        /// </summary>
        static bool InMainStory(object selection, string what) {
            int story;
            try {
                // StoryType is read once; a read failure counts the same as a non-main story, so
                // the caller falls back to the case where no cursor is set.
                story = Com.GetInt(selection, "StoryType");
            } catch (Exception ex) {
                // историю не прочитали — место по курсору не задаётся
                WindowCapture.App.PerformanceLogger.Event("word",
                    "{0}: история выделения не прочитана ({1}) — курсор места не задаёт", what, ex.Message);
                return false;
            }
            // Only the main text story passes; the caller's label in what just tags the log entry.
            if (story == WdStory.MainText) return true;
            WindowCapture.App.PerformanceLogger.Event("word",
                "{0}: курсор не в основном тексте (история {1}: колонтитул, сноска или надпись) — место не задаёт", what, story);
            return false;
        }

        /// <summary>
        /// Short form that always asks for a page break before the heading.
        /// </summary>
        static object OpenParagraphBefore(object doc, int anchor) {
            return OpenParagraphBefore(doc, anchor, true);
        }

        /// <summary>
        /// Открыт абзац для вставки перед заголовком.
        /// headingBreak — заголовку задаётся разрыв страницы перед ним; иначе ручной
        /// разрыв перед заголовком обходится, а заголовку возвращается прежний PageBreakBefore.
        /// </summary>
        static object OpenParagraphBefore(object doc, int anchor, bool headingBreak) {
            // At anchor 0 there is no earlier paragraph, so a new paragraph is always inserted.
            if (anchor > 0) {
                // A collapsed range one character before the anchor lands in the paragraph just
                // above the heading.
                object previous = Com.Get(Com.Call(doc, "Range", anchor - 1, anchor - 1), "Paragraphs");
                object prev = Com.Get(Com.Call(previous, "Item", 1), "Range");
                int prevStart = Com.GetInt(prev, "Start");
                // разрыв страницы перед заголовком — рисунок встаёт до него
                if (!headingBreak) {
                    // Only when the heading gets no break of its own: a manual break before it is
                    // found and the opening is made before that break instead, so the picture
                    // stays on the chapter's page.
                    int brk = ManualPageBreakBefore(doc, prev, prevStart);
                    if (brk >= 0 && brk < anchor) {
                        WindowCapture.App.PerformanceLogger.Event("word",
                            "перед заголовком разрыв страницы — рисунок встаёт до него, на странице главы ({0})", brk);
                        // The recursion is bounded because brk is strictly less than anchor, so
                        // each call moves toward the start of the document.
                        return OpenParagraphBefore(doc, brk, false);
                    }
                }
                // An existing empty paragraph with no pictures is reused instead of inserting a
                // new one, unless it lies in the table of contents.
                if (Com.GetString(prev, "Text") == "\r"
                        && Com.GetInt(Com.Get(prev, "InlineShapes"), "Count") == 0
                        && !InsideTableOfContents(doc, prev)) {
                    NormalizeEmptyParagraphs(doc, prevStart, anchor);
                    // The returned range is collapsed at the start of the reused empty paragraph.
                    return Com.Call(doc, "Range", prevStart, prevStart);
                }
            }
            // int.MinValue marks "not read", which is different from any value Word might return.
            int savedPageBreak = int.MinValue;
            if (!headingBreak) {
                // разрыв заголовка запоминаем, чтобы вернуть его заголовку после вставки
                try {
                    // Read before the insertion, while the heading still starts at anchor.
                    savedPageBreak = Com.GetInt(Com.Get(Com.Call(doc, "Range", anchor, anchor), "ParagraphFormat"), "PageBreakBefore");
                } catch (Exception ex) {
                    Log("OpenParagraphBefore, разрыв заголовка: " + ex.Message);
                }
            }
            // After this call the new empty paragraph starts at anchor and the heading starts at
            // anchor + 1, which is why the format below is read at anchor + 1.
            Com.Call(Com.Call(doc, "Range", anchor, anchor), "InsertParagraphBefore");
            NormalizeEmptyParagraphs(doc, anchor, anchor + 1);
            object format = Com.Get(Com.Call(doc, "Range", anchor + 1, anchor + 1), "ParagraphFormat");
            if (headingBreak) {
                // PageBreakBefore -1 — задан явно, не через стиль
                Com.TrySet(format, "PageBreakBefore", WdBool.True);
            } else if (savedPageBreak != int.MinValue) {
                // The heading gets back exactly the value it had before the insertion, whether or
                // not a break was set.
                Com.TrySet(format, "PageBreakBefore", savedPageBreak);
            }
            // The caller receives a collapsed range at the start of the new empty paragraph.
            return Com.Call(doc, "Range", anchor, anchor);
        }

        /// <summary>
        /// Позиция ручного разрыва страницы в абзаце перед заголовком (или в абзаце перед
        /// пустым абзацем); -1 — разрыва нет. prevStart — начало этого абзаца.
        /// </summary>
        static int ManualPageBreakBefore(object doc, object prev, int prevStart) {
            try {
                // A null Text is treated as empty, which leads to -1 below.
                string text = Com.GetString(prev, "Text") ?? "";
                // абзац из одного разрыва
                if (text.Trim('\r') == "\f") return prevStart;
                // A break at the end of a paragraph that also has text is split off first; this
                // changes the document.
                int fromThis = SplitTrailingBreak(doc, prev, text);
                if (fromThis >= 0) return fromThis;
                // пустой абзац без рисунков — разрыв ищется в абзаце перед ним
                if (text != "\r" || prevStart <= 0
                        || Com.GetInt(Com.Get(prev, "InlineShapes"), "Count") > 0) return -1;
                object beforePrev = Com.Get(Com.Call(doc, "Range", prevStart - 1, prevStart - 1), "Paragraphs");
                object b = Com.Get(Com.Call(beforePrev, "Item", 1), "Range");
                string t = Com.GetString(b, "Text") ?? "";
                if (t.Trim('\r') == "\f") return Com.GetInt(b, "Start");
                return SplitTrailingBreak(doc, b, t);
            } catch (Exception ex) {
                Log("ManualPageBreakBefore: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Отделяет разрыв, замыкающий абзац с текстом, в свой абзац; возвращает позицию
        /// разрыва после этого, либо -1 (разрыва в конце нет).
        /// </summary>
        static int SplitTrailingBreak(object doc, object range, string text) {
            // The null check here applies only to trimmed; the later text.Length assumes text is
            // not null, and callers pass a non-null string.
            string trimmed = (text ?? "").TrimEnd('\r');
            // Rejects text shorter than two characters, text whose last character before the
            // paragraph marks is not "\f", and text made only of breaks, spaces and tabs; those
            // cases are handled elsewhere or have no text to split from.
            if (trimmed.Length < 2 || trimmed[trimmed.Length - 1] != '\f'
                || trimmed.Trim('\u000C', ' ', '\t').Length == 0) return -1;
            // Example: text "abc\f\r" in a range 100..105 trims to "abc\f", so breakAt = 105 - 1 -
            // 1 = 103, the position of the "\f".
            int breakAt = Com.GetInt(range, "End") - 1 - (text.Length - trimmed.Length);
            // The computed position is checked against the real character, because fields or
            // hidden content can make range offsets differ from string offsets; on a mismatch
            // nothing is changed.
            if (breakAt <= Com.GetInt(range, "Start")
                || Com.GetString(Com.Call(doc, "Range", breakAt, breakAt + 1), "Text") != "\f") {
                WindowCapture.App.PerformanceLogger.Event("word", "разрыв в конце абзаца не найден по позиции {0} — место перед заголовком, как было", breakAt);
                return -1;
            }
            // Inserting "\r" before the break ends the text paragraph there, so the break moves
            // one position right into its own paragraph: in the example it is now at 104, which is
            // returned.
            Com.Call(Com.Call(doc, "Range", breakAt, breakAt), "InsertBefore", "\r");
            WindowCapture.App.PerformanceLogger.Event("word", "абзац перед заголовком кончается разрывом (раздела или страницы) — разрыв отделён своим абзацем ({0})", breakAt + 1);
            return breakAt + 1;
        }

        /// <summary>
        /// Возвращает закладку вывода на его заголовок после вставки: лишние пустые абзацы
        /// перед заголовком снимаются, заголовку задаётся разрыв страницы перед ним.
        /// </summary>
        static void RestoreConclusionMark(object doc, int start, int end, int lengthBefore) {
            try {
                // grew is how many characters the insertion added before the bookmark's old place;
                // start and end are shifted by that amount, which assumes every added character
                // lies before the heading.
                int grew = Com.GetInt(Com.Get(doc, "Content"), "End") - lengthBefore;
                int s = start + grew;
                int e = end + grew;
                int up = 0;
                // Walks back over at most 8 empty paragraphs and stops at the document start (s >
                // 1).
                while (up < 8 && s > 1) {
                    object p = Com.Get(Com.Call(doc, "Range", s - 1, s - 1), "Paragraphs");
                    object pr = Com.Get(Com.Call(p, "Item", 1), "Range");
                    int prStart = Com.GetInt(pr, "Start");
                    // Stops as soon as the paragraph just above the heading is not empty.
                    if (prStart < 1 || Com.GetString(pr, "Text") != "\r") break;
                    object pb = Com.Get(Com.Call(doc, "Range", prStart - 1, prStart - 1), "Paragraphs");
                    object pbr = Com.Get(Com.Call(pb, "Item", 1), "Range");
                    // An empty paragraph is deleted only when the one above it is also empty and
                    // has no pictures, so a run of blanks shrinks to one and a blank under a
                    // picture is kept.
                    if (Com.GetString(pbr, "Text") != "\r" || Com.GetInt(Com.Get(pbr, "InlineShapes"), "Count") > 0) break;
                    // Deleting the one-character paragraph mark pulls the heading up by one, hence
                    // s and e are decremented together.
                    Com.Call(Com.Call(doc, "Range", prStart, prStart + 1), "Delete");
                    s--; e--; up++;
                }
                if (s > 0) NormalizeEmptyParagraphs(doc, s - 1, s);
                object h = Com.Get(Com.Call(doc, "Range", s, s), "Paragraphs");
                object hr = Com.Get(Com.Call(h, "Item", 1), "Range");
                // A mismatch is only logged; the bookmark is still added so it is not lost.
                if (!IsSectionHeading(Com.GetString(hr, "Text"), false)) {
                    WindowCapture.App.PerformanceLogger.Event("word",
                        "после вставки на месте вывода не его заголовок — закладка всё равно возвращена на {0}..{1}", s, e);
                }
                object marks = Com.Get(doc, "Bookmarks");
                // Adding a bookmark under an existing name moves it to the new range.
                Com.Call(marks, "Add", ConclusionBookmark, Com.Call(doc, "Range", s, e));
                // The heading's break is set directly on its paragraph format, after the blanks
                // above it were removed.
                Com.TrySet(Com.Get(hr, "ParagraphFormat"), "PageBreakBefore", WdBool.True);
            } catch (Exception ex) {
                WindowCapture.App.PerformanceLogger.Error("word", "возврат закладки вывода", ex);
            }
        }

        /// <summary>
        /// Номер будущего рисунка: по месту вставки (курсор или место перед выводом) —
        /// число рисунков до него плюс один, иначе следующий номер по документу.
        /// </summary>
        public static int NextFigureNumber() {
            // Any failure, and no chosen document, give 1.
            try {
                if (selectedDocument == null || selectedDocument.DocumentObject == null) return 1;
                object active = selectedDocument.DocumentObject;
                // The cursor position has priority; the spot before the conclusion heading is used
                // only when there is no usable cursor and the conclusion bookmark does not exist
                // yet.
                int start = CursorInsertionPoint(active, null);
                if (start < 0 && !Convert.ToBoolean(Com.Call(Com.Get(active, "Bookmarks"), "Exists", ConclusionBookmark))) {
                    start = PlaceBeforeConclusionHeading(active, null);
                }
                // Example: a cursor at position 5000 with three pictures before it gives figure 4;
                // if the count fails (-1) the document-wide next number is used.
                if (start >= 0) {
                    int before = FiguresBefore(active, start);
                    if (before >= 0) return before + 1;
                }
                return GetNextFigureNumber(active);
            } catch { return 1; }
        }

        static void FitReportPicture(object doc, object shape, int descriptionStart, object caption,
            bool tall, int breakAt) {
            // Page setup is read at the picture's own range so that its section's margins apply.
            object range = Com.Get(shape, "Range");
            object page = Com.Get(range, "PageSetup");
            float textHeight = Convert.ToSingle(Com.Get(page, "PageHeight"))
                - Convert.ToSingle(Com.Get(page, "TopMargin"))
                - Convert.ToSingle(Com.Get(page, "BottomMargin"));
            int topStart = Com.GetInt(range, "Start");
            // The text between the description start and the picture is measured with
            // ComputeStatistics; when the picture is not after descriptionStart the count is 0.
            int lines = topStart <= descriptionStart ? 0
                : Convert.ToInt32(Com.Call(Com.Call(doc, "Range", descriptionStart, topStart), "ComputeStatistics", 1));
            int captionLines = caption == null ? 0 : Convert.ToInt32(Com.Call(caption, "ComputeStatistics", 1));
            // Example: an A4 page (842 pt high) with 56.7 pt margins gives textHeight 728.6; 2
            // description lines and a 1-line caption reserve 2*25 + 15 + 30 = 95 pt.
            float reserved = lines * 25f + captionLines * 15f + 30f;   // описание + интервал + подпись
            // In the example a non-tall picture gets 728.6 / 2 - 95 = 269.3 pt, so a 400 pt high
            // picture is scaled by 0.673; a tall one gets 633.6 pt.
            float available = tall ? textHeight - reserved
                : textHeight / 2f - reserved;     // половина страницы
            // If half a page leaves less than 84 pt, the whole text height is used instead, so a
            // long description does not squeeze the picture to nothing.
            if (available < 84f) available = textHeight - reserved;
            float height = Convert.ToSingle(Com.Get(shape, "Height"));
            float width = Convert.ToSingle(Com.Get(shape, "Width"));
            // The scale is never above 1, so this step only shrinks; the 60 pt floor keeps a
            // picture from becoming tiny even when available is smaller or negative.
            float scale = Math.Min(1f, Math.Max(60f, available) / height);
            if (scale < 1f) {
                Com.Set(shape, "Width", width * scale);
                Com.Set(shape, "Height", height * scale);
            }
            // All the later passes move or resize pictures and page breaks, and run only when
            // PullBlocks is set.
            if (!PullBlocks) return;
            if (!tall) {
                // Each pass has its own try, so a failing pass is logged and the rest still run;
                // the order matters because the caption check runs last and can undo part of a
                // stretch.
                try { using (WindowCapture.App.PerformanceLogger.Time("вставка", "  подгонка: подтянуть на прошлую страницу")) PullOntoPreviousPage(doc, shape, descriptionStart, caption); }
                catch (Exception ex) { Log("PullOntoPreviousPage: " + ex.Message); }
            }
            try { using (WindowCapture.App.PerformanceLogger.Time("вставка", "  подгонка: лишний разрыв")) DropUselessBreak(doc, shape, breakAt); }
            catch (Exception ex) { Log("DropUselessBreak: " + ex.Message); }
            try { using (WindowCapture.App.PerformanceLogger.Time("вставка", "  подгонка: растянуть законченную страницу")) FillFinishedPage(doc, shape, tall); }
            catch (Exception ex) { Log("FillFinishedPage: " + ex.Message); }
            if (tall) {
                try { using (WindowCapture.App.PerformanceLogger.Time("вставка", "  подгонка: своя страница")) FillOwnPage(doc, shape); }
                catch (Exception ex) { Log("FillOwnPage: " + ex.Message); }
            }
            try { using (WindowCapture.App.PerformanceLogger.Time("вставка", "  подгонка: подпись при рисунке")) KeepCaptionWithPicture(doc, shape, caption); }
            catch (Exception ex) { Log("KeepCaptionWithPicture: " + ex.Message); }
        }

        /// <summary>
        /// Рисунки с подписями на законченной странице (этой или предыдущей) растягиваются
        /// до её заполнения — не больше четырёх.
        /// </summary>
        static void FillFinishedPage(object doc, object shape, bool tall) {
            int page, previousPage;
            float y;
            // Positions are resolved to a page and a vertical offset by Locate; if either picture
            // cannot be located, nothing is stretched.
            if (!Locate(doc, Com.GetInt(Com.Get(shape, "Range"), "Start"), out page, out y)) return;
            float previousY;
            object previous = PreviousPicture(doc, shape);
            if (previous == null || !Locate(doc, Com.GetInt(Com.Get(previous, "Range"), "Start"), out previousPage, out previousY)) return;
            // вертикальный рисунок на странице с предыдущим не растягивается
            if (tall && previousPage == page) return;
            // The target is the current page when both pictures share it, or the previous page
            // when the earlier picture sits exactly one page back and is therefore on a page that
            // is now finished; any other layout means no stretch.
            int target = previousPage == page ? page
                : previousPage == page - 1 ? page - 1 : 0;
            if (target <= 0) return;
            var shapes = new List<object>();
            object probe = previousPage == page ? shape : previous;
            // Walks back from the last picture on the target page toward the start, stopping at
            // the first picture on another page or after four captioned pictures are collected.
            while (probe != null && shapes.Count < 4) {
                int p;
                float py;
                if (!Locate(doc, Com.GetInt(Com.Get(probe, "Range"), "Start"), out p, out py) || p != target) break;
                // рисунок без подписи в растяжку не берётся
                if (CaptionAfter(probe) != null) shapes.Insert(0, probe);
                probe = PreviousPicture(doc, probe);
            }
            if (shapes.Count == 0) return;
            StretchToPage(doc, shapes, target);
        }

        /// <summary>
        /// Растяжка: сначала оценка по свободному месту (EstimateStretch) и её проверка,
        /// иначе — поиск делением пополам до предела ширины (не больше чем в 4 раза).
        /// </summary>
        static void StretchToPage(object doc, List<object> shapes, int target) {
            // Margins come from the first picture's section, and all pictures in the list share
            // the target page.
            object pageSetup = Com.Get(Com.Get(shapes[0], "Range"), "PageSetup");
            float textWidth = Convert.ToSingle(Com.Get(pageSetup, "PageWidth"))
                - Convert.ToSingle(Com.Get(pageSetup, "LeftMargin")) - Convert.ToSingle(Com.Get(pageSetup, "RightMargin"));
            var widths = shapes.ConvertAll(s => Convert.ToSingle(Com.Get(s, "Width")));
            var heights = shapes.ConvertAll(s => Convert.ToSingle(Com.Get(s, "Height")));
            // Each picture's width cap: the text width, further limited by the snapshot's native
            // size.
            var limits = shapes.ConvertAll(s => WidthLimit(s, textWidth));

            // The last caption marks the end of the block; without one there is nothing to
            // measure.
            object lastCaption = CaptionAfter(shapes[shapes.Count - 1]);
            if (lastCaption == null) return;
            int captionEnd = Com.GetInt(Com.Get(lastCaption, "Range"), "End");
            int documentEnd = Com.GetInt(Com.Get(doc, "Content"), "End");
            // после подписи пустой абзац или пустота до конца документа
            bool blankNext = false;
            // This blank check covers the paragraph after the caption or an empty tail of the
            // document.
            if (captionEnd < documentEnd) {
                object captionParagraph = Com.Get(Com.Call(Com.Get(Com.Call(doc, "Range", captionEnd, captionEnd), "Paragraphs"), "Item", 1), "Range");
                blankNext = Com.GetString(captionParagraph, "Text") == "\r"
                    || Com.GetString(Com.Call(doc, "Range", captionEnd, documentEnd), "Text").Trim().Length == 0;
            }
            int firstShapeAt = Com.GetInt(Com.Get(shapes[0], "Range"), "Start");
            int checks = 0;

            // A scale fits when CaptionEnd for that scale is not past the target page.
            Func<double, bool> fits = scale => CaptionEnd(shapes, textWidth, scale) <= target;
            double upper = 1;
            // upper is the largest ratio of width cap to current width over all pictures, at least
            // 1 and capped at 4 by the next line; example: widths 200 and 300 with caps 450 and
            // 450 give upper 2.25.
            for (int i = 0; i < shapes.Count; i++) upper = Math.Max(upper, limits[i] / widths[i]);
            upper = Math.Min(upper, 4d);
            // With almost no room to grow (1% or less), the layout is left alone.
            if (upper <= 1.01) return;
            double estimate = EstimateStretch(doc, shapes, heights, lastCaption);
            double low = 1d, high = upper;
            bool trusted = false;
            if (estimate > 1.01 && estimate < upper) {
                const double safety = 0.985;   // запас под неточность оценки
                // The estimate is checked at 98.5% of its value; example: estimate 1.244 is tried
                // at about 1.225, and if it fits it is kept and no search runs.
                double probe = estimate * safety;
                if (fits(probe)) { low = probe; trusted = true; } else high = probe;
            }
            if (!trusted) {
                // Without a trusted estimate, the full upper scale is tried first when it has not
                // already been lowered.
                if (high == upper && fits(high)) low = high;
                else {
                    int steps = 0;
                    // Bisection of at most 8 steps between a fitting low and a failing high,
                    // stopping once they are within 1.5% of each other.
                    while (steps++ < 8 && high / low > 1.015) {
                        double middle = (low + high) / 2;
                        if (fits(middle)) low = middle; else high = middle;
                    }
                    // The result is backed off by 0.01, but never below 1.
                    low = Math.Max(1, low - 0.01);
                }
                // The back-off value is checked once more; if even that fails, the block is set
                // back to scale 1.
                if (!fits(low)) { fits(1); return; }   // возврат масштаба
            }
            if (low > 1.01) {
                WindowCapture.App.PerformanceLogger.Event("word", "страница {0}: рисунки ({1} шт.) увеличены в {2:0.00} раза до заполнения страницы; проверок вёрстки {3}, оценка {4:0.00}",
                    target, shapes.Count, low, checks, estimate);
            }
        }

        /// <summary>
        /// Оценка масштаба растяжки по свободному месту между концом последней подписи
        /// и нижним полем; 0 — оценить не удалось.
        /// </summary>
        static double EstimateStretch(object doc, List<object> shapes, List<float> heights, object lastCaption) {
            // The first picture's page setup gives the bottom edge of the text area.
            try {
                object page = Com.Get(Com.Get(shapes[0], "Range"), "PageSetup");
                float bottomLimit = Convert.ToSingle(Com.Get(page, "PageHeight")) - Convert.ToSingle(Com.Get(page, "BottomMargin"));
                int captionEnd = Com.GetInt(Com.Get(lastCaption, "Range"), "End");
                int page1, page2;
                float y1, y2;
                // The position of the caption's last character gives its page and line offset;
                // without it there is no estimate.
                if (!Locate(doc, captionEnd - 1, out page1, out y1)) return 0d;
                float captionBottom;
                // If the position just after the caption is on the same page, its offset plus 24
                // pt is taken as the caption's bottom; otherwise the last character's offset plus
                // 20 pt.
                if (Locate(doc, captionEnd, out page2, out y2) && page2 == page1) captionBottom = y2 + 24f;
                else captionBottom = y1 + 20f;
                float free = bottomLimit - captionBottom;
                float sumHeights = 0f;
                foreach (float h in heights) sumHeights += h;
                if (free <= 2f || sumHeights <= 0f) return 0d;
                // Free space is shared in proportion to the combined height; example: bottom limit
                // 785.3, caption bottom 700 and heights 200 + 150 give 1 + 85.3 / 350 ≈ 1.244.
                return 1d + free / sumHeights;
            } catch (Exception ex) {
                Log("EstimateStretch: " + ex.Message);
                return 0d;
            }
        }

        /// <summary>
        /// Подпись на другой странице, чем рисунок: рисунок ужимается по шагам,
        /// пока подпись не вернётся к нему, но не ниже допустимой высоты.
        /// </summary>
        static void KeepCaptionWithPicture(object doc, object shape, object caption) {
            if (caption == null) return;
            // caption is a range here, so its End is read directly.
            int captionEnd = Com.GetInt(caption, "End");
            float width = Convert.ToSingle(Com.Get(shape, "Width"));
            float height = Convert.ToSingle(Com.Get(shape, "Height"));
            // The floor is the larger of MinPictureHeight and the height before shrinking times
            // MaxShrink.
            float floor = Math.Max(MinPictureHeight, height * MaxShrink);
            // Each step shrinks by 6% and checks the layout again; eight steps reach about 0.94^8
            // ≈ 0.61 of the starting size at most.
            for (int step = 0; step < 8; step++) {
                int shapePage, captionPage;
                float shapeY, captionY;
                if (!Locate(doc, Com.GetInt(Com.Get(shape, "Range"), "Start"), out shapePage, out shapeY)) return;
                // The caption's last character is located, since the caption may begin on the
                // picture's page and end on the next one.
                if (!Locate(doc, Math.Max(0, captionEnd - 1), out captionPage, out captionY)) return;
                if (captionPage == shapePage) {
                    if (step > 0) WindowCapture.App.PerformanceLogger.Event("word", "подпись возвращена к рисунку: он ужат до {0:0} pt за {1} шагов",
                        Convert.ToSingle(Com.Get(shape, "Height")), step);
                    return;
                }
                float h = Convert.ToSingle(Com.Get(shape, "Height"));
                // The next height is checked against the floor before any change, so the picture
                // never goes below the floor.
                float newH = h * 0.94f;
                if (newH < floor) {
                    WindowCapture.App.PerformanceLogger.Event("word", "подпись осталась на другой странице: рисунок уже {0:0} pt, дальше ужимать нельзя", h);
                    return;
                }
                // Width is scaled by the same factor as height to keep the aspect ratio.
                Com.Set(shape, "Width", Convert.ToSingle(Com.Get(shape, "Width")) * 0.94f);
                Com.Set(shape, "Height", newH);
            }
        }

        /// <summary>
        /// Последний рисунок в документе перед этим; null — его нет.
        /// </summary>
        static object PreviousPicture(object doc, object shape) {
            int start = Com.GetInt(Com.Get(shape, "Range"), "Start");
            // A picture at position 0 has nothing before it.
            if (start <= 0) return null;
            // Collects inline shapes in the range from the document start to this picture; the
            // last one is the nearest earlier picture.
            object before = Com.Get(Com.Call(doc, "Range", 0, start), "InlineShapes");
            int count = Com.GetInt(before, "Count");
            return count <= 0 ? null : Com.Call(before, "Item", count);
        }

        /// <summary>
        /// Исходный размер рисунка (при масштабе 100%).
        /// </summary>
        static bool NativeSize(object shape, out float width, out float height) {
            width = 0f;
            height = 0f;
            try {
                float currentWidth = Convert.ToSingle(Com.Get(shape, "Width"));
                float currentHeight = Convert.ToSingle(Com.Get(shape, "Height"));
                float scaleWidth = Convert.ToSingle(Com.Get(shape, "ScaleWidth"));
                float scaleHeight = Convert.ToSingle(Com.Get(shape, "ScaleHeight"));
                // A scale near zero would blow up the division, so the native size is reported as
                // unknown.
                if (scaleWidth <= 0.01f || scaleHeight <= 0.01f) return false;
                // Example: a current width of 300 pt at ScaleWidth 50 gives a native width of 300
                // * 100 / 50 = 600 pt.
                width = currentWidth * 100f / scaleWidth;
                height = currentHeight * 100f / scaleHeight;
                return width > 0.5f && height > 0.5f;
            } catch (Exception ex) {
                Log("NativeSize: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Предельная ширина рисунка при растяжке: ширина текста, но не больше
        /// исходного размера снимка.
        /// </summary>
        static float WidthLimit(object shape, float textWidth) {
            float nativeWidth, nativeHeight;
            // If the native size is unknown, only the text width limits the stretch.
            if (!NativeSize(shape, out nativeWidth, out nativeHeight)) return textWidth;
            // Example: a 200 pt native width with MaxUpscale 2 caps the picture at 400 pt even if
            // the text is 481 pt wide.
            float limit = nativeWidth * MaxUpscale;
            if (limit < textWidth)
                WindowCapture.App.PerformanceLogger.Event("word", "увеличение ограничено разрешением снимка: {0:0} pt вместо {1:0}", limit, textWidth);
            return Math.Min(textWidth, limit);
        }

        /// <summary>
        /// Вертикальный рисунок один на своей странице растягивается до её заполнения.
        /// </summary>
        static void FillOwnPage(object doc, object shape) {
            int page;
            float y;
            if (!Locate(doc, Com.GetInt(Com.Get(shape, "Range"), "Start"), out page, out y)) return;
            object previous = PreviousPicture(doc, shape);
            // A tall picture that shares its page with the previous picture is not stretched to
            // fill the page.
            if (previous != null) {
                int previousPage;
                float previousY;
                if (Locate(doc, Com.GetInt(Com.Get(previous, "Range"), "Start"), out previousPage, out previousY) && previousPage == page) return;
            }
            StretchToPage(doc, new List<object> { shape }, page);
        }

        /// <summary>
        /// Рисунков с подписями на последней странице текста; -1 — страницу не определить.
        /// </summary>
        static int PicturesOnLastPage(object doc) {
            int endPage;
            float endY;
            // The page holding the end of the text is taken as the last page.
            if (!Locate(doc, DocumentTextEnd(doc), out endPage, out endY)) return -1;
            object shapes = Com.Get(Com.Get(doc, "Content"), "InlineShapes");
            int count = Com.GetInt(shapes, "Count");
            int onPage = 0;
            // Counts from the last picture backward and stops at the first one not on that page,
            // so only the trailing run of pictures is counted.
            for (int i = count; i >= 1; i--) {
                object shape = Com.Call(shapes, "Item", i);
                int page;
                float y;
                if (!Locate(doc, Com.GetInt(Com.Get(shape, "Range"), "Start"), out page, out y) || page != endPage) break;
                if (CaptionAfter(shape) != null) onPage++;   // без подписи — не считается
            }
            return onPage;
        }

        /// <summary>
        /// Последняя страница занята одним рисунком — вертикальный рисунок начинается
        /// с новой страницы. Возвращает позицию конца текста, или -1, когда разрыв не нужен.
        /// </summary>
        static int StartOwnPage(object doc, object selection) {
            int onPage = PicturesOnLastPage(doc);
            // A page break is needed only when exactly one captioned picture sits on the last
            // page; zero, several or an unknown page give -1.
            if (onPage != 1) return -1;
            int end = DocumentTextEnd(doc);
            int page;
            float y;
            if (!Locate(doc, end, out page, out y)) return -1;
            float top = Convert.ToSingle(Com.Get(Com.Get(Com.Call(doc, "Range", end, end), "PageSetup"), "TopMargin"));
            // If the end of the text is within 6 pt of the top margin, a new page has already
            // begun.
            if (y - top < 6) return -1;   // страница и так пуста — разрыв не нужен
            // The break is inserted at the given selection, which the caller places at the end of
            // the text; the returned end is passed to FitReportPicture as breakAt.
            Com.Call(selection, "InsertBreak", WdBreakType.PageBreak);
            WindowCapture.App.PerformanceLogger.Event("word", "вертикальный рисунок: разрыв страницы, страница {0} закончена одним рисунком", page);
            Log($"StartOwnPage: разрыв после страницы {page}");
            return end;
        }

        /// <summary>
        /// Убирает поставленный разрыв страницы, если рисунок не оказался сразу на
        /// следующей за ним странице.
        /// </summary>
        static void DropUselessBreak(object doc, object shape, int breakAt) {
            // -1 means no break was inserted before this picture.
            if (breakAt < 0) return;
            int breakPage, shapePage;
            float ignored;
            // The character before the break gives the page the break ends.
            if (!Locate(doc, Math.Max(0, breakAt - 1), out breakPage, out ignored)) return;
            if (!Locate(doc, Com.GetInt(Com.Get(shape, "Range"), "Start"), out shapePage, out ignored)) return;
            if (shapePage == breakPage + 1) return;   // на своей следующей странице — разрыв необходим
            // The text at breakAt is checked for a "\f" first, so other text is never deleted.
            if (Com.GetString(Com.Call(doc, "Range", breakAt, breakAt + 1), "Text").IndexOf('\f') < 0) return;
            // Setting the one-character range to empty removes the break.
            Com.Set(Com.Call(doc, "Range", breakAt, breakAt + 1), "Text", "");
            WindowCapture.App.PerformanceLogger.Event("word", "разрыв страницы убран: рисунок всё равно на странице {0}, а разрыв кончался на {1} — остался бы пустой лист",
                shapePage, breakPage);
            Log("DropUselessBreak: разрыв снят");
        }

        /// <summary>
        /// Подпись у рисунка — следующий абзац, начинающийся с «Рисунок».
        /// </summary>
        static object CaptionAfter(object shape) {
            // The paragraph after the one that holds the picture is examined; Next gives null
            // after the last paragraph.
            object next = Com.Call(Com.Call(Com.Get(Com.Get(shape, "Range"), "Paragraphs"), "Item", 1), "Next");
            if (next == null) return null;
            string text = Com.GetString(Com.Get(next, "Range"), "Text").Trim();
            // Only a paragraph whose trimmed text starts with "Рисунок", ignoring case, counts as
            // the caption; it is returned as a paragraph, not a range.
            return text.StartsWith("Рисунок", StringComparison.OrdinalIgnoreCase) ? next : null;
        }
    }
}
