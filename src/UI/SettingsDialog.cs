/*
 * Builds and runs a borderless, DPI-scaled settings window with seven vertical tabs. Most controls
 * edit the public static fields of Settings and KeyBindings; the study tab edits a course book
 * loaded through CourseStore. Each page reads the current static values into its controls when it
 * is built. Nothing is written back until Save, which runs the per-field save actions collected by
 * Bound, copies the hand-wired controls into the statics, then persists Settings, KeyBindings and
 * the study data in that order. Snapshots of both static classes taken in the constructor are
 * restored on close or dispose unless Save succeeded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Windows.Forms;
using WindowCapture.Helpers;
using WindowCapture.Models;
namespace WindowCapture.UI
{
    public class SettingsDialog : Form
    {
        internal const int MinTintAlpha = 120;
        /// <summary>
        /// Logical client size before scaling; InitializeComponents passes it through Dpi.Px, as it
        /// does with every other layout number in this class.
        /// </summary>
        private const int BaseWidth = 600, BaseHeight = 640;
        /// <summary>
        /// Duration of a slide between adjacent tabs. BeginTabSlide adds 50 ms per extra tab
        /// skipped, capped at 150 ms, so 0→1 lasts 380 ms and 0→6 lasts 530 ms.
        /// </summary>
        private const double SlideBaseMs = 380;
        /// <summary>
        /// Sentinel item on the Keys page. Selecting it opens key capture, and SaveSettings skips
        /// it when no combination was captured. Every comparison against SelectedItem uses this
        /// exact string.
        /// </summary>
        private const string OtherActivationItem = "Своё сочетание…";
        /// <summary>
        /// Marks a page as excluded from section reset. HasSettings compares it with Equals against
        /// the Tag of the control it is given, so it belongs on the page root itself, as
        /// CreateStudyPage does with its scroll panel.
        /// </summary>
        internal const string NoResetTag = "no-reset";
        /// <summary>
        /// GlassBg also fills the slide snapshots and the slide overlay, so the page background
        /// during the animation matches the form.
        /// </summary>
        private static readonly Color GlassBg = Theme.Panel;
        private static readonly Color DarkBg = Theme.Panel;
        private static readonly Color DarkPanel = Theme.Field;
        private static readonly Color DarkControl = Theme.Hover;
        private static readonly Color DarkBorder = Theme.Border;
        private static readonly Color GlassEdge = Theme.Text;
        private static readonly Color TextColor = Theme.Text;
        private static readonly Color DimText = Theme.Muted;
        private static readonly Color AccentColor = Theme.Accent;

        /// <summary>
        /// Used with varying alpha by OnPaint, ButtonPanel_Paint and the section-header rules, and
        /// at alpha 10 as the faint backdrop of the key list.
        /// </summary>
        internal static readonly Color AdaptiveTextColor = Theme.Text;
        internal static readonly Color AdaptiveDimColor = Theme.Muted;

        // DoubleBuffered у Control защищённый — включаем через рефлексию.
        private static void EnableDoubleBuffer(Control c)
        {
            // Control.DoubleBuffered is protected, so it is set through reflection on the base
            // Control type. This lets plain Panel instances get buffering without a subclass. It
            // is used on the title bar, tab strip, content, footer and key list panels, which all
            // have custom Paint handlers.
            typeof(Control).InvokeMember("DoubleBuffered",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.SetProperty,
                null, c, new object[] { true });
        }

        /// <summary>
        /// Thin wrapper over AppFonts.TextFamilies. CreateEffectsPage passes the current text-block
        /// font as keep; Bound passes nothing.
        /// </summary>
        private static List<string> GetSystemFonts(params string[] keep)
        {
            return AppFonts.TextFamilies(keep);
        }

        private Panel tabPanel;   // левая боковая панель со вкладками
        private Panel contentPanel;
        /// <summary>
        /// Indexed in the same order as tabNames. InitializeComponents fills slots 0–6 explicitly,
        /// and ShowTab, the reset button and ResetCurrentSection all look pages up by this index.
        /// </summary>
        private Panel[] tabPages;
        /// <summary>
        /// Starts at 0 because InitializeComponents makes only tabPages[0] visible.
        /// </summary>
        private int selectedTab = 0;
        /// <summary>
        /// Order matters. Index 4 is the page the Effects tab's shortcut button opens, and
        /// SaveStudy finds the study tab by its name «Учёба».
        /// </summary>
        private string[] tabNames = new string[] { "Основное", "Эффекты", "Клавиши", "Подписка", "Разметка", "Поведение", "Учёба" };

        /// <summary>
        /// Filled by AddLabel, AddKeyRow and AddSectionHeader. HookHoverGlow recolors every entry
        /// to Theme.Muted once, after all pages are built.
        /// </summary>
        private List<Label> shimmerLabels = new List<Label>();
        /// <summary>
        /// Controls whose appearance depends on hover. HookHoverGlow attaches MouseEnter/MouseLeave
        /// repaint handlers to each entry, so the list must be complete before the constructor
        /// calls it.
        /// </summary>
        private List<Control> glowControls = new List<Control>();
        /// <summary>
        /// Index of the tab under the pointer, or -1. A selected tab is never painted as hovered.
        /// </summary>
        private int hoverTab = -1;
        private Label lblSubscriptionState;
        private Label lblSubscriptionDetails;

        private Button btnHighlightBorderColor;
        private DarkNumeric nudBorderWidth;
        private CheckBox chkShowBorder;
        private DarkNumeric nudMarkerSize;
        private Button btnMarkerColor;
        private Button btnMarkerBorderColor;
        private Button btnArrowColor;
        private CheckBox chkAutoFit;
        private DarkNumeric nudCornerRadius;
        private CheckBox chkWindowBorder;
        private DarkFloatNumeric nudBlurRadius;
        private DarkNumeric nudMotionBlurDistance;
        private DarkNumeric nudDimAlpha;
        private DarkFloatNumeric nudBackgroundBlur;
        private CheckBox chkOutlineAuto;
        private Button btnOutlineColor;
        private DarkComboBox cmbTextFont;
        private DarkNumeric nudTextFontSize;
        private Button btnTextColor;
        private Button btnTextShadowColor;
        private DarkNumeric nudShadowOffset;
        private Panel keysListPanel;
        private DarkComboBox cmbActivationKey;

        /// <summary>
        /// formDragStart is the press point in title-bar coordinates. Each MouseMove shifts the
        /// form by the offset from that point, which keeps the grabbed spot under the cursor.
        /// </summary>
        private bool formDragging;
        private Point formDragStart;
        /// <summary>
        /// Set by the first Close, Cancel or Save click so that repeated clicks during closing are
        /// ignored. A failed save clears it again so the user can retry.
        /// </summary>
        private bool closing;
        /// <summary>
        /// True only after SaveSettings succeeded. While it is false, closing or disposing restores
        /// the constructor snapshots.
        /// </summary>
        private bool committed;
        /// <summary>
        /// OnFormClosed and Dispose both call RestoreOriginalStateIfCancelled; this flag makes the
        /// snapshots apply only once.
        /// </summary>
        private bool originalStateRestored;
        /// <summary>
        /// Taken before any page exists, so they hold the values the dialog opened with. Save
        /// changes the statics in place, and these snapshots are how Cancel puts them back.
        /// </summary>
        private readonly StaticStateSnapshot originalSettings;
        private readonly StaticStateSnapshot originalKeyBindings;
        private Panel titleBarRef;
        private Panel buttonPanelRef;
        /// <summary>
        /// Holds a combination that is not one of the presets, either loaded from Settings at page
        /// build or captured by PickActivationCombination. Its Name is also the combo item text
        /// that SaveSettings matches.
        /// </summary>
        private ActivationChoice customActivation;
        private Button resetButton;
        /// <summary>
        /// Last index that was not the sentinel. PickActivationCombination reverts to it when
        /// capture is cancelled.
        /// </summary>
        private int lastActivationIndex = -1;

        /// <summary>
        /// Bound registers one save and one load action per bound field. SaveSettings runs
        /// extraSave before the hand-wired controls, and ResetToDefaults runs extraLoad right after
        /// defaults are applied.
        /// </summary>
        private readonly List<Action> extraSave = new List<Action>();
        private readonly List<Action> extraLoad = new List<Action>();
        /// <summary>
        /// Settings field names in the order Bound created their rows; each name is added before
        /// its row is built.
        /// </summary>
        public readonly List<string> AdditionalSettingNames = new List<string>();

        // Кадры анимации перехода — для диагностики
        internal readonly List<double> SlideFrameTimes = new List<double>();

        /// <summary>
        /// Order matters here. The static snapshots are taken first, so they hold the opening
        /// values. Pages then read the statics as they are built, and HookHoverGlow walks the label
        /// and control lists those pages filled. FitToWorkArea runs last, once the client size has
        /// been set.
        /// </summary>
        public SettingsDialog()
        {
            AppIcon.Apply(this);
            originalSettings = new StaticStateSnapshot(typeof(Settings));
            originalKeyBindings = new StaticStateSnapshot(typeof(KeyBindings));
            InitializeComponents();
            AppFonts.ApplyAccent(this);
            LoadSettings();
            HookHoverGlow();
            ScreenGeometry.FitToWorkArea(this);
        }

        /// <summary>Нарисовать рамку по краю клиентской области. При line &gt; 1
        /// рамка заливается полосами нужной толщины, иначе — обычным пером.</summary>
        internal static void DrawFrame(Graphics g, Color color, int width, int height, int line)
        {
            // At one pixel or less, a pen rectangle is enough. A 1-px pen DrawRectangle covers
            // width+1 by height+1 pixels, hence the width - 1 and height - 1.
            if (line <= 1)
            {
                using (Pen pen = new Pen(color))
                    g.DrawRectangle(pen, 0, 0, width - 1, height - 1);
                return;
            }
            using (SolidBrush brush = new SolidBrush(color))
            {
                g.FillRectangle(brush, 0, 0, width, line);
                g.FillRectangle(brush, 0, height - line, width, line);
                g.FillRectangle(brush, 0, line, line, height - 2 * line);
                g.FillRectangle(brush, width - line, line, line, height - 2 * line);
            }
        }

        private void InitializeComponents()
        {
            this.Text = "Настройки";
            AutoScaleMode = AutoScaleMode.None;   // координаты заданы уже под текущий масштаб (Dpi.Px)
            Font = AppFonts.AccentPx(12);
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = Dpi.Px(new Size(BaseWidth, BaseHeight));
            // Docked children respect the form's Padding, so the docked title bar and footer stay
            // inside the one-line frame that OnPaint draws at the edge.
            Padding = new Padding(Dpi.Line);
            // Floor for both resize paths: the footer grip code clamps against it explicitly, and
            // WndProc sizing goes through the normal form size limits.
            MinimumSize = Dpi.Px(new Size(560, 460));
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = GlassBg;
            DoubleBuffered = true;

            // Заголовок с кнопкой закрытия
            Panel titleBar = new Panel();
            titleBar.Dock = DockStyle.Top;
            titleBar.Height = TitleHeight;
            titleBar.BackColor = Color.Transparent;
            EnableDoubleBuffer(titleBar);
            // The form has no system border, so dragging by the title bar is done by hand with the
            // left button only.
            titleBar.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { formDragging = true; formDragStart = e.Location; } };
            titleBar.MouseMove += (s, e) => { if (formDragging) Location = new Point(Location.X + e.X - formDragStart.X, Location.Y + e.Y - formDragStart.Y); };
            titleBar.MouseUp += (s, e) => { formDragging = false; };
            titleBar.Paint += TitleBar_Paint;
            titleBarRef = titleBar;

            SmoothLabel btnClose = new WindowCapture.Helpers.SmoothLabel();
            btnClose.Text = "✕";
            btnClose.Size = Dpi.Px(new Size(46, 30));
            btnClose.Location = new Point(titleBar.Width - Dpi.Px(54), Dpi.Px(4));
            btnClose.ForeColor = DimText;
            btnClose.BackColor = Color.Transparent;
            btnClose.TextAlign = ContentAlignment.MiddleCenter;
            btnClose.Cursor = Cursors.Hand;
            btnClose.Font = AppFonts.AccentPx(11);
            btnClose.MouseEnter += (s, e) => { btnClose.ForeColor = TextColor; };
            btnClose.MouseLeave += (s, e) => { btnClose.ForeColor = DimText; };
            btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Same guard as Cancel. A Cancel DialogResult leaves committed false, so OnFormClosed
            // restores the snapshots.
            btnClose.Click += (s, e) =>
            {
                if (closing) return;
                closing = true;
                DialogResult = DialogResult.Cancel;
                Close();
            };
            titleBar.Controls.Add(btnClose);

            // Боковая панель со вкладками — на всю высоту между заголовком и кнопками
            tabPanel = new Panel();
            // Initial bounds only; the form's Layout handler recomputes tabPanel and contentPanel
            // on every resize.
            tabPanel.Location = new Point(0, TitleHeight);
            tabPanel.Size = new Size(TabStripWidth, this.Height - TitleHeight - FooterHeight);
            tabPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            tabPanel.BackColor = Color.Transparent;
            EnableDoubleBuffer(tabPanel);
            tabPanel.Paint += TabPanel_Paint;
            tabPanel.MouseClick += TabPanel_MouseClick;
            tabPanel.MouseMove += TabPanel_MouseMove;
            tabPanel.MouseLeave += TabPanel_MouseLeave;

            // Панель контента
            contentPanel = new Panel();
            contentPanel.Location = new Point(TabStripWidth, TitleHeight);
            // Leaves Dpi.Line free on the right so the content does not cover the frame drawn by
            // OnPaint.
            contentPanel.Size = new Size(this.Width - TabStripWidth - Dpi.Line, this.Height - TitleHeight - FooterHeight);
            contentPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            contentPanel.BackColor = Color.Transparent;
            EnableDoubleBuffer(contentPanel);

            // Each creator reads the current static settings into its controls while building the
            // page.
            tabPages = new Panel[tabNames.Length];
            tabPages[0] = CreateGeneralPage();
            tabPages[1] = CreateEffectsPage();
            tabPages[2] = CreateKeysPage();
            tabPages[3] = CreateSubscriptionPage();
            tabPages[4] = CreateDetailsPage();
            tabPages[5] = CreateBehaviorPage();
            tabPages[6] = CreateStudyPage();
            // All pages stay in contentPanel at once, with only one visible. ShowTab toggles
            // Visible and never rebuilds a page.
            foreach (Panel p in tabPages)
            {
                p.Visible = false;
                contentPanel.Controls.Add(p);
            }
            tabPages[0].Visible = true;

            // Нижняя панель кнопок
            Panel buttonPanel = new Panel();
            buttonPanel.Dock = DockStyle.Bottom;
            buttonPanel.Height = FooterHeight;
            buttonPanel.Width = ClientSize.Width;
            buttonPanel.BackColor = Color.Transparent;
            EnableDoubleBuffer(buttonPanel);
            // Two Paint handlers are attached: this one draws the glowing top divider, and the
            // lambda added below draws the resize grip after it.
            buttonPanel.Paint += ButtonPanel_Paint;
            // Resize за ручку в правом нижнем углу
            bool resizing = false;
            // The resize state lives only in these captured locals, which the mouse handlers below
            // share.
            Point resizeStart = Point.Empty;
            Size resizeSize = Size.Empty;
            // The footer covers the form's bottom-right corner, so the form's WndProc hit test
            // never sees presses there; this handler gives the same grip behavior. Capture keeps
            // MouseMove events coming after the pointer leaves the panel.
            buttonPanel.MouseDown += (s, e) => {
                if (e.Button == MouseButtons.Left && e.X >= buttonPanel.Width - GripSize && e.Y >= buttonPanel.Height - GripSize)
                { resizing = true; resizeStart = Cursor.Position; resizeSize = Size; buttonPanel.Capture = true; }
            };
            // Deltas come from screen cursor positions rather than e.X/e.Y, because the docked
            // footer moves as the form grows and panel coordinates would shift under the drag.
            // Example: start at 600×640 and move the cursor by +50,+20 to get 650×660, never below
            // MinimumSize.
            buttonPanel.MouseMove += (s, e) => {
                buttonPanel.Cursor = (resizing || (e.X >= buttonPanel.Width - GripSize && e.Y >= buttonPanel.Height - GripSize))
                    ? Cursors.SizeNWSE : Cursors.Default;
                if (resizing)
                    Size = new Size(Math.Max(MinimumSize.Width, resizeSize.Width + Cursor.Position.X - resizeStart.X),
                                    Math.Max(MinimumSize.Height, resizeSize.Height + Cursor.Position.Y - resizeStart.Y));
            };
            buttonPanel.MouseUp += (s, e) => { resizing = false; buttonPanel.Capture = false; };
            // Draws three diagonal grip strokes for i = 4, 7 and 10 (scaled), each running from
            // the bottom edge to the right edge, inset by pad.
            buttonPanel.Paint += (s, e) => {
                int pad = Dpi.Px(3);
                using (Pen p = new Pen(Theme.Muted2, Dpi.Line))
                {
                    for (int i = 4; i <= 10; i += 3)
                    { int k = Dpi.Px(i); e.Graphics.DrawLine(p, buttonPanel.Width - k, buttonPanel.Height - pad, buttonPanel.Width - pad, buttonPanel.Height - k); }
                }
            };
            buttonPanelRef = buttonPanel;

            // Coordinates are logical and scaled inside CreateButton. Save and Cancel are anchored
            // right so they follow the footer's right edge when the form is resized.
            Button btnSave = CreateButton("Сохранить", 380, 11, 105, 30, ButtonKind.Primary);
            btnSave.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // closing is set before SaveSettings so a second click during its error dialogs is
            // ignored, and it is cleared if saving fails. committed is set before Close so that
            // OnFormClosed keeps the saved statics.
            btnSave.Click += (s, e) => {
                if (closing) return;
                closing = true;
                if (!SaveSettings()) { closing = false; return; }
                committed = true;
                DialogResult = DialogResult.OK;
                Close();
            };

            Button btnCancel = CreateButton("Отмена", 495, 11, 90, 30);
            btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnCancel.Click += (s, e) => {
                if (closing) return;
                closing = true;
                DialogResult = DialogResult.Cancel;
                Close();
            };

            // Resets only the visible tab. ShowTab enables or disables this button using
            // HasSettings on the newly shown page.
            Button btnReset = CreateButton("Сбросить раздел", 10, 11, 140, 30, ButtonKind.Danger);
            btnReset.Click += (s, e) => { ResetCurrentSection(); };
            resetButton = btnReset;

            buttonPanel.Controls.Add(btnSave);
            buttonPanel.Controls.Add(btnCancel);
            buttonPanel.Controls.Add(btnReset);

            // Заголовок добавляется последним
            this.Controls.Add(contentPanel);
            this.Controls.Add(tabPanel);
            this.Controls.Add(buttonPanel);
            this.Controls.Add(titleBar);

            // Раскладка — на каждое изменение размера
            this.Layout += (s, e) => {
                // Recomputes the two manually placed panels from the current client size.
                // Math.Max(1, …) keeps sizes positive when the form is squeezed below the chrome
                // height. Bringing the footer and title bar to the front keeps them above the side
                // and content panels.
                int tbH = Math.Max(1, ClientSize.Height - TitleHeight - FooterHeight);
                tabPanel.SetBounds(0, TitleHeight, TabStripWidth, tbH);
                contentPanel.SetBounds(TabStripWidth, TitleHeight,
                    Math.Max(1, ClientSize.Width - TabStripWidth - Dpi.Line), tbH);
                buttonPanel.BringToFront();
                titleBar.BringToFront();
            };
            // One more layout pass once the form is shown, when its final size is known.
            Shown += (s, e) => PerformLayout();
        }

        /// <summary>
        /// These are properties rather than constants, so Dpi.Px scales them every time they are
        /// read.
        /// </summary>
        private static int TitleHeight { get { return Dpi.Px(36); } }   // высота заголовка
        private static int FooterHeight { get { return Dpi.Px(52); } }  // высота нижней панели
        private static int TabStripWidth { get { return Dpi.Px(105); } }
        /// <summary>
        /// TabTop and TabHeight define the strip geometry shared by TabPanel_Paint and TabAt;
        /// changing one means changing both.
        /// </summary>
        private static int TabTop { get { return Dpi.Px(16); } }
        private static int TabHeight { get { return Dpi.Px(36); } }
        private static int GripSize { get { return Dpi.Px(14); } }

        /// <summary>1, если курсор над контролом, иначе 0.</summary>
        internal static float ComputeGlow(Control ctrl)
        {
            // Binary hover test: it returns 1 only for a live, visible control whose client
            // rectangle contains the screen mouse position. Any exception from the coordinate
            // conversion yields 0, so painting never throws from here.
            try
            {
                if (ctrl == null || ctrl.IsDisposed || !ctrl.Visible) return 0f;
                return ctrl.ClientRectangle.Contains(ctrl.PointToClient(Control.MousePosition)) ? 1f : 0f;
            }
            catch { return 0f; }
        }

        private void HookHoverGlow()
        {
            // Only recolors labels once; no hover handlers are attached to them here.
            foreach (Label lbl in shimmerLabels)
                if (lbl == null || lbl.IsDisposed) { } else lbl.ForeColor = Theme.Muted;
            foreach (Control c in glowControls)
            {
                if (c == null || c.IsDisposed) continue;
                // A local copy, so each handler pair closes over its own control.
                Control target = c;
                c.MouseEnter += (_, __) => { if (!target.IsDisposed) target.Invalidate(); };
                c.MouseLeave += (_, __) => { if (!target.IsDisposed) target.Invalidate(); };
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The child panels are transparent, so this fill is the background they all show.
            e.Graphics.Clear(Theme.Panel);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Point mouseScreen = Cursor.Position;
            Point mouseClient;
            // If the conversion throws, the fallback point lies far outside the form.
            try { mouseClient = this.PointToClient(mouseScreen); }
            catch { mouseClient = new Point(-999, -999); }
            // Frame brightness follows the pointer's distance to the nearest form edge. Within an
            // 80-px (scaled) zone, glow rises linearly to 1, so alpha runs from 40 to 100. Example
            // with an unscaled zone: 20 px from an edge gives glow 0.75 and alpha 85. A negative
            // distance is clamped to 0, which counts as full brightness.
            float distToEdge = Math.Min(Math.Min(mouseClient.X, this.Width - mouseClient.X),
                                        Math.Min(mouseClient.Y, this.Height - mouseClient.Y));
            float glow = 0f;
            float fadeZone = Dpi.Px(80);
            if (distToEdge < 0f) distToEdge = 0f;
            if (distToEdge < fadeZone) glow = 1f - (distToEdge / fadeZone);
            int alpha = 40 + (int)(60f * glow);
            DrawFrame(e.Graphics, Color.FromArgb(alpha, AdaptiveTextColor), this.Width, this.Height, Dpi.Line);
        }

        /// <summary>
        /// Draws a one-line divider along the bottom, then the caption; both fonts and brushes are
        /// created per paint and disposed.
        /// </summary>
        private void TitleBar_Paint(object sender, PaintEventArgs e)
        {
            Panel p = (Panel)sender;
            Graphics g = e.Graphics;
            // Линия под заголовком на всю ширину
            using (SolidBrush div = new SolidBrush(Theme.Line))
                g.FillRectangle(div, 0, p.Height - Dpi.Line, p.Width, Dpi.Line);
            using (SolidBrush brush = new SolidBrush(Theme.Text))
            using (Font f = AppFonts.AccentPx(11))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                g.DrawString("Настройки", f, brush, Dpi.Px(14), Dpi.Px(11));
            }
        }

        private void TabPanel_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int w = tabPanel.Width, h = tabPanel.Height;
            // Правая граница панели вкладок
            int line = Dpi.Line;
            using (SolidBrush edge = new SolidBrush(Theme.Line))
                g.FillRectangle(edge, w - line, 0, line, h);
            // Вертикальные вкладки
            int itemH = TabHeight, top = TabTop;
            // Tabs are painted top to bottom from TabTop, each TabHeight tall. This is the same
            // geometry TabAt uses for hit testing.
            for (int i = 0; i < tabNames.Length; i++)
            {
                bool selected = (i == selectedTab);
                bool hovered = (i == hoverTab) && !selected;
                // The selected tab gets the field fill plus an accent bar; only a tab that is not
                // selected gets the hover fill.
                if (selected)
                {
                    // Выделенная вкладка: фон полей формы и акцентная линия слева
                    using (SolidBrush fill = new SolidBrush(Theme.Field))
                        g.FillRectangle(fill, 0, top, w - line, itemH);
                    using (Pen bar = new Pen(Theme.Accent, Dpi.PxF(2)))
                        g.DrawLine(bar, Dpi.Px(1), top + Dpi.Px(4), Dpi.Px(1), top + itemH - Dpi.Px(4));
                }
                else if (hovered)
                {
                    using (SolidBrush fill = new SolidBrush(Theme.Hover))
                        g.FillRectangle(fill, 0, top, w - line, itemH);
                }
                Color textColor = (selected || hovered) ? Theme.Text : Theme.Muted;
                using (SolidBrush textBrush = new SolidBrush(textColor))
                using (Font f = AppFonts.AccentPx(11))
                using (StringFormat fmt = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center })
                {
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    g.DrawString(tabNames[i], f, textBrush, new Rectangle(Dpi.Px(16), top, w - Dpi.Px(16), itemH), fmt);
                }
                top += itemH;
            }
        }

        private void TabPanel_MouseMove(object sender, MouseEventArgs e)
        {
            // Repaints only when the hovered index actually changes, so moving within one tab
            // causes no invalidation.
            int hit = TabAt(e.Y);
            if (hit == hoverTab) return;
            hoverTab = hit;
            tabPanel.Invalidate();
        }

        private void TabPanel_MouseLeave(object sender, EventArgs e)
        {
            if (hoverTab == -1) return;
            hoverTab = -1;
            tabPanel.Invalidate();
        }

        private int TabAt(int mouseY)
        {
            // Maps y to a tab by fixed-height rows. Example, assuming Dpi.Px leaves 16 and 36
            // unchanged: y = 60 gives 44 / 36 = 1, so tab 1; y = 280 gives 264 / 36 = 7, which is
            // not below 7 tabs, so -1.
            int idx = (mouseY - TabTop) / TabHeight;
            return (idx >= 0 && idx < tabNames.Length) ? idx : -1;
        }

        private void ButtonPanel_Paint(object sender, PaintEventArgs e)
        {
            Panel p = (Panel)sender;
            Point mouse;
            try { mouse = p.PointToClient(Cursor.Position); }
            catch { mouse = new Point(-999, -999); }
            // Glow here depends only on the vertical distance to the footer's top edge. Within 60
            // px (scaled) it fades linearly: 30 px away gives glow 0.5 and alpha 70.
            float dist = Math.Abs(mouse.Y);
            float glow = (dist < Dpi.Px(60)) ? (1f - (dist / Dpi.Px(60))) : 0f;
            int alpha = 40 + (int)(60f * glow);
            using (SolidBrush wash = new SolidBrush(Color.FromArgb(alpha, AdaptiveTextColor)))
                e.Graphics.FillRectangle(wash, 0, 0, p.Width, Dpi.Line);
        }

        private void TabPanel_MouseClick(object sender, MouseEventArgs e)
        {
            ShowTab(TabAt(e.Y), true);   // кликом — плавный сдвиг
        }

        /// <summary>
        /// Switches without animation; the Effects page's shortcut button uses this overload.
        /// </summary>
        public void ShowTab(int index)
        {
            ShowTab(index, false);
        }

        // animate: только переключение кликом по вкладке
        public void ShowTab(int index, bool animate)
        {
            // Out-of-range indices, including -1 from a click below the tabs, are ignored.
            if (index < 0 || index >= tabNames.Length) return;
            FinishTabSlide();   // прерываем сдвиг прошлой вкладки, если кликнули снова
            // Checked after FinishTabSlide, so clicking the current tab still ends a running
            // slide.
            if (index == selectedTab) return;
            int from = selectedTab;
            // BeginTabSlide must run while the old page is still visible, because it snapshots
            // that page before the Visible swap below. The overlay it adds hides the swap from
            // view.
            if (animate) BeginTabSlide(from, index);
            tabPages[from].Visible = false;
            selectedTab = index;
            tabPages[selectedTab].Visible = true;
            // Disabled for the study page (NoResetTag) and for any page with no resettable
            // controls.
            if (resetButton != null) resetButton.Enabled = HasSettings(tabPages[selectedTab]);
            tabPanel.Invalidate();
            // Панель перехода остаётся поверх страниц
            if (tabSlide != null) tabSlide.BringToFront();
        }

        /// <summary>
        /// True from BeginTabSlide until FinishTabSlide removes the overlay.
        /// </summary>
        internal bool IsSliding { get { return tabSlide != null; } }

        // Над содержимым вкладок лежит панель перехода: на ней рисуется сдвиг снимков страниц.
        private Panel tabSlide;
        /// <summary>
        /// Owned bitmaps. DisposeSlideBitmaps frees them when a slide finishes, when snapshotting
        /// fails, and on disposal.
        /// </summary>
        private Bitmap slideFrom, slideTo;
        /// <summary>
        /// Null until both snapshots exist and again after the slide ends; while it is null,
        /// TabSlide_Paint draws only the old page, unmoved.
        /// </summary>
        private Stopwatch slideClock;
        private int slideDirection;          // +1: новая вкладка ниже — новая въезжает снизу
        private double slideDurationMs;

        private void BeginTabSlide(int from, int to)
        {
            // Skipped when the content area is degenerate or the form has no handle yet; ShowTab
            // then switches pages without animation.
            Rectangle box = contentPanel.ClientRectangle;
            if (box.Width < 2 || box.Height < 2 || !IsHandleCreated) return;
            try
            {
                // Taken while the outgoing page is still visible.
                slideFrom = Snapshot(tabPages[from], box.Size);
                // slideTo stays null until the overlay has painted once, so that first paint shows
                // only the old page.
                slideTo = null;
                // +1 means the new page comes in from below and the old one leaves upward.
                // Duration grows with tab distance: 2→5 gives 380 + 50 × 2 = 480 ms.
                slideDirection = to > from ? 1 : -1;
                slideDurationMs = SlideBaseMs + 50 * Math.Min(3, Math.Abs(to - from) - 1);
                // Covers exactly the content area; SlidePanel is opaque and double-buffered.
                tabSlide = new SlidePanel { Bounds = box, BackColor = GlassBg };
                tabSlide.Paint += TabSlide_Paint;
                contentPanel.Controls.Add(tabSlide);
                tabSlide.BringToFront();
                // Update forces the overlay to paint now, showing the old-page snapshot, so the
                // Visible changes on the real pages that follow happen behind it.
                tabSlide.Update();
                // The target page is made visible and laid out just long enough for DrawToBitmap
                // to capture its real layout, then hidden again. ShowTab makes it visible for good
                // afterwards.
                tabPages[to].Visible = true;
                tabPages[to].PerformLayout();   // раскладка новой страницы до снимка
                slideTo = Snapshot(tabPages[to], box.Size);
                tabPages[to].Visible = false;
            }
            catch (Exception ex)
            {
                // Any failure while snapshotting is logged, and the partial overlay and bitmaps
                // are torn down. ShowTab then continues as a plain switch.
                App.PerformanceLogger.Error("настройки", "снимок вкладки для перехода", ex);
                FinishTabSlide();
                return;
            }
            // Frame times are reset for each slide. The stopwatch starts only after both snapshots
            // exist, so snapshot cost is not counted as animation time.
            SlideFrameTimes.Clear();
            slideClock = Stopwatch.StartNew();
            // Starts the paint loop that runs in TabSlide_Paint.
            tabSlide.Invalidate();
            App.PerformanceLogger.Event("настройки", "переход вкладки {0} -> {1}", from, to);
        }

        private Bitmap Snapshot(Panel page, Size size)
        {
            // The snapshot is filled with GlassBg before the page is drawn, so transparent areas
            // of the page come out in the form's background color.
            Bitmap snap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(snap))
            using (SolidBrush dim = new SolidBrush(GlassBg))
                g.FillRectangle(dim, 0, 0, size.Width, size.Height);   // фон страницы под снимком
            // Renders the page and its children into the whole bitmap.
            page.DrawToBitmap(snap, new Rectangle(0, 0, size.Width, size.Height));
            return snap;
        }

        private void TabSlide_Paint(object sender, PaintEventArgs e)
        {
            // Once FinishTabSlide has cleared the state, a late repaint draws nothing.
            if (slideFrom == null || tabSlide == null) return;
            // Until the second snapshot and the clock exist, the old page is shown still;
            // BeginTabSlide's Update call relies on this.
            if (slideClock == null || slideTo == null) { e.Graphics.DrawImageUnscaled(slideFrom, 0, 0); return; }
            // t is normalized time, clamped to 1.
            double t = Math.Min(1, slideClock.Elapsed.TotalMilliseconds / slideDurationMs);
            SlideFrameTimes.Add(slideClock.Elapsed.TotalMilliseconds);
            DrawSlideFrame(e.Graphics, t, tabSlide.Height);
            // Each frame posts the next invalidation with BeginInvoke, so the animation runs off
            // the message queue without a timer. At t = 1 the cleanup is posted too, so the
            // overlay is never disposed inside its own Paint handler.
            if (t >= 1)
            {
                BeginInvoke(new Action(FinishTabSlide));
            }
            else
                BeginInvoke(new Action(() => { if (tabSlide != null) tabSlide.Invalidate(); }));
        }

        private void DrawSlideFrame(Graphics g, double t, int h)
        {
            // Eases t through control points (0.65, 0) and (0.25, 1). shift is how far both pages
            // have moved. Example: h = 500, direction +1, eased 0.5 gives shift 250, so the old
            // page is drawn at y = -250 and the new one at y = 250; at t = 1 the new page sits at
            // 0.
            double eased = CubicBezier(0.65, 0, 0.25, 1, t);
            int shift = (int)Math.Round(eased * h);
            // SourceCopy writes the snapshot pixels as they are, without blending over the
            // previous frame. Together, the two images cover the full height at every step.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;   // без размытия на стыке
            g.DrawImageUnscaled(slideFrom, 0, -slideDirection * shift);
            g.DrawImageUnscaled(slideTo, 0, slideDirection * (h - shift));
        }

        /// <summary>Кадр перехода в момент <paramref name="t"/> — для диагностики.</summary>
        internal Bitmap RenderSlideForDiagnostics(double t)
        {
            // Returns null when no slide is active; the caller owns and must dispose the returned
            // bitmap. It reuses the live snapshots without touching the clock.
            if (slideFrom == null || slideTo == null || tabSlide == null) return null;
            Bitmap bmp = new Bitmap(tabSlide.Width, tabSlide.Height);
            using (Graphics g = Graphics.FromImage(bmp))
                DrawSlideFrame(g, t, tabSlide.Height);
            return bmp;
        }

        private void FinishTabSlide()
        {
            // The field is cleared before removal and disposal, so re-entrant paints or repeated
            // calls find no overlay.
            if (tabSlide != null)
            {
                Panel slide = tabSlide; tabSlide = null;
                contentPanel.Controls.Remove(slide);
                slide.Dispose();
            }
            // With the clock and bitmaps cleared, any posted Invalidate or pending paint becomes a
            // no-op.
            slideClock = null;
            DisposeSlideBitmaps();
        }

        private void DisposeSlideBitmaps()
        {
            if (slideFrom != null) { slideFrom.Dispose(); slideFrom = null; }
            if (slideTo != null) { slideTo.Dispose(); slideTo = null; }
        }

        /// <summary>Кубическая кривая Безье (как cubic-bezier в CSS): параметр
        /// по x находится методом Ньютона, при нулевом наклоне — бисекцией.</summary>
        internal static double CubicBezier(double x1, double y1, double x2, double y2, double x)
        {
            // Endpoints are fixed at (0,0) and (1,1); x is time and the result is progress. Inputs
            // at or outside the ends return the end values directly.
            if (x <= 0) return 0;
            if (x >= 1) return 1;
            // Starting at s = x is exact for a straight curve and close for gentle ones. Newton
            // runs at most 8 steps, each clamped to [0,1].
            double s = x;
            for (int i = 0; i < 8; i++)
            {
                double err = BezierAt(x1, x2, s) - x;
                // Stops once |x(s) − x| is under 1e-6.
                if (Math.Abs(err) < 1e-6) break;
                double slope = BezierSlope(x1, x2, s);
                // A near-flat slope would make the Newton step explode, so bisection over the
                // whole [0,1] range finishes the search instead.
                if (Math.Abs(slope) < 1e-6) { s = BisectBezier(x1, x2, x); break; }
                s = Math.Max(0, Math.Min(1, s - err / slope));
            }
            // The solved parameter is applied to the y control points. For this dialog's curve at
            // s = 0.5: x = 0.375 × (0.65 + 0.25) + 0.125 = 0.4625, and y = 0.375 × (0 + 1) + 0.125
            // = 0.5.
            return BezierAt(y1, y2, s);
        }

        private static double BezierAt(double p1, double p2, double s)
        {
            double k = 1 - s;
            // One coordinate of a cubic Bézier with P0 = 0 and P3 = 1: 3(1−s)²s·p1 + 3(1−s)s²·p2 +
            // s³. At s = 0.5 this reduces to 0.375 × (p1 + p2) + 0.125.
            return 3 * k * k * s * p1 + 3 * k * s * s * p2 + s * s * s;
        }

        private static double BezierSlope(double p1, double p2, double s)
        {
            double k = 1 - s;
            // Derivative of BezierAt with respect to s. At s = 0 it equals 3·p1, so a curve with
            // x1 = 0 starts with zero slope and CubicBezier can hand over to bisection.
            return 3 * k * k * p1 + 6 * k * s * (p2 - p1) + 3 * s * s * (1 - p2);
        }

        // Запасной путь для пологого участка x'(s): 30 шагов бисекции.
        private static double BisectBezier(double x1, double x2, double x)
        {
            // Relies on x(s) rising with s, which holds when both x control points lie in [0,1].
            // Thirty halvings narrow the interval to 2^-30, about 1e-9.
            double lo = 0, hi = 1, mid = x;
            for (int i = 0; i < 30; i++)
            {
                mid = (lo + hi) / 2;
                if (BezierAt(x1, x2, mid) < x) lo = mid; else hi = mid;
            }
            return mid;
        }

        /// <summary>
        /// Returns the live array rather than a copy, so writing to it changes the names
        /// TabPanel_Paint draws.
        /// </summary>
        public string[] TabNames
        {
            get { return tabNames; }
        }

        private Panel CreateSubscriptionPage()
        {
            // Every element sits at a fixed logical position; the state and details labels get
            // their text from RefreshSubscriptionPage.
            GlassScrollPanel scroll = new GlassScrollPanel { Dock = DockStyle.Fill };
            Panel inner = scroll.Content;
            Label accountHeader = new WindowCapture.Helpers.SmoothLabel
            {
                Text = "АККАУНТ И ПОДПИСКА",
                Bounds = Dpi.Px(new Rectangle(18, 20, 350, 18)),
                ForeColor = Theme.Muted,
                BackColor = Color.Transparent,
                Font = AppFonts.AccentPx(10F, FontStyle.Bold)
            };
            inner.Controls.Add(accountHeader);
            lblSubscriptionState = new WindowCapture.Helpers.SmoothLabel
            {
                Bounds = Dpi.Px(new Rectangle(18, 48, 430, 34)),
                ForeColor = Theme.Text,
                BackColor = Color.Transparent,
                Font = AppFonts.AccentPx(17F)
            };
            inner.Controls.Add(lblSubscriptionState);
            lblSubscriptionDetails = new WindowCapture.Helpers.SmoothLabel
            {
                Bounds = Dpi.Px(new Rectangle(18, 90, 430, 120)),
                ForeColor = Theme.Muted,
                BackColor = Color.Transparent,
                Font = AppFonts.AccentPx(11F)
            };
            inner.Controls.Add(lblSubscriptionDetails);
            Label actions = new WindowCapture.Helpers.SmoothLabel
            {
                Text = "Вход через сайт, перенос подписки на этот компьютер, отключение и ввод ключа — пункт «Подписка» в меню значка у часов.",
                Bounds = Dpi.Px(new Rectangle(18, 214, 430, 60)),
                ForeColor = Theme.Muted,
                BackColor = Color.Transparent,
                Font = AppFonts.AccentPx(10.5F)
            };
            inner.Controls.Add(actions);
            // Данные подписки обновляются при каждом показе вкладки
            scroll.VisibleChanged += (_, __) => { if (scroll.Visible) RefreshSubscriptionPage(); };
            // Fills the labels once at build time; later updates come from the handler above.
            RefreshSubscriptionPage();
            scroll.SetupScroll();
            scroll.HookChildWheelEvents(inner);
            return scroll;
        }

        // Строка статуса без повторного названия плана в начале.
        private static string DetailsWithoutTitle(LicenseInfo lic)
        {
            // Strips a leading plan title from the status line, ignoring case, together with the
            // spaces, commas, dots and dashes after it. Example: title «Basic» and status «Basic,
            // активна» give «активна» plus a newline. An empty result gives an empty string with
            // no newline.
            string line = lic.StatusLine() ?? "";
            string title = lic.PlanTitle ?? "";
            if (title.Length > 0 && line.StartsWith(title, StringComparison.OrdinalIgnoreCase))
                line = line.Substring(title.Length).TrimStart(' ', ',', '.', '—', '-');
            return line.Length > 0 ? line + Environment.NewLine : "";
        }

        private void RefreshSubscriptionPage()
        {
            // Guard for calls made before both labels exist.
            if (lblSubscriptionState == null || lblSubscriptionDetails == null) return;
            LicenseInfo lic = LicenseInfo.Instance;
            // Without a key, only the headline and a fixed two-line note are shown.
            lblSubscriptionState.Text = lic.HasKey
                ? (string.IsNullOrEmpty(lic.PlanTitle) ? "Подписка подключена" : lic.PlanTitle)
                : "Подписка не подключена";
            if (!lic.HasKey)
            {
                lblSubscriptionDetails.Text = "Разметка и вставка в Word доступны без подписки."
                    + Environment.NewLine + "ИИ-описания подключаются после входа или ввода ключа.";
                return;
            }
            // A detail line is added only for data that is present. The quota line appears only
            // when QuotaLimit is positive: 40 left of 100 gives «Осталось единиц: 40 из 100».
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.Append(DetailsWithoutTitle(lic));
            if (!string.IsNullOrEmpty(lic.ValidUntil)) text.AppendLine("Действует до: " + lic.ValidUntil);
            if (lic.QuotaLimit > 0) text.AppendLine("Осталось единиц: " + lic.QuotaLeft + " из " + lic.QuotaLimit
                + (string.IsNullOrEmpty(lic.QuotaResetsOn) ? "" : ", обновится " + lic.QuotaResetsOn));
            text.AppendLine("Этот компьютер: " + lic.DeviceLabel);
            // The sync time is converted to local time before formatting as day.month.year
            // hours:minutes.
            if (lic.LastSync.HasValue) text.AppendLine("Сверялось с сервером: "
                + lic.LastSync.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            text.Append("Ключ хранится только на этом компьютере.");
            lblSubscriptionDetails.Text = text.ToString();
        }

        private Panel CreateGeneralPage()
        {
            GlassScrollPanel scroll = new GlassScrollPanel();
            scroll.Dock = DockStyle.Fill;
            Panel inner = scroll.Content;

            // Logical coordinates, scaled by the Add* helpers: labels at x 15, editors at x 225,
            // 32 units per row, and 40 before a new group.
            int leftLabel = 15,
                leftCheckNum = 15;
            int controlX = 225;

            // Основные настройки выделения
            int y = 15;

            AddLabel(inner, "Показывать рамку:", leftLabel, y);
            // Controls are filled from the static value at build time. After that, SaveSettings
            // and ResetToDefaults are the only code that moves values between these controls and
            // Settings.
            chkShowBorder = AddCheckBox(inner, controlX, y, Settings.ShowHighlightBorder);

            y += 32;
            AddLabel(inner, "Цвет рамки:", leftCheckNum, y);
            btnHighlightBorderColor = AddColorButton(inner, controlX, y, Settings.HighlightBorderColor);

            y += 32;
            AddLabel(inner, "Толщина рамки:", leftCheckNum, y);
            // The cast makes the value an integer for the numeric control; AddNumeric then clamps
            // it to 1–10.
            nudBorderWidth = AddNumeric(inner, controlX, y, 1, 10, (int)Settings.HighlightBorderWidth);

            y += 40;
            AddLabel(inner, "Размер маркера:", leftCheckNum, y);
            nudMarkerSize = AddNumeric(inner, controlX, y, 16, 64, Settings.MarkerSize);

            y += 32;
            AddLabel(inner, "Цвет маркера:", leftCheckNum, y);
            btnMarkerColor = AddColorButton(inner, controlX, y, Settings.MarkerColor);

            y += 32;
            AddLabel(inner, "Цвет контура:", leftCheckNum, y);
            btnMarkerBorderColor = AddColorButton(inner, controlX, y, Settings.MarkerBorderColor);

            y += 32;
            AddLabel(inner, "Цвет стрелки:", leftCheckNum, y);
            btnArrowColor = AddColorButton(inner, controlX, y, Settings.ArrowColor);

            y += 40;
            AddLabel(inner, "Вписывать в окно:", leftCheckNum, y);
            chkAutoFit = AddCheckBox(inner, controlX, y, Settings.AutoFitToWindow);

            // Внешний вид окна
            y += 32;
            AddSectionHeader(inner, "ВНЕШНИЙ ВИД ОКНА", leftLabel, y);
            y += 28;
            AddLabel(inner, "Скругление углов:", leftCheckNum, y);
            nudCornerRadius = AddNumeric(inner, controlX, y, 0, 24, Settings.CornerRadius);

            y += 32;
            AddLabel(inner, "Рамка окна:", leftCheckNum, y);
            chkWindowBorder = AddCheckBox(inner, controlX, y, Settings.ShowWindowBorder);

            scroll.SetupScroll();
            scroll.HookChildWheelEvents(inner);
            return scroll;
        }

        private Panel CreateEffectsPage()
        {
            GlassScrollPanel scroll = new GlassScrollPanel();
            scroll.Dock = DockStyle.Fill;
            Panel inner = scroll.Content;

            int leftLabel = 15,
                leftCheckNum = 15;
            int controlX = 225;

            // Блок эффектов внутри рамки
            int y = 15;
            AddLabel(inner, "Размытие внутри рамки:", leftCheckNum, y);
            // Steps by 0.1 between 0.1 and 10; the stored value is clamped into range before it is
            // shown.
            nudBlurRadius = AddFloatNumeric(inner, controlX, y, 0.1f, 10f, 0.1f, Settings.BlurRadius);

            y += 32;
            AddLabel(inner, "Размытие движением:", leftCheckNum, y);
            nudMotionBlurDistance = AddNumeric(inner, controlX, y, 1, 50, Settings.MotionBlurDistance);

            y += 32;
            AddLabel(inner, "Затемнение вокруг:", leftCheckNum, y);
            // Covers the whole byte range, 0–255.
            nudDimAlpha = AddNumeric(inner, controlX, y, 0, 255, Settings.DimAlpha);

            y += 32;
            AddLabel(inner, "Размытие фона:", leftCheckNum, y);
            nudBackgroundBlur = AddFloatNumeric(inner, controlX, y, 0f, 10f, 0.1f, Settings.BackgroundBlur);

            y += 40;
            AddSectionHeader(inner, "КОНТУР ПОМЕТОК", leftLabel, y);

            y += 28;
            // Jumps to tab index 4 without animation; the button itself changes no setting.
            Button kitBtn = AssignmentUi.Button("Контуры стрелок и номеров →", () => ShowTab(4), Dpi.Px(390), false);
            PlaceActionButton(kitBtn, leftCheckNum, y);
            inner.Controls.Add(kitBtn);

            y += 42;
            AddLabel(inner, "Цвет контура — авто:", leftCheckNum, y);
            chkOutlineAuto = AddCheckBox(inner, controlX, y, Settings.OutlineAuto);

            y += 32;
            AddLabel(inner, "Цвет контура:", leftCheckNum, y);
            btnOutlineColor = AddColorButton(inner, controlX, y, Settings.OutlineColor);

            y += 40;
            // Ручной цвет контура доступен, только пока выключен авто-режим
            EventHandler syncOutline = (s, e) =>
            {
                btnOutlineColor.Enabled = !chkOutlineAuto.Checked;
                btnOutlineColor.Invalidate();
            };
            chkOutlineAuto.CheckedChanged += syncOutline;
            // Runs once now, so the color button starts disabled when auto outline is already on,
            // and again on every toggle. The color button's Paint draws a veil while it is
            // disabled.
            syncOutline(null, EventArgs.Empty);
            AddSectionHeader(inner, "ТЕКСТОВЫЙ БЛОК", leftLabel, y);

            y += 28;
            AddLabel(inner, "Шрифт:", leftCheckNum, y);
            // Each item is previewed in its own font; the list comes from GetSystemFonts with the
            // current font name passed in.
            cmbTextFont = new DarkComboBox(); cmbTextFont.PreviewItemFonts = true; cmbTextFont.Bounds = Dpi.Px(new Rectangle(controlX, y, 160, 26));
            List<string> systemFonts = GetSystemFonts(Settings.TextBlockFont);
            foreach (string f in systemFonts) cmbTextFont.Items.Add(f);
            // When the saved font is not in the list, the first entry is selected instead, and
            // SaveSettings stores whatever is selected.
            int fontIdx = systemFonts.IndexOf(Settings.TextBlockFont);
            if (fontIdx >= 0) cmbTextFont.SelectedIndex = fontIdx;
            else if (cmbTextFont.Items.Count > 0) cmbTextFont.SelectedIndex = 0;
            inner.Controls.Add(cmbTextFont);
            glowControls.Add(cmbTextFont);

            y += 32;
            AddLabel(inner, "Размер шрифта:", leftCheckNum, y);
            // Range is 8–300; the int cast drops any fraction of the stored size.
            nudTextFontSize = AddNumeric(inner, controlX, y, 8, 300, (int)Settings.TextBlockFontSize);

            y += 32;
            AddLabel(inner, "Цвет текста:", leftCheckNum, y);
            btnTextColor = AddColorButton(inner, controlX, y, Settings.TextBlockColor);

            y += 32;
            AddLabel(inner, "Цвет тени:", leftCheckNum, y);
            btnTextShadowColor = AddColorButton(inner, controlX, y, Settings.TextBlockShadowColor);

            y += 32;
            AddLabel(inner, "Смещение тени:", leftCheckNum, y);
            nudShadowOffset = AddNumeric(inner, controlX, y, 0, 50, Settings.TextBlockShadowOffset);

            scroll.SetupScroll();
            scroll.HookChildWheelEvents(inner);
            return scroll;
        }

        private Panel CreateKeysPage()
        {
            GlassScrollPanel scroll = new GlassScrollPanel() { Dock = DockStyle.Fill };
            Panel inner = scroll.Content;

            int y = 15;
            Label lblActKey = new WindowCapture.Helpers.SmoothLabel();
            lblActKey.Text = "Клавиша вызова:";
            lblActKey.Location = Dpi.Px(new Point(15, y + 4));
            lblActKey.AutoSize = true;
            lblActKey.ForeColor = AdaptiveDimColor;
            lblActKey.BackColor = Color.Transparent;
            lblActKey.Font = AppFonts.AccentPx(11);
            inner.Controls.Add(lblActKey);
            shimmerLabels.Add(lblActKey);

            // The preset names are what GetVirtualKeyCode maps back to key codes on save, so any
            // new preset needs a matching case there.
            cmbActivationKey = new DarkComboBox(); cmbActivationKey.Bounds = Dpi.Px(new Rectangle(225, y, 200, 26));
            cmbActivationKey.AddItem("Alt"); cmbActivationKey.AddItem("Ctrl"); cmbActivationKey.AddItem("Shift");
            cmbActivationKey.AddItem("F1"); cmbActivationKey.AddItem("F2"); cmbActivationKey.AddItem("F3"); cmbActivationKey.AddItem("F4"); cmbActivationKey.AddItem("F5"); cmbActivationKey.AddItem("F6");
            cmbActivationKey.AddItem("F7"); cmbActivationKey.AddItem("F8"); cmbActivationKey.AddItem("F9"); cmbActivationKey.AddItem("F10"); cmbActivationKey.AddItem("F11"); cmbActivationKey.AddItem("F12");
            // Сохранённого сочетания с модификаторами в списке нет — добавляем его отдельным пунктом
            if (Settings.ActivationModifiers != 0 || cmbActivationKey.FindItem(Settings.ActivationKeyName) < 0)
            {
                // customActivation keeps the saved key code and modifier mask, so saving with this
                // item still selected writes the same values back.
                customActivation = new ActivationChoice(Settings.ActivationModifiers, Settings.ActivationKey, Settings.ActivationKeyName);
                cmbActivationKey.AddItem(customActivation.Name);
            }
            // The sentinel comes last; PickActivationCombination inserts new custom items just
            // before it.
            cmbActivationKey.AddItem(OtherActivationItem);
            int actIdx = cmbActivationKey.FindItem(Settings.ActivationKeyName);
            if (actIdx >= 0) cmbActivationKey.SelectedIndex = actIdx;
            lastActivationIndex = cmbActivationKey.SelectedIndex;
            // «Своё сочетание…» открывает захват нажатия
            cmbActivationKey.SelectedIndexChanged += (_, __) =>
            {
                // Picking the sentinel defers the capture dialog with BeginInvoke; any other pick
                // becomes the new revert target.
                if (cmbActivationKey.SelectedItem == OtherActivationItem)
                    BeginInvoke(new Action(PickActivationCombination));   // после закрытия списка
                else lastActivationIndex = cmbActivationKey.SelectedIndex;
            };
            inner.Controls.Add(cmbActivationKey);
            glowControls.Add(cmbActivationKey);
            y += 45;

            // Список назначенных клавиш
            keysListPanel = new Panel();
            keysListPanel.Bounds = Dpi.Px(new Rectangle(10, y, 390, 330));
            keysListPanel.BackColor = Color.FromArgb(10, AdaptiveTextColor);   // полупрозрачная подложка
            EnableDoubleBuffer(keysListPanel);

            // AddKeyRow advances curY by 45 per row. Indices 0–3 here must match the arrays in
            // BtnKey_Click and the switches in SaveSettings and ResetToDefaults.
            int curY = 10;
            AddKeyRow(keysListPanel, "Скопировать и закрыть", KeyBindings.CopyAndClose, 0, ref curY);
            AddKeyRow(keysListPanel, "Отменить действие (Ctrl+)", KeyBindings.Undo, 1, ref curY);
            AddKeyRow(keysListPanel, "Закрыть редактор", KeyBindings.Cancel, 2, ref curY);
            AddKeyRow(keysListPanel, "Поиск области в снимке", KeyBindings.ToggleAltMode, 3, ref curY);

            Label lblInstr = new WindowCapture.Helpers.SmoothLabel();
            lblInstr.Text = "Щёлкните по клавише, чтобы переназначить";
            // Placed 340 units below the list top, just past the 330-unit-high list panel.
            lblInstr.Location = Dpi.Px(new Point(10, y + 340));
            lblInstr.AutoSize = true;
            lblInstr.ForeColor = AdaptiveDimColor;
            lblInstr.BackColor = Color.Transparent;
            lblInstr.Font = AppFonts.AccentPx(10F);
            inner.Controls.Add(lblInstr);
            shimmerLabels.Add(lblInstr);

            inner.Controls.Add(keysListPanel);
            scroll.SetupScroll();
            scroll.HookChildWheelEvents(inner);
            return scroll;
        }

        // Своё сочетание клавиши вызова: снимаем комбинацию в отдельном окне.
        private void PickActivationCombination()
        {
            // This call is deferred, so the form may already be disposed, or the selection may
            // have moved off the sentinel, by the time it runs.
            if (this.IsDisposed || cmbActivationKey.SelectedItem != OtherActivationItem) return;
            using (KeyCaptureDialog dlg = new KeyCaptureDialog("снимка", "Alt", true))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    // Отмена возвращает прежний выбор
                    cmbActivationKey.SelectedIndex = lastActivationIndex;
                    return;
                }
                // Choosing the default selects the plain Alt preset.
                if (dlg.UseDefault) { cmbActivationKey.SelectedIndex = cmbActivationKey.FindItem("Alt"); return; }
                Keys modifiers = dlg.CapturedModifiers;
                string name = KeyCaptureDialog.Describe(modifiers, dlg.CapturedKey);
                // Клавиша без модификаторов, которая уже есть в списке, — просто выбираем её
                int existing = modifiers == Keys.None ? cmbActivationKey.FindItem(name) : -1;
                // Reuse is skipped when the captured name equals the current custom item, so that
                // the selection stays tied to customActivation.
                if (existing >= 0 && (customActivation == null || name != customActivation.Name))
                {
                    cmbActivationKey.SelectedIndex = existing;
                    return;
                }
                // Modifier mask bits are Alt 1, Ctrl 2 and Shift 4, so Ctrl+Shift gives 6; this is
                // the form SaveSettings stores in Settings.ActivationModifiers.
                int modifierMask = (modifiers & Keys.Alt) != 0 ? 1 : 0;
                if ((modifiers & Keys.Control) != 0) modifierMask += 2;
                if ((modifiers & Keys.Shift) != 0) modifierMask += 4;
                // An existing custom item is renamed in place rather than joined by a second one;
                // otherwise the new name goes just before the sentinel.
                int oldCustom = customActivation != null ? cmbActivationKey.FindItem(customActivation.Name) : -1;
                customActivation = new ActivationChoice(modifierMask, (int)dlg.CapturedKey, name);
                if (oldCustom >= 0) cmbActivationKey.Items[oldCustom] = name;
                else cmbActivationKey.Items.Insert(cmbActivationKey.FindItem(OtherActivationItem), name);
                // Setting the index raises SelectedIndexChanged, which records it as
                // lastActivationIndex.
                cmbActivationKey.SelectedIndex = cmbActivationKey.FindItem(name);
            }
        }

        private void AddKeyRow(Panel parent, string actionName, Keys key, int index, ref int y)
        {
            Label lbl = new WindowCapture.Helpers.SmoothLabel();
            lbl.Text = actionName;
            // The label sits at logical x 15 and the key button at 210; each row takes 45 units
            // including spacing.
            lbl.Bounds = Dpi.Px(new Rectangle(15, y, 190, 32));
            lbl.TextAlign = ContentAlignment.MiddleLeft;
            lbl.ForeColor = AdaptiveDimColor;
            lbl.BackColor = Color.Transparent;
            lbl.Font = AppFonts.AccentPx(11);
            parent.Controls.Add(lbl);
            shimmerLabels.Add(lbl);

            Button btn = CreateButton(KeyBindings.GetKeyName(key), 210, y, 160, 32);
            // Tag holds the action index and AccessibleDescription the Keys enum name.
            // CaptureValue, HasSettings, SaveSettings and ValidateEditorKey read this pair; Text
            // is only the display name.
            btn.Tag = index;
            btn.AccessibleDescription = key.ToString(); // Хранит enum имя для сохранения
            btn.Click += BtnKey_Click;
            parent.Controls.Add(btn);

            y += 45;
        }

        private void BtnKey_Click(object sender, EventArgs e)
        {
            Button btn = (Button)sender;
            int index = (int)btn.Tag;

            // Indexed by the row Tag; the order must match the indices passed to AddKeyRow.
            string[] actions = { "Скопировать и закрыть", "Отменить действие", "Закрыть редактор", "Поиск области в снимке" };
            Keys[] defaults = { Keys.Space, Keys.Z, Keys.Escape, Keys.Menu };

            using (KeyCaptureDialog dialog = new KeyCaptureDialog(actions[index], KeyBindings.GetKeyName(defaults[index]), false))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The key is validated before it replaces the button's stored key. A rejected
                    // key leaves the row unchanged and shows the reason.
                    Keys key = dialog.UseDefault ? defaults[index] : dialog.CapturedKey;
                    string problem = ValidateEditorKey(key, index);
                    if (!string.IsNullOrEmpty(problem))
                    {
                        DarkDialog.Say(this, "Autoformat", problem, null);
                        return;
                    }
                    btn.AccessibleDescription = key.ToString();
                    btn.Text = KeyBindings.GetKeyName(key);
                }
            }
        }

        private string ValidateEditorKey(Keys key, int index)
        {
            // F1 and the hints key are refused for every action.
            if (key == Keys.F1 || key == KeyBindings.HintsKey)
                return key == KeyBindings.HintsKey
                    ? KeyBindings.HintsKeyName + " показывает подсказки. Выберите другую клавишу."
                    : "F1 — клавиша снимка. Выберите другую клавишу.";
            // Undo is used with Ctrl, so only undo refuses Space.
            if (index == 1 && key == Keys.Space)
                return "Ctrl+Пробел занят быстрой вставкой в Word. Выберите другую клавишу отмены.";
            // Bare modifier keys, on either side, are allowed only for row 3.
            if ((key == Keys.Menu || key == Keys.LMenu || key == Keys.RMenu
                || key == Keys.ControlKey || key == Keys.LControlKey || key == Keys.RControlKey
                || key == Keys.ShiftKey || key == Keys.LShiftKey || key == Keys.RShiftKey)
                && index != 3)
                return "Alt, Ctrl и Shift можно назначить только поиску области внутри снимка.";
            // Duplicate check for every row except undo, which is neither checked nor counted.
            // Example: setting row 2 to Space while row 0 holds Space is refused, but setting undo
            // to Z while another row holds Z is allowed.
            if (index != 1)
                foreach (Control c in keysListPanel.Controls)
                {
                    Button other = c as Button;
                    if (other == null || other == btnFromIndex(index) || other.Tag == null) continue;
                    int otherIndex = (int)other.Tag;
                    if (otherIndex == 1) continue; // отмена срабатывает с Ctrl и с прочими клавишами не пересекается
                    Keys otherKey;
                    // Compares against the stored enum name, not the display text.
                    if (Enum.TryParse(other.AccessibleDescription, out otherKey) && otherKey == key)
                        return "Эта клавиша уже назначена другому действию без модификатора.";
                }
            return null;
        }

        /// <summary>
        /// Searches only the direct children of keysListPanel; returns null when no button carries
        /// that index.
        /// </summary>
        private Button btnFromIndex(int index)
        {
            foreach (Control c in keysListPanel.Controls)
            {
                Button b = c as Button;
                if (b != null && b.Tag is int && (int)b.Tag == index) return b;
            }
            return null;
        }

        private Button CreateButton(string text, int x, int y, int w, int h)
        {
            return CreateButton(text, x, y, w, h, ButtonKind.Normal);
        }

        private enum ButtonKind { Normal, Primary, Danger }

        // Состояние и отрисовка кнопки диалога
        private sealed class ButtonPaintState
        {
            /// <summary>
            /// State for one button. pressed follows the mouse button, and glow.Value serves as the
            /// hover mix factor in OnPaint.
            /// </summary>
            public Button btn; public ButtonKind kindRef; public bool pressed; public HoverGlow glow;
            public void OnMouseDown(object s, MouseEventArgs e) { pressed = true; btn.Invalidate(); }
            public void OnMouseUp(object s, MouseEventArgs e) { pressed = false; btn.Invalidate(); }
            public void OnPaint(object s, PaintEventArgs pe)
            {
                Button b = (Button)s; Graphics g = pe.Graphics;
                float glow = this.glow.Value;
                Color fill, border, textColor;
                // Primary moves toward AccentDeep by up to half the glow. Danger tints toward a
                // translucent danger color, and Normal blends toward ButtonHover. While pressed, a
                // fixed color replaces the blend.
                if (this.kindRef == ButtonKind.Primary)
                {
                    fill = pressed ? Theme.AccentDeep : Theme.Mix(Theme.AccentButton, Theme.AccentDeep, glow * 0.5f);
                    border = Theme.AccentEdge;
                    textColor = Theme.OnAccent;
                }
                else if (this.kindRef == ButtonKind.Danger)
                {
                    fill = pressed ? Theme.Hover : Theme.Mix(Theme.ButtonFill, Theme.Alpha(Theme.Danger, 46), glow);
                    border = Theme.ButtonEdge;
                    // The text mix starts at 0.35 and reaches 1 at full glow; glow 0.5 gives
                    // 0.675.
                    textColor = Theme.Mix(Theme.Muted, Theme.Danger, 0.35f + 0.65f * glow);
                }
                else
                {
                    fill = pressed ? Theme.Hover : Theme.Mix(Theme.ButtonFill, Theme.ButtonHover, glow);
                    border = Theme.ButtonEdge;
                    textColor = Theme.Text;
                }
                // The whole button is first cleared to the parent's background, so the corners
                // outside the rounded path match the surface behind it.
                using (SolidBrush outsideClear = new SolidBrush(b.Parent != null ? b.Parent.BackColor : Theme.Panel))
                    g.FillRectangle(outsideClear, b.ClientRectangle);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (GraphicsPath path = Draw.RoundedRect(new Rectangle(0, 0, b.Width - 1, b.Height - 1), Theme.RadiusPx))
                {
                    using (SolidBrush fillBrush = new SolidBrush(fill)) g.FillPath(fillBrush, path);
                    using (Pen borderPen = new Pen(border, Dpi.Line)) g.DrawPath(borderPen, path);
                }
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                using (SolidBrush tb = new SolidBrush(textColor))
                using (StringFormat ct = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(b.Text, b.Font, tb, b.ClientRectangle, ct);
            }
        }

        private Button CreateButton(string text, int x, int y, int w, int h, ButtonKind kind)
        {
            Button btn = new Button();
            btn.Text = text;
            btn.Bounds = Dpi.Px(new Rectangle(x, y, w, h));
            // Setting the flat hover and press colors to the panel color hides the built-in
            // highlights; ButtonPaintState.OnPaint draws the face.
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.UseVisualStyleBackColor = false;
            btn.BackColor = Theme.Panel;
            btn.FlatAppearance.MouseOverBackColor = Theme.Panel;
            btn.FlatAppearance.MouseDownBackColor = Theme.Panel;
            // Only primary buttons get bold text.
            btn.Font = AppFonts.AccentPx(11, kind == ButtonKind.Primary ? FontStyle.Bold : FontStyle.Regular);
            btn.Cursor = Cursors.Hand;

            ButtonPaintState st = new ButtonPaintState();
            st.btn = btn;
            st.kindRef = kind;
            st.pressed = false;
            // Each button gets its own state object, and its handlers are bound to that object.
            st.glow = new HoverGlow(btn);
            btn.MouseDown += st.OnMouseDown;
            btn.MouseUp += st.OnMouseUp;
            btn.Paint += st.OnPaint;
            // Listed so HookHoverGlow attaches repaint-on-hover handlers; the glow value itself
            // comes from HoverGlow.
            glowControls.Add(btn);

            return btn;
        }

        /// <summary>
        /// Sets only position and height; the width was already given to AssignmentUi.Button by the
        /// caller.
        /// </summary>
        private static void PlaceActionButton(Control button, int x, int y)
        {
            button.Location = Dpi.Px(new Point(x, y));
            button.Height = Dpi.Px(32);
        }

        private Label AddLabel(Control parent, string text, int x, int y)
        {
            Label lbl = new WindowCapture.Helpers.SmoothLabel();
            lbl.Text = text;
            // y + 4 lowers the label so its text lines up with a 26-unit editor placed at the same
            // y.
            lbl.Location = Dpi.Px(new Point(x, y + 4));
            lbl.AutoSize = true;
            lbl.ForeColor = AdaptiveDimColor;
            lbl.BackColor = Color.Transparent;
            lbl.Font = AppFonts.AccentPx(11);
            parent.Controls.Add(lbl);
            // Being listed here, the label is recolored to Theme.Muted by HookHoverGlow.
            shimmerLabels.Add(lbl);
            return lbl;
        }

        private void AddSectionHeader(Control parent, string text, int x, int y)
        {
            // Width is 200 − 2x logical units, which is 170 at x = 15. The rule drawn in Paint
            // ends 4 px short of that width.
            var lbl = new WindowCapture.Helpers.SmoothLabel()
            {
                Text = text,
                AutoSize = false,
                Bounds = Dpi.Px(new Rectangle(x, y + 4, 200 - x * 2, 20)),
                ForeColor = Color.FromArgb(140, AdaptiveTextColor),
                BackColor = Color.Transparent,
                Font = AppFonts.AccentPx(10F)
            };
            // Draws a horizontal rule at mid-height after the measured text. Its alpha goes from
            // 30 to 70 with hover, and the MouseEnter/MouseLeave handlers from HookHoverGlow
            // trigger the repaint.
            lbl.Paint += (s, ev) => {
                var g = ev.Graphics;
                float glow = ComputeGlow(lbl);
                SizeF sz = g.MeasureString(text, lbl.Font);
                // The rule starts 6 px (scaled) after the text width measured with this Graphics.
                int lineStartX = (int)sz.Width + Dpi.Px(6);
                int lineAlpha = 30 + (int)(40f * glow);
                using (var accentPen = new Pen(Color.FromArgb(lineAlpha, AdaptiveTextColor), Dpi.Line))
                {
                    g.DrawLine(accentPen, lineStartX, lbl.Height / 2, lbl.Width - Dpi.Px(4), lbl.Height / 2);
                }
            };
            parent.Controls.Add(lbl);
            // Because the label is listed here, HookHoverGlow later sets its ForeColor to
            // Theme.Muted, replacing the 140-alpha color given above.
            shimmerLabels.Add(lbl);
            glowControls.Add(lbl);
        }

        private DarkNumeric AddNumeric(Control parent, int x, int y, int min, int max, int value)
        {
            DarkNumeric nud = new DarkNumeric();
            nud.Bounds = Dpi.Px(new Rectangle(x, y, 80, 26));
            nud.Minimum = min;
            nud.Maximum = max;
            // The value is clamped into [min, max] before assignment, so an out-of-range setting
            // shows at the nearest limit and is saved that way if left untouched. Example:
            // MarkerSize 80 with range 16–64 shows 64.
            nud.Value = Math.Max(min, Math.Min(max, value));
            parent.Controls.Add(nud);
            glowControls.Add(nud);
            return nud;
        }

        private DarkFloatNumeric AddFloatNumeric(Control parent, int x, int y, float min, float max, float step, float value)
        {
            DarkFloatNumeric nud = new DarkFloatNumeric();
            nud.Bounds = Dpi.Px(new Rectangle(x, y, 80, 26));
            nud.Minimum = min;
            nud.Maximum = max;
            nud.Step = step;
            // Same clamping as AddNumeric, with float bounds.
            nud.Value = Math.Max(min, Math.Min(max, value));
            parent.Controls.Add(nud);
            glowControls.Add(nud);
            return nud;
        }

        private CheckBox AddCheckBox(Control parent, int x, int y, bool isChecked)
        {
            CheckBox chk = new DarkCheckBox();
            chk.Location = Dpi.Px(new Point(x, y));
            chk.Checked = isChecked;
            parent.Controls.Add(chk);
            return chk;
        }

        private static Color SwatchOf(Control c)
        {
            // A color button's value is its Tag. A null control, or one without a Color Tag, reads
            // as Theme.Muted.
            return c != null && c.Tag is Color ? (Color)c.Tag : Theme.Muted;
        }

        private static void SetSwatch(Control c, Color value)
        {
            if (c == null) return;
            // Invalidate makes the swatch and the hex text repaint with the new color.
            c.Tag = value;
            c.Invalidate();
        }

        private Button AddColorButton(Control parent, int x, int y, Color color)
        {
            // Tag holds the color. SwatchOf and SetSwatch are the accessors every other part of
            // the dialog uses for it.
            var btn = new Button
            {
                Bounds = Dpi.Px(new Rectangle(x, y, 120, 26)),
                Tag = color,
                BackColor = Theme.Panel,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.MouseOverBackColor = Theme.Panel;
            btn.FlatAppearance.MouseDownBackColor = Theme.Panel;
            btn.Paint += delegate(object s, PaintEventArgs pe)
            {
                Button b = (Button)s; Graphics g = pe.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                Rectangle box = new Rectangle(0, 0, b.Width - 1, b.Height - 1);
                using (GraphicsPath field = Draw.RoundedRect(box, Theme.RadiusPx))
                {
                    using (SolidBrush fill = new SolidBrush(Theme.Field))
                        g.FillPath(fill, field);
                    // The outline brightens while the pointer is over the button.
                    bool hot = ComputeGlow(b) > 0f;
                    using (Pen outline = new Pen(hot ? Theme.Mix(Theme.Border, Theme.Text, 0.35f) : Theme.Border, Dpi.Line))
                        g.DrawPath(outline, field);
                }
                int inset = Dpi.Px(5);
                // The chip sits 5 px in and is 22 px wide, leaving room before the hex text, which
                // starts at 33 px.
                Rectangle swatch = new Rectangle(inset, inset, Dpi.Px(22), b.Height - Dpi.Px(11));
                using (GraphicsPath chip = Draw.RoundedRect(swatch, Dpi.Px(3)))
                using (SolidBrush paint = new SolidBrush(SwatchOf(b)))
                using (Pen edge = new Pen(Theme.Line, Dpi.Line))
                {
                    g.FillPath(paint, chip);
                    g.DrawPath(edge, chip);
                }
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                using (SolidBrush ink = new SolidBrush(Theme.Muted))
                using (Font fineFont = AppFonts.Mono(8))
                using (StringFormat mid = new StringFormat { LineAlignment = StringAlignment.Center })
                    g.DrawString("#" + Theme.ToHex(SwatchOf(b)), fineFont, ink,
                        new RectangleF(Dpi.Px(33), 0, b.Width - Dpi.Px(36), b.Height), mid);
                // While disabled, for example the manual outline color when auto is on, a
                // 160-alpha panel-colored veil dims the whole button.
                if (!b.Enabled)
                    using (SolidBrush veil = new SolidBrush(Color.FromArgb(160, Theme.Panel)))
                        g.FillRectangle(veil, 0, 0, b.Width, b.Height);
            };
            // The picker opens at the current color. The swatch changes only on OK, and Settings
            // changes only on Save.
            btn.Click += delegate(object s, EventArgs e)
            {
                using (DarkColorPicker picker = new DarkColorPicker(SwatchOf(btn)))
                {
                    if (picker.ShowDialog(this) == DialogResult.OK)
                    {
                        SetSwatch(btn, picker.SelectedColor);
                    }
                }
            };
            parent.Controls.Add(btn);
            glowControls.Add(btn);
            return btn;
        }

        private void LoadSettings()
        {
        }

        /// <summary>Записать форму в Settings/KeyBindings и сохранить.</summary>
        private bool SaveSettings()
        {
            // Bound fields are written first through extraSave, then the hand-wired controls. All
            // of this changes the statics in memory before any file is written; if a write below
            // fails, committed stays false and closing restores the snapshots.
            foreach (Action saveExtra in extraSave) saveExtra();
            Settings.ShowHighlightBorder = chkShowBorder.Checked;
            Settings.HighlightBorderColor = SwatchOf(btnHighlightBorderColor);
            Settings.HighlightBorderWidth = nudBorderWidth.Value;
            Settings.MarkerSize = nudMarkerSize.Value;
            Settings.MarkerColor = SwatchOf(btnMarkerColor);
            Settings.MarkerBorderColor = SwatchOf(btnMarkerBorderColor);
            Settings.ArrowColor = SwatchOf(btnArrowColor);
            Settings.AutoFitToWindow = chkAutoFit.Checked;

            Settings.CornerRadius = nudCornerRadius.Value;
            Settings.ShowWindowBorder = chkWindowBorder.Checked;

            // Вкладка «Эффекты»
            Settings.BlurRadius = nudBlurRadius.Value;
            Settings.MotionBlurDistance = nudMotionBlurDistance.Value;
            Settings.DimAlpha = nudDimAlpha.Value;
            Settings.BackgroundBlur = nudBackgroundBlur.Value;
            Settings.OutlineAuto = chkOutlineAuto.Checked;
            Settings.OutlineColor = SwatchOf(btnOutlineColor);
            // Stores the selected font name exactly as it appears in the combo.
            Settings.TextBlockFont = cmbTextFont.SelectedItem;
            Settings.TextBlockFontSize = nudTextFontSize.Value;
            Settings.TextBlockColor = SwatchOf(btnTextColor);
            Settings.TextBlockShadowColor = SwatchOf(btnTextShadowColor);
            Settings.TextBlockShadowOffset = nudShadowOffset.Value;
            // A selected custom item writes its captured key and modifier mask. A preset writes
            // its virtual-key code with no modifiers. The sentinel leaves the previous values
            // untouched.
            if (cmbActivationKey != null && cmbActivationKey.SelectedIndex >= 0)
            {
                string actKeyName = cmbActivationKey.SelectedItem;
                if (customActivation != null && actKeyName == customActivation.Name)
                {
                    Settings.ActivationKeyName = actKeyName;
                    Settings.ActivationKey = customActivation.Key;
                    Settings.ActivationModifiers = customActivation.Modifiers;
                }
                else if (actKeyName != OtherActivationItem)   // «Своё сочетание…» без захвата — прежняя настройка остаётся
                {
                    Settings.ActivationKeyName = actKeyName;
                    Settings.ActivationKey = GetVirtualKeyCode(actKeyName);
                    Settings.ActivationModifiers = 0;
                }
            }

            // Write KeyBindings
            foreach (Control c in keysListPanel.Controls)
            {
                Button b = c as Button;
                if (b != null && b.Tag != null)
                {
                    // The key is parsed back from the enum name in AccessibleDescription; if
                    // parsing fails, that binding stays unchanged.
                    int idx = (int)b.Tag;
                    Keys key;
                    if (Enum.TryParse(b.AccessibleDescription, out key))
                    {
                        switch (idx)
                        {
                            case 0: KeyBindings.CopyAndClose = key; break;
                            case 1: KeyBindings.Undo = key; break;
                            case 2: KeyBindings.Cancel = key; break;
                            case 3: KeyBindings.ToggleAltMode = key; break;
                        }
                    }
                }
            }

            // Files are saved in order: Settings, then KeyBindings, then the study data. The first
            // failure shows a message and returns false, leaving the dialog open; files already
            // written are not rolled back, as the KeyBindings message tells the user.
            if (!Settings.Save())
            {
                DarkDialog.Say(this, "Настройки", "Настройки не удалось сохранить. Проверьте свободное место и доступ к папке настроек. Окно осталось открытым: можно повторить сохранение.", null);
                return false;
            }
            if (!KeyBindings.Save())
            {
                DarkDialog.Say(this, "Настройки", "Основные настройки сохранены, но горячие клавиши сохранить не удалось. Проверьте доступ к папке настроек и повторите сохранение.", null);
                return false;
            }
            // SaveStudy shows its own messages and may switch to the study tab.
            if (!SaveStudy()) return false;
            return true;
        }

        /// <summary>Сбросить к значениям по умолчанию только текущую вкладку:
        /// контролы остальных вкладок и статические настройки возвращаются
        /// как были, значения записываются только по «Сохранить».</summary>
        private void ResetCurrentSection()
        {
            // Works on the page that is currently showing.
            Panel active = tabPages[selectedTab];
            List<Action> capture = new List<Action>();
            CaptureValues(this, active, capture);   // прочие вкладки не трогаем

            // The statics are snapshotted after the control values are captured and before
            // ResetToDefaults writes defaults into them.
            StaticStateSnapshot before = new StaticStateSnapshot(typeof(Settings));
            StaticStateSnapshot beforeKeys = new StaticStateSnapshot(typeof(KeyBindings));
            // ResetToDefaults resets controls on every page; the captured actions then put the
            // other pages back, and the snapshots restore the statics. Net effect: only the
            // current page shows defaults, and nothing reaches the statics until Save.
            ResetToDefaults();
            foreach (Action restore in capture) restore();
            before.Restore();
            beforeKeys.Restore();
            App.PerformanceLogger.Event("настройки", "сброшен раздел «{0}»", tabNames[selectedTab]);
        }

        /// <summary>Запомнить значения контролов, кроме поддерева <paramref name="skip"/>.</summary>
        private static void CaptureValues(Control root, Control skip, List<Action> restore)
        {
            // Recursion stops at any control whose value was captured and descends into everything
            // else. The skipped subtree is matched by reference.
            foreach (Control c in root.Controls)
            {
                if (c == skip) continue;
                if (!CaptureValue(c, restore)) CaptureValues(c, skip, restore);
            }
        }

        private static bool CaptureValue(Control c, List<Action> restore)
        {
            // Types are checked in order and the first match wins; CheckBox also matches derived
            // boxes such as DarkCheckBox. Each match records a closure that writes the captured
            // value back.
            DarkNumeric num = c as DarkNumeric;
            if (num != null) { int v = num.Value; restore.Add(delegate { num.Value = v; }); return true; }
            DarkFloatNumeric real = c as DarkFloatNumeric;
            if (real != null) { float v = real.Value; restore.Add(delegate { real.Value = v; }); return true; }
            DarkFontSizeNumeric size = c as DarkFontSizeNumeric;
            if (size != null) { int v = size.Value; restore.Add(delegate { size.Value = v; }); return true; }
            CheckBox check = c as CheckBox;
            if (check != null) { bool v = check.Checked; restore.Add(delegate { check.Checked = v; }); return true; }
            DarkComboBox combo = c as DarkComboBox;
            if (combo != null)
            {
                int index = combo.SelectedIndex;
                string text = combo.Editable ? combo.Text : null;
                // Only editable combos restore their text; other combos restore the index alone.
                restore.Add(delegate { combo.SelectedIndex = index; if (text != null) combo.Text = text; });
                return true;
            }
            TextBox box = c as TextBox;
            if (box != null) { string v = box.Text; restore.Add(delegate { box.Text = v; }); return true; }
            // Цветовые кнопки: цвет хранится в Tag
            Button button = c as Button;
            // Color buttons go through SetSwatch so they repaint.
            if (button != null && button.Tag is Color) { Color v = (Color)button.Tag; restore.Add(delegate { SetSwatch(button, v); }); return true; }
            // Кнопки клавиш: Tag — индекс действия, AccessibleDescription — клавиша
            if (button != null && button.Tag is int && button.AccessibleDescription != null)
            {
                // Key buttons restore both the display text and the enum name that SaveSettings
                // reads.
                string text = button.Text, key = button.AccessibleDescription;
                restore.Add(delegate { button.Text = text; button.AccessibleDescription = key; });
                return true;
            }
            // Returning false lets CaptureValues search this control's children instead.
            return false;
        }

        /// <summary>Есть ли на вкладке сбрасываемые настройки; вкладки с
        /// <see cref="NoResetTag"/> не сбрасываются.</summary>
        private static bool HasSettings(Control root)
        {
            // The tag is checked on whichever control is passed in, at every level of the
            // recursion.
            if (NoResetTag.Equals(root.Tag)) return false;
            foreach (Control c in root.Controls)
            {
                // Covers the same kinds as CaptureValue except TextBox, and returns on the first
                // match of a depth-first walk.
                if (c is DarkNumeric || c is DarkFloatNumeric || c is DarkFontSizeNumeric || c is CheckBox || c is DarkComboBox) return true;
                Button b = c as Button;
                if (b != null && (b.Tag is Color || (b.Tag is int && b.AccessibleDescription != null))) return true;
                if (HasSettings(c)) return true;
            }
            return false;
        }

        private void ResetToDefaults()
        {
            // Defaults go into the static classes first; the controls below are then refreshed
            // from them.
            Settings.ResetDefaults();
            KeyBindings.ResetDefaults();

            // Bound rows reload from their fields, which now hold defaults.
            foreach (Action load in extraLoad) load();
            chkShowBorder.Checked = Settings.ShowHighlightBorder;
            SetSwatch(btnHighlightBorderColor, Settings.HighlightBorderColor);
            nudBorderWidth.Value = (int)Settings.HighlightBorderWidth;
            nudMarkerSize.Value = Settings.MarkerSize;
            SetSwatch(btnMarkerColor, Settings.MarkerColor);
            SetSwatch(btnMarkerBorderColor, Settings.MarkerBorderColor);
            SetSwatch(btnArrowColor, Settings.ArrowColor);
            chkAutoFit.Checked = Settings.AutoFitToWindow;

            nudCornerRadius.Value = Settings.CornerRadius;
            chkWindowBorder.Checked = Settings.ShowWindowBorder;

            // Вкладка «Эффекты»
            nudBlurRadius.Value = Settings.BlurRadius;
            nudMotionBlurDistance.Value = Settings.MotionBlurDistance;
            nudDimAlpha.Value = Settings.DimAlpha;
            nudBackgroundBlur.Value = Settings.BackgroundBlur;
            chkOutlineAuto.Checked = Settings.OutlineAuto;
            SetSwatch(btnOutlineColor, Settings.OutlineColor);
            // Шрифта по умолчанию может не быть в списке — добавляем его в конец
            int sysIdx = cmbTextFont.Items.IndexOf(Settings.TextBlockFont);
            // Appended only when the default name is not empty; otherwise the previous selection
            // stays.
            if (sysIdx < 0 && !string.IsNullOrEmpty(Settings.TextBlockFont))
            {
                cmbTextFont.Items.Add(Settings.TextBlockFont);
                sysIdx = cmbTextFont.Items.Count - 1;
            }
            if (sysIdx >= 0) cmbTextFont.SelectedIndex = sysIdx;
            nudTextFontSize.Value = (int)Settings.TextBlockFontSize;
            SetSwatch(btnTextColor, Settings.TextBlockColor);
            SetSwatch(btnTextShadowColor, Settings.TextBlockShadowColor);
            nudShadowOffset.Value = Settings.TextBlockShadowOffset;

            // Reset Keys Page
            foreach (Control c in keysListPanel.Controls)
            {
                Button b = c as Button;
                if (b != null && b.Tag != null)
                {
                    int idx = (int)b.Tag;
                    switch (idx)
                    {
                        case 0: b.AccessibleDescription = KeyBindings.CopyAndClose.ToString(); b.Text = KeyBindings.GetKeyName(KeyBindings.CopyAndClose); break;
                        case 1: b.AccessibleDescription = KeyBindings.Undo.ToString(); b.Text = KeyBindings.GetKeyName(KeyBindings.Undo); break;
                        case 2: b.AccessibleDescription = KeyBindings.Cancel.ToString(); b.Text = KeyBindings.GetKeyName(KeyBindings.Cancel); break;
                        case 3: b.AccessibleDescription = KeyBindings.ToggleAltMode.ToString(); b.Text = KeyBindings.GetKeyName(KeyBindings.ToggleAltMode); break;
                    }
                }
            }
            // If no item carries the default activation name, the previous selection stays;
            // customActivation is not changed here.
            int actIdx = cmbActivationKey.FindItem(Settings.ActivationKeyName);
            if (actIdx >= 0) cmbActivationKey.SelectedIndex = actIdx;
        }

        private int GetVirtualKeyCode(string keyName)
        {
            // Preset names map to the standard Windows virtual-key codes; Alt, Ctrl and Shift use
            // the left-side key codes. Any unknown name falls back to the Alt code.
            switch (keyName)
            {
                case "Alt": return 0xA4;
                case "Ctrl": return 0xA2;
                case "Shift": return 0xA0;
                case "F1": return 0x70; case "F2": return 0x71; case "F3": return 0x72; case "F4": return 0x73;
                case "F5": return 0x74; case "F6": return 0x75; case "F7": return 0x76; case "F8": return 0x77;
                case "F9": return 0x78; case "F10": return 0x79; case "F11": return 0x7A; case "F12": return 0x7B;
                default: return 0xA4;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Restoring here also covers a dialog disposed without being closed; the flag makes a
            // second call do nothing.
            if (disposing)
            {
                RestoreOriginalStateIfCancelled();
                DisposeSlideBitmaps();
            }
            base.Dispose(disposing);
        }

        /// <summary>Без сохранения статические настройки возвращаются к исходным.</summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            RestoreOriginalStateIfCancelled();
            base.OnFormClosed(e);
        }

        private void RestoreOriginalStateIfCancelled()
        {
            // Runs at most once, and never after a successful save.
            if (committed || originalStateRestored) return;
            originalStateRestored = true;
            originalSettings.Restore();
            originalKeyBindings.Restore();
        }

        /// <summary>Правый нижний угол клиентской области работает как ручка изменения размера.</summary>
        protected override void WndProc(ref Message m)
        {
            // After default processing, a hit test (0x84 is WM_NCHITTEST) that landed in the
            // client area (result 1, HTCLIENT) is turned into a bottom-right sizing hit inside the
            // GripSize corner, so the borderless form can be resized from there.
            base.WndProc(ref m);
            if (m.Msg == 0x84 && m.Result.ToInt32() == 1)
            {
                long lParam = m.LParam.ToInt64();
                // Screen coordinates are the low and high 16 bits of lParam. The casts to short
                // keep the sign for monitors left of or above the primary one.
                Point client = this.PointToClient(new Point((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF)));
                if (client.X >= this.ClientSize.Width - GripSize && client.Y >= this.ClientSize.Height - GripSize)
                    m.Result = (IntPtr)17; /* HTBOTTOMRIGHT */
            }
        }

        private Panel CreateDetailsPage()
        {
            GlassScrollPanel scroll = new GlassScrollPanel() { Dock = DockStyle.Fill };
            Panel inner = scroll.Content;
            int y = 15;
            // A section header takes 32 units of y, and each Bound row advances y by 38.
            AddSectionHeader(inner, "СТРЕЛКИ", 15, y);
            y += 32;
            // Each name must match a public static field of Settings, or Bound throws. The field's
            // type chooses the control, so min, max and step apply only to float and integer
            // fields; for bool, Color and string fields the ranges passed here go unused.
            Bound(inner, ref y, "ArrowWidth", "Толщина линии", 1f, 16f, 0.5f);
            Bound(inner, ref y, "ArrowHeadScale", "Размер наконечника", 2f, 12f, 0.5f);
            Bound(inner, ref y, "ArrowOutline", "Контрастная обводка", 0f, 100f, 1f);
            Bound(inner, ref y, "ArrowOutlineWidth", "Толщина обводки", 0.5f, 6f, 0.5f);
            Bound(inner, ref y, "ArrowOutlineAlpha", "Плотность обводки", 0f, 255f, 1f);
            Bound(inner, ref y, "ShadowOffset", "Смещение тени стрелки", 0f, 16f, 1f);
            Bound(inner, ref y, "ShadowAlpha", "Плотность тени", 0f, 255f, 1f);

            AddSectionHeader(inner, "ЦИФРОВЫЕ МАРКЕРЫ", 15, y);
            y += 32;
            Bound(inner, ref y, "MarkerTextColor", "Цвет цифр", 0f, 100f, 1f);
            Bound(inner, ref y, "MarkerFont", "Шрифт цифр", 0f, 100f, 1f);
            Bound(inner, ref y, "MarkerTextScale", "Размер цифры / круга", 0.25f, 0.9f, 0.05f);
            Bound(inner, ref y, "MarkerBorderWidth", "Толщина контура", 0f, 8f, 0.5f);
            Bound(inner, ref y, "MarkerOutline", "Контрастная обводка", 0f, 100f, 1f);
            Bound(inner, ref y, "MarkerOutlineWidth", "Толщина обводки", 0.5f, 6f, 0.5f);

            AddSectionHeader(inner, "ТЕКСТОВЫЕ ВЫНОСКИ", 15, y);
            y += 32;
            Bound(inner, ref y, "BubbleFont", "Шрифт выноски", 0f, 100f, 1f);
            Bound(inner, ref y, "BubbleFontSize", "Размер шрифта", 8f, 96f, 1f);
            Bound(inner, ref y, "BubbleFillColor", "Цвет фона", 0f, 100f, 1f);
            Bound(inner, ref y, "BubbleBorderColor", "Цвет контура", 0f, 100f, 1f);
            Bound(inner, ref y, "BubbleBorderWidth", "Толщина контура", 0f, 8f, 1f);
            scroll.SetupScroll();
            scroll.HookChildWheelEvents(inner);
            return scroll;
        }

        private Panel CreateBehaviorPage()
        {
            GlassScrollPanel scroll = new GlassScrollPanel() { Dock = DockStyle.Fill };
            Panel inner = scroll.Content;
            int y = 15;

            AddSectionHeader(inner, "ПОДСКАЗКИ И ЗАХВАТ", 15, y);
            y += 32;
            // Each Bound row registers its own save and reload actions; the explanatory labels
            // between rows are plain text and take no part in saving.
            Bound(inner, ref y, "HoldToCapture", "Захват по удержанию", 0f, 100f, 1f);
            inner.Controls.Add(new WindowCapture.Helpers.SmoothLabel
            {
                Text = "Выключите, чтобы клавиша работала переключателем: нажали — выбираете область, нажали ещё раз — подложка ушла.",
                Bounds = Dpi.Px(new Rectangle(15, y, 390, 48)),
                ForeColor = Theme.Muted,
                Font = AppFonts.AccentPx(11)
            });
            // Each note advances y by a fixed amount that covers its 48-unit height plus spacing.
            y += 56;

            Bound(inner, ref y, "ShowManualFields", "Поля описания в панели Word", 0f, 100f, 1f);
            Bound(inner, ref y, "ShowWordButton", "Кнопка «W» в углу редактора", 0f, 100f, 1f);
            Bound(inner, ref y, "SendMarkDetail", "Отправлять вырез из-под пометок", 0f, 100f, 1f);
            inner.Controls.Add(new WindowCapture.Helpers.SmoothLabel
            {
                Text = "Модель получает увеличенный фрагмент под рамкой. Проба 19.09 на Qwen 3.5 9B: заметной пользы нет, около 700 токенов на описание.",
                Bounds = Dpi.Px(new Rectangle(15, y, 390, 48)),
                ForeColor = Theme.Muted,
                Font = AppFonts.AccentPx(11)
            });
            y += 56;
            Bound(inner, ref y, "ShowHints", "Показывать жесты", 0f, 100f, 1f);
            // An integer up to 1000; the note below tells the user what 0 means.
            Bound(inner, ref y, "HintsFadeAfter", "Сворачивать после N снимков", 0f, 1000f, 1f);
            Label hintNote = new WindowCapture.Helpers.SmoothLabel
            {
                Text = "0 — всегда показывать подсказки. " + KeyBindings.HintsKeyName + ": в большом окне — показать / скрыть, в маленьком — список всех команд.",
                Bounds = Dpi.Px(new Rectangle(15, y, 380, 45)),
                ForeColor = Theme.Muted,
                Font = AppFonts.AccentPx(11)
            };
            inner.Controls.Add(hintNote);
            y += 54;

            Bound(inner, ref y, "EnhancedDetection", "Улучшенный поиск области", 0f, 100f, 1f);
            inner.Controls.Add(new WindowCapture.Helpers.SmoothLabel
            {
                Text = "Выключите, чтобы вернуться к прежнему алгоритму.\nРучное выделение и выбор окна остаются доступны.",
                Bounds = Dpi.Px(new Rectangle(15, y, 390, 48)),
                ForeColor = Theme.Muted,
                Font = AppFonts.AccentPx(11)
            });
            y += 62;

            AddSectionHeader(inner, "РАБОТА ПО ЗАДАНИЮ", 15, y);
            y += 32;
            // These buttons act at once through App.AssignmentManager and are not tied to Save or
            // Cancel.
            Button plan = AssignmentUi.Button("Загрузить задание / изменить план", () => App.AssignmentManager.OpenPlan(this), Dpi.Px(345), false);
            PlaceActionButton(plan, 15, y);
            inner.Controls.Add(plan);
            y += 42;
            Button resume = AssignmentUi.Button("Продолжить сохранённое задание", () => App.AssignmentManager.Resume(), Dpi.Px(345), false);
            PlaceActionButton(resume, 15, y);
            inner.Controls.Add(resume);
            y += 42;
            inner.Controls.Add(new WindowCapture.Helpers.SmoothLabel
            {
                Text = "Проверка снимков, пауза и компактный вид настраиваются в самой подсказке. Изменения плана сохраняются отдельно от этих настроек.",
                Bounds = Dpi.Px(new Rectangle(15, y, 390, 66)),
                ForeColor = Theme.Muted,
                Font = AppFonts.AccentPx(11)
            });

            scroll.SetupScroll();
            scroll.HookChildWheelEvents(inner);
            return scroll;
        }

        // Строка настройки, привязанная к статическому полю Settings по имени.
        private void Bound(Panel inner, ref int y, string name, string label, float min = 0f, float max = 100f, float step = 1f)
        {
            // An unknown name throws during dialog construction instead of silently dropping the
            // row.
            FieldInfo field = typeof(Settings).GetField(name, BindingFlags.Static | BindingFlags.Public);
            if (field == null) throw new InvalidOperationException("Настройка не найдена: " + name);
            AdditionalSettingNames.Add(name);

            var lbl = new WindowCapture.Helpers.SmoothLabel
            {
                Text = label,
                Bounds = Dpi.Px(new Rectangle(15, y + 2, 208, 29)),
                ForeColor = Theme.Muted,
                BackColor = Color.Transparent,
                Font = AppFonts.AccentPx(12)
            };
            // Measures the label text wrapped at the label's width on a screen Graphics; if it
            // needs more than the initial height, the label grows to fit.
            using (Graphics probe = Graphics.FromHwnd(IntPtr.Zero))
            {
                probe.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                int two = (int)Math.Ceiling(probe.MeasureString(label, lbl.Font, lbl.Width).Height);
                if (two > lbl.Height) lbl.Height = two;
            }
            inner.Controls.Add(lbl);

            Control field_control;
            // Control kind follows the field type: bool gives a check box, Color a color button,
            // string a font combo, float a float editor, and anything else an integer editor with
            // min and max truncated to int. Each branch registers a save action that writes the
            // control back and a load action that re-reads the field.
            if (field.FieldType == typeof(bool))
            {
                CheckBox c = AddCheckBox(inner, 230, y, (bool)field.GetValue(null));
                field_control = c;
                extraSave.Add(() => { field.SetValue(null, c.Checked); });
                extraLoad.Add(() => { c.Checked = (bool)field.GetValue(null); });
            }
            else if (field.FieldType == typeof(Color))
            {
                Button c = AddColorButton(inner, 230, y, (Color)field.GetValue(null));
                field_control = c;
                extraSave.Add(() => { field.SetValue(null, SwatchOf(c)); });
                extraLoad.Add(() => { SetSwatch(c, (Color)field.GetValue(null)); });
            }
            else if (field.FieldType == typeof(string))
            {
                DarkComboBox c = new DarkComboBox { Bounds = Dpi.Px(new Rectangle(230, y, 175, 26)), PreviewItemFonts = true };
                foreach (string font in GetSystemFonts()) c.Items.Add(font);
                Action load = () =>
                {
                    string value = (string)field.GetValue(null);
                    // A stored value missing from the font list is appended, so it stays
                    // selectable and is saved back unchanged.
                    if (c.FindItem(value) < 0) c.Items.Add(value);
                    c.SelectedIndex = c.FindItem(value);
                };
                load();
                inner.Controls.Add(c);
                field_control = c;
                extraSave.Add(() => { field.SetValue(null, c.SelectedItem); });
                extraLoad.Add(load);
            }
            else if (field.FieldType == typeof(float))
            {
                DarkFloatNumeric c = AddFloatNumeric(inner, 230, y, min, max, step, (float)field.GetValue(null));
                field_control = c;
                extraSave.Add(() => { field.SetValue(null, c.Value); });
                extraLoad.Add(() => { c.Value = (float)field.GetValue(null); });
            }
            else
            {
                // Unboxes the field value as int; the float bounds are truncated, so 0.5–6 becomes
                // 0–6.
                DarkNumeric c = AddNumeric(inner, 230, y, (int)min, (int)max, (int)field.GetValue(null));
                field_control = c;
                extraSave.Add(() => { field.SetValue(null, c.Value); });
                extraLoad.Add(() => { c.Value = (int)field.GetValue(null); });
            }
            // Name carries the Settings field name and AccessibleName the visible label.
            field_control.Name = name;
            field_control.AccessibleName = label;
            // Every bound row takes a fixed 38 units.
            y += 38;
        }

        // ---- Вкладка «Учёба»: профиль студента, папка и дисциплины ----
        internal GlassScrollPanel StudyPage { get { return studyPage; } }
        /// <summary>
        /// Internal accessors give other code in the assembly the study controls and the working
        /// course list.
        /// </summary>
        internal DarkTextField[] StudyProfileFields { get { return studyProfile; } }
        internal DarkTextField StudyRootField { get { return studyRoot; } }
        internal CheckBox StudyShellMenuBox { get { return studyShellMenu; } }
        internal List<Course> StudyCourses { get { return studyCourses; } }

        /// <summary>
        /// The book as loaded when the page was built. CourseEditor receives it, but SaveStudy
        /// reloads a fresh copy before writing.
        /// </summary>
        private CourseBook studyBook;
        private DarkTextField[] studyProfile;
        private DarkTextField studyRoot;
        /// <summary>
        /// SaveStudy compares this value and the profile and root originals below against the
        /// current controls to decide what changed.
        /// </summary>
        private bool studyMenuOriginal;
        private CheckBox studyShellMenu;
        private GlassScrollPanel studyPage;
        private Panel studyList;
        /// <summary>
        /// Working list shown on the page. Edits replace entries here, and they reach disk only
        /// through SaveStudy.
        /// </summary>
        private readonly List<Course> studyCourses = new List<Course>();
        /// <summary>
        /// Ids removed during this session; SaveStudy applies them to the reloaded book before the
        /// touched courses.
        /// </summary>
        private readonly HashSet<string> studyRemoved = new HashSet<string>();
        /// <summary>
        /// Ids added or edited during this session; only these courses are written into the
        /// reloaded book.
        /// </summary>
        private readonly HashSet<string> studyTouched = new HashSet<string>();
        /// <summary>
        /// Trimmed profile values at build time, in the order last name, first name, middle name,
        /// group.
        /// </summary>
        private readonly string[] studyProfileOriginal = new string[4];
        private string studyRootOriginal = "";

        private Panel CreateStudyPage()
        {
            // Loaded once at build time; edits go to the copied list, not to the book.
            studyBook = CourseStore.Load();
            studyCourses.AddRange(studyBook.Courses);
            // NoResetTag turns off section reset for this page.
            GlassScrollPanel scroll = new GlassScrollPanel { Dock = DockStyle.Fill, Tag = NoResetTag };
            studyPage = scroll;
            Panel inner = scroll.Content;
            int y = 15;
            AddSectionHeader(inner, "ПРОФИЛЬ СТУДЕНТА", 15, y);
            y += 32;
            y = StudyNote(inner, y, "Вводится один раз на все работы: из него собираются титул и имя файла при сдаче.");
            string[] labels = { "Фамилия", "Имя", "Отчество", "Группа" };
            string[] values = { studyBook.Profile.LastName, studyBook.Profile.FirstName, studyBook.Profile.MiddleName, studyBook.Profile.Group };
            studyProfile = new DarkTextField[4];
            // Index i links the label, the field and SaveStudy's profile assignment: 0 is last
            // name, 1 first name, 2 middle name, 3 group.
            for (int i = 0; i < 4; i++)
            {
                AddLabel(inner, labels[i] + ":", 15, y);
                DarkTextField box = new DarkTextField { Bounds = Dpi.Px(new Rectangle(225, y, 180, 26)), MaxLength = 60, AccessibleName = labels[i] };
                box.Text = values[i] ?? "";
                inner.Controls.Add(box);
                studyProfile[i] = box;
                // Stored trimmed, so changes that only add or remove surrounding spaces do not
                // count.
                studyProfileOriginal[i] = box.Text.Trim();
                y += 34;
            }

            y += 6;
            AddSectionHeader(inner, "ПАПКА УЧЁБЫ", 15, y);
            y += 32;
            studyRoot = new DarkTextField { Bounds = Dpi.Px(new Rectangle(15, y, 300, 26)), MaxLength = 200, AccessibleName = "Папка учёбы" };
            // An unset root shows the default path, and SaveStudy stores null again if the field
            // still equals it.
            studyRoot.Text = string.IsNullOrWhiteSpace(studyBook.RootFolder) ? CourseStore.DefaultRoot : studyBook.RootFolder;
            studyRootOriginal = studyRoot.Text.Trim();
            inner.Controls.Add(studyRoot);
            Button browse = AssignmentUi.FitButton("Выбрать…", () => BrowseStudyRoot(), false);
            // The browse button is right-aligned at logical 405, and the text field is shrunk to
            // end 8 px before it. browse.Width is already in pixels, so only 405 goes through
            // Dpi.Px.
            browse.Location = new Point(Dpi.Px(405) - browse.Width, Dpi.Px(y - 3));
            inner.Controls.Add(browse);
            studyRoot.Width = browse.Left - Dpi.Px(8) - studyRoot.Left;
            y += 36;
            y = StudyNote(inner, y, "Здесь заводятся папки дисциплин. По умолчанию — Документы\\Учёба.");

            Label sm = new WindowCapture.Helpers.SmoothLabel
            {
                Text = "Пункт «Новая работа» в меню папок Проводника",
                Bounds = Dpi.Px(new Rectangle(15, y + 2, 208, 29)),
                ForeColor = Theme.Muted,
                BackColor = Color.Transparent,
                Font = AppFonts.AccentPx(12)
            };
            using (Graphics probe = Graphics.FromHwnd(IntPtr.Zero))
            {
                probe.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                int two = (int)Math.Ceiling(probe.MeasureString(sm.Text, sm.Font, sm.Width).Height);
                if (two > sm.Height) sm.Height = two;
            }
            inner.Controls.Add(sm);
            // Starts checked when the book asks for the menu or the menu is already installed.
            studyShellMenu = AddCheckBox(inner, 230, y, studyBook.ShellMenu || App.ShellMenu.IsInstalled);
            studyShellMenu.AccessibleName = sm.Text;
            studyMenuOriginal = studyShellMenu.Checked;
            // y is logical, so the label's pixel height plus 8 px is divided by Dpi.UiScale before
            // it is compared with the 38-unit minimum.
            y += Math.Max(38, (int)Math.Ceiling((sm.Height + Dpi.Px(8)) / Dpi.UiScale));
            y = StudyNote(inner, y, "Щелчок правой кнопкой в папке → «Новая работа Autoformat». В Windows 11 пункт — в «Показать дополнительные параметры». Права администратора не нужны.");

            AddSectionHeader(inner, "ДИСЦИПЛИНЫ", 15, y);
            y += 32;
            // Course rows live in their own panel, so RebuildStudyList can clear and refill them
            // without touching the rest of the page.
            studyList = new Panel { Location = Dpi.Px(new Point(0, y)), Width = Dpi.Px(410), BackColor = inner.BackColor };
            inner.Controls.Add(studyList);
            RebuildStudyList();

            scroll.SetupScroll();
            scroll.HookChildWheelEvents(inner);
            return scroll;
        }

        private int StudyNote(Control inner, int y, string text)
        {
            // Measures the wrapped text at the label's width and sets the height to fit plus 4 px.
            // It returns the next logical y, converting the pixel height back through Dpi.UiScale
            // and adding 10.
            Label note = new WindowCapture.Helpers.SmoothLabel { Text = text, ForeColor = Theme.Muted, BackColor = Color.Transparent, Font = AppFonts.AccentPx(11) };
            note.Bounds = Dpi.Px(new Rectangle(15, y, 390, 20));
            using (Graphics probe = Graphics.FromHwnd(IntPtr.Zero))
            {
                probe.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                note.Height = (int)Math.Ceiling(probe.MeasureString(text, note.Font, note.Width).Height) + Dpi.Px(4);
            }
            inner.Controls.Add(note);
            return y + (int)Math.Ceiling(note.Height / Dpi.UiScale) + 10;
        }

        private void RebuildStudyList()
        {
            if (studyList == null) return;
            studyList.SuspendLayout();
            // ToArray copies the collection first, because removing controls while enumerating
            // Controls would change it. Old rows are disposed as well as removed.
            foreach (Control c in studyList.Controls.Cast<Control>().ToArray())
            {
                studyList.Controls.Remove(c);
                c.Dispose();
            }
            // Inside this panel, positions are in pixels: width and padding are scaled here,
            // unlike the logical page coordinates elsewhere.
            int y = 0, width = Dpi.Px(405), pad = Dpi.Px(15);

            if (studyCourses.Count == 0)
            {
                Label empty = new WindowCapture.Helpers.SmoothLabel
                {
                    Text = "Дисциплин пока нет. Добавьте — и новая работа по ней сама получит папку, методичку и титул.",
                    ForeColor = Theme.Muted,
                    BackColor = Color.Transparent,
                    Font = AppFonts.AccentPx(11)
                };
                using (Font f = AppFonts.AccentPx(11))
                    empty.SetBounds(pad, y, width - pad, NewWorkForm.TextHeight(empty.Text, f, width - pad));
                studyList.Controls.Add(empty);
                y = empty.Bottom + Dpi.Px(10);
            }

            foreach (Course c in studyCourses)
            {
                // A local copy, so each row's buttons close over their own course.
                Course current = c;
                Button del = AssignmentUi.FitButton("Удалить", () => RemoveStudyCourse(current), false);
                Button edit = AssignmentUi.FitButton("Изменить", () => EditStudyCourse(current), false);
                // Delete sits at the right edge, with edit 6 px to its left; the name takes the
                // remaining width and is at least 28 px tall.
                del.Location = new Point(width - del.Width, y);
                edit.Location = new Point(del.Left - Dpi.Px(6) - edit.Width, y);

                string info = NewWorkForm.CourseTitle(current) + (string.IsNullOrWhiteSpace(current.Teacher) ? "" : "\n" + current.Teacher.Trim());
                Label name = new WindowCapture.Helpers.SmoothLabel
                {
                    Text = info,
                    ForeColor = Theme.Text,
                    BackColor = Color.Transparent,
                    Font = AppFonts.AccentPx(11),
                    AccessibleName = current.Name
                };
                int nameWidth = edit.Left - Dpi.Px(8) - pad;
                using (Font f = AppFonts.AccentPx(11))
                    name.SetBounds(pad, y + Dpi.Px(2), nameWidth, Math.Max(Dpi.Px(28), NewWorkForm.TextHeight(info, f, nameWidth)));
                studyList.Controls.Add(name);
                studyList.Controls.Add(edit);
                studyList.Controls.Add(del);
                // The next row starts below the taller of the name and the buttons.
                y = Math.Max(name.Bottom, edit.Bottom) + Dpi.Px(8);
            }

            Button add = AssignmentUi.FitButton("Добавить дисциплину", () => EditStudyCourse(null), false);
            add.Location = new Point(pad, y + Dpi.Px(2));
            studyList.Controls.Add(add);
            // The panel height follows its content so the scroll panel can compute its range.
            studyList.Height = add.Bottom + Dpi.Px(4);

            AppFonts.ApplyAccent(studyList);
            studyList.ResumeLayout();
            // New rows need wheel hooks and a fresh scroll range. studyPage is still null during
            // the first build, when CreateStudyPage does this itself.
            if (studyPage != null)
            {
                studyPage.HookChildWheelEvents(studyList);
                studyPage.SetupScroll();
            }
        }

        private void EditStudyCourse(Course course)
        {
            // CourseEditor returns null on cancel; a null course means adding a new one.
            Course edited = CourseEditor.Edit(this, studyBook, course);
            if (edited == null) return;
            // An edited course replaces the original at its position in the list; a new one is
            // appended.
            int at = course == null ? -1 : studyCourses.IndexOf(course);
            if (at >= 0) studyCourses[at] = edited; else studyCourses.Add(edited);
            // Marked by id so that SaveStudy writes it.
            studyTouched.Add(edited.Id);
            App.PerformanceLogger.Event("дисциплины", "{0} «{1}» ({2}) — запишется по «Сохранить»",
                course == null ? "добавлена" : "изменена", edited.Name, edited.Short);
            RebuildStudyList();
        }

        private void RemoveStudyCourse(Course course)
        {
            if (!DarkDialog.Ask(this, "Дисциплина", "Убрать дисциплину «" + course.Name + "» из списка?\n\nПапка с работами и сами работы останутся на месте — пропадёт только карточка.", "Убрать", "Оставить")) return;
            // Dropped from the touched set, so SaveStudy does not add it back after removing it.
            studyCourses.Remove(course);
            studyTouched.Remove(course.Id);
            studyRemoved.Add(course.Id);
            App.PerformanceLogger.Event("дисциплины", "убрана «{0}» — запишется по «Сохранить»", course.Name);
            RebuildStudyList();
        }

        private void BrowseStudyRoot()
        {
            try
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Папка, где будут лежать папки дисциплин", ShowNewFolderButton = true })
                {
                    string current = studyRoot.Text.Trim();
                    // Starts at the typed path if it exists, otherwise at the user's Documents
                    // folder.
                    dialog.SelectedPath = Directory.Exists(current) ? current : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    if (dialog.ShowDialog(this) == DialogResult.OK) studyRoot.Text = dialog.SelectedPath;
                }
            }
            catch (Exception ex)
            {
                // Errors from the folder dialog are logged and otherwise ignored.
                App.PerformanceLogger.Error("дисциплины", "выбор папки учёбы", ex);
            }
        }

        private bool SaveStudy()
        {
            // If the page was never built, there is nothing to save.
            if (studyProfile == null) return true;
            string root = (studyRoot.Text ?? "").Trim();

            if (root.Length > 0)
            {
                bool valid;
                // A root is valid when it is rooted and longer than 3 characters after
                // normalization, so «C:\» alone is refused and «D:\Учёба» passes. Any exception
                // from path parsing counts as invalid. An empty field skips the check and means
                // the default.
                try { valid = Path.IsPathRooted(root) && Path.GetFullPath(root).Length > 3; }
                catch (Exception) { valid = false; }
                if (!valid)
                {
                    App.PerformanceLogger.Event("настройки", "учёба: неверная папка «{0}»", root);
                    // The study tab is brought into view before the message appears.
                    ShowTab(Array.IndexOf(tabNames, "Учёба"));
                    DarkDialog.Say(this, "Настройки", "Папка учёбы — полный путь, например D:\\Учёба. Или оставьте поле пустым — будет Документы\\Учёба.", null);
                    return false;
                }
            }

            // Reloads from disk and applies only this session's changes, instead of writing back
            // the book loaded at build time.
            CourseBook book = CourseStore.Load();
            StudentProfile profile = book.Profile;
            bool changed = studyRemoved.Count > 0 || studyTouched.Count > 0;

            for (int i = 0; i < 4; i++)
            {
                string now = studyProfile[i].Text.Trim();
                // Only fields that differ from their trimmed originals overwrite the profile.
                if (now == studyProfileOriginal[i]) continue;
                changed = true;
                if (i == 0) profile.LastName = now;
                else if (i == 1) profile.FirstName = now;
                else if (i == 2) profile.MiddleName = now;
                else profile.Group = now;
            }

            if (root != studyRootOriginal)
            {
                changed = true;
                // An empty root, or one equal to the default ignoring trailing backslashes and
                // case, is stored as null.
                book.RootFolder = root.Length == 0 || string.Equals(root.TrimEnd('\\'), CourseStore.DefaultRoot, StringComparison.OrdinalIgnoreCase) ? null : root;
            }

            // Removals go first; touched courses then replace by id or are appended.
            foreach (string id in studyRemoved) book.Courses.RemoveAll(c => c.Id == id);

            foreach (Course c in studyCourses)
            {
                if (!studyTouched.Contains(c.Id)) continue;
                int at = book.Courses.FindIndex(x => x.Id == c.Id);
                if (at >= 0) book.Courses[at] = c; else book.Courses.Add(c);
            }

            bool menu = studyShellMenu.Checked;
            bool menuChanged = menu != studyMenuOriginal;
            if (menuChanged) { changed = true; book.ShellMenu = menu; }

            // When nothing changed, nothing is written.
            if (!changed)
            {
                App.PerformanceLogger.Event("настройки", "учёба не менялась — courses.json не переписываю");
                return true;
            }

            // The Explorer menu is changed only after the book has been written. A failed enable
            // shows a message but still counts as a successful save.
            if (!CourseStore.Save(book))
            {
                DarkDialog.Say(this, "Настройки", "Профиль и дисциплины сохранить не удалось. Проверьте доступ к папке настроек и повторите сохранение.", null);
                return false;
            }

            string exe = Application.ExecutablePath;
            if (menuChanged && menu)
            {
                if (!App.ShellMenu.Enable(exe))
                    DarkDialog.Say(this, "Настройки", "Настройки сохранены, но пункт в меню Проводника поставить не удалось. Подробности — в журнале программы.", null);
            }
            else if (menuChanged && App.ShellMenu.IsInstalled) App.ShellMenu.Disable();

            App.PerformanceLogger.Event("настройки", "учёба сохранена: дисциплин {0}, профиль {1}, пункт Проводника {2}",
                book.Courses.Count, book.Profile.IsEmpty ? "пуст" : "есть", book.ShellMenu ? "включён" : "выключен");
            return true;
        }

        private sealed class SlidePanel : Panel
        {
            /// <summary>
            /// Opaque with full user painting, so WinForms skips the background erase;
            /// TabSlide_Paint covers every pixel from the snapshots.
            /// </summary>
            public SlidePanel() { SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        }

        /// <summary>Снимок публичных статических полей типа для последующего восстановления.</summary>
        private sealed class StaticStateSnapshot
        {
            /// <summary>
            /// Keyed by FieldInfo, so Restore writes each field back through reflection.
            /// </summary>
            private readonly Dictionary<FieldInfo, object> values = new Dictionary<FieldInfo, object>();
            public StaticStateSnapshot(Type type)
            {
                // Public static fields only. Readonly fields are skipped because they cannot be
                // set, and «Locked» is excluded by name.
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public))
                {
                    // readonly-поля не записываются; Locked — служебное поле Settings
                    if (field.IsInitOnly || field.Name == "Locked") continue;
                    // For a reference-type field the stored value is the reference itself, so
                    // Restore undoes reassignments but not changes made inside that object.
                    values[field] = field.GetValue(null);
                }
            }
            /// <summary>
            /// Writes back every captured field, including fields no control in the dialog edits.
            /// </summary>
            public void Restore() { foreach (KeyValuePair<FieldInfo, object> item in values) item.Key.SetValue(null, item.Value); }
        }

        /// <summary>Своё сочетание клавиши вызова, выбранное в диалоге; записывается при сохранении.</summary>
        private sealed class ActivationChoice
        {
            /// <summary>
            /// Modifiers uses the bit mask built in PickActivationCombination (Alt 1, Ctrl 2, Shift
            /// 4). Key is the captured key's integer value, or the saved key code when loaded from
            /// Settings.
            /// </summary>
            public readonly int Modifiers, Key;
            public readonly string Name;
            public ActivationChoice(int modifiers, int key, string name) { Modifiers = modifiers; Key = key; Name = name; }
        }
    }
}
