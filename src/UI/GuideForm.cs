/*
 * A borderless help window with a left column of topic buttons and a right scrollable page for the
 * chosen topic. The page shows a looping drawn diagram on a Stage panel, followed by a title, an
 * explanation and a key list, each sized to its text. The private constructor builds either the
 * general topic set or the editor set, makes one StepButton per topic, and calls Select(0). Select
 * fills the labels, relays the page, highlights the matching button and restarts the diagram. When
 * the window is visible and the topic really changes, Select also snapshots the page before and
 * after the change and slides the two bitmaps over an overlay panel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Helpers;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    // «Как пользоваться» — окно в том же каркасе, что и настройки: тёмный заголовок ОС,
    // боковой список и область содержимого без своей рамки. Вместо
    // многословного реестра горячих клавиш — рисованная анимация:
    // схема показывает коротким движением то, что иначе объяснялось бы несколькими
    // строками. Выбранный раздел въезжает в область содержимого с небольшим вертикальным
    // скольжением.
    // Та же оболочка используется и для команд рисовальной страницы.
    public sealed class GuideForm : Form
    {
        /// <summary>
        /// Builds the window with the editor topic set; in this mode ProcessCmdKey also closes the
        /// window on the hints key.
        /// </summary>
        public static GuideForm ForEditor()
        {
            return new GuideForm(true);
        }

        /// <summary>
        /// Builds the window with the general topic set.
        /// </summary>
        public GuideForm()
            : this(false)
        {
        }

        /// <summary>
        /// Runs before focused child controls see the key, so Escape closes the window whichever
        /// control has focus. In editor mode KeyBindings.HintsKey closes it too. Returning true
        /// marks the key as handled, so it goes no further.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape
                || (editorOnly && keyData == KeyBindings.HintsKey))
            {
                Close();
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Shared by the blur topic of both sets, so the two sets cannot drift apart.
        /// </summary>
        private const string BlurExplanation =
            "Размытие выделяет главное: рамку можно размыть внутри или снаружи. Это визуальный эффект, не гарантия удаления данных. Не снимайте личную и конфиденциальную информацию.";

        /// <summary>
        /// One binding per line; the keys label shows the newline-separated lines as a column.
        /// </summary>
        private const string BlurKeys =
            "Shift+ЛКМ по рамке — размыть внутри\n"
            + "Shift+ПКМ по рамке — размыть вокруг\n"
            + "Shift + двойной щелчок — смаз вместо размытия";

        // Длительность перехода между разделами.
        private const double SlideMs = 380;

        /// <summary>
        /// Filled once by BuildScenes in the constructor; a topic's position here is the Index of
        /// its StepButton and the value Select takes.
        /// </summary>
        private readonly List<Scene> scenes;
        /// <summary>
        /// Index of the topic on screen. It starts at 0, so the first Select(0) gets past the
        /// "already shown" check only because the title is still empty.
        /// </summary>
        private int current;
        /// <summary>
        /// Animated diagram panel at the top of the page; its bottom edge anchors the label stack
        /// in LayoutBody.
        /// </summary>
        private readonly Stage stage;
        private readonly SmoothLabel title;
        private readonly SmoothLabel text;
        private readonly SmoothLabel keys;
        /// <summary>
        /// Left column holding the StepButtons.
        /// </summary>
        private readonly GlassScrollPanel list;
        /// <summary>
        /// Right scrollable page holding the stage and the three labels; the slide overlay is added
        /// on top of it.
        /// </summary>
        private readonly GlassScrollPanel body;
        /// <summary>
        /// Picks the topic set in BuildScenes and enables the hints key in ProcessCmdKey.
        /// </summary>
        private readonly bool editorOnly;

        /// <summary>
        /// Overlay panel that exists only while a slide runs; non-null means a slide is in
        /// progress, and Select then refuses to start another.
        /// </summary>
        private Panel sheet;
        /// <summary>
        /// Snapshot of the page before the switch; owned by the form until EndSlide disposes it.
        /// </summary>
        private Bitmap sheetFrom;
        /// <summary>
        /// Snapshot of the page after the switch; while it is null, Sheet_Paint draws only the old
        /// snapshot.
        /// </summary>
        private Bitmap sheetTo;
        /// <summary>
        /// Measures slide progress; it stays null until both snapshots exist.
        /// </summary>
        private System.Diagnostics.Stopwatch sheetClock;
        /// <summary>
        /// +1 moves the old view up and brings the new one in from below; -1 does the reverse.
        /// </summary>
        private int sheetDirection;

        // Диагностика переключения: моменты кадров слайда от его начала.
        internal readonly List<double> SlideFrameTimes = new List<double>();

        // editorOnly — набор разделов с командами редактора вместо общего.
        private GuideForm(bool editorOnly)
        {
            // Stored first because BuildScenes reads it a few lines below.
            this.editorOnly = editorOnly;
            AppIcon.Apply(this);
            Text = editorOnly ? "Autoformat — команды редактора" : "Autoformat — как пользоваться";
            // No OS frame; DarkTitleBar draws a strip of DarkTitleBar.Height at the top, and all
            // content is placed below it.
            FormBorderStyle = FormBorderStyle.None;
            // Automatic scaling is off because every size here is scaled by hand through Dpi.Px.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Panel;
            ForeColor = Theme.Text;
            Font = AppFonts.UiPx(12);
            // Set the scaled size first, then shrink or move the window so it fits the screen's
            // work area.
            ClientSize = Dpi.Px(new Size(880, 560));
            ScreenGeometry.FitToWorkArea(this);
            // Lets the form's KeyDown handler see the arrow keys before the focused step button
            // does.
            KeyPreview = true;
            DarkTitleBar.Apply(this, editorOnly ? "Команды редактора" : "Как пользоваться", false);

            // The list must be filled before the loop below, which creates one button per entry.
            scenes = new List<Scene>();
            BuildScenes();

            // The list is 280 scaled pixels wide and the page starts at 300, which leaves a
            // 20-pixel gap between them.
            int top = DarkTitleBar.Height;
            int listW = Dpi.Px(280);
            int bodyLeft = Dpi.Px(300);

            list = new GlassScrollPanel();
            list.SetBounds(0, top, listW, ClientSize.Height - top);
            list.Ground = Theme.Field;
            list.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            Controls.Add(list);

            // Positions are logical pixels scaled by Dpi.Px. Buttons are 38 high on a 42 pitch,
            // giving a 4-pixel gap; the third button sits at 12 + 2×42 = 96.
            int ty = 12;
            for (int i = 0; i < scenes.Count; i++)
            {
                var step = new StepButton(scenes[i].Title, i);
                step.Bounds = Dpi.Px(new Rectangle(10, ty, 250, 38));
                // A for loop shares one i across all iterations, so each click handler needs its
                // own copy or every button would select scenes.Count.
                int index = i;
                step.Click += (s, e) => Select(index);
                list.Content.Controls.Add(step);
                ty += 42;
            }

            // Scroll extents are computed after all buttons are in place.
            list.SetupScroll();
            list.HookChildWheelEvents(list.Content);

            body = new GlassScrollPanel();
            body.SetBounds(
                bodyLeft,
                top,
                ClientSize.Width - bodyLeft,
                ClientSize.Height - top);
            body.Ground = Theme.Panel;
            body.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(body);

            // Content width is the page width minus 26 scaled pixels; LayoutBody recomputes it the
            // same way on resize.
            int bodyWidth = body.Width - Dpi.Px(26);
            stage = new Stage();
            // The stage has a fixed height of 300 scaled pixels; only its width follows the
            // window.
            stage.SetBounds(0, Dpi.Px(16), bodyWidth, Dpi.Px(300));
            body.Content.Controls.Add(stage);

            // ADR-137: подпись и пояснение подстраиваются под длину выбранного раздела.
            title = new SmoothLabel
            {
                Font = AppFonts.AccentPx(17),
                ForeColor = Theme.Text,
                AutoSize = false,
                BackColor = Color.Transparent,
                Bounds = new Rectangle(0, Dpi.Px(326), bodyWidth, Dpi.Px(28))
            };
            // The bounds set here are starting values; LayoutBody replaces the tops and heights
            // once the text is known.
            body.Content.Controls.Add(title);

            text = new SmoothLabel
            {
                Font = AppFonts.UiPx(13),
                ForeColor = Theme.Muted,
                AutoSize = false,
                BackColor = Color.Transparent,
                Bounds = new Rectangle(0, Dpi.Px(356), bodyWidth, Dpi.Px(64))
            };
            body.Content.Controls.Add(text);

            keys = new SmoothLabel
            {
                Font = AppFonts.Mono(10),
                ForeColor = Theme.Accent,
                AutoSize = false,
                BackColor = Color.Transparent,
                Bounds = new Rectangle(0, Dpi.Px(424), bodyWidth, Dpi.Px(78))
            };
            body.Content.Controls.Add(keys);
            // Computes the initial scroll range before the first Select refreshes it through
            // LayoutBody.
            body.SetupScroll();
            // Колесо над вложенными элементами прокручивает страницу.
            body.HookChildWheelEvents(body.Content);

            // On a resize, all widths are recomputed and the labels are re-measured, because
            // wrapping changes with width.
            Resize += (s, e) => LayoutBody();

            // Down/Right go forward and Up/Left go back; Select wraps out-of-range indexes, so
            // Down on the last topic returns to the first.
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape) Close();
                else if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Right) Select(current + 1);
                else if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Left) Select(current - 1);
            };

            // The first call only fills the labels and starts the diagram. No slide runs because
            // the title is still empty and the handle does not exist yet.
            Select(0);
        }

        // Пояснение и клавиши разделов подстраиваются под текст.
        private void LayoutBody()
        {
            // Nothing is laid out until both the page and the stage exist.
            if (body == null || stage == null) return;
            // Width never drops below 240 scaled pixels, so the labels stay readable in a narrow
            // window.
            int width = Math.Max(Dpi.Px(240), body.Width - Dpi.Px(26));
            stage.Width = width;
            title.Width = width;
            text.Width = width;
            keys.Width = width;
            // Stacks title, explanation and keys under the stage with gaps of 10, 4 and 10 scaled
            // pixels. At scale 1 the stage ends at 16 + 300 = 316, so the title starts at 326,
            // which matches its initial bounds.
            int top = stage.Bottom + Dpi.Px(10);
            title.SetBounds(0, top, width, Measure(title, width, Dpi.Px(28)));
            top = title.Bottom + Dpi.Px(4);
            text.SetBounds(0, top, width, Measure(text, width, Dpi.Px(24)));
            top = text.Bottom + Dpi.Px(10);
            keys.SetBounds(0, top, width, Measure(keys, width, Dpi.Px(24)));
            // The page's content height changes with the label heights, so the scroll range is
            // refreshed.
            body.SetupScroll();
        }

        /// <summary>
        /// Returns the wrapped text height at the given width plus 6 scaled pixels, rounded up and
        /// never below least. For example, 41.2 measured gives 42 + 6 = 48, which beats a least of
        /// 24. Null or empty text, or any failure while measuring, gives least.
        /// </summary>
        private static int Measure(Control c, int width, int least)
        {
            if (c == null || string.IsNullOrEmpty(c.Text)) return least;
            try
            {
                using (Graphics g = c.CreateGraphics())
                    return Math.Max(least, (int)Math.Ceiling(g.MeasureString(c.Text, c.Font, width).Height) + Dpi.Px(6));
            }
            catch
            {
                return least;
            }
        }

        /// <summary>
        /// Wraps the index at both ends: -1 becomes the last topic and Count becomes 0.
        /// </summary>
        private void Select(int index)
        {
            if (index < 0) index = scenes.Count - 1;
            if (index >= scenes.Count) index = 0;
            // Re-selecting the shown topic does nothing once the labels are filled and no slide is
            // running. During a slide it still refreshes the labels without starting a new slide.
            if (index == current && sheet == null && title != null && title.Text.Length > 0) return;
            // Переход со скольжением — только когда окно показано и раздел действительно меняется.
            bool run = body != null && body.Width > 4 && body.Height > 4
                && IsHandleCreated && WindowReveal.Enabled
                && sheet == null && index != current && title != null && title.Text.Length > 0;
            // Follows index order, not key direction: wrapping from the last topic to 0 with Down
            // gives -1, so the page slides back.
            int direction = index > current ? 1 : -1;
            Bitmap from = null;
            // The "before" snapshot must be taken before the labels change; if it fails, the error
            // is logged and the switch happens without a slide.
            if (run)
                try { from = Shot(); }
                catch (Exception exShot) { PerformanceLogger.Error("подсказки", "снимок раздела", exShot); run = false; }
            // Labels are filled and relaid out before StartSlide, so its second snapshot already
            // shows the new topic at its final size.
            current = index;
            var scene = scenes[index];
            title.Text = scene.Title;
            text.Text = scene.Text;
            keys.Text = scene.Keys;
            LayoutBody();
            // Each new topic is shown from its top rather than at the previous scroll offset.
            if (body != null) body.ScrollToTop();
            // Exactly the button whose Index equals the new index becomes active; the Active
            // setter repaints only the buttons that changed.
            foreach (Control c in list.Content.Controls)
            {
                var step = c as StepButton;
                if (step != null) step.Active = step.Index == index;
            }
            // Restarts the diagram loop at t = 0 with the new scene's drawing method.
            stage.Play(scene.Draw);
            if (!run || from == null) return;
            // If building the slide fails, the error is logged and EndSlide removes whatever
            // overlay exists, leaving the plain switched page.
            try { StartSlide(from, direction); }
            catch (Exception exSlide)
            {
                PerformanceLogger.Error("подсказки", "переход раздела", exSlide);
                from.Dispose();
                EndSlide();
            }
        }

        // Для тестов и ручной проверки перехода.
        internal bool IsSliding { get { return sheet != null; } }
        /// <summary>
        /// Goes through the same path as a click or arrow key.
        /// </summary>
        internal void DiagSelect(int index) { Select(index); }

        /// <summary>
        /// Renders the page's client area into a premultiplied 32-bit bitmap of at least 1×1. The
        /// bitmap is first filled with the panel colour, so areas DrawToBitmap leaves transparent
        /// come out as the page background. The caller owns the result.
        /// </summary>
        private Bitmap Shot()
        {
            Size area = body.ClientSize;
            var map = new Bitmap(Math.Max(1, area.Width), Math.Max(1, area.Height),
                PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(map))
            using (var back = new SolidBrush(Theme.Panel))
                g.FillRectangle(back, 0, 0, area.Width, area.Height);
            body.DrawToBitmap(map, new Rectangle(0, 0, area.Width, area.Height));
            return map;
        }

        // Раздел въезжает за SlideMs: поверх body кладётся лист, на котором
        // сдвигаются снимки прежнего и нового вида.
        private void StartSlide(Bitmap from, int direction)
        {
            sheetFrom = from;
            sheetDirection = direction;
            sheet = new Panel { Bounds = new Rectangle(0, 0, body.Width, body.Height), BackColor = Theme.Panel };
            // SetStyle is protected on Control, so it is reached by reflection. Opaque with
            // UserPaint means no background erase; Sheet_Paint covers every pixel itself.
            typeof(Panel).GetMethod("SetStyle",
                System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic)
                .Invoke(sheet, new object[] { ControlStyles.UserPaint
                    | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer, true });
            sheet.Paint += Sheet_Paint;
            body.Controls.Add(sheet);
            sheet.BringToFront();
            // Forces that first paint now, before the overlay is hidden for the second snapshot.
            sheet.Update();
            // Shot draws the whole body through DrawToBitmap. The second snapshot is taken with
            // the sheet briefly hidden, while the labels already hold the new topic.
            sheet.Visible = false;
            sheetTo = Shot();
            sheet.Visible = true;
            // Frame timings restart with each slide.
            SlideFrameTimes.Clear();
            sheetClock = System.Diagnostics.Stopwatch.StartNew();
            // Starts the frame chain; each paint queues the next one.
            sheet.Invalidate();
        }

        /// <summary>
        /// Draws one slide frame. t is elapsed time over SlideMs, capped at 1, and is shaped by
        /// SettingsDialog.CubicBezier into p. The old image moves by −direction × p × height, and
        /// the new one starts one full height away. With height 500, direction 1 and p 0.4, shift
        /// is 200: old at y −200, new at y 300. The images always touch, so no gap shows.
        /// </summary>
        private void Sheet_Paint(object sender, PaintEventArgs e)
        {
            if (sheet == null || sheetFrom == null) return;
            if (sheetTo == null || sheetClock == null)
            {
                e.Graphics.DrawImageUnscaled(sheetFrom, 0, 0);
                return;
            }
            double t = Math.Min(1.0, sheetClock.Elapsed.TotalMilliseconds / SlideMs);
            SlideFrameTimes.Add(sheetClock.Elapsed.TotalMilliseconds);
            double p = SettingsDialog.CubicBezier(0.65, 0, 0.25, 1, t);
            int area = sheet.Height;
            int shift = (int)Math.Round(p * area);
            Graphics g = e.Graphics;
            // Copies pixels without blending against what was there, and with no smoothing,
            // because the snapshots are drawn at their own size.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.DrawImageUnscaled(sheetFrom, 0, -sheetDirection * shift);
            g.DrawImageUnscaled(sheetTo, 0, sheetDirection * (area - shift));
            if (t >= 1.0)
                // Последний кадр: лист убирается уже после выхода из отрисовки.
                BeginInvoke(new System.Action(EndSlide));
            else
                // Следующий кадр запрашивается через очередь сообщений.
                BeginInvoke(new System.Action(() => { if (sheet != null) sheet.Invalidate(); }));
        }

        /// <summary>
        /// Safe to call more than once: each part is released only if still present, and fields are
        /// cleared so IsSliding turns false.
        /// </summary>
        private void EndSlide()
        {
            if (sheet != null)
            {
                body.Controls.Remove(sheet);
                sheet.Dispose();
                sheet = null;
            }
            if (sheetFrom != null) { sheetFrom.Dispose(); sheetFrom = null; }
            if (sheetTo != null) { sheetTo.Dispose(); sheetTo = null; }
            sheetClock = null;
        }

        // Тексты разделов — два набора: пользовательский (сначала) и команды редактора
        // (вторым). Общие фразы лежат в константах (BlurExplanation, BlurKeys).
        private void BuildScenes()
        {
            string capture = Settings.ActivationKeyName;
            string copy = KeyBindings.GetKeyName(KeyBindings.CopyAndClose);
            string undo = KeyBindings.GetKeyName(KeyBindings.Undo);
            string cancel = KeyBindings.GetKeyName(KeyBindings.Cancel);
            string detect = KeyBindings.GetKeyName(KeyBindings.ToggleAltMode);

            // The editor set replaces the general one entirely.
            if (editorOnly)
            {
                BuildEditorScenes(copy, undo, cancel, detect);
                return;
            }

            // Порядок: захват, несколько областей, разметка, размытие, вставка, остальное.
            scenes.Add(new Scene
            {
                Title = "1. Снимок",
                Text = "Держите " + capture + " — экран замирает, и область под курсором подсвечивается сама. Щелчок берёт её в редактор.",
                Keys = capture + " — заморозить экран\nЛКМ — взять подсвеченную область\nКолесо — расширить или сузить\nСКМ — взять окно целиком\nОтпустить " + capture + " — отмена",
                Draw = DrawCapture
            });
            // The same drawing method backs a topic in both sets when the subject is the same.
            scenes.Add(new Scene
            {
                Title = "2. Несколько областей",
                Text = "Протяжка левой кнопкой добавляет области: в рисунок попадут все выбранные куски, а не только один.",
                Keys = "ЛКМ протяжка — добавить области\nПКМ протяжка — свой прямоугольник",
                Draw = DrawMulti
            });
            scenes.Add(new Scene
            {
                Title = "3. Разметка",
                Text = "В редакторе рисуются рамки, стрелки и номера — тем же движением, каким вы бы показали это пальцем на экране.",
                Keys = "ЛКМ — номер по порядку\nЛКМ протяжка — рамка\nПКМ протяжка — стрелка\n2×ЛКМ по пустому — текст\n2×ПКМ по пустому — выноска",
                Draw = DrawMarks
            });
            scenes.Add(new Scene
            {
                Title = "4. Размытие",
                Text = BlurExplanation,
                Keys = BlurKeys,
                Draw = DrawBlur
            });
            scenes.Add(new Scene
            {
                Title = "5. Вставка в Word",
                Text = "Ctrl+Пробел — и рисунок с описанием и подписью «Рисунок N — …» встаёт в открытый документ. Редактор закрывается сразу, описание пишется фоном.",
                Keys = "Ctrl+Пробел — описать и вставить\n" + "Удерживать Пробел — панель вставки\n" + copy + " — копировать и закрыть",
                Draw = DrawInsert
            });
            scenes.Add(new Scene
            {
                Title = "6. Работа целиком",
                Text = "Введение, вывод, содержание, титульный лист и оформление по ГОСТу или по вашей методичке — в выдвижной панели AF у правого края Word. Проверка сравнивает текст с выбранным заданием.",
                Keys = "Значок в лотке — общее меню\n" + "AF в Word — разделы и оформление\n" + "Работа по заданию — пошаговый план",
                Draw = DrawDocument
            });
            scenes.Add(new Scene
            {
                Title = "7. Если что-то не так",
                Text = "Последнюю пометку можно отменить, а снимок — сохранить в файл. " + KeyBindings.HintsKeyName + " открывает и закрывает подсказки редактора.",
                Keys = "Ctrl+" + undo + " — отменить\n" + "Ctrl+S — сохранить в файл\n" + detect + " — найти области внутри снимка\n" + "Ctrl+колесо — масштаб\n" + cancel + " — закрыть\n" + KeyBindings.HintsKeyName + " — подсказки на экране",
                Draw = DrawRescue
            });
        }

        /// <summary>
        /// Four topics that reuse the general set's diagrams and blur texts, with key names passed
        /// in from BuildScenes.
        /// </summary>
        private void BuildEditorScenes(string copyKey, string undoKey, string cancelKey, string detectKey)
        {
            // Стрелка ПКМ и выноска есть и в подсказках редактора.
            scenes.Add(new Scene
            {
                Title = "Рамка, стрелка, номер",
                Text = "Протяжка левой кнопкой рисует рамку, правой — стрелку, щелчок ставит номер по порядку. Номера идут сами, перенумеровывать ничего не нужно.",
                Keys = "ЛКМ — номер\nЛКМ протяжка — рамка\nПКМ протяжка — стрелка\n2×ЛКМ по пустому — текст\n2×ПКМ по пустому — выноска",
                Draw = DrawMarks
            });
            scenes.Add(new Scene
            {
                Title = "Размытие и акценты",
                Text = BlurExplanation,
                Keys = BlurKeys,
                Draw = DrawBlur
            });
            scenes.Add(new Scene
            {
                Title = "В документ",
                Text = "Ctrl+Пробел отправляет рисунок в Word с описанием и подписью. Удерживайте Пробел, чтобы открыть панель, выбрать документ или поправить текст. Кнопку W можно включить в настройках.",
                Keys = "Ctrl+Пробел — описать и вставить\n" + "Удерживать Пробел — панель вставки\n" + copyKey + " — копировать и закрыть",
                Draw = DrawInsert
            });
            scenes.Add(new Scene
            {
                Title = "Правки и отмена",
                Text = "Любую пометку можно перетащить, а последнее действие — отменить. Снимок сохраняется в файл, масштаб меняется колесом с Ctrl.",
                Keys = "Ctrl+" + undoKey + " — отменить\n" + "Ctrl+S — сохранить в файл\n" + "Ctrl+колесо — масштаб\n" + "СКМ протяжка — двигать снимок\n" + detectKey + " — найти области внутри снимка\n" + cancelKey + " — закрыть",
                Draw = DrawRescue
            });
        }

        // Кадры разделов: каждый рисуется по нормированному времени t ∈ [0,1] —
        // тёмный экран, рамка, курсор со вспышкой.
        // Здесь только упрощённые макеты одного принципа, не настоящие ответы программы.
        //
        // Движение выразительнее фразы: курсор подъезжает, пока клавиша ещё не нажата, и
        // вспышка появляется ровно в щелчке — так схему можно прочитать, ничего не помня.
        // Пояснения внизу повторяют кадр словами.

        private static void DrawCapture(Graphics g, Rectangle box, double t)
        {
            // All diagrams draw in logical pixels inside the box the Stage passes in, using t from
            // 0 to 1 within one loop.
            Rectangle area = Inner(box);
            Desktop(g, area);

            // Between t = 0.15 and 0.45 the screen darkens to alpha 120 and a centred half-size
            // area is framed; at t = 0.30, Ease gives 0.5, so alpha is 60.
            double delay = Ease(t, 0.15, 0.45);
            Rectangle found = new Rectangle(area.X + area.Width / 4, area.Y + area.Height / 4,
                area.Width / 2, area.Height / 2);
            if (delay > 0)
            {
                using (var shade = new SolidBrush(Color.FromArgb((int)(120 * delay), 0, 0, 0)))
                    g.FillRectangle(shade, area);
                using (var front = new SolidBrush(Theme.Field))
                    g.FillRectangle(front, found);             // область под курсором — как в программе
                Frame(g, found, delay);
            }

            // The cursor travels from 20%/25% of the area to its centre over t 0–0.35, ending in
            // the middle of the framed area. Its click flash shows for t in (0.50, 0.62), and the
            // caption switches at 0.50.
            Pointer(g, new PointF(
                area.X + area.Width * 0.20f + (float)(area.Width * 0.30 * Ease(t, 0, 0.35)),
                area.Y + area.Height * 0.25f + (float)(area.Height * 0.25 * Ease(t, 0, 0.35))),
                t > 0.50 && t < 0.62);
            Caption(g, box, t > 0.50 ? "щелчок — область в редакторе" : "держите клавишу захвата");
        }

        private static void DrawMulti(Graphics g, Rectangle box, double t)
        {
            // Each of the three cells fades in over its own window, 0.22 apart: 0.10–0.45,
            // 0.32–0.67 and 0.54–0.89. Each also sits a quarter width further right and 22 pixels
            // lower than the one before.
            Rectangle area = Inner(box);
            Desktop(g, area);

            // Три области входят одна за другой: так видно, что рисунок один.
            for (int i = 0; i < 3; i++)
            {
                double show = Ease(t, 0.10 + i * 0.22, 0.45 + i * 0.22);
                if (show <= 0) continue;
                Rectangle cell = new Rectangle(
                    area.X + 30 + i * (area.Width / 4), area.Y + 30 + i * 22,
                    area.Width / 5, area.Height / 5);
                using (var front = new SolidBrush(Theme.Field))
                    g.FillRectangle(front, cell);
                Frame(g, cell, show);
            }
            Caption(g, box, "все выбранные куски войдут в один рисунок");
        }

        private static void DrawMarks(Graphics g, Rectangle box, double t)
        {
            // Three strokes in sequence: the frame grows from its top-left corner over 0.05–0.30,
            // the arrow extends over 0.30–0.62, and the number disc grows over 0.62–0.90.
            Rectangle area = Inner(box);
            Editor(g, area);                                    // рисовальное окно

            Rectangle cell = new Rectangle(area.X + 40, area.Y + 40, area.Width / 3, area.Height / 3);

            // Рамка вокруг блока.
            double frame = Ease(t, 0.05, 0.30);
            if (frame > 0) Frame(g, Grow(cell, frame), frame);

            // Стрелка к блоку — с наконечником, как у настоящей.
            double arrow = Ease(t, 0.30, 0.62);
            if (arrow > 0)
            {
                PointF from = new PointF(area.Right - 60, area.Bottom - 50);
                PointF aim = new PointF(cell.Right + 6, cell.Bottom + 6);
                // The arrowhead sits at the moving end, which interpolates from the lower right
                // toward just beyond the frame's bottom-right corner.
                PointF tip = new PointF(from.X + (aim.X - from.X) * (float)arrow,
                    from.Y + (aim.Y - from.Y) * (float)arrow);
                using (var pen = new Pen(Theme.Accent, 3f) { EndCap = LineCap.ArrowAnchor, StartCap = LineCap.Round })
                    g.DrawLine(pen, from, tip);
            }

            // Номер возле рамки.
            double num = Ease(t, 0.62, 0.90);
            if (num > 0)
            {
                // The disc grows to 26 pixels across; the digit appears only after 60% of its
                // growth, once it fits inside.
                float d = (float)(26 * num);
                PointF at = new PointF(cell.X + cell.Width + 30, cell.Y + 12);
                using (var ball = new SolidBrush(Theme.Accent))
                    g.FillEllipse(ball, at.X - d / 2, at.Y - d / 2, d, d);
                if (num > 0.6f)
                    using (Font f = AppFonts.UiDevicePx(13, FontStyle.Bold))
                    using (var ink = new SolidBrush(Theme.Panel))
                    using (StringFormat fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString("1", f, ink, new RectangleF(at.X - d / 2, at.Y - d / 2, d, d), fmt);
            }

            Caption(g, box, "рамка, стрелка, номер");
        }

        private static void DrawBlur(Graphics g, Rectangle box, double t)
        {
            // The framed block stays at full strength all loop; only the bands over it fade in,
            // between t 0.20 and 0.75.
            Rectangle area = Inner(box);
            Editor(g, area);
            Rectangle secret = new Rectangle(area.X + 60, area.Y + 50, area.Width / 2, area.Height / 2);
            Frame(g, secret, 1);                                // обведена, чтобы выделить именно её

            // Полосы поверх — то, чего не видно: ни номера, ни черт.
            double blur = Ease(t, 0.20, 0.75);
            if (blur > 0)
            {
                // A fixed seed gives the same band colours on every frame, so the pattern fades in
                // steadily instead of flickering.
                Random rnd = new Random(4);
                for (int y = 0; y < 16; y++)
                {
                    // Sixteen bands, each at least 2 pixels tall, with a 1-pixel gap; band alpha
                    // reaches 150 at full blur.
                    int h = Math.Max(2, secret.Height / 16);
                    using (var band = new SolidBrush(Color.FromArgb((int)(150 * blur),
                        90 + rnd.Next(60), 96 + rnd.Next(60), 110 + rnd.Next(60))))
                        g.FillRectangle(band, secret.X + 4, secret.Y + 4 + y * h, secret.Width - 8, h - 1);
                }
            }
            Caption(g, box, "личное на снимке остаётся неразличимым");
        }

        private static void DrawInsert(Graphics g, Rectangle box, double t)
        {
            // Редактор слева (рисунок готов), Word справа; рамка рисунка переезжает
            // из редактора в документ, под ней появляется подпись.
            Rectangle area = Inner(box);
            // The two halves are split around the centre with a 28-pixel gap.
            Rectangle editor = new Rectangle(area.X, area.Y, area.Width / 2 - 14, area.Height);
            Rectangle word = new Rectangle(area.X + area.Width / 2 + 14, area.Y, area.Width / 2 - 14, area.Height);
            Editor(g, editor);
            Paper(g, word);

            double travel = Ease(t, 0.25, 0.80);
            Rectangle from = new Rectangle(editor.X + 30, editor.Y + 40, editor.Width - 60, editor.Height / 2);
            Rectangle to = new Rectangle(word.X + 26, word.Y + 60, word.Width - 52, word.Height / 3);
            // Position and size are both interpolated linearly from the editor rectangle to the
            // page rectangle over t 0.25–0.80.
            Rectangle panel = Rectangle.Round(new RectangleF(
                (float)(from.X + (to.X - from.X) * travel),
                (float)(from.Y + (to.Y - from.Y) * travel),
                (float)(from.Width + (to.Width - from.Width) * travel),
                (float)(from.Height + (to.Height - from.Height) * travel)));
            using (var back = new SolidBrush(Theme.Field))
                g.FillRectangle(back, panel);
            using (var pen = new Pen(Theme.Accent, 2))
                g.DrawRectangle(pen, panel);
            // The caption line appears only near the end of the move (travel above 0.85, reached
            // shortly before t = 0.80) and stays until the loop restarts.
            if (travel > 0.85)
                using (Font f = AppFonts.UiDevicePx(11))
                using (var ink = new SolidBrush(Theme.Muted))
                    g.DrawString("Рисунок 1 — окно программы", f, ink, panel.X, panel.Bottom + 6);

            Caption(g, box, "Ctrl+Пробел — описание и подпись пишутся сами");
        }

        private static void DrawDocument(Graphics g, Rectangle box, double t)
        {
            Rectangle area = Inner(box);
            Paper(g, area);

            // Разделы собирают документ — каждый встаёт на своё место по очереди.
            string[] parts = { "Титульный лист", "Содержание", "Введение", "Рисунки и подписи", "Заключение" };
            // Each of the five lines fades in over a 0.32-long window starting 0.08 after the
            // previous one; the last runs from 0.32 to 0.72. Marker and text share the same alpha.
            for (int i = 0; i < parts.Length; i++)
            {
                double show = Ease(t, 0.08 * i, 0.40 + 0.08 * i);
                if (show <= 0) continue;
                int y = area.Y + 30 + i * 34;
                using (var mark = new SolidBrush(Color.FromArgb((int)(255 * show), Theme.Accent)))
                    g.FillRectangle(mark, area.X + 26, y + 6, 6, 6);
                using (Font f = AppFonts.UiDevicePx(13))
                using (var ink = new SolidBrush(Color.FromArgb((int)(255 * show), Theme.Text)))
                    g.DrawString(parts[i], f, ink, area.X + 44, y);
            }
            Caption(g, box, "оформление по ГОСТу или по вашей методичке");
        }

        private static void DrawRescue(Graphics g, Rectangle box, double t)
        {
            Rectangle area = Inner(box);
            Editor(g, area);
            Rectangle drawn = new Rectangle(area.X + 50, area.Y + 46, area.Width / 3, area.Height / 3);
            // This local value is unrelated to the stage field. The frame fades in over 0.05–0.4,
            // holds at full strength until 0.55, then fades out by 0.85. At t = 0.5 both branches
            // give 1, so there is no jump.
            double stage = t < 0.5 ? Ease(t, 0.05, 0.4) : 1 - Ease(t, 0.55, 0.85);
            if (stage > 0) Frame(g, drawn, stage);
            Caption(g, box, t < 0.5 ? "нарисовали лишнее" : "Ctrl+Z вернул как было");
        }

        // ---- рисование схемы ----

        private static Rectangle Inner(Rectangle box)
        {
            // Shrinks the box by 12 pixels on every side; a box narrower than 24 pixels gets a
            // negative size.
            Rectangle r = box;
            r.Inflate(-12, -12);
            return r;
        }

        private static void Desktop(Graphics g, Rectangle r)
        {
            // The diagonal gradient stands in for a desktop behind the windows.
            using (var back = new LinearGradientBrush(r, Theme.Hover, Theme.Panel, 40))
                g.FillRectangle(back, r);
            using (var edge = new Pen(Theme.Line))
                g.DrawRectangle(edge, r);
        }

        private static void Editor(Graphics g, Rectangle r)
        {
            // The 22-pixel top strip stands in for a title bar.
            using (var back = new SolidBrush(Theme.Panel))
                g.FillRectangle(back, r);
            using (var title = new SolidBrush(Theme.Field))
                g.FillRectangle(title, r.X, r.Y, r.Width, 22);
            using (var edge = new Pen(Theme.Line))
                g.DrawRectangle(edge, r);
        }

        private static void Paper(Graphics g, Rectangle r)
        {
            // A light page colour, independent of the theme, so the document stays visibly
            // separate from the dark surfaces around it.
            using (var back = new SolidBrush(Color.FromArgb(236, 238, 242)))
                g.FillRectangle(back, r);
            // Строки текста — серые полосы разной длины.
            using (var ink = new SolidBrush(Color.FromArgb(206, 210, 218)))
                for (int y = 0; y < r.Height / 18; y++)
                    g.FillRectangle(ink, r.X + 26, r.Y + 24 + y * 18, r.Width - 52 - (y % 3) * 40, 4);
            using (var edge = new Pen(Theme.Line))
                g.DrawRectangle(edge, r);
        }

        private static void Frame(Graphics g, Rectangle r, double strength)
        {
            // Strength must stay within 0 to 1; Color.FromArgb rejects an alpha outside 0–255.
            using (var pen = new Pen(Color.FromArgb((int)(255 * strength), Theme.Accent), 2))
                g.DrawRectangle(pen, r);
        }

        private static Rectangle Grow(Rectangle r, double k)
        {
            // Scales width and height from the fixed top-left corner; k = 0.5 on a 100×60 cell
            // gives 50×30, and sizes never drop below 2.
            return new Rectangle(r.X, r.Y, Math.Max(2, (int)(r.Width * k)), Math.Max(2, (int)(r.Height * k)));
        }

        private static void Pointer(Graphics g, PointF p, bool pressed)
        {
            // The polygon is an arrow cursor with its tip at p; s is the scale factor, currently
            // 1.
            float s = 1.0f;
            var pts = new[]
            {
                p,
                new PointF(p.X, p.Y + 17 * s),
                new PointF(p.X + 4.5f * s, p.Y + 12.5f * s),
                new PointF(p.X + 7.5f * s, p.Y + 18.5f * s),
                new PointF(p.X + 10.5f * s, p.Y + 17 * s),
                new PointF(p.X + 7.5f * s, p.Y + 11 * s),
                new PointF(p.X + 13 * s, p.Y + 11 * s)
            };
            using (var path = new GraphicsPath())
            {
                path.AddPolygon(pts);
                // The flash is drawn before the cursor so the cursor stays on top of it.
                if (pressed)
                using (var burst = new SolidBrush(Color.FromArgb(70, Theme.Accent)))
                    g.FillEllipse(burst, p.X - 12, p.Y - 12, 30, 30);
                using (var ink = new SolidBrush(Theme.Text))
                    g.FillPath(ink, path);
                using (var edge = new Pen(Theme.Panel, 1.4f))
                    g.DrawPath(edge, path);
            }
        }

        private static void Caption(Graphics g, Rectangle box, string words)
        {
            // Text is centred in an 18-pixel strip that starts 20 pixels above the box bottom.
            using (Font f = AppFonts.UiDevicePx(12))
            using (var ink = new SolidBrush(Theme.Muted))
            using (StringFormat fmt = new StringFormat { Alignment = StringAlignment.Center })
                g.DrawString(words, f, ink, new RectangleF(box.X, box.Bottom - 20, box.Width, 18), fmt);
        }

        // Плавное нарастание на интервале [from, to] от нормированного времени t ∈ [0,1].
        private static double Ease(double t, double from, double to)
        {
            // An empty or reversed interval acts as a step at to. Otherwise the value is
            // smoothstep: Ease(0.30, 0.15, 0.45) gives x = 0.5 and 0.25 × 2 = 0.5, with 0 before
            // the interval and 1 after.
            if (to <= from) return t >= to ? 1 : 0;
            double x = (t - from) / (to - from);
            if (x <= 0) return 0;
            if (x >= 1) return 1;
            return x * x * (3 - 2 * x);
        }

        // Раздел: заголовок, пояснение, клавиши и рисованная сцена.
        private sealed class Scene
        {
            public string Title;
            public string Text;
            public string Keys;
            public Action<Graphics, Rectangle, double> Draw;   // t ∈ [0,1]
        }

        /// <summary>
        /// Repaints roughly every 16 ms once Play is called and feeds the current scene a time that
        /// repeats every LoopMs.
        /// </summary>
        private sealed class Stage : Panel
        {
            private const int LoopMs = 3600;

            private Action<Graphics, Rectangle, double> draw;

            private readonly Timer timer;
            private readonly System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch();

            public Stage()
            {
                SetStyle(
                    ControlStyles.UserPaint
                    | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer,
                    true);
                BackColor = Theme.Field;

                timer = new Timer { Interval = 16 };
                timer.Tick += (s, e) => Invalidate();
            }

            /// <summary>
            /// Each call swaps the scene and restarts its loop at t = 0.
            /// </summary>
            public void Play(Action<Graphics, Rectangle, double> scene)
            {
                draw = scene;
                clock.Restart();
                timer.Start();
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

                using (var back = new SolidBrush(Theme.Field))
                    g.FillRectangle(back, ClientRectangle);
                using (var edge = Draw.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), Theme.RadiusPx))
                using (var pen = new Pen(Theme.Line, Dpi.Line))
                    g.DrawPath(pen, edge);

                if (draw == null) return;

                // At 5000 ms elapsed, t = 1400 / 3600 ≈ 0.389.
                double t = (clock.Elapsed.TotalMilliseconds % LoopMs) / LoopMs;
                GraphicsState state = g.Save();
                // Clipping inside the border line keeps scene drawing off the rounded edge.
                g.SetClip(new Rectangle(Dpi.Line, Dpi.Line, Width - 2 * Dpi.Line, Height - 2 * Dpi.Line));
                // Сцена рисуется в своих логических пикселях и масштабируется целиком.
                float scale = Dpi.UiScale;
                if (scale != 1f)
                    g.ScaleTransform(scale, scale);
                Rectangle box = new Rectangle(8, 8,
                    (int)(Width / scale) - 16, (int)(Height / scale) - 16);
                // An exception in a scene is swallowed for that frame, and the state is still
                // restored afterwards.
                try { draw(g, box, t); }
                catch (Exception) { }
                g.Restore(state);
            }

            protected override void Dispose(bool disposing)
            {
                // The timer is released together with the panel.
                if (disposing && timer != null) timer.Dispose();
                base.Dispose(disposing);
            }
        }

        // Пункт списка разделов: подсветка при наведении и полоса у выбранного.
        private sealed class StepButton : Control
        {
            /// <summary>
            /// Position of the topic in the form's scene list.
            /// </summary>
            public readonly int Index;
            private bool hover;
            private bool active;

            public bool Active
            {
                get { return active; }
                // Repaints only on a real change, so Select can set every button each time.
                set { if (active != value) { active = value; Invalidate(); } }
            }

            public StepButton(string caption, int index)
            {
                Index = index;
                Text = caption;
                Cursor = Cursors.Hand;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                MouseEnter += (s, e) => { hover = true; Invalidate(); };
                MouseLeave += (s, e) => { hover = false; Invalidate(); };
            }

            /// <summary>
            /// Hover gets a fill halfway between field and hover colours; the active button gets
            /// the full hover fill, a 3-pixel accent bar inset 8 pixels top and bottom, and
            /// brighter text.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                using (var back = new SolidBrush(Theme.Field))
                    g.FillRectangle(back, ClientRectangle);
                if (active || hover)
                {
                    using (var path = Draw.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), Theme.RadiusPx))
                    using (var fill = new SolidBrush(active ? Theme.Hover
                        : Theme.Mix(Theme.Field, Theme.Hover, 0.5f)))
                        g.FillPath(fill, path);
                }
                if (active)
                using (var bar = new SolidBrush(Theme.Accent))
                    g.FillRectangle(bar, 0, Dpi.Px(8), Dpi.Px(3), Height - Dpi.Px(16));
                using (Font f = AppFonts.AccentPx(13))
                using (var ink = new SolidBrush(active ? Theme.Text : Theme.Muted))
                using (var fmt = new StringFormat { LineAlignment = StringAlignment.Center })
                    g.DrawString(Text, f, ink, new RectangleF(Dpi.Px(14), 0, Width - Dpi.Px(18), Height), fmt);
            }
        }
    }
}
