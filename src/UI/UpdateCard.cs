/*
 * Shows a borderless, topmost card that walks through the update flow: checking, up to date or
 * check failed, version found, applying, installed, and install failed. Four static factories
 * build it; each sets a first stage, then Rise animates the window. It either grows out of an
 * anchor rectangle such as a menu item, or, with no anchor, slides up and fades in near the
 * bottom-right of the working area, driven by the motion timer. SetStage rewrites the texts and,
 * through Relayout and Place, sizes and positions the card. The parts stay hidden until the rise
 * ends. Updater's check callback and progress event drive the stage and the bar, and closing the
 * card unsubscribes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Helpers;
using WindowCapture.Integration;

namespace WindowCapture.UI
{
    /// <summary>
    /// Карточка обновления. Всходит от пункта меню «Проверить обновления»: проверка, итог,
    /// найденная версия с кнопкой «Обновить и перезапустить», установка и её итог. Или
    /// появляется у часов, когда фоновая проверка уже скачала новую версию.
    /// </summary>
    internal sealed class UpdateCard : Form
    {
        /// <summary>
        /// The stage picks the texts in SetStage and which parts exist: the bar in Checking and
        /// Applying, the primary button in Latest, Found and Failed, and the secondary button only
        /// in Found.
        /// </summary>
        private enum Stage { Checking, Latest, Found, Applying, Done, Failed }

        /// <summary>
        /// Screen rectangle the card rises from. Rectangle.Empty selects the corner placement, the
        /// wider Dpi.Px(360) card and the slide-and-fade entry instead of growing out of the
        /// rectangle.
        /// </summary>
        private readonly Rectangle anchor;
        /// <summary>
        /// Picture of the anchor, drawn fading under the card while it grows; the card disposes it
        /// in Dispose.
        /// </summary>
        private readonly Bitmap anchorLook;
        /// <summary>
        /// A demo card stops at the Applying stage without installing, never restarts, and skips
        /// the 8000 ms auto-close of the Latest stage.
        /// </summary>
        private readonly bool demo;
        private Updater.Info info;
        private Stage stage;
        private string note;
        /// <summary>
        /// Share of the download from Updater.ProgressChanged, 0…1. Any negative value makes
        /// PaintProgress draw the running segment instead of a filled share.
        /// </summary>
        private double progress = -1;
        private readonly SmoothLabel title, text;
        private readonly RoundedActionButton primary, secondary;
        private readonly Panel bar;
        /// <summary>
        /// Drives the rise in Step every 15 ms; while it runs, SetStage and Relayout leave the
        /// parts hidden and the bounds to Step.
        /// </summary>
        private readonly Timer motion;
        /// <summary>
        /// The one pending delayed action from After; each new After call disposes the previous
        /// timer, so only the latest one can fire.
        /// </summary>
        private Timer later;
        /// <summary>
        /// Start and end bounds of the rise. Relayout rewrites to on every stage change, so a stage
        /// set during the rise retargets where the rise lands.
        /// </summary>
        private Rectangle from, to;
        private DateTime began;
        /// <summary>
        /// Eased rise progress 0…1 read by OnPaint; it is 1 before Rise and after it, so the anchor
        /// picture is only drawn during the growth.
        /// </summary>
        private double grown = 1;
        /// <summary>
        /// Kept so OnFormClosed can remove the same delegate from the static
        /// Updater.ProgressChanged event.
        /// </summary>
        private Action<string, double> progressHandler;

        private static int M { get { return Dpi.Px(16); } }
        private static int ButtonH { get { return Dpi.Px(34); } }

        /// <summary>
        /// Private: cards come only from the factories below. info may be null until a check finds
        /// a version.
        /// </summary>
        private UpdateCard(Rectangle anchor, Bitmap anchorLook, Updater.Info info, bool demo)
        {
            this.anchor = anchor;
            this.anchorLook = anchorLook;
            this.info = info;
            this.demo = demo;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Theme.Panel; ForeColor = Theme.Text;
            Text = "Autoformat — обновление";
            // The card paints itself double-buffered, which matters because Step changes its
            // bounds every 15 ms during the rise.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);

            title = new SmoothLabel { ForeColor = Theme.Text, Font = AppFonts.AccentPx(12.5f, FontStyle.Bold), AutoSize = false, BackColor = Theme.Panel };
            text = new SmoothLabel { ForeColor = Theme.Muted, Font = AppFonts.Ui(9.5f), AutoSize = false, BackColor = Theme.Panel };
            bar = new Panel { BackColor = Theme.Panel };
            bar.Paint += PaintProgress;
            primary = new RoundedActionButton(true);
            secondary = new RoundedActionButton(false);
            // The primary button's meaning depends on the stage (see OnPrimary); the secondary
            // one, shown only in Found, just closes the card.
            primary.Click += delegate { OnPrimary(); };
            secondary.Click += delegate { Close(); };
            Controls.AddRange(new Control[] { title, text, bar, primary, secondary });
            motion = new Timer { Interval = 15 };
            motion.Tick += delegate { Step(); };
            // Clips the window with the same Dpi.Px(10) radius that OnPaint uses for the border.
            Draw.ClipWindow(this, Dpi.Px(10));
        }

        // ------------------------------------------------ как её открывают

        /// <summary>
        /// «Проверить обновления» в меню: карточка всходит от пункта (его место на экране и, если
        /// есть, его картинка — она переходит карточке) и проверяет сервер.
        /// </summary>
        public static UpdateCard Check(Rectangle item, Bitmap itemLook)
        {
            // The order matters: SetStage first so Place measures the Checking text, Rise next so
            // the window and its handle exist, then StartCheck; progress that arrives before a
            // handle exists is dropped by the handler.
            var card = new UpdateCard(item, itemLook, null, false);
            card.SetStage(Stage.Checking, null);
            card.Rise();
            card.StartCheck();
            return card;
        }

        /// <summary>Фоновая проверка скачала новую версию: карточка у часов.</summary>
        public static UpdateCard Announce(Updater.Info info)
        {
            // An empty anchor puts the card near the clock corner; info is already known, so the
            // card opens directly at Found without contacting the server.
            var card = new UpdateCard(Rectangle.Empty, null, info, false);
            card.SetStage(Stage.Found, null);
            card.Rise();
            return card;
        }

        /// <summary>Обычный показ для записи: проверка и итог «последняя версия», без обращения к серверу.</summary>
        public static UpdateCard Demo(Rectangle region, Bitmap desk)
        {
            var card = new UpdateCard(region, desk, null, true);
            card.SetStage(Stage.Checking, null);
            card.Rise();
            // The demo swaps Checking for the Latest result after 1300 ms; since demo is set,
            // Latest does not arm its auto-close.
            card.After(1300, () => card.SetStage(Stage.Latest, null));
            return card;
        }

        /// <summary>Объявление у часов для записи.</summary>
        public static UpdateCard DemoAnnounce(Updater.Info info)
        {
            var card = new UpdateCard(Rectangle.Empty, null, info, true);
            card.SetStage(Stage.Found, null);
            card.Rise();
            return card;
        }

        /// <summary>Итог установки для записи: удачной или нет; перезапуска не будет.</summary>
        public static UpdateCard DemoOutcome(Rectangle region, Bitmap desk, bool failed)
        {
            // Starts at Applying and after 1300 ms shows Done or Failed with a fixed message;
            // because demo is set, nothing is installed and no restart is scheduled.
            var card = new UpdateCard(region, desk, new Updater.Info { Version = "3.76" }, true);
            card.SetStage(Stage.Applying, null);
            card.Rise();
            card.After(1300, () => card.SetStage(failed ? Stage.Failed : Stage.Done,
                failed ? "Файл программы занят другим процессом. Закройте другие окна Autoformat и попробуйте ещё раз." : null));
            return card;
        }

        /// <summary>
        /// Runs then once, ms milliseconds later, on the UI thread. The timer stops itself before
        /// calling, and a card that is already disposed skips the call.
        /// </summary>
        private void After(int ms, Action then)
        {
            if (later != null) later.Dispose();
            later = new Timer { Interval = ms };
            later.Tick += delegate { later.Stop(); if (!IsDisposed) then(); };
            later.Start();
        }

        // ------------------------------------------------ проверка и установка

        private void StartCheck()
        {
            // Each progress report is posted to the UI thread to set progress and repaint the bar;
            // a card without a handle, or one already disposed, ignores it, and exceptions from
            // BeginInvoke are swallowed.
            progressHandler = (what, part) =>
            {
                // Raised on the worker thread; the card follows it on its own.
                try { if (!IsDisposed && IsHandleCreated) BeginInvoke((Action)delegate { progress = part; bar.Invalidate(); }); } catch { }
            };
            Updater.ProgressChanged += progressHandler;
            // The result picks the stage: a found version goes to Found, else an update already
            // pending in Updater goes to Found, else Latest, with LastCheckError as the reason
            // (null reads as "no updates").
            Updater.CheckAsync(found =>
            {
                if (IsDisposed) return;
                // Back to a negative value so a later Applying bar starts with the running segment
                // rather than the last download share.
                progress = -1;
                if (found != null) { info = found; SetStage(Stage.Found, null); }
                else if (Updater.Pending != null) { info = Updater.Pending; SetStage(Stage.Found, null); }
                else SetStage(Stage.Latest, Updater.LastCheckError);
            });
        }

        /// <summary>
        /// In Found the button installs; in Latest and Failed its caption is "Понятно" or "Закрыть"
        /// and it closes the card.
        /// </summary>
        private void OnPrimary()
        {
            if (stage == Stage.Found) Apply();
            else Close();
        }

        private void Apply()
        {
            SetStage(Stage.Applying, null);
            // A demo card only shows the Applying stage.
            if (demo) return;
            // The file swap is short; the card shows its stage first, then does it.
            BeginInvoke((Action)delegate
            {
                string error;
                // On success the card shows Done and restarts the program 1200 ms later. On
                // failure the error text goes to the Failed stage, and the running version keeps
                // working.
                if (Updater.Apply(out error))
                {
                    SetStage(Stage.Done, null);
                    After(1200, () => Updater.Restart());
                }
                else SetStage(Stage.Failed, error);
            });
        }

        /// <summary>
        /// Rewrites title and text for the stage, then resizes through Relayout. Button captions
        /// are set only in stages that show those buttons. version is empty while info is null.
        /// </summary>
        private void SetStage(Stage next, string why)
        {
            stage = next;
            note = why;
            string version = info != null ? info.Version : "";
            string mine = ServerBackend.AppVersion;
            switch (next)
            {
                case Stage.Checking:
                    title.Text = "Проверяю обновления…";
                    text.Text = "Сейчас у вас версия " + mine + ".";
                    break;
                case Stage.Latest:
                    title.Text = why == null ? "Обновлений нет" : "Проверить не удалось";
                    text.Text = why == null ? "У вас последняя версия " + mine + "." : why;
                    primary.Text = "Понятно";
                    if (!demo) After(8000, Close);
                    break;
                case Stage.Found:
                    title.Text = "Доступна версия " + version;
                    text.Text = (info == null || string.IsNullOrWhiteSpace(info.Notes) ? "" : info.Notes.Trim() + "\r\n\r\n")
                        + "Сейчас у вас " + mine + ". Обновление уже скачано и проверено.";
                    primary.Text = "Обновить и перезапустить";
                    secondary.Text = "Позже";
                    break;
                case Stage.Applying:
                    title.Text = "Устанавливаю версию " + version + "…";
                    text.Text = "Это займёт несколько секунд.";
                    break;
                case Stage.Done:
                    title.Text = "Обновление установлено";
                    text.Text = "Версия " + version + " заработает после перезапуска — " + (demo ? "программа перезапустится." : "перезапускаю.");
                    break;
                case Stage.Failed:
                    title.Text = "Не удалось обновить";
                    text.Text = (why ?? "Причина неизвестна.") + "\r\n\r\nПрограмма продолжает работать в версии " + mine + ".";
                    primary.Text = "Закрыть";
                    break;
            }
            // Only the Failed text is drawn in the danger colour; every other stage returns it to
            // muted.
            text.ForeColor = next == Stage.Failed ? Theme.Danger : Theme.Muted;
            // While the rise runs the parts stay hidden; Step calls ShowParts when it lands.
            if (!motion.Enabled) ShowParts();
            PerformanceLogger.Event("обновление", "карточка: {0}{1}", title.Text, why == null ? "" : " — " + why);
            Relayout();
        }

        // ------------------------------------------------ вид и движение

        private bool HasBar { get { return stage == Stage.Checking || stage == Stage.Applying; } }
        /// <summary>
        /// Stages that show the primary button; Place and Relayout reserve room for it from these
        /// properties.
        /// </summary>
        private bool HasPrimary { get { return stage == Stage.Latest || stage == Stage.Found || stage == Stage.Failed; } }
        private bool HasSecondary { get { return stage == Stage.Found; } }

        /// <summary>Части карточки по этапу (пока карточка растёт, они скрыты).</summary>
        private void ShowParts()
        {
            title.Visible = text.Visible = true;
            bar.Visible = HasBar;
            primary.Visible = HasPrimary;
            secondary.Visible = HasSecondary;
        }

        /// <summary>
        /// The clock-corner card is wider (Dpi.Px(360)) than one rising from a menu item
        /// (Dpi.Px(300)).
        /// </summary>
        private int CardWidth { get { return anchor.IsEmpty ? Dpi.Px(360) : Dpi.Px(300); } }

        /// <summary>Размер по содержимому и место: над пунктом меню или у часов, целиком на экране.</summary>
        private Rectangle Place()
        {
            // Height is built from the content. With Dpi.Px returning its argument and a 40 px
            // text in Found: 16 + 28 + 6 + 40 + 16 = 106, plus two buttons of 34 + 8, which gives
            // 190.
            int w = CardWidth, inner = w - 2 * M;
            int textH = TextRenderer.MeasureText(text.Text, text.Font, new Size(inner, int.MaxValue), TextFormatFlags.WordBreak).Height;
            int h = M + Dpi.Px(28) + Dpi.Px(6) + textH + M;
            if (HasBar) h += Dpi.Px(14);
            if (HasPrimary) h += ButtonH + Dpi.Px(8);
            if (HasSecondary) h += ButtonH + Dpi.Px(8);
            Rectangle area = anchor.IsEmpty ? ScreenGeometry.ActiveWorkingArea : Screen.FromRectangle(anchor).WorkingArea;
            // The height never exceeds the working area minus a margin above and below.
            h = Math.Min(h, area.Height - 2 * M);
            // With an anchor the card is centred on it horizontally and shares its bottom edge, so
            // it grows upward; without one it sits M inside the bottom-right corner.
            Rectangle r = anchor.IsEmpty
                ? new Rectangle(area.Right - w - M, area.Bottom - h - M, w, h)
                : new Rectangle(anchor.X + anchor.Width / 2 - w / 2, anchor.Bottom - h, w, h);
            // Only the right, left and top edges are pulled back inside the area; the bottom comes
            // from the anchor or the corner margin.
            if (r.Right > area.Right) r.X = area.Right - r.Width;
            if (r.Left < area.Left) r.X = area.Left;
            if (r.Top < area.Top) r.Y = area.Top;
            return r;
        }

        /// <summary>
        /// Lays out the parts inside the target size: title and text from the top, bar under the
        /// text, and buttons pinned to the bottom.
        /// </summary>
        private void Relayout()
        {
            Rectangle target = Place();
            int inner = target.Width - 2 * M, y = M;
            title.SetBounds(M, y, inner, Dpi.Px(28)); y += Dpi.Px(34);
            int textH = TextRenderer.MeasureText(text.Text, text.Font, new Size(inner, int.MaxValue), TextFormatFlags.WordBreak).Height + Dpi.Px(2);
            text.SetBounds(M, y, inner, textH); y += textH + Dpi.Px(6);
            bar.SetBounds(M, y, inner, Dpi.Px(4));
            // With two buttons the primary sits one button height plus 8 px above the secondary;
            // otherwise it takes the bottom slot.
            primary.SetBounds(M, target.Height - M - ButtonH - (HasSecondary ? ButtonH + Dpi.Px(8) : 0), inner, ButtonH);
            secondary.SetBounds(M, target.Height - M - ButtonH, inner, ButtonH);
            // A stage change after the rise grows or shrinks the card from where it stands.
            if (Visible && !motion.Enabled) Bounds = target;
            // Set even while the rise runs, so Step lands on the size of the newest stage.
            to = target;
            Invalidate(true);
        }

        /// <summary>
        /// Появление: от пункта меню карточка вырастает вверх из его прямоугольника (пункт
        /// гаснет, содержимое проявляется); у часов — выезжает снизу с проявлением.
        /// </summary>
        private void Rise()
        {
            // The start is the anchor itself, or, for the corner card, the target shifted 28 px
            // down. The window starts transparent only in the corner case.
            to = Place();
            from = anchor.IsEmpty ? new Rectangle(to.X, to.Y + Dpi.Px(28), to.Width, to.Height) : anchor;
            grown = 0;
            Bounds = from;
            Opacity = anchor.IsEmpty ? 0 : 1;
            // All parts are hidden so only the painted background and border grow; Step shows the
            // right ones at the end.
            foreach (Control c in Controls) c.Visible = false;
            // Show does not take focus, because ShowWithoutActivation returns true.
            Show();
            began = DateTime.UtcNow;
            motion.Start();
        }

        private void Step()
        {
            // A 280 ms ease-out cubic. At 140 ms, t = 0.5 and e = 1 − 0.5³ = 0.875, so the card
            // has covered 87.5 % of the way from from to to.
            double t = Math.Min(1, (DateTime.UtcNow - began).TotalMilliseconds / 280.0);
            double e = 1 - Math.Pow(1 - t, 3);
            grown = e;
            Bounds = new Rectangle(
                (int)Math.Round(from.X + (to.X - from.X) * e), (int)Math.Round(from.Y + (to.Y - from.Y) * e),
                (int)Math.Round(from.Width + (to.Width - from.Width) * e), (int)Math.Round(from.Height + (to.Height - from.Height) * e));
            if (anchor.IsEmpty) Opacity = e;
            Invalidate();
            // At t = 1 the rise ends: the timer stops, opacity and bounds snap to their finals,
            // the stage's parts appear and the layout is redone.
            if (t < 1) return;
            motion.Stop();
            Opacity = 1;
            Bounds = to;
            ShowParts();
            Relayout();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Panel);
            // While rising from the menu item the item's own look fades out under the card.
            if (anchorLook != null && grown < 1)
            {
                // Matrix33 scales the picture's alpha by 1 − grown; at grown 0.875 the menu item
                // shows at 12.5 % opacity.
                var fade = new System.Drawing.Imaging.ColorMatrix { Matrix33 = (float)(1 - grown) };
                using (var attributes = new System.Drawing.Imaging.ImageAttributes())
                {
                    attributes.SetColorMatrix(fade);
                    // The anchor is in screen coordinates; subtracting the card's own position
                    // keeps the picture fixed on screen while the card moves.
                    Rectangle at = new Rectangle(anchor.X - Left, anchor.Y - Top, anchor.Width, anchor.Height);
                    g.DrawImage(anchorLook, at, 0, 0, anchorLook.Width, anchorLook.Height, GraphicsUnit.Pixel, attributes);
                }
            }
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The border is drawn one pixel inside the width and height so its right and bottom
            // lines stay visible.
            Draw.DrawRounded(g, Theme.Line, Dpi.Line, new Rectangle(0, 0, Width - 1, Height - 1), Dpi.Px(10));
        }

        /// <summary>Полоса хода: доля скачанного, а пока доля неизвестна — бегущий отрезок.</summary>
        private void PaintProgress(object sender, PaintEventArgs e)
        {
            e.Graphics.Clear(Theme.Panel);
            using (var track = new SolidBrush(Theme.Line)) e.Graphics.FillRectangle(track, bar.ClientRectangle);
            using (var fill = new SolidBrush(Theme.Accent))
            {
                // A known share fills the bar from the left, capped at its full width.
                if (progress >= 0) e.Graphics.FillRectangle(fill, 0, 0, (int)(bar.Width * Math.Min(1, progress)), bar.Height);
                else
                {
                    int span = bar.Width / 3;
                    // The segment position comes from the clock in a 1200 ms cycle, running from
                    // −span to the bar's width. For a 300 px bar, span is 100, and at 600 ms into
                    // the cycle x = 600·400/1200 − 100 = 100.
                    int x = (int)((DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond) % 1200 * (bar.Width + span) / 1200) - span;
                    e.Graphics.FillRectangle(fill, x, 0, span, bar.Height);
                    // Invalidating inside the paint handler keeps the bar repainting for as long
                    // as the share is unknown.
                    bar.Invalidate();
                }
            }
        }

        /// <summary>
        /// The card never steals focus from the window the user is working in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>
        /// Stops both timers and removes the handler from the static Updater event, so progress
        /// reports no longer reach a closed card.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            motion.Stop();
            if (later != null) later.Stop();
            if (progressHandler != null) Updater.ProgressChanged -= progressHandler;
            base.OnFormClosed(e);
        }

        /// <summary>
        /// The card owns the anchor picture passed to its factory and disposes it along with its
        /// timers.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                motion.Dispose();
                if (later != null) later.Dispose();
                if (anchorLook != null) anchorLook.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
