namespace WindowCapture.Native
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Brush slots follow GetFactory in d2d1.h order: SetOpacity, SetTransform, GetOpacity,
    /// GetTransform, then color; moving any member breaks dispatch for all later slots.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("2cd906a9-12e2-11dc-9fed-001143a055f9")]
    public interface ID2D1SolidColorBrush
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetFactory(out ID2D1Factory factory);

        /// <summary>
        /// Opacity multiplies the color's alpha; 0.5 applied to a color with alpha 1.0 draws at
        /// half coverage.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void SetOpacity(float opacity);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        void SetTransform(ref D2D1_MATRIX_3X2_F transform);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        float GetOpacity();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetTransform(out D2D1_MATRIX_3X2_F transform);

        /// <summary>
        /// Changing the color on an existing brush avoids creating a new brush for each color.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void SetColor(ref D2D1_COLOR_F color);

        /// <summary>
        /// The native method writes the color through a hidden pointer and returns that pointer,
        /// not an HRESULT, so the color comes back through the out parameter.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetColor(out D2D1_COLOR_F color);
    }
}
