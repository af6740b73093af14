/*
 * Shows a borderless floating panel that edits one TextBlock in place: font family, size, text
 * color, shadow color and offset, 3D depth and side color. Every control change calls
 * ApplyChanges. It rebuilds the font, keeps the block centered on its previous center, copies all
 * control values onto the block, then invokes the onChange callback. The panel fades in on a 16 ms
 * timer, and on deactivation it fades out and closes. fadeTimer is shared by both fades and is
 * cleared when a fade ends or the form is disposed. isClosing blocks a second fade-out and also
 * suppresses fade-out while the color picker is open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using WindowCapture.Models;
using WindowCapture.Helpers;

namespace WindowCapture.UI {
    public class TextBlockPopup : Form {
        

        private static readonly Color DarkBg      = Theme.Panel;
        private static readonly Color DarkPanel   = Theme.Field;
        private static readonly Color TextColor   = Theme.Text;

        /// <summary>
        /// InitializeControls passes the block's current family name as the name to keep. If that
        /// name is still missing from the list, the first item is selected instead.
        /// </summary>
        static List<string> GetSystemFonts(params string[] keep) {
            return AppFonts.TextFamilies(keep);
        }

        private TextBlock textBlock;
        /// <summary>
        /// Called after every applied change. It may be null.
        /// </summary>
        private Action    onChanged;
        private Timer     fadeTimer;
        private DarkComboBox      cmbFont;
        private DarkFontSizeNumeric nudFontSize;
        private Button            btnTextColor;
        private Button            btnShadowColor;
        private DarkNumeric       nudShadowOffset;
        private DarkNumeric       nudDepth3D;
        private Button            btnSideColor;

        /// <summary>
        /// Linear fade progress before easing, kept apart from Opacity. It may overshoot past 0 or
        /// 1 by one step.
        /// </summary>
        private double  currentOpacity = 0;
        private bool    fadingIn = true;
        /// <summary>
        /// True while a fade-out runs or a color picker is open. StartFadeOut and the Deactivate
        /// handler both check it.
        /// </summary>
        private bool isClosing = false;

        public TextBlockPopup(TextBlock tb, Point screenLocation, Action onChange) {
            AppIcon.Apply(this);
            textBlock  = tb;
            onChanged  = onChange;

            FormBorderStyle = FormBorderStyle.None;
            StartPosition   = FormStartPosition.Manual;
            ShowInTaskbar   = false;
            BackColor       = DarkBg;

            Size     = Dpi.Px(new Size(280, 210));
            Location = screenLocation;
            // Starts invisible so the fade-in begins from nothing.
            Opacity  = 0;

            InitializeControls();

            // Граница — по рабочей области монитора, на котором открывается панель,
            // чтобы она не уходила за край экрана или за панель задач
            Rectangle workingArea;
            // If looking up the monitor fails, the panel falls back to the active working area.
            try { workingArea = Screen.FromPoint(screenLocation).WorkingArea; }
            catch (Exception) { workingArea = ScreenGeometry.ActiveWorkingArea; }
            ScreenGeometry.FitToWorkArea(this, workingArea);

            StartFadeIn();
        }

        private void InitializeControls() {
            // Coordinates are unscaled and go through Dpi.Px. Rows are 34 units apart, with
            // controls starting at x = 100.
            int y     = 12;
            int leftX = 12;
            int rightX = 100;

            // Шрифт
            AddLabel("Шрифт:", leftX, y);
            cmbFont = new DarkComboBox { Bounds = Dpi.Px(new Rectangle(rightX, y, 160, 26)) };
            string curFont = textBlock.TextFont.FontFamily.Name;
            var allFonts   = GetSystemFonts(curFont);
            foreach (var f in allFonts) cmbFont.Items.Add(f);
            int fi = cmbFont.Items.IndexOf(curFont);
            if (fi >= 0) cmbFont.SelectedIndex = fi;
            else if (cmbFont.Items.Count > 0) cmbFont.SelectedIndex = 0;
            cmbFont.SelectedIndexChanged += (s, e) => ApplyChanges();
            Controls.Add(cmbFont);

            // Размер
            y += 34;
            AddLabel("Размер:", leftX, y);
            // The cast truncates a fractional point size, so 10.5 shows as 10. The first
            // ApplyChanges then builds the font at the whole size.
            nudFontSize = new DarkFontSizeNumeric {
                Location = Dpi.Px(new Point(rightX, y)),
                Value = (int)textBlock.TextFont.Size
            };
            nudFontSize.ValueChanged += (s, e) => ApplyChanges();
            Controls.Add(nudFontSize);

            // Цвет текста
            y += 34;
            AddLabel("Цвет:", leftX, y);
            btnTextColor = CreateColorButton(rightX, y, textBlock.TextColor);
            Controls.Add(btnTextColor);

            // Тень
            y += 34;
            AddLabel("Тень:", leftX, y);
            btnShadowColor = CreateColorButton(rightX, y, textBlock.ShadowColor);
            Controls.Add(btnShadowColor);

            // Sits 90 units right of the shadow color button, on the same row.
            nudShadowOffset = new DarkNumeric {
                Bounds = Dpi.Px(new Rectangle(rightX + 90, y, 60, 26)),
                Minimum = 0, Maximum = 50, Value = textBlock.ShadowOffset
            };
            nudShadowOffset.ValueChanged += (s, e) => ApplyChanges();
            Controls.Add(nudShadowOffset);

            // 3D
            y += 34;
            AddLabel("Глубина 3D:", leftX, y);
            nudDepth3D = new DarkNumeric {
                Bounds = Dpi.Px(new Rectangle(rightX, y, 60, 26)),
                Minimum = 0, Maximum = 100, Value = textBlock.Depth3D
            };
            nudDepth3D.ValueChanged += (s, e) => ApplyChanges();
            Controls.Add(nudDepth3D);
            btnSideColor = CreateColorButton(rightX + 90, y, textBlock.SideColor);
            Controls.Add(btnSideColor);

            // При потере фокуса панель плавно скрывается
            Deactivate += (s, e) => { if (!isClosing) StartFadeOut(); };

            // Граница
            Paint += (s, e) => {
                using (var pen = new Pen(DarkPanel, Dpi.PxF(2f)))
                    e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            };
        }

        /// <summary>
        /// Labels sit 4 units below the row top and size themselves to their text.
        /// </summary>
        private Label AddLabel(string text, int x, int y) {
            var lbl = new SmoothLabel {
                Text      = text,
                Location  = Dpi.Px(new Point(x, y + 4)),
                AutoSize  = true,
                ForeColor = TextColor,
                Font      = AppFonts.Ui(9f)
            };
            Controls.Add(lbl);
            return lbl;
        }

        /// <summary>
        /// The button's BackColor holds the chosen color, and ApplyChanges reads it back from
        /// there.
        /// </summary>
        private Button CreateColorButton(int x, int y, Color color) {
            var btn = new Button {
                Bounds    = Dpi.Px(new Rectangle(x, y, 70, 26)),
                BackColor = color,
                FlatStyle = FlatStyle.Flat,
                Cursor    = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.Click += (s, e) => {
                // Тёмный выбор цвета вместо системного ColorDialog; пока он открыт,
                // потеря фокуса не закрывает панель.
                isClosing = true;
                using (var dlg = new DarkColorPicker(btn.BackColor)) {
                    if (dlg.ShowDialog(this) == DialogResult.OK) {
                        btn.BackColor = dlg.SelectedColor;
                        ApplyChanges();
                    }
                }
                // A deactivation that happened while the picker was open started no fade-out, so
                // the panel stays open until it is deactivated again.
                isClosing = false;
            };
            return btn;
        }

        /// <summary>
        /// Runs on every change, even when only a color changed, so the font is rebuilt and the
        /// block recentered each time.
        /// </summary>
        private void ApplyChanges() {
            string font = cmbFont.SelectedItem;
            float  size = nudFontSize.Value;

            // Блок заново меряется по тексту и остаётся с тем же центром.
            SizeF old;
            // Measures with a throwaway 1×1 bitmap's Graphics, so no window handle is needed.
            using (var m = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(m))
                old = g.MeasureString(textBlock.Text, textBlock.TextFont);
            // Worked case: block at (100, 50) measuring 80×20 has center (140, 60). If the new
            // font measures 120×30, the block moves to (80, 45).
            float cx = textBlock.Location.X + old.Width / 2;
            float cy = textBlock.Location.Y + old.Height / 2;

            // Прежний шрифт освобождается, чтобы при каждом изменении
            // не копились неосвобождённые объекты GDI+.
            Font newFont;
            // If the Font constructor throws, the panel falls back to the app's image font at the
            // same size.
            try { newFont = new Font(font, size); }
            catch { newFont = AppFonts.ForImage(size, FontStyle.Regular); }
            Font oldFont = textBlock.TextFont;
            // Disposes the previous font only when it is a different object from the new one.
            if (oldFont != null && !ReferenceEquals(oldFont, newFont))
                oldFont.Dispose();
            textBlock.TextFont = newFont;

            SizeF measured;
            using (var m = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(m))
                measured = g.MeasureString(textBlock.Text, newFont);
            // Truncates toward zero, so the center may shift by under a pixel.
            textBlock.Location = new Point((int)(cx - measured.Width / 2),
                                           (int)(cy - measured.Height / 2));

            textBlock.TextColor         = btnTextColor.BackColor;
            textBlock.ShadowColor       = btnShadowColor.BackColor;
            textBlock.ShadowOffset      = nudShadowOffset.Value;
            textBlock.Depth3D           = nudDepth3D.Value;
            textBlock.SideColor         = btnSideColor.BackColor;

            if (onChanged != null) onChanged();
        }

        /// <summary>
        /// 0.08 per tick makes 13 ticks, about 0.2 s. Easing x*(2-x) starts fast, for example 0.5
        /// gives 0.75.
        /// </summary>
        private void StartFadeIn() {
            fadingIn = true;
            currentOpacity = 0;
            fadeTimer = new Timer { Interval = 16 };
            fadeTimer.Tick += FadeTimer_Tick;
            fadeTimer.Start();
        }

        /// <summary>
        /// Continues from the current progress rather than resetting to 1. From full, 0.12 per tick
        /// takes 9 ticks, and squaring gives a slow start, for example 0.5 gives 0.25.
        /// </summary>
        private void StartFadeOut() {
            if (isClosing) return;
            isClosing = true;
            fadingIn = false;
            fadeTimer = new Timer { Interval = 16 };
            fadeTimer.Tick += FadeTimer_Tick;
            fadeTimer.Start();
        }

        private void FadeTimer_Tick(object sender, EventArgs e) {
            // Событие, уже стоявшее в очереди после остановки таймера или
            // уничтожения формы, только гасит свой таймер
            if (fadeTimer == null || IsDisposed || !IsHandleCreated) {
                var timer = sender as Timer;
                if (timer != null) {
                    timer.Stop();
                    timer.Dispose();
                }
                return;
            }
            try {
            if (fadingIn) {
                currentOpacity += 0.08;
                double linear = Math.Min(1, currentOpacity);
                double eased = linear * (2 - linear);
                Opacity = eased;
                // Pins Opacity to exactly 1, since the eased value at the last step may differ.
                if (currentOpacity >= 1.0) {
                    fadeTimer.Stop();
                    fadeTimer.Dispose();
                    fadeTimer = null;
                    Opacity = 1;
                }
            } else {
                currentOpacity -= 0.12;
                double linear = Math.Max(0, currentOpacity);
                double eased = linear * linear; // ease-in для закрытия
                Opacity = eased;
                if (currentOpacity <= 0) {
                    fadeTimer.Stop();
                    fadeTimer.Dispose();
                    fadeTimer = null;
                    // The form closes only after the fade-out reaches zero.
                    Close();
                }
            }
            } catch (ObjectDisposedException) {
                // Форма уничтожена между проверкой и Opacity — остановить таймер и выйти
                if (fadeTimer != null) { fadeTimer.Stop(); fadeTimer.Dispose(); fadeTimer = null; }
            }
        }

        protected override void Dispose(bool disposing) {
            // Закрытие формы посреди анимации не должно оставлять таймер живым:
            // его Tick обратился бы к уничтоженному окну.
            if (disposing && fadeTimer != null) {
                fadeTimer.Stop();
                fadeTimer.Dispose();
                fadeTimer = null;
            }
            base.Dispose(disposing);
        }

    }
}
