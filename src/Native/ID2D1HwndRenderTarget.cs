/*
 * Declares the COM binding for a Direct2D render target that draws into a window, so managed code
 * can call the native object through its vtable. C# interface inheritance does not extend a COM
 * vtable, so the members of the resource and render-target base interfaces are restated first, in
 * native order, followed by the three window-specific methods. With InterfaceIsIUnknown the
 * runtime reserves slots 0 to 2 for IUnknown, which puts GetFactory at slot 3, CreateBitmap at 4,
 * IsSupported at 56 and GetHwnd at 59. PreserveSig makes each method hand back the raw native
 * return value instead of turning failure HRESULTs into exceptions.
 */
namespace WindowCapture.Native
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("2cd90698-12e2-11dc-9fed-001143a055f9")]
    public interface ID2D1HwndRenderTarget
    {
        /// <summary>
        /// Slot 3 comes from the resource interface and is restated so that every later slot lines
        /// up; inserting, removing or reordering any member shifts all the slots after it.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetFactory(out ID2D1Factory factory);

        /// <summary>
        /// Returns an HRESULT. pitch is the byte stride of one row in srcData, so a 100-pixel-wide
        /// image with 4-byte pixels needs pitch 400. A zero srcData sends a null pointer, which
        /// creates the bitmap without initial pixels.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateBitmap(D2D1_SIZE_U size, IntPtr srcData, uint pitch, ref D2D1_BITMAP_PROPERTIES bitmapProperties, out ID2D1Bitmap bitmap);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateBitmapFromWicBitmap(IntPtr wicBitmapSource, IntPtr bitmapProperties, out ID2D1Bitmap bitmap);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateSharedBitmap(ref Guid riid, IntPtr data, IntPtr bitmapProperties, out ID2D1Bitmap bitmap);

        /// <summary>
        /// Outputs typed as IntPtr come back as raw COM interface pointers that already hold a
        /// reference for the caller, who must release it with Marshal.Release.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateBitmapBrush(ID2D1Bitmap bitmap, /* D2D1_BITMAP_BRUSH_PROPERTIES */ IntPtr bitmapBrushProperties, /* D2D1_BRUSH_PROPERTIES */ IntPtr brushProperties, out IntPtr bitmapBrush);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateSolidColorBrush(ref D2D1_COLOR_F color, IntPtr brushProperties, out ID2D1SolidColorBrush solidColorBrush);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateGradientStopCollection(IntPtr /* InArray<D2D1_GRADIENT_STOP> */ gradientStops, uint gradientStopsCount, D2D1_GAMMA colorInterpolationGamma, D2D1_EXTEND_MODE extendMode, out IntPtr gradientStopCollection);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateLinearGradientBrush(IntPtr /* D2D1_LINEAR_GRADIENT_BRUSH_PROPERTIES */ linearGradientBrushProperties, IntPtr /* D2D1_BRUSH_PROPERTIES*/ brushProperties, IntPtr gradientStopCollection, out IntPtr linearGradientBrush);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateRadialGradientBrush(IntPtr /* D2D1_RADIAL_GRADIENT_BRUSH_PROPERTIES */ radialGradientBrushProperties, IntPtr /* D2D1_BRUSH_PROPERTIES*/ brushProperties, IntPtr gradientStopCollection, out IntPtr radialGradientBrush);

        /// <summary>
        /// Each IntPtr here stands for an optional pointer to the struct named beside it. Passing
        /// IntPtr.Zero sends a null pointer, which is how the native call leaves that argument out.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateCompatibleRenderTarget(/* D2D1_SIZE_F? */ IntPtr desiredSize, /* D2D1_SIZE_U? */ IntPtr desiredPixelSize, /* D2D1_PIXEL_FORMAT? */ IntPtr desiredFormat, D2D1_COMPATIBLE_RENDER_TARGET_OPTIONS options, out ID2D1BitmapRenderTarget bitmapRenderTarget);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateLayer(/* D2D1_SIZE_F? */ IntPtr size, out /* ID2D1Layer */ IntPtr layer);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateMesh(out /* ID2D1Mesh */ IntPtr mesh);
        
        /// <summary>
        /// Drawing calls return nothing. Direct2D reports their failures later, through Flush or
        /// EndDraw, so these calls belong between BeginDraw and EndDraw. A null strokeStyle is
        /// marshalled as a null pointer and gives a plain solid stroke.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void DrawLine(D2D1_POINT_2F point0, D2D1_POINT_2F point1, [MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle strokeStyle);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void DrawRectangle(ref D2D1_RECT_F rect, [MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle strokeStyle);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void FillRectangle(ref D2D1_RECT_F rect, [MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void DrawRoundedRectangle(/* D2D1_ROUNDED_RECT? roundedRect */ IntPtr roundedRect, [MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle strokeStyle);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        void FillRoundedRectangle(/* D2D1_ROUNDED_RECT? roundedRect */ IntPtr roundedRect, [MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void DrawEllipse(/* D2D1_ELLIPSE? */ IntPtr ellipse, [MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle strokeStyle);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        void FillEllipse(/* D2D1_ELLIPSE? */ IntPtr ellipse, [MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void DrawGeometry(/* ID2D1Geometry? */ IntPtr geometry, [MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle strokeStyle);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void FillGeometry(/* ID2D1Geometry? */ IntPtr geometry, [MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush, [MarshalAs(UnmanagedType.Interface)] ID2D1Brush opacityBrush);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void FillMesh(/* ID2D1Mesh mesh */ IntPtr mesh, [MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void FillOpacityMask(ID2D1Bitmap opacityMask, [MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush, D2D1_OPACITY_MASK_CONTENT content, /* D2D1_RECT_F? */ IntPtr destinationRectangle, /* D2D1_RECT_F? */ IntPtr sourceRectangle);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void DrawBitmap(ID2D1Bitmap bitmap, /* D2D1_RECT_F? */ IntPtr destinationRectangle, float opacity, D2D1_BITMAP_INTERPOLATION_MODE interpolationMode, /* D2D1_RECT_F? */ IntPtr sourceRectangle);
        
        /// <summary>
        /// stringLength counts UTF-16 code units, so "abc" passes 3. The marshaller supplies the
        /// string as wide characters for the duration of the call.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void DrawText([MarshalAs(UnmanagedType.LPWStr)] string str, uint stringLength, IntPtr /* IDWriteTextFormat */ textFormat, ref D2D1_RECT_F layoutRect, [MarshalAs(UnmanagedType.Interface)] ID2D1Brush defaultFillBrush, D2D1_DRAW_TEXT_OPTIONS options, int measuringMode); // 0 = DWRITE_MEASURING_MODE_NATURAL, 1 = DWRITE_MEASURING_MODE_GDI_CLASSIC, 2 = DWRITE_MEASURING_MODE_GDI_NATURAL
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void DrawTextLayout(D2D1_POINT_2F origin, IntPtr textLayout /* IDWriteTextLayout */, [MarshalAs(UnmanagedType.Interface)] ID2D1Brush defaultFillBrush, D2D1_DRAW_TEXT_OPTIONS options);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void DrawGlyphRun(D2D1_POINT_2F baselineOrigin, IntPtr glyphRun /* DWRITE_GLYPH_RUN? */, [MarshalAs(UnmanagedType.Interface)] ID2D1Brush foregroundBrush, int measuringMode); // 0 = DWRITE_MEASURING_MODE_NATURAL, 1 = DWRITE_MEASURING_MODE_GDI_CLASSIC, 2 = DWRITE_MEASURING_MODE_GDI_NATURAL
        
        /// <summary>
        /// The transform, antialias and text-rendering settings are state held by the target. Each
        /// one applies to every later drawing call until it is set again.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void SetTransform(ref D2D1_MATRIX_3X2_F transform);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetTransform(out D2D1_MATRIX_3X2_F transform);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void SetAntialiasMode(D2D1_ANTIALIAS_MODE antialiasMode);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        D2D1_ANTIALIAS_MODE GetAntialiasMode();
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void SetTextAntialiasMode(D2D1_TEXT_ANTIALIAS_MODE textAntialiasMode);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        D2D1_TEXT_ANTIALIAS_MODE GetTextAntialiasMode();
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void SetTextRenderingParams(/* IDWriteRenderingParams? */ IntPtr textRenderingParams);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetTextRenderingParams(out /* IDWriteRenderingParams */ IntPtr textRenderingParams);
        
        /// <summary>
        /// Tags label the drawing calls that follow them. The tag pair returned by Flush or EndDraw
        /// then identifies the first call that failed.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void SetTags (ulong tag1, ulong tag2);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetTags (out ulong tag1, out ulong tag2);
        
        /// <summary>
        /// Layers and axis-aligned clips share one stack. Each push needs a matching pop, in
        /// reverse order, before EndDraw.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void PushLayer(/* D2D1_LAYER_PARAMETERS? */ IntPtr layerParameters, /* ID2D1Layer? */ IntPtr layer);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void PopLayer();
        
        /// <summary>
        /// Runs the pending drawing commands without closing the BeginDraw/EndDraw pair. It returns
        /// their HRESULT, together with the tags of the first failure.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Flush(out ulong tag1, out ulong tag2);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void SaveDrawingState(/* ID2D1DrawingStateBlock? */ IntPtr drawingStateBlock);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void RestoreDrawingState(/* ID2D1DrawingStateBlock? */ IntPtr drawingStateBlock);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void PushAxisAlignedClip(ref D2D1_RECT_F clipRect, D2D1_ANTIALIAS_MODE antialiasMode);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void PopAxisAlignedClip();
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void Clear(ref D2D1_COLOR_F clearColor);
        
        /// <summary>
        /// Opens a batch of drawing calls, which must be closed by EndDraw on the same target.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void BeginDraw();
        
        /// <summary>
        /// Returns the HRESULT for the whole batch. D2DERR_RECREATE_TARGET means the device was
        /// lost, so this target and the resources created from it must be released and built again.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int EndDraw(out ulong tag1, out ulong tag2);
        
        /// <summary>
        /// The native getter writes the struct through a hidden pointer and returns that pointer,
        /// not an HRESULT, so the struct comes back through the out parameter; the struct getters
        /// below take the same form.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetPixelFormat(out D2D1_PIXEL_FORMAT pixelFormat);
        
        /// <summary>
        /// DPI sets how device-independent units map to pixels. At 96 DPI one unit is one pixel,
        /// while at 144 DPI a 100-unit rectangle covers 150 pixels.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void SetDpi(float dpiX, float dpiY);
        
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetDpi(out float dpiX, out float dpiY);

        /// <summary>
        /// Reports the size in device-independent units, not pixels. It matches GetPixelSize only
        /// when the DPI is 96.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetSize(out D2D1_SIZE_F size);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetPixelSize(out D2D1_SIZE_U pixelSize);
        
        /// <summary>
        /// Returns the largest width or height, in pixels, that a bitmap on this target's device
        /// may have.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint GetMaximumBitmapSize();
        
        /// <summary>
        /// Returns a Win32 BOOL: nonzero when this target is compatible with the given properties,
        /// and zero otherwise.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int IsSupported(ref D2D1_RENDER_TARGET_PROPERTIES renderTargetProperties);

        /// <summary>
        /// Slot 57 is the first window-specific slot. It returns D2D1_WINDOW_STATE flags as an int;
        /// a set occluded bit tells the caller the window is hidden, so drawing can be skipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CheckWindowState();

        /// <summary>
        /// Changes the pixel size of the target's buffer to follow a change in the window's client
        /// area, and returns an HRESULT.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Resize(ref D2D1_SIZE_U pixelSize);

        /// <summary>
        /// Returns the handle of the window this target draws into, as a raw HWND that this binding
        /// does not own.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        IntPtr GetHwnd();
    }
}
