namespace WindowCapture.Native
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// ID2D1Bitmap : ID2D1Image : ID2D1Resource. The base slot (GetFactory) comes first, then the
    /// bitmap's own members in d2d1.h order.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("a2296057-ea42-4099-983b-539fb6505426")]
    public interface ID2D1Bitmap
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetFactory(out ID2D1Factory factory);

        /// <summary>
        /// Size in device-independent pixels (pixel size scaled by 96 / DPI).
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetSize(out D2D1_SIZE_F size);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetPixelSize(out D2D1_SIZE_U pixelSize);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetPixelFormat(out D2D1_PIXEL_FORMAT pixelFormat);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetDpi(out float dpiX, out float dpiY);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CopyFromBitmap(/* D2D1_POINT_2U? */ IntPtr destPoint, ID2D1Bitmap bitmap, /* D2D1_RECT_U? */ IntPtr srcRect);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CopyFromRenderTarget(/* D2D1_POINT_2U? */ IntPtr destPoint, ID2D1RenderTarget renderTarget, /* D2D1_RECT_U? */ IntPtr srcRect);

        /// <summary>
        /// A zero dstRect fills the whole bitmap; srcData must then hold at least
        /// pitch × pixel height bytes in the bitmap's own pixel format.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CopyFromMemory(/* D2D1_RECT_U? */ IntPtr dstRect, IntPtr srcData, uint pitch);
    }
}
