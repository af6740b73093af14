using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Detection;
using WindowCapture.Effects;
using WindowCapture.Helpers;
using WindowCapture.Models;

namespace WindowCapture.UI {
    /// <summary>
    /// The editor window: its state, the two ways it opens (a screen capture, an image file),
    /// layout of the viewport and the insert panel, keys, zoom fitting, the panel slide, and how it
    /// leaves (close, flight to the insert point, history).
    /// </summary>
    public partial class EditorForm {
        // --- Window messages and hit-test answers handled in WndProc ---
        private const int WM_ERASEBKGND = 0x0014;
        private const int WM_GETMINMAXINFO = 0x0024;
        private const int WM_NCCALCSIZE = 0x0083;
        private const int WM_NCHITTEST = 0x0084;
        private const int WM_NCACTIVATE = 0x0086;
        private const int HTRIGHT = 11;
        private const int HTTOP = 12;
        private const int HTTOPLEFT = 13;
        private const int HTTOPRIGHT = 14;
        private const int HTBOTTOM = 15;
        private const int HTBOTTOMRIGHT = 17;

        // --- Keys of the canvas motion (EditorMotion) for the painted UI ---
        private const int HintsKey = 1;
        private const int HintPillKey = 2;
        private const int HintsHoverKey = 3;
        private const int ZoomBoxKey = 4;
        private const int NameBoxKey = 5;
        private const int VolumeKey = 6;
        /// <summary>Hover glide of the five glass buttons, in button order.</summary>
        private static readonly int[] ButtonKeys = { 10, 11, 12, 13, 14 };

        private const int HintsInMs = 220;
        private const int HintsOutMs = 180;
        private const int HintsHoverMs = 160;
        private const int ZoomFadeDelayMs = 900;
        /// <summary>Fade of the zoom box; ExportToWord also takes it as the minimum window height with the panel (Dpi.Px).</summary>
        private const int ZoomFadeDurationMs = 420;
        private const int MaximizeMs = 280;
        private const int SlideMs = 440;
        private const int SpaceHoldMs = 380;
        /// <summary>Free space around the picture when it is fitted into the window, px at 96 DPI.</summary>
        private const int ImageMargin = 32;

        // Glass buttons (settings, Word, minimize, maximize, close) in the top-right corner.
        private static int HoverBtnW { get { return Dpi.Px(34); } }
        private static int HoverBtnH { get { return Dpi.Px(30); } }
        private static int HoverBtnGap { get { return Dpi.Px(6); } }
        private static float GlowFullRadius { get { return Dpi.Px(16); } }
        private static float GlowMaxRadius { get { return Dpi.Px(120); } }
        private float[] hoverBtnGlow;
        private bool[] hoverBtnHovered;
        private Action[] hoverBtnActions;
        private Timer glassLeaveTimer;
        private Point lastCursorClientPt;

        /// <summary>Editors open in this process, oldest first.</summary>
        private static readonly List<EditorForm> openEditors = new List<EditorForm>();
        /// <summary>Another editor was already open when this one appeared.</summary>
        private bool openedOverAnother;

        // --- The shot ---
        /// <summary>The picture being edited; image coordinates start at its top-left corner.</summary>
        private Bitmap captured;
        /// <summary>The shot blurred and dimmed: what frames leave around themselves.</summary>
        private Bitmap blurredBitmap;
        /// <summary>Window backdrop for the Direct2D surface; none is built for now.</summary>
        private Bitmap backdrop;
        private Bitmap backdropTinted;
        /// <summary>Outline of the selection in image coordinates; null for a plain file.</summary>
        private GraphicsPath clipPath;
        /// <summary>Where the shot stood on the frozen screen (capture coordinates) and its size.</summary>
        private Rectangle bounds;
        private Rectangle cropRect;
        private Rectangle autoDetectedRect;
        private bool altPressed;
        private Detector editorDetector;
        private int assignmentCaptureContext = -1;
        private readonly DateTime openedAt = DateTime.Now;
        /// <summary>Id of this shot: its history folder and the tag of its picture in Word.</summary>
        private readonly string shotId = SnapshotHistory.NewId();
        private bool remembered;

        // --- Viewer mode (an image file) ---
        private bool viewerMode;
        private string viewerFile;
        private bool isVideoFile;
        private bool isAudioFile;
        private Dictionary<string, Image> imageCache = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        private bool imageCacheClosed;
        private int preloadGeneration;
        private Timer delayedNameTimer;
        private Timer fileNameFadeTimer;
        private Rectangle lastNameBox;
        private float fileNameAlpha { get { return canvas == null ? 0f : canvas.Motion.Value(NameBoxKey, 0f); } }

