using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.Effects;
using WindowCapture.Helpers;
using WindowCapture.Integration;
using WindowCapture.Models;
using WindowCapture.UI;

namespace WindowCapture.App
{
    public static partial class Diagnostics
    {
        /// <summary>
        /// Added to by CheckText and CheckGeometry, and summed into the dpi RESULT by ReportDpi.
        /// </summary>
        static int textFails;
        static int geometryFails;

        /// <summary>Один случай проверки разделов: имя, текст документа и ожидаемые введение и вывод.</summary>
        sealed class SectionCase<T1, T2, T3, T4>
        {
            public readonly T1 Name;
            public readonly T2 Text;
            public readonly T3 Intro;
            public readonly T4 Concl;

            public SectionCase(T1 name, T2 text, T3 intro, T4 concl)
            {
                Name = name; Text = text; Intro = intro; Concl = concl;
            }
        }

        // ------------------------------ общие приёмы ---------------------------

        /// <summary>Ждёт, не замораживая окна: сообщения обрабатываются, таймеры идут.</summary>
        static void Pump(int ms)
        {
            // The wait is at least ms, with 5 ms steps. Timers and handlers run during it.
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        /// <summary>Пункт проверки вёрстки вставки: провал считается в RESULT и валит прогон.</summary>
        static void LayoutCheck(string what, bool ok, string details)
        {
            // A failure leaves the exit code at 1 for the rest of the process.
            if (!ok) { layoutFails++; Environment.ExitCode = 1; }
            PerformanceLogger.Event("вёрстка", "{0} {1}{2}", ok ? "PASS:" : "FAIL:", what, string.IsNullOrEmpty(details) ? "" : " — " + details);
        }

        /// <summary>Пункт проверки поведения для человека (режим ux).</summary>
        static void UxCheck(string what, bool ok, string details)
        {
            if (!ok) { uxFails++; Environment.ExitCode = 1; }
            PerformanceLogger.Event("ux", "{0} {1}{2}", ok ? "PASS:" : "FAIL:", what, string.IsNullOrEmpty(details) ? "" : " — " + details);
        }

        // Сводка замеров журнала: частые замеры копятся в его закрытом словаре.
        static readonly FieldInfo statsField = typeof(PerformanceLogger).GetField("stats", BindingFlags.NonPublic | BindingFlags.Static);
        static readonly FieldInfo statsLockField = typeof(PerformanceLogger).GetField("statsLock", BindingFlags.NonPublic | BindingFlags.Static);
        static readonly FieldInfo lastDumpField = typeof(PerformanceLogger).GetField("lastStatsDump", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Обнуляет накопленные замеры и придерживает ежесекундную сводку журнала, чтобы она не
        /// стёрла их посреди замера; MeasureEditorFrames отпускает её в конце.
        /// </summary>
        static void ResetStats()
        {
            try
            {
                IDictionary stats = statsField == null ? null : statsField.GetValue(null) as IDictionary;
                object gate = statsLockField == null ? null : statsLockField.GetValue(null);
                if (stats == null || gate == null) return;
                // Clearing takes the logger's own lock object, so it does not interleave with the
                // logger adding samples.
                lock (gate) stats.Clear();
                // The summary's last-dump time is set to long.MaxValue. The summary stays held
                // until something writes this field again. If the field is not found, stats are
                // still cleared but the summary keeps running.
                if (lastDumpField != null) lastDumpField.SetValue(null, long.MaxValue);
            }
            catch (Exception ex) { PerformanceLogger.Error("диаг", "сброс замеров", ex); }
        }

        /// <summary>Поля записи сводки (Count, TotalTicks) или false, если записи с таким именем нет.</summary>
        static bool ReadStat(string name, out long count, out long ticks)
        {
            count = 0; ticks = 0;
            try
            {
                IDictionary stats = statsField == null ? null : statsField.GetValue(null) as IDictionary;
                object gate = statsLockField == null ? null : statsLockField.GetValue(null);
                if (stats == null || gate == null) return false;
                lock (gate)
                {
                    if (!stats.Contains(name)) return false;
                    object s = stats[name];
                    // Entries are read through their public fields Count and TotalTicks, cast to
                    // long. A different field type throws here, and the catch turns that into "no
                    // entry".
                    count = (long)s.GetType().GetField("Count").GetValue(s);
                    ticks = (long)s.GetType().GetField("TotalTicks").GetValue(s);
                    return true;
                }
            }
            catch (Exception ex) { PerformanceLogger.Error("диаг", "чтение замеров", ex); return false; }
        }

        static int StatCount(string name)
        {
            long count, ticks;
            // A count beyond int range is truncated by the cast.
            return ReadStat(name, out count, out ticks) ? (int)count : 0;
        }

        /// <summary>Среднее время замера в мс; -1 — такого замера не было.</summary>
        static double StatAverage(string name)
        {
            long count, ticks;
            if (!ReadStat(name, out count, out ticks) || count == 0) return -1;
            // Ticks are converted to milliseconds and then divided by the count. For example, with
            // Frequency 10,000,000, 30,000,000 ticks over 100 samples gives 3000 ms in total, or
            // 30 ms each.
            return ticks * 1000.0 / Stopwatch.Frequency / count;
        }

        /// <summary>Строка «имя: среднее мс ×раз» по замерам, которые были; отсутствующие пропускаются.</summary>
        static string StatLine(string a, string b, string c, string d, string e, string f)
        {
            var parts = new List<string>();
            foreach (string name in new[] { a, b, c, d, e, f })
            {
                if (string.IsNullOrEmpty(name)) continue;
                double avg = StatAverage(name);
                if (avg < 0) continue;
                parts.Add(string.Format("{0} {1:F2} мс ×{2}", name, avg, StatCount(name)));
            }
            return parts.Count == 0 ? "замеров нет" : string.Join("; ", parts.ToArray());
        }

        /// <summary>Снимок окна или элемента в файл папки самодиагностики.</summary>
        static void Save(Control target, string name)
        {
            try
            {
                // Anything narrower or shorter than 2 px is skipped instead of saved.
                if (target == null || target.Width < 2 || target.Height < 2) return;
                using (Bitmap shot = new Bitmap(target.Width, target.Height, PixelFormat.Format32bppArgb))
                {
                    target.DrawToBitmap(shot, new Rectangle(0, 0, target.Width, target.Height));
                    string path = Path.Combine(OutDir, name);
                    shot.Save(path, ImageFormat.Png);
                    PerformanceLogger.Event("диаг", "снято: {0} ({1}x{2})", name, target.Width, target.Height);
                }
            }
            catch (Exception ex) { PerformanceLogger.Error("диаг", "снимок " + name, ex); }
        }

        static T Find<T>(Control root) where T : Control
        {
            if (root == null) return null;
            foreach (Control c in root.Controls)
            {
                // The search is depth-first in Controls order and returns the first match. The
                // root itself is never tested.
                T hit = c as T ?? Find<T>(c);
                if (hit != null) return hit;
            }
            return null;
        }

        static AnnotationCanvas FindCanvas(EditorForm editor) { return Find<AnnotationCanvas>(editor); }

        static InsertPanel FindPanel(EditorForm editor) { return Find<InsertPanel>(editor); }

        static IEnumerable<Control> Tree(Control root)
        {
            // Pre-order walk; the root itself is not yielded.
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control k in Tree(c)) yield return k;
            }
        }

        static int Depth(Control c, Control root)
        {
            int d = 0;
            // A direct child of root has depth 0.
            for (Control p = c.Parent; p != null && p != root; p = p.Parent) d++;
            return d;
        }

        static string Caption(Control c)
        {
            string text = (c.Text ?? "").Replace("\r", " ").Replace("\n", " ");
            return text.Length > 40 ? text.Substring(0, 40) + "…" : text;
        }

        /// <summary>Видим ли элемент вместе со всеми родителями (Visible у скрытой формы — false).</summary>
        static bool Shown(Control c, Control root)
        {
            // The root is not checked, so an off-screen form still counts as showing its elements.
            for (Control p = c; p != null && p != root; p = p.Parent) if (!p.Visible) return false;
            return true;
        }

