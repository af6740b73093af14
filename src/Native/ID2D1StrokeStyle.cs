namespace WindowCapture.Native
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Only passed to the draw calls (null for a plain solid stroke), never queried, so only
    /// the inherited GetFactory slot is declared; the getters that follow it in the native
    /// vtable are left out.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("2cd9069d-12e2-11dc-9fed-001143a055f9")]
    public interface ID2D1StrokeStyle
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetFactory(out ID2D1Factory factory);
    }
}
