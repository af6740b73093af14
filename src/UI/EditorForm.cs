using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Linq;
using WindowCapture.App;
using WindowCapture.Models;
using WindowCapture.Helpers;
using WindowCapture.Effects;

namespace WindowCapture.UI {
    public partial class EditorForm : Form, IWindowShot {
        // --- Word insertion panel (Q) ---

        // Opens the insert panel for the current capture.
        internal void ExportToWord(bool requestDescription = true) {
            if (insertPanel != null && insertPanel.Visible) return;
            if (RefuseInSeries("панель Word")) return;
            Bitmap flat = GetCroppedCompositeImage();
            if (flat == null) { DarkDialog.Say(this, "Вставка", "Не удалось подготовить изображение для вставки.", null); return; }

            // Make room for the panel within the working area of this monitor.
            wordDialogOpen = true;
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // Each bound is capped by the working area, so on a small monitor the minimum size
            // never exceeds the screen.
            MinimumSize = new Size(Math.Min(area.Width, InsertPanel.PanelWidth + Dpi.Px(300)), Math.Min(area.Height, Dpi.Px(ZoomFadeDurationMs)));
            if (WindowState == FormWindowState.Normal) {
                int width = Math.Min(area.Width, Math.Max(Width, MinimumSize.Width));
                int height = Math.Min(area.Height, Math.Max(Height, Dpi.Px(560)));
                // The window is shifted left or up just enough for its new size to fit, and never
                // past the area's top-left corner.
                Bounds = new Rectangle(Math.Max(area.Left, Math.Min(Left, area.Right - width)),
                                       Math.Max(area.Top, Math.Min(Top, area.Bottom - height)), width, height);
            }
            // This is only requested when opening Word, so it does not cost
            // anything on the live editor hover/zoom paths.
            Bitmap dimmed = null;
            // A failure here is logged, and the panel still opens with a null dimmed frame.
            try { dimmed = GetCroppedImageForModel(); }
            catch (Exception ex) { App.PerformanceLogger.Event("вставка", "кадр без затемнения не собран: {0}", ex.Message); }
            insertPanel.Marked = HasMarks;
            insertPanel.Marks = MarkSummaries();
            insertPanel.Focus = FocusForModel();
            // Remember the zoom in effect before the panel opened.
            if (!panelZoomSaved) { zoomBeforePanel = ZoomLevel; panelZoomSaved = true; }
            insertPanel.Open(flat, dimmed, requestDescription);
            SlidePanel(true);
        }
        
        public void UpdateAutoDetect(Point mousePos) {
            if (!altPressed || editorDetector == null) return;
            GraphicsPath path = null;
            try { path = editorDetector.Detect(mousePos, 0); }
            catch (Exception ex) { App.PerformanceLogger.Error("редактор", "поиск области по Alt", ex); }
            if (path != null) { 
                autoDetectedRect = Rectangle.Ceiling(path.GetBounds());
                path.Dispose();
                
                // Если режим Enhanced включен, ограничиваем область границами cropRect
                if (Models.Settings.EnhancedDetection && cropRect.Width > 0 && cropRect.Height > 0) {
                    autoDetectedRect = Rectangle.Intersect(autoDetectedRect, cropRect);
                    if (autoDetectedRect.Width <= 0 || autoDetectedRect.Height <= 0) autoDetectedRect = Rectangle.Empty;
                }
            }
            else autoDetectedRect = Rectangle.Empty;
            canvas.Invalidate();
        }

        public void SetCropRect(Rectangle rect) { cropRect = rect; if (canvas != null) canvas.Invalidate(); }

        // The window's rectangle on screen.
        internal Rectangle WindowOnScreen() { return Bounds; }

        // A copy of the shot that the caller owns, never the live canvas.
        internal System.Drawing.Bitmap CaptureCopy() {
            // When the editor arrives as a result, prefer the canvas's final art.
            if (ArrivesAsResult) {
                try {
                    var art = canvas.RenderArrivalArt();
                    if (art != null) return art;
                } catch (Exception ex) { App.PerformanceLogger.Error("захват", "итоговый вид для полёта", ex); }
            }
            // The copy is drawn with SourceCopy, so the captured pixels, alpha included, are
            // copied unchanged instead of blended onto the empty bitmap.
            var copy = new Bitmap(captured.Width, captured.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(copy)) {
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.DrawImageUnscaled(captured, 0, 0);
            }
            return copy;
        }