        /// <summary>Границы видимых элементов в координатах окна, с отступом по вложенности.</summary>
        static void ListBounds(Control target, string name)
        {
            if (target == null) return;
            int n = 0;
            foreach (Control c in Tree(target))
            {
                // Hidden elements are not counted towards the cap.
                if (!Shown(c, target)) continue;
                // Cap keeps a list-heavy window from flooding the log.
                if (++n > 250) { PerformanceLogger.Event("границы", "{0}: …список обрезан", name); break; }
                // Bounds go through screen coordinates, so nesting depth does not matter.
                Rectangle r = target.RectangleToClient(c.RectangleToScreen(c.ClientRectangle));
                PerformanceLogger.Event("границы", "{0}: {1}{2} «{3}» {4},{5} {6}x{7}", name, new string(' ', 2 * Depth(c, target)), c.GetType().Name, Caption(c), r.X, r.Y, r.Width, r.Height);
            }
        }

        /// <summary>Дерево элементов: тип, имя, текст, видимость.</summary>
        static void ListControls(Control target, string name)
        {
            if (target == null) return;
            int n = 0, hidden = 0;
            foreach (Control c in Tree(target))
            {
                n++;
                if (!c.Visible) hidden++;
                // After 250 entries logging stops but counting goes on, so the totals cover the
                // whole tree. ListBounds stops outright instead.
                if (n > 250) continue;
                PerformanceLogger.Event("элементы", "{0}: {1}{2}{3} «{4}»{5}", name, new string(' ', 2 * Depth(c, target)), c.GetType().Name,
                    string.IsNullOrEmpty(c.Name) ? "" : " " + c.Name, Caption(c), c.Visible ? "" : " (скрыт)");
            }
            PerformanceLogger.Event("элементы", "{0}: всего {1}, скрытых {2}", name, n, hidden);
        }

        /// <summary>Шрифты окна: сколько элементов каким семейством и кеглем, и сколько — чужим шрифтом.</summary>
        static void DescribeFonts(Control target, string name)
        {
            if (target == null) return;
            var uses = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (Control c in WithTree(target))
            {
                if (c.Font == null) continue;
                // The key is family, size, unit and style, for example "Segoe UI 9pt Regular". The
                // size is rounded to one decimal.
                string key = string.Format("{0} {1:0.#}{2} {3}", c.Font.FontFamily.Name, c.Font.Size, c.Font.Unit == GraphicsUnit.Pixel ? "px" : "pt", c.Font.Style);
                int k;
                // On a miss, k stays 0, so the first use stores 1.
                uses.TryGetValue(key, out k);
                uses[key] = k + 1;
            }
            int foreign = 0, total = 0;
            CountFonts(target, ref foreign, ref total);
            foreach (KeyValuePair<string, int> u in uses) PerformanceLogger.Event("шрифты", "{0}: {1} — {2} эл.", name, u.Key, u.Value);
            PerformanceLogger.Event("шрифты", "{0}: элементов {1}, не акцентным и не моноширинным шрифтом {2}", name, total, foreign);
        }

        /// <summary>Сам элемент и всё его дерево.</summary>
        static IEnumerable<Control> WithTree(Control root)
        {
            yield return root;
            foreach (Control c in Tree(root)) yield return c;
        }

        /// <summary>
        /// Текст, который не помещается в свой элемент: надписи, у которых текст в ширину элемента
        /// по словам выходит ниже его высоты, и кнопки уже своей строки. Мерится так же, как
        /// рисуют надписи программы, — через GDI+.
        /// </summary>
        static void CheckText(Control target, string name)
        {
            if (target == null) return;
            int found = 0;
            using (Bitmap probe = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(probe))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                foreach (Control c in Tree(target))
                {
                    if (!Shown(c, target) || string.IsNullOrEmpty(c.Text) || c.Font == null) continue;
                    if (!(c is Label || c is ButtonBase)) continue;
                    // Padding is taken off, so the text is measured against the space it can
                    // really use.
                    int width = c.ClientSize.Width - c.Padding.Horizontal, height = c.ClientSize.Height - c.Padding.Vertical;
                    if (width < 4 || height < 4) continue;
                    // Buttons are measured as one unwrapped line against their width. Labels are
                    // wrapped to their width and measured against their height.
                    bool single = c is ButtonBase;
                    SizeF need = single ? g.MeasureString(c.Text, c.Font) : g.MeasureString(c.Text, c.Font, width);
                    // Two pixels of slack cover rounding and the last line's descent.
                    bool cut = single ? need.Width > width + 2 : need.Height > height + 2;
                    if (!cut) continue;
                    found++;
                    // Only the first 20 are logged, but all of them are counted.
                    if (found <= 20)
                        PerformanceLogger.Event("текст", "{0}: FAIL: «{1}» ({2}) обрезан — нужно {3:0}x{4:0}, есть {5}x{6}", name, Caption(c), c.GetType().Name, need.Width, need.Height, width, height);
                }
            }
            textFails += found;
            PerformanceLogger.Event("текст", "{0}: {1}", name, found == 0 ? "PASS: текст помещается" : "FAIL: обрезанных надписей " + found);
        }

        /// <summary>
        /// Элементы, вылезающие за правый край родителя, нулевого размера при видимости, и
        /// налезающие друг на друга соседние надписи и кнопки.
        /// </summary>
        static void CheckGeometry(Control target, string name)
        {
            if (target == null) return;
            var problems = new List<string>();
            foreach (Control c in Tree(target))
            {
                if (!Shown(c, target)) continue;
                // An element of zero size is recorded once, and its right edge is not checked.
                if (c.Width <= 0 || c.Height <= 0) { problems.Add(string.Format("{0} «{1}» нулевого размера", c.GetType().Name, Caption(c))); continue; }
                // Scrolled content may be taller than its viewport, so only the right edge is held
                // to the parent; it must not run past it by more than a pixel.
                Control p = c.Parent;
                if (p != null && c.Right > p.ClientSize.Width + 1 && !(p is ScrollableControl && ((ScrollableControl)p).AutoScroll))
                    problems.Add(string.Format("{0} «{1}» вылезает вправо за {2}: {3} > {4}", c.GetType().Name, Caption(c), p.GetType().Name, c.Right, p.ClientSize.Width));
            }
            // Overlaps are checked only between visible leaf siblings of the same parent. Elements
            // in different parents are never compared.
            foreach (Control parent in WithTree(target))
            {
                var leaves = new List<Control>();
                foreach (Control c in parent.Controls)
                    if (c.Visible && c.Controls.Count == 0 && (c is Label || c is ButtonBase || c is TextBoxBase || c is SmoothLabel)) leaves.Add(c);
                for (int i = 0; i < leaves.Count; i++)
                    for (int j = i + 1; j < leaves.Count; j++)
                    {
                        Rectangle overlap = Rectangle.Intersect(leaves[i].Bounds, leaves[j].Bounds);
                        // An overlap of a couple of pixels is anti-aliasing room, not a collision.
                        if (overlap.Width > 2 && overlap.Height > 2)
                            problems.Add(string.Format("«{0}» налезает на «{1}» ({2}x{3})", Caption(leaves[i]), Caption(leaves[j]), overlap.Width, overlap.Height));
                    }
            }
            // Every problem is counted, even though only 20 are logged.
            geometryFails += problems.Count;
            for (int i = 0; i < problems.Count && i < 20; i++) PerformanceLogger.Event("геометрия", "{0}: FAIL: {1}", name, problems[i]);
            PerformanceLogger.Event("геометрия", "{0}: {1}", name, problems.Count == 0 ? "PASS: всё на местах" : "FAIL: нарушений " + problems.Count);
        }

        // ------------------------------ шрифты, масштаб, окна ---------------------------

