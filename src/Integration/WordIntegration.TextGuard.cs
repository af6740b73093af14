using System;
using System.Collections.Generic;
using System.Diagnostics;
using WindowCapture.App;
using WindowCapture.Models;

namespace WindowCapture.Integration
{
    public static partial class WordIntegration
    {
        /// <summary>Хранилище LastGuardReason.</summary>
        private static string lastGuardReason;

        // ===== СТРАХОВКА ТЕКСТА: СНИМОК И УДАЛЕНИЯ =====

        /// <summary>Страховка одной правки: снимок текста до неё, отметки о том, что правка удаляет
        /// (своё, согласованное, прежнее), и сверка после неё (Holds) и после отката (Restored).</summary>
        private sealed partial class TextGuard
        {
            private readonly object doc;
            /// <summary>Что правится — для журнала.</summary>
            private readonly string what;
            private readonly bool intro;
            /// <summary>Весь текст документа до правки.</summary>
            private readonly string beforeRaw;
            /// <summary>Абзацы текста до правки.</summary>
            private readonly string[] lines;
            /// <summary>Абзацы, которые не сверяются: пустые и строки оглавления.</summary>
            private readonly bool[] skip;
            /// <summary>Абзацы, которым разрешено пропасть.</summary>
            private readonly bool[] allowed;
            private int allowedOwn, allowedOld, allowedAgreed;
            /// <summary>Удаления по порядку: {номер первого абзаца в тексте на тот момент, число знаков абзаца}.</summary>
            private readonly List<int[]> deletions = new List<int[]>();
            /// <summary>Заголовки разделов студента, попавшие под удаление: их текст должен вернуться.</summary>
            private readonly List<int> weak = new List<int>();
            /// <summary>Отпечатки текста, записанного программой раньше; null, если запись не найдена.</summary>
            private readonly HashSet<string> recorded;
            /// <summary>Время всей правки.</summary>
            private readonly Stopwatch clock = Stopwatch.StartNew();
            /// <summary>Время сверки.</summary>
            private readonly Stopwatch checkClock = new Stopwatch();

            private TextGuard(object doc, string what, bool intro, string seal_variable)
            {
                this.doc = doc;
                this.what = what;
                this.intro = intro;
                beforeRaw = Com.GetString(Com.Get(doc, "Content"), "Text") ?? "";
                lines = beforeRaw.Split('\r');
                skip = new bool[lines.Length];
                allowed = new bool[lines.Length];
                // The contents change on every refresh, and empty paragraphs are ignored after the
                // edit as well, so neither is checked.
                MarkContents(doc, skip);
                for (int l = 0; l < lines.Length; l++)
                    if (GuardNorm(lines[l]).Length == 0)
                        skip[l] = true;
                recorded = seal_variable == null ? null : ReadGeneratedText(doc, seal_variable);
            }

            /// <summary>Снимок документа до правки. seal_variable — переменная документа с отпечатками
            /// текста, который программа написала здесь раньше (null — своего текста у правки нет).</summary>
            public static TextGuard Take(object doc, string what, bool intro, string seal_variable)
            {
                var guard = new TextGuard(doc, what, intro, seal_variable);
                int checkedLines = 0;
                foreach (bool s in guard.skip)
                    if (!s)
                        checkedLines++;
                PerformanceLogger.Event("страховка", "{0}: снимок — абзацев {1}, сверяется {2}, отпечатков своего текста {3}",
                    what, guard.lines.Length, checkedLines, guard.recorded == null ? "нет" : guard.recorded.Count.ToString());
                return guard;
            }

            /// <summary>Заголовок раздела студента, который удаляется вместе с разделом (последний из
            /// таких); null, если такого нет. Новый раздел берёт его, чтобы заголовок остался прежним.</summary>
            public string WeakHeading => weak.Count > 0 ? GuardNorm(lines[weak[weak.Count - 1]]) : null;

            /// <summary>Вызывается до удаления start..end: byMark — свой прежний раздел по закладке,
            /// иначе раздел по заголовку; agreed — студент согласился заменить написанный текст.</summary>
            public void Deleting(int start, int end, bool byMark, bool agreed)
            {
                DeletingCore(start, end, byMark, agreed, false);
            }

            /// <summary>Вызывается до снятия пустого заголовка «Цель работы» или «Задание».</summary>
            public void DeletingEmptyLabHeading(int start, int end)
            {
                DeletingCore(start, end, false, false, true);
            }

            /// <summary>Номер абзаца в тексте до правки для номера абзаца в нынешнем тексте.</summary>
            private int Original(int index)
            {
                // Deletions are undone from the last one back: each removed marks paragraph marks
                // starting at its first paragraph, so later paragraphs moved up by that many.
                for (int k = deletions.Count - 1; k >= 0; k--)
                    if (index >= deletions[k][0])
                        index += deletions[k][1];
                return index;
            }

