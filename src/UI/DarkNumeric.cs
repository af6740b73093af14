/*
 * Whole-number field that keeps its value within Minimum…Maximum and raises ValueChanged only on a
 * real change; arrow steps (Nudge) and typed text (Commit) both go through the Value setter, so
 * they share its clamping.
 */
using System;
using System.Globalization;

namespace WindowCapture.UI
{
    /// <summary>Whole-number field in the dark style, a stand-in for NumericUpDown.</summary>
    public class DarkNumeric : NumericBox
    {
        private int minimum, maximum = 100, value;

        public event EventHandler ValueChanged;

        public int Minimum
        {
            get { return minimum; }
            // Raising the minimum past the maximum moves the maximum too, and the self-assignment
            // re-clamps the value: Minimum = 150 with Maximum 100 and Value 40 gives 150…150 and
            // Value 150.
            set { minimum = value; if (maximum < value) maximum = value; Value = this.value; }
        }

        public int Maximum
        {
            get { return maximum; }
            set { maximum = value; if (minimum > value) minimum = value; Value = this.value; }
        }

        /// <summary>The value, kept within Minimum…Maximum; a change raises ValueChanged.</summary>
        public int Value
        {
            get { return value; }
            set
            {
                // Clamped before the comparison, so setting 500 when the value already sits at
                // Maximum 100 raises no event.
                int v = Math.Max(minimum, Math.Min(maximum, value));
                if (v == this.value) return;
                this.value = v;
                Invalidate();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        protected override string Shown { get { return value.ToString(CultureInfo.CurrentCulture); } }

        protected override void Nudge(int direction) { Value = value + direction; }

        protected override void Commit(string text)
        {
            int v;
            // Text that does not parse as an integer in the current culture is dropped and Value
            // keeps its old number.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out v)) Value = v;
        }
    }
}
