/*
 * Carries a formatting plan to the confirmation step: a title, optional cost text, lines to list,
 * named fields with a caption, a hint and a value, a units count, and flags for AI use and the
 * assignment offer. Field returns the first field whose Key equals the given key, or null when
 * there is none.
 */
using System.Collections.Generic;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    internal sealed class AssemblyPlan
    {
        public string Title = "Оформить работу";
        public string Cost;
        public readonly List<string> Lines = new List<string>();
        public readonly List<AssemblyField> Fields = new List<AssemblyField>();
        public int Units;
        public bool UseAi = true;
        public bool OfferAssignment;
        public string OfferText;
        public bool AddAssignment;

        public AssemblyField Field(string key)
        {
            return Fields.Find(delegate(AssemblyField f) { return f.Key == key; });
        }
    }

    // Запись из описания: подпись фиксирована, подсказка — образец для этой темы.
    internal sealed class AssemblyField
    {
        public string Key;
        public string Caption;
        public string Hint;
        public string Value;
    }
}
