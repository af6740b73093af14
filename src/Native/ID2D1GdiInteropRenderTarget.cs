namespace WindowCapture.Native
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Obtained by casting a GDI-compatible render target (usage GDI_COMPATIBLE). Derives from
    /// IUnknown directly, so it has only its own two slots.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("e0db51c3-6f77-4bae-b3d5-e47509b35838")]
    public interface ID2D1GdiInteropRenderTarget
    {
        /// <summary>
        /// Only valid between BeginDraw and EndDraw, and the DC must be handed back with
        /// ReleaseDC before any further Direct2D drawing on the target.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetDC(D2D1_DC_INITIALIZE_MODE mode, out IntPtr hdc);

        /// <summary>
        /// A zero update rectangle means the whole target may have changed.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int ReleaseDC(/* RECT? */ IntPtr update);
    }
}
