using System;
using System.Windows.Forms;

namespace WindowCapture.App
{
    /// <summary>
    /// Hands work from background threads (AI answers, update checks, the Word thread) to the UI
    /// thread. Works with and without a tray form: any open form with a window serves as the
    /// way in, and with none the work runs straight away on the calling thread.
    /// </summary>
    public static class UiThread
    {
        /// <summary>
        /// With a form open, queues <paramref name="a"/> on the UI thread's message loop and
        /// returns at once; even a call from the UI thread runs it later, not inside the caller.
        /// </summary>
        public static void Post(Action a)
        {
            Form target = OpenForm();
            if (target != null)
            {
                // The form may lose its window between the check and the call (also
                // ObjectDisposedException, a subclass); then it runs here.
                try { target.BeginInvoke(a); return; }
                catch (InvalidOperationException) { }
            }
            a();
        }

        /// <summary>
        /// The oldest open form that has a window — the tray form when there is one, since it is
        /// created first and lives as long as the program.
        /// </summary>
        private static Form OpenForm()
        {
            try
            {
                FormCollection forms = Application.OpenForms;
                for (int i = 0; i < forms.Count; i++)
                {
                    Form f = forms[i];
                    if (f != null && f.IsHandleCreated && !f.IsDisposed && !f.Disposing) return f;
                }
            }
            // The UI thread may open or close a form while this loop reads the list.
            catch (ArgumentOutOfRangeException) { }
            catch (InvalidOperationException) { }
            return null;
        }
    }
}