        // --- Player of a media file (the script bridge of an embedded player reaches these) ---
        private Control videoOverlay;
        private Timer videoUpdateTimer;
        private Timer videoControlsFadeTimer;
        private float videoVolume = 1f;
        private bool videoPaused;
        private int rmbSeekFrom = -1, rmbSeekAt;

        // --- Controls ---
        private DoubleBufferedPanel scrollContainer;
        private AnnotationCanvas canvas;
        private InsertPanel insertPanel;
        private D2DRenderer d2d;
        private int d2dRecoveries;

        // --- Zoom ---
        private float zoomLevel = 1f;
        private float targetZoom = 1f;
        private float zoomMin = 0.1f;
        private float zoomMax = 8f;
        private Point zoomMousePos;
        private Timer zoomTimer;
        private long zoomFrameTicks;
        private bool zoomStepPosted;
        private Timer zoomFadeTimer;
        private DateTime zoomLastChangeTime;
        private Rectangle lastZoomBox;
        private float zoomIndicatorAlpha { get { return canvas == null ? 0f : canvas.Motion.Value(ZoomBoxKey, 0f); } }
        /// <summary>Zoom last set by FitToWindow; the picture stays fitted through resizes while it is unchanged.</summary>
        private float fitZoom = -1f;
        private Size lastLayoutSize;
        private float canvasDrawX, canvasDrawY, canvasDrawScale = 1f;

        // --- Resize and maximize animation ---
        private PointF? animImageCenter;
        private bool boundsAnimating;
        private bool maximizeAnimating;
        private Rectangle boundsBeforeMaximize;
        /// <summary>The last toggle maximized the window (read with its bounds where the system keeps no state).</summary>
        private bool maximizedInPlace;
        private PointF boundsFraction;
        /// <summary>Diagnostics: each window frame of the resize animation, in screen coordinates.</summary>
        internal static Action<Rectangle> DiagBoundsFrame;

        // --- Hints ---
        private bool hintsForced;
        private bool hintsHiddenByUser;
        private Bitmap hintsCache;
        private Rectangle hintsCacheRect;
        private Size hintsCacheFor;
        private bool hintsCacheCompact;
        private string hintsCacheKeys;
        private Rectangle lastHintsBounds;
        private bool helpDialogOpen;

        // --- Insert panel ---
        private bool wordDialogOpen;
        private bool panelZoomSaved;
        private float zoomBeforePanel;
        /// <summary>How much of the insert panel shows at the right edge, px.</summary>
        private int panelShown;
        private bool panelSliding;
        private bool fittedBeforePanel;
        /// <summary>Diagnostics: moments of the frames of the last panel slide, ms from its start.</summary>
        internal List<double> PanelSlideFrames = new List<double>();
        /// <summary>Diagnostics: when set, each slide frame adds a line "выезд: видно N px, масштаб S".</summary>
        internal static StringBuilder PanelSlideTrace;

        // --- Quick insert, keys, lifetime ---
        private bool quickAIInProgress;
        private QuickAiRequest quickAiRequest;
        private bool spaceHeld;
        private Timer spaceHoldTimer;
        private Point place;
        private bool closingNow;
        /// <summary>The window has left (flown away or closed); late callbacks leave it alone.</summary>
        internal bool Dead;
        /// <summary>Set by the arrival before Show: Direct2D comes up only in StartDirect2D.</summary>
        internal bool DeferDirect2D;
        /// <summary>The window arrives as the finished result: the arrival takes the canvas's final art.</summary>
        internal bool ArrivesAsResult;
        /// <summary>Id of the series step this editor edits; null outside a series.</summary>
        internal string SeriesId;

        /// <summary>The undo list is the canvas's own.</summary>
        private List<UndoAction> undoStack { get { return canvas.UndoStack; } }

        // --- What other parts read ---
        internal Bitmap CapturedImage { get { return captured; } }
        internal Bitmap BlurredImage { get { return blurredBitmap; } }
        internal Rectangle CropRect { get { return cropRect; } }
        internal Rectangle AutoDetectedRect { get { return autoDetectedRect; } }
        internal bool AltMode { get { return altPressed; } }
        internal float ZoomLevel { get { return zoomLevel; } }
        internal AnnotationCanvas DiagnosticsCanvas { get { return canvas; } }
        internal InsertPanel DiagnosticsInsertPanel { get { return insertPanel; } }
        internal InsertPanel DiagnosticsPanel { get { return insertPanel; } }

