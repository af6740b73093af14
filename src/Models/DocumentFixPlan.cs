/*
 * Holds the text-replacement fixes and the issues that text replacement cannot fix, and turns both
 * into a plain-text preview. ToText lists each non-null fix with its note, old quote and
 * replacement, then each skipped issue with its reason, and ends with an undo hint. Flatten keeps
 * every quoted value on one line.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WindowCapture.Models
{
    /// <summary>
    /// The plan of fixes for the document.
    /// </summary>
    public class DocumentFixPlan
    {
        /// <summary>
        /// Both lists are public fields and can be set to null; Count and ToText treat null like an
        /// empty list.
        /// </summary>
        public List<DocumentFix> Fixes = new List<DocumentFix>();
        public List<SkippedFix>  Skipped = new List<SkippedFix>();

        /// <summary>
        /// Number of fixes that can be applied by replacing text.
        /// </summary>
        public int Count
        {
            get { return Fixes == null ? 0 : Fixes.Count; }
        }

        /// <summary>
        /// The preview shown before applying the fixes.
        /// </summary>
        public string ToText()
        {
            StringBuilder result = new StringBuilder();

            if (Fixes != null && Fixes.Count > 0)
            {
                result.AppendLine("БУДЕТ ИСПРАВЛЕНО: " + Fixes.Count);
                result.AppendLine();

                int number = 1;
                foreach (DocumentFix fix in Fixes)
                {
                    // Null entries are skipped before the counter advances, so the shown numbers
                    // stay consecutive, such as 1, 2, 3.
                    if (fix == null) continue;

                    // A fix without a Note gets a generic label instead of a blank title.
                    result.AppendLine(number++ + ". "
                        + (string.IsNullOrEmpty(fix.Note) ? "Правка формулировки" : fix.Note));
                    result.AppendLine("   было:  " + Flatten(fix.Quote));
                    result.AppendLine("   стало: " + Flatten(fix.Replacement));
                    result.AppendLine();
                }
            }
            else
            {
                // If there is nothing to apply to the text, say so instead of showing nothing.
                result.AppendLine("Замен, которые можно применить к тексту, не нашлось.");
            }

            if (Skipped != null && Skipped.Count > 0)
            {
                result.AppendLine("ОСТАЁТСЯ ВАМ (заменой текста не чинится):");
                foreach (SkippedFix skip in Skipped)
                {
                    if (skip == null) continue;
                    result.AppendLine("  • " + Flatten(skip.Issue));
                    result.AppendLine("    " + Flatten(skip.Why));
                }
                result.AppendLine();
            }

            result.AppendLine("Изменения вносятся в открытый документ. В Word работает обычная отмена (Ctrl+Z).");
            return result.ToString();
        }

        private static string Flatten(string value)
        {
            // Null or empty input returns an empty string, so the line shows only its label.
            if (string.IsNullOrEmpty(value)) return "";
            // CRLF is replaced first so it becomes one space, not two; "a\r\nb\n" becomes "a b "
            // and Trim gives "a b".
            return value.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Trim();
        }
    }
}
