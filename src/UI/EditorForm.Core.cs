/*
 * Drives the editor window's animated maximize and restore, the five glass buttons in the scroll
 * container's corner, and the hint overlay painted over the canvas. ToggleMaximizeAnimated picks a
 * target rectangle and hands it to AnimateBounds. AnimateBounds captures the screen and shows an
 * AnimationSurface above the window. It then hides the window and resizes it to the union of both
 * rectangles, draws the frames, and finally settles the real bounds. The glass-button arrays and
 * timer are created by InitGlassButtons, and the other button methods return early while those
 * arrays are null. Hint painting records its drawn area in lastHintsBounds, which MarkMovingUi and
 * RenderResizeHints read back after a paint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

using WindowCapture.App;
using WindowCapture.Effects;
using WindowCapture.Helpers;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    public partial class EditorForm : Form, IWindowShot
    {
        private void ToggleMaximizeAnimated()
        {
            // maximizeAnimating is set inside AnimateBounds and cleared only in its innermost
            // finally, so a second click during an animation is ignored.
            if (maximizeAnimating) return;
            Rectangle start = base.Bounds;
            // Where no window manager keeps the maximized state, the window still counts as
            // maximized while it fills the working area it was maximized to.
            bool restore = WindowState == FormWindowState.Maximized
                || (maximizedInPlace && base.Bounds == Screen.FromControl(this).WorkingArea);
            // A saved rectangle with zero width counts as "nothing saved", and the form's
            // RestoreBounds is used instead.
            Rectangle target = restore
                ? (boundsBeforeMaximize.Width > 0 ? boundsBeforeMaximize : RestoreBounds)
                : Screen.FromControl(this).WorkingArea;
            // The pre-maximize bounds are stored only on the way up, so a later restore returns to
            // exactly where the window was.
            if (!restore) boundsBeforeMaximize = start;
            // The callback runs after the final bounds are applied. The window is marked Maximized
            // only then, because AnimateBounds forces Normal state while frames play.
            AnimateBounds(start, target, () => { maximizedInPlace = !restore; if (!restore) WindowState = FormWindowState.Maximized; });
        }

        /// <summary>Анимация изменения границ окна: снимок начальной сцены показывается на отдельной
        /// поверхности поверх окна и растягивается кадр за кадром, пока окно принимает новый размер.</summary>
        private void AnimateBounds(Rectangle start, Rectangle target, Action done)
        {
            // Nothing to animate or nowhere to show it: the callback still runs so
            // maximizedInPlace and WindowState stay consistent with the request.
            if (start == target || canvas == null || !Visible) { done?.Invoke(); return; }
            // The stage covers both rectangles, so the surface and the temporarily enlarged window
            // can hold every intermediate frame. For example, start (100,100,800,600) and target
            // (0,0,1920,1040) give stage (0,0,1920,1040).
            Rectangle stage = Rectangle.Union(start, target);
            // The image centre moves from its current screen position to the centre of the target
            // area left of any visible side panel.
            PointF fromCenter = DiagImageCenterOnScreen;
            int panelW = insertPanel != null && !insertPanel.IsDisposed && insertPanel.Visible
                ? InsertPanel.PanelWidth : 0;
            // Example: target X 0, width 1920, panel 300 gives toCenter.X = (1920 − 300) / 2 =
            // 810.
            PointF toCenter = new PointF(target.X + (target.Width - panelW) / 2f,
                                         target.Y + target.Height / 2f);

            // Opacity is forced to 0 while the window is resized behind the surface; this value is
            // put back in both finally blocks.
            double opacity = Opacity;
            Bitmap initial = null, chrome = null, art = null, buttons = null, hintsBefore = null, hintsAfter = null;
            Bitmap sidebar = null;
            Rectangle hintsBeforeBounds = Rectangle.Empty, hintsAfterBounds = Rectangle.Empty;
            // One slot per quarter of the window-button layer; all four are disposed in the inner
            // finally.
            Bitmap[] quadrants = new Bitmap[4];
            AnimationSurface surface = null;
            // boundsAnimating is cleared early in the outer finally, before the final layout;
            // maximizeAnimating stays set until cleanup is done.
            maximizeAnimating = boundsAnimating = true;
            // Art is rendered at the zoom level but never above 1. At 200 % it is rendered at
            // scale 1; at 50 %, at 0.5.
            float artScale = Math.Min(1f, zoomLevel);                   // за 100 % нет передискретизации
            int artPad = AnnotationCanvas.ResizeArtPadding;
            int dwmRadius = 8;                                          // DWM не отдаёт радиус через API: окно 11+ — 8 DIP
            // Scales the 8 DIP corner radius by window DPI, e.g. 144 DPI gives round(8 × 144 / 96)
            // = 12. Any failure keeps 8.
            try { dwmRadius = (int)Math.Round(8.0 * WindowCapture.Native.WinApi.WindowDpi(Handle) / 96.0); }
            catch (Exception) { }

            try
            {
                // Hint images for the start and target client sizes, excluding the side panel.
                // Their occupied rectangles are interpolated below to stamp the hint shadow mask.
                hintsBefore = RenderResizeHints(new Size(start.Width - panelW, start.Height),
                    out hintsBeforeBounds);
                hintsAfter = RenderResizeHints(new Size(target.Width - panelW, target.Height),
                    out hintsAfterBounds);
                // The window as it looks right now, copied from the screen before any state
                // changes, becomes the surface's first frame.
                initial = new Bitmap(start.Width, start.Height,
                                     System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                using (Graphics gi = Graphics.FromImage(initial))
                    gi.CopyFromScreen(start.Location, Point.Empty, start.Size);
                surface = new AnimationSurface(stage);
                surface.Present(gg => CompositeFrame(gg, initial, toCenter.X - fromCenter.X,
                    toCenter.Y - fromCenter.Y, 0, 0, null, null, 1, 0));
                // The surface is shown owned by the form, kept topmost but below the hint windows.
                // DwmFlush makes sure it is on screen before the window underneath starts
                // changing.
                surface.Show(this);
                WindowCapture.Native.WinApi.KeepOnTop(surface.Handle);
                AssignmentManager.PlaceBelowHints(surface.Handle);
                WindowCapture.Native.WinApi.DwmFlush();         // плёнка на экране раньше окна

                // With opacity 0 the window can be restored, resized and laid out without any of
                // it being seen.
                Opacity = 0; int dwmOff = 1;
                WindowCapture.Native.WinApi.DwmSetWindowAttribute(Handle, 3, ref dwmOff, 4);
                WindowState = FormWindowState.Normal;
                // The window temporarily occupies the whole stage so layout below is computed at a
                // size that contains every frame.
                base.Bounds = stage;
                // animImageCenter holds the image at its old screen centre during this layout; the
                // finally block clears it.
                animImageCenter = fromCenter;
                PerformLayout();                   // подсказки и кнопки окна — сразу в новый размер
                scrollContainer.PerformLayout();
                CenterImage();
                // Chrome is captured only after layout at the new size. The sidebar is cut from
                // its rightmost panelW columns.
                chrome = ArrivalChrome();
                if (panelW > 0) sidebar = chrome.Clone(
                    new Rectangle(chrome.Width - panelW, 0, panelW, chrome.Height),
                    System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                // The art and button layers are rendered once here, not per frame.
                art = canvas.RenderResizeArt(artScale);
                buttons = canvas.RenderWindowUi(false);
                // The button layer is split around its midpoint; with odd sizes the right or
                // bottom pieces take the extra pixel, e.g. width 101 gives 50 and 51.
                int hx = buttons.Width / 2, hy = buttons.Height / 2;
                for (int qy = 0; qy < 2; qy++) for (int qx = 0; qx < 2; qx++)
                {
                    Rectangle qr = new Rectangle(qx == 0 ? 0 : hx, qy == 0 ? 0 : hy,
                        qx == 0 ? hx : buttons.Width - hx, qy == 0 ? hy : buttons.Height - hy);
                    quadrants[qy * 2 + qx] = buttons.Clone(qr,
                        System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                }

                // FrameLoop.Run calls the lambda with progress k and returns the number of frames
                // drawn, which is logged afterwards.
                int frames = FrameLoop.Run(MaximizeMs, k =>
                {
                    double eased = MaximizeCurve(k);
                    // On the last frame the padding drops to 0, so the final mask rectangle
                    // matches the interpolated target exactly.
                    if (k >= 1) artPad = 0;
                    // Scale grows from 1 with eased progress relative to the stage. Example:
                    // widths 800 → 1920 on a 1920 stage at eased 0.5 gives 1 + 1120 × 0.5 / 1920 ≈
                    // 1.29. Art and buttons are dropped once k reaches 1.
                    WindowCapture.Native.WinApi.RenderFrame(surface.Handle, gg => CompositeFrame(gg,
                        initial, toCenter.X - fromCenter.X, toCenter.Y - fromCenter.Y,
                        1 + (target.Width - start.Width) * eased / stage.Width,
                        1 + (target.Height - start.Height) * eased / stage.Height,
                        k < 1 ? art : null, k < 1 ? buttons : null, 1 - eased, artPad));
                    EditorMotion.Report("корзина",
                        1 - Distance(CombinedRadii(start, dwmRadius), CombinedRadii(target, dwmRadius)) * eased);
                    // The frame rectangle is interpolated between start and target and inflated by
                    // the art padding, which shrinks to nothing as k approaches 1.
                    Rectangle frameBounds = Rectangle.Round(RectangleF.Inflate(Lerp(start, target, eased),
                        (float)(artPad * (1 - k)), (float)(artPad * (1 - k))));
                    int frameRadius = (int)Math.Round(dwmRadius * AnimationSurface.FrameDwmFraction(k));
                    surface.StampShadowMask(frameBounds, ShadowStrength(start, target, eased), frameRadius); EditorMotion.Report("стекло рамка", surface.MaskFraction());
                    Rectangle hintsBounds = Rectangle.Round(Lerp(hintsBeforeBounds, hintsAfterBounds, eased));
                    // The hint mask follows the hint area between its start and target positions.
                    surface.StampShadowMask(hintsBounds, (int)Distance(CombinedRadii(hintsBeforeBounds, 0), CombinedRadii(hintsAfterBounds, 0)) * eased, 0); EditorMotion.Report("подсказки стекло", surface.MaskFraction());
                });
                PerformanceLogger.Event("разворот", "композиция: {0} кадров, max {1:F1} мс",
                    frames, FrameLoop.WorstGap());
            }
            catch (Exception ex) { PerformanceLogger.Error("редактор", "композиция разворота", ex); }
            finally
            {
                // Runs whether or not composition threw, so the window always gets its target
                // bounds and opacity back.
                try
                {
                    animImageCenter = null;
                    boundsAnimating = false;
                    boundsFraction = PointF.Empty;
                    // Bounds are set before the callback so a WindowState change in it applies to
                    // a window already at the target.
                    base.Bounds = target;
                    done?.Invoke();
                    PerformLayout();
                    scrollContainer.PerformLayout();
                    CenterImage();
                    // Painted once while still transparent, then again after opacity returns, so
                    // the first visible frame already has content.
                    canvas.Invalidate(); canvas.Update(); Update();
                    Opacity = opacity;
                    canvas.Invalidate(); canvas.Update(); Update();
                    // Waits for composition so the window is on screen before the surface covering
                    // it is disposed.
                    WindowCapture.Native.WinApi.DwmFlush();
                }
                finally
                {
                    // Cleared in the inner finally so an exception during restore cannot leave the
                    // maximize toggle locked.
                    maximizeAnimating = false;
                    if (surface != null) surface.Dispose();
                    if (initial != null) initial.Dispose();
                    if (chrome != null) chrome.Dispose();
                    if (art != null) art.Dispose();
                    if (buttons != null) buttons.Dispose();
                    if (sidebar != null) sidebar.Dispose();
                    if (hintsBefore != null) hintsBefore.Dispose();
                    if (hintsAfter != null) hintsAfter.Dispose();
                    foreach (Bitmap q in quadrants) if (q != null) q.Dispose();
                    // Set again because the outer cleanup may have thrown before reaching its own
                    // opacity restore.
                    Opacity = opacity;
                    AssignmentManager.KeepHintsAbove();       // подсказки перерисовываются — Z-порядок восстановить
                }
            }
        }

        /// <summary>
        /// The five slots are indexed in the same order everywhere: settings, Word export or
        /// closing the insert panel, minimize, maximize, close. The 60 ms timer keeps polling the
        /// cursor after it leaves the control, so glow can fade.
        /// </summary>
        private void InitGlassButtons()
        {
            hoverBtnGlow = new float[5];
            hoverBtnHovered = new bool[5];
            hoverBtnActions = new Action[]
            {
                () => ShowSettings(),
                () => { if (insertPanel != null && insertPanel.Visible) CloseInsertPanel(); else ExportToWord(false); },
                () => WindowState = FormWindowState.Minimized,
                () => ToggleMaximizeAnimated(),
                () => Close()
            };
            glassLeaveTimer = new Timer();
            glassLeaveTimer.Interval = 60;
            glassLeaveTimer.Tick += GlassLeaveTimer_Tick;
        }

        /// <summary>
        /// No mouse events arrive once the cursor is outside scrollContainer, so the tick reads the
        /// global cursor and converts it to scrollContainer coordinates.
        /// </summary>
        private void GlassLeaveTimer_Tick(object sender, EventArgs e)
        {
            if (scrollContainer == null) return;
            Point cursorScreen = Cursor.Position;
            Point clientPt = scrollContainer.PointToClient(cursorScreen);
            UpdateGlassButtons(clientPt, updateCursor: true);
        }

        /// <summary>
        /// Drops every glow to zero at once. Hovered buttons are glided back, and the inflated
        /// areas are invalidated only if something actually changed.
        /// </summary>
        private void ClearGlassButtonGlow()
        {
            if (hoverBtnGlow == null) return;
            bool changed = false;
            for (int i = 0; i < 5; i++)
            {
                if (hoverBtnGlow[i] > 0f)
                {
                    hoverBtnGlow[i] = 0f;
                    if (hoverBtnHovered[i])
                    {
                        hoverBtnHovered[i] = false;
                        GlideButton(i);
                    }
                    changed = true;
                }
            }
            if (changed)
            {
                if (scrollContainer != null && scrollContainer.IsHandleCreated)
                {
                    scrollContainer.Cursor = Cursors.Default;
                    for (int i = 0; i < 5; i++)
                    {
                        Rectangle btnRect = GetGlassBtnRect(i);
                        // Inflated by 15 px so the glow drawn around a button is repainted too.
                        btnRect.Inflate(Dpi.Px(15), Dpi.Px(15));
                        scrollContainer.Invalidate(btnRect);
                        if (canvas != null && canvas.IsHandleCreated)
                        {
                            // The same area is repainted in the canvas as well, shifted by the
                            // canvas offset, because the buttons are also drawn on the canvas.
                            Rectangle canvasRect = new Rectangle(btnRect.X - canvas.Left, btnRect.Y - canvas.Top, btnRect.Width, btnRect.Height);
                            if (canvas.ClientRectangle.IntersectsWith(canvasRect))
                                canvas.Invalidate(canvasRect);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the Word button (index 1) can be hidden by a setting.
        /// </summary>
        private static bool GlassBtnVisible(int index)
        { return index != 1 || Settings.ShowWordButton; }

        /// <summary>
        /// Buttons are placed from the corner inward by counting the visible buttons with a higher
        /// index. Close (4) sits at order 0. With all shown, index 2 has order 2; with Word hidden,
        /// index 0 has order 3.
        /// </summary>
        private Rectangle GetGlassBtnRect(int index)
        {
            if (!GlassBtnVisible(index)) return Rectangle.Empty;
            // Индекс выстраивается только среди показанных кнопок — дыры не остаётся.
            int visibleOrder = 0;
            for (int j = index + 1; j < 5; j++) if (GlassBtnVisible(j)) visibleOrder++;
            int rightX = Dpi.Px(11);
            int topY = Dpi.Px(11);
            int btnX = scrollContainer.Width - (HoverBtnW + rightX);
            // Landscape captures put the buttons in a row running left from the corner. Portrait
            // captures, or no capture, stack them downward.
            if (captured != null && captured.Width >= captured.Height)
                return new Rectangle(btnX - visibleOrder * (HoverBtnW + HoverBtnGap), topY, HoverBtnW, HoverBtnH);
            else
                return new Rectangle(btnX, topY + visibleOrder * (HoverBtnH + HoverBtnGap), HoverBtnW, HoverBtnH);
        }

        private int HitTestGlassButton(Point scrollContainerPt)
        {
            // Checks from the corner button inward, and a 2 px margin makes edges easier to hit. A
            // button whose glow is still 0.15 or less cannot be hit.
            for (int i = 4; i >= 0; i--)
            {
                Rectangle r = GetGlassBtnRect(i);
                if (r.IsEmpty) continue;
                r.Inflate(Dpi.Px(2), Dpi.Px(2));
                if (r.Contains(scrollContainerPt) && hoverBtnGlow[i] > 0.15f)
                    return i;
            }
            return -1;
        }

        /// <summary>Обновление состояния кнопок: hoverBtnGlow хранит «степень свечения» каждой
        /// кнопки [0..1], которая затухает с расстоянием от курсора до центра кнопки.
        /// glassLeaveTimer продолжает обновление, пока свечение не погаснет.
        /// updateCursor=false — когда курсор двигается внутри холста и
        /// курсор scrollContainer трогать нельзя.</summary>
        public void UpdateGlassButtons(Point scrollContainerPt, bool updateCursor = true)
        {
            // Nothing to do before InitGlassButtons has created the arrays.
            if (hoverBtnGlow == null) return;
            lastCursorClientPt = scrollContainerPt;
            UpdateHintHover(scrollContainerPt);
            bool anyGlow = false;
            // Soft radial: each button's contribution decays from 1.0 inside FullRadius to 0 at MaxRadius
            // using a smooth ease (1 - t^2) so the falloff is gentle at the edges rather than linear.
            int hitIdx = HitTestGlassButton(scrollContainerPt);
            for (int i = 0; i < 5; i++)
            {
                Rectangle r = GetGlassBtnRect(i);
                float cx = r.X + r.Width / 2f;
                float cy = r.Y + r.Height / 2f;
                float dx = scrollContainerPt.X - cx;
                float dy = scrollContainerPt.Y - cy;
                // Distance from the cursor to the button centre.
                float dist = (float)Math.Sqrt(dx * dx + dy * dy);
                float newGlow;
                if (dist <= GlowFullRadius)
                    newGlow = 1f;
                else if (dist >= GlowMaxRadius)
                    newGlow = 0f;
                else
                {
                    // smooth ease: (1 - t^2) where t = (dist - full) / (max - full)
                    float t = (dist - GlowFullRadius) / (GlowMaxRadius - GlowFullRadius);
                    // Example: halfway between the full and max radii, t = 0.5 gives glow 1 − 0.25
                    // = 0.75.
                    newGlow = 1f - t * t;
                }
                bool wasHovered = hoverBtnHovered[i];
                hoverBtnHovered[i] = (hitIdx == i);
                // A change in hover state starts the button's glide in either direction.
                if (wasHovered != hoverBtnHovered[i]) GlideButton(i);
                // Glow changes of 0.003 or less are ignored to avoid repainting for invisible
                // differences, unless hover state flipped.
                if (Math.Abs(newGlow - hoverBtnGlow[i]) > 0.003f || wasHovered != hoverBtnHovered[i])
                {
                    hoverBtnGlow[i] = newGlow;
                    anyGlow = true;
                }
            }
            bool overBtn = hitIdx >= 0;
            // The cursor is left alone when the update came from inside the canvas.
            if (scrollContainer != null && updateCursor)
                scrollContainer.Cursor = overBtn ? Cursors.Hand : Cursors.Default;
            if (anyGlow)
            {
                for (int i = 0; i < 5; i++)
                {
                    Rectangle btnRect = GetGlassBtnRect(i);
                    btnRect.Inflate(Dpi.Px(15), Dpi.Px(15));
                    if (scrollContainer != null && scrollContainer.IsHandleCreated)
                        scrollContainer.Invalidate(btnRect);
                    if (canvas != null && canvas.IsHandleCreated)
                    {
                        Rectangle canvasRect = new Rectangle(btnRect.X - canvas.Left, btnRect.Y - canvas.Top, btnRect.Width, btnRect.Height);
                        if (canvas.ClientRectangle.IntersectsWith(canvasRect))
                            canvas.Invalidate(canvasRect);
                    }
                }
            }
            // The timer keeps running while any glow is still visible. For video and audio files
            // it is not stopped here even when every glow is gone.
            bool anyGlowAfter = false;
            for (int i = 0; i < 5; i++) if (hoverBtnGlow[i] > 0.003f) { anyGlowAfter = true; break; }
            if (anyGlowAfter && glassLeaveTimer != null && !glassLeaveTimer.Enabled)
                glassLeaveTimer.Start();
            else if (!anyGlowAfter && !isVideoFile && !isAudioFile && glassLeaveTimer != null && glassLeaveTimer.Enabled)
                glassLeaveTimer.Stop();
        }

        /// <summary>Курсор внутри холста — то же обновление стеклянных кнопок в его координатах,
        /// без трогания курсора Windows.</summary>
        public void UpdateGlassButtonsFromCanvas(Point canvasLocalPt)
        {
            // Canvas-local points are passed straight through as scrollContainer points, with the
            // cursor left unchanged.
            UpdateGlassButtons(canvasLocalPt, updateCursor: false);
        }

        internal bool IsOverGlassButton(Point pt)
        {
            return HitTestGlassButton(pt) >= 0;
        }

        /// <summary>
        /// Hit testing already requires glow above 0.15; the repeated check guards the action call
        /// directly.
        /// </summary>
        public bool TryClickGlassButton(Point canvasLocalPt)
        {
            if (scrollContainer == null || hoverBtnGlow == null) return false;
            int hitIdx = HitTestGlassButton(canvasLocalPt);
            if (hitIdx >= 0 && hoverBtnGlow[hitIdx] > 0.15f)
            {
                hoverBtnActions[hitIdx]();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Layers are drawn in order, so hints paint over the volume, name, zoom and button layers.
        /// The file name appears only in viewer mode for non-media files. Motion areas are marked
        /// last, because they use the bounds these paints just stored.
        /// </summary>
        public void PaintUIOnCanvas(Graphics g, bool includeHints = true)
        {
            using (PerformanceLogger.Tick("слой: кнопки", 3d))
                PaintGlassButtonsOnCanvas(g);
            using (PerformanceLogger.Tick("слой: масштаб", 2d))
                PaintZoomIndicatorOnCanvas(g);
            if (viewerMode && !isVideoFile && !isAudioFile)
                using (PerformanceLogger.Tick("слой: имя файла", 2d))
                    PaintFileNameIndicatorOnCanvas(g);
            using (PerformanceLogger.Tick("слой: громкость", 2d))
                PaintVolumeIndicatorOnCanvas(g);
            if (includeHints)
                using (PerformanceLogger.Tick("слой: подсказки", 3d))
                    PaintHintsOnCanvas(g);
            MarkMovingUi();
        }

        /// <summary>Отмечает на холсте области элементов, которые сейчас анимируются.</summary>
        private void MarkMovingUi()
        {
            if (canvas == null || canvas.IsDisposed) return;
            EditorMotion m = canvas.Motion;
            if (!m.Busy) return;
            int inf = WindowCapture.Helpers.Dpi.Px(3);
            if ((m.Moving(HintsKey) || m.Moving(HintPillKey) || m.Moving(HintsHoverKey))
                && !lastHintsBounds.IsEmpty)
                canvas.MarkMotion(Rectangle.Inflate(lastHintsBounds, inf, inf));
            if (m.Moving(ZoomBoxKey) && !lastZoomBox.IsEmpty)
                canvas.MarkMotion(Rectangle.Inflate(lastZoomBox, inf, inf));
            if ((m.Moving(NameBoxKey) || m.Moving(ZoomBoxKey)) && !lastNameBox.IsEmpty)
            {
                // The name box area is extended up to its resting top at 8 px, so the whole path
                // it slides along is repainted.
                Rectangle named = Rectangle.Union(lastNameBox,
                    new Rectangle(lastNameBox.X, WindowCapture.Helpers.Dpi.Px(8),
                        lastNameBox.Width, lastNameBox.Height));
                canvas.MarkMotion(Rectangle.Inflate(named, inf, inf));
            }
            // ButtonKeys is indexed in the same order as the glass buttons.
            for (int i = 0; i < ButtonKeys.Length; i++) if (m.Moving(ButtonKeys[i]))
            {
                Rectangle r = GetGlassBtnRect(i);
                if (!r.IsEmpty) canvas.MarkMotion(Rectangle.Inflate(r, inf, inf));
            }
        }

        /// <summary>
        /// The sheet and the pill cannot both be wanted. Forcing or ShowFullHints selects the
        /// sheet. The pill needs ShowHints with neither of those.
        /// </summary>
        private bool HintSheetWanted => !hintsHiddenByUser && !isVideoFile && !isAudioFile &&
            (hintsForced || (Settings.ShowHints && Settings.ShowFullHints));
        private bool HintPillWanted => !hintsHiddenByUser && !isVideoFile && !isAudioFile &&
            Settings.ShowHints && !Settings.ShowFullHints && !hintsForced;

        /// <summary>Запускает появление или скрытие подсказок и плашки — плавно либо сразу.</summary>
        private void BeginHintReveal(bool animate = true)
        {
            if (canvas == null || canvas.IsDisposed) return;
            float sheet = HintSheetWanted ? 1f : 0f;
            float pill = HintPillWanted ? 1f : 0f;
            if (animate)
            {
                // The final argument is 1 minus the target, so the sheet and the pill each run the
                // full 0–1 span toward the new state.
                canvas.Motion.Toward(HintsKey, sheet, sheet > 0 ? HintsInMs : HintsOutMs, 1f - sheet);
                canvas.Motion.Toward(HintPillKey, pill, pill > 0 ? HintsInMs : HintsOutMs, 1f - pill);
            }
            else
            {
                canvas.Motion.Set(HintsKey, sheet);
                canvas.Motion.Set(HintPillKey, pill);
            }
            canvas.Invalidate();
        }

        /// <summary>Курсор возле плашки подсказок приглушает её до 18 %, уход курсора возвращает её.</summary>
        private void UpdateHintHover(Point canvasPt)
        {
            if (canvas == null || canvas.IsDisposed) return;
            bool near = false;
            if (!hintsCacheRect.IsEmpty && (HintSheetWanted || canvas.Motion.Moving(HintsKey)))
            {
                Rectangle zone = hintsCacheRect;
                int pad = Dpi.Px(30);
                zone.Inflate(pad, pad);
                near = zone.Contains(canvasPt);
            }
            // Near the hint area the hover value heads to 0.18, elsewhere back to 1.
            // PaintHintsOnCanvas multiplies the sheet's opacity by it.
            canvas.Motion.Toward(HintsHoverKey, near ? 0.18f : 1f, HintsHoverMs, 1f);
        }

        /// <summary>
        /// Returns 0 for a one-line hint, 1 for the essentials sheet and 2 for the full sheet, with
        /// thresholds scaled by the given factor. Example at scale 1: 800×600 is narrower than 920,
        /// so 1; 500×600 gives 0.
        /// </summary>
        internal static int HintLayoutFor(Size area, float scale = 1f)
        {
            if (area.Width < Dpi.Px(560, scale) || area.Height < Dpi.Px(320, scale)) return 0;
            if (area.Width < Dpi.Px(920, scale) || area.Height < Dpi.Px(520, scale)) return 1;
            return 2;
        }

        private void PaintHintsOnCanvas(Graphics g, Size? viewport = null)
        {
            // Cleared on every paint; each drawn piece is then unioned in through RememberHint.
            lastHintsBounds = Rectangle.Empty;
            Rectangle preview = new Rectangle(Point.Empty, viewport ?? canvas.ClientSize);
            if (isVideoFile || isAudioFile) return;
            if (insertPanel != null && insertPanel.Visible) return;   // панель сама держит подсказку
            // While a transition runs, its current value is used; otherwise the settled wanted
            // state.
            float sheet = canvas != null && canvas.Motion.Moving(HintsKey)
                ? canvas.Motion.Value(HintsKey, 1f) : (HintSheetWanted ? 1f : 0f);
            float pill = canvas != null && canvas.Motion.Moving(HintPillKey)
                ? canvas.Motion.Value(HintPillKey, 1f) : (HintPillWanted ? 1f : 0f);
            if (hintsHiddenByUser && sheet <= 0.003f && pill <= 0.003f) return;
            if (!Settings.ShowHints && !hintsForced && sheet <= 0.003f) return;
            // The "another snapshot" note is placed just above the F1 pill: its bottom margin
            // reaches 2 px above the pill's top, or 52 px when the pill measures empty.
            if (openedOverAnother && !hintsHiddenByUser)
            {
                Rectangle peek = HintBar.MeasureCompact(g, preview,
                    KeyBindings.HintsKeyName + " — подсказки", Dpi.Px(22), 0f);
                int peekBottom = peek.IsEmpty ? Dpi.Px(52) : preview.Bottom - peek.Top + Dpi.Px(2);
                lastHintsBounds = HintBar.DrawCompact(g, preview,
                    "Открыт ещё один снимок — он не потерялся",
                    0.75f, peekBottom, 0f);
            }

            if (pill > 0.003f)
            {
                if (pill < 1f) EditorMotion.Report("плашка F1", pill);
                RememberHint(HintBar.DrawCompact(g, preview,
                    KeyBindings.HintsKeyName + " — подсказки", 0.70f * pill,
                    Dpi.Px(22), 0f));
            }
            float blend = sheet;
            if (blend <= 0.003f) return;
            if (blend > 1f) blend = 1f;
            if (blend < 1f) EditorMotion.Report("подсказки", blend);

            Rectangle hintBounds = preview;
            if (hintBounds.Width < 2 || hintBounds.Height < 2) return;
            // The narrowest layout draws a single compact line of the essential keys and skips the
            // cache.
            int layout = HintLayoutFor(hintBounds.Size, Dpi.UiScale);
            if (layout == 0)
            {
                RememberHint(HintBar.DrawCompact(g, hintBounds,
                    KeyBindings.HintsKeyName + " — команды · Пробел — копировать · Esc — закрыть",
                    blend * 0.9f, Dpi.Px(18), 0f));
                return;
            }
            bool essentialsOnly = layout == 1;
            Hint[] all = essentialsOnly ? Hints.ForEditorEssentials() : Hints.ForEditor();
            // Горячие клавиши шаблона
            string keys = KeyBindings.CopyAndClose + "|" + KeyBindings.Undo + "|" + KeyBindings.Cancel + "|"
                        + KeyBindings.ToggleAltMode + "|" + (essentialsOnly ? "essential" : "full") + "|"
                        + Dpi.UiScale.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The cache is also rebuilt when it was left marked compact or sized for a different
            // preview.
            if (hintsCache == null || hintsCacheFor != hintBounds.Size || hintsCacheCompact || hintsCacheKeys != keys)
            {
                if (hintsCache != null) hintsCache.Dispose();
                // The bitmap covers only the measured area, grown by 2 px for antialiased edges
                // and clipped to the preview. The translation lets the sheet be drawn in preview
                // coordinates.
                Rectangle occupied = HintBar.Measure(g, hintBounds, all, 2, Dpi.Px(22), 0f);
                int inf = Dpi.Px(2);
                occupied.Inflate(inf, inf);
                occupied.Intersect(hintBounds);
                if (occupied.Width < 2 || occupied.Height < 2) return;
                hintsCache = new Bitmap(occupied.Width, occupied.Height,
                                        System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (Graphics gc = Graphics.FromImage(hintsCache))
                {
                    gc.SmoothingMode = SmoothingMode.AntiAlias;
                    gc.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    gc.TranslateTransform(-occupied.X, -occupied.Y);
                    HintBar.Draw(gc, hintBounds, all, 1f, 2, Dpi.Px(22), false, 0f);
                }
                hintsCacheRect = occupied; hintsCacheFor = hintBounds.Size; hintsCacheCompact = false; hintsCacheKeys = keys;
            }
            // The cached rectangle, not this paint's measurement, is what gets drawn and
            // remembered.
            Rectangle bounds = hintsCacheRect;
            RememberHint(bounds);
            // Hover считается только вживую.
            if (viewport == null)
            {
                if (canvas.IsHandleCreated)
                    UpdateHintHover(canvas.PointToClient(Cursor.Position));
                float near = canvas.Motion.Value(HintsHoverKey, 1f);
                if (near < 1f && canvas.Motion.Moving(HintsHoverKey))
                    EditorMotion.Report("подсказки под курсором", near);
                // Example: full sheet 1 with the cursor near gives 1 × 0.18 = 0.18 opacity.
                blend *= near;
            }
            if (blend <= 0.01f) return;
            using (System.Drawing.Imaging.ImageAttributes attrs = new System.Drawing.Imaging.ImageAttributes())
            {
                System.Drawing.Imaging.ColorMatrix cm = new System.Drawing.Imaging.ColorMatrix();
                // Matrix33 scales the alpha channel, fading the whole cached sheet by blend.
                cm.Matrix33 = blend;
                attrs.SetColorMatrix(cm, System.Drawing.Imaging.ColorMatrixFlag.Default, System.Drawing.Imaging.ColorAdjustType.Bitmap);
                g.DrawImage(hintsCache, hintsCacheRect, 0, 0, hintsCache.Width, hintsCache.Height,
                    GraphicsUnit.Pixel, attrs);
            }
        }

        /// <summary>
        /// Empty rectangles are skipped so a piece that drew nothing does not pull the union toward
        /// the origin.
        /// </summary>
        private void RememberHint(Rectangle r)
        { if (!r.IsEmpty) lastHintsBounds = lastHintsBounds.IsEmpty ? r : Rectangle.Union(lastHintsBounds, r); }

        /// <summary>Подсказки заранее рисуются как картинка для окна заданного размера;
        /// возвращается вырезка занятой ими области.</summary>
        private Bitmap RenderResizeHints(Size size, out Rectangle occupied)
        {
            // Sizes are clamped to 1 so a zero or negative client size still yields a valid
            // bitmap.
            using (Bitmap b = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height),
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
            {
                using (Graphics g = Graphics.FromImage(b))
                    PaintHintsOnCanvas(g, size);
                occupied = lastHintsBounds;
                if (occupied.IsEmpty) return null;
                int inf = Dpi.Px(2); occupied.Inflate(inf, inf);
                occupied.Intersect(new Rectangle(Point.Empty, size));
                return occupied.IsEmpty ? null : b.Clone(occupied,
                    System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            }
        }

        /// <summary>Подсказки держатся в пределах уже изменившегося окна, начиная от прежнего нижнего поля.</summary>
        internal static Rectangle ResizeHintBounds(Size image, int bottom,
            Rectangle window, int sidebarWidth)
        {
            // Centred horizontally in the window minus the sidebar, with the same bottom margin.
            // Example: window (0,0,1920,1040), sidebar 300, image 600×80, bottom 20 gives
            // (510,940,600,80).
            return new Rectangle(
                window.X + (window.Width - sidebarWidth - image.Width) / 2,
                window.Bottom - bottom - image.Height, image.Width, image.Height);
        }

        private static void PaintResizeHints(Graphics g, Bitmap image, Rectangle original,
            int originalHeight, Rectangle window, int sidebarWidth, float alpha)
        {
            if (image == null || alpha <= 0.001f) return;
            // The bottom margin is the gap between the hint image and the bottom of the original
            // area.
            Rectangle b = ResizeHintBounds(image.Size, originalHeight - original.Bottom,
                window, sidebarWidth);
            using (System.Drawing.Imaging.ImageAttributes attrs = new System.Drawing.Imaging.ImageAttributes())
            {
                attrs.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = alpha });
                g.DrawImage(image, b, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attrs);
            }
        }

        /// <summary>
        /// Disposing and nulling the cache forces the next sheet paint to rebuild it.
        /// </summary>
        private void InvalidateHintsCache()
        {
            if (hintsCache != null) { hintsCache.Dispose(); hintsCache = null; }
        }

        private void PaintGlassButtonsOnCanvas(Graphics g) => PaintGlassButtons(g);

        private void PaintZoomIndicatorOnCanvas(Graphics g)
        {
            // A nearly transparent zoom indicator is skipped entirely.
            if (zoomIndicatorAlpha <= 0.005f) return;
            PaintZoomIndicatorAt(g, 0, 0);
        }

        private void PaintFileNameIndicatorOnCanvas(Graphics g)
        {
            // Likewise, the file name is not drawn once its fade drops to 0.005 or below.
            if (fileNameAlpha <= 0.005f) return;
            PaintFileNameIndicator(g);
        }

        private void PaintVolumeIndicatorOnCanvas(Graphics g) => PaintVolumeIndicator(g);
    }
}