        /// <summary>The edited result cropped to its frame; the caller owns it (null for an empty crop).</summary>
        internal Bitmap ResultImage() { return GetCroppedCompositeImage(); }

        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".ico" };

        /// <summary>The formats the viewer opens: PNG, JPEG, BMP, GIF, TIFF and ICO, by extension.</summary>
        internal static bool IsSupportedImageFile(string file) {
            if (string.IsNullOrEmpty(file)) return false;
            string ext = Path.GetExtension(file).ToLowerInvariant();
            return Array.IndexOf(ImageExtensions, ext) >= 0;
        }

        /// <summary>
        /// Opens a shot: <paramref name="screen"/> is the frozen screen, <paramref name="selection"/>
        /// the chosen outline in its coordinates. The part under the outline's bounds is copied
        /// (outside the outline it stays transparent), so the caller may dispose both afterwards.
        /// </summary>
        internal EditorForm(Bitmap screen, GraphicsPath selection) : this() {
            try { OpenShot(screen, selection); }
            catch { Abandon(); throw; }
        }

        private void OpenShot(Bitmap screen, GraphicsPath selection) {
            if (screen == null) throw new ArgumentNullException("screen");
            if (selection == null) throw new ArgumentNullException("selection");
            RectangleF sb = selection.GetBounds();
            Rectangle sel = Rectangle.FromLTRB((int)Math.Floor(sb.Left), (int)Math.Floor(sb.Top), (int)Math.Ceiling(sb.Right), (int)Math.Ceiling(sb.Bottom));
            sel.Intersect(new Rectangle(Point.Empty, screen.Size));
            if (sel.Width <= 0 || sel.Height <= 0) throw new ArgumentException("Выделенная область пуста или лежит вне снимка экрана.");

            clipPath = (GraphicsPath)selection.Clone();
            using (Matrix shift = new Matrix()) { shift.Translate(-sel.X, -sel.Y); clipPath.Transform(shift); }
            captured = new Bitmap(sel.Width, sel.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(captured)) {
                g.Clear(Color.Transparent);
                g.CompositingMode = CompositingMode.SourceCopy;
                // A rectangular outline covers every pixel; any other shape (a window with round
                // corners, joined regions) leaves the rest transparent.
                if (!IsRectangle(clipPath, sel.Size)) g.SetClip(clipPath);
                g.DrawImage(screen, new Rectangle(0, 0, sel.Width, sel.Height), sel, GraphicsUnit.Pixel);
            }
            bounds = sel;
            cropRect = new Rectangle(0, 0, sel.Width, sel.Height);
            assignmentCaptureContext = AssignmentManager.CaptureContext;
            TakeShot();
            PerformanceLogger.Event("редактор", "снимок {0}x{1} открыт", sel.Width, sel.Height);
        }

        /// <summary>
        /// Opens an image file for viewing and editing. A damaged or mislabeled image throws, so
        /// the caller can tell the user.
        /// </summary>
        internal EditorForm(string source) : this() {
            try { OpenFile(source); }
            catch { Abandon(); throw; }
        }

        private void OpenFile(string source) {
            if (string.IsNullOrEmpty(source)) throw new ArgumentNullException("source");
            string full = Path.GetFullPath(source);
            viewerMode = true;
            viewerFile = full;
            captured = LoadImageFile(full);
            bounds = new Rectangle(0, 0, captured.Width, captured.Height);
            cropRect = bounds;
            Text = Path.GetFileName(full) + " — Autoformat";
            TakeShot();
            PerformanceLogger.Event("редактор", "файл {0}: {1}x{2}", Path.GetFileName(full), captured.Width, captured.Height);
        }

