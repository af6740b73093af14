using System;
using System.Globalization;

namespace WindowCapture.UI
{
    /// <summary>Fractional number field in the dark style; the arrows move by <see cref="Step"/>.</summary>
    public class DarkFloatNumeric : NumericBox
    {
        private float minimum, maximum = 100f, value, step = 0.1f;

        public float Minimum
        {
            get { return minimum; }
            set { minimum = value; if (maximum < value) maximum = value; Value = this.value; }
        }

        public float Maximum
        {
            get { return maximum; }
            set { maximum = value; if (minimum > value) minimum = value; Value = this.value; }
        }

        public float Step
        {
            get { return step; }
            set { step = value; Invalidate(); }
        }

        /// <summary>The value, kept within Minimum…Maximum.</summary>
        public float Value
        {
            get { return value; }
            set
            {
                float v = Math.Max(minimum, Math.Min(maximum, value));
                if (v == this.value) return;
                this.value = v;
                Invalidate();
            }
        }

        /// <summary>As many decimals as the step has, so 0.5 steps show 2,5 and 0.25 steps show 2,25.</summary>
        protected override string Shown
        {
            get
            {
                int decimals = 0;
                for (float s = Math.Abs(step); decimals < 4 && Math.Abs(s - (float)Math.Round(s)) > 0.0001f; s *= 10) decimals++;
                return value.ToString("F" + decimals, CultureInfo.CurrentCulture);
            }
        }

        protected override bool Accepts(char c)
        {
            return base.Accepts(c) || c == '.' || c == ',';
        }

        protected override void Nudge(int direction)
        {
            // Rounded to the step's grid, so repeated float additions do not drift (0.30000001).
            float next = value + direction * step;
            if (step > 0) next = (float)(Math.Round(next / step) * step);
            Value = (float)Math.Round(next, 4);
        }

        protected override void Commit(string text)
        {
            // Either separator is read, whatever the system's decimal sign.
            float v;
            if (float.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) Value = v;
        }
    }
}