        // Where this shot wants to stand.
        internal Point PlannedPlace {
            get { return place; }
            set { place = value; }
        }

        // Arrival: show the window at its measured place, fully opaque.
        internal void RevealAt(Point place) {
            if (IsDisposed) return;
            if (place != Point.Empty) Location = place;
            Opacity = 1;
        }
        
        protected override void OnHandleCreated(EventArgs e) { 
            base.OnHandleCreated(e); 
        }

        internal void EnsureVisibleSoon(int afterMs) {
            var timer = new System.Windows.Forms.Timer();
            // The timer waits at least 200 ms, whatever is requested.
            timer.Interval = Math.Max(200, afterMs);
            timer.Tick += delegate {
                timer.Stop();
                timer.Dispose();
                // The check runs once; the timer is disposed before anything else happens.
                if (IsDisposed || Dead || closingNow) return;
                try {
                    // Only correct a genuine display problem. A system layout pass
                    // after the window is already visible could otherwise make the
                    // editor flash or resize despite the intended static reveal.
                    if (Opacity < 0.5 || WindowRef.IsOffscreen(this) || !Visible) EnsureVisible();
                } catch (Exception ex) { App.PerformanceLogger.Error("редактор", "проверка видимости после прихода", ex); }
            };
            // Every call adds another closing handler. They all set the same flag, so repeats do
            // no harm.
            FormClosing += delegate { closingNow = true; };
            timer.Start();
        }
        
        internal Rectangle ImageOnScreen() {
            Size size = GetScaledImageSize();
            return new Rectangle(Left + (int)Math.Round(canvasDrawX), Top + (int)Math.Round(canvasDrawY), Math.Max(1, size.Width), Math.Max(1, size.Height));
        }

        // The whole window painted into a bitmap.
        public Bitmap ShotForReveal() { return WindowShot(AnnotationCanvas.PaintPart.Full); }
        // The window with only the background part of the canvas painted.
        internal Bitmap ArrivalChrome() {
            return WindowShot(AnnotationCanvas.PaintPart.Background);
        }

        // The editor's own layer over the captured background — toolbar,
        // annotations and selection chrome — WITHOUT the background. Full
        // window size and transparent elsewhere, so the caller can place it
        // wherever the layer belongs.
        internal Bitmap ArrivalOverlay() {
            // The size is at least 1×1 because a Bitmap cannot have a zero dimension. The bitmap
            // is returned blank and transparent when there is no canvas or rendering fails.
            var bmp = new Bitmap(Math.Max(1, Width), Math.Max(1, Height), PixelFormat.Format32bppPArgb);
            if (canvas == null) return bmp;
            try {
                Point offset = canvas.PointToScreen(Point.Empty);
                // This converts the canvas's screen origin to window-relative coordinates so the
                // layer lands where the canvas sits inside the window.
                offset.Offset(-Left, -Top);
                // The same layer the target already composites over its own
                // captured image.
                using (var layer = canvas.RenderOverlayLayer(ArrivesAsResult)) {
                    using (var g = Graphics.FromImage(bmp)) {
                        g.Clear(Color.Transparent);
                        g.DrawImage(layer, new Rectangle(offset, layer.Size));
                    }
                }
            } catch (Exception ex) { App.PerformanceLogger.Error("захват", "слой пометок для прилёта", ex); }
            return bmp;
        }