        /// <summary>The window itself: viewport with the canvas, the hidden insert panel, timers and keys.</summary>
        private EditorForm() {
            SuspendLayout();
            Text = "Autoformat";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = true;
            KeyPreview = true;
            DoubleBuffered = true;
            BackColor = AnnotationCanvas.EditorBack;
            MinimumSize = DefaultMinimum;
            AppIcon.Apply(this);

            scrollContainer = new DoubleBufferedPanel { BackColor = AnnotationCanvas.EditorBack, Location = Point.Empty, Margin = Padding.Empty };
            insertPanel = new InsertPanel { Visible = false, Width = InsertPanel.PanelWidth };
            Controls.Add(scrollContainer);
            Controls.Add(insertPanel);

            zoomTimer = new Timer { Interval = 15 };
            zoomTimer.Tick += ZoomTimer_Tick;
            zoomFadeTimer = new Timer { Interval = ZoomFadeDelayMs };
            zoomFadeTimer.Tick += ZoomFadeTimer_Tick;
            spaceHoldTimer = new Timer { Interval = SpaceHoldMs };
            spaceHoldTimer.Tick += SpaceHoldTimer_Tick;
            InitGlassButtons();

            // The viewport answers for the glass buttons wherever the canvas leaves it uncovered.
            scrollContainer.MouseMove += (s, e) => UpdateGlassButtons(e.Location);
            scrollContainer.MouseLeave += (s, e) => { if (glassLeaveTimer != null && !glassLeaveTimer.Enabled) glassLeaveTimer.Start(); };
            scrollContainer.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) TryClickGlassButton(e.Location); };

            KeyDown += EditorForm_KeyDown;
            KeyUp += EditorForm_KeyUp;
            HandleCreated += delegate { ApplyRoundedCorners(); };
            Shown += delegate { OnFirstShown(); };
            Deactivate += delegate { if (altPressed) EndAltDetection(); spaceHeld = false; spaceHoldTimer.Stop(); ClearGlassButtonGlow(); };

            openedOverAnother = openEditors.Exists(e => !e.IsDisposed && e.Visible);
            openEditors.Add(this);
            ResumeLayout(false);
        }

        private static Size DefaultMinimum { get { return Dpi.Px(new Size(360, 240)); } }

        /// <summary>
        /// Common end of both constructors once the shot is in place: the canvas takes it, the
        /// background outside frames is built and the window finds its size and place.
        /// </summary>
        private void TakeShot() {
            canvas = new AnnotationCanvas(this) { Location = Point.Empty };
            // The canvas pans by itself (middle drag); the editor keeps the same placement.
            canvas.ViewportChanged += delegate { canvasDrawX = canvas.DrawX; canvasDrawY = canvas.DrawY; };
            scrollContainer.Controls.Add(canvas);
            CreateBlurredBitmap();
            PlaceWindow();
        }

        /// <summary>A constructor that fails after the window was built gives its slot back.</summary>
        private void Abandon() {
            openEditors.Remove(this);
            try { Dispose(); } catch (Exception ex) { PerformanceLogger.Error("редактор", "освобождение несостоявшегося окна", ex); }
        }

        /// <summary>
        /// Reads an image file into a 32-bit bitmap that owns its pixels, so the file is not held
        /// open. Icons are read through Icon, which picks their largest image.
        /// </summary>
        private static Bitmap LoadImageFile(string path) {
            byte[] data = File.ReadAllBytes(path);
            using (MemoryStream stream = new MemoryStream(data)) {
                if (string.Equals(Path.GetExtension(path), ".ico", StringComparison.OrdinalIgnoreCase)) {
                    try {
                        using (Icon icon = new Icon(stream, 256, 256))
                        using (Bitmap bmp = icon.ToBitmap()) return BitmapHelper.Clone32(bmp);
                    } catch (ArgumentException) { stream.Position = 0; }
                }
                using (Image image = Image.FromStream(stream, false, true)) {
                    if (image.Width <= 0 || image.Height <= 0) throw new InvalidDataException("Изображение без размеров.");
                    return BitmapHelper.Clone32(image);
                }
            }
        }

        private static bool IsRectangle(GraphicsPath path, Size size) {
            if (path == null) return true;
            RectangleF b = path.GetBounds();
            if (b.X > 0.5f || b.Y > 0.5f || Math.Abs(b.Width - size.Width) > 0.5f || Math.Abs(b.Height - size.Height) > 0.5f) return false;
            // Four corner points (a closed rectangle) are the only shape that fills its bounds.
            return path.PointCount == 4 || path.PointCount == 5;
        }

        /// <summary>
        /// First size and place: the picture fitted into the working area with a margin (or at
        /// 100 % when fitting is off), the window centred on the working area.
        /// </summary>
        private void PlaceWindow() {
            Rectangle area = ScreenGeometry.ActiveWorkingArea;
            int margin = Dpi.Px(ImageMargin);
            float zoom = Settings.AutoFitToWindow ? FitZoomFor(area.Size) : 1f;
            // The zoom is in place before the bounds, so the layout they cause already draws at it.
            zoomMin = Math.Min(0.1f, zoom);
            zoomLevel = targetZoom = canvasDrawScale = zoom;
            fitZoom = Settings.AutoFitToWindow ? zoom : -1f;
            Size min = Dpi.Px(new Size(520, 360));
            Size size = new Size(
                Math.Min(area.Width, Math.Max(min.Width, (int)Math.Round(bounds.Width * zoom) + margin * 2)),
                Math.Min(area.Height, Math.Max(min.Height, (int)Math.Round(bounds.Height * zoom) + margin * 2)));
            lastLayoutSize = Size.Empty;
            Bounds = new Rectangle(area.X + (area.Width - size.Width) / 2, area.Y + (area.Height - size.Height) / 2, size.Width, size.Height);
            place = Location;
        }

        /// <summary>The zoom at which the whole picture fits a viewport of this size, never above 100 %.</summary>
        private float FitZoomFor(Size viewport) {
            if (bounds.Width <= 0 || bounds.Height <= 0) return 1f;
            int margin = Dpi.Px(ImageMargin);
            float fx = (viewport.Width - margin * 2) / (float)bounds.Width;
            float fy = (viewport.Height - margin * 2) / (float)bounds.Height;
            return Math.Max(0.02f, Math.Min(1f, Math.Min(fx, fy)));
        }

        private void OnFirstShown() {
            if (IsDisposed) return;
            if (!DeferDirect2D) InitializeDirect2D();
            if (viewerMode) ShowFileName();
            if (canvas != null && canvas.CanFocus) canvas.Focus();
        }

        // ── Layout ──

        protected override void OnLayout(LayoutEventArgs levent) {
            base.OnLayout(levent);
            LayoutEditor();
        }

        /// <summary>
        /// The viewport takes the client area left of the shown part of the insert panel (never
        /// narrower than 300 px beside it); the canvas covers the viewport.
        /// A new viewport size keeps a fitted picture fitted and centres any other.
        /// </summary>
        private void LayoutEditor() {
            if (scrollContainer == null || canvas == null || IsDisposed) return;
            Size client = ClientSize;
            int shown = insertPanel != null && insertPanel.Visible ? panelShown : 0;
            // Beside the panel the viewport keeps 300 px even when the window is narrower: the
            // panel then overlaps it rather than squeezing the canvas away.
            int width = shown > 0 ? Math.Max(Dpi.Px(300), client.Width - shown) : client.Width;
            scrollContainer.Bounds = new Rectangle(0, 0, Math.Max(1, width), Math.Max(1, client.Height));
            canvas.Bounds = new Rectangle(Point.Empty, scrollContainer.ClientSize);
            if (insertPanel != null) insertPanel.Bounds = new Rectangle(client.Width - shown, 0, InsertPanel.PanelWidth, Math.Max(1, client.Height));
            if (panelSliding) return;
            Size viewport = scrollContainer.ClientSize;
            if (viewport == lastLayoutSize || viewport.Width < 10 || viewport.Height < 10) return;
            lastLayoutSize = viewport;
            if (!boundsAnimating && IsFitted) FitToWindow();
            else CenterImage();
            InvalidateHintsCache();
        }

        private bool IsFitted { get { return fitZoom > 0 && Math.Abs(zoomLevel - fitZoom) < 0.0005f && (zoomTimer == null || !zoomTimer.Enabled); } }

        /// <summary>Fits the whole picture into the viewport at once (no animation) and centres it.</summary>
        internal void FitToWindow() {
            if (scrollContainer == null || canvas == null) return;
            float fit = FitZoomFor(scrollContainer.ClientSize);
            if (zoomTimer.Enabled) { zoomTimer.Stop(); zoomFrameTicks = 0; canvas.EndZoomAnimation(); }
            zoomMin = Math.Min(0.1f, fit);
            zoomLevel = targetZoom = fit;
            fitZoom = fit;
            zoomMousePos = default(Point);
            CenterImage();
        }

        /// <summary>Animated zoom to an absolute level around the middle of the viewport.</summary>
        internal void SetZoom(float level) {
            if (canvas == null) return;
            targetZoom = Math.Max(zoomMin, Math.Min(zoomMax, level));
            zoomMousePos = default(Point);
            if (!zoomTimer.Enabled) {
                canvas.BeginZoomAnimation();
                zoomTimer.Start();
                ZoomTimer_Tick(this, EventArgs.Empty);
            }
        }

        // ── Keys ──

        private void EditorForm_KeyDown(object sender, KeyEventArgs e) {
            // A modal window over the editor (its help, a dialog) owns the keyboard: Escape must
            // not close the editor beneath it.
            if (!Enabled || helpDialogOpen) {
                if (e.KeyCode == KeyBindings.Cancel) { e.Handled = true; e.SuppressKeyPress = true; }
                return;
            }
            // Typing in the insert panel keeps its keys; Escape and the hints key stay with the editor.
            if (insertPanel != null && insertPanel.Visible && insertPanel.ContainsFocus
                && e.KeyCode != KeyBindings.Cancel && e.KeyCode != KeyBindings.HintsKey) return;

            if (e.KeyCode == KeyBindings.ToggleAltMode || (e.KeyCode == Keys.Menu && KeyBindings.ToggleAltMode == Keys.Menu)) {
                e.Handled = true; e.SuppressKeyPress = true;
                BeginAltDetection();
                return;
            }
            if (e.KeyCode == KeyBindings.HintsKey && !e.Control && !e.Alt) {
                e.Handled = true; e.SuppressKeyPress = true;
                ToggleHints();
                return;
            }
            if (e.KeyCode == KeyBindings.Cancel) {
                e.Handled = true; e.SuppressKeyPress = true;
                if (insertPanel != null && insertPanel.Visible) CloseInsertPanel();
                else Close();
                return;
            }
            if (e.Control && e.KeyCode == Keys.Space) {
                e.Handled = true; e.SuppressKeyPress = true;
                spaceHeld = false; spaceHoldTimer.Stop();
                QuickAIInsert();
                return;
            }
            if (e.Control && e.KeyCode == KeyBindings.Undo) { e.Handled = true; e.SuppressKeyPress = true; Undo(); return; }
            if (e.Control && e.KeyCode == Keys.S) { e.Handled = true; e.SuppressKeyPress = true; SaveImage(); return; }
            if (e.Control && e.KeyCode == Keys.O) { e.Handled = true; e.SuppressKeyPress = true; OpenFileDialog(); return; }
            if (e.KeyCode == Keys.Space && !e.Control && !e.Alt) {
                // A tap is the copy key; holding past SpaceHoldMs opens the insert panel.
                e.Handled = true; e.SuppressKeyPress = true;
                if (!spaceHeld) { spaceHeld = true; spaceHoldTimer.Stop(); spaceHoldTimer.Start(); }
                return;
            }
            if (e.KeyCode == KeyBindings.CopyAndClose && !e.Control && !e.Alt) {
                e.Handled = true; e.SuppressKeyPress = true;
                CopyAndClose();
            }
        }

        private void EditorForm_KeyUp(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.Space && spaceHeld) {
                e.Handled = true; e.SuppressKeyPress = true;
                spaceHeld = false;
                if (spaceHoldTimer.Enabled) {
                    spaceHoldTimer.Stop();
                    if (KeyBindings.CopyAndClose == Keys.Space) CopyAndClose();
                }
                return;
            }
            if (e.KeyCode == KeyBindings.ToggleAltMode || (e.KeyCode == Keys.Menu && KeyBindings.ToggleAltMode == Keys.Menu)) {
                // Handled so that releasing Alt does not put the window into its system menu.
                e.Handled = true; e.SuppressKeyPress = true;
                EndAltDetection();
            }
        }

        private void SpaceHoldTimer_Tick(object sender, EventArgs e) {
            spaceHoldTimer.Stop();
            if (!spaceHeld || IsDisposed || Dead) return;
            if (insertPanel == null || !insertPanel.Visible) ExportToWord();
        }

        private void CopyAndClose() {
            if (Dead || IsDisposed) return;
            if (!CopyToClipboard()) return;
            PerformanceLogger.Event("редактор", "снимок скопирован, окно закрывается");
            Close();
        }

        /// <summary>
        /// Hints key: where the window is too small for the sheet it opens the editor commands;
        /// otherwise it hides a shown sheet or brings it back.
        /// </summary>
        private void ToggleHints() {
            Size viewport = scrollContainer != null ? scrollContainer.ClientSize : ClientSize;
            if (HintLayoutFor(viewport, Dpi.UiScale) == 0) { ShowEditorGuide(); return; }
            if (HintSheetWanted) { hintsHiddenByUser = true; hintsForced = false; }
            else { hintsHiddenByUser = false; hintsForced = true; }
            InvalidateHintsCache();
            BeginHintReveal(true);
        }

        private void ShowEditorGuide() {
            helpDialogOpen = true;
            try { using (GuideForm guide = GuideForm.ForEditor()) guide.ShowDialog(this); }
            catch (Exception ex) { PerformanceLogger.Error("редактор", "команды редактора", ex); }
            finally { helpDialogOpen = false; }
        }

        /// <summary>The detection key is held: areas inside the shot are found under the cursor.</summary>
        private void BeginAltDetection() {
            if (altPressed) return;
            altPressed = true;
            if (editorDetector == null && captured != null) {
                try {
                    using (PerformanceLogger.Time("редактор", "карта областей снимка")) {
                        editorDetector = new Detector();
                        editorDetector.SetScreen(captured);
                    }
                } catch (Exception ex) { PerformanceLogger.Error("редактор", "поиск областей", ex); editorDetector = null; }
            }
            if (canvas != null && canvas.IsHandleCreated) UpdateAutoDetect(ImagePoint(canvas.PointToClient(Cursor.Position)));
        }

        private void EndAltDetection() {
            altPressed = false;
            autoDetectedRect = Rectangle.Empty;
            if (canvas != null) canvas.Invalidate();
        }

        /// <summary>A canvas point in image coordinates.</summary>
        private Point ImagePoint(Point canvasPt) {
            float scale = canvas.DrawScale > 0.0001f ? canvas.DrawScale : Math.Max(0.0001f, zoomLevel);
            return new Point((int)Math.Floor((canvasPt.X - canvas.DrawX) / scale), (int)Math.Floor((canvasPt.Y - canvas.DrawY) / scale));
        }

        // ── Insert panel ──

        /// <summary>Slides the insert panel back out and gives the picture its earlier zoom.</summary>
        internal void CloseInsertPanel() {
            if (insertPanel == null || !insertPanel.Visible || panelSliding) return;
            SlidePanel(false);
        }

        /// <summary>
        /// Slides the insert panel in from the right edge (or back out). The panel keeps its full
        /// width and moves; the viewport narrows with it and the picture's zoom follows, frame by
        /// frame, so the shot stays whole beside the panel.
        /// </summary>
        private void SlidePanel(bool open) {
            if (insertPanel == null || canvas == null || IsDisposed || panelSliding) return;
            int full = InsertPanel.PanelWidth;
            float from = zoomLevel;
            float to;
            if (open) {
                Size narrowed = new Size(Math.Max(1, ClientSize.Width - full), ClientSize.Height);
                to = Math.Min(zoomLevel, FitZoomFor(narrowed));
            } else to = panelZoomSaved ? zoomBeforePanel : zoomLevel;
            bool wasFitted = IsFitted;
            if (open) fittedBeforePanel = wasFitted;
            if (zoomTimer.Enabled) { zoomTimer.Stop(); zoomFrameTicks = 0; canvas.EndZoomAnimation(); }

            panelSliding = true;
            insertPanel.Visible = true;
            insertPanel.BringToFront();
            PanelSlideFrames = new List<double>();
            // The zoom changes every frame, so the canvas draws as during a zoom animation.
            canvas.BeginZoomAnimation();
            Stopwatch clock = Stopwatch.StartNew();
            try {
                FrameLoop.Run(SlideMs, t => {
                    double p = UiAnimation.Ease(t);
                    panelShown = (int)Math.Round(full * (open ? p : 1 - p));
                    zoomLevel = targetZoom = (float)(from + (to - from) * p);
                    LayoutEditor();
                    CenterImage();
                    canvas.Update();
                    PanelSlideFrames.Add(clock.Elapsed.TotalMilliseconds);
                    if (PanelSlideTrace != null)
                        PanelSlideTrace.AppendLine((open ? "выезд" : "заезд") + ": видно " + panelShown + " px, масштаб "
                            + zoomLevel.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                });
            } catch (Exception ex) { PerformanceLogger.Error("редактор", "выезд панели Word", ex); }
            finally { panelSliding = false; canvas.EndZoomAnimation(); }

            panelShown = open ? full : 0;
            zoomLevel = targetZoom = to;
            if (!open) {
                insertPanel.Visible = false;
                wordDialogOpen = false;
                panelZoomSaved = false;
                MinimumSize = DefaultMinimum;
                if (canvas.CanFocus) canvas.Focus();
            }
            // A fitted picture stays fitted: to the narrowed viewport while the panel is out, and
            // to the whole window again once it is back.
            if (open ? wasFitted : fittedBeforePanel) fitZoom = to;
            lastLayoutSize = Size.Empty;
            LayoutEditor();
            CenterImage();
            PerformanceLogger.Event("редактор", "панель Word {0}: {1} кадров, масштаб {2:F2} → {3:F2}",
                open ? "выехала" : "убрана", PanelSlideFrames.Count, from, to);
        }

        // ── Leaving ──

        /// <summary>
        /// The editor's picture flies to the insert point in the screen corner while the window
        /// closes: used once a picture is handed to Word.
        /// </summary>
        internal void FlyAwayAndClose() {
            if (IsDisposed || Dead) return;
            Dead = true;
            Bitmap shot = null;
            Rectangle from = Bounds;
            if (Visible && Opacity > 0 && WindowState != FormWindowState.Minimized) {
                try { using (PerformanceLogger.Time("вставка", "снимок окна для полёта")) shot = ShotForReveal(); }
                catch (Exception ex) { PerformanceLogger.Error("вставка", "снимок окна для полёта", ex); }
            }
            // The flight returns once its first frame is up, so hiding the window shows no gap.
            EditorFlight.Play(shot, from, null);
            try { Hide(); } catch (Exception ex) { PerformanceLogger.Error("вставка", "скрытие редактора", ex); }
            Close();
        }

        /// <summary>Brings the window back into sight: shown, opaque, on a working area, active.</summary>
        internal void EnsureVisible() {
            if (IsDisposed) return;
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            if (!Visible) Show();
            if (Opacity < 1) Opacity = 1;
            bool onScreen = false;
            foreach (Screen s in Screen.AllScreens)
                if (Rectangle.Intersect(s.WorkingArea, Bounds).Width >= Math.Min(Width, Dpi.Px(80))) { onScreen = true; break; }
            if (!onScreen) {
                Rectangle area = ScreenGeometry.ActiveWorkingArea;
                Size size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
                Bounds = new Rectangle(area.X + (area.Width - size.Width) / 2, area.Y + (area.Height - size.Height) / 2, size.Width, size.Height);
            }
            Activate();
            PerformanceLogger.Event("редактор", "окно возвращено на экран: {0}", Bounds);
        }

        /// <summary>
        /// In a series the picture goes to Word with the whole series, so the editor's own insert
        /// paths are refused with a note.
        /// </summary>
        private bool RefuseInSeries(string what) {
            if (SeriesId == null) return false;
            PerformanceLogger.Event("серия", "{0}: недоступно в серии", what);
            NotifyUser("Серия снимков", "В серии " + what + " недоступна: снимки вставляются все вместе из окна серии ("
                + KeyBindings.GetKeyName(KeyBindings.SeriesFinish) + ").", ToolTipIcon.Info, 5000);
            return true;
        }

        /// <summary>Id of the picture: the same as its history folder.</summary>
        private string PictureTagId() { return shotId; }

        /// <summary>
        /// Keeps the final shot in the history (source, outline, crop, result). Once per window,
        /// screen captures only; a file opened for viewing is not a new shot.
        /// </summary>
        private void RememberInHistory() {
            if (remembered || viewerMode || captured == null || canvas == null || !SnapshotHistory.Enabled) return;
            remembered = true;
            SnapshotHistory.Snapshot snapshot = null;
            try {
                snapshot = new SnapshotHistory.Snapshot {
                    Id = shotId,
                    Source = BitmapHelper.Clone32(captured),
                    Result = GetCroppedCompositeImage(),
                    Captured = openedAt,
                    Saved = DateTime.Now,
                    MarkCount = canvas.Highlights.Count + canvas.Arrows.Count + canvas.Markers.Count + canvas.TextBlocks.Count + canvas.CommentBubbles.Count
                };
                using (GraphicsPath shape = clipPath != null ? (GraphicsPath)clipPath.Clone() : new GraphicsPath()) {
                    if (clipPath == null) shape.AddRectangle(new Rectangle(Point.Empty, captured.Size));
                    snapshot.PathPoints = shape.PathPoints;
                    snapshot.PathTypes = shape.PathTypes;
                    snapshot.FillMode = shape.FillMode;
                }
                snapshot.Rectangular = IsRectangle(clipPath, captured.Size);
                SnapshotMarks marks = new SnapshotMarks { Crop = new[] { cropRect.X, cropRect.Y, cropRect.Width, cropRect.Height } };
                using (MemoryStream stream = new MemoryStream()) {
                    new DataContractJsonSerializer(typeof(SnapshotMarks)).WriteObject(stream, marks);
                    snapshot.MarksJson = Encoding.UTF8.GetString(stream.ToArray());
                }
                if (snapshot.Result == null) { snapshot.Dispose(); return; }
                SnapshotHistory.Save(snapshot);
            } catch (Exception ex) {
                if (snapshot != null) snapshot.Dispose();
                PerformanceLogger.Error("история", "снимок не записан", ex);
            }
        }
    }
}
