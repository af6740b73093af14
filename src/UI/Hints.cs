using WindowCapture.Models;

namespace WindowCapture.UI
{
    /// <summary>
    /// The hint sets of the capture overlay and of the editor. They name the current keys
    /// (Settings, KeyBindings) and the gestures the guide teaches, so they are built anew on each
    /// call.
    /// </summary>
    public static class Hints
    {
        private static string Mouse(System.Windows.Forms.MouseButtons b) { return KeyBindings.GetMouseButtonName(b); }
        private static string Key(System.Windows.Forms.Keys k) { return KeyBindings.GetKeyName(k); }

        /// <summary>
        /// Over the frozen screen. With <paramref name="stickyCapture"/> the capture key was a
        /// toggle, so Esc cancels; while it is held, releasing it cancels.
        /// </summary>
        public static Hint[] ForOverlay(bool stickyCapture)
        {
            string capture = Settings.ActivationKeyName;
            return new[]
            {
                new Hint("ЛКМ", "взять область"),
                new Hint("Колесо", "шире / уже"),
                new Hint(Mouse(KeyBindings.WindowSelect), "окно целиком"),
                new Hint("Alt+" + Mouse(KeyBindings.RegionUnion) + " протяжка", "добавить области"),
                new Hint("ПКМ протяжка", "свой прямоугольник"),
                stickyCapture ? new Hint(Key(KeyBindings.Cancel), "отмена") : new Hint("Отпустить " + capture, "отмена"),
                new Hint(KeyBindings.HintsKeyName, "скрыть подсказки"),
            };
        }

        /// <summary>The full editor sheet: marks, blur, insert, edits.</summary>
        public static Hint[] ForEditor()
        {
            return new[]
            {
                new Hint(Mouse(KeyBindings.PlaceMarker), "номер"),
                new Hint(Mouse(KeyBindings.DrawRect) + " протяжка", "рамка"),
                new Hint(Mouse(KeyBindings.DrawArrow) + " протяжка", "стрелка"),
                new Hint("2×ЛКМ по пустому", "текст"),
                new Hint("2×ПКМ по пустому", "выноска"),
                new Hint("Shift+ЛКМ по рамке", "размыть внутри"),
                new Hint("Shift+ПКМ по рамке", "размыть вокруг"),
                new Hint("Ctrl+Пробел", "описать и вставить"),
                new Hint("Удерживать Пробел", "панель вставки"),
                new Hint(Key(KeyBindings.CopyAndClose), "копировать и закрыть"),
                new Hint("Ctrl+" + Key(KeyBindings.Undo), "отменить"),
                new Hint("Ctrl+S", "сохранить в файл"),
                new Hint("Ctrl+колесо", "масштаб"),
                new Hint("СКМ протяжка", "двигать снимок"),
                new Hint(Key(KeyBindings.ToggleAltMode), "найти области"),
                new Hint(Key(KeyBindings.Cancel), "закрыть"),
                new Hint(KeyBindings.HintsKeyName, "скрыть подсказки"),
            };
        }

        /// <summary>The short sheet for a small editor window.</summary>
        public static Hint[] ForEditorEssentials()
        {
            return new[]
            {
                new Hint(Mouse(KeyBindings.PlaceMarker), "номер"),
                new Hint(Mouse(KeyBindings.DrawRect) + " протяжка", "рамка"),
                new Hint(Mouse(KeyBindings.DrawArrow) + " протяжка", "стрелка"),
                new Hint("Ctrl+Пробел", "вставить"),
                new Hint(Key(KeyBindings.CopyAndClose), "копировать"),
                new Hint("Ctrl+" + Key(KeyBindings.Undo), "отменить"),
                new Hint(Key(KeyBindings.Cancel), "закрыть"),
                new Hint(KeyBindings.HintsKeyName, "скрыть"),
            };
        }
    }
}
