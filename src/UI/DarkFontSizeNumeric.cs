using System;
using System.Globalization;

namespace WindowCapture.UI
{
    /// <summary>
    /// Font size field in the dark style: the arrows walk the usual sizes (8, 9, 10, 11, 12, 14,
    /// 16 … 72); any size from 4 to 400 can be typed.
    /// </summary>
    public class DarkFontSizeNumeric : NumericBox
    {
        private static readonly int[] Sizes = { 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 32, 36, 40, 48, 56, 64, 72, 96, 120, 144 };
        private const int Smallest = 4, Largest = 400;
        private int value = 12;

        public event EventHandler ValueChanged;

        /// <summary>The size in points; a change raises ValueChanged.</summary>
        public int Value
        {
            get { return value; }
            set
            {
                int v = Math.Max(Smallest, Math.Min(Largest, value));
                if (v == this.value) return;
                this.value = v;
                Invalidate();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected override string Shown { get { return value.ToString(CultureInfo.CurrentCulture); } }

        protected override void Nudge(int direction)
        {
            // The next listed size past the current one; beyond the list the value moves by one.
            if (direction > 0)
            {
                foreach (int s in Sizes) if (s > value) { Value = s; return; }
                Value = value + 1;
            }
            else
            {
                for (int i = Sizes.Length - 1; i >= 0; i--) if (Sizes[i] < value) { Value = Sizes[i]; return; }
                Value = value - 1;
            }
        }

        protected override void Commit(string text)
        {
            int v;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out v)) Value = v;
        }
    }
}
