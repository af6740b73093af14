/*
 * A window for connecting the app to a subscription. It offers a browser sign-in flow with
 * polling, manual key entry, a status display, moving the subscription to this computer, and
 * disconnecting. Build creates every control once. Render maps the current LicenseInfo state and
 * any pending sign-in onto texts and visibility, and StackControls then repositions the column and
 * resizes the form. Each server call runs on the thread pool and posts its result back through
 * PostIfAlive, tagged with a lifetime version, so results arriving after the form has closed are
 * dropped. Render reads two pieces of shared state, the busy flag and the poll timer, to choose
 * buttons and text.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.Helpers;
using WindowCapture.Integration;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    /// <summary>
    /// Подписка на Автоформатирование: вход через сайт, статус, ручной ключ, выход.
    /// </summary>
    public class SubscriptionForm : Form
    {
        /// <summary>
        /// A property rather than a field, so Dpi.Px(24) is evaluated on every access. It serves as
        /// both the left margin and half of the horizontal inset for full-width controls.
        /// </summary>
        private static int Pad { get { return Dpi.Px(24); } }

        /// <summary>
        /// Colors are copied from Theme once, when the class is initialized; the button painter and
        /// OnPaint below also read some Theme colors directly.
        /// </summary>
        private static readonly Color Bg = Theme.Panel;      // окно
        private static readonly Color Card = Theme.Field;    // поле ввода
        private static readonly Color Field = Theme.Hover;   // обводка поля
        private static readonly Color Line = Theme.Line;     // разделители внутри карточки
        private static readonly Color Border = Theme.Border; // обводка по периметру
        private static readonly Color Ink = Theme.Text;      // заголовки
        private static readonly Color Dim = Theme.Muted;     // подписи
        private static readonly Color Accent = Theme.Accent; // яркие акценты: ссылки, заголовок тарифа
        private static readonly Color Good = Theme.Good;
        private static readonly Color Bad = Theme.Danger;
        private static readonly Color Warn = Theme.Warn;

        private Label lblPlan;
        private Label lblStatus;
        private Label lblHint;
        private Button btnLogin;
        private Button btnRefresh;
        private Button btnTakeover;
        private Button btnDisconnect;
        private SmoothLabel lnkManual;
        private SmoothLabel lnkSite;
        private Panel keyPanel;
        private TextBox txtKey;
        private Button btnApplyKey;

        /// <summary>
        /// Non-null and enabled only while a browser sign-in is waiting for confirmation; Render
        /// treats that as the "waiting" state.
        /// </summary>
        private System.Windows.Forms.Timer pollTimer;
        /// <summary>
        /// Sent with every poll to identify the pending sign-in.
        /// </summary>
        private string linkDeviceCode;
        /// <summary>
        /// Shown to the user so they can match it against the code on the web page.
        /// </summary>
        private string linkUserCode;
        /// <summary>
        /// Local expiry of the sign-in, checked on each tick independently of what the server
        /// reports.
        /// </summary>
        private DateTime linkDeadline;
        /// <summary>
        /// Default tick period; StartLink replaces it with the server's interval, but never below 2
        /// seconds.
        /// </summary>
        private int pollIntervalSeconds = 3;
        /// <summary>
        /// True while a user-started request is in flight; Render disables Login and Check with it,
        /// and Poll uses it to avoid overlapping requests.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Each background call captures this value; EndLifetime increments it once, so callbacks
        /// carrying the old value are ignored.
        /// </summary>
        private int lifetimeVersion;
        /// <summary>
        /// Set to 1 by the first EndLifetime; the Interlocked exchange on it keeps the version
        /// increment to a single time.
        /// </summary>
        private int lifetimeEnded;
        /// <summary>
        /// Controls that should be visible, tracked for the period before the form is shown.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<Control> wantedShown = new System.Collections.Generic.HashSet<Control>();

        public SubscriptionForm()
        {
            // Applies the app icon to the window.
            WindowCapture.Helpers.AppIcon.Apply(this);
            // Accent fonts are applied after the form is first shown, replacing the fonts set
            // during Build.
            Shown += delegate { WindowCapture.Helpers.AppFonts.ApplyAccent(this); };
            Text = "Подписка";
            FormBorderStyle = FormBorderStyle.None;
            // This is only the starting size; StackControls later sets the height from the actual
            // content.
            ClientSize = Dpi.Px(new Size(540, 430));
            // Дети задают себе размер и координаты уже в фактических пикселях — иначе после сдвига формы на другой монитор WinForms переприменяет старый множитель.
            AutoScaleMode = AutoScaleMode.None;
            // Sets the base UI font for the form and its children.
            Font = AppFonts.UiPx(12f);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Bg;
            DoubleBuffered = true;
            KeyPreview = true;

            // Build must run before Render, because Render writes into the labels and buttons that
            // Build creates.
            Build();

            // Draws the state stored locally right away, so the window has text before any server
            // answer arrives.
            Render();
            // The quiet check waits for Shown because PostIfAlive drops results while the window
            // handle does not yet exist.
            Shown += delegate { RefreshFromServer(true); };

            KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Escape closes the window.
                if (e.KeyCode == Keys.Escape) Close();
            };
        }

        private void Build()
        {
            // The custom title bar replaces the system one, which is removed by
            // FormBorderStyle.None.
            DarkTitleBar.Apply(this, "Подписка", false);
            // y is a running vertical cursor for the initial layout; StackControls later
            // recomputes the vertical positions of the column.
            int y = DarkTitleBar.Height + Dpi.Px(24);

            // Plan title label, full width between the side margins.
            lblPlan = new SmoothLabel
            {
                Font = AppFonts.Accent(12f),
                ForeColor = Ink,
                AutoSize = false,
                Size = new Size(Width - Pad * 2, Dpi.Px(30)),
                Location = new Point(Pad, y),
                BackColor = Color.Transparent,
            };
            // Adds the plan title to the form.
            Controls.Add(lblPlan);
            y += Dpi.Px(36);

            // The status label is tall enough for several lines: status, expiry, quota and device
            // name.
            lblStatus = new SmoothLabel
            {
                Font = AppFonts.AccentPx(12f),
                ForeColor = Dim,
                AutoSize = false,
                Size = new Size(Width - Pad * 2, Dpi.Px(92)),
                Location = new Point(Pad, y),
                BackColor = Color.Transparent,
            };
            // Adds the status label to the form.
            Controls.Add(lblStatus);
            // Moves the cursor below the status block.
            y += Dpi.Px(96);

            // Primary button that starts the browser sign-in.
            btnLogin = MakePrimary("Войти через сайт", Width - Pad * 2, Dpi.Px(44));
            btnLogin.Location = new Point(Pad, y);
            btnLogin.Click += delegate { StartLink(); };
            Controls.Add(btnLogin);

            // Occupies the same slot as the Login button; Render and RefreshFromServer show at
            // most one of the two.
            btnTakeover = MakePrimary("Перенести подписку сюда", Width - Pad * 2, Dpi.Px(44));
            btnTakeover.Location = new Point(Pad, y);
            // Recorded in wantedShown as hidden, since Visible cannot be trusted yet.
            SetShown(btnTakeover, false);
            btnTakeover.Click += delegate { Takeover(); };
            Controls.Add(btnTakeover);
            // Moves the cursor below the button slot if one of them is visible.
            y += (btnLogin.Visible || btnTakeover.Visible) ? Dpi.Px(52) : Dpi.Px(12);

            // Hint label below the buttons; Render sets its text for each state.
            lblHint = new SmoothLabel
            {
                Font = AppFonts.Ui(9f),
                ForeColor = Dim,
                AutoSize = false,
                Size = new Size(Width - Pad * 2, Dpi.Px(66)),
                Location = new Point(Pad, y),
                BackColor = Color.Transparent,
            };
            // Adds the hint label to the form.
            Controls.Add(lblHint);
            y += Dpi.Px(70);

            // Link that shows or hides the manual key panel.
            lnkManual = MakeLink("У меня есть ключ подписки");
            lnkManual.Location = new Point(Pad, y);
            lnkManual.Click += delegate
            {
                // Toggling works through IsShown, so it gives the right result whether or not the
                // form is visible yet.
                SetShown(keyPanel, !IsShown(keyPanel));
                StackControls();
                // Focus moves to the key box only when the panel has just been opened.
                if (IsShown(keyPanel)) txtKey.Focus();
            };
            // Adds the manual key link to the form.
            Controls.Add(lnkManual);
            y += Dpi.Px(24);

            // Holds the key box and its Apply button; hidden until the user asks for it.
            keyPanel = new Panel
            {
                Location = new Point(Pad, y),
                Size = new Size(Width - Pad * 2, Dpi.Px(44)),
                BackColor = Bg,
                Visible = false,
            };
            // Adds the key panel to the form.
            Controls.Add(keyPanel);

            // Input is upper-cased and capped at 32 characters; ApplyKey additionally requires at
            // least 8 characters after trimming.
            txtKey = new TextBox
            {
                Font = AppFonts.Mono(11f),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Field,
                ForeColor = Ink,
                Location = new Point(0, 0),
                Size = new Size(keyPanel.Width - Dpi.Px(106), Dpi.Px(30)),
                CharacterCasing = CharacterCasing.Upper,
                MaxLength = 32,
            };
            // Enter applies the key.
            txtKey.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // SuppressKeyPress keeps the TextBox from handling the Enter key itself.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ApplyKey(); }
            };
            keyPanel.Controls.Add(txtKey);

            // Secondary button that applies the typed key.
            btnApplyKey = MakeButton("Подключить", Dpi.Px(100), Dpi.Px(30));
            // FitWidth can only keep or widen the button, so the text field width is recomputed
            // afterwards.
            btnApplyKey.Width = FitWidth(btnApplyKey, btnApplyKey.Width);
            // The button is right-aligned inside the key panel.
            btnApplyKey.Location = new Point(keyPanel.Width - btnApplyKey.Width, 0);
            // The text field takes the rest of the row minus a 6 px gap; for example, a 492 px
            // panel with a 100 px button leaves 386 px.
            txtKey.Width = keyPanel.Width - btnApplyKey.Width - Dpi.Px(6);
            btnApplyKey.Click += delegate { ApplyKey(); };
            keyPanel.Controls.Add(btnApplyKey);

            // A bottom strip docked to the form, holding the Check and Disconnect buttons and the
            // pricing link.
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = Dpi.Px(56), BackColor = Bg };
            // Draws a one-line separator across the top of the strip, inset by Pad on both sides.
            bottom.Paint += delegate(object s, PaintEventArgs e)
            {
                using (var line = new SolidBrush(Line))
                    e.Graphics.FillRectangle(line, Pad, 0, bottom.Width - Pad * 2, Dpi.Line);
            };
            // Adds the bottom strip to the form.
            Controls.Add(bottom);

            // Check button, which starts a full server recheck.
            btnRefresh = MakeButton("Проверить", Dpi.Px(110), Dpi.Px(32));
            btnRefresh.Width = FitWidth(btnRefresh, btnRefresh.Width);
            // Check sits at the left margin of the bottom strip.
            btnRefresh.Location = new Point(Pad, Dpi.Px(14));
            btnRefresh.Click += delegate { RefreshFromServer(); };
            // Adds the Check button to the bottom strip.
            bottom.Controls.Add(btnRefresh);

            // Disconnect button, placed after Check.
            btnDisconnect = MakeButton("Отключить здесь", Dpi.Px(140), Dpi.Px(32));
            btnDisconnect.Width = FitWidth(btnDisconnect, btnDisconnect.Width);
            // Placed 8 px after the Check button, so it follows that button's fitted width.
            btnDisconnect.Location = new Point(btnRefresh.Right + Dpi.Px(8), Dpi.Px(14));
            btnDisconnect.Click += delegate { Disconnect(); };
            // Adds the Disconnect button to the bottom strip.
            bottom.Controls.Add(btnDisconnect);

            // Тарифы — в нижней полосе справа, видны в любом состоянии.
            lnkSite = MakeLink("Тарифы и оплата");
            // Right-anchored with a fixed width and right-aligned text, so the link stays flush
            // with the right margin.
            lnkSite.Location = new Point(bottom.Width - Pad - Dpi.Px(170), Dpi.Px(20));
            lnkSite.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            lnkSite.AutoSize = false;
            // Fixed size so the text can be right-aligned.
            lnkSite.Size = Dpi.Px(new Size(170, 22));
            lnkSite.TextAlign = ContentAlignment.MiddleRight;
            // Opens the pricing and payment page.
            lnkSite.Click += delegate { OpenUrl("https://vendor.example/autoformat/#tarify"); };
            // Adds the pricing link to the bottom strip.
            bottom.Controls.Add(lnkSite);
        }

        // --- Срок подписки из сохранённого ключа --------------------------------------

        /// <summary>
        /// Сколько дней осталось от сегодня до даты окончания подписки. -1 — дата не распозналась.
        /// </summary>
        private static int DaysLeft(string validUntil)
        {
            // Parsed date of the subscription's end.
            DateTime until;
            // Parsing uses the invariant culture, so the result does not depend on the user's
            // regional settings.
            if (!DateTime.TryParse(validUntil, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out until)) return -1;
            // Compares calendar dates only, and past dates clamp to 0. For example, tomorrow gives
            // 1, while today and yesterday both give 0; -1 is reserved for unparseable text.
            return Math.Max(0, (int)Math.Ceiling((until.Date - DateTime.Now.Date).TotalDays));
        }

        /// <summary>
        /// Picks the Russian plural form of "day" for a count. For example, 1 and 21 give "день"; 2
        /// and 23 give "дня"; 5, 11, 14 and 111 give "дней".
        /// </summary>
        private static string DayWord(int days)
        {
            // The last two digits are checked first, so 11–14 always take the "дней" form.
            int m = days % 100;
            // Returns the form used for 11–14.
            if (m >= 11 && m <= 14) return "дней";
            // Otherwise the last digit decides.
            switch (days % 10)
            {
                // Form used for a last digit of 1.
                case 1: return "день";
                // Form used for a last digit of 2, 3 or 4.
                case 2: case 3: case 4: return "дня";
            }
            // Form used for every other last digit, including 0.
            return "дней";
        }

        // --- Контролы ------------------------------------------------------------------

        private Button MakeButton(string text, int w, int h) { return MakeRounded(text, w, h, false); }

        /// <summary>Заметная основная кнопка: тот же контур, но с акцентной заливкой.</summary>
        private Button MakePrimary(string text, int w, int h) { return MakeRounded(text, w, h, true); }

        /// <summary>
        /// Builds a flat button whose look comes entirely from its own Paint handler. Primary
        /// buttons use the accent palette and a bold 10.5 pt font; the others use 9 pt.
        /// </summary>
        private Button MakeRounded(string text, int w, int h, bool primary)
        {
            // Flat button with a hand cursor and no visual-style background.
            var b = new Button
            {
                Text = text,
                Size = new Size(w, h),
                FlatStyle = FlatStyle.Flat,
                Font = primary ? AppFonts.Ui(10.5f, FontStyle.Bold) : AppFonts.Ui(9f),
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand,
            };
            // The built-in border and hover/press colors are set to nothing or to the background,
            // so only the custom painting is visible.
            b.FlatAppearance.BorderSize = 0;
            // Background matches the window.
            b.BackColor = Bg;
            // The built-in hover color is the window background.
            b.FlatAppearance.MouseOverBackColor = Bg;
            // The built-in pressed color is the window background.
            b.FlatAppearance.MouseDownBackColor = Bg;

            // Pressed state, kept per button and captured by the handlers below.
            bool pressed = false;
            // Supplies glow.Value, which the painter uses as a mixing factor for the hover color.
            var glow = new HoverGlow(b);
            // Mouse down marks the button pressed and repaints it.
            b.MouseDown += delegate { pressed = true; b.Invalidate(); };
            // Mouse up clears the pressed state and repaints it.
            b.MouseUp += delegate { pressed = false; b.Invalidate(); };
            // A disabled button gets the default cursor and is repainted in muted colors.
            b.EnabledChanged += delegate { b.Cursor = b.Enabled ? Cursors.Hand : Cursors.Default; b.Invalidate(); };
            // Custom painter for the button.
            b.Paint += delegate(object s, PaintEventArgs pe)
            {
                // Graphics used for all drawing below.
                var g = pe.Graphics;
                // Fill choice: disabled uses a Card/Field mix. Pressed uses a fixed deep color.
                // Otherwise, primary buttons move halfway toward the deep accent at full glow, and
                // others blend fully from the normal to the hover fill.
                Color fill = !b.Enabled
                    ? Theme.Mix(Card, Field, 0.35f)
                    : primary
                        ? (pressed ? Theme.AccentDeep : Theme.Mix(Theme.AccentButton, Theme.AccentDeep, glow.Value * 0.5f))
                        : (pressed ? Theme.Hover : Theme.Mix(Theme.ButtonFill, Theme.ButtonHover, glow.Value));
                // Clears with the parent's background first, so the areas outside the rounded
                // corners match whatever the button sits on.
                using (var bg = new SolidBrush(b.Parent != null ? b.Parent.BackColor : Theme.Panel))
                    g.FillRectangle(bg, b.ClientRectangle);

                // Anti-aliasing smooths the rounded edges.
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Insetting the rectangle by half the line width keeps the whole pen stroke inside
                // the button bounds.
                int half = Dpi.Line / 2;
                // Rounded outline shared by the fill and the edge.
                using (var path = Draw.RoundedRect(new Rectangle(half, half, b.Width - Dpi.Line, b.Height - Dpi.Line), Theme.RadiusPx))
                {
                    // Fills the body with the chosen color.
                    using (var body = new SolidBrush(fill))
                        g.FillPath(body, path);
                    // Edge color: the line color when disabled, the accent edge for primary
                    // buttons, the button edge otherwise.
                    using (var edge = new Pen(!b.Enabled ? Theme.Line : primary ? Theme.AccentEdge : Theme.ButtonEdge, Dpi.Line))
                        g.DrawPath(edge, path);
                }

                // Text rendering hint for the label.
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // Text color: muted when disabled, the on-accent color for primary buttons, ink
                // otherwise.
                using (var ink = new SolidBrush(!b.Enabled ? Dim : primary ? Theme.OnAccent : Ink))
                using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(b.Text, b.Font, ink, b.ClientRectangle, sf);
            };
            // Returns the finished button.
            return b;
        }

        /// <summary>
        /// Не резать текст: меряем подпись и шрифтом кнопки, и акцентным шрифтом того же размера,
        /// берём большую ширину и прибавляем запас.
        /// </summary>
        private static int FitWidth(Button b, int minimum)
        {
            // Widths measured with the button's own font and with the accent font.
            float wBase, wStyled;
            // Measures on a screen graphics context; only the temporary accent font is disposed
            // here, the button's font is left alone.
            using (var probe = Graphics.FromHwnd(IntPtr.Zero))
            using (var styled = AppFonts.Accent(b.Font.Bold ? 10.5f : 9f, b.Font.Style))
            {
                // Measures with the same hint the painter uses.
                probe.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // Width with the button's font.
                wBase = probe.MeasureString(b.Text, b.Font).Width;
                // Width with the accent font.
                wStyled = probe.MeasureString(b.Text, styled).Width;
            }
            // The larger of the two widths, rounded up.
            int need = (int)Math.Ceiling(Math.Max(wBase, wStyled));
            // Keeps the minimum if the text plus a 2 px margin fits, otherwise uses the text width
            // plus 16. Taking Dpi.Px as identity: with a minimum of 100, a text of 90 stays at
            // 100, and a text of 99 becomes 115.
            return need + Dpi.Px(2) <= minimum ? minimum : (need + Dpi.Px(16));
        }

        /// <summary>
        /// Creates a text link styled as a muted label.
        /// </summary>
        private SmoothLabel MakeLink(string text)
        {
            // Auto-sized, transparent, with a hand cursor.
            var link = new SmoothLabel
            {
                Text = text,
                AutoSize = true,
                Font = AppFonts.AccentPx(12f),
                ForeColor = Dim,
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand,
            };
            // On hover the link takes the accent color and an underline; a new Font is created on
            // each enter and leave.
            link.MouseEnter += delegate { link.ForeColor = Accent; link.Font = new Font(link.Font, FontStyle.Underline); };
            // On leave the link returns to the muted color and the regular style.
            link.MouseLeave += delegate { link.ForeColor = Dim; link.Font = new Font(link.Font, FontStyle.Regular); };
            // Returns the link.
            return link;
        }

        /// <summary>
        /// Раскладывает управляющие элементы одной колонкой под статусом подписки — каждый спрятанный
        /// элемент должен не сдвигать раскладку, а исчезать целиком.
        /// </summary>
        private void StackControls()
        {
            // The column starts 12 px below the status label, which keeps the position Build gave
            // it.
            int y = lblStatus.Bottom + Dpi.Px(12);
            // Login and Takeover share the slot; only the ones currently shown take space, each
            // followed by a 10 px gap.
            foreach (var c in new Control[] { btnLogin, btnTakeover })
            {
                // Skips buttons that are missing or hidden.
                if (c == null || !IsShown(c)) continue;
                // Places the button at the cursor.
                c.Top = y;
                // Advances the cursor past the button and its 10 px gap.
                y = c.Bottom + Dpi.Px(10);
            }
            // The hint is always placed, even with empty text.
            if (lblHint != null) { lblHint.Top = y; y = lblHint.Bottom + Dpi.Px(6); }
            // The manual-key link takes space only while it is shown.
            if (lnkManual != null && IsShown(lnkManual)) { lnkManual.Top = y; y = lnkManual.Bottom + Dpi.Px(8); }
            // Places the key panel if it exists.
            if (keyPanel != null)
            {
                // The key panel is always moved under the column, but it only pushes the cursor
                // down while it is visible.
                keyPanel.Top = y;
                // Advances the cursor past the visible key panel.
                if (IsShown(keyPanel)) y = keyPanel.Bottom + Dpi.Px(8);
            }

            // Место под низом формы — всегда свой размер, даже когда блок выше сдвинулся; падинг между блоком и низом получается одинаковым у любого набора кнопок.
            int height = y + Dpi.Px(70);
            // Changes under 4 px are ignored to avoid resizing on tiny differences, and the height
            // never goes below 320. For example, an end cursor of 380 asks for 450; from 430 that
            // differs by 20, so the form becomes 450 tall.
            if (Math.Abs(ClientSize.Height - height) > Dpi.Px(4))
                ClientSize = new Size(ClientSize.Width, Math.Max(Dpi.Px(320), height));
        }

        // --- Виден ли контрол сейчас -----------------------------------------------------
        //
        // Пока форма не показана, Visible у дочерних контролов всегда false, поэтому отдельно
        // запоминаем, какие из них должны быть видны.

        private void SetShown(Control c, bool shown)
        {
            // Sets the visibility of the control.
            c.Visible = shown;
            // Records the wanted state in wantedShown.
            if (shown) wantedShown.Add(c); else wantedShown.Remove(c);
        }
        /// <summary>
        /// Tells whether a control counts as shown.
        /// </summary>
        private bool IsShown(Control c)
        {
            // Once the form itself is visible, the real Visible value is used; before that, the
            // recorded wish.
            return Visible ? c.Visible : wantedShown.Contains(c);
        }

        // --- Состояние -------------------------------------------------------------------

        private void Render(string overrideStatus = null, Color? statusColor = null)
        {
            // Current license data.
            var lic = LicenseInfo.Instance;
            // A running poll timer means a browser sign-in is in progress; that state takes
            // priority over whatever the key says.
            bool waiting = pollTimer != null && pollTimer.Enabled;

            // Every render first hides Takeover. RefreshFromServer shows it again after calling
            // Render when the server reports the device busy.
            SetShown(btnTakeover, false);
            // Login is shown unless a sign-in is pending.
            SetShown(btnLogin, !waiting);
            // Login is disabled while a request is running.
            btnLogin.Enabled = !busy;
            // Check needs a stored key and no request in flight.
            btnRefresh.Enabled = !busy && lic.HasKey;
            // Disconnect is shown only with a key and no pending sign-in.
            btnDisconnect.Visible = lic.HasKey && !waiting;

            // The manual-key link is offered only without a key and outside a sign-in; hiding the
            // link also closes the key panel.
            SetShown(lnkManual, !lic.HasKey && !waiting);
            // Closes the key panel when its link is hidden.
            if (!IsShown(lnkManual)) SetShown(keyPanel, false);
            // lnkSite.Visible не трогаем — тарифы есть у каждого, и без подписки тоже.

            if (waiting)
            {
                // While a sign-in is pending, overrideStatus and statusColor are ignored.
                lblPlan.Text = "Подтвердите вход";
                // Plan title in ink color.
                lblPlan.ForeColor = Ink;
                // Seconds until the local deadline, never negative. For example, 125 left is shown
                // as "2 мин 05 с".
                int left = (int)Math.Max(0, (linkDeadline - DateTime.Now).TotalSeconds);
                // Status text in muted color.
                lblStatus.ForeColor = Dim;
                // Explains the pending sign-in and shows the countdown.
                lblStatus.Text = "В браузере открылась страница входа. Подтвердите там,\n" +
                                 "и программа подключится сама — ключ вводить не нужно.\n" +
                                 "Осталось " + (left / 60) + " мин " + (left % 60).ToString("00") + " с.";
                // Shows the user code when the server returned one, otherwise advice to retry.
                lblHint.Text = string.IsNullOrEmpty(linkUserCode)
                    ? "Браузер не открылся? Нажмите «Войти» ещё раз."
                    : "На странице должен быть код " + linkUserCode + ". Другой код — чужой запрос.";
                // Re-lays out the column for the waiting state.
                StackControls();
                // Nothing else applies while a sign-in is pending.
                return;
            }

            // State without a stored key.
            if (!lic.HasKey)
            {
                // Title shown without a subscription.
                lblPlan.Text = "Подписка не подключена";
                // Title in ink color.
                lblPlan.ForeColor = Ink;
                // Default status color; statusColor may override it below.
                lblStatus.ForeColor = Dim;
                // The override text replaces the default explanation of what works without a
                // subscription.
                lblStatus.Text = overrideStatus ?? "Без подписки снимки, разметка и вставка в Word работают,\nа описания и подписи к рисункам — нет.";
                // Applies the override color if one was given.
                if (statusColor.HasValue) lblStatus.ForeColor = statusColor.Value;
                // Hint for the no-key state.
                lblHint.Text = "Войти можно с любого компьютера — подписка привяжется к этому.";
                // Re-lays out the column for the no-key state.
                StackControls();
            }
            else
            {
                // Uses the plan title, or a generic title when there is none.
                lblPlan.Text = string.IsNullOrEmpty(lic.PlanTitle) ? "Подписка подключена" : lic.PlanTitle;
                // Title in ink color.
                lblPlan.ForeColor = Ink;
                // An override replaces the whole status text.
                if (overrideStatus != null)
                {
                    // Override color, muted if none was given.
                    lblStatus.ForeColor = statusColor ?? Dim;
                    // Shows the override text.
                    lblStatus.Text = overrideStatus;
                }
                else
                {
                    // Builds the status from license data.
                    lblStatus.ForeColor = Dim;
                    // Status line from LicenseInfo.
                    string line = lic.StatusLine();
                    // План уже стоит заголовком — строку статуса собираем из того, что не план: дата, лимит, свой компьютер.
                    string prefix = string.IsNullOrEmpty(lic.PlanTitle) ? "Подписка" : lic.PlanTitle;
                    // The plan name, or "Подписка" when it is empty, is cut from the start of the
                    // status line along with any following spaces and middle dots. The remainder's
                    // first letter is then capitalized.
                    if (line.StartsWith(prefix, StringComparison.Ordinal))
                        line = line.Substring(prefix.Length).TrimStart(' ', '·');
                    // Capitalizes the first character of what remains.
                    if (line.Length > 0) line = char.ToUpper(line[0]) + line.Substring(1);

                    // Expiry line, empty when there is no date.
                    string expiry = "";
                    if (!string.IsNullOrEmpty(lic.ValidUntil))
                    {
                        // An unparseable date shows only "valid until" with the raw text, without
                        // a day count.
                        int left = DaysLeft(lic.ValidUntil);
                        // Adds the end date and the days left.
                        expiry = "\nДействует до " + lic.ValidUntil +
                                 (left < 0 ? "." : " — осталось " + left + " " + DayWord(left) + ".");
                    }

                    // Quota line, empty when there is no limit.
                    string quota = "";
                    // A limit of zero or less hides the quota line.
                    if (lic.QuotaLimit > 0)
                    {
                        // Remaining requests clamp at 0. For example, a limit of 100 with 30 used
                        // shows 70 of 100.
                        int left = Math.Max(0, lic.QuotaLimit - lic.QuotaUsed);
                        // Adds the remaining count and, when known, the reset date.
                        quota = "\nAI-запросы: осталось " + left + " из " + lic.QuotaLimit +
                                (string.IsNullOrEmpty(lic.QuotaResetsOn) ? "." : ", обновятся " + lic.QuotaResetsOn + ".");
                    }

                    // Под каким именем сайт запомнил этот компьютер.
                    string device = string.IsNullOrEmpty(lic.DeviceLabel) ? "" : "\nЭтот компьютер: " + lic.DeviceLabel + ".";

                    // Falls back to a generic "active" sentence when nothing is left of the status
                    // line after the prefix is cut.
                    lblStatus.Text = (string.IsNullOrEmpty(line) ? "Подписка активна." : line) + expiry + quota + device;
                }
                // Login is hidden whenever a key is stored.
                SetShown(btnLogin, false);
                // Hint for the subscribed state.
                lblHint.Text = "Подписка работает на одном компьютере одновременно.\n" +
                               "Перенести на другой — один клик, число машин не ограничено.\n" +
                               "Сменить подписку: «Отключить здесь», затем войти заново.";
                // Re-lays out the column for the subscribed state.
                StackControls();
            }
        }

        private void SetBusy(bool value, string what)
        {
            // Render reads busy to enable or disable buttons, so it is set before rendering.
            busy = value;
            // While busy, the given message is shown in muted color; when the work ends, the
            // normal state is drawn.
            if (value) Render(what, Dim);
            else Render();
        }

        // --- Асинхронщина -----------------------------------------------------------------

        /// <summary>
        /// Возвращает результат фоновой работы в поток формы, если форма ещё жива и её
        /// жизненный цикл не сменился (см. <see cref="IsAlive"/>).
        /// </summary>
        private void PostIfAlive(int version, Action action)
        {
            // The first check avoids posting work for a form whose lifetime has already ended.
            if (!IsAlive(version) || action == null) return;
            try
            {
                // Пока окно не создано, BeginInvoke бросит InvalidOperationException.
                if (!IsHandleCreated) return;
                // IsAlive is checked again on the UI thread, because the form may close between
                // posting and running. An InvalidOperationException from BeginInvoke is swallowed.
                BeginInvoke((Action)(() => { if (IsAlive(version)) action(); }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Tells whether callbacks from the given lifetime may still run.
        /// </summary>
        private bool IsAlive(int version)
        {
            // CompareExchange with equal values acts as an atomic read. A callback runs only if
            // its version matches, the lifetime has not ended, and the form is not disposed or
            // disposing.
            return version == Interlocked.CompareExchange(ref lifetimeVersion, 0, 0)
                && Interlocked.CompareExchange(ref lifetimeEnded, 0, 0) == 0
                && !IsDisposed && !Disposing;
        }

        /// <summary>
        /// Closes the current lifetime.
        /// </summary>
        private void EndLifetime()
        {
            // OnFormClosed and Dispose both call this; the exchange makes only the first call bump
            // the version.
            if (Interlocked.Exchange(ref lifetimeEnded, 1) == 0)
                Interlocked.Increment(ref lifetimeVersion);
            // The flag and timer are reset so nothing from the old lifetime keeps running.
            busy = false;
            // Stops any pending poll timer.
            StopPolling();
        }

        // --- Действия ---------------------------------------------------------------------

        private void StartLink()
        {
            // Marks the form busy and shows the connecting message.
            SetBusy(true, "Соединяюсь с сервисом…");
            // Read on the UI thread and carried to the callback, which runs only if the lifetime
            // is unchanged.
            int version = lifetimeVersion;
            Run(delegate(object o)
            {
                // Asks the server to start a sign-in, on the thread pool.
                var r = ServerBackend.LinkStart();
                // The result is handled back on the UI thread.
                PostIfAlive(version, delegate
                {
                    // busy is cleared before any Render so the buttons come back enabled.
                    busy = false;
                    // A response without a device code counts as failure even when Ok is set.
                    if (!r.Ok || string.IsNullOrEmpty(r.LinkDeviceCode))
                    {
                        // Shows the server message in red, or a generic one.
                        Render(r.Message ?? "Не удалось начать вход. Попробуйте ещё раз.", Bad);
                        return;
                    }
                    // Device code used by the following polls.
                    linkDeviceCode = r.LinkDeviceCode;
                    // User code for the page comparison hint.
                    linkUserCode = r.LinkUserCode;
                    // The server interval is used, but never below 2 seconds.
                    pollIntervalSeconds = Math.Max(2, r.LinkIntervalSeconds);
                    // A missing or non-positive lifetime falls back to 900 seconds, which is 15
                    // minutes.
                    linkDeadline = DateTime.Now.AddSeconds(r.LinkExpiresInSeconds > 0 ? r.LinkExpiresInSeconds : 900);

                    // Код подставляется в адрес страницы, чтобы его не нужно было вводить вручную.
                    string url = r.LinkVerifyUrl;
                    // Falls back to a fixed page when the server sent no address.
                    if (string.IsNullOrEmpty(url)) url = "https://vendor.example/autoformat/link";
                    // The code is appended with "?" or "&" depending on whether the address
                    // already has a query, and it is escaped.
                    if (!string.IsNullOrEmpty(r.LinkUserCode))
                        url += (url.Contains("?") ? "&" : "?") + "code=" + Uri.EscapeDataString(r.LinkUserCode);
                    // Opens the sign-in page in the browser.
                    OpenUrl(url);
                    // Starts polling and switches the view to the waiting state.
                    StartPolling();
                });
            });
        }

        private void StartPolling()
        {
            // Any previous timer is disposed first, so only one poll timer exists at a time.
            StopPolling();
            // Uses the interval chosen in StartLink.
            pollTimer = new System.Windows.Forms.Timer { Interval = pollIntervalSeconds * 1000 };
            // A WinForms timer ticks on the UI thread, so Poll can touch fields and controls
            // directly.
            pollTimer.Tick += delegate { Poll(); };
            // Starts the timer.
            pollTimer.Start();
            // With the timer running, Render switches to the waiting view.
            Render();
        }

        /// <summary>
        /// Stops and disposes the poll timer.
        /// </summary>
        private void StopPolling()
        {
            // Nothing to do without a timer.
            if (pollTimer == null) return;
            // Stops the timer.
            pollTimer.Stop();
            // Releases the timer.
            pollTimer.Dispose();
            // Clearing the field makes Render leave the waiting state.
            pollTimer = null;
        }

        /// <summary>
        /// Runs on each timer tick.
        /// </summary>
        private void Poll()
        {
            // The local deadline ends the wait even if the server never reports expiry.
            if (DateTime.Now > linkDeadline)
            {
                // Stops polling.
                StopPolling();
                // Shows the expiry warning.
                Render("Время на подтверждение истекло. Нажмите «Войти» ещё раз.", Warn);
                // Nothing is sent after the deadline.
                return;
            }
            // busy is shared with other actions, so a tick is also skipped while a user-started
            // request is running.
            if (busy) return;  // не отправляем новый запрос, пока не пришёл ответ на прошлый
            // Marks a poll request as in flight.
            busy = true;
            // The code is captured now, so the request uses the value current at this tick.
            string code = linkDeviceCode;
            // Lifetime version carried to the callback.
            int version = lifetimeVersion;
            Run(delegate(object o)
            {
                // Asks the server for the sign-in state, on the thread pool.
                var r = ServerBackend.LinkPoll(code);
                // The answer is handled back on the UI thread.
                PostIfAlive(version, delegate
                {
                    // Allows the next tick to send a request.
                    busy = false;
                    // A failed request does not stop polling; the view only refreshes its
                    // countdown and the next tick tries again.
                    if (!r.Ok)
                    {
                        // Redraws the countdown.
                        Render();
                        return;
                    }
                    // The sign-in was approved.
                    if (r.LinkState == "approved")
                    {
                        // Stops polling on approval.
                        StopPolling();
                        // Shows success in green.
                        Render("Подписка подключена.", Good);
                        // The success text lasts only until RefreshFromServer renders again, first
                        // with its checking message, then with the result.
                        RefreshFromServer();
                    }
                    else if (r.LinkState == "denied")
                    {
                        // Stops polling on denial.
                        StopPolling();
                        // Shows the denial in red.
                        Render("Вход отклонён на сайте.", Bad);
                    }
                    else if (r.LinkState == "expired")
                    {
                        // Stops polling on server-side expiry.
                        StopPolling();
                        // Shows the expiry warning.
                        Render("Время на подтверждение истекло. Нажмите «Войти» ещё раз.", Warn);
                    }
                    else Render();  // «pending» — ждём, как и раньше, обновляем только обратный отсчёт
                });
            });
        }

        /// <summary>
        /// Applies a key typed by hand.
        /// </summary>
        private void ApplyKey()
        {
            // Input is trimmed; a null Text is treated as empty.
            string key = (txtKey.Text ?? "").Trim();
            // Keys shorter than 8 characters after trimming are rejected without touching the
            // stored license.
            if (key.Length < 8)
            {
                // Shows the warning.
                Render("Ключ выглядит слишком коротким. Скопируйте его целиком.", Warn);
                // Nothing is saved.
                return;
            }
            // Current license data.
            var lic = LicenseInfo.Instance;
            // The previous key is kept so it can be restored if anything fails.
            string previous = lic.Key;
            // The new key is stored before the server check runs.
            lic.Key = key;
            // Saves the license with the new key.
            if (!lic.Save())
            {
                // Сохранить не удалось — возвращаем прежний ключ.
                lic.Key = previous;
                // Saves the restored key.
                lic.Save();
                // Reports the save failure.
                Render("Не удалось сохранить активацию. Проверьте свободное место и доступ к папке настроек.", Warn);
                // Stops before any server check.
                return;
            }
            // Marks the form busy and shows the checking message.
            SetBusy(true, "Проверяю ключ…");
            // Lifetime version carried to the callback.
            int version = lifetimeVersion;
            Run(delegate(object o)
            {
                // Checks the license with the server, on the thread pool.
                var r = ServerBackend.CheckLicense();
                // Ключ не подошёл и его никто не успел заменить — возвращаем прежний.
                if (!r.Ok && string.Equals(lic.Key, key, StringComparison.Ordinal))
                {
                    // This rollback runs on the worker thread, before PostIfAlive, so it happens
                    // even if the form has already closed.
                    lic.Key = previous;
                    // Saves the restored key.
                    lic.Save();
                }
                // The result is handled back on the UI thread.
                PostIfAlive(version, delegate
                {
                    // Clears busy before rendering.
                    busy = false;
                    // A valid key was accepted.
                    if (r.Ok)
                    {
                        // On success the key panel closes and the typed key is cleared from the
                        // box.
                        SetShown(keyPanel, false);
                        // Clears the typed key.
                        txtKey.Text = "";
                        // Shows success in green.
                        Render("Подписка подключена.", Good);
                    }
                    else Render(r.Message ?? "Ключ не подошёл.", Bad);
                });
            });
        }

        /// <summary>
        /// The plain version is the non-quiet check used by the buttons and after sign-in.
        /// </summary>
        private void RefreshFromServer() { RefreshFromServer(false); }

        /// <summary>
        /// quiet=true — молчаливая перепроверка при открытии окна: без блокировки кнопок.
        /// </summary>
        private void RefreshFromServer(bool quiet)
        {
            // Without a key there is nothing to ask the server; a non-quiet call just redraws, a
            // quiet one does nothing.
            if (!LicenseInfo.Instance.HasKey) { if (!quiet) Render(); return; }
            // A quiet check is skipped while another action runs.
            if (quiet && busy) return;  // идёт другое действие — молчаливая проверка не вмешивается
            // A non-quiet check disables the buttons and shows its message.
            if (!quiet) SetBusy(true, "Проверяю подписку…");
            // Lifetime version carried to the callback.
            int version = lifetimeVersion;
            // The check itself runs on the thread pool.
            Run(delegate(object o)
            {
                // Checks the license with the server.
                var r = ServerBackend.CheckLicense();
                // The result is handled back on the UI thread.
                PostIfAlive(version, delegate
                {
                    // A quiet check never set busy, so it must not clear a flag that belongs to
                    // another action.
                    if (!quiet) busy = false;
                    // The license is valid.
                    if (r.Ok)
                    {
                        // Redraws from the updated license data.
                        Render();
                    }
                    else if (r.Status == ServerBackend.Status.DeviceBusy)
                    {
                        // Render hides Takeover, so it is shown again afterwards in place of
                        // Login, and the column is re-laid out.
                        Render(r.Message, Warn);
                        // Hides Login.
                        SetShown(btnLogin, false);
                        // Shows Takeover in the same slot.
                        SetShown(btnTakeover, true);
                        // Re-lays out the column.
                        StackControls();
                    }
                    else
                    {
                        // Shows the server message in red, or a generic one.
                        Render(r.Message ?? "Сервис не ответил.", Bad);
                        // Ключ недействителен или истёк — даём войти заново.
                        if (r.Status == ServerBackend.Status.LicenseInvalid
                            || r.Status == ServerBackend.Status.LicenseExpired
                            || r.Status == ServerBackend.Status.NoLicense)
                        {
                            // Login and the manual-key link are shown again even though a key is
                            // still stored, since Render alone would hide them.
                            SetShown(btnLogin, true);
                            // Shows the manual-key link.
                            SetShown(lnkManual, true);
                            // Re-lays out the column.
                            StackControls();
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Moves the subscription to this computer.
        /// </summary>
        private void Takeover()
        {
            // Marks the form busy and shows the transfer message.
            SetBusy(true, "Переношу подписку сюда…");
            // Lifetime version carried to the callback.
            int version = lifetimeVersion;
            Run(delegate(object o)
            {
                // Sends a Rephrase call with an empty list and the flag set to true. Its result is
                // not read; the follow-up check shows the outcome.
                var r = ServerBackend.Rephrase(new System.Collections.Generic.List<string>(), true);
                // Continues on the UI thread.
                PostIfAlive(version, delegate
                {
                    // Clears busy before the check.
                    busy = false;
                    // Runs a full, non-quiet check to show the new state.
                    RefreshFromServer();
                });
            });
        }

        /// <summary>
        /// Disconnects the subscription on this computer.
        /// </summary>
        private void Disconnect()
        {
            // Asks for confirmation first.
            bool ok = DarkDialog.Ask(this, "Подписка",
                "Отключить подписку на этом компьютере?\n\nКлюч будет забыт здесь, а сама подписка останется — её можно подключить снова на этом или другом компьютере.",
                "Отключить здесь", "Оставить");
            // If the user declines, nothing changes.
            if (!ok) return;

            // The stored license is cleared once the release request has been sent with its key.
            AiService.Release(LicenseInfo.Instance.Clear);
            // Renders immediately without waiting for the release to finish.
            Render("Подписка отключена на этом компьютере.", Dim);
        }

        /// <summary>
        /// Queues work on the thread pool.
        /// </summary>
        private static void Run(WaitCallback work)
        {
            // The callback gets a null state object; the work delegates here ignore it.
            ThreadPool.QueueUserWorkItem(work);
        }

        /// <summary>
        /// Opens an address in the default browser.
        /// </summary>
        private static void OpenUrl(string url)
        {
            // Parsed address.
            Uri uri;
            // Only absolute http and https addresses are opened; anything else is silently
            // ignored.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)) return;
            // A failure to start the browser is swallowed, so the form keeps working.
            try { System.Diagnostics.Process.Start(uri.AbsoluteUri); } catch { }
        }

        /// <summary>
        /// Runs when the form closes.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The lifetime ends before the base handler runs, so callbacks still in flight see a
            // changed version and do nothing.
            EndLifetime();
            // Continues the normal close handling.
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Releases resources when the form is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Ends the lifetime if closing has not already done so.
            if (disposing) EndLifetime();
            // Continues the normal dispose.
            base.Dispose(disposing);
        }

        // --- Карточка: общая рамка -----------------------------------------------------

        protected override void OnPaint(PaintEventArgs e)
        {
            // Draws the rounded border around the whole window.
            base.OnPaint(e);
            // Anti-aliasing smooths the rounded border.
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Half-line inset keeps the stroke inside the window.
            int half = Dpi.Line / 2;
            // Border shape that follows the window outline.
            using (var path = Draw.RoundedRect(new Rectangle(half, half, Width - Dpi.Line, Height - Dpi.Line), Theme.RadiusPx))
            using (var pen = new Pen(Theme.Border, Dpi.Line))
                e.Graphics.DrawPath(pen, path);
        }

        /// <summary>
        /// Runs when the window handle is created.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            // Base handling comes first, so Handle exists.
            base.OnHandleCreated(e);
            // Asks for rounded window corners; any exception is ignored, so handle creation still
            // completes.
            try { Native.WinApi.TryEnableRoundedCorners(Handle, 2); }
            catch (Exception) { }
        }
    }
}