        static void ReportFonts()
        {
            try
            {
                var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var fonts = new System.Drawing.Text.InstalledFontCollection())
                    foreach (FontFamily f in fonts.Families) installed.Add(f.Name);
                foreach (string wanted in new[] { "Segoe UI", "Unbounded", "Consolas" })
                    PerformanceLogger.Event("шрифты", "{0}: {1}", wanted, installed.Contains(wanted) ? "установлен" : "нет — будет замена");
                // Fonts asked for at 9 points, to show what the app's font helpers actually
                // return.
                using (Font ui = AppFonts.Ui(9f))
                using (Font accent = AppFonts.Accent(9f))
                using (Font mono = AppFonts.Mono(9f))
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    foreach (Font f in new[] { ui, accent, mono })
                        PerformanceLogger.Event("шрифты", "9 пт → {0}, {1:0.#} {2}, строка {3:0.#} px", f.FontFamily.Name, f.Size, f.Unit == GraphicsUnit.Pixel ? "px" : "pt", f.GetHeight(g));
                }
                PerformanceLogger.Event("шрифты", "шрифтов в системе {0}, шрифты окон {1}", installed.Count, Dpi.Legacy ? "в пунктах" : "в пикселях");
            }
            catch (Exception ex) { PerformanceLogger.Error("шрифты", "отчёт", ex); }
        }

        /// <summary>Масштаб каждого монитора и итог проверок текста и геометрии этапа dpi.</summary>
        static void ReportDpi()
        {
            try
            {
                foreach (Screen s in Screen.AllScreens)
                {
                    // The scale is taken at the monitor's centre point.
                    Point middle = new Point(s.Bounds.X + s.Bounds.Width / 2, s.Bounds.Y + s.Bounds.Height / 2);
                    PerformanceLogger.Event("dpi", "экран {0}{1}: {2}, рабочая область {3}, масштаб {4:0.##}, DPI {5:0}",
                        s.DeviceName, s.Primary ? " (основной)" : "", s.Bounds, s.WorkingArea, Dpi.ScaleAt(middle), WindowCapture.Native.WinApi.MonitorDpi(middle));
                }
                PerformanceLogger.Event("dpi", "масштаб окон {0:0.##}, системный DPI {1}", Dpi.UiScale, Dpi.SystemDpi);
                // A failure only ever sets the exit code. It is never set back to 0 here.
                if (textFails + geometryFails > 0) Environment.ExitCode = 1;
                PerformanceLogger.Event("dpi", "RESULT: {0}; обрезанного текста {1}, нарушений геометрии {2}",
                    textFails + geometryFails == 0 ? "PASS" : "FAIL", textFails, geometryFails);
            }
            catch (Exception ex) { PerformanceLogger.Error("dpi", "отчёт", ex); }
        }

        /// <summary>Все окна программы, которые открываются без Word и сети: снимок, шрифты и, на этапе dpi, проверки.</summary>
        static void ShootAllWindows()
        {
            var windows = new List<KeyValuePair<string, Func<Form>>>
            {
                new KeyValuePair<string, Func<Form>>("subscription", () => new SubscriptionForm()),
                new KeyValuePair<string, Func<Form>>("assignment", () => new AssignmentForm(null)),
                new KeyValuePair<string, Func<Form>>("guide", () => new GuideForm()),
                new KeyValuePair<string, Func<Form>>("series", () => new SeriesForm()),
                new KeyValuePair<string, Func<Form>>("newwork", () => NewWorkForm.Open(null)),
                new KeyValuePair<string, Func<Form>>("keycapture", () => new KeyCaptureDialog("Сделать снимок")),
                new KeyValuePair<string, Func<Form>>("colorpicker", () => new DarkColorPicker(Settings.ArrowColor)),
                new KeyValuePair<string, Func<Form>>("review", () => new ReviewDialog("Проверка работы",
                    "Задание: Настройка сети\r\n\r\n•  Нет вывода по второму этапу.\r\n•  Рисунок 3 без ссылки в тексте.", "Исправить замечания")),
                new KeyValuePair<string, Func<Form>>("wordpanel", () => { WordPanel.DiagNoWord = true; return new WordPanel(); }),
            };
            foreach (KeyValuePair<string, Func<Form>> w in windows)
            {
                Form f = null;
                try
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    // The window is built inside the try, so a constructor that throws is logged
                    // and the next window still runs.
                    f = w.Value();
                    // This time covers construction only, not showing or layout.
                    long built = sw.ElapsedMilliseconds;
                    f.StartPosition = FormStartPosition.Manual;
                    // Off every monitor but really shown, so layout runs and DrawToBitmap has content.
                    f.Location = new Point(-32000, -32000);
                    f.Show();
                    // The pump gives the shown form time for layout and first paint before it is
                    // captured.
                    Pump(350);
                    PerformanceLogger.Event("диаг", "окно {0} ({1}): построено за {2} мс, размер {3}x{4}", w.Key, f.GetType().Name, built, f.Width, f.Height);
                    ShotWindow(f, "window-" + w.Key + ".png");
                    DescribeFonts(f, w.Key);
                    if (geometryChecks) { CheckText(f, w.Key); CheckGeometry(f, w.Key); }
                }
                catch (Exception ex) { PerformanceLogger.Error("диаг", "окно " + w.Key, ex); }
                finally
                {
                    try { if (f != null && !f.IsDisposed) { f.Hide(); f.Dispose(); } } catch { }
                    // The flag is cleared in finally, so later code sees the panel with Word even
                    // when this window failed.
                    if (w.Key == "wordpanel") WordPanel.DiagNoWord = false;
                    Pump(100);
                }
            }
        }

        // ------------------------------ редактор: стрелки, размытие, масштаб ---------------------------

        /// <summary>Лист стрелок: прямые во все стороны, изогнутые, разной толщины и масштаба.</summary>
        static void ShootArrows()
        {
            try
            {
                using (Bitmap sheet = new Bitmap(1200, 800, PixelFormat.Format32bppArgb))
                using (Graphics g = Graphics.FromImage(sheet))
                using (Font label = AppFonts.UiDevicePx(13))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.White);
                    // The right half is dark, so arrows are seen on both backgrounds.
                    using (SolidBrush dark = new SolidBrush(Color.FromArgb(28, 31, 37))) g.FillRectangle(dark, 600, 0, 600, 800);
                    int drawn = 0;
                    Stopwatch sw = Stopwatch.StartNew();
                    // Eight directions around two centres, one on the light half and one on the dark.
                    foreach (Point centre in new[] { new Point(300, 200), new Point(900, 200) })
                        for (int i = 0; i < 8; i++)
                        {
                            // Directions are 45° apart. Each arrow runs from radius 40 to radius
                            // 150.
                            double a = i * Math.PI / 4;
                            Point end = new Point(centre.X + (int)(150 * Math.Cos(a)), centre.Y + (int)(150 * Math.Sin(a)));
                            Point start = new Point(centre.X + (int)(40 * Math.Cos(a)), centre.Y + (int)(40 * Math.Sin(a)));
                            ArrowPainter.Draw(g, new ArrowAnnotation(start, end), false, 1f);
                            drawn++;
                        }
                    // Curved arrows with spread control points, thin to thick, one with its handles.
                    float[] widths = { 2f, 4f, 7f, 11f };
                    for (int i = 0; i < widths.Length; i++)
                    {
                        int x = 60 + i * 280;
                        ArrowAnnotation arrow = new ArrowAnnotation(new Point(x, 720), new Point(x + 200, 470));
                        arrow.Control1 = new PointF(x - 30, 560); arrow.Control2 = new PointF(x + 240, 640); arrow.HasCurve = true;
                        arrow.Width = widths[i];
                        arrow.Color = i % 2 == 0 ? Color.OrangeRed : Color.FromArgb(0, 150, 255);
                        ArrowPainter.Draw(g, arrow, i == 3, 1f);
                        g.DrawString(widths[i] + " px", label, i < 2 ? Brushes.Black : Brushes.White, x, 740);
                        drawn++;
                    }
                    // The same arrow at half and double scale, as at other zoom levels.
                    foreach (float scale in new[] { 0.5f, 2f })
                    {
                        // The two scales get different start and end points, so the copies do not
                        // sit on top of each other.
                        ArrowAnnotation small = new ArrowAnnotation(new Point(scale < 1 ? 200 : 150, 420), new Point(scale < 1 ? 500 : 260, 360));
                        ArrowPainter.Draw(g, small, false, scale);
                        drawn++;
                    }
                    sw.Stop();
                    sheet.Save(Path.Combine(OutDir, "arrows.png"), ImageFormat.Png);
                    PerformanceLogger.Event("диаг", "стрелки: {0} шт. за {1:F1} мс, лист arrows.png", drawn, sw.Elapsed.TotalMilliseconds);
                }
            }
            catch (Exception ex) { Environment.ExitCode = 1; PerformanceLogger.Error("диаг", "лист стрелок", ex); }
        }

        /// <summary>Средняя разница по каналам между двумя снимками в области (0…255).</summary>
        static double MeanDifference(Bitmap a, Bitmap b, Rectangle area)
        {
            // The area is clipped to both images, so sizes that differ never read out of range.
            area.Intersect(new Rectangle(Point.Empty, a.Size));
            area.Intersect(new Rectangle(Point.Empty, b.Size));
            // An empty area returns 0. A blurred side with no overlap would then fail the "changed
            // > 1" test.
            if (area.Width <= 0 || area.Height <= 0) return 0;
            long sum = 0, n = 0;
            // Stepping by 4 in both axes samples one pixel in 16. The result is the mean over the
            // three channels, 0..255. For example, a 30-level change in one channel only gives 10.
            for (int y = area.Top; y < area.Bottom; y += 4)
                for (int x = area.Left; x < area.Right; x += 4)
                {
                    Color p = a.GetPixel(x, y), q = b.GetPixel(x, y);
                    sum += Math.Abs(p.R - q.R) + Math.Abs(p.G - q.G) + Math.Abs(p.B - q.B);
                    n++;
                }
            return n == 0 ? 0 : sum / (3.0 * n);
        }

        static EditorForm OpenDiagnosticEditor(string image)
        {
            EditorForm editor = new EditorForm(image);
            editor.StartPosition = FormStartPosition.Manual;
            editor.Location = new Point(-32000, -32000);
            editor.Show();
            Pump(500);
            return editor;
        }

        /// <summary>
        /// Размытие внутри и снаружи рамки, обычное и в движении: рамка на пробном снимке, итог
        /// редактора в файл и проверка, что меняется только нужная сторона рамки.
        /// </summary>
        static void ShootBlur()
        {
            D2DRenderer.ForceDisabled = true;
            string image = EnsureDiagnosticImage();
            if (image == null) return;
            EditorForm editor = null;
            int fails = 0;
            try
            {
                editor = OpenDiagnosticEditor(image);
                AnnotationCanvas canvas = FindCanvas(editor);
                if (canvas == null) { PerformanceLogger.Event("размытие", "FAIL: холст в редакторе не найден"); Environment.ExitCode = 1; return; }
                // The frame holds the yellow block on the dark half and the probe outside holds the
                // blue ellipse: both have hard edges that any blur moves.
                Rectangle frame = new Rectangle(560, 100, 340, 240);
                Rectangle inside = Rectangle.Inflate(frame, -20, -20);
                Rectangle outside = new Rectangle(60, 100, 320, 220);
                // The same frame without blur is the baseline, so the frame's own dimming of the
                // outside does not count as a change.
                canvas.Highlights.Clear();
                canvas.Highlights.Add(new HighlightRect(frame));
                editor.RefreshBlurredBitmap();
                canvas.Invalidate();
                Pump(250);
                using (Bitmap plain = canvas.GetFullCompositeImage())
                {
                    plain.Save(Path.Combine(OutDir, "blur-none.png"), ImageFormat.Png);
                    foreach (BlurState state in new[] { BlurState.BlurInside, BlurState.BlurOutside, BlurState.MotionInside, BlurState.MotionOutside })
                    {
                        canvas.Highlights.Clear();
                        HighlightRect h = new HighlightRect(frame);
                        canvas.Highlights.Add(h);
                        Stopwatch sw = Stopwatch.StartNew();
                        // Outside blur is set through a method of its own, while the other states
                        // are set straight on the frame.
                        if (state == BlurState.BlurOutside) canvas.SetBlurOutsideForDiagnostics(h);
                        else h.CurrentBlurState = state;
                        editor.RefreshBlurredBitmap();
                        canvas.Invalidate();
                        Pump(250);
                        using (Bitmap result = canvas.GetFullCompositeImage())
                        {
                            sw.Stop();
                            string file = "blur-" + state.ToString().ToLowerInvariant() + ".png";
                            result.Save(Path.Combine(OutDir, file), ImageFormat.Png);
                            // Differences are measured against the unblurred composite, not
                            // against the source picture.
                            double inDiff = MeanDifference(plain, result, inside), outDiff = MeanDifference(plain, result, outside);
                            bool inner = state == BlurState.BlurInside || state == BlurState.MotionInside;
                            double changed = inner ? inDiff : outDiff, kept = inner ? outDiff : inDiff;
                            // The blurred side must move visibly and the other side stay as it was.
                            bool ok = changed > 1 && kept < changed / 3;
                            if (!ok) fails++;
                            PerformanceLogger.Event("размытие", "{0}: {1} внутри рамки изменилось на {2:F1}, снаружи на {3:F1}; {4:F0} мс, {5}",
                                state, ok ? "PASS" : "FAIL", inDiff, outDiff, sw.Elapsed.TotalMilliseconds, file);
                        }
                    }
                }
                canvas.Highlights.Clear();
            }
            catch (Exception ex) { fails++; PerformanceLogger.Error("размытие", "проверка", ex); }
            finally
            {
                try { if (editor != null) { editor.Hide(); editor.Dispose(); } } catch { }
                D2DRenderer.ForceDisabled = false;
            }
            if (fails > 0) Environment.ExitCode = 1;
            PerformanceLogger.Event("размытие", "RESULT: {0}; FAIL={1}", fails == 0 ? "PASS" : "FAIL", fails);
        }

        /// <summary>Редактор на нескольких масштабах: снимок окна и совпадение масштаба холста с заданным.</summary>
        static void ShootZoom()
        {
            D2DRenderer.ForceDisabled = true;
            string image = EnsureDiagnosticImage();
            if (image == null) return;
            EditorForm editor = null;
            int fails = 0;
            try
            {
                editor = OpenDiagnosticEditor(image);
                // The size is given at 100% and scaled for the current DPI.
                editor.Size = Dpi.Px(new Size(1000, 700));
                editor.PerformLayout();
                Pump(300);
                AnnotationCanvas canvas = FindCanvas(editor);
                foreach (float zoom in new[] { 0.25f, 0.5f, 1f, 2f, 4f })
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    editor.SetZoom(zoom);
                    // The zoom animates on a timer; it is pumped until the level settles or 2 s pass.
                    while (Math.Abs(editor.ZoomLevel - zoom) > 0.005f && sw.ElapsedMilliseconds < 2000) Pump(20);
                    Pump(150);
                    // Without a canvas, only the editor's own level is checked.
                    bool ok = Math.Abs(editor.ZoomLevel - zoom) <= 0.005f && (canvas == null || Math.Abs(canvas.DrawScale - zoom) < 0.02f);
                    if (!ok) fails++;
                    // The percent is zero-padded: 0.25 gives zoom-025.png and 4 gives
                    // zoom-400.png.
                    string file = string.Format("zoom-{0:000}.png", zoom * 100);
                    Save(editor, file);
                    PerformanceLogger.Event("масштаб", "{0:0%}: {1} масштаб {2:F3}, холст {3}, за {4} мс",
                        zoom, ok ? "PASS" : "FAIL", editor.ZoomLevel, canvas == null ? "нет" : canvas.DrawScale.ToString("F3"), sw.ElapsedMilliseconds);
                }
            }
            catch (Exception ex) { fails++; PerformanceLogger.Error("масштаб", "снимки", ex); }
            finally
            {
                try { if (editor != null) { editor.Hide(); editor.Dispose(); } } catch { }
                D2DRenderer.ForceDisabled = false;
            }
            if (fails > 0) Environment.ExitCode = 1;
            PerformanceLogger.Event("масштаб", "RESULT: {0}; FAIL={1}", fails == 0 ? "PASS" : "FAIL", fails);
        }

        // ------------------------------ поведение для человека ---------------------------

        static void CheckUx()
        {
            // The counter is reset so this run's RESULT counts only these checks.
            uxFails = 0;
            CheckWindowReveal();
            CheckExitNotBlocked();
            CheckWordThread();
            CheckCaptureArrival();
            CheckEditorFlight();
            CheckWordPanelSlide();
            PerformanceLogger.Event("ux", "RESULT: {0}; FAIL={1}", uxFails == 0 ? "PASS" : "FAIL", uxFails);
        }

        /// <summary>
        /// Разворот редактора на рабочую область и возврат: окно встаёт ровно на место, картинка
        /// остаётся по центру, кадры анимации идут без провалов.
        /// </summary>
        static void CheckMaximizeAnimation()
        {
            // The counter is reset so this run's RESULT counts only its own checks.
            uxFails = 0;
            string source = Path.Combine(OutDir, "perf-source-1920x1080.png");
            BuildPerfImage(source, new Size(1920, 1080));
            EditorForm ed = null;
            var frames = new List<Rectangle>();
            try
            {
                ed = new EditorForm(source);
                Rectangle work = ScreenGeometry.ActiveWorkingArea;
                ed.StartPosition = FormStartPosition.Manual;
                ed.Bounds = new Rectangle(work.X + work.Width / 6, work.Y + work.Height / 6, work.Width * 2 / 3, work.Height * 2 / 3);
                ed.Show();
                Pump(900);
                Rectangle before = ed.DiagWindowBounds;
                EditorForm.DiagBoundsFrame = r => frames.Add(r);
                Stopwatch sw = Stopwatch.StartNew();
                ed.DiagToggleMaximize();
                Pump(900);
                long took = sw.ElapsedMilliseconds;
                Rectangle wide = ed.DiagWindowBounds;
                Rectangle area = Screen.FromControl(ed).WorkingArea;
                UxCheck("разворот встаёт на рабочую область", wide == area, string.Format("окно {0}, рабочая область {1}", wide, area));
                PointF centre = ed.DiagImageCenterOnScreen;
                // The picture is centred in the window; with a 2 px allowance for rounding.
                UxCheck("картинка по центру развёрнутого окна", Math.Abs(centre.X - (wide.X + wide.Width / 2f)) <= 2 && Math.Abs(centre.Y - (wide.Y + wide.Height / 2f)) <= 2,
                    string.Format("центр картинки {0:F0},{1:F0}, окна {2},{3}", centre.X, centre.Y, wide.X + wide.Width / 2, wide.Y + wide.Height / 2));
                int shrinks = 0;
                // Each frame is compared with the one before it. One backward step in either width
                // or height counts as a roll-back.
                for (int i = 1; i < frames.Count; i++) if (frames[i].Width < frames[i - 1].Width || frames[i].Height < frames[i - 1].Height) shrinks++;
                UxCheck("рамка разворота только растёт", shrinks == 0, string.Format("кадров рамки {0}, откатов {1}", frames.Count, shrinks));
                // Frame gaps longer than 50 ms count as a stall.
                UxCheck("кадры разворота без провалов", FrameLoop.WorstGap() < 50, string.Format("худший промежуток {0:F0} мс при {1} Гц, всего {2} мс", FrameLoop.WorstGap(), FrameLoop.Hz, took));
                // The list is cleared so the restore pass is judged only on its own frames.
                frames.Clear();
                ed.DiagToggleMaximize();
                Pump(900);
                UxCheck("возврат на прежнее место", ed.DiagWindowBounds == before, string.Format("было {0}, стало {1}", before, ed.DiagWindowBounds));
                int grows = 0;
                for (int i = 1; i < frames.Count; i++) if (frames[i].Width > frames[i - 1].Width || frames[i].Height > frames[i - 1].Height) grows++;
                UxCheck("рамка возврата только сжимается", grows == 0, string.Format("кадров рамки {0}, откатов {1}", frames.Count, grows));
            }
            catch (Exception ex) { UxCheck("разворот редактора", false, ex.ToString()); }
            finally
            {
                // The static hook is cleared first, so it stops filling this method's list after
                // the check ends.
                EditorForm.DiagBoundsFrame = null;
                try { if (ed != null) { ed.Hide(); ed.Dispose(); } } catch { }
            }
            PerformanceLogger.Event("ux", "RESULT: {0}; FAIL={1}", uxFails == 0 ? "PASS" : "FAIL", uxFails);
        }

        // ------------------------------ запись кадров с экрана ---------------------------

        /// <summary>Кадры области экрана с фонового потока, пока идёт сценарий.</summary>
        sealed class Film : IDisposable
        {
            public readonly List<Bitmap> Frames = new List<Bitmap>();
            public readonly List<double> Times = new List<double>();
            public readonly Stopwatch Clock = Stopwatch.StartNew();
            readonly Rectangle area;
            readonly int limit;
            volatile bool stop;
            readonly Thread shooter;

            public Film(Rectangle watch, int limit)
            {
                // Parts of the area off every screen are dropped. If nothing is left, Start never
                // starts the thread and no frames are recorded.
                area = Rectangle.Intersect(watch, SystemInformation.VirtualScreen);
                this.limit = limit;
                shooter = new Thread(Shoot) { IsBackground = true };
            }

            public Rectangle Area { get { return area; } }

            public void Start() { if (area.Width > 0 && area.Height > 0) shooter.Start(); }

            void Shoot()
            {
                try
                {
                    // The limit caps memory, since every frame is a full-size bitmap kept until
                    // Dispose.
                    while (!stop && Frames.Count < limit)
                    {
                        Bitmap frame = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb);
                        using (Graphics g = Graphics.FromImage(frame)) g.CopyFromScreen(area.Location, Point.Empty, area.Size);
                        double at = Clock.Elapsed.TotalMilliseconds;
                        // The Frames lock also guards Times, so an index in one list always
                        // matches the other. Readers only use the lists after Stop.
                        lock (Frames) { Frames.Add(frame); Times.Add(at); }
                        // The 10 ms sleep plus capture time keeps the rate below 100 frames a
                        // second.
                        Thread.Sleep(10);
                    }
                }
                catch (Exception e) { PerformanceLogger.Error("запись", "кадр", e); }
            }

            public void Stop()
            {
                stop = true;
                // The join gives up after 4 s. Dispose then frees the frames even if the thread is
                // still inside a capture.
                if (shooter.IsAlive) shooter.Join(4000);
            }

            /// <summary>Средняя яркость кадра (0…255) по редкой сетке точек.</summary>
            public static double Brightness(Bitmap b)
            {
                long sum = 0, n = 0;
                for (int y = 0; y < b.Height; y += 8)
                    for (int x = 0; x < b.Width; x += 8)
                    {
                        Color c = b.GetPixel(x, y);
                        sum += c.R + c.G + c.B; n++;
                    }
                return n == 0 ? 0 : sum / (3.0 * n);
            }

            /// <summary>Лист уменьшенных кадров с подписями времени от точки отсчёта.</summary>
            public void SaveSheet(string name, double from, HashSet<int> marked)
            {
                if (Frames.Count == 0) return;
                const int cell = 200, perRow = 8;
                // The sheet shows at most 96 cells, which is 12 rows of 8.
                int count = Math.Min(Frames.Count, 96);
                // Cell height keeps the frame's aspect ratio and is at least 40 px. A 1920x1080
                // frame gives 1080*200/1920 = 112 px.
                int row = Math.Max(40, Frames[0].Height * cell / Math.Max(1, Frames[0].Width));
                int rows = (count + perRow - 1) / perRow;
                using (Bitmap sheet = new Bitmap(perRow * (cell + 4) + 4, rows * (row + 18) + 4, PixelFormat.Format32bppArgb))
                using (Graphics g = Graphics.FromImage(sheet))
                using (Font font = new Font("Consolas", 7.5f))
                using (SolidBrush normal = new SolidBrush(Color.White))
                using (SolidBrush bad = new SolidBrush(Color.FromArgb(255, 110, 90)))
                {
                    g.Clear(Color.FromArgb(20, 22, 28));
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    // With more frames than cells, frames are picked evenly across the run.
                    for (int k = 0; k < count; k++)
                    {
                        // When there are more frames than cells, indices are spread over the whole
                        // run. For example, with 300 frames in 96 cells, cell 1 shows frame 3
                        // (299/95) and cell 95 shows frame 299.
                        int i = count == Frames.Count ? k : (int)((long)k * (Frames.Count - 1) / Math.Max(1, count - 1));
                        int x = 4 + (k % perRow) * (cell + 4), y = 4 + (k / perRow) * (row + 18);
                        g.DrawImage(Frames[i], new Rectangle(x, y, cell, row));
                        g.DrawString(string.Format("{0:0} мс", Times[i] - from), font, marked != null && marked.Contains(i) ? bad : normal, x + 2, y + row + 2);
                    }
                    string path = Path.Combine(OutDir, name);
                    sheet.Save(path, ImageFormat.Png);
                    PerformanceLogger.Event("запись", "кадры: {0}", path);
                }
            }

            public void Dispose()
            {
                Stop();
                foreach (Bitmap b in Frames) b.Dispose();
                Frames.Clear();
            }
        }

        /// <summary>Запись разворота редактора и возврата: лист кадров и отдельные кадры в файлы.</summary>
        static void RecordMaximizePicture()
        {
            string source = Path.Combine(OutDir, "perf-source-1920x1080.png");
            BuildPerfImage(source, new Size(1920, 1080));
            EditorForm ed = null;
            Rectangle work = ScreenGeometry.ActiveWorkingArea;
            using (Film film = new Film(work, 400))
            {
                double toggled = 0, back = 0;
                try
                {
                    ed = new EditorForm(source);
                    ed.StartPosition = FormStartPosition.Manual;
                    ed.Bounds = new Rectangle(work.X + work.Width / 5, work.Y + work.Height / 5, work.Width * 3 / 5, work.Height * 3 / 5);
                    ed.Show();
                    Pump(900);
                    // Recording starts only after the editor has settled, so the frame limit is
                    // not spent on its opening.
                    film.Start();
                    // About 200 ms of frames before the toggle show the window at rest.
                    Pump(200);
                    toggled = film.Clock.Elapsed.TotalMilliseconds;
                    ed.DiagToggleMaximize();
                    Pump(1000);
                    back = film.Clock.Elapsed.TotalMilliseconds;
                    ed.DiagToggleMaximize();
                    Pump(1000);
                }
                catch (Exception ex) { Environment.ExitCode = 1; PerformanceLogger.Error("разворот", "запись", ex); }
                finally
                {
                    film.Stop();
                    try { if (ed != null) { ed.Hide(); ed.Dispose(); } } catch { }
                }
                PerformanceLogger.Event("разворот", "записано кадров {0}, разворот на {1:0} мс, возврат на {2:0} мс", film.Frames.Count, toggled, back);
                try
                {
                    film.SaveSheet("maxrec-frames.png", toggled, null);
                    // Frames around each toggle go to files of their own.
                    foreach (double at in new[] { toggled + 40, toggled + 150, toggled + 400, back + 40, back + 150, back + 400 })
                    {
                        int pick = -1;
                        // The frame closest in time to each target is picked. Two targets can pick
                        // the same frame, and its file is then written twice.
                        for (int i = 0; i < film.Times.Count; i++) if (pick < 0 || Math.Abs(film.Times[i] - at) < Math.Abs(film.Times[pick] - at)) pick = i;
                        // File names count from the first toggle, so frames around the return are
                        // named at about 1000 ms and later.
                        if (pick >= 0) film.Frames[pick].Save(Path.Combine(OutDir, string.Format("maxrec-{0:0}ms.png", film.Times[pick] - toggled)), ImageFormat.Png);
                    }
                }
                catch (Exception ex) { PerformanceLogger.Error("разворот", "кадры в файлы", ex); }
            }
        }

        /// <summary>
        /// Появление редактора без вспышки: кадры его места на экране от вызова показа до
        /// установившегося вида; вспышка — кадр, который ярче или темнее и исходного фона, и
        /// итога более чем на 60 уровней.
        /// </summary>
        static void RecordFlash(string name, Func<EditorForm> make, Action<EditorForm> present, Rectangle place)
        {
            EditorForm ed = null;
            // The watched area is 20 scaled pixels wider on each side, so a flash just outside the
            // window's final place is still caught.
            Rectangle watch = Rectangle.Inflate(place, Dpi.Px(20), Dpi.Px(20));
            using (Film film = new Film(watch, 300))
            {
                double shown = 0;
                try
                {
                    ed = make();
                    film.Start();
                    // These 150 ms of frames before the show call become the background brightness
                    // and the zero point of the frame times.
                    Pump(150);
                    shown = film.Clock.Elapsed.TotalMilliseconds;
                    present(ed);
                    Pump(1800);
                }
                catch (Exception ex) { Environment.ExitCode = 1; PerformanceLogger.Error("вспышка", name, ex); }
                finally
                {
                    film.Stop();
                    try { if (ed != null && !ed.IsDisposed) { ed.Hide(); ed.Dispose(); } } catch { }
                }
                // At least two frames are needed. The first frame is the background and the last
                // is the settled result, so both are left out of the flash test.
                int last = film.Frames.Count - 1;
                if (last < 1) { PerformanceLogger.Event("вспышка", "{0}: кадров нет — записывать нечего", name); return; }
                double start = Film.Brightness(film.Frames[0]), end = Film.Brightness(film.Frames[last]);
                var flashes = new HashSet<int>();
                for (int i = 1; i < last; i++)
                {
                    double b = Film.Brightness(film.Frames[i]);
                    // Only overshoot counts as a flash. For example, with background 30 and final
                    // 200, a frame is flagged only above 260 or below -30. A plain fade from dark
                    // to light never trips it.
                    if (b > Math.Max(start, end) + 60 || b < Math.Min(start, end) - 60) flashes.Add(i);
                }
                film.SaveSheet("flash-" + name + "-frames.png", shown, flashes);
                if (flashes.Count > 0) Environment.ExitCode = 1;
                PerformanceLogger.Event("вспышка", "{0}: {1} кадров {2}, яркость фона {3:F0}, итога {4:F0}, вспышек {5}",
                    name, flashes.Count == 0 ? "PASS:" : "FAIL:", film.Frames.Count, start, end, flashes.Count);
            }
        }

        /// <summary>Открытие файла в редакторе (как «Открыть в Autoformat»): появление без вспышки.</summary>
        static void RecordOpenFlash()
        {
            string image = EnsureDiagnosticImage();
            if (image == null) return;
            Rectangle work = ScreenGeometry.ActiveWorkingArea;
            // The file editor opens centred on the working area, at most the picture's size.
            Rectangle place = new Rectangle(work.X + (work.Width - Math.Min(work.Width, 1000)) / 2, work.Y + (work.Height - Math.Min(work.Height, 700)) / 2,
                Math.Min(work.Width, 1000), Math.Min(work.Height, 700));
            RecordFlash("file", () => new EditorForm(image), ed => ed.Show(), place);
        }

        /// <summary>Живой снимок: экран снимается, область прилетает в редактор, как после выделения.</summary>
        static void RecordLiveCapture()
        {
            Bitmap desk = null;
            try
            {
                Rectangle full = ScreenGeometry.BeginCapture();
                desk = new Bitmap(full.Width, full.Height, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(desk)) g.CopyFromScreen(full.Location, Point.Empty, full.Size);
                // The region is in the captured desktop's coordinates, within its middle
                // two-thirds and at most 1100x700.
                Rectangle region = new Rectangle(full.Width / 6, full.Height / 6, Math.Min(1100, full.Width * 2 / 3), Math.Min(700, full.Height * 2 / 3));
                Bitmap shot = desk;
                RecordFlash("live", () =>
                {
                    using (GraphicsPath path = new GraphicsPath())
                    {
                        path.AddRectangle(region);
                        return new EditorForm(shot, path);
                    }
                }, ed => CaptureArrival.Open(ed, region), ScreenGeometry.ToScreen(Rectangle.Inflate(region, region.Width / 4, region.Height / 4)));
            }
            catch (Exception ex) { Environment.ExitCode = 1; PerformanceLogger.Error("вспышка", "живой снимок", ex); }
            finally { if (desk != null) desk.Dispose(); }
        }

        /// <summary>Время открытия редактора: из файла и из снимка экрана, от конструктора до показа.</summary>
        static void MeasureEditorOpening()
        {
            // The fast renderer is explicitly left on here, unlike the blur and zoom runs.
            D2DRenderer.ForceDisabled = false;
            string image = EnsureDiagnosticImage();
            if (image == null) return;
            foreach (bool fromFile in new[] { true, false })
            {
                var built = new List<double>();
                var visible = new List<double>();
                for (int run = 0; run < 4; run++)
                {
                    EditorForm ed = null;
                    Bitmap source = null;
                    try
                    {
                        bool shown = false;
                        Stopwatch sw = Stopwatch.StartNew();
                        if (fromFile) ed = new EditorForm(image);
                        else
                        {
                            source = new Bitmap(image);
                            using (GraphicsPath path = new GraphicsPath())
                            {
                                path.AddRectangle(new Rectangle(Point.Empty, source.Size));
                                ed = new EditorForm(source, path);
                            }
                        }
                        double ctor = sw.Elapsed.TotalMilliseconds;
                        ed.Shown += delegate { shown = true; };
                        if (fromFile) ed.Show(); else CaptureArrival.Open(ed, new Rectangle(Point.Empty, source.Size));
                        // The editor gets up to 5 s to raise Shown. The 1 ms sleep keeps the
                        // measured time close to the event.
                        while (!shown && sw.ElapsedMilliseconds < 5000) { Application.DoEvents(); Thread.Sleep(1); }
                        double toShown = sw.Elapsed.TotalMilliseconds;
                        // The first run pays for loading and JIT; it is logged but left out of the average.
                        PerformanceLogger.Event("открытие", "{0}, прогон {1}: конструктор {2:F0} мс, показ {3:F0} мс{4}",
                            fromFile ? "файл" : "снимок", run + 1, ctor, toShown, shown ? "" : " (Shown не пришёл)");
                        // Of the four runs, three are averaged.
                        if (run > 0) { built.Add(ctor); visible.Add(toShown); }
                        Pump(600);
                    }
                    catch (Exception ex) { Environment.ExitCode = 1; PerformanceLogger.Error("открытие", fromFile ? "файл" : "снимок", ex); }
                    finally
                    {
                        try { if (ed != null && !ed.IsDisposed) { ed.Hide(); ed.Dispose(); } } catch { }
                        // The source bitmap is disposed only after the editor that was built from
                        // it.
                        if (source != null) source.Dispose();
                        Pump(200);
                    }
                }
                if (built.Count > 0)
                    PerformanceLogger.Event("открытие", "{0}: конструктор в среднем {1:F0} мс, до показа {2:F0} мс (худшее {3:F0})",
                        fromFile ? "файл" : "снимок", Average(built), Average(visible), Max(visible));
            }
        }

        static double Average(List<double> values)
        {
            double sum = 0;
            foreach (double v in values) sum += v;
            return values.Count == 0 ? 0 : sum / values.Count;
        }

        static double Max(List<double> values)
        {
            // Starts at 0, so an empty list gives 0.
            double worst = 0;
            foreach (double v in values) worst = Math.Max(worst, v);
            return worst;
        }

        // ------------------------------ Word ---------------------------

        /// <summary>Связь с запущенным Word: время подключения, открытые документы, текст и тип каждой работы.</summary>
        static void ProbeWord()
        {
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                object app = WordIntegration.GetRunningWordApp();
                PerformanceLogger.Event("word", "подключение к Word: {0} за {1} мс", app != null ? "есть" : "нет — " + (WordIntegration.LastConnectError ?? "без причины"), sw.ElapsedMilliseconds);
                if (app == null) return;
                sw.Restart();
                List<WordDocumentInfo> docs = WordIntegration.GetOpenDocuments();
                PerformanceLogger.Event("word", "документов открыто: {0} (список за {1} мс)", docs == null ? 0 : docs.Count, sw.ElapsedMilliseconds);
                if (docs == null) return;
                foreach (WordDocumentInfo d in docs)
                {
                    sw.Restart();
                    string text = WordIntegration.GetDocumentText(d.DocumentObject) ?? "";
                    double read = sw.Elapsed.TotalMilliseconds;
                    WorkKind kind = WordIntegration.ReadWorkKind(d.DocumentObject);
                    // true asks for the introduction and false for the conclusion, matching the
                    // labels logged below.
                    bool intro = WordIntegration.HasSection(d.DocumentObject, true), concl = WordIntegration.HasSection(d.DocumentObject, false);
                    PerformanceLogger.Event("word", "«{0}» {1}: {2:N0} знаков за {3:F0} мс, тип {4}{5}, введение {6}, вывод {7}",
                        d.Name, string.IsNullOrEmpty(d.FullPath) ? "(не сохранён)" : d.FullPath, text.Length, read,
                        WorkKinds.Title(kind), kind == WorkKind.Unknown ? " (по тексту: " + WorkKinds.Title(WorkKinds.Detect(text)) + ")" : "",
                        intro ? "есть" : "нет", concl ? "есть" : "нет");
                }
            }
            catch (Exception ex) { Environment.ExitCode = 1; PerformanceLogger.Error("word", "проба", ex); }
        }

        /// <summary>
        /// Чтение docx без Word: файл из WC_DOCX или самый свежий .docx в «Документах» и на
        /// рабочем столе; длина текста, заголовок и время чтения.
        /// </summary>
        static void ReadDocxProbe()
        {
            string path = Environment.GetEnvironmentVariable("WC_DOCX");
            if (string.IsNullOrEmpty(path))
            {
                DateTime newest = DateTime.MinValue;
                // The newest file across both folders wins.
                foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.DesktopDirectory })
                {
                    try
                    {
                        string dir = Environment.GetFolderPath(folder);
                        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                        foreach (string f in Directory.GetFiles(dir, "*.docx"))
                        {
                            // Word's lock files (~$name.docx) are not documents.
                            if (Path.GetFileName(f).StartsWith("~$")) continue;
                            DateTime at = File.GetLastWriteTime(f);
                            if (at > newest) { newest = at; path = f; }
                        }
                    }
                    catch (Exception ex) { PerformanceLogger.Error("docx", "поиск файла", ex); }
                }
            }
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { PerformanceLogger.Event("docx", "файла .docx для пробы нет (WC_DOCX не задан)"); return; }
            Stopwatch sw = Stopwatch.StartNew();
            string reason;
            string text = DocxText.Read(path, out reason);
            sw.Stop();
            if (text == null)
            {
                Environment.ExitCode = 1;
                PerformanceLogger.Event("docx", "FAIL: {0} не прочитан: {1}", path, reason ?? "без причины");
                return;
            }
            // The head is the first non-blank line, cut to 80 characters.
            string head = "";
            foreach (string line in text.Split('\n'))
                if (line.Trim().Length > 0) { head = line.Trim(); break; }
            if (head.Length > 80) head = head.Substring(0, 80) + "…";
            PerformanceLogger.Event("docx", "PASS: {0}: {1:N0} знаков, {2} строк за {3:F0} мс; начало «{4}», тип по тексту: {5}",
                Path.GetFileName(path), text.Length, text.Split('\n').Length, sw.Elapsed.TotalMilliseconds, head, WorkKinds.Title(WorkKinds.Detect(text)));
        }

        /// <summary>Скорость вставки рисунков с подписью в пробный документ скрытого Word.</summary>
        static void CheckInsertSpeed()
        {
            Type word = null;
            try { word = WindowCapture.Native.ComActivation.TypeFromProgID("Word.Application"); }
            catch (Exception ex) { PerformanceLogger.Error("вставка", "поиск Word", ex); }
            if (word == null) { PerformanceLogger.Event("вставка", "Word не установлен — мерить нечего"); return; }
            object app = null, doc = null;
            var before = new HashSet<int>();
            // Word processes already running are remembered, so only processes started by this
            // probe count as left behind.
            foreach (Process p in Process.GetProcessesByName("WINWORD")) before.Add(p.Id);
            int fails = 0;
            try
            {
                app = Activator.CreateInstance(word);
                Com.TrySet(app, "Visible", false);
                Com.TrySet(app, "DisplayAlerts", 0);
                doc = Com.Call(Com.Get(app, "Documents"), "Add");
                // Insertions are routed into this hidden document instead of the user's Word.
                WordIntegration.UseForProbe(app, doc, "замер вставки");
                var times = new List<double>();
                Size[] sizes = { new Size(1200, 700), new Size(800, 600), new Size(500, 900), new Size(1600, 500), new Size(640, 480) };
                for (int i = 0; i < sizes.Length; i++)
                {
                    // Each picture gets its own colour.
                    using (Bitmap picture = TestPicture(sizes[i].Width, sizes[i].Height, Color.FromArgb(60 + i * 30, 90, 140)))
                    {
                        Stopwatch sw = Stopwatch.StartNew();
                        bool ok = WordIntegration.InsertImageWithCaption(picture, "Проверочное описание рисунка " + (i + 1) + " для замера скорости вставки.", "замер " + (i + 1));
                        sw.Stop();
                        if (!ok) fails++;
                        times.Add(sw.Elapsed.TotalMilliseconds);
                        PerformanceLogger.Event("вставка", "рисунок {0} {1}x{2}: {3} за {4:F0} мс", i + 1, sizes[i].Width, sizes[i].Height, ok ? "вставлен" : "НЕ вставлен — " + (WordIntegration.LastConnectError ?? ""), sw.Elapsed.TotalMilliseconds);
                    }
                }
                int shapes = ProbeShapeCount(doc);
                // Each inserted picture must appear as a shape. A count that is off by one is a
                // single failure.
                if (shapes != sizes.Length) fails++;
                PerformanceLogger.Event("вставка", "рисунков в документе {0} из {1}; вставка в среднем {2:F0} мс, худшая {3:F0} мс, первая {4:F0} мс",
                    shapes, sizes.Length, Average(times), Max(times), times.Count > 0 ? times[0] : 0);
            }
            catch (Exception ex) { fails++; PerformanceLogger.Error("вставка", "замер", ex); }
            finally
            {
                // The probe document is unhooked first, before the document and Word are closed
                // under it.
                WordIntegration.UseForProbe(null, null, null);
                WordIntegration.Forget();
                try { if (doc != null) Com.Call(doc, "Close", 0); } catch { }
                try { if (app != null) Com.Call(app, "Quit", 0); } catch { }
                doc = null; app = null;
                // Dropping the references and collecting lets the COM wrappers release Word, so
                // the Quit can actually end the process.
                try { GC.Collect(); GC.WaitForPendingFinalizers(); } catch { }
                int leaked = 0;
                // Processes left behind are only logged. They do not add to FAIL.
                foreach (Process p in Process.GetProcessesByName("WINWORD")) if (!before.Contains(p.Id)) leaked++;
                if (fails > 0) Environment.ExitCode = 1;
                PerformanceLogger.Event("вставка", "RESULT: {0}; FAIL={1}; пробных процессов Word осталось: {2}", fails == 0 ? "PASS" : "FAIL", fails, leaked);
            }
        }

        // ------------------------------ клиент и сервер ---------------------------

        /// <summary>Проверки логики клиента, которая уже однажды ломалась, без сети и Word.</summary>
        static void CheckClientRegressions()
        {
            int fails = 0;
            Action<string, bool, string> check = (what, ok, details) =>
            {
                if (!ok) fails++;
                PerformanceLogger.Event("регрессия", "{0} {1}{2}", ok ? "PASS:" : "FAIL:", what, string.IsNullOrEmpty(details) ? "" : " — " + details);
            };
            try
            {
                // A description with a JSON tail after the sentence: the tail must be cut off and
                // its title taken as the caption.
                var tail = new AiService.AiResult { Ok = true, Description = "На снимке окно настроек сети с заданным адресом, \"title\": \"Настройки сети\", \"confidence\": 0.9}" };
                AiService.RepairDescription(tail);
                check("хвост JSON отрезан от описания", tail.Description == "На снимке окно настроек сети с заданным адресом.", "«" + tail.Description + "»");
                check("подпись взята из хвоста JSON", tail.Caption == "Настройки сети", "«" + tail.Caption + "»");
                var plain = new AiService.AiResult { Ok = true, Description = "Поле \"title\" в форме заполнено.", Caption = "Форма" };
                AiService.RepairDescription(plain);
                check("обычное описание не тронуто", plain.Description == "Поле \"title\" в форме заполнено." && plain.Caption == "Форма", "«" + plain.Description + "»");

                Updater.Info info = Updater.ParseInfo("{\"version\":\"3.76\",\"url\":\"https://example.org/a.exe\",\"notes\":\"Правки\",\"mandatory\":false}");
                check("ответ об обновлении разобран", info != null && info.Version == "3.76" && info.Notes == "Правки", info == null ? "null" : info.Version);
                // "2.10" is newer than "2.9" only when the parts are compared as numbers.
                check("версии сравниваются числами", Updater.IsNewer("2.10", "2.9") && !Updater.IsNewer("2.9", "2.10"), null);

                check("лабораторная узнаётся по титулу", WorkKinds.Detect("ОТЧЁТ ПО ЛАБОРАТОРНОЙ РАБОТЕ № 3") == WorkKind.Lab, WorkKinds.Code(WorkKinds.Detect("ОТЧЁТ ПО ЛАБОРАТОРНОЙ РАБОТЕ № 3")));
                bool roundTrip = true;
                foreach (WorkKind k in WorkKinds.All) if (WorkKinds.FromCode(WorkKinds.Code(k)) != k) roundTrip = false;
                check("код типа работы читается обратно", roundTrip, null);

                string safe = NamingRule.SafeName("Отчёт: ЛР/3 \"сеть\"?");
                check("имя файла без запрещённых в системе знаков", safe.Length > 0 && safe.IndexOfAny(Path.GetInvalidFileNameChars()) < 0, safe);
                // The three counts cover the singular, the 11–14 exception and the few form.
                check("склонение числительных", NormControl.Plural(1, "ошибка", "ошибки", "ошибок") == "1 ошибка" && NormControl.Plural(12, "ошибка", "ошибки", "ошибок") == "12 ошибок"
                    && NormControl.Plural(22, "ошибка", "ошибки", "ошибок") == "22 ошибки", null);

                try
                {
                    using (Bitmap big = TestPicture(3000, 1000, Color.FromArgb(40, 110, 90)))
                    {
                        // Encoding is limited to a longest side of 1600. A 3000x1000 picture
                        // should come back at about 1600x533. The check allows 1500..1600 for the
                        // codec's rounding.
                        ImageCodec.Encoded encoded = ImageCodec.Encode(big, 1600, 85);
                        int side = 0;
                        using (MemoryStream ms = new MemoryStream(encoded.Bytes))
                        using (Image back = Image.FromStream(ms)) side = Math.Max(back.Width, back.Height);
                        check("снимок для сервера ужат до стороны 1600", side <= 1600 && side >= 1500, side + " px, " + encoded.MimeType);
                    }
                }
                catch (Exception ex) { check("снимок для сервера ужат до стороны 1600", false, ex.GetType().Name + ": " + ex.Message); }
                check("версия клиента — версия сборки", ServerBackend.AppVersion == typeof(Updater).Assembly.GetName().Version.ToString(), ServerBackend.AppVersion);
            }
            catch (Exception ex) { fails++; PerformanceLogger.Error("регрессия", "проверки", ex); }
            if (fails > 0) Environment.ExitCode = 1;
            PerformanceLogger.Event("регрессия", "RESULT: {0}; FAIL={1}", fails == 0 ? "PASS" : "FAIL", fails);
        }

        /// <summary>
        /// Описание одного и того же размеченного снимка без выреза из-под пометок и с ним:
        /// оба ответа сервера, подписи и время — рядом в журнале.
        /// </summary>
        static void CompareDetailDescriptions()
        {
            if (!AiService.IsReady) { PerformanceLogger.Event("вырез", "сервис описаний не готов: {0}", AiService.NotReadyMessage); return; }
            // The user's setting is flipped for each pass and put back in the finally block, even
            // when a request throws.
            bool sendWas = Settings.SendMarkDetail;
            try
            {
                using (Bitmap shot = TestPicture(1600, 900, Color.FromArgb(236, 239, 244)))
                {
                    Rectangle focus = new Rectangle(980, 520, 360, 200);
                    using (Graphics g = Graphics.FromImage(shot))
                    using (Font small = AppFonts.UiDevicePx(14))
                    using (Pen frame = new Pen(Color.Red, 4))
                    {
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        g.FillRectangle(Brushes.White, focus);
                        g.DrawString("IP-адрес: 192.168.1.12\nМаска: 255.255.255.0\nШлюз: 192.168.1.1", small, Brushes.Black, focus.X + 12, focus.Y + 14);
                        g.DrawRectangle(frame, focus);
                    }
                    var marks = new List<string> { "рамка: поле с адресом, маской и шлюзом" };
                    foreach (bool detail in new[] { false, true })
                    {
                        Settings.SendMarkDetail = detail;
                        AiService.AiResult answer = null;
                        Stopwatch sw = Stopwatch.StartNew();
                        AiService.DescribeAsync(shot, null, r => answer = r, null, false, null, true, marks, focus);
                        while (answer == null && sw.ElapsedMilliseconds < 90000) Pump(50);
                        // The answer variable is declared inside the loop, so each request's
                        // callback writes its own copy. A late reply to the first request cannot
                        // fill in the second one. Requests that time out are skipped without
                        // failing the run.
                        if (answer == null) { PerformanceLogger.Event("вырез", "{0}: ответа нет за 90 с", detail ? "с вырезом" : "без выреза"); continue; }
                        PerformanceLogger.Event("вырез", "{0}: {1} за {2:F1} с; подпись «{3}»; описание: {4}", detail ? "с вырезом" : "без выреза",
                            answer.Ok ? "ответ" : "ОТКАЗ — " + answer.Message, sw.Elapsed.TotalSeconds, answer.Caption, answer.Description);
                        // Whether the small text under the frame made it into the answer.
                        if (answer.Ok) PerformanceLogger.Event("вырез", "{0}: адрес из-под рамки в описании: {1}", detail ? "с вырезом" : "без выреза",
                            (answer.Description ?? "").Contains("192.168.1.12") ? "да" : "нет");
                    }
                }
            }
            catch (Exception ex) { Environment.ExitCode = 1; PerformanceLogger.Error("вырез", "сравнение", ex); }
            finally { Settings.SendMarkDetail = sendWas; }
        }
    }
}
