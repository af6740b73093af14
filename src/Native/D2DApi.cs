namespace WindowCapture.Native
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Entry point of Direct2D. Where d2d1.dll is missing the call throws
    /// DllNotFoundException, which D2DRenderer catches and then stays on GDI+.
    /// </summary>
    public static class D2DApi
    {
        public static readonly Guid IID_ID2D1Factory = new Guid("06152247-6f50-465a-9245-118bfd3b6007");

        /// <summary>
        /// riid is marshalled by pointer (REFIID); a zero pFactoryOptions takes the default debug
        /// level.
        /// </summary>
        [DllImport("d2d1.dll", ExactSpelling = true)]
        public static extern int D2D1CreateFactory(D2D1_FACTORY_TYPE factoryType, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, IntPtr pFactoryOptions, out ID2D1Factory factory);
    }
}
