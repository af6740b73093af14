using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Effects;
using WindowCapture.Helpers;
using WindowCapture.Integration;
using WindowCapture.Models;

namespace WindowCapture.UI {
    /// <summary>
    /// The editor's painted interface (glass buttons, zoom and file name boxes, volume), the frame
    /// of the maximize animation, the background outside frames, and the helpers of the quick
    /// insert that choose the document and redraw textual marks.
    /// </summary>
    public partial class EditorForm {
        // ── Background outside frames ──

        /// <summary>
        /// Rebuilds the picture frames leave around themselves: the shot blurred by
        /// Settings.BackgroundBlur and darkened by Settings.DimAlpha, alpha kept.
        /// </summary>
        private void CreateBlurredBitmap() {
            if (captured == null) return;
            Bitmap next = null;
            try {
                using (PerformanceLogger.Time("редактор", "фон вне рамок")) {
                    int strength = (int)Math.Round(Settings.BackgroundBlur);
                    Bitmap source = strength > 0 ? BitmapHelper.PyramidBlur(captured, strength) : captured;
                    try {
                        next = new Bitmap(captured.Width, captured.Height, PixelFormat.Format32bppArgb);
                        float keep = 1f - Math.Max(0, Math.Min(255, Settings.DimAlpha)) / 255f;
                        using (Graphics g = Graphics.FromImage(next))
                        using (ImageAttributes dim = new ImageAttributes()) {
                            // Darkening scales the colour only, so transparent corners stay transparent.
                            dim.SetColorMatrix(new ColorMatrix { Matrix00 = keep, Matrix11 = keep, Matrix22 = keep });
                            g.DrawImage(source, new Rectangle(0, 0, next.Width, next.Height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, dim);
                        }
                    } finally { if (!ReferenceEquals(source, captured)) source.Dispose(); }
                }
            } catch (Exception ex) {
                PerformanceLogger.Error("редактор", "фон вне рамок", ex);
                if (next != null) next.Dispose();
                return;
            }
            Bitmap old = blurredBitmap;
            blurredBitmap = next;
            if (old != null) old.Dispose();
            if (Direct2DReady) d2d.UploadBlurredBitmap(blurredBitmap);
            if (canvas != null) canvas.Invalidate();
        }

        // ── Glass buttons ──

        /// <summary>Eases button <paramref name="i"/> toward its hover state.</summary>
        private void GlideButton(int i) {
            if (canvas == null || canvas.IsDisposed || i < 0 || i >= ButtonKeys.Length) return;
            bool on = hoverBtnHovered != null && hoverBtnHovered[i];
            canvas.Motion.Toward(ButtonKeys[i], on ? 1f : 0f, on ? 120 : 200, on ? 0f : 1f);
            canvas.Invalidate();
        }

        /// <summary>
        /// Settings, Word (or closing the panel), minimize, maximize/restore and close: dark glass
        /// that lights up as the cursor comes near (hoverBtnGlow) and fills under it.
        /// </summary>
        private void PaintGlassButtons(Graphics g) {
            if (hoverBtnGlow == null || scrollContainer == null) return;
            SmoothingMode smoothing = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int radius = Dpi.Px(8);
            for (int i = 0; i < 5; i++) {
                Rectangle r = GetGlassBtnRect(i);
                if (r.IsEmpty) continue;
                float glow = hoverBtnGlow[i];
                float hover = canvas != null ? canvas.Motion.Value(ButtonKeys[i], hoverBtnHovered[i] ? 1f : 0f) : (hoverBtnHovered[i] ? 1f : 0f);
                if (glow > 0.01f) {
                    Rectangle halo = Rectangle.Inflate(r, Dpi.Px(5), Dpi.Px(5));
                    Draw.FillRounded(g, Color.FromArgb((int)(38 * glow), Theme.Accent), halo, radius + Dpi.Px(5));
                }
                Color face = Theme.Mix(Theme.Ink, i == 4 ? Theme.DangerButton : Theme.ButtonHover, hover);
                Draw.FillRounded(g, Color.FromArgb((int)(150 + 90 * Math.Max(glow, hover)), face), r, radius);
                Draw.DrawRounded(g, Color.FromArgb((int)(70 + 130 * glow), Theme.ButtonEdge), Dpi.Line, r, radius);
                Color ink = Color.FromArgb((int)(160 + 95 * Math.Max(glow, hover)), Theme.Text);
                PaintGlassIcon(g, i, r, ink);
            }
            g.SmoothingMode = smoothing;
        }

        private void PaintGlassIcon(Graphics g, int index, Rectangle r, Color ink) {
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
            float s = Dpi.Px(5);
            using (Pen pen = new Pen(ink, Math.Max(1f, Dpi.PxF(1.6f))) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
                switch (index) {
                    case 0:
                        // Gear: a ring with six teeth.
                        g.DrawEllipse(pen, cx - s * 0.55f, cy - s * 0.55f, s * 1.1f, s * 1.1f);
                        for (int k = 0; k < 6; k++) {
                            double a = Math.PI / 3 * k;
                            g.DrawLine(pen, cx + (float)Math.Cos(a) * s * 0.95f, cy + (float)Math.Sin(a) * s * 0.95f,
                                            cx + (float)Math.Cos(a) * s * 1.35f, cy + (float)Math.Sin(a) * s * 1.35f);
                        }
                        break;
                    case 1:
                        if (insertPanel != null && insertPanel.Visible) {
                            // The panel is open: a chevron that sends it back.
                            g.DrawLines(pen, new[] { new PointF(cx - s * 0.4f, cy - s), new PointF(cx + s * 0.5f, cy), new PointF(cx - s * 0.4f, cy + s) });
                        } else {
                            using (Font font = AppFonts.UiDevicePx(Dpi.PxF(13f), FontStyle.Bold))
                            using (SolidBrush brush = new SolidBrush(ink))
                            using (StringFormat centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }) {
                                SmoothText(g);
                                g.DrawString("W", font, brush, new RectangleF(r.X, r.Y + Dpi.Px(1), r.Width, r.Height), centre);
                            }
                        }
                        break;
                    case 2:
                        g.DrawLine(pen, cx - s, cy + s * 0.3f, cx + s, cy + s * 0.3f);
                        break;
                    case 3:
                        if (ShownMaximized) {
                            g.DrawRectangle(pen, cx - s, cy - s * 0.55f, s * 1.45f, s * 1.45f);
                            g.DrawLines(pen, new[] { new PointF(cx - s * 0.55f, cy - s), new PointF(cx + s, cy - s), new PointF(cx + s, cy + s * 0.45f) });
                        } else g.DrawRectangle(pen, cx - s, cy - s * 0.85f, s * 2f, s * 1.7f);
                        break;
                    case 4:
                        g.DrawLine(pen, cx - s * 0.85f, cy - s * 0.85f, cx + s * 0.85f, cy + s * 0.85f);
                        g.DrawLine(pen, cx + s * 0.85f, cy - s * 0.85f, cx - s * 0.85f, cy + s * 0.85f);
                        break;
                }
            }
        }

