using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using WindowCapture.App;
using WindowCapture.UI;

namespace WindowCapture.Integration
{
    public static partial class WordIntegration
    {
        /// <summary>
        /// Раздел документа, к которому относится рисунок быстрой вставки и замечания модели:
        /// заголовок и текст под ним до следующего заголовка того же или старшего уровня.
        /// </summary>
        public sealed class HeadingScope
        {
            public object Document;
            /// <summary>Заголовок, как он набран в документе; у ненайденного — искомое название.</summary>
            public string Title;
            /// <summary>Ключ заголовка (<see cref="HeadingKeyOf"/>), по нему раздел находится снова.</summary>
            public string Key;
            public bool Found;
            /// <summary>Чем найден: «этап», «закладка», «задание», «ответ модели», «номер этапа».</summary>
            public string Source;
            public int HeadingStart = -1;
            /// <summary>Конец текста последнего непустого абзаца раздела (перед знаком абзаца).</summary>
            public int End = -1;
            /// <summary>Текст раздела с заголовком (до 4000 знаков); null, когда раздел не найден.</summary>
            public string Context;
        }

        /// <summary>Абзац основного текста при разборе заголовков.</summary>
        private sealed class ScopeParagraph
        {
            public string Text;
            public int Start, End;
            /// <summary>0 — обычный абзац, иначе уровень заголовка.</summary>
            public int Level;
        }

        private static HeadingScope appliedScope;
        private static readonly Dictionary<string, string> subtaskHeadings = new Dictionary<string, string>();
        private static readonly Regex TaskOrdinalHeading = new Regex(
            @"^(?:(?:задани[ея]|этап|шаг|пункт|часть|упражнени[ея])\s*№?\s*(?<n>\d{1,3})\b|(?<n>\d{1,3})\s*[.)]\s+\p{L})",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Место рисунка, как его выбирает <see cref="InsertImageWithCaption"/>: позиция курсора
        /// (иначе -1); без неё — свободное место перед выводом по его закладке
        /// (<paramref name="freeParagraph"/>, начало закладки — <paramref name="headStart"/>),
        /// а когда вывода по закладке нет — перед заголовком вывода, найденным по тексту
        /// (<paramref name="beforeHeading"/>); ничего из этого — конец документа. Документ не меняется.
        /// </summary>
        private static int PicturePlace(object doc, object selection, out int freeParagraph,
            out int headStart, out int secondStart, out bool beforeHeading)
        {
            freeParagraph = headStart = secondStart = -1;
            beforeHeading = false;
            int cursor = CursorInsertionPoint(doc, selection);
            if (cursor >= 0) return cursor;
            freeParagraph = PlaceBeforeConclusion(doc, out headStart, out secondStart);
            if (freeParagraph <= 0 && headStart < 0)
            {
                freeParagraph = PlaceBeforeConclusionHeading(doc, selection);
                beforeHeading = freeParagraph > 0;
            }
            return -1;
        }

        /// <summary>
        /// Конец текста, о котором рисунок: то, что стоит перед его местом (<see cref="PicturePlace"/>).
        /// Курсор внутри абзаца — рисунок встаёт за этим абзацем, и абзац читается целиком.
        /// </summary>
        private static int PictureContextEnd(object doc)
        {
            int free, head, second;
            bool beforeHeading;
            int at = PicturePlace(doc, null, out free, out head, out second, out beforeHeading);
            if (at >= 0)
            {
                object para = Com.Get(Com.Call(Com.Get(Com.Call(doc, "Range", at, at), "Paragraphs"), "Item", 1), "Range");
                int paraStart = Com.GetInt(para, "Start");
                return at == paraStart ? paraStart : Com.GetInt(para, "End");
            }
            return free > 0 ? free : DocumentTextEnd(doc);
        }

        /// <summary>
        /// Ход работы для запроса описания: заголовки до места, куда встанет рисунок, подписи
        /// последних <paramref name="pictures"/> рисунков с абзацем перед каждым и последние
        /// абзацы перед этим местом, в порядке документа. null, когда документ не выбран или
        /// текста нет.
        /// </summary>
        public static string GetRecentContext(int pictures)
        {
            object doc = selectedDocument == null ? null : selectedDocument.DocumentObject;
            if (doc == null) return null;
            string text;
            using (PerformanceLogger.Time("вставка", "ход работы из документа"))
            {
                int end = DocumentTextEnd(doc);
                // The same place InsertImageWithCaption will choose: the cursor, before the
                // conclusion, or the end.
                try { end = Math.Min(end, PictureContextEnd(doc)); }
                catch (Exception ex) { PerformanceLogger.Event("вставка", "место рисунка для хода работы не найдено ({0}) — беру весь текст", Short(ex)); }
                PerformanceLogger.Event("вставка", "ход работы — текст до позиции {0}", end);
                text = Com.GetString(Com.Call(doc, "Range", 0, end), "Text");
            }
            if (string.IsNullOrWhiteSpace(text)) return null;
            string[] raw = text.Split('\r');
            var lines = new List<string>();
            foreach (string r in raw)
            {
                string line = CleanLine(r);
                if (line.Length > 0 && !IsPictureLine(line) && !IsContentsTextLine(line)) lines.Add(line);
            }
            var keep = new bool[lines.Count];
            int captions = 0, body = 0;
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                string line = lines[i];
                if (IsCaptionLine(line))
                {
                    // A caption brings the description written before its picture.
                    if (captions++ < pictures) { keep[i] = true; if (i > 0 && !IsCaptionLine(lines[i - 1])) keep[i - 1] = true; }
                }
                else if (line.Length <= 120 && LooksLikeHeadingLine(line)) keep[i] = true;
                else if (body++ < 2) keep[i] = true;
            }
            var sb = new StringBuilder();
            for (int i = 0; i < lines.Count; i++)
                if (keep[i]) sb.Append(Clip(lines[i], 400)).Append('\n');
            string context = sb.ToString().Trim();
            // The newest part is kept when the context grows past 3000 characters.
            if (context.Length > 3000) context = context.Substring(context.Length - 3000);
            return context.Length == 0 ? null : context;
        }

