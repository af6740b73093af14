/*
 * Shows small topmost toast windows that never take focus, stacked in the bottom-right corner of a
 * working area. Show either extends a visible toast with the same title and text or builds a new
 * one sized to its measured text, and Arrive places it on top of the stack and slides it up while
 * fading in. The life timer or a click calls Depart, which fades the toast out and closes it. On
 * FormClosed the toast leaves the shared static list, and Restack moves the remaining ones down.
 * The list order (bottom first) and each toast's targetTop are the shared state that stacking
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Helpers;

namespace WindowCapture.UI
{
    /// <summary>
    /// Уведомление у часов: выезжает снизу в правом нижнем углу рабочей области, не отнимает
    /// фокус, живёт заданный срок и уходит. Несколько уведомлений стоят стопкой, новое — сверху;
    /// когда одно уходит, оставшиеся опускаются на его место. Повтор того же текста копию не
    /// открывает, а продлевает уже открытое.
    /// </summary>
    public sealed class ToastNotification : Form
    {
        /// <summary>Срок жизни по умолчанию.</summary>
        private const int DefaultLifeMs = 6000;
        /// <summary>Отступ нижнего уведомления от края рабочей области, в пикселях экрана.</summary>
        private const int EdgeGap = 14;
        /// <summary>
        /// Durations in ms handed to UiAnimation.Start: the arrival slide, the settle after a
        /// restack, and the departure fade.
        /// </summary>
        private const int SlideMs = 260;
        private const int SettleMs = 220;
        private const int FadeOutMs = 400;

        /// <summary>Открытые уведомления снизу вверх: первое — нижнее.</summary>
        private static readonly List<ToastNotification> open = new List<ToastNotification>();

        private readonly string title;
        private readonly string text;
        private readonly bool warning;
        private readonly Font titleFont;
        private readonly Font textFont;
        private readonly Timer lifeTimer = new Timer();
        private readonly UiAnimation motion;
        private readonly UiAnimation fade;
        private readonly int wantedHeight;
        /// <summary>
        /// Lifetime in ms, at least 1000; a repeat of the same text can only raise it.
        /// </summary>
        private int life;
        /// <summary>
        /// Where this toast is heading, not where it is now, so stacking stays right while a slide
        /// is still running.
        /// </summary>
        private int targetTop;
        /// <summary>
        /// Set once by Depart; a leaving toast is never matched as a repeat and its opacity is no
        /// longer raised.
        /// </summary>
        private bool leaving;

        /// <summary>
        /// These scale with Dpi, unlike EdgeGap, which stays in plain screen pixels.
        /// </summary>
        private static int Pad { get { return Dpi.Px(14); } }
        private static int Stripe { get { return Dpi.Px(4); } }
        private static int StackGap { get { return Dpi.Px(8); } }

        /// <summary>Срок жизни этого уведомления, мс.</summary>
        internal int DiagLifeMs { get { return life; } }

        /// <summary>Высота, которая нужна заголовку и тексту целиком.</summary>
        internal int DiagWantedTextHeight { get { return wantedHeight; } }

        /// <summary>Открытые уведомления снизу вверх.</summary>
        internal static ToastNotification[] DiagOpen
        {
            // Disposed entries are left out.
            get { return open.FindAll(t => !t.IsDisposed).ToArray(); }
        }

        private ToastNotification(string title, string text, bool warning, int lifeMs)
        {
            this.title = title ?? "";
            this.text = text ?? "";
            this.warning = warning;
            // A short request is raised, for example 300 becomes 1000.
            life = Math.Max(1000, lifeMs);
            FormBorderStyle = FormBorderStyle.None;
            AutoScaleMode = AutoScaleMode.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Panel;
            ForeColor = Theme.Text;
            Text = "Autoformat — " + this.title;
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
            titleFont = AppFonts.UiPx(13, FontStyle.Bold);
            textFont = AppFonts.UiPx(12);
            motion = new UiAnimation(this);
            fade = new UiAnimation(this);

            Rectangle area = ScreenGeometry.ActiveWorkingArea;
            int width = Math.Min(Dpi.Px(380), area.Width - EdgeGap * 2);
            // Inner text width: the window width minus padding on both sides and the accent
            // stripe.
            int inner = width - Pad * 2 - Stripe;
            int titleHeight = Measure(this.title, titleFont, inner);
            int textHeight = this.text.Length == 0 ? 0 : Measure(this.text, textFont, inner);
            // Padding, the title, a 4 px gap plus the text only when there is text, then padding
            // again; the window height below is capped to the area, but this value stays uncapped.
            wantedHeight = Pad + titleHeight + (textHeight > 0 ? Dpi.Px(4) + textHeight : 0) + Pad;
            Size = new Size(width, Math.Min(wantedHeight, area.Height - EdgeGap * 2));
            Draw.ClipWindow(this, Theme.RadiusLargePx);

            lifeTimer.Interval = life;
            // The timer fires once: it is stopped before the toast departs.
            lifeTimer.Tick += delegate { lifeTimer.Stop(); Depart(); };
            Click += delegate { Depart(); };
            // Closing frees its slot, and Restack lets the toasts above it drop down.
            FormClosed += delegate { open.Remove(this); Restack(); };
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // TOOLWINDOW keeps it out of the taskbar and Alt+Tab, NOACTIVATE leaves the focus
                // where it was, TOPMOST keeps it above the working windows.
                cp.ExStyle |= 0x00000080 | 0x08000000 | 0x00000008;
                return cp;
            }
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        public static void Show(string title, string text, bool warning)
        {
            Show(title, text, warning, DefaultLifeMs);
        }

        public static void Show(string title, string text, bool warning, int lifeMs)
        {
            // Any failure here is logged and swallowed, so showing a toast never throws into the
            // caller.
            try
            {
                // Тот же текст уже на экране — продлевается он, копия не нужна.
                ToastNotification same = open.Find(t => !t.IsDisposed && !t.leaving && t.title == (title ?? "") && t.text == (text ?? ""));
                if (same != null)
                {
                    // The longer lifetime wins, and the timer restarts from zero. For example, an
                    // existing 6000 and a new 3000 give a fresh 6000 ms from now.
                    same.life = Math.Max(same.life, Math.Max(1000, lifeMs));
                    same.lifeTimer.Stop();
                    same.lifeTimer.Interval = same.life;
                    same.lifeTimer.Start();
                    PerformanceLogger.Event("уведомление", "повтор «{0}» — продлено", title);
                    return;
                }
                var toast = new ToastNotification(title, text, warning, lifeMs);
                toast.Arrive();
                PerformanceLogger.Event("уведомление", "{0}: {1}", title, text);
            }
            catch (Exception ex) { PerformanceLogger.Error("уведомление", "показ", ex); }
        }

        private static int Measure(string value, Font font, int width)
        {
            // Height of the word-wrapped text at this width with unbounded height; Math.Max(1,
            // ...) keeps a tiny or negative width from reaching the measurement.
            return TextRenderer.MeasureText(value, font, new Size(Math.Max(1, width), int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.TextBoxControl).Height;
        }

        /// <summary>Встаёт над верхним из открытых и выезжает снизу на своё место.</summary>
        private void Arrive()
        {
            Rectangle area = StackArea();
            // Computed before this toast joins the list, so TopOfStack sees only the toasts
            // already open.
            targetTop = TopOfStack(area) - Height;
            open.Add(this);
            int rise = Dpi.Px(24);
            // Starts rise pixels below its slot, right-aligned with the EdgeGap margin.
            Location = new Point(area.Right - EdgeGap - Width, targetTop + rise);
            bool animate = UiAnimation.Allowed;
            Opacity = animate ? 0 : 1;
            Show();
            lifeTimer.Start();
            // Without animation it jumps straight to its slot at full opacity.
            if (!animate) { Top = targetTop; return; }
            int from = Top;
            // Top only ever moves up while arriving; the end is read at each step, so a restack
            // during the slide is followed.
            motion.Start(SlideMs, p =>
            {
                if (IsDisposed) return;
                Top = Math.Min(Top, (int)Math.Round(from + (targetTop - from) * p));
                if (!leaving) Opacity = p;
            });
        }

        /// <summary>Рабочая область, в которой стоит стопка: по нижнему уведомлению или под курсором.</summary>
        private static Rectangle StackArea()
        {
            // The first live toast, the bottom one, fixes the screen, so the stack stays on one
            // screen even if the cursor moves elsewhere.
            foreach (ToastNotification t in open)
                if (!t.IsDisposed) return Screen.FromRectangle(t.Bounds).WorkingArea;
            return ScreenGeometry.ActiveWorkingArea;
        }

        /// <summary>Верхний край стопки: куда встаёт нижний край следующего.</summary>
        private static int TopOfStack(Rectangle area)
        {
            // With no live toast, the top is the area bottom minus EdgeGap. Otherwise it is the
            // last live toast's targetTop minus StackGap.
            int top = area.Bottom - EdgeGap;
            foreach (ToastNotification t in open)
                if (!t.IsDisposed) top = t.targetTop - StackGap;
            return top;
        }

        /// <summary>Оставшиеся опускаются на освободившиеся места.</summary>
        private static void Restack()
        {
            Rectangle area = StackArea();
            int bottom = area.Bottom - EdgeGap;
            // Walks the toasts bottom to top. If bottom is 1026 and a toast is 80 high, its target
            // is 946 and the next one ends at 946 minus StackGap.
            foreach (ToastNotification t in open.ToArray())
            {
                if (t.IsDisposed) continue;
                int target = bottom - t.Height;
                bottom = target - StackGap;
                // A toast already aimed at its slot keeps its running animation.
                if (target == t.targetTop) continue;
                t.targetTop = target;
                int from = t.Top;
                if (!UiAnimation.Allowed) { t.Top = target; continue; }
                t.motion.Start(SettleMs, p =>
                {
                    if (t.IsDisposed) return;
                    // Reads t.targetTop on every step, so a later restack changes the end of this
                    // slide.
                    t.Top = (int)Math.Round(from + (t.targetTop - from) * p);
                    // A restack can cut an arrival short; its fade-in finishes here.
                    if (!t.leaving && t.Opacity < 1) t.Opacity = Math.Max(t.Opacity, p);
                });
            }
        }

        /// <summary>Уход: проявление в обратную сторону, затем окно закрывается.</summary>
        private void Depart()
        {
            // The timer and a click can both arrive here; only the first call acts.
            if (leaving || IsDisposed) return;
            leaving = true;
            lifeTimer.Stop();
            // Without animation it closes at once, and FormClosed restacks the rest.
            if (!UiAnimation.Allowed) { Close(); return; }
            // The fade starts from the current opacity, so a toast that leaves mid-fade-in does
            // not flash brighter first.
            double from = Opacity;
            fade.Start(FadeOutMs, p =>
            {
                if (IsDisposed) return;
                Opacity = from * (1 - p);
                // UiAnimation gives exactly 1 on the last step. Close is posted rather than
                // called, so the form is not closed inside its own animation tick.
                if (p >= 1) BeginInvoke(new Action(Close));
            });
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Panel);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Shrunk by the line width so the outline falls inside the client area.
            Rectangle frame = new Rectangle(0, 0, Width - Dpi.Line, Height - Dpi.Line);
            Draw.DrawRounded(g, Theme.Line, Dpi.Line, frame, Theme.RadiusLargePx);
            using (var stripe = new SolidBrush(warning ? Theme.Warn : Theme.Accent))
                g.FillRectangle(stripe, Pad / 2, Pad, Stripe, Math.Max(Dpi.Px(8), Height - Pad * 2));
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            int x = Pad + Stripe, width = Width - Pad * 2 - Stripe;
            var flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding | TextFormatFlags.TextBoxControl;
            // Measured the same way as in the constructor, so the drawn layout matches the
            // computed height.
            int titleHeight = Measure(title, titleFont, width);
            TextRenderer.DrawText(g, title, titleFont, new Rectangle(x, Pad, width, titleHeight), Theme.Text, flags);
            if (text.Length > 0)
                TextRenderer.DrawText(g, text, textFont, new Rectangle(x, Pad + titleHeight + Dpi.Px(4), width, Height - Pad * 2 - titleHeight), Theme.Muted, flags);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Also removed here in case of disposal without a close; a second Remove after
                // FormClosed simply finds nothing.
                open.Remove(this);
                lifeTimer.Dispose();
                motion.Dispose();
                fade.Dispose();
                titleFont.Dispose();
                textFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
