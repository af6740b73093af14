/*
 * Holds a presentation's title and its slide plans, and derives the distinct figure labels those
 * slides reference.
 */
using System;
using System.Collections.Generic;

namespace WindowCapture.Models
{
    public class PresentationPlan
    {
        public string Title;
        public List<PresentationSlidePlan> Slides = new List<PresentationSlidePlan>();

        /// <summary>
        /// Distinct figures referenced by the slides.
        /// </summary>
        public List<string> Figures
        {
            get
            {
                // Built anew on every read, so editing the returned list leaves Slides unchanged.
                var names = new List<string>();
                foreach (var slide in Slides)
                {
                    string label = slide == null ? null : slide.FigureLabel;
                    // Null slides and null labels are skipped, and a repeated label is kept once
                    // in first-seen order, so labels A, B, A give A, B.
                    if (label != null && !names.Contains(label)) names.Add(label);
                }
                return names;
            }
        }
    }
}
