/*
 * Checks a Word document edit against the student's paragraphs. DeletingCore sorts every paragraph
 * a planned deletion touches into allowed lines, weak section headings, or student text. HoldsCore
 * then rereads the edited document and requires each remaining original paragraph to reappear
 * unchanged and in the same order, without a relocated heading jumping over other text. Restored
 * compares the text after an undo with the saved original. The per-line arrays lines, skip and
 * allowed, the weak list and the deletions record are shared, and HoldsCore reads what
 * DeletingCore wrote, so deletions are registered before Holds runs.
 */
using System;
using System.Collections.Generic;
using WindowCapture.App;

namespace WindowCapture.Integration
{
    public static partial class WordIntegration
    {
        private sealed partial class TextGuard
        {
            /// <summary>Пустой заголовок «Цель работы» или «Задание»: за ним сразу идёт структурная строка, рисунок, длинный текст или конец.</summary>
            private bool EmptyLabHeading(int i)
            {
                string heading = CleanHeading(lines[i]);
                if (heading != "ЦЕЛЬ РАБОТЫ" && heading != "ЗАДАНИЕ")
                    return false;

                // Only the first line not marked in skip decides the result. A heading with
                // nothing after it counts as empty and returns true.
                for (int next = i + 1; next < lines.Length; next++)
                {
                    if (skip[next])
                        continue;
                    string line = CleanLine(lines[next]);
                    // A line over 180 characters, or a picture line, means the section already has
                    // content, so the heading is not empty.
                    if (line.Length > 180 || IsPictureLine(line))
                        return false;
                    return IsStructuralLine(line) || IsMainPartName(CleanHeading(line));
                }
                return true;
            }

            private void DeletingCore(int start, int end, bool byMark, bool agreed, bool emptyLab)
            {
                // A null Text is treated as an empty range, which later touches no lines.
                string text = Com.GetString(Com.Call(doc, "Range", start, end), "Text") ?? "";
                int firstMark = -1;
                // The saved original text is searched only while no deletion has been recorded
                // yet. It is used only if the range text occurs exactly once and starts at a
                // paragraph boundary (offset 0 or right after '\r'); an ambiguous or mid-paragraph
                // match falls back to counting marks in the live document before start.
                if (deletions.Count == 0 && text.Length > 0)
                {
                    int at = beforeRaw.IndexOf(text, StringComparison.Ordinal);
                    if (at >= 0 && (at == 0 || beforeRaw[at - 1] == '\r')
                        && beforeRaw.IndexOf(text, at + 1, StringComparison.Ordinal) < 0)
                        firstMark = CountMarks(beforeRaw.Substring(0, at));
                }
                if (firstMark < 0)
                    firstMark = CountMarks(Com.GetString(Com.Call(doc, "Range", 0, start), "Text"));

                int marks = CountMarks(text);
                // A range ending in '\r' covers exactly `marks` paragraphs. One that stops
                // mid-paragraph also touches the paragraph after its last mark: "A\rB" has 1 mark
                // and touches 2 lines, while "A\rB\r" has 2 marks and touches 2.
                int count = text.Length == 0 ? 0 : text.EndsWith("\r") ? marks : marks + 1;
                List<int> touched = new List<int>();
                for (int k = 0; k < count; k++)
                    touched.Add(Original(firstMark + k));
                // Stores the first mark index and the number of removed marks for this deletion.
                deletions.Add(new[] { firstMark, marks });

                // The head is the first touched line that lies in range and is not skipped. If
                // there is none, the deletion is neither classified nor logged.
                int head = -1;
                foreach (int line in touched)
                {
                    if (line >= 0 && line < lines.Length && !skip[line])
                    {
                        head = line;
                        break;
                    }
                }
                if (head < 0)
                    return;

                string headText = CleanLine(lines[head]);
                bool isSection = IsWorkSection(headText, intro) || IsSectionHeading(headText, intro);
                // For a non-section head, sectionEnd equals head, so the inSection test below is
                // false for every line.
                int sectionEnd = isSection ? SectionEnd(head) : head;
                int studentLines = 0;

                foreach (int line in touched)
                {
                    if (line < 0 || line >= lines.Length || skip[line])
                        continue;

                    bool ownLine = recorded != null && recorded.Contains(GuardFingerprint(GuardNorm(lines[line])));
                    // A section heading removed by heading, not by bookmark, is not accepted just
                    // because its fingerprint was recorded earlier. It falls through to the later
                    // branches instead.
                    if (ownLine && line == head && isSection && !byMark)
                        ownLine = false;
                    bool inSection = line >= head && line < sectionEnd;

                    // The branches are tried in priority order: own text, empty lab heading,
                    // agreed section, old bookmark section with no record. A section head that
                    // matches none of them becomes weak, and everything else counts as student
                    // text, which is only logged here.
                    if (ownLine)
                    {
                        allowed[line] = true;
                        allowedOwn++;
                    }
                    else if (emptyLab && EmptyLabHeading(line))
                    {
                        allowed[line] = true;
                        allowedOwn++;
                    }
                    else if (inSection && agreed)
                    {
                        allowed[line] = true;
                        allowedAgreed++;
                    }
                    else if (inSection && byMark && recorded == null)
                    {
                        allowed[line] = true;
                        allowedOld++;
                    }
                    else if (line == head && isSection)
                    {
                        // Weak lines are kept without duplicates, because repeated deletions can
                        // touch the same head.
                        if (!weak.Contains(line))
                            weak.Add(line);
                    }
                    else
                    {
                        studentLines++;
                    }
                }

                PerformanceLogger.Event("страховка",
                    "{0}: удаляется {1}..{2} ({3}) — строк {4}, свои/прежние/согласованные {5}/{6}/{7}, заголовок раздела {8}, текста студента {9}",
                    what, start, end, byMark ? "по закладке" : "по заголовку", touched.Count,
                    allowedOwn, allowedOld, allowedAgreed,
                    weak.Count > 0 ? "«" + Clip(CleanLine(lines[weak[weak.Count - 1]]), 40) + "»" : "нет",
                    studentLines);
            }

