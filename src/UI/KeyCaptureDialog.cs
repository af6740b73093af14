/*
 * Shows a borderless modal form that waits for one key press and returns it through CapturedKey,
 * CapturedModifiers or UseDefault with DialogResult OK, or returns Cancel on a lone Esc. In
 * single-key mode any other key is accepted at once. In combination mode, modifier presses only
 * update the status label through ShowHeld. A non-modifier key then goes to CombinationProblem,
 * which either shows a refusal in Theme.Danger and keeps the form open, or lets the key through.
 * The constructor stacks the labels and the optional default button downward and sets Height last.
 * Describe and KeyName turn Keys values into display text such as "Ctrl+Shift+S".
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using WindowCapture.Helpers;
using WindowCapture.Models;
using WindowCapture.Native;

namespace WindowCapture.UI {
    public class KeyCaptureDialog : Form {
        

        private static readonly Color DarkBg     = Theme.Panel;
        private static readonly Color DarkPanel  = Theme.Field;
        private static readonly Color TextColor  = Theme.Text;
        private static readonly Color DimText    = Theme.Muted;

        /// <summary>
        /// Picks the mode for the whole dialog. status and idleStatus are created only when this is
        /// true and stay null otherwise, which is why ShowHeld checks status for null.
        /// </summary>
        readonly bool combination;
        readonly Label status;
        readonly string idleStatus;

        /// <summary>
        /// Left as Keys.None when the dialog closes through the default button or Esc.
        /// </summary>
        public Keys   CapturedKey       { get; private set; }
        /// <summary>
        /// Set only in combination mode, and only to Shift, Control and Alt bits.
        /// </summary>
        public Keys   CapturedModifiers { get; private set; }
        /// <summary>
        /// True only after the default button is clicked. CapturedKey is not set on that path.
        /// </summary>
        public bool   UseDefault        { get; private set; }

        /// <summary>
        /// Single-key mode with no default name, so neither the status label nor the default button
        /// is created.
        /// </summary>
        public KeyCaptureDialog(string actionName)
            : this(actionName, null, false) { }

        /// <param name="combination">Принимать сочетание с модификаторами;
        ///  иначе одиночную клавишу.</param>
        public KeyCaptureDialog(string actionName, string defaultName, bool combination) {
            this.combination = combination;
            AppIcon.Apply(this);
            Text            = "Нажмите клавишу";
            // Only a starting size: Width is replaced below by mode, and Height is replaced after
            // all controls are placed.
            Size            = Dpi.Px(new Size(300, 120));
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox     = false;
            MinimizeBox     = false;
            StartPosition   = FormStartPosition.CenterParent;
            // Lets the form's KeyDown and KeyUp handlers see keys before any child control does.
            KeyPreview      = true;
            BackColor       = DarkBg;

            // Задаём границу
            Paint += (s, e) => {
                // Pen width scales with DPI. Using Width - 1 and Height - 1 keeps the right and
                // bottom edges inside the client area.
                using (var p = new Pen(DarkPanel, Dpi.PxF(2f)))
                    e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            };

            // Для сочетаний окно шире: подсказка длиннее.
            Width = Dpi.Px(combination ? 400 : 360);
            int pad = Dpi.Px(20);
            // Usable text width between side paddings. For example, with unscaled pixels a
            // combination dialog gives 400 - 2*20 = 360.
            int inner = Width - pad * 2;

            var lbl = new SmoothLabel {
                Text      = (combination ? "Нажмите сочетание для\n«"
                                         : "Нажмите клавишу для\n«") + actionName + "»",
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = TextColor,
                Font      = AppFonts.Accent(10f)
            };
            // Высота по измеренному тексту, каждый следующий блок — под фактическим низом
            // предыдущего: заголовок занимает две строки.
            lbl.SetBounds(pad, Dpi.Px(22), inner,
                          Measure(lbl, inner) + Dpi.Px(6));
            Controls.Add(lbl);
            // Running bottom edge: each block below is placed under the real bottom of the one
            // above.
            int belowCapture = lbl.Bottom;

            if (combination) {
                idleStatus = "Например, Alt+1 или Ctrl+Shift+S. Одна клавиша — "
                             + "F2…F24, Pause, Scroll Lock";
                status = new SmoothLabel {
                    Text      = idleStatus,
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = DimText,
                    Font      = AppFonts.Ui(9f)
                };
                // Две строки с запасом: сообщения об отказе длиннее подсказки.
                int statusH = Math.Max(Measure(status, inner), Dpi.Px(18)) * 2;
                status.SetBounds(pad, belowCapture + Dpi.Px(8), inner, statusH);
                Controls.Add(status);
                belowCapture = status.Bottom;
            }

            var hint = new SmoothLabel {
                Text      = "Esc — отмена",
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = DimText,
                Font      = AppFonts.Accent(9f)
            };
            hint.SetBounds(pad, belowCapture + Dpi.Px(10), inner, Dpi.Px(22));
            Controls.Add(hint);
            int next = hint.Bottom;

            // The default button exists only when a non-empty default name was passed.
            if (!string.IsNullOrEmpty(defaultName)) {
                var defBtn = new RoundedActionButton(false) {
                    Text = "По умолчанию: " + defaultName,
                    TabStop = false,
                    Font = AppFonts.Accent(9f)
                };
                using (var gm = CreateGraphics()) {
                    int naturalWidth = (int)Math.Ceiling(gm.MeasureString(
                        defBtn.Text, AppFonts.Accent(9f)).Width) + Dpi.Px(32);
                    // Text width plus 32 px of padding, at least 160 px and at most inner. For
                    // example, 100 px of text gives 132, raised to 160; 420 px of text gives 452,
                    // cut to 360 when inner is 360.
                    int width = Math.Min(inner, Math.Max(Dpi.Px(160), naturalWidth));
                    // Centered horizontally within the form width.
                    defBtn.SetBounds((Width - width) / 2, next + Dpi.Px(10),
                                     width, Dpi.Px(32));
                }
                // Closes with OK without touching CapturedKey, so callers must check UseDefault
                // first.
                defBtn.Click += (s, e) => { UseDefault = true; DialogResult = DialogResult.OK; Close(); };
                Controls.Add(defBtn);
                next = defBtn.Bottom;
            }
            // Final height is the lowest control plus the same padding used at the sides.
            Height = next + pad;

            KeyDown += OnCaptureKeyDown;
            // On key release the held-modifier text shrinks. Once nothing is held, the instruction
            // text returns. A refusal reason stays until the next key press.
            KeyUp   += (s, e) => { if (combination && status.ForeColor != Theme.Danger) ShowHeld(e.Modifiers); };
        }

        /// <summary>
        /// Returns the wrapped text height at the given width, rounded up, measured with the same
        /// anti-aliased grid-fit hint so multi-line labels are not clipped.
        /// </summary>
        static int Measure(Label label, int width) {
            using (var measure = label.CreateGraphics()) {
                measure.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                return (int)Math.Ceiling(measure.MeasureString(label.Text, label.Font, width).Height);
            }
        }

        void OnCaptureKeyDown(object sender, KeyEventArgs e) {
            // Marks every key as consumed so it never reaches a child control or produces a
            // KeyPress.
            e.Handled = e.SuppressKeyPress = true;

            // Сами модификаторы — ещё не клавиша: пишем на подсказке сочетание по мере набора
            Keys key = e.KeyCode;
            // Esc with any modifier does not cancel. In combination mode it is refused by
            // CombinationProblem instead.
            if (key == Keys.Escape && e.Modifiers == Keys.None) {
                // Esc в одиночку — отмена, назначить его нельзя.
                DialogResult = DialogResult.Cancel;
                Close();
            } else if (!combination) {
                CapturedKey = key;
                DialogResult = DialogResult.OK;
                Close();
            } else if (IsModifier(key)) {
                ShowHeld(e.Modifiers);
            } else {
                string problem = CombinationProblem(e.Modifiers, key);
                if (problem != null) {
                    // Окно остаётся открытым: можно сразу нажать другое сочетание
                    status.Text      = problem;
                    status.ForeColor = Theme.Danger;
                } else {
                    CapturedKey       = key;
                    // Keeps only the Shift, Control and Alt bits of the modifier flags.
                    CapturedModifiers = e.Modifiers & (Keys.Shift | Keys.Control | Keys.Alt);
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
        }

        /// <summary>
        /// On KeyDown and KeyUp, Modifiers holds the modifiers still pressed. For example, with
        /// Ctrl and Shift held the label reads "Ctrl+Shift+…", and when all are released it returns
        /// to idleStatus in the dim color.
        /// </summary>
        void ShowHeld(Keys modifiers) {
            if (status == null) return;
            string held = Describe(modifiers, Keys.None);
            // Чистое состояние: подсказка остаётся инструкцией, а не пустым заголовком
            status.Text = held.Length == 0 ? idleStatus : held + "+…";
            status.ForeColor = held.Length == 0 ? DimText : TextColor;
        }

        /// <summary>
        /// The Windows keys count as modifiers here, but Describe has no name for them, so holding
        /// only Win leaves the idle text.
        /// </summary>
        static bool IsModifier(Keys key) {
            return key == Keys.ControlKey || key == Keys.ShiftKey || key == Keys.Menu
                || key == Keys.LControlKey || key == Keys.RControlKey
                || key == Keys.LShiftKey || key == Keys.RShiftKey
                || key == Keys.LMenu || key == Keys.RMenu
                || key == Keys.LWin || key == Keys.RWin;
        }

        // Возвращает причину отказа, null — если сочетание годится.
        // Однобуквенные не принимаем: они ловились бы при любом наборе текста в программе.
        internal static string CombinationProblem(Keys modifiers, Keys key) {
            bool alt   = (modifiers & Keys.Alt) != 0;
            bool ctrl  = (modifiers & Keys.Control) != 0;
            bool shift = (modifiers & Keys.Shift) != 0;

            // Прежде общих правил: одиночная F1 при занятой редактором F2
            // получает отдельное объяснение
            if (key == Keys.F1 && !alt && !ctrl && !shift
                && KeyBindings.EditorUses(Keys.F2))
                return "При снимке по F1 подсказки переезжают на F2, а F2 занята командой редактора — освободите её или выберите другую клавишу.";

            // Refused with or without modifiers.
            if (key == Keys.Escape)
                return "Esc закрывает окна программы — выберите другую клавишу.";

            if (!alt && !ctrl && !shift)
                return IsSafeSingle(key) ? null
                    : "Одна клавиша — только F1…F24, Pause или Scroll Lock. Для других добавьте Alt, Ctrl или Shift.";

            // Alt+F4 закрывает окно системой, Alt+Tab переключает окна,
            // Alt+Space отдаёт клавишу системному меню — под всеми тремя лежит сама Windows
            bool reserved = alt && !ctrl && !shift
                && (key == Keys.F4 || key == Keys.Tab || key == Keys.Space);
            // Names the key through KeyName, for example "Alt+Пробел" for Space.
            if (reserved)
                return "Alt+" + KeyName(key) + " занято Windows — выберите другое сочетание.";

            // С Alt достаточно одного модификатора; без него нужны Ctrl и Shift вместе
            if (!alt && ctrl != shift)
                return (ctrl
                    ? "Ctrl+клавиша нужна программам: копировать, вставить, сохранить."
                    : "Shift+клавиша набирает заглавные буквы.")
                    + " Добавьте Alt или второй модификатор.";

            // Reached by Alt with any other modifiers, or by Ctrl and Shift together with or
            // without Alt.
            return null;
        }

        // F1–F24, Pause, Scroll Lock:
        // часто свободные клавиши, набором текста не перехватываются
        static bool IsSafeSingle(Keys key) {
            // Relies on F1 through F24 being consecutive values in the Keys enumeration.
            return (key >= Keys.F1 && key <= Keys.F24) || key == Keys.Pause || key == Keys.Scroll;
        }

        /// <summary>
        /// Order is always Ctrl, Alt, Shift, then the key, whatever order they were pressed in.
        /// Keys.None omits the key, and no modifiers and no key give an empty string. For example,
        /// (Control|Shift, S) gives "Ctrl+Shift+S".
        /// </summary>
        internal static string Describe(Keys modifiers, Keys key) {
            var names = new List<string>();
            if ((modifiers & Keys.Control) != 0) names.Add("Ctrl");
            if ((modifiers & Keys.Alt)     != 0) names.Add("Alt");
            if ((modifiers & Keys.Shift)   != 0) names.Add("Shift");
            if (key != Keys.None) names.Add(KeyName(key));
            return string.Join("+", names.ToArray());
        }

        internal static string KeyName(Keys key) {
            // Цифры верхнего ряда — просто цифрой, а не D0…D9
            if (key >= Keys.D0 && key <= Keys.D9) return ((char)('0' + (key - Keys.D0))).ToString();
            // Клавиши цифрового блока Num N
            if (key >= Keys.NumPad0 && key <= Keys.NumPad9) return "Num " + (key - Keys.NumPad0);
            // Буквы и функциональные клавиши — их имена в перечислении уже годятся
            if (key >= Keys.A && key <= Keys.Z) return key.ToString();
            if (key >= Keys.F1 && key <= Keys.F24) return key.ToString();
            switch (key) {
                case Keys.Tab:      return "Tab";
                case Keys.Return:   return "Enter";
                case Keys.Space:    return "Пробел";
                case Keys.Pause:    return "Pause";
                case Keys.Scroll:   return "Scroll Lock";
                case Keys.Insert:   return "Insert";
                case Keys.Delete:   return "Delete";
                case Keys.Home:     return "Home";
                case Keys.End:      return "End";
                case Keys.PageUp:   return "Page Up";
                case Keys.PageDown: return "Page Down";
                default:
                    // «/», «~», «<» и прочую пунктуацию показываем символом с клавиши
                    try {
                        // Map type 2 asks user32 for the unshifted character of the virtual key.
                        // The mask clears the bit that marks dead keys, so those still yield their
                        // character.
                        uint ch = WinApi.MapVirtualKey((uint)key, 2) & 0x7FFF; // MAPVK_VK_TO_CHAR: без шифта
                        // Zero (no mapping), space and control characters fall through to the
                        // enumeration name.
                        if (ch > 32) return ((char)ch).ToString();
                    } catch (Exception) { /* user32 недоступен — показываем имя клавиши */ }
                    return key.ToString();
            }
        }
    }
}
