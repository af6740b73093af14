using System;
using System.Windows.Forms;
using WindowCapture.App;
using WindowCapture.Native;

namespace WindowCapture.Helpers
{
    /// <summary>
    /// Показ обычных диалогов (настройки и прочие ShowDialog-окна) поверх окна
    /// захвата.
    ///
    /// <para>Владельцем ставится видимое обычное окно (предпочтительно активное);
    /// служебные безрамочные TopMost-окна без значка на панели задач владельцем
    /// не становятся.</para>
    /// <para>Если владельца нет, диалог после появления делается TopMost.</para>
    /// </summary>
    public static class Dialogs
    {
        /// <summary>
        /// Модальный показ диалога с выводом вперёд после появления окна.
        /// <paramref name="owner"/> = null — владелец подбирается через <see cref="Owner"/>.
        /// </summary>
        public static DialogResult Show(Form dialog, IWin32Window owner)
        {
            if (dialog == null) return DialogResult.None;
            // An explicit owner is used as given. Only a null owner falls back to the search.
            if (owner == null) owner = Owner(dialog);
            bool alone = owner == null;
            // Bringing the dialog to front has to wait for Shown, because it needs a created,
            // visible handle. With no owner the dialog is also made TopMost, so the capture window
            // cannot cover it.
            dialog.Shown += delegate { ToFront(dialog, alone); };
            return owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        }

        /// <summary>
        /// Подбор владельца для диалога среди открытых окон: активное окно,
        /// иначе первое подходящее; null, если подходящих нет.
        /// </summary>
        public static IWin32Window Owner(Form dialog)
        {
            Form best = null;
            try {
                FormCollection forms = Application.OpenForms;
                for (int i = 0; i < forms.Count; i++) {
                    Form f = forms[i];
                    // Skips the dialog itself, along with forms that cannot act as an owner yet or
                    // any more.
                    if (ReferenceEquals(f, dialog) || f.IsDisposed || !f.IsHandleCreated)
                        continue;
                    if (!f.Visible || f.WindowState == FormWindowState.Minimized)
                        continue;
                    // Forms owned by another thread are skipped, since they cannot be touched from
                    // here without Invoke.
                    if (f.InvokeRequired)
                        continue; // не UI-поток — не брать
                    // Служебное безрамочное TopMost-окно владельцем диалога не ставится.
                    if (!f.ShowInTaskbar && f.TopMost)
                        continue;
                    // Предпочтение активному окну, иначе первое подходящее.
                    if (best == null || ReferenceEquals(f, Form.ActiveForm))
                        best = f;
                }
            }
            catch (Exception ex) {
                // A failed search is logged and returns whatever was found so far, possibly null.
                PerformanceLogger.Error("окна", "поиск владельца диалога", ex);
            }
            return best;
        }

        /// <summary>
        /// Если окно этого типа уже открыто — поднять его вперёд и вернуть true,
        /// чтобы не открывать второе такое же.
        /// </summary>
        public static bool RaiseOpen<T>() where T : Form
        {
            try {
                FormCollection forms = Application.OpenForms;
                for (int i = 0; i < forms.Count; i++) {
                    T f = forms[i] as T;
                    // Hidden or disposed instances do not count, so a new window may be opened
                    // alongside them.
                    if (f == null || f.IsDisposed || !f.Visible) continue;
                    PerformanceLogger.Event("окна", "{0} уже открыто — поднимаю его, второе не открываю",
                                            typeof(T).Name);
                    if (f.WindowState == FormWindowState.Minimized)
                        f.WindowState = FormWindowState.Normal;
                    // Окно без владельца поднимается как TopMost.
                    ToFront(f, f.Owner == null);
                    return true;
                }
            }
            catch (Exception ex) {
                PerformanceLogger.Error("окна", "поиск открытого окна", ex);
            }
            return false;
        }

        public static void ToFront(Form dialog, bool alone)
        {
            try {
                // Does nothing before the handle exists or after disposal. Errors are logged
                // rather than thrown.
                if (dialog == null || dialog.IsDisposed || !dialog.IsHandleCreated) return;
                if (alone)
                    dialog.TopMost = true;
                // The foreground is forced before Activate, so the window is raised even when this
                // process is not in front.
                WinApi.ForceForeground(dialog.Handle);
                dialog.Activate();
                dialog.BringToFront();
            }
            catch (Exception ex) {
                PerformanceLogger.Error("окна", "вывод диалога вперёд", ex);
            }
        }
    }
}
