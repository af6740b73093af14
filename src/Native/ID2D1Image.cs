/*
 * Declares the COM binding for a Direct2D image, whose vtable past IUnknown holds only GetFactory,
 * inherited from the resource interface.
 */
namespace WindowCapture.Native
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("65019f75-8da2-497c-b32c-dfa34e48ede6")]
    public interface ID2D1Image
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        void GetFactory(out ID2D1Factory factory);
    }
}
