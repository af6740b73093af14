/*
 * Runs in-app self-checks and logs each verdict as PASS or FAIL through PerformanceLogger. The
 * toast check shows real notifications and pumps the message loop on the calling thread to watch
 * them: slide-in frames, screenshots, stacking, repeat suppression, lifetime and re-settling. The
 * section check starts a hidden Word over COM and compares WordIntegration.HasSection with
 * expected answers on small and 1200-paragraph documents, then quits Word and waits for its
 * processes to exit. The remaining helpers read a document's paragraphs to verify probe pictures,
 * captions and the final "ВЫВОД" heading, reporting through LayoutCheck. probeSerial is shared:
 * InsertProbePictures advances it, and CheckProbeOrder rebuilds labels from its current value.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.Helpers;
using WindowCapture.Integration;
using WindowCapture.Native;
using WindowCapture.UI;

namespace WindowCapture.App
{
    public static partial class Diagnostics
    {
        // ------------------------------ уведомления ---------------------------

        static void CheckToast()
        {
            // Every broken rule adds one description here; the final verdict is PASS only if the
            // list stays empty.
            var failures = new System.Collections.Generic.List<string>();
            // The foreground window is taken before the toast appears, so the check near the end
            // can tell whether showing it moved focus.
            IntPtr before = WinApi.GetForegroundWindow();
            ToastNotification.Show("Word недоступен",
                "Word запущен, но недоступен для программы. Чаще всего это значит, " +
                "что Word и программа запущены с разными правами — закройте Word и " +
                "откройте его обычным способом, без «Запуск от имени администратора».",
                true, 7000);
            // The remaining steps assume exactly one open toast; any other count is logged as an
            // error and ends the check with no summary.
            ToastNotification[] open = ToastNotification.DiagOpen;
            if (open.Length != 1) { PerformanceLogger.Error("уведомление", "показ", new Exception("открыто " + open.Length)); return; }
            ToastNotification first = open[0];

            // Появление: кадры положения пойманы после Show.
            #pragma warning disable 618
            var heights = new System.Collections.Generic.List<int>();
            var opacities = new System.Collections.Generic.List<double>();
            // For 420 ms the loop pumps messages with DoEvents so the toast can animate on this
            // thread, recording Top and Opacity about every 10 ms.
            Stopwatch grow = Stopwatch.StartNew();
            int shotted = 0;
            while (grow.ElapsedMilliseconds < 420)
            {
                Application.DoEvents();
                heights.Add(first.Top);
                opacities.Add(first.Opacity);
                long t = grow.ElapsedMilliseconds;
                // && binds tighter than ||, so each clause pairs a shot number with its threshold.
                // Each shot is taken once, on the first pass after 60, 140 and 400 ms; a pass at
                // 63 ms saves "toast-1-63ms.png".
                if (shotted == 0 && t > 60 || shotted == 1 && t > 140 || shotted == 2 && t > 400)
                    SaveToastShot(first, "toast-" + (++shotted) + "-" + t + "ms.png");
                Thread.Sleep(10);
            }
            #pragma warning restore 618
            // While sliding in the toast should only move up, so any frame whose Top is larger
            // than the one before counts as a step back.
            int retreats = 0;
            for (int i = 1; i < heights.Count; i++) if (heights[i] > heights[i - 1]) retreats++;
            if (retreats > 0) failures.Add("выезд откатывался " + retreats + " раз");
            // After the 420 ms window, an opacity below 0.99 means the fade-in did not finish.
            if (first.Opacity < 0.99)
                failures.Add(string.Format("не проявилось до конца: {0:F2}", first.Opacity));
            // The toast must lie inside the active screen's working area; only the right and
            // bottom edges are compared.
            Rectangle wa = ScreenGeometry.ActiveWorkingArea;
            if (first.Right > wa.Right || first.Bottom > wa.Bottom)
                failures.Add("вышло за рабочую область: " + first.Bounds);
            if (first.Height < first.DiagWantedTextHeight)
                failures.Add("текст обрезан: высота " + first.Height + " < " + first.DiagWantedTextHeight);
            if (WinApi.GetForegroundWindow() != before)
                failures.Add("отнят фокус у переднего окна");

            // Стопка: второе не наезжает на первое и не сдвигает его.
            int firstY = first.Top;
            // A second toast with different text tests stacking against the first, whose Top was
            // saved just above.
            ToastNotification.Show("Не удалось скопировать",
                "Буфер обмена недоступен. Снимок оставлен в редакторе.", true, 3000);
            Pump(450);
            ToastNotification[] stack = ToastNotification.DiagOpen;
            if (stack.Length != 2) failures.Add("стопка: открыто " + stack.Length);
            else
            {
                // The newer toast must sit above the older one with a gap of at least 4 px: if the
                // first has Top 900, the second's Bottom must be at most 896.
                if (stack[1].Bottom > stack[0].Top - 4) failures.Add("второе не над первым: " + stack[1].Bounds + " / " + stack[0].Bounds);
                if (Math.Abs(stack[0].Top - firstY) > 1) failures.Add("первое сдвинулось при появлении второго");
                // The shot covers the union of both bounds so the one image shows the whole stack.
                SaveToastShot(stack[1], "toast-4-stack.png", Rectangle.Union(stack[0].Bounds, stack[1].Bounds));
            }

            // Повтор того же текста не плодит копии.
            ToastNotification.Show("Word недоступен",
                "Word запущен, но недоступен для программы. Чаще всего это значит, " +
                "что Word и программа запущены с разными правами — закройте Word и " +
                "откройте его обычным способом, без «Запуск от имени администратора».",
                true, 7000);
            // The same title and text as the first toast are shown again; the open count must stay
            // at 2.
            Pump(100);
            if (ToastNotification.DiagOpen.Length != 2) failures.Add("повтор того же текста дал копию");

            // Срок жизни и уход.
            int life = first.DiagLifeMs;
            // Waits until the first toast is disposed, giving up 3000 ms after its stated
            // lifetime.
            Stopwatch sw = Stopwatch.StartNew();
            while (!first.IsDisposed && sw.ElapsedMilliseconds < life + 3000)
            {
                Application.DoEvents();
                Thread.Sleep(15);
            }
            // A fixed 550 ms is added to the measured wait before comparing with the lifetime:
            // with life 7000, disposal after 6600 ms gives 7150 and passes, while disposal after
            // 6300 ms gives 6850 and counts as leaving early.
            double disappear = sw.Elapsed.TotalMilliseconds + 550;
            if (!first.IsDisposed) failures.Add("не ушло за " + (life + 3000) + " мс");
            else if (disappear < life) failures.Add(string.Format("ушло раньше срока: {0:F0} < {1}", disappear, life));

            // Оставшееся опустилось на освободившееся место.
            Pump(700);
            // Only when exactly one toast remains is it checked to have dropped to 14 px above the
            // working-area bottom, within 2 px: with Bottom 1040 it must end near 1026.
            ToastNotification[] left = ToastNotification.DiagOpen;
            if (left.Length == 1 && Math.Abs(left[0].Bottom - (wa.Bottom - 14)) > 2)
                failures.Add("оставшееся не опустилось вниз: " + left[0].Bounds);
            // Leftover toasts are closed with exceptions ignored so the summary below is always
            // written.
            foreach (var t in left) { try { t.Close(); } catch { } }

            // One summary event carries the verdict, the first toast's size, its lifetime and the
            // number of frames sampled while it slid in.
            PerformanceLogger.Event("уведомление", "{0}; размер {1}x{2}, срок {3} мс, кадров выезда {4}",
                failures.Count == 0 ? "PASS" : "FAIL: " + string.Join("; ", failures.ToArray()),
                first.Width, first.Height, life, heights.Count);
            if (failures.Count > 0) PerformanceLogger.Error("уведомление", "итог", new Exception("нарушений: " + failures.Count));
        }

        /// <summary>
        /// Разделы по заголовку документа: находятся ли введение и вывод —
        /// на каждом варианте заголовка и на длинных документах.
        /// </summary>
        static void CheckSectionGuard()
        {
            // Without a registered Word ProgID the check logs an event and returns; this is not
            // counted as a failure.
            Type t = null;
            try { t = ComActivation.TypeFromProgID("Word.Application"); } catch { }
            if (t == null) { PerformanceLogger.Event("разделы", "Word не установлен — проверять нечем"); return; }

            // Ids of Word processes that already exist are recorded so the cleanup counts only
            // instances started by this check.
            var before = new System.Collections.Generic.HashSet<int>();
            foreach (Process p in Process.GetProcessesByName("WINWORD")) before.Add(p.Id);
            object word = null;
            int fail = 0;
            try
            {
                word = Activator.CreateInstance(t);
                // Word stays hidden and DisplayAlerts is set to 0 so dialogs do not block the
                // automated run.
                Com.TrySet(word, "Visible", false);
                Com.TrySet(word, "DisplayAlerts", 0);

                // Each case holds a name, document text, and the expected answers for introduction
                // and conclusion; "\r" separates Word paragraphs.
                var cases = new[]
                {
                    new SectionCase<string, string, bool, bool>("пустой", "Текст работы без разделов.", false, false),
                    new SectionCase<string, string, bool, bool>("введение",
                        "ВВЕДЕНИЕ\rАктуальность темы.\rГЛАВА 1\rТекст.", true, false),
                    new SectionCase<string, string, bool, bool>("введение строчными", "Введение\rТекст.", true, false),
                    new SectionCase<string, string, bool, bool>("заключение", "Глава 1\rТекст.\rЗАКЛЮЧЕНИЕ\rИтоги.", false, true),
                    new SectionCase<string, string, bool, bool>("вывод", "Текст.\rВывод\rИтоги.", false, true),
                    // Заголовок — целый абзац без точки: «Вывод по главе показывает
                    // рост.» внутри фразы не считается заголовком.
                    new SectionCase<string, string, bool, bool>("вывод внутри фразы", "Вывод по главе показывает рост.\rВо введении сказано.", false, false),
                };
                foreach (var c in cases)
                {
                    // Each case gets a fresh document, closed in finally with 0, Word's "do not
                    // save changes", even when a call fails.
                    object d = Com.Call(Com.Get(word, "Documents"), "Add");
                    try
                    {
                        Com.Call(Com.Get(d, "Content"), "InsertAfter", c.Text);
                        // HasSection is asked with true for the introduction and false for the
                        // conclusion, and both answers must match the case.
                        bool intro = WordIntegration.HasSection(d, true), concl = WordIntegration.HasSection(d, false);
                        bool ok = intro == c.Intro && concl == c.Concl;
                        if (!ok) fail++;
                        PerformanceLogger.Event("разделы", "{0}: {1} (введение {2}, вывод {3})", c.Name, ok ? "PASS" : "FAIL", intro, concl);
                    }
                    finally { try { Com.Call(d, "Close", 0); } catch { } }
                }

                // Длинный документ: введения нет, вывод в самом конце.
                object footed = Com.Call(Com.Get(word, "Documents"), "Add");
                try
                {
                    // 1200 ordinary paragraphs with the conclusion heading last; the two searches
                    // are timed separately to show cost when a section is absent and when it sits
                    // at the end.
                    var sb = new System.Text.StringBuilder();
                    for (int i = 0; i < 1200; i++) sb.Append("Абзац ").Append(i).Append(" основного текста работы.\r");
                    sb.Append("ЗАКЛЮЧЕНИЕ\rИтоги.");
                    Com.Call(Com.Get(footed, "Content"), "InsertAfter", sb.ToString());
                    var sw1 = Stopwatch.StartNew();
                    bool intro = WordIntegration.HasSection(footed, true);
                    double introMs = sw1.Elapsed.TotalMilliseconds;
                    sw1.Restart();
                    bool concl = WordIntegration.HasSection(footed, false);
                    double conclMs = sw1.Elapsed.TotalMilliseconds;
                    bool footOk = !intro && concl;
                    if (!footOk) fail++;
                    PerformanceLogger.Event("разделы", "1200 абзацев: {0}; поиск введения (нет) {1:F0} мс, вывода (в конце) {2:F0} мс",
                        footOk ? "PASS" : "FAIL", introMs, conclMs);
                }
                finally { try { Com.Call(footed, "Close", 0); } catch { } }

                // Документ с оглавлением в начале и заголовком введения в конце.
                object tocDoc = Com.Call(Com.Get(word, "Documents"), "Add");
                try
                {
                    var sb = new System.Text.StringBuilder();
                    sb.Append("\r");
                    for (int i = 0; i < 1200; i++) sb.Append("Абзац ").Append(i).Append(" основного текста работы.\r");
                    sb.Append("ВВЕДЕНИЕ");
                    object tocDocContent = Com.Get(tocDoc, "Content");
                    Com.Call(tocDocContent, "InsertAfter", sb.ToString());
                    object rangeParagraphs = Com.Get(tocDoc, "Paragraphs");
                    int rangeParagraphCount = Com.GetInt(rangeParagraphs, "Count");
                    // The last paragraph is the "ВВЕДЕНИЕ" heading, so the table of contents at
                    // the start will list a heading found only at the document's end.
                    object r1 = Com.Get(Com.Call(rangeParagraphs, "Item", rangeParagraphCount), "Range");
                    Com.TrySet(r1, "Style", -2); // wdStyleHeading1
                    object r2 = Com.Get(Com.Call(rangeParagraphs, "Item", 1), "Range");
                    Com.Call(Com.Get(tocDoc, "TablesOfContents"), "Add", r2);
                    var sw0 = Stopwatch.StartNew();
                    bool tInt = WordIntegration.HasSection(tocDoc, true);
                    double tIntMs = sw0.Elapsed.TotalMilliseconds;
                    sw0.Restart();
                    bool tOut = WordIntegration.HasSection(tocDoc, false);
                    double tOutMs = sw0.Elapsed.TotalMilliseconds;
                    // Here the introduction must be found and the conclusion must not.
                    bool tOk = tInt && !tOut;
                    if (!tOk) fail++;
                    PerformanceLogger.Event("разделы", "оглавление + 1200 абзацев: {0} (введение {1}, вывод {2}); введение {3:F0} мс, вывод {4:F0} мс",
                        tOk ? "PASS" : "FAIL", tInt, tOut, tIntMs, tOutMs);
                }
                finally { try { Com.Call(tocDoc, "Close", 0); } catch { } }
            }
            catch (Exception ex) { fail++; PerformanceLogger.Error("разделы", "проверка", ex); }
            finally
            {
                // Word is quit without saving, the reference is dropped and a full collection runs
                // with pending finalizers so the runtime can release its COM wrappers before
                // processes are counted.
                try { if (word != null) Com.Call(word, "Quit", 0); } catch { }
                word = null;
                try { GC.Collect(); GC.WaitForPendingFinalizers(); } catch { }
                int leftW = 0;
                var wsw = Stopwatch.StartNew();
                // Every 200 ms for up to 5 s, Word processes absent from the starting set are
                // counted; the last count is reported as leftovers.
                do
                {
                    leftW = 0;
                    foreach (Process p in Process.GetProcessesByName("WINWORD")) if (!before.Contains(p.Id)) leftW++;
                    if (leftW == 0) break;
                    Thread.Sleep(200);
                } while (wsw.ElapsedMilliseconds < 5000);
                PerformanceLogger.Event("разделы", "RESULT: {0}; FAIL={1}; пробных процессов Word осталось: {2}", fail == 0 ? "PASS" : "FAIL", fail, leftW);
                if (fail > 0) PerformanceLogger.Error("разделы", "итог", new Exception("нарушений: " + fail));
            }
        }

        /// <summary>
        /// The captured area is the form's bounds or the given rectangle, grown by 12 px on every
        /// side: 360x100 bounds give a 384x124 PNG in OutDir. Failures are logged, not thrown.
        /// </summary>
        static void SaveToastShot(Form f, string name, Rectangle? area = null)
        {
            try
            {
                Rectangle rc = area ?? f.Bounds;
                rc.Inflate(12, 12);
                using (Bitmap bmp = new Bitmap(rc.Width, rc.Height))
                using (Graphics g = Graphics.FromImage(bmp)) { g.CopyFromScreen(rc.Location, Point.Empty, rc.Size); bmp.Save(Path.Combine(OutDir, name), System.Drawing.Imaging.ImageFormat.Png); }
            }
            catch (Exception ex) { PerformanceLogger.Error("уведомление", "снимок", ex); }
        }

        /// <summary>
        /// Each picture advances probeSerial and gets caption label tag plus that serial; ok turns
        /// false if any insert reports failure, but the remaining inserts still run.
        /// </summary>
        static bool InsertProbePictures(string text, string tag, int count)
        {
            bool ok = true;
            for (int i = 0; i < count; i++)
            {
                probeSerial++;
                using (Bitmap bmp = TestPicture(600, 400, Color.FromArgb(40, 110, 90)))
                    ok &= WordIntegration.InsertImageWithCaption(bmp, text, tag + " " + probeSerial, null);
            }
            return ok;
        }

        /// <summary>
        /// Missing text is returned as an empty string so callers can search it directly.
        /// </summary>
        static string ProbeText(object doc) { return Com.GetString(Com.Get(doc, "Content"), "Text") ?? ""; }
        static int ProbeShapeCount(object doc) { return Com.GetInt(Com.Get(Com.Get(doc, "Content"), "InlineShapes"), "Count"); }
        /// <summary>
        /// Counts non-overlapping ordinal matches, resuming after each one: "aaaa" holds "aa"
        /// twice.
        /// </summary>
        static int CountOccurrences(string text, string needle)
        {
            int n = 0;
            for (int at = text.IndexOf(needle, StringComparison.Ordinal); at >= 0; at = text.IndexOf(needle, at + needle.Length, StringComparison.Ordinal)) n++;
            return n;
        }
        /// <summary>
        /// A collapsed range at the position is asked for Information(3), Word's page number of the
        /// range's active end.
        /// </summary>
        static int ProbePage(object doc, int at)
        {
            return Convert.ToInt32(Com.Get(Com.Call(doc, "Range", at, at), "Information", 3));
        }
        /// <summary>
        /// Scans paragraphs from last to first, so the last paragraph whose trimmed text is exactly
        /// "ВЫВОД" wins; -1 if there is none.
        /// </summary>
        static int ConclusionHeadingStart(object doc)
        {
            object ps = Com.Get(doc, "Paragraphs");
            for (int i = Com.GetInt(ps, "Count"); i >= 1; i--)
            {
                object r = Com.Get(Com.Call(ps, "Item", i), "Range");
                if ((Com.GetString(r, "Text") ?? "").Trim() == "ВЫВОД") return Com.GetInt(r, "Start");
            }
            return -1;
        }
        /// <summary>
        /// The labels checked are the last count serials up to probeSerial, so this must follow the
        /// matching InsertProbePictures with the same tag and count: with probeSerial 7 and count 3
        /// it checks labels 5, 6 and 7.
        /// </summary>
        static void CheckProbeOrder(object doc, string tag, int count)
        {
            object ps = Com.Get(doc, "Paragraphs");
            int n = Com.GetInt(ps, "Count");
            int prev = -1;
            for (int k = probeSerial - count + 1; k <= probeSerial; k++)
            {
                string label = tag + " " + k;
                int cap = -1;
                for (int i = 1; i <= n; i++)
                {
                    object r = Com.Get(Com.Call(ps, "Item", i), "Range");
                    // A caption is the first paragraph ending with the insert separator, without
                    // its leading whitespace, followed by the label.
                    if ((Com.GetString(r, "Text") ?? "").Trim().EndsWith(WordIntegration.FigureSeparatorForInsert().TrimStart() + label, StringComparison.Ordinal)) { cap = i; break; }
                }
                // Below 3 means either not found (-1) or too near the top to have a figure and a
                // description above it, since paragraphs are numbered from 1.
                if (cap < 3) { LayoutCheck("подпись «" + label + "» найдена", false, "нет в документе"); continue; }
                object capPara = Com.Get(Com.Call(ps, "Item", cap), "Range");
                object fig = Com.Get(Com.Call(ps, "Item", cap - 1), "Range");
                object desc = Com.Get(Com.Call(ps, "Item", cap - 2), "Range");
                bool figOk = Com.GetInt(Com.Get(fig, "InlineShapes"), "Count") > 0;
                string descText = (Com.GetString(desc, "Text") ?? "").Trim();
                int start = Com.GetInt(capPara, "Start");
                LayoutCheck("над подписью «" + label + "» стоит её рисунок", figOk, figOk ? "" : "над ней: «" + Short((Com.GetString(fig, "Text") ?? "").Trim()) + "»");
                LayoutCheck("над рисунком «" + label + "» его описание", descText.StartsWith("Проверочное описание", StringComparison.Ordinal), "«" + Short(descText) + "»");
                if (figOk)
                {
                    int figStart = Com.GetInt(fig, "Start"), capEnd = Com.GetInt(capPara, "End");
                    // The caption's page is taken at End - 1, its last character, because End
                    // already belongs to the following paragraph.
                    int figPage = ProbePage(doc, figStart), capPage = ProbePage(doc, capEnd - 1);
                    LayoutCheck("подпись «" + label + "» на странице своего рисунка", figPage == capPage, string.Format("рисунок на стр. {0}, подпись на {1}", figPage, capPage));
                }
                // Caption starts must increase in serial order; prev starts at -1 so the first
                // always passes.
                LayoutCheck("«" + label + "» стоит после предыдущего", start > prev, string.Format("позиция {0}, предыдущий {1}", start, prev));
                prev = start;
            }
        }
        static void CheckConclusionLast(object doc, string where)
        {
            string text = ProbeText(doc);
            // Only "ВЫВОД" as a whole paragraph between two paragraph marks is counted, so the
            // word inside other text is not.
            int n = CountOccurrences(text, "\rВЫВОД\r");
            LayoutCheck("вывод в документе один " + where, n == 1, "" + n + " шт.");
            int concl = ConclusionHeadingStart(doc);
            object shapes = Com.Get(Com.Get(doc, "Content"), "InlineShapes");
            int sc = Com.GetInt(shapes, "Count");
            object lastShape = Com.Get(Com.Call(shapes, "Item", sc), "Range");
            int lastFig = Com.GetInt(lastShape, "Start");
            // The conclusion heading must start after the last inline shape; otherwise the page
            // checks below are skipped.
            LayoutCheck("вывод стоит после всех рисунков " + where, concl > lastFig, string.Format("вывод на {0}, последний рисунок на {1}", concl, lastFig));
            if (!(concl > lastFig)) return;
            object caption = Com.Call(Com.Call(Com.Get(lastShape, "Paragraphs"), "Item", 1), "Next");
            // The caption is the paragraph after the last shape's paragraph; without one, the
            // position just after the shape stands in for its end.
            int capEnd = caption == null ? lastFig + 1 : Com.GetInt(Com.Get(caption, "Range"), "End");
            int capPage = ProbePage(doc, capEnd - 1);
            int concPage = ProbePage(doc, concl);
            string chain = "";
            // The conclusion should start on the page right after the last caption: caption on 12
            // expects 13, 12 means no page break and 14 an empty page. On a mismatch, each
            // paragraph in between is listed with its start, page, text (¶ for paragraph marks, ↡
            // for form feeds), page-break-before and keep-with-next flags and style name.
            if (concPage != capPage + 1)
            {
                for (object w = caption == null ? null : Com.Call(caption, "Next"); w != null; w = Com.Call(w, "Next"))
                {
                    object r = Com.Get(w, "Range");
                    int ws = Com.GetInt(r, "Start");
                    if (ws >= concl) break;
                    object f = Com.Get(w, "Format");
                    chain += " [" + ws + " стр." + ProbePage(doc, ws) + " «" + Short((Com.GetString(r, "Text") ?? "").Replace("\r", "¶").Replace("\x0c", "↡")) + "»" +
                        " разрыв=" + Com.GetInt(f, "PageBreakBefore") + " неотрыв=" + Com.GetInt(f, "KeepWithNext") +
                        " стиль=" + Com.GetString(Com.Get(w, "Style"), "NameLocal") + "]";
                }
            }
            LayoutCheck("вывод со следующей страницы, без пустого листа " + where, concPage == capPage + 1, string.Format("последняя подпись на стр. {0}, вывод на {1}{2}", capPage, concPage, chain));
        }
        static void CheckConclusionMark(object doc, string where)
        {
            object bm = Com.Get(doc, "Bookmarks");
            // The "AF_Conclusion" bookmark must exist; the further checks run only if it does.
            bool has = Convert.ToBoolean(Com.Call(bm, "Exists", "AF_Conclusion"));
            LayoutCheck("закладка вывода на месте " + where, has, "");
            if (!has) return;
            object range = Com.Get(Com.Call(bm, "Item", "AF_Conclusion"), "Range");
            object first = Com.Get(Com.Call(Com.Get(range, "Paragraphs"), "Item", 1), "Range");
            string text = (Com.GetString(first, "Text") ?? "").Trim();
            int shapes = Com.GetInt(Com.Get(range, "InlineShapes"), "Count");
            // Its first paragraph must be exactly the "ВЫВОД" heading, and the bookmarked range
            // must contain no inline shapes.
            LayoutCheck("закладка вывода начинается с его заголовка " + where, text == "ВЫВОД", "«" + Short(text) + "»");
            LayoutCheck("в закладке вывода нет рисунков " + where, shapes == 0, "" + shapes + " шт.");
        }
        /// <summary>
        /// Подписи без рисунка над ними.
        /// </summary>
        static void CheckNoOrphanCaptions(object doc)
        {
            object ps = Com.Get(doc, "Paragraphs");
            int n = Com.GetInt(ps, "Count");
            int caps = 0, orph = 0;
            string first = "";
            // Starts at paragraph 2 because every caption is compared with the paragraph before
            // it.
            for (int i = 2; i <= n; i++)
            {
                object cap = Com.Get(Com.Call(ps, "Item", i), "Range");
                string t = (Com.GetString(cap, "Text") ?? "").Trim();
                // A caption is text starting with "Рисунок", whitespace and a digit; the first
                // caption with no inline shape above it is kept for the message.
                if (!System.Text.RegularExpressions.Regex.IsMatch(t, @"^Рисунок\s+\d")) continue;
                caps++;
                object prev = Com.Get(Com.Call(ps, "Item", i - 1), "Range");
                if (Com.GetInt(Com.Get(prev, "InlineShapes"), "Count") == 0) { orph++; if (first.Length == 0) first = t; }
            }
            LayoutCheck("нет подписей без рисунка", orph == 0, string.Format("подписей {0}, без рисунка {1}{2}", caps, orph, first.Length == 0 ? "" : ", первая: «" + Short(first) + "»"));
        }

        /// <summary>
        /// Null becomes empty, and text longer than 50 characters is cut to its first 50 for log
        /// details.
        /// </summary>
        static string Short(string s) { s = s ?? ""; return s.Length > 50 ? s.Substring(0, 50) : s; }
    }
}