            /// <summary>Сверяет текст документа после правки с абзацами студента.</summary>
            public bool Holds(string heading, string firstBody, out string reason)
            {
                // The stop sits in finally so the check time is still recorded when HoldsCore
                // throws.
                checkClock.Start();
                try
                {
                    return HoldsCore(heading, firstBody, out reason);
                }
                finally
                {
                    checkClock.Stop();
                }
            }

            private bool HoldsCore(string heading, string firstBody, out string reason)
            {
                reason = null;
                string after = Com.GetString(Com.Get(doc, "Content"), "Text") ?? "";
                string[] afterLines = after.Split('\r');
                bool[] ignored = new bool[afterLines.Length];
                // Lines that MarkContents flags, and every line that normalizes to empty, are left
                // out of all matching below.
                MarkContents(doc, ignored);
                string[] afterNorm = new string[afterLines.Length];
                for (int d = 0; d < afterLines.Length; d++)
                {
                    afterNorm[d] = GuardNorm(afterLines[d]);
                    if (afterNorm[d].Length == 0)
                        ignored[d] = true;
                }

                int headingAt = -1;
                // A heading is looked for only when weak headings exist. The match is the first
                // non-ignored line equal to the heading, ignoring case, whose next non-ignored
                // line equals firstBody. An empty firstBody accepts the first equal heading.
                if (heading != null && weak.Count > 0)
                {
                    string wanted = GuardNorm(heading);
                    string body = GuardNorm(firstBody ?? "");
                    for (int d = 0; d < afterLines.Length && headingAt < 0; d++)
                    {
                        if (ignored[d] || !string.Equals(afterNorm[d], wanted, StringComparison.OrdinalIgnoreCase))
                            continue;
                        int next = d + 1;
                        while (next < afterLines.Length && ignored[next])
                            next++;
                        if (body.Length == 0 || next < afterLines.Length && afterNorm[next] == body)
                            headingAt = d;
                    }
                }

                List<string> missing = new List<string>();
                int[] foundAt = new int[lines.Length];
                int from = 0;
                int kept = 0;
                for (int l = 0; l < lines.Length; l++)
                {
                    foundAt[l] = -1;
                    if (skip[l] || allowed[l] || weak.Contains(l))
                        continue;
                    string norm = GuardNorm(lines[l]);
                    int d = from;
                    // Original lines are matched greedily and in order, searching forward from the
                    // previous match and skipping the relocated heading. Reordering therefore
                    // shows up as missing: originals A,B against edited B,A match A at index 1,
                    // and B is then not found after it.
                    while (d < afterLines.Length && (ignored[d] || d == headingAt || afterNorm[d] != norm))
                        d++;
                    if (d >= afterLines.Length)
                    {
                        // A missing line does not advance from, so the lines after it are still
                        // searched from the same position.
                        missing.Add(norm);
                    }
                    else
                    {
                        foundAt[l] = d;
                        from = d + 1;
                        kept++;
                    }
                }

                string movedAfter = null;
                // headingWeak is the weak entry whose text equals the heading found in the edited
                // document, or -1 when none was found.
                int headingWeak = headingAt >= 0 && headingAt < afterLines.Length
                    ? weak.FindIndex(x => string.Equals(GuardNorm(lines[x]), afterNorm[headingAt], StringComparison.OrdinalIgnoreCase))
                    : -1;

                for (int p = 0; p < weak.Count; p++)
                {
                    if (p == headingWeak)
                        continue;
                    // Other weak headings are forgiven only when their cleaned text equals the
                    // found heading's. Every other weak heading counts as missing.
                    if (headingWeak >= 0 && CleanHeading(afterLines[headingAt]) == CleanHeading(lines[weak[p]]))
                        continue;
                    missing.Add(GuardNorm(lines[weak[p]]));
                }

                if (headingWeak >= 0)
                {
                    int headingLine = weak[headingWeak];
                    for (int l = 0; l < lines.Length && movedAfter == null; l++)
                    {
                        if (foundAt[l] < 0)
                            continue;
                        // The heading counts as moved if a matched line from after it now lies
                        // before it, or one from before it now lies after it. Lines for which
                        // FigurePart holds are excluded, and the first offending line is reported.
                        if ((l > headingLine && foundAt[l] < headingAt || l < headingLine && foundAt[l] > headingAt) && !FigurePart(l))
                            movedAfter = GuardNorm(lines[l]);
                    }
                }

                // The clock covers the whole operation, while checkClock covers only the time spent
                // inside Holds.
                string timing = clock.ElapsedMilliseconds + " мс, из них страховка " + checkClock.ElapsedMilliseconds + " мс";

                if (missing.Count == 0 && movedAfter == null)
                {
                    PerformanceLogger.Event("страховка",
                        "{0}: сверка — все {1} абзацев студента на месте и без изменений ({2})",
                        what, kept + weak.Count, timing);
                    // The success count adds the weak headings to the matched lines, since either
                    // they were accepted or the check would have failed.
                    return true;
                }

                string detail;
                if (missing.Count > 0)
                    detail = "«" + Clip(missing[0], 60) + "»"
                        + (missing.Count > 1 ? " и ещё " + NormControl.Plural(missing.Count - 1, "абзац", "абзаца", "абзацев") : "");
                else
                    detail = "заголовок «" + Clip(GuardNorm(lines[weak[headingWeak]]), 40) + "» ушёл бы за «" + Clip(movedAfter, 50) + "»";
                reason = "иначе изменился бы ваш текст (" + detail + ")";

                PerformanceLogger.Event("страховка",
                    "{0}: ОТКАЗ — пропали бы или изменились абзацы студента: {1}; переставлен заголовок: {2} ({3})",
                    what,
                    missing.Count == 0 ? "нет" : string.Join(" | ", missing.ConvertAll(Quote).ToArray()),
                    movedAfter == null ? "нет" : "за «" + Clip(movedAfter, 60) + "»",
                    timing);
                return false;
            }

