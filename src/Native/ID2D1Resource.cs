/*
 * Declares the COM binding for the root Direct2D resource, whose single method past IUnknown,
 * GetFactory at slot 3, returns the creating factory.
 */
namespace WindowCapture.Native
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("2cd90691-12e2-11dc-9fed-001143a055f9")]
    public interface ID2D1Resource
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetFactory(out ID2D1Factory factory);
    }
}