        /// <summary>Maximized, by the system's state or, where no window manager keeps one, by filling the working area after a maximize.</summary>
        private bool ShownMaximized { get { return WindowState == FormWindowState.Maximized || (maximizedInPlace && Bounds == Screen.FromControl(this).WorkingArea); } }

        private static void SmoothText(Graphics g) { g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit; }

        // ── Zoom, file name and volume boxes ──

        /// <summary>A rounded box with one line of text, faded by <paramref name="alpha"/>.</summary>
        private static Rectangle PaintBox(Graphics g, string text, int centreX, int top, int maxWidth, float alpha, bool bold) {
            using (Font font = AppFonts.UiDevicePx(Dpi.PxF(13f), bold ? FontStyle.Bold : FontStyle.Regular))
            using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisPath }) {
                SizeF size = g.MeasureString(text, font);
                int padX = Dpi.Px(14), padY = Dpi.Px(6);
                int w = Math.Max(Dpi.Px(40), Math.Min(maxWidth, (int)Math.Ceiling(size.Width) + padX * 2));
                int h = (int)Math.Ceiling(size.Height) + padY * 2;
                Rectangle box = new Rectangle(centreX - w / 2, top, w, h);
                if (alpha <= 0.005f) return box;
                SmoothingMode smoothing = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Draw.FillRounded(g, Color.FromArgb((int)(205 * alpha), Theme.Ink), box, h / 2);
                Draw.DrawRounded(g, Color.FromArgb((int)(120 * alpha), Theme.Line), Dpi.Line, box, h / 2);
                using (SolidBrush brush = new SolidBrush(Color.FromArgb((int)(255 * alpha), Theme.Text))) {
                    SmoothText(g);
                    g.DrawString(text, font, brush, new RectangleF(box.X + padX / 2f, box.Y, box.Width - padX, box.Height), format);
                }
                g.SmoothingMode = smoothing;
                return box;
            }
        }

        /// <summary>The zoom level, centred at the top of the viewport, shifted by (dx, dy).</summary>
        private void PaintZoomIndicatorAt(Graphics g, int dx, int dy) {
            float alpha = zoomIndicatorAlpha;
            if (alpha <= 0.005f || scrollContainer == null) { lastZoomBox = Rectangle.Empty; return; }
            string text = Math.Round(zoomLevel * 100) + " %";
            Rectangle box = PaintBox(g, text, dx + scrollContainer.ClientSize.Width / 2, dy + Dpi.Px(8), Dpi.Px(160), alpha, true);
            lastZoomBox = new Rectangle(box.X - dx, box.Y - dy, box.Width, box.Height);
            if (alpha < 1f) EditorMotion.Report("масштаб", alpha);
        }

        /// <summary>
        /// Viewer mode: the file's name and size at the top; it steps down under the zoom box
        /// while that one shows.
        /// </summary>
        private void PaintFileNameIndicator(Graphics g) {
            float alpha = fileNameAlpha;
            if (!viewerMode || captured == null || scrollContainer == null || alpha <= 0.005f) { lastNameBox = Rectangle.Empty; return; }
            string text = Path.GetFileName(viewerFile) + "  ·  " + captured.Width + "×" + captured.Height;
            int below = lastZoomBox.IsEmpty ? 0 : (int)Math.Round((lastZoomBox.Height + Dpi.Px(6)) * zoomIndicatorAlpha);
            int width = scrollContainer.ClientSize.Width;
            lastNameBox = PaintBox(g, text, width / 2, Dpi.Px(8) + below, Math.Max(Dpi.Px(80), width - Dpi.Px(240)), alpha, false);
        }

        /// <summary>Media files only: the volume as a short bar at the bottom left.</summary>
        private void PaintVolumeIndicator(Graphics g) {
            if ((!isVideoFile && !isAudioFile) || canvas == null || scrollContainer == null) return;
            float alpha = canvas.Motion.Value(VolumeKey, 0f);
            if (alpha <= 0.005f) return;
            Rectangle box = PaintBox(g, "Громкость " + (int)Math.Round(videoVolume * 100) + " %", Dpi.Px(110), scrollContainer.ClientSize.Height - Dpi.Px(56), Dpi.Px(200), alpha, false);
            Rectangle bar = new Rectangle(box.X + Dpi.Px(12), box.Bottom - Dpi.Px(5), (int)((box.Width - Dpi.Px(24)) * videoVolume), Dpi.Px(2));
            using (SolidBrush fill = new SolidBrush(Color.FromArgb((int)(255 * alpha), Theme.Accent))) g.FillRectangle(fill, bar);
        }

        /// <summary>Viewer mode: the file name comes in shortly after opening and fades after a while.</summary>
        private void ShowFileName() {
            if (canvas == null) return;
            if (delayedNameTimer == null) {
                delayedNameTimer = new Timer { Interval = 250 };
                delayedNameTimer.Tick += delegate {
                    delayedNameTimer.Stop();
                    if (canvas == null || canvas.IsDisposed) return;
                    canvas.Motion.Toward(NameBoxKey, 1f, 220, 0f);
                    canvas.Invalidate();
                    fileNameFadeTimer.Stop();
                    fileNameFadeTimer.Start();
                };
                fileNameFadeTimer = new Timer { Interval = 2800 };
                fileNameFadeTimer.Tick += delegate {
                    fileNameFadeTimer.Stop();
                    if (canvas == null || canvas.IsDisposed) return;
                    canvas.Motion.Toward(NameBoxKey, 0f, 500, 1f);
                    canvas.Invalidate();
                };
            }
            delayedNameTimer.Stop();
            delayedNameTimer.Start();
        }

        // ── Media player bridge ──

        /// <summary>One wheel notch over the player: the volume moves and its box shows for a moment.</summary>
        internal void AdjustVideoVolume(float delta) {
            videoVolume = Math.Max(0f, Math.Min(1f, videoVolume + delta));
            if (canvas == null || canvas.IsDisposed) return;
            canvas.Motion.Toward(VolumeKey, 1f, 120, 0f);
            if (videoControlsFadeTimer == null) {
                videoControlsFadeTimer = new Timer { Interval = 1200 };
                videoControlsFadeTimer.Tick += delegate {
                    videoControlsFadeTimer.Stop();
                    if (canvas != null && !canvas.IsDisposed) { canvas.Motion.Toward(VolumeKey, 0f, 400, 1f); canvas.Invalidate(); }
                };
            }
            videoControlsFadeTimer.Stop();
            videoControlsFadeTimer.Start();
            canvas.Invalidate();
        }

        internal void ToggleVideoPlayback() {
            videoPaused = !videoPaused;
            PerformanceLogger.Event("редактор", "проигрывание: {0}", videoPaused ? "пауза" : "идёт");
            if (canvas != null) canvas.Invalidate();
        }

        /// <summary>Right-button drag over the player seeks: the start, each move, the release.</summary>
        internal void StartRmbSeek(int x) { rmbSeekFrom = x; rmbSeekAt = x; }
        internal void UpdateRmbSeek(int x) { if (rmbSeekFrom >= 0) rmbSeekAt = x; }
        internal void EndRmbSeek() {
            if (rmbSeekFrom < 0) return;
            PerformanceLogger.Event("редактор", "перемотка на {0} px", rmbSeekAt - rmbSeekFrom);
            rmbSeekFrom = -1;
        }

        // ── Maximize animation ──

        private Rectangle compositeStart, compositeTarget, compositeStage;
        private int compositeRadius;

        /// <summary>
        /// One frame of the maximize/restore film on the animation surface (stage coordinates).
        /// The first call (scales 0) is made before the window leaves its place: it notes start,
        /// target and stage and shows the window as it is. Later frames draw the window at its
        /// eased bounds: the background, the old picture of the window fading out
        /// (<paramref name="fade"/>), the picture art gliding by (<paramref name="dx"/>,
        /// <paramref name="dy"/>) at the current zoom, and the four corners of the buttons layer.
        /// </summary>
        private void CompositeFrame(Graphics g, Bitmap initial, float dx, float dy, double scaleX, double scaleY,
                                    Bitmap art, Bitmap buttons, double fade, int artPad) {
            if (scaleX <= 0 && scaleY <= 0) {
                compositeStart = Bounds;
                bool restore = ShownMaximized;
                compositeTarget = restore ? (boundsBeforeMaximize.Width > 0 ? boundsBeforeMaximize : RestoreBounds) : Screen.FromControl(this).WorkingArea;
                compositeStage = Rectangle.Union(compositeStart, compositeTarget);
                compositeRadius = 8;
                try { compositeRadius = (int)Math.Round(8.0 * WindowCapture.Native.WinApi.WindowDpi(Handle) / 96.0); } catch (Exception) { }
                if (initial != null) g.DrawImageUnscaled(initial, compositeStart.X - compositeStage.X, compositeStart.Y - compositeStage.Y);
                return;
            }
            double eased = Math.Max(0, Math.Min(1, 1 - fade));
            RectangleF now = Lerp(compositeStart, compositeTarget, eased);
            Rectangle r = Rectangle.Round(new RectangleF(now.X - compositeStage.X, now.Y - compositeStage.Y, now.Width, now.Height));
            if (DiagBoundsFrame != null) DiagBoundsFrame(Rectangle.Round(now));
            if (r.Width < 2 || r.Height < 2) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath outline = CreateRoundRectPath(r.X, r.Y, r.Width, r.Height, compositeRadius)) {
                using (SolidBrush back = new SolidBrush(AnnotationCanvas.EditorBack)) g.FillPath(back, outline);
                g.SetClip(outline);
                if (initial != null && fade > 0.003) {
                    using (ImageAttributes attrs = new ImageAttributes()) {
                        attrs.SetColorMatrix(new ColorMatrix { Matrix33 = (float)fade });
                        g.InterpolationMode = InterpolationMode.Bilinear;
                        g.DrawImage(initial, r, 0, 0, initial.Width, initial.Height, GraphicsUnit.Pixel, attrs);
                    }
                }
                if (art != null) {
                    PointF from = animImageCenter ?? new PointF(compositeStart.X + compositeStart.Width / 2f, compositeStart.Y + compositeStart.Height / 2f);
                    float cx = (float)(from.X + dx * eased) - compositeStage.X, cy = (float)(from.Y + dy * eased) - compositeStage.Y;
                    float artScale = Math.Min(1f, zoomLevel);
                    float local = zoomLevel / artScale;
                    RectangleF place = new RectangleF(cx - bounds.Width * zoomLevel / 2f - artPad * local, cy - bounds.Height * zoomLevel / 2f - artPad * local,
                        art.Width * local, art.Height * local);
                    g.InterpolationMode = InterpolationMode.Bilinear;
                    g.DrawImage(art, place, new RectangleF(0, 0, art.Width, art.Height), GraphicsUnit.Pixel);
                }
                if (buttons != null) {
                    int hx = buttons.Width / 2, hy = buttons.Height / 2;
                    int panelW = insertPanel != null && !insertPanel.IsDisposed && insertPanel.Visible ? InsertPanel.PanelWidth : 0;
                    for (int qy = 0; qy < 2; qy++) for (int qx = 0; qx < 2; qx++) {
                        Rectangle src = new Rectangle(qx == 0 ? 0 : hx, qy == 0 ? 0 : hy, qx == 0 ? hx : buttons.Width - hx, qy == 0 ? hy : buttons.Height - hy);
                        Point at = new Point(qx == 0 ? r.X : r.Right - panelW - src.Width, qy == 0 ? r.Y : r.Bottom - src.Height);
                        g.DrawImage(buttons, new Rectangle(at, src.Size), src, GraphicsUnit.Pixel);
                    }
                }
                g.ResetClip();
                using (Pen edge = new Pen(WindowReveal.Edge, 1f)) g.DrawPath(edge, outline);
            }
        }

        /// <summary>Outline of a window with rounded corners; a radius of 0 or less gives square corners.</summary>
        private GraphicsPath CreateRoundRectPath(int x, int y, int width, int height, int dwmRadius) {
            return Draw.RoundedRect(new Rectangle(x, y, Math.Max(1, width), Math.Max(1, height)), dwmRadius);
        }

        /// <summary>
        /// The four corner radii a window with these bounds gets: none when it fills its working
        /// area (a maximized window has square corners), otherwise the system radius capped by
        /// half of the shorter side.
        /// </summary>
        private static float[] CombinedRadii(Rectangle r, int dwmRadius) {
            float radius = 0f;
            if (dwmRadius > 0 && r.Width > 0 && r.Height > 0) {
                bool fills = false;
                foreach (Screen s in Screen.AllScreens) if (s.WorkingArea == r) { fills = true; break; }
                if (!fills) radius = Math.Min(dwmRadius, Math.Min(r.Width, r.Height) / 2f);
            }
            return new[] { radius, radius, radius, radius };
        }

        /// <summary>How far apart two sets of radii are, 0…1: the difference against the larger of the two.</summary>
        private static double Distance(float[] a, float[] b) {
            double diff = 0, size = 0;
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++) {
                diff += (a[i] - b[i]) * (a[i] - b[i]);
                float m = Math.Max(Math.Abs(a[i]), Math.Abs(b[i]));
                size += m * m;
            }
            return size <= 0 ? 0 : Math.Sqrt(diff / size);
        }

        private static RectangleF Lerp(Rectangle start, Rectangle target, double t) {
            return new RectangleF(
                (float)(start.X + (target.X - start.X) * t), (float)(start.Y + (target.Y - start.Y) * t),
                (float)(start.Width + (target.Width - start.Width) * t), (float)(start.Height + (target.Height - start.Height) * t));
        }

        /// <summary>Ease in and out (cubic): the window starts and lands softly.</summary>
        private static double MaximizeCurve(double k) {
            if (k <= 0) return 0;
            if (k >= 1) return 1;
            return k < 0.5 ? 4 * k * k * k : 1 - Math.Pow(-2 * k + 2, 3) / 2;
        }

        /// <summary>
        /// Strength of the window's shadow between the two bounds, 0…1: a window that fills its
        /// working area has none.
        /// </summary>
        private static float ShadowStrength(Rectangle start, Rectangle target, double t) {
            Func<Rectangle, float> shade = r => {
                foreach (Screen s in Screen.AllScreens) if (s.WorkingArea == r) return 0f;
                return 1f;
            };
            float a = shade(start), b = shade(target);
            return (float)(a + (b - a) * Math.Max(0, Math.Min(1, t)));
        }

        // ── Quick insert helpers ──

        /// <summary>A warning from the insert path: written to the log and shown to the user.</summary>
        private void NotifyToolbarWarning(string what, string text, ToolTipIcon icon, int timeoutMs) {
            PerformanceLogger.Event("вставка", "{0}: {1}", what, text);
            string title = string.IsNullOrEmpty(what) ? "Вставка" : char.ToUpper(what[0]) + what.Substring(1);
            NotifyUser(title, text, icon, timeoutMs);
        }

        /// <summary>
        /// Picks the document the picture goes to: the one the shot was meant for while it is
        /// still open (with <paramref name="allowFallback"/>, Word's first document otherwise).
        /// Returns the text to insert, or null when there is no document to take it; the match
        /// carries the document and the assignment step the picture belongs to,
        /// <paramref name="picturesLocked"/> tells that the document is read-only.
        /// </summary>
        private string SelectInsertDocumentAndBookmark(string aiText, WordDocumentInfo document, bool allowFallback,
                                                       out Match<WordDocumentInfo> match, out bool picturesLocked,
                                                       bool? marked, List<string> marks, Rectangle? focus, ref int bookmarkValidation) {
            match = null;
            picturesLocked = false;
            List<WordDocumentInfo> open = WordIntegration.GetOpenDocuments();
            WordDocumentInfo live = ResolveLiveDocument(open, document, allowFallback);
            if (live == null) {
                PerformanceLogger.Event("вставка", "документ для рисунка не найден среди открытых ({0})", open.Count);
                return null;
            }
            bookmarkValidation++;
            WordIntegration.SelectedDocument = live;
            try { picturesLocked = Convert.ToBoolean(Com.Get(live.DocumentObject, "ReadOnly")); }
            catch (Exception ex) { PerformanceLogger.Event("вставка", "документ не сказал, открыт ли он только для чтения: {0}", ex.Message); }
            // The selection ties the picture to the step of the active assignment it shows.
            match = new Match<WordDocumentInfo>(live, MatchSelection.ForAssignment(aiText));
            PerformanceLogger.Event("вставка", "рисунок пойдёт в «{0}»{1}; пометок {2}{3}", live.Name,
                picturesLocked ? " (только для чтения)" : "", marks == null ? 0 : marks.Count, focus.HasValue ? ", есть фокус" : "");
            return aiText;
        }

        /// <summary>
        /// The picture for a document other than the one the marks were painted for: the textual
        /// marks are drawn again on the text base, or the visual base is used as it is. Returns a
        /// new bitmap the caller owns, or null without a base.
        /// </summary>
        private Bitmap DrawTextualMarksOntoImage(Bitmap markedTextBase, TextualMarkExtractResult markExt, Bitmap markedVisualBase) {
            Bitmap basis = markedTextBase ?? markedVisualBase;
            if (basis == null) return null;
            if (markExt != null && markExt.SymbolRequests != null && markExt.SymbolRequests.Count > 0 && markedTextBase != null) {
                TextualMarkPaintResult paint = null;
                try {
                    if (TextualMarkPainter.TryPaint(markedTextBase, markExt.SymbolRequests, out paint) && paint != null && paint.Image != null)
                        return paint.Image;
                } catch (Exception ex) { PerformanceLogger.Error("разметка", "повторная отрисовка пометок", ex); }
                if (paint != null) paint.Dispose();
            }
            return BitmapHelper.Clone32(markedVisualBase ?? basis);
        }
    }
}
