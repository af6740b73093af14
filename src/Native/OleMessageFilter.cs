using System;
using System.Runtime.InteropServices;
using WindowCapture.App;

namespace WindowCapture.Native
{
    /// <summary>
    /// OLE message filter of a thread that talks to Word. A call Word turns away because it is
    /// busy (a dialog open, a save under way) is repeated after a short pause instead of failing
    /// with "call was rejected by callee"; inside an <see cref="Impatient"/> scope it is given
    /// up once the scope's limit has passed. COM keeps one filter per STA thread, so every such
    /// thread registers its own.
    /// </summary>
    public sealed class OleMessageFilter : IOleMessageFilter
    {
        private const int SERVERCALL_ISHANDLED = 0;
        private const int SERVERCALL_RETRYLATER = 2;
        private const int PENDINGMSG_WAITDEFPROCESS = 2;
        /// <summary>How long a busy Word is waited for outside an Impatient scope, ms.</summary>
        private const int PatientMs = 60000;
        /// <summary>Pause before a rejected call is repeated, ms.</summary>
        private const int RetryPauseMs = 100;

        [ThreadStatic] private static bool registered;
        /// <summary>Limit of the innermost Impatient scope on this thread; 0 outside any scope.</summary>
        [ThreadStatic] private static int limitMs;

        [DllImport("ole32.dll")]
        private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);

        private OleMessageFilter() { }

        /// <summary>
        /// Installs the filter on the calling thread, once. Fails quietly where the thread is not
        /// STA or the system has no OLE.
        /// </summary>
        public static void Register()
        {
            if (registered) return;
            try
            {
                IOleMessageFilter previous;
                int hr = CoRegisterMessageFilter(new OleMessageFilter(), out previous);
                registered = hr == 0;
                if (!registered) PerformanceLogger.Event("word", "фильтр OLE не установлен: 0x{0:X8}", hr);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                PerformanceLogger.Event("word", "фильтр OLE недоступен: {0}", e.Message);
            }
        }

        /// <summary>
        /// Until disposed, a call Word keeps rejecting on this thread is given up after
        /// <paramref name="ms"/> instead of the usual minute. Scopes nest; the shorter limit wins.
        /// </summary>
        public static IDisposable Impatient(int ms)
        {
            return new Scope(ms);
        }

        private sealed class Scope : IDisposable
        {
            private readonly int previous;
            private bool disposed;

            internal Scope(int ms)
            {
                previous = limitMs;
                limitMs = previous > 0 ? Math.Min(previous, ms) : ms;
            }

            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                limitMs = previous;
            }
        }

        public int HandleInComingCall(int dwCallType, IntPtr hTaskCaller, int dwTickCount, IntPtr lpInterfaceInfo)
        {
            return SERVERCALL_ISHANDLED;
        }

        /// <summary>
        /// dwTickCount is the time since the call was first made. A non-negative answer is the
        /// pause before COM repeats it; -1 cancels it, and the caller gets the rejection.
        /// </summary>
        public int RetryRejectedCall(IntPtr hTaskCallee, int dwTickCount, int dwRejectType)
        {
            // Отказ без «повторите позже» повторять бесполезно.
            if (dwRejectType != SERVERCALL_RETRYLATER) return -1;
            int limit = limitMs > 0 ? limitMs : PatientMs;
            if (dwTickCount < limit) return RetryPauseMs;
            PerformanceLogger.Event("word", "Word занят дольше {0} мс — обращение отменено", limit);
            return -1;
        }

        /// <summary>
        /// Window messages that arrive while waiting for Word are processed as usual, so the
        /// thread's windows stay responsive.
        /// </summary>
        public int MessagePending(IntPtr hTaskCallee, int dwTickCount, int dwPendingType)
        {
            return PENDINGMSG_WAITDEFPROCESS;
        }
    }
}