            /// <summary>Конец раздела с заголовком в строке head: следующая структурная строка
            /// (раздел, глава, приложение, список источников, основная часть) или конец текста.</summary>
            private int SectionEnd(int head)
            {
                for (int l = head + 1; l < lines.Length; l++)
                {
                    if (skip[l])
                        continue;
                    string line = CleanLine(lines[l]);
                    if (IsStructuralLine(line) || IsMainPartName(CleanHeading(line)))
                        return l;
                }
                return lines.Length;
            }

            /// <summary>Строка — часть рисунка: сам рисунок, его подпись или описание прямо над ним.</summary>
            private bool FigurePart(int l)
            {
                string line = CleanLine(lines[l]);
                if (IsPictureLine(line) || IsCaptionLine(line))
                    return true;
                // The description is the paragraph whose next checked paragraph is the picture.
                for (int next = l + 1; next < lines.Length; next++)
                {
                    if (skip[next])
                        continue;
                    return IsPictureLine(CleanLine(lines[next]));
                }
                return false;
            }

            /// <summary>Отмечает абзацы, лежащие в оглавлениях документа (по нынешнему тексту).</summary>
            private static void MarkContents(object doc, bool[] ignored)
            {
                object tocs = Com.Get(doc, "TablesOfContents");
                for (int i = 1, n = Com.GetInt(tocs, "Count"); i <= n; i++)
                {
                    object range = Com.Get(Com.Call(tocs, "Item", i), "Range");
                    int first = CountMarks(Com.GetString(Com.Call(doc, "Range", 0, Com.GetInt(range, "Start")), "Text"));
                    string text = Com.GetString(range, "Text") ?? "";
                    // As in DeletingCore, a range not ending in a paragraph mark also covers the
                    // paragraph it ends in.
                    int count = text.EndsWith("\r") ? CountMarks(text) : CountMarks(text) + 1;
                    for (int l = first; l < first + count && l < ignored.Length; l++)
                        ignored[l] = true;
                }
            }
        }

        /// <summary>Отказ страховки: правка изменила бы текст студента. Сообщение — причина для пользователя.</summary>
        private sealed class TextGuardException : Exception
        {
            public TextGuardException(string verdict) : base(verdict)
            {
            }
        }

        // ===== СПИСОК ЛИТЕРАТУРЫ: РАЗБОР =====

        /// <summary>Разбор документа для списка литературы: имеющийся раздел, номера записей,
        /// места ссылок и план, который показывается до вставки.</summary>
        private sealed class BibliographyWork
        {
            /// <summary>Имеющийся раздел списка; null — раздел будет создан.</summary>
            public BibliographySection Section;
            /// <summary>Номер каждой записи в списке.</summary>
            public int[] Number;
            /// <summary>Запись уже есть в списке или повторяет одну из новых.</summary>
            public bool[] Duplicate;
            /// <summary>Новые записи в порядке вставки.</summary>
            public readonly List<int> NewOrder = new List<int>();
            /// <summary>Абзацы для ссылок, по порядку в документе.</summary>
            public readonly List<CitationSpot> Spots = new List<CitationSpot>();
            /// <summary>Ссылки, для которых абзац не найден.</summary>
            public int Missed;
            /// <summary>Первый заголовок приложения: новый раздел встаёт перед ним.</summary>
            public object Appendix;
            public readonly BibliographyPlan Plan = new BibliographyPlan();
        }

        /// <summary>Раздел списка литературы, найденный в документе.</summary>
        private sealed class BibliographySection
        {
            public object Heading;
            public string HeadingText;
            /// <summary>Начало заголовка.</summary>
            public int Start;
            /// <summary>Конец последней записи (без записей — конец заголовка).</summary>
            public int End;
            public int Count;
            public int LastNumber;
            /// <summary>Записи нумерует список Word, а не набранные номера.</summary>
            public bool AutoNumbered;
            /// <summary>Знак после набранного номера: «.» или «)».</summary>
            public string Delimiter = ".";
            public object LastEntry;
            /// <summary>Ключи записей (BibliographyEntryKey и BibliographyLooseKey) и их номера.</summary>
            public readonly Dictionary<string, int> Keys = new Dictionary<string, int>();
        }

        /// <summary>Абзац, в который встают ссылки, и записи, на которые он ссылается.</summary>
        private sealed class CitationSpot
        {
            public object Paragraph;
            public int Start;
            public readonly List<int> Entries = new List<int>();
        }

        /// <summary>Абзац может принять ссылку [N]: он после титула, вне самого списка, оглавления и таблиц,
        /// не заголовок, не рисунок и не подпись, и в нём есть текст.</summary>
        private static bool CitationCandidate(object paragraph, string text, int protectedEnd, BibliographySection section)
        {
            int start = Com.GetInt(paragraph, "Start");
            if (start < protectedEnd)
                return false;
            if (section != null && start >= section.Start && start < section.End)
                return false;
            string line = CleanLine(text);
            if (line.Length == 0 || IsPictureLine(line) || IsCaptionLine(line) || IsContentsTextLine(text))
                return false;
            int level = OutlineOf(paragraph);
            if (level >= 1 && level <= 9)
                return false;
            return !InTable(paragraph) && !InsideTableOfContents(Com.Get(paragraph, "Document"), paragraph);
        }
    }
}
