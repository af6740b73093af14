using System;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using WindowCapture.Helpers;
using WindowCapture.Integration;
using WindowCapture.Native;
using WindowCapture.UI;

namespace WindowCapture.App
{
    // Все COM-вызовы Word идут через один свой STA-поток с очередью сообщений.
    public static class WordWorker
    {
        // Поток создаётся один раз и дальше просто ждёт сообщения.
        private static Thread thread;
        /// <summary>
        /// Hidden window owned by the Word thread; BeginInvoke on it runs work on that thread.
        /// </summary>
        private static Pump pump;
        /// <summary>
        /// Number of actions posted and not yet finished; changed only through Interlocked.
        /// </summary>
        public static int Queued;

        // Скрытое собственное окно: BeginInvoke нужен HWND, чтобы закачать Action в
        // очередь сообщений именно этого потока.
        private sealed class Pump : Form
        {
            protected override CreateParams CreateParams
            {
                // 0x80 is WS_EX_TOOLWINDOW, which keeps the hidden window off the taskbar and
                // Alt+Tab.
                get { var p = base.CreateParams; p.ExStyle |= 0x80; return p; }
            }
        }

        public static void Post(Action work)
        {
            if (work == null) return;
            try
            {
                Start();
                var p = pump;
                // If the thread could not start within the wait, the work runs right here on the
                // calling thread instead of being dropped.
                if (p == null || p.IsDisposed || !p.IsHandleCreated) { work(); return; }
                Interlocked.Increment(ref Queued);
                p.BeginInvoke((Action)delegate
                {
                    // Exceptions are caught here because a throw inside BeginInvoke would reach
                    // the message loop of the Word thread.
                    try { WordIntegration.EnsureOwnThread(); work(); }
                    catch (Exception ex) { PerformanceLogger.Error("вставка", "нить Word", ex); }
                    finally { Interlocked.Decrement(ref Queued); }
                });
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("вставка", "передача в нить Word", ex);
                // Fallback after a failed post, for example when the window is disposed between
                // the check and BeginInvoke.
                try { work(); } catch (Exception e) { PerformanceLogger.Error("вставка", "работа с Word", e); }
            }
        }

        public static void Start()
        {
            // Double-checked start: only the first caller creates the thread; the rest return or
            // wait on ready.
            if (thread != null) return;
            lock (ready)
            {
                if (thread != null) return;
                thread = new Thread(delegate()
                {
                    try
                    {
                        // Фильтр сообщений OLE регистрируется в СВОЁМ потоке — там же, где все
                        // COM-вызовы.
                        OleMessageFilter.Register();
                        pump = new Pump();
                        // Reading Handle forces the window to be created now, tying it to this
                        // thread.
                        _ = pump.Handle; // окно должно быть создано здесь, в своём потоке
                        ready.Set();
                        Application.Run(); // без формы: только цикл сообщений
                    }
                    catch (Exception ex)
                    {
                        // Set even on failure so callers are not blocked; they then see pump null
                        // and run work inline.
                        ready.Set();
                        PerformanceLogger.Error("вставка", "нить Word", ex);
                    }
                });
                thread.IsBackground = true;
                thread.Name = "Autoformat: работа с Word";
                // COM-вызовы Word требуют STA-потока.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            // At most three seconds; after a timeout Post falls back to running work on the
            // calling thread.
            ready.WaitOne(3000);
        }

        private static readonly ManualResetEvent ready = new ManualResetEvent(false);
    }
}
