using System.Drawing;
using System.Windows.Forms;

namespace WindowCapture.UI
{
    /// <summary>
    /// Список истории, который не снимает выделение при повторном нажатии.
    ///
    /// По умолчанию ListBox может очистить выделение, если пользователь нажимает
    /// кнопку мыши в уже выбранном элементе. Это лишает вкладку «Последние»
    /// её смысла (после первого же нажатия действия становятся недоступны),
    /// но полностью игнорировать такие щелчки нельзя: тогда элемент не
    /// получает фокус, а события клавиатуры идут другому элементу управления.
    ///
    /// Здесь перехватывается нажатие (и двойной щелчок) по уже выбранной строке:
    /// такой щелчок не передаётся базовой реализации, но список получает фокус
    /// ввода. Нажатие другой строки работает как обычно.
    /// </summary>
    internal sealed class HistoryList : ListBox
    {
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_LBUTTONDBLCLK = 0x0203;

        protected override void WndProc(ref Message m)
        {
            if ((m.Msg == WM_LBUTTONDOWN || m.Msg == WM_LBUTTONDBLCLK)
                && SelectedIndex >= 0)
            {
                // Координаты во входящих lParam относительно клиентской
                // области списка.
                long lp = m.LParam.ToInt64();
                // Casting each 16-bit half to short keeps its sign, so a coordinate left of or
                // above the client area stays negative instead of becoming a large positive
                // number.
                var pt = new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF));
                // A click on a different row, or on empty space below the last row, is passed on
                // to the base handler so it behaves as usual.
                if (IndexFromPoint(pt) == SelectedIndex)
                {
                    if (!Focused) Focus();
                    // Not passing the message on keeps the base ListBox from clearing the current
                    // selection. The list still takes focus so that keyboard input reaches it.
                    return;
                }
            }
            base.WndProc(ref m);
        }
    }
}
