namespace WindowCapture.Native
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Slots in d2d1.h order; the renderer only calls CreateHwndRenderTarget, but every slot
    /// before it has to be present for that call to land on the right native method.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("06152247-6f50-465a-9245-118bfd3b6007")]
    public interface ID2D1Factory
    {
        /// <summary>
        /// PreserveSig keeps the native HRESULT as the int result instead of turning a failure into
        /// an exception, so every caller has to check it.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int ReloadSystemMetrics();

        /// <summary>
        /// This slot returns nothing natively, so it is declared void; PreserveSig stops the
        /// runtime from expecting an HRESULT it would never get.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetDesktopDpi(out float dpiX, out float dpiY);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateRectangleGeometry(ref D2D1_RECT_F rectangle, out /* ID2D1RectangleGeometry */ IntPtr rectangleGeometry);

        /// <summary>
        /// Methods never called here take IntPtr for their structures and interfaces; only the
        /// slot's position in the table matters for them.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateRoundedRectangleGeometry(/* D2D1_ROUNDED_RECT */ IntPtr roundedRectangle, out /* ID2D1RoundedRectangleGeometry */ IntPtr roundedRectangleGeometry);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateEllipseGeometry(/* D2D1_ELLIPSE */ IntPtr ellipse, out /* ID2D1EllipseGeometry */ IntPtr ellipseGeometry);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateGeometryGroup(/* D2D1_FILL_MODE */ int fillMode, /* ID2D1Geometry** */ IntPtr geometries, uint geometriesCount, out /* ID2D1GeometryGroup */ IntPtr geometryGroup);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateTransformedGeometry(/* ID2D1Geometry */ IntPtr sourceGeometry, ref D2D1_MATRIX_3X2_F transform, out /* ID2D1TransformedGeometry */ IntPtr transformedGeometry);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreatePathGeometry(out /* ID2D1PathGeometry */ IntPtr pathGeometry);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateStrokeStyle(/* D2D1_STROKE_STYLE_PROPERTIES */ IntPtr strokeStyleProperties, /* float[] */ IntPtr dashes, uint dashesCount, out ID2D1StrokeStyle strokeStyle);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateDrawingStateBlock(/* D2D1_DRAWING_STATE_DESCRIPTION? */ IntPtr drawingStateDescription, /* IDWriteRenderingParams? */ IntPtr textRenderingParams, out /* ID2D1DrawingStateBlock */ IntPtr drawingStateBlock);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateWicBitmapRenderTarget(/* IWICBitmap */ IntPtr target, ref D2D1_RENDER_TARGET_PROPERTIES renderTargetProperties, out ID2D1RenderTarget renderTarget);

        /// <summary>
        /// The target draws into the window's client area at hwndProperties.pixelSize; it does not
        /// follow the window's size by itself, ID2D1HwndRenderTarget.Resize does that.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateHwndRenderTarget(ref D2D1_RENDER_TARGET_PROPERTIES renderTargetProperties, ref D2D1_HWND_RENDER_TARGET_PROPERTIES hwndRenderTargetProperties, out ID2D1HwndRenderTarget hwndRenderTarget);

        /// <summary>
        /// Slots after CreateHwndRenderTarget do not affect where it lands; they finish the
        /// interface in d2d1.h order.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateDxgiSurfaceRenderTarget(/* IDXGISurface */ IntPtr dxgiSurface, ref D2D1_RENDER_TARGET_PROPERTIES renderTargetProperties, out ID2D1RenderTarget renderTarget);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateDCRenderTarget(ref D2D1_RENDER_TARGET_PROPERTIES renderTargetProperties, out /* ID2D1DCRenderTarget */ IntPtr dcRenderTarget);
    }
}
