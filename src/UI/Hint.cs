namespace WindowCapture.UI
{
    /// <summary>One entry of the hint bar: a key or gesture and what it does.</summary>
    public sealed class Hint
    {
        /// <summary>The key or gesture, drawn as a key cap, e.g. "Ctrl+Z" or "ПКМ протяжка".</summary>
        public readonly string Keys;
        /// <summary>What it does, e.g. "отменить".</summary>
        public readonly string Text;

        public Hint(string keys, string text)
        {
            Keys = keys;
            Text = text;
        }

        public override string ToString() { return Keys + " — " + Text; }
    }
}