        private Bitmap WindowShot(AnnotationCanvas.PaintPart part) {
            // DrawToBitmap paints into our bitmap, so the canvas is switched to
            // its GDI+ paint path for the duration and asked for the given part.
            // The bitmap is opaque screen data, hence Format32bppRgb.
            var bmp = new Bitmap(Math.Max(1, Width), Math.Max(1, Height), PixelFormat.Format32bppRgb);
            // The finally block always restores the Direct2D path and the full paint part, even if
            // DrawToBitmap throws.
            if (canvas != null) { canvas.ForceGdiPaint = true; canvas.GdiPart = part; }
            try { using (App.PerformanceLogger.Time("захват", "    DrawToBitmap окна")) DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height)); }
            finally { if (canvas != null) { canvas.ForceGdiPaint = false; canvas.GdiPart = AnnotationCanvas.PaintPart.Full; } }
            using (App.PerformanceLogger.Time("захват", "    край окна")) return WindowReveal.WithDwmEdge(this, bmp);
        }
        public Size GetScaledImageSize() {
            return new Size((int)Math.Round(bounds.Width * zoomLevel), (int)Math.Round(bounds.Height * zoomLevel));
        }

        internal void StartDirect2D() {
            if (!DeferDirect2D) return;
            DeferDirect2D = false;
            if (IsDisposed) return;
            using (App.PerformanceLogger.Time("прилёт", "Direct2D после старта полёта")) InitializeDirect2D();
            if (canvas != null) canvas.Invalidate();
        }

        private bool Direct2DReady { get { return d2d != null && d2d.IsAvailable; } }

        protected override void OnActivated(EventArgs e) { base.OnActivated(e);
            if (IsDisposed || DeferDirect2D || canvas == null || !canvas.IsHandleCreated || D2DRenderer.ForceDisabled) return;
            // An existing surface is only touched; a missing one is brought up
            // for the active editor unless the device is unsupported.
            if (Direct2DReady) { d2d.Touch(); return; }
            if (d2d != null && d2d.Unsupported) return;
            using (App.PerformanceLogger.Time("d2d", "поверхность поднимается для активного редактора")) InitializeDirect2D();
            canvas.Invalidate();
        }
        private void InitializeDirect2D() {
            // Нет дескриптора — некуда рисовать; после его создания попытка повторится.
            if (!canvas.IsHandleCreated) { canvas.HandleCreated += delegate { if(!DeferDirect2D) InitializeDirect2D(); }; return; }
            if (DeferDirect2D) return;
            if (D2DRenderer.ForceDisabled) return;
            try {
                int w = scrollContainer.ClientSize.Width;
                int h = scrollContainer.ClientSize.Height;
                if (w < 1) w = 1;
                if (h < 1) h = 1;
                
                // A renderer bound to an older canvas handle is disposed and replaced, because a
                // surface belongs to one window handle.
                if (d2d == null || d2d.Window != canvas.Handle) {
                    if (d2d != null) d2d.Dispose();
                    d2d = new D2DRenderer(canvas.Handle);
                    // Сброшенную копию могут попросить снова в любой момент.
                    d2d.Evicted += delegate { if (!IsDisposed && canvas != null) canvas.Invalidate(); };
                    d2d.DeviceLost += delegate { RecoverDirect2D(); };
                    canvas.Renderer = d2d;
                }
                
                bool ok = d2d.Initialize(w, h);
                // The canvas switches to Direct2D only after the capture has been uploaded. On
                // failure or without a capture, it keeps drawing through GDI+.
                if (ok && captured != null) {
                    d2d.UploadBitmap(captured);
                    if (blurredBitmap != null) d2d.UploadBlurredBitmap(blurredBitmap);
                    if (backdrop != null) d2d.UploadBackdrop(backdrop);
                    canvas.SetD2DActive(true);
                }
                App.PerformanceLogger.Event("d2d", "инициализация: {0}, окно {1}x{2}, отключён={3}",
                    ok ? "OK" : "НЕ УДАЛАСЬ — рисование через GDI+", w, h, D2DRenderer.ForceDisabled);
            }
            catch (Exception ex) { App.PerformanceLogger.Error("d2d", "инициализация", ex); }
        }
        
        // Переаллокация при потере D3D-устройства. Число попыток ограничено —
        // разорванный драйвер не должен крутить восстановление бесконечно.
        private void RecoverDirect2D() {
            if (IsDisposed || !IsHandleCreated) return;
            if (d2d != null && d2d.Unsupported) return;
            // After five losses, recovery stops and the canvas stays on GDI+. The count is reset
            // when a Direct2D frame is shown, in OnDirect2DFrameShown.
            if (++d2dRecoveries > 5) { App.PerformanceLogger.Event("d2d", "устройство теряется снова и снова — остаюсь на GDI"); if (canvas != null) canvas.Invalidate(); return; }
            // Recreation is posted so it runs outside the device-lost notification that triggered
            // it.
            BeginInvoke((Action)(() => { if (IsDisposed || canvas == null) return;
                App.PerformanceLogger.Event("d2d", "устройство потеряно — поднимаю поверхность заново ({0})", d2dRecoveries);
                InitializeDirect2D(); canvas.Invalidate(); }));
        }
        
        public void ApplyZoom(float delta, Point canvasMousePos = default(Point)) {
            // One wheel notch is one zoom step, whatever its delta.
            ApplyZoomSteps(delta > 0 ? 1 : -1, canvasMousePos);
        }

        public void ApplyZoomSteps(double steps, Point canvasMousePos = default(Point)) {
            if (steps == 0) return;
            // Multiplicative, so a step is the same relative distance at any
            // zoom level; one step is a factor of 1.25.
            float target = targetZoom * (float)Math.Pow(1.25, steps);
            target = Math.Max(zoomMin, Math.Min(zoomMax, target));
            // A target that is already reached and not animating does nothing. While the timer
            // runs, the new target is just picked up by the next tick.
            if (Math.Abs(target - targetZoom) < 0.0001f && !zoomTimer.Enabled) return;
            targetZoom = target;
            
            // Both branches start the animation the same way. Only the anchor differs: the cursor
            // position, or none, which means the viewport centre. A default(Point) cursor at
            // exactly 0,0 is treated as no cursor.
            if (!zoomTimer.Enabled && canvasMousePos != default(Point)) {
                zoomMousePos = canvasMousePos;
                canvas.BeginZoomAnimation();
                zoomTimer.Start();
                // The first tick runs at once so the zoom reacts in the same input event, without
                // waiting one timer interval.
                ZoomTimer_Tick(this, EventArgs.Empty);
            } else if (!zoomTimer.Enabled) {
                zoomMousePos = default(Point);
                canvas.BeginZoomAnimation();
                zoomTimer.Start();
                ZoomTimer_Tick(this, EventArgs.Empty);
            }
        }
        
        private void ZoomTimer_Tick(object sender, EventArgs e) {
            long stamp = Stopwatch.GetTimestamp();
            // The first frame after a stop has no earlier stamp, so it assumes one 16 ms frame.
            double elapsedMs = zoomFrameTicks == 0 ? 16.0 : (stamp - zoomFrameTicks) * 1000.0 / Stopwatch.Frequency;
            // A second call within half a millisecond, for example a timer tick and a posted frame
            // step together, is ignored so the zoom does not advance twice for one frame.
            if (elapsedMs < 0.5) return;
            zoomFrameTicks = stamp;
            // The elapsed time is capped at 64 ms so a stall makes at most a four-frame jump, not
            // a leap to the target.
            elapsedMs = Math.Min(64.0, elapsedMs);
            // Each 16 ms closes 35% of the remaining gap, whatever the frame rate. For 32 ms,
            // remaining = 0.65² ≈ 0.42, so the step covers about 58% of the gap.
            float remaining = (float)Math.Pow(1.0 - 0.35f, elapsedMs / 16.0);
            float step = 1.0f - remaining;
            float diff = targetZoom - zoomLevel;
            // The stopping tolerance is relative: at zoom 2.0, the animation stops once it is
            // within 0.002 of the target.
            if (Math.Abs(diff) < 0.001f * zoomLevel) { // Stop before repeated invalidation become visible CPU use.
                zoomLevel = targetZoom;
                zoomTimer.Stop(); zoomFrameTicks = 0;
                canvas.EndZoomAnimation();
            } else {
                zoomLevel += diff * step;
            }
            ApplyZoomInternal();
        }

        internal void OnDirect2DFrameShown() { d2dRecoveries = 0; }
        internal void OnCanvasFramePresented() {
            // At most one queued zoom step at a time while the zoom animates.
            if (zoomStepPosted || zoomTimer == null || !zoomTimer.Enabled || IsDisposed || !IsHandleCreated) return;
            zoomStepPosted = true;
            // The flag is cleared inside the posted call, so a new step can only be queued after
            // the previous one has run. This keeps the zoom tied to presented frames without
            // flooding the message queue.
            BeginInvoke((Action)(() => { zoomStepPosted = false; if (zoomTimer.Enabled && !IsDisposed) ZoomTimer_Tick(this, EventArgs.Empty); }));
        }

        private void UpdateCanvasSize() {
            canvas.Size = GetScaledImageSize();
            if (Direct2DReady) {
                d2d.Resize(canvas.Width, canvas.Height);
            }
        }
        
        private void ApplyZoomInternal() {
            if (IsDisposed || scrollContainer == null || !scrollContainer.IsHandleCreated || scrollContainer.IsDisposed || canvas == null || canvas.IsDisposed) return; // Do not size a canvas until pixels are available.
            int w = scrollContainer.ClientSize.Width;
            int h = scrollContainer.ClientSize.Height;
            // A client area under 10 px means layout has not happened yet, so the form size is
            // used instead.
            if (w < 10) w = this.Width;
            if (h < 10) h = this.Height;

            float iw = bounds.Width * zoomLevel;
            float ih = bounds.Height * zoomLevel;
            float oldScale = canvas.DrawScale;
            PointF focus = zoomMousePos != default(Point) ? new PointF(zoomMousePos.X, zoomMousePos.Y) : new PointF(w / 2f, h / 2f);
            float x = (w - iw) / 2f;
            float y = (h - ih) / 2f;
            // The image point under the focus stays under the focus. For example, with the focus
            // at 400, DrawX 100 and old scale 2, the anchor is image x 150; at zoom 3 the new x is
            // 400 − 450 = −50. Before any scale is known, the image is simply centred.
            if (oldScale > 0.0001f) { // Zoom around the cursor/viewport anchor, not the capture origin.
                float anchorX = (focus.X - canvas.DrawX) / oldScale;
                float anchorY = (focus.Y - canvas.DrawY) / oldScale;
                x = focus.X - anchorX * zoomLevel;
                y = focus.Y - anchorY * zoomLevel;
            }
            // Snapping is applied only once the zoom has reached its target. Snapping every
            // animation frame would make the image jitter by up to half a pixel against the
            // cursor.
            bool settled = Math.Abs(targetZoom - zoomLevel) < 0.0001f;
            float retainedX = AnnotationCanvas.ClampOffset(x, w, iw);
            float retainedY = AnnotationCanvas.ClampOffset(y, h, ih);
            // Keep the magnifying cursor fixed in image space while the displayed
            // scale is still animating; the final stationary frame is snapped to
            // whole pixels once for sharp rendering.
            canvasDrawX = settled ? Snap(retainedX) : retainedX;
            canvasDrawY = settled ? Snap(retainedY) : retainedY;
            canvasDrawScale = zoomLevel;
            
            if (Direct2DReady && (d2d.TargetWidth != w || d2d.TargetHeight != h)) {
                d2d.Resize(w, h);
            }
            
            canvas.SetViewportTransform(canvasDrawScale, canvasDrawX, canvasDrawY);
            ShowZoomIndicator();
        }

        private static float Snap(float value) { return (float)Math.Round(value, MidpointRounding.AwayFromZero); }
        
        public void ApplyZoomDirect(float delta) {
            // This is an additive jump with no animation, unlike the multiplicative steps. The
            // target is set too, so a running animation does not pull the zoom back.
            targetZoom = Math.Max(zoomMin, Math.Min(zoomMax, zoomLevel + delta));
            zoomLevel = targetZoom;
            zoomMousePos = default(Point);
            ApplyZoomInternal();
        }

        private void ShowZoomIndicator() {
            // Indicator fades in quickly and fades out again after a delay.
            if (canvas == null || canvas.IsDisposed) return;
            canvas.Motion.Toward(ZoomBoxKey, 1f, 130, 0);
            zoomLastChangeTime = DateTime.Now;
            zoomFadeTimer.Stop();
            zoomFadeTimer.Interval = ZoomFadeDelayMs;
            zoomFadeTimer.Start();
        }
        
        private void ZoomFadeTimer_Tick(object sender, EventArgs e) {
            zoomFadeTimer.Stop();
            if (canvas == null || canvas.IsDisposed) return;
            canvas.Motion.Toward(ZoomBoxKey, 0f, ZoomFadeDurationMs, 0);
        }

        private void CenterImage() {
            if (canvas == null || bounds.Width <= 0) return;
            int w = scrollContainer.ClientSize.Width;
            int h = scrollContainer.ClientSize.Height;
            if (w < 10) w = this.Width;
            if (h < 10) h = this.Height;

            float iw = bounds.Width * zoomLevel;
            float ih = bounds.Height * zoomLevel;
            if (boundsAnimating && animImageCenter.HasValue) {
                // Resize/relayout frames sample the bounds animator and keep
                // the image center at those fractional locations. The final
                // frame snaps once (below).
                float formLeft = this.Left + (scrollContainer == null ? 0 : scrollContainer.Left);
                float formTop = this.Top + (scrollContainer == null ? 0 : scrollContainer.Top);
                canvasDrawX = animImageCenter.Value.X - formLeft - iw / 2f;
                canvasDrawY = animImageCenter.Value.Y - formTop - ih / 2f;
            } else {
                canvasDrawX = Snap((w - iw) / 2f);
                canvasDrawY = Snap((h - ih) / 2f);
            }
            canvasDrawScale = zoomLevel;
            
            if (Direct2DReady && (d2d.TargetWidth != w || d2d.TargetHeight != h)) d2d.Resize(w, h);
            canvas.SetViewportTransform(canvasDrawScale, canvasDrawX, canvasDrawY);
            canvas.Invalidate();
        }

        public void Undo() { if (canvas != null) { canvas.Undo(); } }

        public void AddUndoAction(string type, object item) {
            undoStack.Add(new UndoAction(type, item));
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);

            // The editor may inherit initial geometry larger than the work area.
            // Clamp it so the window cannot start with handles outside it.
            try {
                Rectangle area = ScreenGeometry.ActiveWorkingArea;
                Size size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
                int left = Math.Max(area.Left, Math.Min(Left, area.Right - size.Width));
                int top = Math.Max(area.Top, Math.Min(Top, area.Bottom - size.Height));
                // Geometry is changed and logged only when the window actually needed moving or
                // shrinking.
                if (size != Size || left != Left || top != Top) { Bounds = new Rectangle(left, top, size.Width, size.Height); App.PerformanceLogger.Event("редактор", "окно вписано в экран: {0}x{1}", size.Width, size.Height); }
            } catch { }
            BeginHintReveal(false);
        }

        // ── Task verification ──
        internal bool HasMarks { get { return canvas != null && canvas.Highlights.Count + canvas.Arrows.Count + canvas.Markers.Count + canvas.TextBlocks.Count + canvas.CommentBubbles.Count > 0; } }

        // What the shot says about itself: one short Russian sentence per mark,
        // positioned 3×3 within the shot.
        internal List<string> MarkSummaries() {
            var list = new List<string>();
            if (canvas == null) return list;
            var area = CropRect.Width > 0 && CropRect.Height > 0 ? CropRect : new Rectangle(0, 0, bounds.Width, bounds.Height);
            // A frame is placed by its centre, and an arrow by its tip. Blank captions and bubbles
            // are left out.
            foreach (HighlightRect hl in canvas.Highlights) list.Add("рамка " + Where(Center(hl.Rect), area) + Effect(hl));
            foreach (ArrowAnnotation arr in canvas.Arrows) list.Add("стрелка указывает " + Where(arr.End, area));
            foreach (NumberMarker m in canvas.Markers) list.Add("цифровая метка " + m.Number + " " + Where(m.Location, area));
            foreach (TextBlock t in canvas.TextBlocks) if (!string.IsNullOrWhiteSpace(t.Text)) list.Add("подпись «" + t.Text.Trim() + "» " + Where(t.Location, area));
            foreach (CommentBubble b in canvas.CommentBubbles) if (!string.IsNullOrWhiteSpace(b.Text)) list.Add("реплика «" + b.Text.Trim() + "» " + Where(b.Location, area));
            return list;
        }

        // Where the shot wants the reader to LOOK, relative to the cropped area.
        // Highlights that hide their content are skipped; arrows and then number
        // markers are used only when nothing else gave a focus.
        internal Rectangle? FocusForModel() {
            if (canvas == null) return null;
            var area = CropRect.Width > 0 && CropRect.Height > 0 ? CropRect : new Rectangle(0, 0, bounds.Width, bounds.Height);
            Rectangle focus = Rectangle.Empty;
            Action<Rectangle> include = delegate(Rectangle r) { focus = focus.IsEmpty ? r : Rectangle.Union(focus, r); };
            foreach (HighlightRect hl in canvas.Highlights) {
                if (hl.CurrentBlurState == BlurState.BlurInside || hl.CurrentBlurState == BlurState.MotionInside) continue;
                include(hl.Rect);
            }
            // Each arrow tip stands for a 220×140 region around it, and each marker for a 200×120
            // region.
            if (focus.IsEmpty) foreach (ArrowAnnotation arr in canvas.Arrows) include(new Rectangle(arr.End.X - 110, arr.End.Y - 70, 220, 140));
            if (focus.IsEmpty) foreach (NumberMarker m in canvas.Markers) include(new Rectangle(m.Location.X - 100, m.Location.Y - 60, 200, 120));
            if (focus.IsEmpty) return null;
            // The 16 px margin is added before clipping to the crop area. The result is then moved
            // into crop-relative coordinates.
            focus.Inflate(16, 16);
            focus = Rectangle.Intersect(focus, area);
            if (focus.Width <= 0 || focus.Height <= 0) return null;
            focus.Offset(-area.X, -area.Y);
            return focus;
        }

        private static Point Center(Rectangle r) { return new Point(r.X + r.Width / 2, r.Y + r.Height / 2); }
        private static string Effect(HighlightRect hl) {
            switch (hl.CurrentBlurState) {
                case BlurState.BlurInside: case BlurState.MotionInside: return " (внутри неё содержимое скрыто размытием)";
                case BlurState.BlurOutside: case BlurState.MotionOutside: return " (вокруг неё фон размыт)";
                default: return "";
            }
        }
        private static string Where(Point p, Rectangle area) {
            if (area.Width <= 0 || area.Height <= 0) return "на кадре";
            // The shot is split into thirds. For a point at fx 0.5 and fy 0.1, the result is "по
            // центру вверху". A point outside the area falls into the nearest edge band.
            float fx = (p.X - area.X) / (float)area.Width, fy = (p.Y - area.Y) / (float)area.Height;
            string h = fx < 0.34f ? "слева" : fx > 0.66f ? "справа" : "по центру";
            string v = fy < 0.34f ? "вверху" : fy > 0.66f ? "внизу" : "в средней части";
            return h + " " + v;
        }

        // The current shot, flattened in its model form.
        internal Bitmap GetCroppedImageForModel() { return GetCroppedCompositeImage(true); }

        // ── Save & Copy Functions ──
        // Returns the composite cropped to the crop region (the full composite
        // when the region covers it), or null when the region is empty.
        private Bitmap GetCroppedCompositeImage() { return GetCroppedCompositeImage(false); }

        // forModel: use the canvas's composite prepared for the model instead
        // of the full composite.
        private Bitmap GetCroppedCompositeImage(bool forModel) {
            var fullComp = forModel ? canvas.GetCompositeImageForModel() : canvas.GetFullCompositeImage();
            if (fullComp == null) return null;
            var imageBounds = new Rectangle(0, 0, fullComp.Width, fullComp.Height);
            // Intersecting with the image bounds keeps a crop rectangle that lies partly outside
            // the composite within its pixels. An empty crop rectangle also gives an empty
            // intersection, so the result is null.
            var cropBounds = Rectangle.Intersect(cropRect, imageBounds);
            if (cropBounds.Width <= 0 || cropBounds.Height <= 0) { fullComp.Dispose(); return null; }
            // When the crop covers the whole composite, the composite itself is returned. The
            // caller owns it either way, and the other paths dispose it.
            if (cropBounds == imageBounds) return fullComp;
            var cropComp = new Bitmap(cropBounds.Width, cropBounds.Height, PixelFormat.Format32bppArgb);
            // The source and destination rectangles are the same size, so this is a 1:1 pixel copy
            // of the crop region.
            using (Graphics g = Graphics.FromImage(cropComp)) g.DrawImage(fullComp, new Rectangle(0, 0, cropComp.Width, cropComp.Height), cropBounds, GraphicsUnit.Pixel);
            fullComp.Dispose();
            return cropComp;
        }

        // For diagnostics — returns the composite of annotations and cropped region.
        internal Bitmap GetCroppedCompositeImageForDiagnostics() { return GetCroppedCompositeImage(); }

        // Hands the final image to the assignment manager for its capture
        // context. Exactly once — a second commit has nothing left.
        private void CommitAssignmentCapture() {
            // The context is cleared before the manager is called, so a commit that throws still
            // counts as used and is never retried. A negative value means nothing is pending.
            int context = assignmentCaptureContext;
            if (context < 0) return;
            assignmentCaptureContext = -1;
            try { using (var shot = GetCroppedImageForModel()) App.AssignmentManager.CommitCapture(shot, context); }
            catch (Exception ex) { App.PerformanceLogger.Error("задание", "снимок для проверки", ex); }
        }

        // Copies and notifies the user on failure.
        private bool CopyToClipboard() {
            string error;
            if (TryCopyToClipboard(out error)) return true;
            App.PerformanceLogger.Event("буфер", "копирование не выполнено: {0}", error);
            NotifyUser("Не удалось скопировать", "Буфер обмена недоступен. Снимок оставлен в редакторе; попробуйте ещё раз или сохраните его через Ctrl+S.", ToolTipIcon.Warning, 6000);
            return false;
        }

        internal bool TryCopyToClipboard(out string error) {
            error = null;
            try {
                using (Bitmap finalImage = GetCroppedCompositeImage()) {
                    if (finalImage == null) { error = "Пустая область снимка."; return false; }
                    using (Bitmap flattened = FlattenForOpaqueFormat(finalImage)) ClipboardImageWriter.Invoke(flattened);
                }
                // The commit follows a successful clipboard write; an exception from the writer
                // skips it and comes back as the error text.
                CommitAssignmentCapture();
                return true;
            } catch (Exception ex) {
                error = ex.Message;
                return false;
            }
        }

        // PNG can preserve straight alpha; BMP/JPEG cannot and some readers
        // expose undefined alpha as an all-transparent image. Composite the
        // image onto an opaque white page.
        private static Bitmap FlattenForOpaqueFormat(Bitmap image) {
            // 24bpp has no alpha, and clearing to white first blends any transparent pixels
            // against white. A pixel with alpha 0 comes out white, not black.
            var flattened = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb);
            try {
                using (Graphics g = Graphics.FromImage(flattened)) { g.Clear(Color.White); g.DrawImageUnscaled(image, 0, 0); }
                return flattened;
            } catch { flattened.Dispose(); throw; }
        }

        internal void SaveImageToFile(string path) {
            string full = Path.GetFullPath(path);
            string dir = Path.GetDirectoryName(full);
            // The temporary file sits next to the target so the final replace or move stays on one
            // volume. The GUID keeps two saves into the same folder from colliding.
            string tmp = Path.Combine(dir, ".autoformat-" + Guid.NewGuid().ToString("N") + ".tmp");
            string ext = Path.GetExtension(full).ToLowerInvariant();
            // Any extension other than .jpg, .jpeg or .bmp, including none, is saved as PNG.
            ImageFormat format = ext == ".jpg" || ext == ".jpeg" ? ImageFormat.Jpeg : ext == ".bmp" ? ImageFormat.Bmp : ImageFormat.Png;
            try {
                using (Bitmap final = GetCroppedCompositeImage()) {
                    if (final == null) throw new InvalidOperationException("Область снимка пуста.");
                    // Only PNG keeps the alpha channel; the other formats go through
                    // FlattenForOpaqueFormat first.
                    if (format == ImageFormat.Png) {
                        final.Save(tmp, format);
                    } else {
                        using (Bitmap flattened = FlattenForOpaqueFormat(final)) flattened.Save(tmp, format);
                    }
                }
                // The image is written to a temporary file in the same directory first, so a
                // failed encode never leaves a half-written file at the target. File.Replace swaps
                // in over an existing file and File.Move covers a new one; the finally block
                // removes the temporary file only when it is still there after a failure.
                if (File.Exists(full)) File.Replace(tmp, full, null); else File.Move(tmp, full);
                // The assignment capture is committed only after the file is in place. A throw
                // before this line leaves the context unconsumed, so a later copy or save can
                // still commit it.
                CommitAssignmentCapture();
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }

        private void NotifyUser(string title, string message, ToolTipIcon icon, int timeout = 3000) {
            if (TrayApp.Instance != null) TrayApp.Instance.ShowNotification(title, message, icon, timeout);
            else {
                // A dialog through a disposed owner would fail.
                if (IsDisposed || Disposing) return;
                DarkDialog.Say(this, title, message, null);
            }
        }
    }
}