            public bool Restored(long undoMs)
            {
                string after = Com.GetString(Com.Get(doc, "Content"), "Text") ?? "";
                // Only an exact, character-for-character match of the whole text counts as
                // restored.
                bool same = after == beforeRaw;
                PerformanceLogger.Event("страховка", "{0}: откат {1} за {2} мс (знаков было {3}, стало {4})",
                    what, same ? "вернул текст полностью" : "НЕ вернул текст", undoMs, beforeRaw.Length, after.Length);
                return same;
            }

            private static string Quote(string text) => "«" + Clip(text, 60) + "»";
        }

        /// <summary>
        /// Result of arranging a lab document: a counter, two inline flags, a problem message, and
        /// lists of inserted, removed and existing items.
        /// </summary>
        public sealed class LabArrangement
        {
            public int Styled;
            public bool InlineGoal;
            public bool InlineTask;
            public string Problem;
            public readonly List<string> Inserted = new List<string>();
            public readonly List<string> Removed = new List<string>();
            public readonly List<string> Existing = new List<string>();
        }

        /// <summary>
        /// A found lab heading: its key, text, start and end character positions, and the paragraph
        /// object.
        /// </summary>
        private sealed class LabHead
        {
            public string Key;
            public string Text;
            public int Start;
            public int End;
            public object Para;
        }

        /// <summary>
        /// The fields keep the Left, Top, Right, Bottom order of the Win32 RECT layout, so
        /// reordering them would change the struct's memory layout.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Section states run from absent to written text. With explicit values, casts always yield
        /// 0 through 3.
        /// </summary>
        public enum SectionFill
        {
            Missing = 0,
            Empty = 1,
            Figures = 2,
            Written = 3
        }
    }
}
