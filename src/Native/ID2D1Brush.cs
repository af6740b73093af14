namespace WindowCapture.Native
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Base of the brushes: the draw calls take any brush through this interface, so a
    /// solid-colour brush is cast to it (a QueryInterface on the same object).
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("2cd906a8-12e2-11dc-9fed-001143a055f9")]
    public interface ID2D1Brush
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetFactory(out ID2D1Factory factory);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        void SetOpacity(float opacity);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        void SetTransform(ref D2D1_MATRIX_3X2_F transform);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        float GetOpacity();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetTransform(out D2D1_MATRIX_3X2_F transform);
    }
}
