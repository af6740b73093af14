/*
 * Runs a scripted editor session as a self-check and reports whether it passed. It fixes the
 * appearance settings, draws a synthetic 960×600 screenshot and opens the real editor far
 * off-screen. It then drives the canvas with synthetic mouse and keyboard gestures, checking
 * document state, undo, crop, zoom, exported composites and several Escape-handling paths. Each
 * assertion goes through Check or Fail, which update static pass/fail counters and a text report.
 * Once the session ends, the report is written to the diagnostics output folder and a nonzero
 * process exit code marks failure.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.Effects;
using WindowCapture.Models;
using WindowCapture.UI;

namespace WindowCapture.App;

internal static class JourneyDiagnostics
{
    /// <summary>
    /// Size of the synthetic source bitmap and of the full-image selection path; Width also serves
    /// as the reference resolution for appearance scaling.
    /// </summary>
    private const int Width = 960;
    private const int Height = 600;
    /// <summary>
    /// Counters and report are static state shared with Check and Fail; Run resets all three, so
    /// Check must not be called before Run has created the report.
    /// </summary>
    private static int passed;
    private static int failed;
    private static StringBuilder report;

    public static bool Run()
    {
        passed = 0;
        failed = 0;
        report = new StringBuilder();
        report.AppendLine("Autoformat deterministic editor journey");
        report.AppendLine("Started: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        PerformanceLogger.Event("journey", "=== детерминированный путь редактора ===");

        EditorForm? editor = null;
        Bitmap? source = null;
        GraphicsPath? fullPath = null;
        // The renderer flag is global, so its prior value is saved here and restored in finally,
        // even if the session throws.
        bool previousD2D = D2DRenderer.ForceDisabled;
        try
        {
            ConfigureDeterministicAppearance();
            HighlightRect.ResetIdCounter();
            D2DRenderer.ForceDisabled = true;
            source = CreateSource();
            Save(source, "journey-00-source.png");

            fullPath = new GraphicsPath();
            fullPath.AddRectangle(new Rectangle(0, 0, Width, Height));
            // The selection path covers the whole image, so the editor starts with the full
            // 960×600 capture; the -32000 location keeps the window out of view while it still
            // gets real messages.
            editor = new EditorForm(source, fullPath)
            {
                StartPosition = FormStartPosition.Manual,
                Location = new Point(-32000, -32000)
            };
            editor.Show();
            // Gives the newly shown form about 120 ms of message processing to create handles and
            // lay out before the canvas is queried.
            Pump(120);

            var canvas = editor.DiagnosticsCanvas;
            Check(canvas != null, "EditorForm создал AnnotationCanvas");
            // Throwing here jumps to the catch, which records one more failure and skips every
            // remaining check.
            if (canvas == null) throw new InvalidOperationException("AnnotationCanvas отсутствует.");
            Check(editor.CapturedImage != null && editor.CapturedImage.Size == source.Size, "снимок прошёл в редактор без изменения размера");

            // Two left drags over empty space produce two highlights; the first spans
            // (80,90)–(360,250) and is the one later gestures target.
            canvas.DiagnosticsDrag(MouseButtons.Left, new Point(80, 90), new Point(360, 250));
            canvas.DiagnosticsDrag(MouseButtons.Left, new Point(600, 80), new Point(850, 210));
            Check(canvas.Highlights.Count == 2, "ЛКМ: созданы две рамки");
            Check(canvas.UndoStack.Count == 2, "создание рамок попало в Undo");

            canvas.SetBlurOutsideForDiagnostics(canvas.Highlights[0]);
            canvas.SetBlurOutsideForDiagnostics(canvas.Highlights[1]);
            Check(canvas.Highlights[0].CurrentBlurState == BlurState.BlurOutside && canvas.Highlights[1].CurrentBlurState == BlurState.BlurOutside,
                "ПКМ: blur/dim снаружи включён для обеих рамок");
            Check(canvas.GetEffectLayer(canvas.Highlights[0].Id) != null && canvas.GetEffectLayer(canvas.Highlights[1].Id) != null,
                "для обеих clear-областей созданы реальные EffectLayer");

            // The arrow starts at (220,170), which lies inside the first highlight, so this also
            // checks that a right drag inside a frame is not taken over by the frame.
            canvas.DiagnosticsDrag(MouseButtons.Right, new Point(220, 170), new Point(430, 280));
            Check(canvas.Arrows.Count == 1, "ПКМ-drag: создана стрелка");
            Check(canvas.Arrows[0].Start == new Point(220, 170) && canvas.Arrows[0].End == new Point(430, 280),
                "стрелка внутри рамки не блокируется и соответствует жесту");

            // (760,470) lies outside both highlights, so a left click there places a numbered
            // marker instead of starting a frame.
            canvas.DiagnosticsClick(MouseButtons.Left, new Point(760, 470));
            Check(canvas.Markers.Count == 1 && canvas.Markers[0].Number == 1, "ЛКМ: создан маркер №1");
            editor.Undo();
            Check(canvas.Markers.Count == 0, "Undo удалил маркер");
            // Clicking the same point again after undo must yield number 1 again, not 2.
            canvas.DiagnosticsClick(MouseButtons.Left, new Point(760, 470));
            Check(canvas.Markers.Count == 1 && canvas.Markers[0].Number == 1,
                "после Undo нумерация маркеров восстановлена");

            canvas.DiagnosticsDoubleClickAndEnter(MouseButtons.Left, new Point(90, 340), "Проверено: важный фрагмент");
            Check(canvas.TextBlocks.Count == 1 && canvas.TextBlocks[0].Text == "Проверено: важный фрагмент",
                "двойной ЛКМ: текст создан и подтверждён");
            canvas.DiagnosticsDoubleClickAndEnter(MouseButtons.Right, new Point(400, 455), "Нужно уточнить");
            Check(canvas.CommentBubbles.Count == 1 && canvas.CommentBubbles[0].Text == "Нужно уточнить",
                "двойной ПКМ: выноска создана и подтверждена");

            // Records the undo depth so the next check can require exactly one new entry for the
            // dimming toggle.
            int undoBeforeDimming = canvas.UndoStack.Count;
            // Holds the middle button on the first highlight for about 260 ms while messages are
            // pumped; the checks then expect DimDisabled set and one undo entry.
            canvas.DiagnosticsMouseDown(MouseButtons.Middle, new Point(220, 170));
            Pump(260);
            canvas.DiagnosticsMouseUp(MouseButtons.Middle, new Point(220, 170));
            Check(canvas.Highlights[0].DimDisabled, "удержание СКМ отключило затемнение");
            Check(canvas.UndoStack.Count == undoBeforeDimming + 1, "переключение затемнения попало в Undo");
            editor.Undo();
            Check(!canvas.Highlights[0].DimDisabled, "Undo восстановил затемнение");

            var initialCrop = editor.CropRect;
            // Dragging the image corner from (0,0) to (40,30) moves the crop's top-left edge:
            // 960−40 = 920 and 600−30 = 570 give the expected rectangle.
            canvas.DiagnosticsDrag(MouseButtons.Left, new Point(0, 0), new Point(40, 30));
            var expectedCrop = new Rectangle(40, 30, 920, 570);
            Check(editor.CropRect == expectedCrop, "рамка crop изменена жестом");
            editor.Undo();
            Check(editor.CropRect == initialCrop, "Undo восстановил crop");
            // Crop is applied again after the undo so the export checks below see the 920×570
            // crop.
            canvas.DiagnosticsDrag(MouseButtons.Left, new Point(0, 0), new Point(40, 30));
            Check(editor.CropRect == expectedCrop, "crop повторно применён для экспорта");

            editor.SetZoom(1.6f);
            // Zoom is animated, so messages are pumped until the level is within 0.01 of 1.6 or
            // 1800 ms pass; on timeout the next Check records the failure.
            PumpUntil(() => Math.Abs(editor.ZoomLevel - 1.6f) < 0.01f, 1800);
            Check(Math.Abs(editor.ZoomLevel - 1.6f) < 0.01f, "анимированный zoom достиг 160%");
            Check(Math.Abs(canvas.DrawScale - editor.ZoomLevel) < 0.02f, "viewport холста синхронизирован с zoom");

            // All three composites are disposed at the end of this block; a null one makes its
            // size check fail and skips the pixel checks below.
            using (var effectComposite = canvas.GetCompositeImage())
            using (var fullComposite = canvas.GetFullCompositeImage())
            using (var croppedComposite = editor.GetCroppedCompositeImageForDiagnostics())
            {
                Check(effectComposite != null && effectComposite.Size == source.Size, "композит эффектов имеет исходный размер");
                Check(fullComposite != null && fullComposite.Size == source.Size, "полный композит имеет исходный размер");
                Check(croppedComposite != null && croppedComposite.Size == expectedCrop.Size, "crop-aware экспорт имеет ожидаемый размер");
                if (effectComposite != null && fullComposite != null && croppedComposite != null)
                {
                    Save(effectComposite, "journey-01-effects.png");
                    Save(fullComposite, "journey-02-full.png");
                    Save(croppedComposite, "journey-03-cropped.png");
                    // (220,170) falls in the blue ellipse under the first highlight and (725,145)
                    // in the yellow block under the second, so their pixels must match the source
                    // within a summed channel difference of 2.
                    Check(ColorDistance(source.GetPixel(220, 170), effectComposite.GetPixel(220, 170)) <= 2,
                        "первая clear-область восстановлена пиксельно");
                    Check(ColorDistance(source.GetPixel(725, 145), effectComposite.GetPixel(725, 145)) <= 2,
                        "вторая clear-область восстановлена пиксельно");
                    // (30,500) lies outside both frames in the light left half; blur or dim must
                    // shift it by at least 20 summed channel units.
                    Check(ColorDistance(source.GetPixel(30, 500), effectComposite.GetPixel(30, 500)) >= 20,
                        "фон вне рамок действительно размыт/затемнён");
                    // Effect-only and full composites differ only by the drawn annotations; with
                    // every second pixel sampled (480×300 = 144000 samples), at least 500 must
                    // differ by 12 or more.
                    Check(CountDifferent(effectComposite, fullComposite, 12) >= 500,
                        "рамки, стрелка, маркер, текст и выноска попали в композит");
                    // Pixel (20,20) of the cropped export must equal pixel (60,50) of the full
                    // composite, since the crop origin is (40,30).
                    Check(ColorDistance(fullComposite.GetPixel(expectedCrop.X + 20, expectedCrop.Y + 20), croppedComposite.GetPixel(20, 20)) <= 3,
                        "crop-aware экспорт берёт правильную область композита");
                }
            }

            Check(canvas.Highlights.Count == 2 && canvas.Arrows.Count == 1 && canvas.Markers.Count == 1
                && canvas.TextBlocks.Count == 1 && canvas.CommentBubbles.Count == 1,
                "финальный документ содержит каждую проверяемую пометку");

            // Регрессия: панель Word остаётся видимой и после открытия, и после уменьшения окна,
            // при этом холсту всегда остаётся место.
            editor.Size = new Size(480, 300);
            // Opens the Word panel with a small window and returns the form off-screen before the
            // layout checks.
            editor.ExportToWord(false);
            editor.Location = new Point(-32000, -32000);
            Pump(150);
            Check(editor.DiagnosticsInsertPanel.Visible, "панель Word открывается без документа и без запроса к AI");
            Check(canvas.ClientSize.Width >= 300, "открытие панели сохраняет место для холста и кнопок");
            editor.Size = new Size(250, 200);
            Pump(100);
            // With the window asked to be 250 wide, a 340-wide panel and a canvas of at least 300
            // together need 640 pixels, so both checks hold only if layout keeps the form wider
            // than requested.
            Check(canvas.ClientSize.Width >= 300 && editor.DiagnosticsInsertPanel.Width == 340,
                "уменьшение окна не скрывает холст за панелью Word");
            using (var metadataOnlyComposite = editor.GetCroppedCompositeImageForDiagnostics())
            {
                Check(metadataOnlyComposite != null && metadataOnlyComposite.Size == expectedCrop.Size,
                    "открытие и изменение размера панели не меняет экспорт снимка");
            }

            // Регрессия: пока редактор заблокирован модальным окном, Escape не должен его закрывать.
            editor.Enabled = false;
            // The key handler is private, so it is called through reflection; if the method is not
            // found, the null-forgiving Invoke throws and the catch records a failure.
            var guardedCancel = new KeyEventArgs(KeyBindings.Cancel);
            typeof(EditorForm).GetMethod("EditorForm_KeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                !.Invoke(editor, new object[] { editor, guardedCancel });
            // Handled and SuppressKeyPress must both be set and the form must survive while it is
            // disabled.
            Check(!editor.IsDisposed && guardedCancel.Handled && guardedCancel.SuppressKeyPress,
                "Escape не закрывает редактор, заблокированный модальным окном");
            // Re-enables the editor so the following checks run against an active form.
            editor.Enabled = true;

            // Регрессия: при открытой справке Escape не должен закрывать редактор.
            typeof(EditorForm).GetField("helpDialogOpen", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(editor, true);
            // The private help flag is set through reflection just before this, so the same key
            // handler runs as if help were open.
            var ownerEscape = new KeyEventArgs(KeyBindings.Cancel);
            typeof(EditorForm).GetMethod("EditorForm_KeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                !.Invoke(editor, new object[] { editor, ownerEscape });
            Check(!editor.IsDisposed && ownerEscape.Handled && ownerEscape.SuppressKeyPress,
                "справка защищает редактор даже при принудительной активации владельца");
            // Clears the flag again so the editor's later state and disposal are not affected by
            // the forced value.
            typeof(EditorForm).GetField("helpDialogOpen", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(editor, false);

            // Disposed when the try block ends, since it is declared with using var.
            using var maintainerDialog = new ReviewDialog("Проверка", "Тест", null);
            var dialogEscape = new KeyEventArgs(Keys.Escape);
            // Invoking the MethodInfo of the virtual Control.OnKeyDown dispatches to the dialog's
            // override, so the dialog's own Escape handling runs without showing it.
            typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(maintainerDialog, new object[] { dialogEscape });
            Check(dialogEscape.Handled && dialogEscape.SuppressKeyPress && maintainerDialog.DialogResult == DialogResult.Cancel,
                "справка поглощает Escape при закрытии");
        }
        catch (Exception ex)
        {
            // Any exception ends the session early; it counts as one failure and the remaining
            // checks are not run.
            Fail("необработанное исключение: " + ex.GetType().Name + ": " + ex.Message);
            PerformanceLogger.Error("journey", "полный путь", ex);
        }
        finally
        {
            // Disposal errors are swallowed so that path, bitmap and renderer-flag cleanup below
            // still happen.
            try
            {
                if (editor != null)
                {
                    editor.Hide();
                    editor.Dispose();
                }
            }
            catch { }
            fullPath?.Dispose();
            source?.Dispose();
            D2DRenderer.ForceDisabled = previousD2D;
        }

        // Built after finally so the counts include a failure recorded by the catch.
        string summary = "RESULT: " + (failed == 0 ? "PASS" : "FAIL")
            + "; PASS=" + passed + "; FAIL=" + failed;
        report.AppendLine(summary);
        PerformanceLogger.Event("journey", summary);
        try
        {
            // Report is saved as UTF-8 because the check names are Cyrillic.
            File.WriteAllText(Path.Combine(Diagnostics.OutDir, "journey-result.txt"), report.ToString(), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            PerformanceLogger.Error("journey", "запись journey-result.txt", ex);
            // A report that cannot be written also counts as a failure, so the return value and
            // exit code reflect it.
            failed++;
        }
        // Sets the exit code to 1 so a calling process can detect failure without reading the
        // report.
        if (failed != 0) Environment.ExitCode = 1;
        return failed == 0;
    }

    /// <summary>
    /// Sets arrow, highlight, marker, text and bubble appearance to fixed values so the composites
    /// and pixel thresholds do not vary with stored settings.
    /// </summary>
    private static void ConfigureDeterministicAppearance()
    {
        Settings.ArrowColor = Color.FromArgb(255, 238, 68, 68);
        Settings.ArrowWidth = 4f;
        Settings.ArrowOutline = true;
        Settings.ArrowOutlineWidth = 1.5f;
        Settings.ArrowOutlineAlpha = 220;
        Settings.HighlightBorderColor = Color.FromArgb(255, 255, 105, 105);
        Settings.HighlightBorderWidth = 3f;
        Settings.ShowHighlightBorder = true;
        Settings.DimAlpha = 90;
        Settings.BlurRadius = 3f;
        Settings.ReferenceResolution = Width;
        Settings.MarkerSize = 38;
        Settings.MarkerColor = Color.FromArgb(245, 220, 60, 60);
        Settings.MarkerTextColor = Color.White;
        Settings.MarkerBorderColor = Color.FromArgb(255, 120, 20, 20);
        Settings.MarkerBorderWidth = 2f;
        Settings.TextBlockFont = "Segoe UI";
        Settings.TextBlockFontSize = 18f;
        Settings.TextBlockColor = Color.White;
        Settings.BubbleFont = "Segoe UI";
        Settings.BubbleFontSize = 15f;
        Settings.BubbleFillColor = Color.White;
        Settings.BubbleBorderColor = Color.FromArgb(255, 25, 27, 32);
        Settings.BubbleBorderWidth = 2;
        Settings.AutoFitToWindow = true;
    }

    /// <summary>
    /// Draws a light left half and a dark right half with a 24-pixel grid; the blue ellipse lies
    /// under the first highlight and the yellow block under the second.
    /// </summary>
    private static Bitmap CreateSource()
    {
        var bitmap = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.FromArgb(246, 247, 250));
            using var left = new SolidBrush(Color.FromArgb(238, 242, 248));
            using var right = new SolidBrush(Color.FromArgb(38, 42, 50));
            using var blue = new SolidBrush(Color.FromArgb(70, 125, 235));
            using var yellow = new SolidBrush(Color.FromArgb(245, 194, 55));
            graphics.FillRectangle(left, 0, 0, 480, Height);
            graphics.FillRectangle(right, 480, 0, 480, Height);
            graphics.FillEllipse(blue, 105, 115, 230, 150);
            graphics.FillRectangle(yellow, 635, 105, 180, 125);
            using var darkPen = new Pen(Color.FromArgb(205, 214, 226));
            using var lightPen = new Pen(Color.FromArgb(72, 78, 91));
            // Vertical lines left of x = 480 use darkPen and the rest use lightPen; horizontal
            // lines are split at 480 the same way below.
            for (int x = 0; x < Width; x += 24) graphics.DrawLine(x < 480 ? darkPen : lightPen, x, 0, x, Height);
            for (int y = 0; y < Height; y += 24)
            {
                graphics.DrawLine(darkPen, 0, y, 480, y);
                graphics.DrawLine(lightPen, 480, y, Width, y);
            }
        }
        return bitmap;
    }

    /// <summary>
    /// Processes window messages in 10 ms steps until the deadline; the do-while runs at least once
    /// even for 0 ms, and one more DoEvents follows the loop.
    /// </summary>
    private static void Pump(int milliseconds)
    {
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        do
        {
            Application.DoEvents();
            Thread.Sleep(10);
        } while (DateTime.UtcNow < deadline);
        Application.DoEvents();
    }

    /// <summary>
    /// Tests the condition before each 20 ms pump and returns on success or timeout; the caller
    /// must check the condition again to tell the two apart.
    /// </summary>
    private static void PumpUntil(Func<bool> condition, int timeoutMilliseconds)
    {
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
        while (!condition() && DateTime.UtcNow < deadline) Pump(20);
        Application.DoEvents();
    }

    private static void Save(Bitmap bitmap, string name)
    {
        // Throws on null, which inside Run reaches the catch as an unhandled-exception failure.
        if (bitmap == null) throw new ArgumentNullException(nameof(bitmap));
        string path = Path.Combine(Diagnostics.OutDir, name);
        bitmap.Save(path, ImageFormat.Png);
        PerformanceLogger.Event("journey", "artifact: {0}", path);
    }

    /// <summary>
    /// Sums absolute differences over all four channels, so the range is 0 to 1020; e.g.
    /// (246,247,250) against (236,237,240) at equal alpha gives 30.
    /// </summary>
    private static int ColorDistance(Color a, Color b)
        => Math.Abs(a.A - b.A) + Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B);

    private static int CountDifferent(Bitmap a, Bitmap b, int threshold)
    {
        // Null or size-mismatched bitmaps give 0, which makes any minimum-count check fail instead
        // of throwing.
        if (a == null || b == null || a.Size != b.Size) return 0;
        int count = 0;
        // Samples every second row and column, so a 960×600 pair is compared at 144000 points.
        for (int y = 0; y < a.Height; y += 2)
            for (int x = 0; x < a.Width; x += 2)
                if (ColorDistance(a.GetPixel(x, y), b.GetPixel(x, y)) >= threshold) count++;
        return count;
    }

    /// <summary>
    /// A true condition adds a PASS line to the report and the log; a false one goes through Fail,
    /// which also records failures found outside Check.
    /// </summary>
    private static void Check(bool condition, string name)
    {
        if (condition)
        {
            passed++;
            report.AppendLine("PASS: " + name);
            PerformanceLogger.Event("journey", "PASS: {0}", name);
        }
        else Fail(name);
    }

    private static void Fail(string name)
    {
        failed++;
        report.AppendLine("FAIL: " + name);
        PerformanceLogger.Event("journey", "FAIL: {0}", name);
    }
}
