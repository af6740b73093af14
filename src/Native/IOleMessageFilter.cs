/*
 * Declares the COM message-filter interface with the standard IMessageFilter identifier and an
 * IUnknown-based layout, so OLE can call it back when an outgoing COM call is rejected or while a
 * reply is pending.
 */
using System;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WindowCapture.UI;

namespace WindowCapture.Native
{
    /// <summary>
    /// OLE IMessageFilter. Lets a COM client handle calls that the
    /// server rejects or defers.
    /// </summary>
    [ComImport, Guid("00000016-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOleMessageFilter
    {
        /// <summary>
        /// PreserveSig hands the raw int result back to COM instead of raising exceptions, and
        /// these methods must stay in the native vtable order.
        /// </summary>
        [PreserveSig]
        int HandleInComingCall(int dwCallType, IntPtr hTaskCaller,
                               int dwTickCount, IntPtr lpInterfaceInfo);
        /// <summary>
        /// Per the COM contract, -1 cancels the call, 0 to 99 retries at once, and 100 or more is a
        /// delay in milliseconds before retrying.
        /// </summary>
        [PreserveSig]
        int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount,
                              int dwRejectType);
        [PreserveSig]
        int MessagePending(IntPtr hTaskCallee, int dwTickCount,
                           int dwPendingType);
    }
}
