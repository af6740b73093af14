/*
 * Shows a frozen screenshot across the capture area, dims everything outside the current selection
 * and draws a pulsing highlight over it. Right drag draws a manual rectangle. Middle drag tracks
 * the window under the cursor. Alt+left drag samples points and reports them through
 * AddRegionRequested, and the wheel reports steps through WheelScrolled. The owner sets the main
 * region with SetRegion and extra regions with AddPath, and GetSelectionPath merges them into one
 * path. A 16 ms timer repaints only the selection bounds and the hint bar, and Reset disposes the
 * screenshot and paths and hides the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using WindowCapture.Helpers;
using WindowCapture.Models;
using WindowCapture.Native;

namespace WindowCapture.UI
{
    /// <summary>
    /// Полностью непрозрачный оверлей поверх замороженного скриншота.
    /// </summary>
    public class FrozenOverlay : Form

    {
        /// <summary>
        /// Carries only +1 or -1, the sign of the wheel delta and not its size; it is not raised
        /// while a manual rectangle is being drawn.
        /// </summary>
        public event EventHandler<int>? WheelScrolled;
        public event Action? CancelRequested;
        /// <summary>
        /// Raised on right-button release when both sides exceed 5 scaled pixels; the rectangle is
        /// in client coordinates.
        /// </summary>
        public event EventHandler<Rectangle>? ManualRectSelected;
        /// <summary>
        /// Raised on middle-button release when the tracked window rectangle exceeds 5 unscaled
        /// pixels on both sides.
        /// </summary>
        public event EventHandler<Rectangle>? WindowSelected;
        /// <summary>
        /// Raised with the cursor point each time an Alt+left drag moves at least RegionSampleStep
        /// scaled pixels from the previous sample.
        /// </summary>
        public event Action<Point>? AddRegionRequested;

        /// <summary>
        /// Owned by the form: Reset and Dispose dispose it.
        /// </summary>
        private Bitmap? screenshot;
        /// <summary>
        /// Main region, owned by the form and disposed when replaced. While it is null, Alt+drag
        /// does nothing and GetSelectionPath returns null.
        /// </summary>
        private GraphicsPath? regionPath;
        private System.Windows.Forms.Timer pulseTimer = null!;
        /// <summary>
        /// Origin of the one-second pulse cycle computed in OnPaint.
        /// </summary>
        private DateTime animationStart;
        private int expandLevel;
        private Label levelLabel = null!;

        private bool isDrawingManualRect;
        private Point manualRectStart;
        private Rectangle manualRect;
        private bool isAddingRegions;
        private bool altPressedOnMouseDown;
        /// <summary>
        /// Handed to AddPath once, on the first sampled move, and then nulled. DropDragStart
        /// disposes it if the drag ends before any sample.
        /// </summary>
        private GraphicsPath? dragStartRegion;   // область на момент начала перетаскивания
        private bool windowSelectMode;
        private Rectangle windowRect;

        /// <summary>
        /// Bounds from the previous tick, so a selection that shrinks, moves or disappears still
        /// gets its old area repainted.
        /// </summary>
        private Rectangle lastPulseRect = Rectangle.Empty;
        /// <summary>
        /// Area the hint bar covered on the last paint; DrawHints sets it and InvalidatePulse adds
        /// it to each repaint.
        /// </summary>
        private Rectangle hintsRect = Rectangle.Empty;
        /// <summary>
        /// Origin of the hint fade-in. PrepareOffscreen sets it 5 s in the past, so the hints
        /// appear at full opacity at once.
        /// </summary>
        private DateTime hintsShownAt;
        /// <summary>
        /// Toggled by the hints key; it shows the full hint bar even when the settings turn hints
        /// off.
        /// </summary>
        private bool hintsForced;

        // Сэмплирование перетаскивания при добавлении фрагментов
        private const int RegionSampleStep = 12;

        private Point lastRegionSample;

        /// <summary>
        /// Extra regions owned by the form, capped at 64 and kept free of near-duplicates by
        /// AddPath.
        /// </summary>
        private List<GraphicsPath> additionalPaths = new List<GraphicsPath>();

        /// <summary>
        /// Passed to Hints.ForOverlay to choose which hint set is shown.
        /// </summary>
        private bool stickyCapture;
        /// <summary>
        /// Scale that the label's current font and padding were built for; PlaceLevelLabel compares
        /// against it to avoid rebuilding the font.
        /// </summary>
        private float levelScale;

        /// <summary>Масштаб (в отношении к системному) монитора, на котором стоит курсор.</summary>
        private static float CursorScale()
        {
            // If the per-monitor lookup throws, the global UI scale is used instead.
            try
            {
                return WindowCapture.Helpers.Dpi.ScaleAt(System.Windows.Forms.Cursor.Position);
            }
            catch (Exception)
            {
                return WindowCapture.Helpers.Dpi.UiScale;
            }
        }

        public FrozenOverlay()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            // На весь виртуальный экран, из которого и снят замороженный снимок.
            Bounds = WindowCapture.Helpers.ScreenGeometry.VirtualBounds;
            DoubleBuffered = true;
            Cursor = Cursors.Cross;

            animationStart = DateTime.Now;
            pulseTimer = new System.Windows.Forms.Timer();
            // 16 ms gives about 60 ticks per second. Each tick calls InvalidatePulse, which
            // repaints only the changed area and not the whole form.
            pulseTimer.Interval = 16;
            pulseTimer.Tick += (_, _) => InvalidatePulse();

            levelLabel = new WindowCapture.Helpers.SmoothLabel();
            levelLabel.AutoSize = true;
            levelLabel.BackColor = Theme.Alpha(Theme.Ink, 215);
            levelLabel.ForeColor = Theme.Text;
            levelLabel.Font = AppFonts.Ui(10f);
            levelLabel.Padding = Dpi.Px(new Padding(8, 4, 8, 4));
            levelScale = Dpi.UiScale;
            levelLabel.Visible = false;
            Controls.Add(levelLabel);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // A tool window is also kept out of the Alt+Tab list.
                cp.ExStyle |= 0x80 | 0x08; // WS_EX_TOOLWINDOW | WS_EX_TOPMOST
                return cp;
            }
        }

        /// <summary>
        /// Clears every selection mode and extra path before showing, so nothing from the previous
        /// capture leaks into this one.
        /// </summary>
        public void ShowWithScreenshot(Bitmap bmp, bool sticky = false)
        {
            stickyCapture = sticky;
            screenshot = bmp;
            regionPath = null;
            animationStart = DateTime.Now;
            expandLevel = 0;
            levelLabel.Visible = false;
            isDrawingManualRect = false;
            manualRect = Rectangle.Empty;
            isAddingRegions = false;
            foreach (var p in additionalPaths) p.Dispose();
            additionalPaths.Clear();
            DropDragStart();
            windowSelectMode = false;
            windowRect = Rectangle.Empty;

            // The bounds are recomputed here, so they follow the current monitor layout rather
            // than the one seen at construction.
            Bounds = WindowCapture.Helpers.ScreenGeometry.Current;
            hintsShownAt = DateTime.Now;
            hintsForced = false;
            Settings.NoteHintShown();
            pulseTimer.Start();
            Show();
            BringToFront();
            // Switching TopMost off and on again re-applies the topmost z-order. Forcing the
            // foreground and activating then lets Escape and the hints key reach ProcessCmdKey.
            TopMost = false;
            TopMost = true;
            WindowCapture.Native.WinApi.ForceForeground(Handle);
            Activate();
        }

        /// <summary>
        /// Границы текущего выделения с запасом.
        /// </summary>
        private Rectangle SelectionBounds()
        {
            // Uses the same priority as OnPaint: the manual rectangle first, then the window
            // rectangle, then the main region joined with all extra paths.
            Rectangle bounds = Rectangle.Empty;
            try
            {
                if (isDrawingManualRect && manualRect.Width > 0 && manualRect.Height > 0)
                    bounds = manualRect;
                else if (windowSelectMode && windowRect.Width > 0 && windowRect.Height > 0)
                    bounds = windowRect;
                else if (regionPath != null)
                {
                    bounds = Rectangle.Round(regionPath.GetBounds());
                    foreach (var p in additionalPaths)
                    {
                        Rectangle b = Rectangle.Round(p.GetBounds());
                        bounds = bounds.IsEmpty ? b : Rectangle.Union(bounds, b);
                    }
                }
            }
            catch
            {
                bounds = Rectangle.Empty;
            }
            if (!bounds.IsEmpty)
            {
                // The margin covers the outline pen drawn over the edge; at scale 1.5 it is 15 px
                // on each side.
                int margin = Dpi.Px(10, CursorScale());
                bounds.Inflate(margin, margin);
            }
            return bounds;
        }

        /// <summary>
        /// Перерисовывает только прямоугольник выделения (текущий и прошлый) и полосу подсказок.
        /// Пока ничего не нарисовано, ничего не перерисовывается.
        /// </summary>
        private void InvalidatePulse()
        {
            // The dirty area is the union of the current bounds, the previous bounds and the hint
            // bar. For example, a selection moving from (100,100,50,50) to (200,100,50,50)
            // repaints one strip (100,100,150,50), plus margins.
            Rectangle now = SelectionBounds();
            Rectangle dirty = now;
            if (!lastPulseRect.IsEmpty)
                dirty = dirty.IsEmpty ? lastPulseRect : Rectangle.Union(dirty, lastPulseRect);
            lastPulseRect = now;
            if (!hintsRect.IsEmpty)
                dirty = dirty.IsEmpty ? hintsRect : Rectangle.Union(dirty, hintsRect);
            if (dirty.IsEmpty) return;
            // Clipped to the client area, so invalidation and the logged pixel count cover only
            // visible pixels.
            dirty.Intersect(new Rectangle(0, 0, Width, Height));
            if (dirty.Width > 0 && dirty.Height > 0)
            {
                WindowCapture.App.PerformanceLogger.Amount("подложка: запрошено к обновлению, пикс",
                    (long)dirty.Width * dirty.Height);
                Invalidate(dirty);
            }
        }

        /// <summary>
        /// Готовит оверлей со снимком заранее, не показывая его.
        /// </summary>
        internal void PrepareOffscreen(Bitmap bmp)
        {
            // Stores the bitmap and sizes the form without starting the timer or showing the form.
            screenshot = bmp;
            Bounds = WindowCapture.Helpers.ScreenGeometry.Current;
            hintsShownAt = DateTime.Now.AddSeconds(-5);
            CreateControl();
        }

        /// <summary>
        /// Takes ownership of the path and disposes the previous one. The level label is shown only
        /// for levels above zero.
        /// </summary>
        public void SetRegion(GraphicsPath path, int level)
        {
            if (regionPath != null)
                regionPath.Dispose();
            regionPath = path;
            expandLevel = level;

            if (level > 0)
            {
                PlaceLevelLabel();
                levelLabel.Text = "Уровень: " + level;
                levelLabel.Visible = true;
            }
            else
            {
                levelLabel.Visible = false;
            }
            InvalidatePulse();
        }

        /// <summary>Метка уровня — в углу монитора под курсором; шрифт и отступы пересчитываются при смене масштаба.</summary>
        private void PlaceLevelLabel()
        {
            float scale = CursorScale();
            // The font is rebuilt only when the scale changes by more than 0.001. At scale 1.25,
            // 10 pt becomes 10 × 96/72 × 1.25 ≈ 16.67 device pixels.
            if (Math.Abs(scale - levelScale) > 0.001f)
            {
                levelScale = scale;
                Font old = levelLabel.Font;
                levelLabel.Font = Math.Abs(scale - Dpi.UiScale) < 0.001f
                    ? AppFonts.Ui(10f)
                    : AppFonts.UiDevicePx(10f * 96f / 72f * scale);
                // The old font is disposed only when a new object has replaced it.
                if (old != null && !ReferenceEquals(old, levelLabel.Font)) old.Dispose();
                levelLabel.Padding = Dpi.Px(new Padding(8, 4, 8, 4), scale);
            }
            Point corner = Point.Empty;
            try
            {
                // Takes the corner of the monitor under the cursor, in capture coordinates. If
                // that lookup throws, the label falls back to the client origin.
                corner = WindowCapture.Helpers.ScreenGeometry.ToCapture(
                    System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).Bounds).Location;
            }
            catch (Exception)
            {
            }
            int inset = Dpi.Px(10, scale);
            levelLabel.Location = new Point(corner.X + inset, corner.Y + inset);
        }

        /// <summary>
        /// Stops the timer first, so no tick touches the paths while they are being disposed.
        /// </summary>
        public void Reset()
        {
            pulseTimer.Stop();
            if (regionPath != null)
            {
                regionPath.Dispose();
                regionPath = null;
            }
            if (screenshot != null)
            {
                screenshot.Dispose();
                screenshot = null;
            }
            foreach (var p in additionalPaths) p.Dispose();
            additionalPaths.Clear();
            DropDragStart();
            levelLabel.Visible = false;
            isDrawingManualRect = false;
            manualRect = Rectangle.Empty;
            isAddingRegions = false;
            windowSelectMode = false;
            windowRect = Rectangle.Empty;
            Hide();
        }

        private void DropDragStart()
        {
            if (dragStartRegion != null)
            {
                dragStartRegion.Dispose();
                dragStartRegion = null;
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // Only one gesture starts per press. Each button sets its own mode, and OnMouseMove
            // checks those modes in this same order.
            if (e.Button == MouseButtons.Right)
            {
                isDrawingManualRect = true;
                manualRectStart = e.Location;
                manualRect = Rectangle.Empty;
                Invalidate();
            }
            else if (e.Button == MouseButtons.Left)
            {
                // Alt is read only at press time, so releasing Alt in the middle of a drag does
                // not end the sampling.
                altPressedOnMouseDown = (Control.ModifierKeys & Keys.Alt) != 0;
                if (altPressedOnMouseDown)
                {
                    isAddingRegions = true;
                    lastRegionSample = e.Location;
                    DropDragStart();
                    // The clone is independent of regionPath, so it survives SetRegion disposing
                    // the current region during the drag.
                    if (regionPath != null) dragStartRegion = (GraphicsPath)regionPath.Clone();
                }
            }
            else if (e.Button == MouseButtons.Middle)
            {
                windowSelectMode = true;
                UpdateWindowRect(e.Location);
                Invalidate();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (isDrawingManualRect)
            {
                // Normalises the drag in either direction; a start of (300,200) with the cursor at
                // (250,260) gives (250,200,50,60).
                int x = Math.Min(manualRectStart.X, e.X);
                int y = Math.Min(manualRectStart.Y, e.Y);
                int w = Math.Abs(e.X - manualRectStart.X);
                int h = Math.Abs(e.Y - manualRectStart.Y);
                manualRect = new Rectangle(x, y, w, h);
                Invalidate();
            }
            else if (isAddingRegions && altPressedOnMouseDown && regionPath != null)
            {
                int dx = e.X - lastRegionSample.X;
                int dy = e.Y - lastRegionSample.Y;
                int step = Dpi.Px(RegionSampleStep, CursorScale());
                // Squared distances avoid a square root. At scale 1 the step is 12, so a move of
                // (8,8) gives 128 < 144 and is ignored.
                if (dx * dx + dy * dy < step * step) return;
                lastRegionSample = e.Location;

                // The region that existed at Alt press is kept as an extra path before the first
                // requested one.
                if (dragStartRegion != null)
                {
                    var startPath = dragStartRegion;
                    dragStartRegion = null;
                    AddPath(startPath);
                }
                AddRegionRequested?.Invoke(e.Location);
            }
            else if (windowSelectMode)
            {
                UpdateWindowRect(e.Location);
                Invalidate();
            }
        }

        private void UpdateWindowRect(Point capturePt)
        {
            // Hit-testing needs screen coordinates, and the overlay's own handle is excluded so it
            // never finds itself. If no window is found, the previous rectangle stays.
            Point fallback = WindowCapture.Helpers.ScreenGeometry.ToScreen(capturePt);
            WinApi.POINT pt;
            pt.X = fallback.X;
            pt.Y = fallback.Y;
            IntPtr hWnd = WinApi.FindAppWindowAtPointExcluding(pt, Handle);
            if (hWnd != IntPtr.Zero)
            {
                windowRect = WindowCapture.Helpers.ScreenGeometry.ToCapture(WinApi.GetWindowRectangle(hWnd));
            }
        }

        /// <summary>
        /// Takes ownership: a rejected path is disposed here. A path is rejected when its bounds
        /// match an existing path's within 2 px, or when 64 paths are already held.
        /// </summary>
        public void AddPath(GraphicsPath path)
        {
            if (path == null) return;
            var bounds = path.GetBounds();
            if (additionalPaths.Exists(p => p != null && SameRegion(bounds, p.GetBounds())) ||
                additionalPaths.Count >= 64)
            {
                path.Dispose();
                return;
            }
            additionalPaths.Add(path);
            Invalidate();
        }

        /// <summary>
        /// Each edge and size may differ by up to 2 px; (10,10,100,50) and (11.5,9,101,52) count as
        /// the same region.
        /// </summary>
        private static bool SameRegion(RectangleF a, RectangleF b)
        {
            return Math.Abs(a.Left - b.Left) <= 2f && Math.Abs(a.Top - b.Top) <= 2f &&
                   Math.Abs(a.Width - b.Width) <= 2f && Math.Abs(a.Height - b.Height) <= 2f;
        }

        /// <summary>
        /// Returns a new path that the caller owns. Extra paths that match the main region or an
        /// earlier extra path by bounds are skipped again here.
        /// </summary>
        public GraphicsPath? GetSelectionPath()
        {
            if (regionPath == null) return null;

            var paths = new List<GraphicsPath>();
            var bounds = new List<RectangleF> { regionPath.GetBounds() };
            foreach (var p in additionalPaths)
            {
                var path = p;
                if (path == null) continue;
                var b = path.GetBounds();
                if (bounds.Exists(s => SameRegion(s, b))) continue;
                bounds.Add(b);
                paths.Add(path);
            }
            if (paths.Count == 0) return (GraphicsPath)regionPath.Clone();

            // Under the winding fill rule, contours that all run clockwise add up where they
            // overlap, so overlaps stay filled instead of cancelling into holes.
            var combined = new GraphicsPath(FillMode.Winding);
            AddClockwise(combined, regionPath);
            foreach (var p in paths)
            {
                var path = p;
                AddClockwise(combined, path);
            }
            return combined;
        }

        /// <summary>Добавляет контур, приведённый к обходу по часовой стрелке (см. <see cref="GetSelectionPath"/>).</summary>
        private static void AddClockwise(GraphicsPath into, GraphicsPath path)
        {
            using (var pp = (GraphicsPath)path.Clone())
            {
                double signedArea = 0;
                using (var flat = (GraphicsPath)path.Clone())
                {
                    // Flattening turns curves into line segments, so the shoelace sum runs over a
                    // polygon.
                    flat.Flatten();
                    PointF[] pts = flat.PathPoints;
                    // The shoelace loop starts with b as the last point, so the closing edge is
                    // counted. With y pointing down, the square (0,0),(10,0),(10,10),(0,10) sums
                    // to 200; positive means clockwise on screen.
                    for (int a = 0, b = pts.Length - 1; a < pts.Length; b = a++)
                        signedArea += (double)pts[b].X * pts[a].Y - (double)pts[a].X * pts[b].Y;
                }
                if (signedArea < 0) pp.Reverse();
                into.AddPath(pp, false);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right)
            {
                if (isDrawingManualRect)
                {
                    isDrawingManualRect = false;
                    // The manual-rectangle minimum is scaled to the cursor's monitor; the
                    // middle-button check below uses a fixed 5 px.
                    int min = Dpi.Px(5, CursorScale());
                    if (manualRect.Width > min && manualRect.Height > min)
                    {
                        ManualRectSelected?.Invoke(this, manualRect);
                    }
                    manualRect = Rectangle.Empty;
                    Invalidate();
                }
            }
            else if (e.Button == MouseButtons.Left)
            {
                // Ends the sampling and disposes the start snapshot if no sample ever consumed it.
                isAddingRegions = false;
                DropDragStart();
            }
            else if (e.Button == MouseButtons.Middle)
            {
                if (windowSelectMode)
                {
                    windowSelectMode = false;
                    if (windowRect.Width > 5 && windowRect.Height > 5)
                    {
                        WindowSelected?.Invoke(this, windowRect);
                    }
                    windowRect = Rectangle.Empty;
                    Invalidate();
                }
            }
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!isDrawingManualRect)
            {
                int delta = e.Delta > 0 ? 1 : -1;
                WheelScrolled?.Invoke(this, delta);
            }
        }

        public bool IsDrawingManualRect => isDrawingManualRect;
        public bool IsWindowSelectMode => windowSelectMode;

        protected override void OnPaint(PaintEventArgs e)
        {
            using var _perf = WindowCapture.App.PerformanceLogger.Tick("подложка: весь кадр", 16);
            WindowCapture.App.PerformanceLogger.Amount("подложка: площадь перерисовки, пикс",
                (long)e.ClipRectangle.Width * e.ClipRectangle.Height);
            Graphics g = e.Graphics;
            Rectangle clip = e.ClipRectangle;
            clip.Intersect(new Rectangle(0, 0, Width, Height));
            if (clip.Width <= 0 || clip.Height <= 0) return;

            if (screenshot != null)
            {
                using (WindowCapture.App.PerformanceLogger.Tick("подложка: блит снимка", 8))
                    g.DrawImage(screenshot, clip, clip, GraphicsUnit.Pixel);
            }

            // Gives t = sin²(π·phase), so the alpha rises from 15 to 40 and back each second. At
            // phase 0.25, t = 0.5 and the alpha is 27, and outlines add 50, giving 65 to 90.
            double time = (DateTime.Now - animationStart).TotalSeconds;
            double phase = time % 1.0;
            double t = Math.Sin(phase * Math.PI);
            t *= t;
            int alpha = (int)(15 + t * (40 - 15));

            Region? selection = null;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The repaint uses the same priority as SelectionBounds, so the repainted area matches
            // what is drawn.
            if (isDrawingManualRect && manualRect.Width > 0 && manualRect.Height > 0)
            {
                selection = new Region(manualRect);
            }
            else if (windowSelectMode && windowRect.Width > 0 && windowRect.Height > 0)
            {
                selection = new Region(windowRect);
            }
            else if (regionPath != null)
            {
                selection = new Region(regionPath);
                foreach (var p in additionalPaths)
                {
                    var path = p;
                    selection.Union(path);
                }
            }
            stopwatch.Stop();
            WindowCapture.App.PerformanceLogger.Add("подложка: сбор области", stopwatch.ElapsedTicks, 4);

            using (WindowCapture.App.PerformanceLogger.Tick("подложка: затемнение", 8))
            using (var dim = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
            {
                if (selection != null)
                {
                    // Only the clip minus the selection is darkened, so the selection keeps the
                    // screenshot's own brightness under its tint.
                    Region outside = new Region(clip);
                    outside.Exclude(selection);
                    g.FillRegion(dim, outside);
                    outside.Dispose();
                }
                else
                    g.FillRectangle(dim, clip);
            }

            // Keeps the rectangle and path outlines unantialiased.
            g.SmoothingMode = SmoothingMode.None;
            float borderWidth = Dpi.Px(2, CursorScale());

            if (isDrawingManualRect && manualRect.Width > 0 && manualRect.Height > 0)
            {
                Color fill = Color.FromArgb(alpha, 100, 220, 100);
                Color outline = Color.FromArgb(alpha + 50, 100, 220, 100);

                using (var b = new SolidBrush(fill)) g.FillRectangle(b, manualRect);
                using (var p = new Pen(outline, borderWidth)) g.DrawRectangle(p, manualRect);
            }
            else if (windowSelectMode && windowRect.Width > 0 && windowRect.Height > 0)
            {
                Color fill = Color.FromArgb(alpha, 255, 180, 80);
                Color outline = Color.FromArgb(alpha + 50, 255, 180, 80);

                using (var b = new SolidBrush(fill)) g.FillRectangle(b, windowRect);
                using (var p = new Pen(outline, borderWidth)) g.DrawRectangle(p, windowRect);
            }
            else if (regionPath != null)
            {
                Color fill = Color.FromArgb(alpha, 80, 200, 255);
                Color outline = Color.FromArgb(alpha + 50, 80, 200, 255);

                // Основной путь синий, добавленный — жёлтый.
                using (var b = new SolidBrush(fill)) g.FillPath(b, regionPath);
                using (var p = new Pen(outline, borderWidth)) g.DrawPath(p, regionPath);

                Color addedFill = Color.FromArgb(alpha, 200, 220, 100);
                Color addedOutline = Color.FromArgb(alpha + 50, 200, 220, 100);

                foreach (var p in additionalPaths)
                {
                    var path = p;
                    using (var b = new SolidBrush(addedFill)) g.FillPath(b, path);
                    using (var pen = new Pen(addedOutline, borderWidth)) g.DrawPath(pen, path);
                }
            }

            using (WindowCapture.App.PerformanceLogger.Tick("подложка: подсказки", 4))
                DrawHints(g);
            selection?.Dispose();
        }

        /// <summary>Подсказки управления поверх замороженной сцены.</summary>
        private void DrawHints(Graphics g)
        {
            // Hints are drawn only when the settings show them or the hints key has forced them
            // on.
            if (!Settings.ShowHints && !hintsForced) return;

            // Fades in over 220 ms; 110 ms after the start the alpha is 0.5.
            double t = (DateTime.Now - hintsShownAt).TotalMilliseconds / 220.0;   // плавное проявление
            if (t <= 0) return;
            if (t > 1) t = 1;
            float alpha = (float)t;

            Rectangle monitor;
            try { monitor = WindowCapture.Helpers.ScreenGeometry.ToCapture(System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).Bounds); }
            catch { monitor = new Rectangle(0, 0, Width, Height); }

            float scale = CursorScale();
            int upZone = Dpi.Px(260, scale);
            // The bottom 260 scaled pixels of the monitor are always reserved for repaint, even
            // before anything is drawn there.
            hintsRect = new Rectangle(monitor.X, monitor.Bottom - upZone, monitor.Width, upZone);

            Rectangle drawn;
            if (Settings.ShowFullHints || hintsForced)
            {
                Hint[] hints = Hints.ForOverlay(stickyCapture);
                Rectangle area = HintBar.Measure(g, monitor, hints, 2, -1, scale);
                Point cursor = WindowCapture.Helpers.ScreenGeometry.ToCapture(
                    System.Windows.Forms.Cursor.Position);
                // When the cursor comes within 40 scaled pixels of the full bar, the bar drops to
                // 18% opacity so the content under it stays visible.
                int blockMargin = Dpi.Px(40, scale);
                area.Inflate(blockMargin, blockMargin);
                if (area.Contains(cursor))
                    alpha *= 0.18f;
                drawn = HintBar.Draw(g, monitor, hints, alpha, 2, -1, false, scale);
            }
            else
            {
                drawn = HintBar.DrawCompact(g, monitor,
                    KeyBindings.HintsKeyName + " — подсказки", alpha * 0.85f, -1, scale);
            }
            // The drawn area plus 8 px is added, so a bar taller than the reserved zone is still
            // repainted.
            if (!drawn.IsEmpty)
            {
                int pad = Dpi.Px(8, scale);
                drawn.Inflate(pad, pad);
                hintsRect = Rectangle.Union(hintsRect, drawn);
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == KeyBindings.HintsKey)
            {
                // Повтор при удержанной клавише — одно переключение полоски.
                if ((msg.LParam.ToInt64() & 0x40000000L) != 0) return true;
                hintsForced = !hintsForced;
                // Toggling also restarts the fade-in.
                hintsShownAt = DateTime.Now;
                Invalidate();
                return true;
            }
            if (keyData == Keys.Escape)
            {
                // Handled keys return true, so they are not passed on to the base handling.
                CancelRequested?.Invoke();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            // The start snapshot is disposed through DropDragStart, so an unconsumed drag clone is
            // released as well.
            if (disposing)
            {
                pulseTimer?.Dispose();
                levelLabel?.Dispose();
                screenshot?.Dispose();
                regionPath?.Dispose();
                foreach (var p in additionalPaths)
                    if (p != null) p.Dispose();
                DropDragStart();
            }
            base.Dispose(disposing);
        }
    }
}
