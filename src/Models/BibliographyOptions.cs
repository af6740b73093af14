using System;

namespace WindowCapture.Models
{
    /// <summary>
    /// One dialog decision: how big the bibliography should be and in which
    /// form. The student can change it on every generation, for one document
    /// or – with the checkbox – for all of them.
    /// </summary>
    public sealed class BibliographyOptions
    {
        /// <summary>
        /// The original hard-coded value. A saved settings file can still hold
        /// this 12 from an older version – that is not a choice the student has
        /// made, so it must follow the type of the document instead of winning
        /// over everything.
        /// </summary>
        public const int UntouchedCount = 12;
        public const int MaxCount = 50;

        public int Count = UntouchedCount;
        public bool Alphabetical;
        public bool Abbreviate;
        public int Years = 7;
        public string Style = "7.0.100";

        /// <summary>
        /// Whether the value comes from the student himself. A change to the
        /// publication years must not silently override how many sources he has
        /// asked for.
        /// </summary>
        public bool CountChosen = true;

        public int YearFrom
        {
            // Years below one count as one, so the range always reaches back at least a year, e.g.
            // 7 in 2025 gives 2018.
            get { return DateTime.Now.Year - Math.Max(1, Years); }
        }

        public static BibliographyOptions FromSettings()
        {
            return new BibliographyOptions
            {
                Count = Math.Max(3, Math.Min(MaxCount, Settings.BibliographyCount)),
                Years = Math.Max(1, Math.Min(30, Settings.BibliographyYears)),
                Style = Settings.BibliographyStyle == "7.1-2003" ? "7.1-2003" : "7.0.100",
                Alphabetical = Settings.BibliographyAlphabetical,
                Abbreviate = Settings.BibliographyAbbreviate
            };
        }

        /// <summary>
        /// What to offer by default for this document. Until the student picks
        /// a number himself, the default follows the type of the document.
        /// A number still left at the old hard-coded twelve gives way.
        /// </summary>
        public static BibliographyOptions FromSettings(WorkKind kind)
        {
            // Reading the raw setting, not the clamped Count, so only an untouched twelve gives
            // way to the type default; a report always keeps the saved number.
            BibliographyOptions options = FromSettings();
            if (kind != WorkKind.Report &&
                Settings.BibliographyCount == UntouchedCount)
            {
                options.Count = Math.Max(3,
                    Math.Min(MaxCount, WorkKinds.DefaultSources(kind)));
                // Marked as not chosen so Remember will not store this type default as the
                // student's own count.
                options.CountChosen = false;
            }
            return options;
        }

        public void Remember()
        {
            // A count the student never picked is not saved, so the next document of another type
            // still gets its own default.
            if (CountChosen) Settings.BibliographyCount = Count;
            Settings.BibliographyYears = Years;
            Settings.BibliographyStyle = Style;
            Settings.BibliographyAlphabetical = Alphabetical;
            Settings.BibliographyAbbreviate = Abbreviate;
            Settings.Save();
        }

        public override string ToString()
        {
            return string.Format("до {0} источников с {1} года, ГОСТ {2}, {3}{4}",
                Count, YearFrom,
                Style == "7.1-2003" ? "7.1-2003" : "Р 7.0.100-2018",
                Alphabetical ? "по алфавиту" : "по порядку ссылок",
                (Abbreviate && Style != "7.1-2003") ? ", города сокращены" : "");
        }
    }
}