        /// <summary>
        /// Названия разделов, на которые указывает ответ модели: текст в кавычках после «раздел»,
        /// «глава», «пункт», «задание», «подраздел», и упомянутые задания с номером
        /// («задание 3»). Без повторов, в порядке появления.
        /// </summary>
        public static List<string> HeadingTitleCandidates(string aiText)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(aiText)) return list;
            foreach (Match m in Regex.Matches(aiText,
                @"(?:подраздел|раздел|глав|пункт|задани|параграф)\w*\s+(?:№\s*)?(?:\d+(?:\.\d+)*\s*)?[«""“](?<t>[^»""”]{2,120})[»""”]",
                RegexOptions.IgnoreCase))
                AddCandidate(list, m.Groups["t"].Value);
            foreach (Match m in Regex.Matches(aiText, @"\b(?<t>(?:задани[ея]|этап|упражнени[ея])\s*№?\s*\d{1,3})\b", RegexOptions.IgnoreCase))
                AddCandidate(list, Regex.Replace(m.Groups["t"].Value, @"\s*№?\s*(\d+)$", " $1"));
            return list;
        }

        /// <summary>
        /// Как ещё может называться в документе заголовок этапа задания: место («Задание 2»)
        /// с названием через точку или тире, само название, место отдельно и название без
        /// номера в начале.
        /// </summary>
        public static List<string> HeadingAliasCandidates(string usedTitleName, string usedTitleLocation)
        {
            var list = new List<string>();
            string name = Regex.Replace(usedTitleName ?? "", @"\s+", " ").Trim().TrimEnd('.', ':');
            string place = Regex.Replace(usedTitleLocation ?? "", @"\s+", " ").Trim().TrimEnd('.', ':');
            if (place.Length > 0 && name.Length > 0)
            {
                AddCandidate(list, place + ". " + name);
                AddCandidate(list, place + " – " + name);
            }
            AddCandidate(list, name);
            AddCandidate(list, place);
            AddCandidate(list, Regex.Replace(name, @"^\d+(?:\.\d+)*[.)]?\s*", ""));
            return list;
        }

        private static void AddCandidate(List<string> list, string value)
        {
            string v = Regex.Replace(value ?? "", @"\s+", " ").Trim();
            if (v.Length < 2) return;
            foreach (string have in list) if (string.Equals(HeadingKeyOf(have), HeadingKeyOf(v), StringComparison.Ordinal)) return;
            list.Add(v);
        }

        /// <summary>
        /// Находит раздел для действий модели. Порядок: заголовок, уже закреплённый за этапом
        /// задания; заголовок закладки выбора документа; названия этапа и названия из ответа
        /// модели (этап, выведенный из остатка задания, уступает ответу модели); заголовок
        /// «Задание N» по номеру этапа. Отдельный заголовок этапа (<paramref name="subtaskIsStandaloneHeading"/>)
        /// заканчивается на любом следующем заголовке. Ненайденный раздел возвращается с
        /// Found = false и названием первого кандидата.
        /// </summary>
        public static HeadingScope ResolveHeadingScopeForAction(object documentObject, string headingKey,
            string subtaskHeadingScopeKey, bool subtaskHeadingAssigned, bool subtaskAssignmentFromRemainder,
            bool subtaskIsStandaloneHeading, string assignmentUsedTitleName, string assignmentUsedTitleLocation,
            string subtaskAssignmentId, int subtaskTitleOrdinal, List<string> titleCandidates, List<string> aliasCandidates)
        {
            var tries = new List<KeyValuePair<string, List<string>>>();
            if (subtaskHeadingAssigned && !string.IsNullOrEmpty(subtaskHeadingScopeKey))
                tries.Add(new KeyValuePair<string, List<string>>("этап", new List<string> { subtaskHeadingScopeKey }));
            if (!string.IsNullOrEmpty(headingKey))
                tries.Add(new KeyValuePair<string, List<string>>("закладка", new List<string> { headingKey }));
            var aliases = new KeyValuePair<string, List<string>>("задание", aliasCandidates ?? new List<string>());
            var titles = new KeyValuePair<string, List<string>>("ответ модели", titleCandidates ?? new List<string>());
            if (subtaskAssignmentFromRemainder) { tries.Add(titles); tries.Add(aliases); }
            else { tries.Add(aliases); tries.Add(titles); }

            HeadingScope scope = null;
            try
            {
                List<ScopeParagraph> paragraphs = ScopeParagraphs(documentObject);
                foreach (var t in tries)
                {
                    scope = FindScope(documentObject, paragraphs, t.Value, subtaskIsStandaloneHeading);
                    if (scope != null) { scope.Source = t.Key; break; }
                }
                if (scope == null && subtaskTitleOrdinal > 0)
                {
                    for (int i = 0; i < paragraphs.Count && scope == null; i++)
                    {
                        if (paragraphs[i].Level == 0) continue;
                        Match m = TaskOrdinalHeading.Match(CleanLine(paragraphs[i].Text));
                        if (m.Success && int.Parse(m.Groups["n"].Value) == subtaskTitleOrdinal)
                        {
                            scope = ScopeAt(documentObject, paragraphs, i, subtaskIsStandaloneHeading);
                            scope.Source = "номер этапа";
                        }
                    }
                }
            }
            catch (Exception ex) { PerformanceLogger.Error("разметка", "поиск раздела", ex); }
            if (scope == null)
            {
                string wanted = null;
                foreach (var t in tries) if (wanted == null && t.Value.Count > 0) wanted = t.Value[0];
                scope = new HeadingScope { Document = documentObject, Title = wanted, Key = HeadingKeyOf(wanted), Found = false };
            }
            PerformanceLogger.Event("разметка", "раздел для действий: {0}{1}{2}",
                scope.Found ? "«" + Clip(scope.Title, 60) + "» (" + scope.Source + ")" : "не найден",
                string.IsNullOrEmpty(subtaskAssignmentId) ? "" : ", задание " + Clip(subtaskAssignmentId, 40),
                subtaskTitleOrdinal > 0 ? ", этап " + subtaskTitleOrdinal : "");
            return scope;
        }

        /// <summary>
        /// Ставит курсор документа в конец найденного раздела: туда лягут абзацы замечаний и,
        /// следом за ними, рисунок (вставка берёт место у курсора). Ненайденный раздел курсор
        /// не трогает.
        /// </summary>
        public static void ApplyHeadingScope(HeadingScope observationHeading)
        {
            if (observationHeading == null || !observationHeading.Found || observationHeading.Document == null) return;
            object doc = observationHeading.Document;
            Com.Call(doc, "Activate");
            Com.Call(Com.Call(doc, "Range", observationHeading.End, observationHeading.End), "Select");
            appliedScope = observationHeading;
            PerformanceLogger.Event("разметка", "курсор в конце раздела «{0}»", Clip(observationHeading.Title, 60));
        }

        /// <summary>
        /// Запоминает, под каким заголовком лёг рисунок этапа задания, чтобы следующие рисунки
        /// этого этапа шли туда же (MatchSelection.SubtaskHeadingScopeKey). Заголовок — раздел,
        /// выбранный для действий модели, иначе ближайший заголовок перед курсором выбранного
        /// документа. Без этапа задания ничего не запоминается.
        /// </summary>
        public static void RememberInsertedSubtask(MatchSelection selection, string aiText)
        {
            if (selection == null || string.IsNullOrEmpty(selection.SubtaskState)) return;
            string key = null;
            try
            {
                object doc = selectedDocument == null ? null : selectedDocument.DocumentObject;
                if (appliedScope != null && appliedScope.Found && ReferenceEquals(appliedScope.Document, doc)) key = appliedScope.Key;
                else if (doc != null)
                {
                    int at = Com.GetInt(Com.Get(Com.Get(doc, "ActiveWindow"), "Selection"), "End");
                    foreach (ScopeParagraph p in ScopeParagraphs(doc))
                    {
                        if (p.Start > at) break;
                        if (p.Level > 0) key = HeadingKeyOf(p.Text);
                    }
                }
            }
            catch (Exception ex) { PerformanceLogger.Event("разметка", "заголовок этапа не прочитан: {0}", ex.Message); }
            appliedScope = null;
            if (string.IsNullOrEmpty(key)) return;
            lock (subtaskHeadings) subtaskHeadings[selection.SubtaskState] = key;
            PerformanceLogger.Event("разметка", "этап {0}: рисунок «{1}» под заголовком «{2}»",
                selection.SubtaskState, Clip(aiText, 50), key);
        }

        /// <summary>Заголовок, за которым закреплён этап задания; null, если рисунков этапа ещё не было.</summary>
        internal static string SubtaskHeadingKey(string subtaskState)
        {
            if (string.IsNullOrEmpty(subtaskState)) return null;
            string key;
            lock (subtaskHeadings) return subtaskHeadings.TryGetValue(subtaskState, out key) ? key : null;
        }

        /// <summary>Ключ сравнения заголовков: без номера в начале, строчными, «ё» как «е», без знаков.</summary>
        internal static string HeadingKeyOf(string title)
        {
            if (string.IsNullOrEmpty(title)) return null;
            string t = CleanLine(title).ToLowerInvariant().Replace('ё', 'е');
            t = Regex.Replace(t, @"^\s*(?:\d+(?:\.\d+)*[.)]?\s+)", "");
            t = Regex.Replace(t, @"[^\p{L}\p{Nd}]+", " ").Trim();
            return t.Length == 0 ? null : t;
        }

        /// <summary>Раздел по первому совпавшему названию; null, когда ни одно не нашлось.</summary>
        internal static HeadingScope FindHeadingScope(object doc, IList<string> titles)
        {
            return FindScope(doc, ScopeParagraphs(doc), titles, false);
        }

        /// <summary>
        /// Добавляет абзац (или заголовок раздела) после абзаца у курсора и ставит курсор в его
        /// конец. Курсор должен стоять в основном тексте документа там, где программа вставляет
        /// рисунки, или в конце текста; иначе абзац не добавляется и <paramref name="why"/> говорит
        /// почему.
        /// </summary>
        internal static bool AddParagraphAtCursor(object doc, string text, bool heading, out string why)
        {
            why = null;
            if (doc == null || string.IsNullOrWhiteSpace(text)) { why = "нет текста"; return false; }
            try
            {
                Com.Call(doc, "Activate");
                object sel = Com.Get(Com.Get(doc, "ActiveWindow"), "Selection");
                int at = Com.GetInt(sel, "End");
                if (CursorInsertionPoint(doc, sel) < 0 && !(at >= DocumentTextEnd(doc) && InMainStory(sel, "абзац разметки")))
                {
                    why = "курсор не в основном тексте";
                    return false;
                }
                object para = Com.Call(Com.Get(Com.Call(doc, "Range", at, at), "Paragraphs"), "Item", 1);
                int paraEnd = Com.GetInt(Com.Get(para, "Range"), "End") - 1;
                object place = Com.Call(doc, "Range", paraEnd, paraEnd);
                Com.Call(place, "InsertAfter", "\r" + text.Trim());
                object added = Com.Call(doc, "Range", paraEnd + 1, Com.GetInt(place, "End"));
                if (heading) StyleGeneratedHeading(added); else StyleGeneratedBody(added);
                int end = Com.GetInt(added, "End");
                Com.Call(Com.Call(doc, "Range", end, end), "Select");
                return true;
            }
            catch (Exception ex)
            {
                Log("AddParagraphAtCursor: " + ex.Message);
                why = IsDisconnected(ex) ? "связь с Word потеряна" : ex.Message;
                return false;
            }
        }

        /// <summary>Абзацы документа с уровнями заголовков (не больше 5000).</summary>
        private static List<ScopeParagraph> ScopeParagraphs(object doc)
        {
            var list = new List<ScopeParagraph>();
            if (doc == null) return list;
            int titleEnd = 0;
            try { titleEnd = TitleZoneEnd(doc); } catch { }
            object p = Com.Get(Com.Get(doc, "Paragraphs"), "First");
            for (int i = 0; p != null && i < 5000; i++)
            {
                object r = Com.Get(p, "Range");
                var item = new ScopeParagraph { Text = Com.GetString(r, "Text"), Start = Com.GetInt(r, "Start"), End = Com.GetInt(r, "End") };
                string line = CleanLine(item.Text);
                // Title page lines, contents lines, captions and pictures never open a section.
                if (item.Start >= titleEnd && line.Length > 0 && line.Length <= 180 && !IsPictureLine(line) && !IsCaptionLine(line)
                    && !IsContentsTextLine(item.Text))
                {
                    int outline = OutlineOf(r);
                    if (outline >= 1 && outline <= 9) item.Level = outline;
                    else if (LooksLikeHeadingLine(line))
                    {
                        Match n = Regex.Match(line, @"^(\d+(?:\.\d+)*)[.)]?\s");
                        item.Level = n.Success ? n.Groups[1].Value.Split('.').Length : (IsTopLevelHeading(p, r) ? 1 : 2);
                    }
                    // Lines of a contents field repeat the headings and must not be taken for them.
                    if (item.Level > 0 && InsideTableOfContents(doc, r)) item.Level = 0;
                }
                list.Add(item);
                p = Com.Call(p, "Next", 1);
            }
            return list;
        }

        /// <summary>
        /// Лучший заголовок для списка названий: точное совпадение ключа, затем заголовок,
        /// содержащий название, затем название, содержащее заголовок. Названия проверяются по
        /// порядку, первое нашедшееся решает.
        /// </summary>
        private static HeadingScope FindScope(object doc, List<ScopeParagraph> paragraphs, IList<string> titles, bool standalone)
        {
            if (titles == null) return null;
            foreach (string title in titles)
            {
                string want = HeadingKeyOf(title);
                if (want == null) continue;
                int best = -1, bestRank = 0;
                for (int i = 0; i < paragraphs.Count; i++)
                {
                    if (paragraphs[i].Level == 0) continue;
                    string have = HeadingKeyOf(paragraphs[i].Text);
                    if (have == null) continue;
                    int rank = have == want ? 3
                        : want.Length >= 4 && (" " + have + " ").Contains(" " + want + " ") ? 2
                        : have.Length >= 6 && (" " + want + " ").Contains(" " + have + " ") ? 1 : 0;
                    if (rank > bestRank) { best = i; bestRank = rank; }
                }
                if (best >= 0) return ScopeAt(doc, paragraphs, best, standalone);
            }
            return null;
        }

        private static HeadingScope ScopeAt(object doc, List<ScopeParagraph> paragraphs, int heading, bool standalone)
        {
            ScopeParagraph head = paragraphs[heading];
            int last = heading;
            var text = new StringBuilder(CleanLine(head.Text));
            for (int i = heading + 1; i < paragraphs.Count; i++)
            {
                ScopeParagraph p = paragraphs[i];
                if (p.Level > 0 && (standalone || p.Level <= head.Level)) break;
                string line = CleanLine(p.Text);
                if (line.Length == 0) continue;
                last = i;
                if (text.Length < 4000) text.Append('\n').Append(line);
            }
            string context = text.ToString();
            return new HeadingScope
            {
                Document = doc, Title = CleanLine(head.Text), Key = HeadingKeyOf(head.Text), Found = true,
                HeadingStart = head.Start, End = Math.Max(paragraphs[last].Start, paragraphs[last].End - 1),
                Context = context.Length > 4000 ? context.Substring(0, 4000) : context
            };
        }
    }
}
