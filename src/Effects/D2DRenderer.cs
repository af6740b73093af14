/*
 * Wraps one window's Direct2D render target and uploads GDI+ captures into GPU bitmaps: the
 * capture itself, a pre-blurred copy, a paused-window backdrop and an annotation layer. All
 * instances share one static factory and one static most-recently-used list, capped at three, so
 * creating a fourth surface evicts the least recently used one and raises its Evicted event. A
 * frame runs BeginDraw, then any of the draw, clip, transform and GDI calls, then EndDraw; every
 * draw call is a no-op outside that bracket. When a GDI-compatible offscreen target can be made,
 * the frame is drawn there and EndDraw copies it onto the window target. A recreate-target result
 * from EndDraw releases everything, sets Lost and raises DeviceLost, and a later Initialize
 * rebuilds the surface.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using WindowCapture.Native;
using WindowCapture.App;

namespace WindowCapture.Effects
{
    /// <summary>
    /// Direct2D rendering backend for screen capture
    /// </summary>
    public sealed class D2DRenderer : IDisposable
    {
        /// <summary>
        /// HRESULT that EndDraw compares against to detect a lost device and route into
        /// HandleDeviceLost; any other non-zero result only makes EndDraw return false.
        /// </summary>
        private const int D2DERR_RECREATE_TARGET = unchecked((int)0x8899000C);
        /// <summary>
        /// Single factory for every instance, created by the first Initialize that finds it null;
        /// ReleaseResources and Dispose leave it in place, so later surfaces reuse it.
        /// </summary>
        private static ID2D1Factory? sharedFactory;
        private ID2D1Factory? factory { get { return sharedFactory; } }
        /// <summary>
        /// Upper bound on the shared live list: when a fourth surface initializes, the one at the
        /// tail (least recently initialized or touched) is evicted.
        /// </summary>
        private const int MaxLive = 3;
        /// <summary>
        /// Most recently used renderer at index 0, least recently used at the tail; Initialize and
        /// Touch move an entry to the front, ReleaseResources removes it.
        /// </summary>
        private static readonly List<D2DRenderer> live = new List<D2DRenderer>();
        private readonly IntPtr hwnd;
        private ID2D1HwndRenderTarget? renderTarget;
        private ID2D1GdiInteropRenderTarget? gdiInterop;
        private ID2D1BitmapRenderTarget? offscreenRT;
        private ID2D1GdiInteropRenderTarget? offscreenGdiInterop;
        /// <summary>
        /// Size the offscreen target was created at; it may stay larger than the current target
        /// after a shrink, and zero means no offscreen target.
        /// </summary>
        private int offscreenW, offscreenH;
        /// <summary>
        /// Last capture uploaded by UploadBitmap; bitmapWidth and bitmapHeight record its size for
        /// the same-size reuse check and as the starting size of the blur chain.
        /// </summary>
        private ID2D1Bitmap? cachedBitmap;
        private ID2D1SolidColorBrush? dimBrush;
        private bool available;
        private int targetWidth;
        private int targetHeight;
        private int bitmapWidth;
        private int bitmapHeight;
        /// <summary>
        /// Set only by a successful BeginDraw and cleared by EndDraw and ReleaseResources; every
        /// drawing method returns early while it is false.
        /// </summary>
        private bool inDraw;
        /// <summary>
        /// Chosen once per frame in BeginDraw; all draw calls, clips, transforms and GDI access
        /// follow it, so a frame never mixes the two targets.
        /// </summary>
        private bool useOffscreen;

        /// <summary>
        /// Current pixel size of the window target, set by CreateRenderTarget and Resize; Prewarm
        /// enlarges it only while it runs.
        /// </summary>
        public int TargetWidth { get { return targetWidth; } }
        public int TargetHeight { get { return targetHeight; } }
        /// <summary>
        /// Read only by IsAvailable; Initialize, the uploads and the draw calls check the private
        /// available flag instead.
        /// </summary>
        public static bool ForceDisabled = false;
        /// <summary>
        /// Counts successful Initialize calls that actually built a target; the early return for an
        /// existing target does not increment it.
        /// </summary>
        private static int creations;
        public static int Creations { get { return creations; } }
        public bool IsAvailable { get { return !ForceDisabled && available && renderTarget != null; } }
        /// <summary>The surface is up and holds the shot: a frame can be drawn through Direct2D now.</summary>
        public bool IsReady { get { return IsAvailable && !Lost && cachedBitmap != null; } }
        /// <summary>
        /// Raised after this surface's resources are released because a newer surface pushed it out
        /// of the live list.
        /// </summary>
        public event EventHandler? Evicted;
        /// <summary>
        /// Raised after all resources are released on a recreate-target result from EndDraw.
        /// </summary>
        public event EventHandler? DeviceLost;
        /// <summary>
        /// Set when uploading the capture bitmap fails; from then on Initialize returns false for
        /// this instance, and nothing in this class resets it.
        /// </summary>
        public bool Unsupported { get; private set; }
        /// <summary>
        /// Set by HandleDeviceLost and cleared by the next successful Initialize; while true,
        /// IsReady is false.
        /// </summary>
        public bool Lost { get; private set; }

        /// <summary>
        /// Stores the window handle only; no Direct2D object exists until Initialize.
        /// </summary>
        public D2DRenderer(IntPtr hwnd) { this.hwnd = hwnd; }
        /// <summary>Окно, к которому привязана эта поверхность.</summary>
        public IntPtr Window { get { return hwnd; } }

        /// <summary>Пометить поверхность как только что задействованную — для режима «Все окна»,
        /// где в каждом тике перебирают все открытые окна по очереди. Без этого поверхности
        /// свежих окон вытеснялись «тёплыми» и каждый показ запускал полную переинициализацию D2D.</summary>
        public void Touch()
        {
            // Only surfaces already in the list are moved; an evicted or disposed renderer is
            // re-added only by Initialize.
            if (!live.Contains(this)) return;
            live.Remove(this);
            live.Insert(0, this);
        }

        /// <summary>
        /// Returns true at once when a target already exists; otherwise it clears any leftover
        /// state, creates the shared factory if needed, builds the window target, puts this
        /// renderer at the front of the live list and evicts surplus surfaces.
        /// </summary>
        public bool Initialize(int width, int height)
        {
            if (Unsupported) return false;
            // On this path width and height are ignored; size changes go through Resize.
            if (available && renderTarget != null) { Touch(); return true; }
            // Drops any half-built or stale objects and removes this renderer from the live list
            // before rebuilding.
            ReleaseResources();
            try
            {
                if (sharedFactory == null)
                {
                    int hr = D2DApi.D2D1CreateFactory(D2D1_FACTORY_TYPE.SINGLE_THREADED, D2DApi.IID_ID2D1Factory, IntPtr.Zero, out ID2D1Factory? f);
                    if (hr != 0 || f == null) { Log("D2D1CreateFactory failed: 0x" + hr.ToString("X8")); return false; }
                    sharedFactory = f;
                    Log("D2D factory created");
                }
                if (!CreateRenderTarget(hwnd, width, height)) return false;

                Interlocked.Increment(ref creations);
                available = true;
                Lost = false;

                // Remove before Insert keeps a single entry for this renderer; with three surfaces
                // already live, the list reaches four and the loop evicts the tail, leaving three.
                live.Remove(this); live.Insert(0, this);
                while (live.Count > MaxLive)
                {
                    D2DRenderer stale = live[live.Count - 1];
                    live.RemoveAt(live.Count - 1);
                    // Evict calls ReleaseResources, whose live.Remove finds nothing because the
                    // entry was just removed here.
                    stale.Evict();
                }

                Log("D2D initialized successfully (" + width + "x" + height + "), живых поверхностей " + live.Count);
                return true;
            }
            catch (Exception ex) { Log("D2D init exception: " + ex.Message); available = false; return false; }
        }

        /// <summary>Отдать поверхность более свежему окну. Само окно остаётся открытым —
        /// при следующем показе поверхность создастся заново.</summary>
        private void Evict()
        {
            Log("поверхность отдана более свежему окну");
            ReleaseResources();
            // The handler is read into a local once, then checked and invoked.
            var h = Evicted; if (h != null) h(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clamps the size to at least one pixel (0x0 becomes 1x1), stores it as the target size
        /// and creates the window target; GDI_COMPATIBLE usage is what lets GetGdiGraphics obtain a
        /// DC later.
        /// </summary>
        private bool CreateRenderTarget(IntPtr hwnd, int width, int height)
        {
            if (width < 1) width = 1;
            if (height < 1) height = 1;
            targetWidth = width;
            targetHeight = height;

            // Premultiplied BGRA matches the Format32bppPArgb rows that the upload methods lock,
            // so bitmap bytes are copied without conversion.
            var pixelFormat = new D2D1_PIXEL_FORMAT { format = DXGI_FORMAT.B8G8R8A8_UNORM, alphaMode = D2D1_ALPHA_MODE.PREMULTIPLIED };
            // At 96 DPI one device-independent unit equals one pixel, so every rectangle passed to
            // the draw methods is in pixels.
            var rtProps = new D2D1_RENDER_TARGET_PROPERTIES
            {
                type = D2D1_RENDER_TARGET_TYPE.DEFAULT,
                pixelFormat = pixelFormat,
                dpiX = 96, dpiY = 96,
                usage = D2D1_RENDER_TARGET_USAGE.GDI_COMPATIBLE,
                minLevel = D2D1_FEATURE_LEVEL.DEFAULT
            };
            var hwndProps = new D2D1_HWND_RENDER_TARGET_PROPERTIES
            {
                hwnd = hwnd,
                pixelSize = new D2D1_SIZE_U((uint)width, (uint)height),
                presentOptions = D2D1_PRESENT_OPTIONS.RETAIN_CONTENTS
            };

            // The factory is non-null here because Initialize creates it before calling this
            // method.
            int hr = factory!.CreateHwndRenderTarget(ref rtProps, ref hwndProps, out renderTarget);
            if (hr != 0 || renderTarget == null)
            {
                Log("CreateHwndRenderTarget failed: 0x" + hr.ToString("X8"));
                available = false;
                return false;
            }
            // The cast queries the COM object for the GDI interop interface; if it throws,
            // gdiInterop stays null and GetGdiGraphics returns null on the window path.
            try { gdiInterop = (ID2D1GdiInteropRenderTarget)renderTarget; }
            catch { Log("GDI interop not available, D2D-only mode"); gdiInterop = null; }
            return true;
        }

        /// <summary>
        /// Keeps the existing offscreen target while it is at least as large as the target size,
        /// otherwise replaces it: offscreen 800x600 with target 640x480 is reused, target 1024x600
        /// forces a new 1024x600 one.
        /// </summary>
        private bool EnsureOffscreenTarget()
        {
            if (offscreenRT != null && offscreenW >= targetWidth && offscreenH >= targetHeight) return true;
            // ReleaseOffscreen also drops the dim brush, which EnsureDimBrush recreates on its
            // next use.
            ReleaseOffscreen();
            var size = new D2D1_SIZE_F(targetWidth, targetHeight);
            // This interop signature takes the desired size as a pointer, so the struct is copied
            // into unmanaged memory that the finally block frees.
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(D2D1_SIZE_F)));
            try
            {
                Marshal.StructureToPtr(size, ptr, false);
                // GDI_COMPATIBLE lets the offscreen target hand out a DC through
                // offscreenGdiInterop.
                int hr = renderTarget!.CreateCompatibleRenderTarget(
                    ptr, IntPtr.Zero, IntPtr.Zero,
                    D2D1_COMPATIBLE_RENDER_TARGET_OPTIONS.GDI_COMPATIBLE,
                    out offscreenRT);
                if (hr != 0 || offscreenRT == null)
                {
                    Log("CreateCompatibleRenderTarget (offscreen) failed: 0x" + hr.ToString("X8"));
                    offscreenRT = null;
                    return false;
                }
                try { offscreenGdiInterop = (ID2D1GdiInteropRenderTarget)offscreenRT; }
                catch { Log("Offscreen GDI interop not available"); offscreenGdiInterop = null; }
                offscreenW = targetWidth; offscreenH = targetHeight;
                Log("Offscreen target created (" + targetWidth + "x" + targetHeight + ")");
                return true;
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }

        /// <summary>
        /// Zeroing offscreenW and offscreenH makes the next EnsureOffscreenTarget build a new
        /// target.
        /// </summary>
        private void ReleaseOffscreen()
        {
            if (dimBrush != null) { try { Marshal.ReleaseComObject(dimBrush); } catch { } dimBrush = null; }
            // The interop reference comes from casting offscreenRT, so it is cleared rather than
            // released on its own.
            offscreenGdiInterop = null;
            if (offscreenRT != null) { try { Marshal.ReleaseComObject(offscreenRT); } catch { } offscreenRT = null; }
            offscreenW = 0; offscreenH = 0;
        }

        /// <summary>
        /// Прогреть холодный путь отрисовки до реального показа окна: офскрин-поверхность, которую
        /// D2D создаёт лениво. Иначе первая съёмка после запуска приложения показывает окно
        /// с задержкой. Безопасно вызывать когда угодно — без поверхности это пустая операция.
        /// </summary>
        public void Prewarm(int width, int height)
        {
            // No target, a non-positive size, or an offscreen target that already covers the
            // requested size all make this call do nothing.
            if (!available || renderTarget == null) return;
            if (width < 1 || height < 1) return;
            if (offscreenW >= width && offscreenH >= height) return;   // уже греты

            // EnsureOffscreenTarget берёт размер поверхности, а не аргумента — расширяем поверхность на
            // время прогрева.
            int savedW = targetWidth;
            int savedH = targetHeight;
            try
            {
                // Example: target 640x480 and Prewarm(1920, 1080) build a 1920x1080 offscreen
                // target, then the finally block restores 640x480; later frames reuse it because
                // it covers the target.
                targetWidth = Math.Max(savedW, width);
                targetHeight = Math.Max(savedH, height);
                EnsureOffscreenTarget();
            }
            catch (Exception ex) { Log("Prewarm failed: " + ex.Message); }
            finally { targetWidth = savedW; targetHeight = savedH; }
        }

        /// <summary>
        /// Ignores calls without a target, with a non-positive size or with an unchanged size; the
        /// stored target size is updated before the window target is resized, and a failed resize
        /// is only logged.
        /// </summary>
        public void Resize(int width, int height)
        {
            if (!available || renderTarget == null) return;
            if (width < 1 || height < 1) return;
            if (width == targetWidth && height == targetHeight) return;
            targetWidth = width;
            targetHeight = height;
            // An offscreen target that is still large enough is kept: 1024x768 survives a resize
            // to 800x600, but a resize to 1280x720 releases it and the next BeginDraw builds a
            // 1280x720 one.
            if (offscreenW < width || offscreenH < height) ReleaseOffscreen();
            var size = new D2D1_SIZE_U((uint)width, (uint)height);
            int hr = renderTarget.Resize(ref size);
            if (hr != 0)
            {
                Log("Resize failed: 0x" + hr.ToString("X8"));
            }
        }

        /// <summary>
        /// Copies a GDI+ bitmap into cachedBitmap, refilling the existing GPU bitmap when the size
        /// is unchanged and creating a new one otherwise; a creation failure or exception marks
        /// this renderer Unsupported and unavailable.
        /// </summary>
        public void UploadBitmap(Bitmap source)
        {
            if (!available || renderTarget == null || source == null) return;
            using (PerformanceLogger.Measure("D2D.UploadBitmap"))
            try
            {
                // The decision uses the previous dimensions, which the next line overwrites with
                // the source size.
                bool reuse = cachedBitmap != null &&
                             bitmapWidth == source.Width && bitmapHeight == source.Height;
                bitmapWidth = source.Width; bitmapHeight = source.Height;
                var rect = new Rectangle(0, 0, source.Width, source.Height);
                // Locking as Format32bppPArgb converts other source formats into premultiplied
                // BGRA rows; Stride is passed as the row pitch.
                var bmpData = source.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                try
                {
                    if (reuse)
                    {
                        // Тот же размер — заливаем в существующий ID2D1Bitmap без CreateBitmap.
                        int hrCopy = cachedBitmap!.CopyFromMemory(IntPtr.Zero, bmpData.Scan0, (uint)bmpData.Stride);
                        // Returning here still runs the finally that unlocks the source.
                        if (hrCopy == 0) return;
                        // Не получилось — падаем в полное пересоздание.
                    }

                    // Reached when the size changed, when no bitmap existed, or when the in-place
                    // copy failed.
                    ReleaseBitmap();
                    var bitmapProps = new D2D1_BITMAP_PROPERTIES
                    {
                        pixelFormat = new D2D1_PIXEL_FORMAT { format = DXGI_FORMAT.B8G8R8A8_UNORM, alphaMode = D2D1_ALPHA_MODE.PREMULTIPLIED },
                        dpiX = 96, dpiY = 96
                    };
                    var bmpSize = new D2D1_SIZE_U((uint)source.Width, (uint)source.Height);
                    int hr = renderTarget.CreateBitmap(bmpSize, bmpData.Scan0, (uint)bmpData.Stride, ref bitmapProps, out cachedBitmap);
                    if (hr != 0)
                    {
                        Log("CreateBitmap failed: 0x" + hr.ToString("X8") + " (" + source.Width + "x" + source.Height + ")");
                        cachedBitmap = null;
                        // After this, Initialize returns false for this instance and IsAvailable
                        // and IsReady report false.
                        Unsupported = true;
                        available = false;
                    }
                }
                finally { source.UnlockBits(bmpData); }
            }
            catch (Exception ex)
            {
                // Any exception, including one from LockBits, is treated like a failed creation.
                Log("UploadBitmap exception: " + ex.Message);
                cachedBitmap = null;
                Unsupported = true;
                available = false;
            }
        }

        /// <summary>
        /// Starts a frame on the window target, then prepares the offscreen target and starts
        /// drawing on it too when it exists; if it cannot be made, the frame draws directly on the
        /// window target.
        /// </summary>
        public bool BeginDraw()
        {
            using var _t = PerformanceLogger.Tick("D2D: BeginDraw", 4);
            if (!available || renderTarget == null) return false;
            try
            {
                renderTarget.BeginDraw();
                // A false result only switches the frame to the window target; it does not fail
                // BeginDraw.
                useOffscreen = EnsureOffscreenTarget();
                if (useOffscreen)
                {
                    offscreenRT!.BeginDraw();
                }
                // Set last, so an exception in either BeginDraw call leaves the renderer outside a
                // frame.
                inDraw = true;
                return true;
            }
            catch (Exception ex) { Log("BeginDraw exception: " + ex.Message); inDraw = false; return false; }
        }

        /// <summary>
        /// Clears inDraw first, so later draw calls are no-ops even if ending the frame throws;
        /// with an offscreen frame, it ends that target, draws its bitmap onto the window target,
        /// then ends the window frame.
        /// </summary>
        public bool EndDraw()
        {
            if (!inDraw || renderTarget == null) return false;
            inDraw = false;

            try
            {
                if (useOffscreen && offscreenRT != null)
                {
                    // The offscreen EndDraw result is not checked; only the window target's result
                    // decides success.
                    offscreenRT.EndDraw(out ulong t1, out ulong t2);
                    // GetBitmap hands back a reference that the finally block releases after the
                    // copy.
                    offscreenRT.GetBitmap(out ID2D1Bitmap bitmap);
                    if (bitmap != null)
                    {
                        // Only the top-left target-size region is copied because the offscreen
                        // target may be larger: offscreen 1024x768 with target 800x600 presents
                        // the 800x600 corner at 1:1.
                        var srcRect = new D2D1_RECT_F(0, 0, targetWidth, targetHeight);
                        var dstRect = new D2D1_RECT_F(0, 0, targetWidth, targetHeight);
                        IntPtr pSrc = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(D2D1_RECT_F)));
                        IntPtr pDst = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(D2D1_RECT_F)));
                        try
                        {
                            Marshal.StructureToPtr(srcRect, pSrc, false);
                            Marshal.StructureToPtr(dstRect, pDst, false);
                            renderTarget.DrawBitmap(bitmap, pSrc, 1.0f, D2D1_BITMAP_INTERPOLATION_MODE.LINEAR, pDst);
                        }
                        finally { Marshal.FreeHGlobal(pSrc); Marshal.FreeHGlobal(pDst); Marshal.ReleaseComObject(bitmap); }
                    }
                }

                int hr = renderTarget.EndDraw(out ulong tag1, out ulong tag2);
                // On a lost device every resource is released and DeviceLost is raised; the caller
                // must call Initialize again before drawing.
                if (hr == D2DERR_RECREATE_TARGET)
                {
                    Log("Device lost - need to recreate");
                    HandleDeviceLost();
                    return false;
                }
                // Any other non-zero HRESULT only yields false and leaves the surface in place.
                return hr == 0;
            }
            catch (Exception ex) { Log("EndDraw exception: " + ex.Message); return false; }
        }

        /// <summary>
        /// Fills the target of the current frame with one premultiplied-alpha color; outside a
        /// frame it does nothing.
        /// </summary>
        public void Clear(float r, float g, float b, float a)
        {
            if (!inDraw) return;
            var color = new D2D1_COLOR_F(r, g, b, a);
            if (useOffscreen && offscreenRT != null) offscreenRT.Clear(ref color);
            else renderTarget!.Clear(ref color);
        }

        /// <summary>
        /// Stretches the whole uploaded capture into dest with bilinear filtering and the given
        /// opacity; a null source rectangle means the full bitmap.
        /// </summary>
        public void DrawImage(RectangleF dest, float opacity)
        {
            using (PerformanceLogger.Tick("D2D: DrawImage", 8))
            {
            // Nothing is drawn until UploadBitmap has succeeded.
            if (!inDraw || cachedBitmap == null) return;
            var destRect = new D2D1_RECT_F(dest.Left, dest.Top, dest.Right, dest.Bottom);
            IntPtr pDest = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(D2D1_RECT_F)));
            try
            {
                Marshal.StructureToPtr(destRect, pDest, false);
                if (useOffscreen && offscreenRT != null)
                    offscreenRT.DrawBitmap(cachedBitmap, pDest, opacity, D2D1_BITMAP_INTERPOLATION_MODE.LINEAR, IntPtr.Zero);
                else renderTarget!.DrawBitmap(cachedBitmap, pDest, opacity, D2D1_BITMAP_INTERPOLATION_MODE.LINEAR, IntPtr.Zero);
            }
            finally { Marshal.FreeHGlobal(pDest); }
            }
        }

        /// <summary>
        /// Рисует уже загруженное изображение с размытием на лету: цепочка билинейных
        /// уменьшений и обратных увеличений сама по себе даёт размытие.
        /// </summary>
        public void DrawImageBlurred(RectangleF dest, int strength)
        {
            // Strength is clamped to 1..10 and sets the number of halvings: 1 gives 1, 2 to 3 give
            // 2, 4 to 7 give 3, 8 to 10 give 4 (strength 10 stops at 4 because 32 exceeds 20).
            using (PerformanceLogger.Tick("D2D: размытие изображения", 8))
            using (PerformanceLogger.Tick(@"D2D: размытие сила " + strength, 8))
            {
            if (!inDraw || cachedBitmap == null) return;
            if (strength < 1) strength = 1;
            if (strength > 10) strength = 10;

            // Число уменьшений растёт с силой размытия; верхний предел намеренно низкий.
            int shrinks = 1;
            while (shrinks < 5 && (1 << (shrinks + 1)) <= strength * 2) shrinks++;

            // Список временных поверхностей, которые нужно отпустить независимо от того, по какому
            // пути закончится метод (успешный проход или исключение).
            var ownedScratch = new List<ID2D1BitmapRenderTarget>();
            // The chain starts from the uploaded capture, which stays owned by cachedBitmap and is
            // never released here.
            ID2D1Bitmap? current = cachedBitmap;
            bool currentOwned = false;  // оригинальный cachedBitmap здесь не освобождаем

            try
            {
                // Example with a 1000x800 capture at strength 4: three halvings reach 125x100, two
                // doublings return to 500x400, and the final draw stretches that to dest.
                int w = bitmapWidth;
                int h = bitmapHeight;

                // Сначала уменьшаем изображение.
                for (int i = 0; i < shrinks; i++)
                {
                    // Odd sizes lose a pixel: 101 halves to 50 and doubles back to 100, which the
                    // final stretch to dest hides.
                    int newW = Math.Max(1, w / 2);
                    int newH = Math.Max(1, h / 2);
                    ID2D1BitmapRenderTarget? rt = CreateScratch(newW, newH);
                    // A failed step stops the chain and the last good stage is drawn with less
                    // blur; if the first step fails, the sharp capture is drawn.
                    if (rt == null) break;
                    ownedScratch.Add(rt);
                    if (!BlitInto(rt, current!, newW, newH)) break;
                    // The previous intermediate bitmap is released only after the new stage holds
                    // the pixels; the first pass skips this because current is still cachedBitmap.
                    if (currentOwned) Marshal.ReleaseComObject(current!); // отпускаем прошлую, цепочка уже в последней
                    rt.GetBitmap(out current);   // синхронно — читать сразу можно, второй EndDraw не нужен
                    currentOwned = true;
                    // The finally block still runs on this early return and releases every scratch
                    // target.
                    if (current == null) { DrawImage(dest, 1f); return; }   // быть не должно: возвращаемся на оригинальный путь
                    w = newW; h = newH;
                }
                // И назад увеличиваем; до размера dest растягивает финальная отрисовка.
                for (int i = 0; i < shrinks - 1; i++)
                {
                    // Each doubling renders the smaller stage into a target twice its size, and
                    // bilinear filtering spreads the coarse pixels into a blur.
                    int newW = Math.Max(1, w * 2);
                    int newH = Math.Max(1, h * 2);
                    ID2D1BitmapRenderTarget? rt = CreateScratch(newW, newH);
                    if (rt == null) break;
                    ownedScratch.Add(rt);
                    if (!BlitInto(rt, current!, newW, newH)) break;
                    if (currentOwned) Marshal.ReleaseComObject(current!);
                    rt.GetBitmap(out current);
                    currentOwned = true;
                    if (current == null) { DrawImage(dest, 1f); return; }   // быть не должно: возвращаемся на оригинальный путь
                    w = newW; h = newH;
                }

                // The final draw always uses opacity 1.
                if (current != null)
                {
                    // Целевой прямоугольник финальной отрисовки — всегда полноразмерный (dest).
                    var destRect = new D2D1_RECT_F(dest.Left, dest.Top, dest.Right, dest.Bottom);
                    IntPtr pDest = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(D2D1_RECT_F)));
                    Marshal.StructureToPtr(destRect, pDest, false);
                    try
                    {
                        if (useOffscreen && offscreenRT != null)
                            offscreenRT.DrawBitmap(current, pDest, 1f, D2D1_BITMAP_INTERPOLATION_MODE.LINEAR, IntPtr.Zero);
                        else renderTarget!.DrawBitmap(current, pDest, 1f, D2D1_BITMAP_INTERPOLATION_MODE.LINEAR, IntPtr.Zero);
                    }
                    finally { Marshal.FreeHGlobal(pDest); }
                }
            }
            catch (Exception ex)
            {
            // On failure the sharp capture is drawn instead, and any error from that fallback is
            // swallowed.
            Log("DrawImageBlurred exception: " + ex.Message);
            // При сбое размытия рисуем обычное изображение, а не пустой кадр.
            try { DrawImage(dest, 1f); } catch { }
            }
            finally
            {
            // Releases the last intermediate bitmap and every scratch target created during the
            // chain, whichever path ended the method.
            if (currentOwned && current != null)
            {
            try { Marshal.ReleaseComObject(current); } catch { }
            }
            for (int i = 0; i < ownedScratch.Count; i++)
            {
            try { Marshal.ReleaseComObject(ownedScratch[i]); } catch { }
            }
            }
            }
        }

        /// <summary>Compatible-render-target одинакового D2D-формата, чтобы цепочка blur была лёгкой.</summary>
        private ID2D1BitmapRenderTarget? CreateScratch(int w, int h)
        {
            // Creates a w x h compatible target from whichever target the frame draws to, without
            // the GDI option; a failing HRESULT or any exception yields null.
            ID2D1BitmapRenderTarget? rt = null;
            var size = new D2D1_SIZE_F(w, h);
            IntPtr pSize = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(D2D1_SIZE_F)));
            Marshal.StructureToPtr(size, pSize, false);
            try
            {
                try
                {
                    int hr;
                    if (useOffscreen && offscreenRT != null)
                        hr = offscreenRT.CreateCompatibleRenderTarget(pSize, IntPtr.Zero, IntPtr.Zero, D2D1_COMPATIBLE_RENDER_TARGET_OPTIONS.NONE, out rt);
                    else hr = renderTarget!.CreateCompatibleRenderTarget(pSize, IntPtr.Zero, IntPtr.Zero, D2D1_COMPATIBLE_RENDER_TARGET_OPTIONS.NONE, out rt);
                    if (hr != 0) return null;
                }
                catch { return null; }
            }
            finally { Marshal.FreeHGlobal(pSize); }
            return rt;
        }

        /// <summary>Заливает исходный ID2D1Bitmap в заданный целевой render target DrawBitmap'ом.</summary>
        private bool BlitInto(ID2D1BitmapRenderTarget rt, ID2D1Bitmap src, int w, int h)
        {
            // Draws src stretched into (0, 0, w, h) with bilinear filtering inside a complete
            // BeginDraw and EndDraw on rt; the EndDraw result is ignored, so only an exception
            // returns false.
            if (rt == null || src == null) return false;
            var destRect = new D2D1_RECT_F(0, 0, w, h);
            IntPtr pDest = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(D2D1_RECT_F)));
            Marshal.StructureToPtr(destRect, pDest, false);
            try
            {
                rt.BeginDraw();
                rt.DrawBitmap(src, pDest, 1f, D2D1_BITMAP_INTERPOLATION_MODE.LINEAR, IntPtr.Zero);
                rt.EndDraw(out ulong u1, out ulong u2);
                return true;
            }
            catch { return false; }
            finally { Marshal.FreeHGlobal(pDest); }
        }

        /// <summary>
        /// Fills area with black at the given alpha using the cached brush; alpha is passed through
        /// unclamped.
        /// </summary>
        public void DrawDimOverlay(RectangleF area, float alpha)
        {
            if (!inDraw) return;

            // Кисть создаётся лениво и кешируется; на каждый кадр меняется только её цвет.
            EnsureDimBrush();
            if (dimBrush == null) return;
            // Only the brush color changes per call, so one brush serves every alpha value.
            var color = new D2D1_COLOR_F(0f, 0f, 0f, alpha);
            dimBrush.SetColor(ref color);
            var rect = new D2D1_RECT_F(area.Left, area.Top, area.Right, area.Bottom);
            if (useOffscreen && offscreenRT != null) offscreenRT.FillRectangle(ref rect, (ID2D1Brush)dimBrush);
            else renderTarget!.FillRectangle(ref rect, (ID2D1Brush)dimBrush);
        }

        /// <summary>
        /// Pushes an axis-aligned clip on the frame's target; each push needs a matching PopClip in
        /// the same frame, and useOffscreen stays fixed for the frame so both reach the same
        /// target.
        /// </summary>
        public void PushClip(RectangleF clipRect)
        {
            if (!inDraw) return;
            var rect = new D2D1_RECT_F(clipRect.Left, clipRect.Top, clipRect.Right, clipRect.Bottom);
            if (useOffscreen && offscreenRT != null) offscreenRT.PushAxisAlignedClip(ref rect, D2D1_ANTIALIAS_MODE.PER_PRIMITIVE);
            else renderTarget!.PushAxisAlignedClip(ref rect, D2D1_ANTIALIAS_MODE.PER_PRIMITIVE);
        }

        public void PopClip()
        {
            if (!inDraw) return;
            if (useOffscreen && offscreenRT != null) offscreenRT.PopAxisAlignedClip();
            else renderTarget!.PopAxisAlignedClip();
        }

        /// <summary>
        /// Builds a scale-and-translate matrix with no rotation or skew: scaleX 2 and translateX 10
        /// map x to 2x + 10; it applies to later draws until ResetTransform.
        /// </summary>
        public void SetTransform(float scaleX, float scaleY, float translateX, float translateY)
        {
            if (!inDraw) return;
            var m = new D2D1_MATRIX_3X2_F { _11 = scaleX, _12 = 0, _21 = 0, _22 = scaleY, _31 = translateX, _32 = translateY };
            if (useOffscreen && offscreenRT != null) offscreenRT.SetTransform(ref m);
            else renderTarget!.SetTransform(ref m);
        }

        public void ResetTransform()
        {
            if (!inDraw) return;
            var m = D2D1_MATRIX_3X2_F.Identity;
            if (useOffscreen && offscreenRT != null) offscreenRT.SetTransform(ref m);
            else renderTarget!.SetTransform(ref m);
        }

        /// <summary>
        /// Returns a GDI+ Graphics on a DC from the frame's target, taking the offscreen interop
        /// when drawing offscreen; COPY mode gives GDI the pixels drawn so far, and
        /// ReleaseGdiGraphics must follow before EndDraw or further Direct2D drawing.
        /// </summary>
        public Graphics? GetGdiGraphics()
        {
            if (!inDraw) return null;
            var interop = (useOffscreen && offscreenGdiInterop != null) ? offscreenGdiInterop : gdiInterop;
            if (interop == null) return null;
            try
            {
                int hr = interop.GetDC(D2D1_DC_INITIALIZE_MODE.COPY, out IntPtr dc);
                if (hr != 0 || dc == IntPtr.Zero) { Log("GetDC failed: 0x" + hr.ToString("X8")); return null; }
                return Graphics.FromHdc(dc);
            }
            catch (Exception ex) { Log("GetGdiGraphics exception: " + ex.Message); return null; }
        }

        /// <summary>
        /// Disposes the Graphics first so GDI+ flushes into the DC, then returns the DC with a null
        /// update rectangle; it picks the interop the same way GetGdiGraphics does, so both must
        /// run within the same frame.
        /// </summary>
        public void ReleaseGdiGraphics(Graphics? g)
        {
            if (g == null) return;
            var interop = (useOffscreen && offscreenGdiInterop != null) ? offscreenGdiInterop : gdiInterop;
            try 
            { 
                g.Dispose();
                if (interop != null) interop.ReleaseDC(IntPtr.Zero);
            }
            catch (Exception ex) { Log("ReleaseGdiGraphics exception: " + ex.Message); try { g.Dispose(); } catch { } }
        }

        /// <summary>
        /// Clearing the handlers ensures a disposed renderer raises no further events.
        /// </summary>
        public void Dispose() { ReleaseResources(); Evicted = null; DeviceLost = null; Log("D2D disposed"); }

        /// <summary>
        /// Removes this renderer from the live list, ends any frame and releases every GPU object
        /// and the window target; Unsupported, Lost and the shared factory are left unchanged.
        /// </summary>
        private void ReleaseResources()
        {
            live.Remove(this);
            inDraw = false;
            available = false;
            ReleaseBitmap();
            ReleaseBlurredBitmap();
            ReleaseBackdrop();
            ReleaseOverlay();
            ReleaseOffscreen();
            if (dimBrush != null) { try { Marshal.ReleaseComObject(dimBrush); } catch { } dimBrush = null; }
            // gdiInterop comes from casting renderTarget, so it is cleared and only the target
            // itself is released.
            gdiInterop = null;
            if (renderTarget != null) { try { Marshal.ReleaseComObject(renderTarget); } catch { } renderTarget = null; }
        }

        private void ReleaseBitmap()
        {
            if (cachedBitmap != null) { try { Marshal.ReleaseComObject(cachedBitmap); } catch { } cachedBitmap = null; }
        }

        /// <summary>
        /// True after a successful UploadBlurredBitmap, until the next release.
        /// </summary>
        public bool HasBlurredBitmap { get { return blurredBitmapCache != null; } }

        private void ReleaseBlurredBitmap()
        {
            if (blurredBitmapCache != null) { try { Marshal.ReleaseComObject(blurredBitmapCache); } catch { } blurredBitmapCache = null; }
        }

        /// <summary>
        /// Размытая копия захваченного изображения в GPU — отрисовывается во весь размер
        /// обычным D2D-DrawBitmap.
        /// </summary>
        private ID2D1Bitmap? blurredBitmapCache;

        /// <summary>
        /// Always creates a fresh GPU bitmap from the locked premultiplied rows, with no same-size
        /// reuse; unlike UploadBitmap, a failure only clears the blurred copy and leaves the
        /// renderer available.
        /// </summary>
        public void UploadBlurredBitmap(Bitmap source)
        {
            if (!available || renderTarget == null || source == null) return;
            using (PerformanceLogger.Measure("D2D.UploadBlurredBitmap"))
            try
            {
                var rect = new Rectangle(0, 0, source.Width, source.Height);
                var bmpData = source.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                try
                {
                    ReleaseBlurredBitmap();
                    var props = new D2D1_BITMAP_PROPERTIES
                    {
                        pixelFormat = new D2D1_PIXEL_FORMAT { format = DXGI_FORMAT.B8G8R8A8_UNORM, alphaMode = D2D1_ALPHA_MODE.PREMULTIPLIED },
                        dpiX = 96, dpiY = 96
                    };
                    var size = new D2D1_SIZE_U((uint)source.Width, (uint)source.Height);
                    int hr = renderTarget.CreateBitmap(size, bmpData.Scan0, (uint)bmpData.Stride, ref props, out blurredBitmapCache);
                    if (hr != 0) { Log("CreateBitmap (размытый фон) failed: 0x" + hr.ToString("X8")); blurredBitmapCache = null; }
                }
                finally { source.UnlockBits(bmpData); }
            }
            catch (Exception ex) { Log("UploadBlurredBitmap exception: " + ex.Message); blurredBitmapCache = null; }
        }

        /// <summary>
        /// Backdrop bitmap and its pixel size; the size is set only after a successful upload and
        /// zeroed by ReleaseBackdrop.
        /// </summary>
        private ID2D1Bitmap? backdropBitmap;
        private int backdropWidth;
        private int backdropHeight;

        /// <summary>
        /// Фон находящегося на паузе окна: последний кадр окна, до затемнения.
        /// </summary>
        public bool HasBackdrop { get { return backdropBitmap != null; } }
        public int BackdropWidth { get { return backdropWidth; } }
        public int BackdropHeight { get { return backdropHeight; } }

        private void ReleaseBackdrop()
        {
            if (backdropBitmap != null) { try { Marshal.ReleaseComObject(backdropBitmap); } catch { } backdropBitmap = null; }
            backdropWidth = backdropHeight = 0;
        }

        /// <summary>
        /// Replaces the backdrop with the source bitmap, recording its size only when creation
        /// succeeds, so BackdropWidth and BackdropHeight stay zero after a failure.
        /// </summary>
        public void UploadBackdrop(Bitmap source)
        {
            if (!available || renderTarget == null || source == null) return;
            using (PerformanceLogger.Measure("D2D.UploadBackdrop"))
            try
            {
                var rect = new Rectangle(0, 0, source.Width, source.Height);
                var bmpData = source.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                try
                {
                    ReleaseBackdrop();
                    var props = new D2D1_BITMAP_PROPERTIES
                    {
                        pixelFormat = new D2D1_PIXEL_FORMAT { format = DXGI_FORMAT.B8G8R8A8_UNORM, alphaMode = D2D1_ALPHA_MODE.PREMULTIPLIED },
                        dpiX = 96, dpiY = 96
                    };
                    var size = new D2D1_SIZE_U((uint)source.Width, (uint)source.Height);
                    int hr = renderTarget.CreateBitmap(size, bmpData.Scan0, (uint)bmpData.Stride, ref props, out backdropBitmap);
                    if (hr != 0) { Log("CreateBitmap (подложка окна) failed: 0x" + hr.ToString("X8")); backdropBitmap = null; }
                    else { backdropWidth = source.Width; backdropHeight = source.Height; }
                }
                finally { source.UnlockBits(bmpData); }
            }
            catch (Exception ex) { Log("UploadBackdrop exception: " + ex.Message); backdropBitmap = null; }
        }

        /// <summary>Рисует подложку: dest — куда рисовать, source — область копии.</summary>
        public void DrawBackdrop(RectangleF dest, RectangleF source, float opacity)
        {
            // The source rectangle picks a region of the backdrop in its own pixels and stretches
            // it into dest: source (0, 0, 400, 300) into dest (0, 0, 800, 600) doubles it.
            if (!inDraw || backdropBitmap == null) return;
            var destRect = new D2D1_RECT_F(dest.Left, dest.Top, dest.Right, dest.Bottom);
            var srcRect = new D2D1_RECT_F(source.Left, source.Top, source.Right, source.Bottom);
            IntPtr pDest = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(D2D1_RECT_F)));
            IntPtr pSrc = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(D2D1_RECT_F)));
            try
            {
                Marshal.StructureToPtr(destRect, pDest, false);
                Marshal.StructureToPtr(srcRect, pSrc, false);
                if (useOffscreen && offscreenRT != null)
                    offscreenRT.DrawBitmap(backdropBitmap, pDest, opacity, D2D1_BITMAP_INTERPOLATION_MODE.LINEAR, pSrc);
                else renderTarget!.DrawBitmap(backdropBitmap, pDest, opacity, D2D1_BITMAP_INTERPOLATION_MODE.LINEAR, pSrc);
            }
            finally { Marshal.FreeHGlobal(pDest); Marshal.FreeHGlobal(pSrc); }
        }

        /// <summary>
        /// Annotation layer and its size; the size is checked together with a non-null
        /// overlayBitmap, so stale values after a release never cause reuse.
        /// </summary>
        private ID2D1Bitmap? overlayBitmap;
        private int overlayWidth;
        private int overlayHeight;

        private void ReleaseOverlay()
        {
            if (overlayBitmap != null) { try { Marshal.ReleaseComObject(overlayBitmap); } catch { } overlayBitmap = null; }
        }

        /// <summary>
        /// Рисует слой пометок в том же GPU-проходе, что и сам кадр.
        /// Растр берётся с premultiplied alpha — никакой конвертации на лету не нужно.
        /// </summary>
        public void DrawOverlay(Bitmap layer)
        {
            // Uploads the layer on every call and draws it at the origin at its own pixel size
            // under the current transform; nearest-neighbor filtering keeps its marks unsmoothed.
            if (!inDraw || layer == null) return;
            using (PerformanceLogger.Tick("D2D: слой пометок", 6))
            {
                var rect = new Rectangle(0, 0, layer.Width, layer.Height);
                var bmpData = layer.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                try
                {
                    // Тот же размер — заливаем в существующий растр вместо CreateBitmap.
                    bool reuse = overlayBitmap != null &&
                                 overlayWidth == layer.Width && overlayHeight == layer.Height &&
                                 overlayBitmap.CopyFromMemory(IntPtr.Zero, bmpData.Scan0, (uint)bmpData.Stride) == 0;
                    // The in-place copy is tried only when the sizes match; a failed copy falls
                    // through to recreation.
                    if (!reuse)
                    {
                        ReleaseOverlay();
                        var props = new D2D1_BITMAP_PROPERTIES
                        {
                            pixelFormat = new D2D1_PIXEL_FORMAT { format = DXGI_FORMAT.B8G8R8A8_UNORM, alphaMode = D2D1_ALPHA_MODE.PREMULTIPLIED },
                            dpiX = 96, dpiY = 96
                        };
                        var size = new D2D1_SIZE_U((uint)layer.Width, (uint)layer.Height);
                        int hrBitmap = renderTarget!.CreateBitmap(size, bmpData.Scan0, (uint)bmpData.Stride, ref props, out overlayBitmap);
                        // The return still runs the finally that unlocks the layer, and nothing is
                        // drawn this frame.
                        if (hrBitmap != 0) { Log("CreateBitmap (слой пометок) failed: 0x" + hrBitmap.ToString("X8")); overlayBitmap = null; return; }
                        overlayWidth = layer.Width; overlayHeight = layer.Height;
                    }
                }
                finally { layer.UnlockBits(bmpData); }

                var dest = new D2D1_RECT_F(0f, 0f, overlayWidth, overlayHeight);
                IntPtr pDest = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(D2D1_RECT_F)));
                try
                {
                    Marshal.StructureToPtr(dest, pDest, false);
                    if (useOffscreen && offscreenRT != null)
                        offscreenRT.DrawBitmap(overlayBitmap, pDest, 1f, D2D1_BITMAP_INTERPOLATION_MODE.NEAREST_NEIGHBOR, IntPtr.Zero);
                    else renderTarget!.DrawBitmap(overlayBitmap, pDest, 1f, D2D1_BITMAP_INTERPOLATION_MODE.NEAREST_NEIGHBOR, IntPtr.Zero);
                }
                finally { Marshal.FreeHGlobal(pDest); }
            }
        }

        /// <summary>
        /// Рисует заранее размытое изображение во весь dest обычным D2D-DrawBitmap
        /// с билинейной интерполяцией (Linear).
        /// </summary>
        public void DrawBlurredImage(RectangleF dest, float opacity = 1f)
        {
            // Draws the pre-blurred upload from UploadBlurredBitmap into dest with bilinear
            // filtering; nothing happens without one or outside a frame.
            if (!inDraw || blurredBitmapCache == null) return;
            var destRect = new D2D1_RECT_F(dest.Left, dest.Top, dest.Right, dest.Bottom);
            IntPtr pDest = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(D2D1_RECT_F)));
            try
            {
                Marshal.StructureToPtr(destRect, pDest, false);
                if (useOffscreen && offscreenRT != null)
                    offscreenRT.DrawBitmap(blurredBitmapCache, pDest, opacity, D2D1_BITMAP_INTERPOLATION_MODE.LINEAR, IntPtr.Zero);
                else renderTarget!.DrawBitmap(blurredBitmapCache, pDest, opacity, D2D1_BITMAP_INTERPOLATION_MODE.LINEAR, IntPtr.Zero);
            }
            finally { Marshal.FreeHGlobal(pDest); }
        }

        /// <summary>
        /// Лениво создаёт и кеширует кисть затемнения.
        /// </summary>
        private void EnsureDimBrush()
        {
            // The brush is created on the window target, and its initial half-transparent black is
            // overwritten by each DrawDimOverlay call.
            if (dimBrush != null) return;
            if (renderTarget == null) return;
            var color = new D2D1_COLOR_F(0f, 0f, 0f, 0.5f);
            int hr = renderTarget.CreateSolidColorBrush(ref color, IntPtr.Zero, out dimBrush);
            if (hr != 0) { Log("CreateSolidColorBrush failed: 0x" + hr.ToString("X8")); dimBrush = null; }
        }

        /// <summary>
        /// Releases every resource first, then sets Lost so IsReady reports false, then raises
        /// DeviceLost; a later successful Initialize clears Lost.
        /// </summary>
        private void HandleDeviceLost()
        {
            Log("Handling device loss...");
            ReleaseResources();
            Lost = true;
            var h = DeviceLost; if (h != null) h(this, EventArgs.Empty);
        }

        /// <summary>Тестовый крючок: эмулирует потерю устройства.</summary>
        internal void SimulateDeviceLost() { HandleDeviceLost(); }

        /// <summary>
        /// The message is passed as an argument to the "{0}" format, so braces inside it are not
        /// read as format items.
        /// </summary>
        private static void Log(string message)
        {
            PerformanceLogger.Event("d2d", "{0}", message);
        }
    }
}
