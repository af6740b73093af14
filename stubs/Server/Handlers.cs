// Plain stand-in for the product's server: not the real service and no model behind it. Each
// endpoint that ServerBackend calls computes its answer from the request itself (the text's headings and
// sentences, the measures written in it, the picture's size and tone), never from canned answers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ServerStandIn
{
    /// <summary>The request cannot be answered from what it carries (answered 422 with the code).</summary>
    public sealed class Refusal : Exception
    {
        public readonly string Code;
        public Refusal(string code, string message) : base(message) { Code = code; }
    }

    /// <summary>One handler per endpoint; each takes the parsed request and gives the answer's members.</summary>
    public static class Handlers
    {
        public static readonly Dictionary<string, Func<Dictionary<string, object>, Obj>> Table =
            new Dictionary<string, Func<Dictionary<string, object>, Obj>>
            {
                { "/v1/describe", Describe }, { "/v1/rephrase", Rephrase }, { "/v1/template", Template },
                { "/v1/assignment", Assignment }, { "/v1/assignment-check", AssignmentCheck },
                { "/v1/title-template", TitleTemplate }, { "/v1/review", Review }, { "/v1/fix", Fix },
                { "/v1/section", Section }, { "/v1/defense", Defense }, { "/v1/bibliography", Bibliography },
                { "/v1/work-type", WorkType }, { "/v1/presentation", Presentation }
            };

        private const RegexOptions I = Text.I;
        private static Obj Pair(string a, object x, string b, object y) { return new Obj { { a, x }, { b, y } }; }

        // ------------------------------------------------------------------ describe, rephrase

        /// <summary>Description and caption from the picture's size and tone, the marks and the text before it.</summary>
        public static Obj Describe(Dictionary<string, object> r)
        {
            Text.Picture p = Text.Measure(r.S("image"));
            if (p == null) throw new Refusal("bad_image", "Снимок не читается как изображение.");
            Doc context = Doc.Read(r.S("context"));
            string where = context.Headings.Count > 0 ? Text.HeadingName(context.Headings.Last()) : context.Topic;
            if (where != null && where == where.ToUpperInvariant()) where = Text.Upper(where.ToLowerInvariant());
            List<string> marks = r.Strings("marks").Select(Text.NoStop).Where(m => m.Length > 0).ToList();
            Text.Picture detail = Text.Measure(r.S("detail"));
            string size = p.Width + "×" + p.Height;
            string filling = p.Contrast < 8 ? "почти однотонный" : p.Contrast < 40 ? "со спокойным содержимым" : "с насыщенным содержимым";
            string avoid = r.S("avoid") ?? "";
            string[] openings =
            {
                "На рисунке показан " + p.Orientation + " снимок экрана размером " + size + " пикселей в " + p.Tone + " оформлении, " + filling + ".",
                "Снимок экрана " + size + " пикселей (" + p.Orientation + ") выполнен в " + p.Tone + " оформлении, " + filling + "."
            };
            var parts = new List<string> { openings.FirstOrDefault(o => !avoid.Contains(o)) ?? openings[1] };
            if (where != null) parts.Add("Он относится к разделу «" + where + "».");
            if (marks.Count > 0) parts.Add("Отмечены: " + Text.List(marks) + ".");
            else if (r.B("marked")) parts.Add("Нужное место на снимке обведено.");
            if (detail != null) parts.Add("Отдельно приложен увеличенный фрагмент " + detail.Width + "×" + detail.Height + " пикселей.");
            string last = context.Sentences.LastOrDefault();
            if (last != null) parts.Add("Снимок продолжает текст: «" + Text.Clip(Text.NoStop(last), 160) + "».");
            string caption = marks.Count > 0 ? Text.Upper(marks[0]) + " на снимке экрана"
                : where != null ? "Снимок экрана к разделу «" + where + "»" : "Снимок экрана " + size;
            return Pair("description", string.Join(" ", parts), "caption", Text.NoStop(caption));
        }

        private static readonly string[][] Synonyms =
        {
            new[] { "показан", "изображён" }, new[] { "показана", "изображена" }, new[] { "показано", "изображено" },
            new[] { "показаны", "изображены" }, new[] { "представлен", "приведён" }, new[] { "представлена", "приведена" },
            new[] { "представлено", "приведено" }, new[] { "представлены", "приведены" }, new[] { "содержит", "включает" },
            new[] { "отображается", "выводится" }, new[] { "используется", "применяется" }, new[] { "видно", "заметно" },
            new[] { "результат", "итог" }, new[] { "выбран", "выделен" }, new[] { "открыт", "запущен" },
            new[] { "снимок", "скриншот" }, new[] { "нажать", "щёлкнуть" }
        };

        /// <summary>Each text said otherwise: words swapped for their pairs, else sentences reordered.</summary>
        public static Obj Rephrase(Dictionary<string, object> r)
        {
            var result = new List<string>();
            foreach (string s in r.Strings("texts"))
            {
                string t = Regex.Replace(s, @"\p{L}+", m =>
                {
                    string w = m.Value.ToLowerInvariant();
                    string[] pair = Synonyms.FirstOrDefault(x => x[0] == w || x[1] == w);
                    if (pair == null) return m.Value;
                    string other = pair[0] == w ? pair[1] : pair[0];
                    return char.IsUpper(m.Value[0]) ? Text.Upper(other) : other;
                });
                if (t == s)
                {
                    List<string> sentences = Text.Sentences(s);
                    t = sentences.Count > 1 ? string.Join(" ", Enumerable.Reverse(sentences))
                        : Regex.IsMatch(s.Trim(), @"[.!?]$") ? "Здесь " + Text.Lower(s.Trim()) : "Фрагмент: " + Text.Lower(s.Trim());
                }
                result.Add(t);
            }
            return new Obj { { "texts", result } };
        }

        // ------------------------------------------------------------------ template

        private static double? Number(string text, string pattern, double scale = 1)
        {
            Match m = Regex.Match(text, pattern, I);
            if (!m.Success) return null;
            double v = double.Parse(m.Groups["n"].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
            return m.Groups["u"].Success && m.Groups["u"].Value.StartsWith("с", StringComparison.OrdinalIgnoreCase) ? v * scale : v;
        }

        /// <summary>A FormatTemplate from the measures the guidelines write out (font, sizes, margins, captions...).</summary>
        public static Obj Template(Dictionary<string, object> r)
        {
            string text = (r.S("text") ?? "") + "\n" + Text.PdfText(r.S("pdf"));
            string flat = Regex.Replace(text, @"\s+", " ");
            const string N = @"(?<n>\d{1,2}(?:[.,]\d{1,2})?)";
            var t = new Obj();
            int counted = 0;
            Action<string, object, bool> put = (key, value, count) => { if (value == null) return; t.Add(key, value); if (count) counted++; };
            Match font = Regex.Match(flat, @"Times New Roman|Arial|Calibri|Courier New|PT Serif|PT Sans|Verdana|Georgia|Tahoma", I);
            put("font", font.Success ? font.Value : null, true);
            put("body_size_pt", Number(flat, @"(?:кегл\w*|размер\w*\s+шрифта|шрифт\w*)[^.;\d]{0,40}?" + N + @"\s*(?:пт|pt|пунктов)?(?!\s*(?:мм|см))"), true);
            put("caption_size_pt", Number(flat, @"подпис\w*[^.;\d]{0,60}?" + N + @"\s*(?:пт|pt)"), true);
            double? spacing = Number(flat, @"интервал\w*[^.;\d]{0,20}?" + N + @"(?!\s*(?:мм|см|пт|pt))");
            if (spacing == null) spacing = Regex.IsMatch(flat, @"полуторн\w*\s+интервал", I) ? 1.5 : Regex.IsMatch(flat, @"одинарн\w*\s+интервал", I) ? 1.0 : Regex.IsMatch(flat, @"двойн\w*\s+интервал", I) ? (double?)2 : null;
            put("line_spacing", spacing, true);
            double? indent = Number(flat, @"отступ\w*[^.;\d]{0,30}?" + N + @"\s*(?<u>см|мм)", 1);
            if (indent != null && Regex.IsMatch(flat, @"отступ\w*[^.;\d]{0,30}?\d{1,2}(?:[.,]\d{1,2})?\s*мм", I)) indent /= 10;
            put("first_line_indent_cm", indent, true);
            foreach (var side in new[] { new[] { "лев", "margin_left_mm" }, new[] { "прав", "margin_right_mm" }, new[] { "верхн", "margin_top_mm" }, new[] { "нижн", "margin_bottom_mm" } })
                put(side[1], Number(flat, side[0] + @"\w*\s*(?:пол\w*)?\s*[-–—:]?\s*(?:—\s*)?" + N + @"\s*(?<u>мм|см)", 10), true);
            put("heading_size_pt", Number(flat, @"заголов\w*[^.;\d]{0,60}?" + N + @"\s*(?:пт|pt)"), true);
            put("heading_bold", Regex.IsMatch(flat, @"заголов\w*[^.]{0,80}?(полужирн|жирн)", I) ? (object)true : null, true);
            put("heading_new_page", Regex.IsMatch(flat, @"(?:раздел|глав|заголов)\w*[^.]{0,80}?с\s+новой\s+страниц", I) ? (object)true : null, true);
            put("heading_numbered", Regex.IsMatch(flat, @"(?:раздел|глав|заголов)\w*[^.]{0,60}?(нумеру|арабск\w*\s+цифр)", I) ? (object)true : null, true);
            Match fig = Regex.Match(flat, @"Рисунок\s+\d+(?:\.\d+)?\s*(?<d>[–—-])\s*\S", I);
            if (fig.Success)
            {
                put("figure_caption", "Рисунок {N} " + fig.Groups["d"].Value + " {название}", true);
                put("figure_caption_position", Regex.IsMatch(flat, @"под\s+рисунк", I) ? "below" : Regex.IsMatch(flat, @"над\s+рисунк", I) ? "above" : null, false);
                put("figure_caption_align", Regex.IsMatch(flat, @"рисун\w*[^.]{0,80}?по\s+центру|по\s+центру[^.]{0,80}?рисун", I) ? "center" : null, false);
            }
            Match table = Regex.Match(flat, @"Таблица\s+\d+(?:\.\d+)?\s*(?<d>[–—-])\s*\S", I);
            if (table.Success)
            {
                put("table_caption", "Таблица {N} " + table.Groups["d"].Value + " {название}", true);
                put("table_caption_position", Regex.IsMatch(flat, @"над\s+таблиц", I) ? "above" : Regex.IsMatch(flat, @"под\s+таблиц", I) ? "below" : null, false);
            }
            Match pages = Regex.Match(flat, @"(?:номер\w*|нумерац\w*)\s+страниц[^.]*", I);
            if (pages.Success)
            {
                put("page_numbers", true, true);
                string v = Regex.IsMatch(pages.Value, "внизу|нижн", I) ? "bottom" : Regex.IsMatch(pages.Value, "вверху|верхн", I) ? "top" : null;
                string h = Regex.IsMatch(pages.Value, "центр|середин", I) ? "center" : Regex.IsMatch(pages.Value, "справа|прав", I) ? "right" : null;
                put("page_number_position", v != null || h != null ? string.Join("-", new[] { v, h }.Where(x => x != null)) : null, true);
            }
            put("first_page_numbered", Regex.IsMatch(flat, @"титульн\w*\s+лист[^.]{0,80}?не\s+(?:нумеру|ставит|проставля)|номер[^.]{0,40}?на\s+титульн\w*\s+лист\w*\s+не\s+ставит", I) ? (object)false : null, true);
            Match min = Regex.Match(flat, @"(?:не\s+менее|минимум|от)\s+(?<n>\d{1,3})\s*(?:страниц|стр\.|листов|с\.)", I);
            put("min_pages", min.Success ? (object)int.Parse(min.Groups["n"].Value) : null, true);
            if (counted == 0) throw new Refusal("template_empty", "В тексте не нашлось ни одного требования к оформлению.");
            Match list = Regex.Match(flat, @"(?:структур\w*|состав\w*)[^:.]{0,60}:\s*(?<l>[^.]+)", I);
            t.Add("sections", list.Success ? list.Groups["l"].Value.Split(',', ';').Select(x => Text.Upper(x.Trim())).Where(x => x.Length >= 3 && x.Length <= 60).ToList() : new List<string>());
            t.Add("unnumbered_sections", new List<string>());
            t.Add("notes", Text.Sentences(flat).Where(s => Regex.IsMatch(s, @"должн|следует|необходимо|допускается", I)).Take(6).Select(s => Text.Clip(s, 200)).ToList());
            t.Add("name", Text.Clip(Text.Lines(text).FirstOrDefault() ?? "Требования", 80));
            t.Add("parsed_at", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            return new Obj { { "template", t } };
        }

        // ------------------------------------------------------------------ assignment

        /// <summary>A plan of steps from the numbered lines of the assignment (or its imperative sentences).</summary>
        public static Obj Assignment(Dictionary<string, object> r)
        {
            string text = (r.S("text") ?? "") + "\n" + Text.PdfText(r.S("pdf"));
            List<string> lines = Text.Lines(text);
            int images = r.A("images").Count;
            var items = new List<string>();
            bool questions = false;
            foreach (string line in lines)
            {
                Match m = Regex.Match(line, @"^\d{1,3}\s*[.)]\s+(?<t>.+)$");
                if (Regex.IsMatch(line, @"^(?:контрольн\w*\s+)?вопрос\w*\s*[:.]?$", I)) { questions = true; continue; }
                if (!m.Success && Text.IsHeading(line)) { questions = false; continue; }
                if (questions) continue;
                if (m.Success) items.Add(m.Groups["t"].Value);
                else if (items.Count > 0 && char.IsLower(line[0])) items[items.Count - 1] += " " + line;
            }
            if (items.Count == 0)
                items = lines.SelectMany(Text.Sentences).Where(s => Regex.IsMatch(s, @"^\p{L}+(?:ите|йте)\b", I)).ToList();
            if (items.Count == 0) throw new Refusal("assignment_empty", "В задании не нашлось ни одного пункта.");
            string title = lines.FirstOrDefault(l => Regex.IsMatch(l, @"(лабораторн|практическ|контрольн|самостоятельн|курсов)\w*\s+(работ|заняти)", I))
                ?? lines.FirstOrDefault(l => !Regex.IsMatch(l, @"^\d{1,3}\s*[.)]\s")) ?? "Задание";
            Match discipline = Regex.Match(text, @"дисциплин[аеыу]?\s*[:«""]*\s*(?<d>[^»""\r\n]{3,120})", I);
            var warnings = new List<string>();
            string goal = lines.FirstOrDefault(l => Regex.IsMatch(l, @"^цел[ьи](\s+работы)?\s*[:—–-]", I));
            if (goal != null) warnings.Add(Text.Clip(goal, 700));
            var steps = new List<Obj>();
            var referenced = new HashSet<int>();
            for (int i = 0; i < items.Count && i < 120; i++)
            {
                List<int> pictures = Regex.Matches(items[i], @"\[Иллюстрация\s+(\d+)\]").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToList();
                referenced.UnionWith(pictures);
                string instruction = Regex.Replace(Regex.Replace(items[i], @"\s*\[Иллюстрация\s+\d+\]", ""), @"\s+", " ").Trim();
                if (instruction.Length == 0) instruction = "Выполните пункт по иллюстрации " + string.Join(", ", pictures) + ".";
                string head = Text.NoStop(Regex.Split(instruction, @"[.:;(]")[0]);
                head = string.Join(" ", head.Split(' ').Take(10));
                bool shot = Regex.IsMatch(instruction, @"скриншот|снимок|снимк|экран|окн|рисун|покаж|продемонстр|результат|вывед", I);
                steps.Add(new Obj
                {
                    { "title", Text.Clip(head.Length > 0 ? head : "Пункт " + (i + 1), 150) },
                    { "instruction", Text.Clip(instruction, 6000) },
                    { "evidence", shot ? "На снимке видно выполнение пункта " + (i + 1) + ": «" + Text.Clip(head, 200) + "»"
                                       : "Самопроверка: " + Text.Lower(Text.Clip(Text.NoStop(instruction), 300)) },
                    { "source", "Пункт " + (i + 1) + " задания" + (pictures.Count > 0 ? ", иллюстрация " + string.Join(", ", pictures) : "") },
                    { "screenshot_required", shot }
                });
            }
            if (images > 0 && referenced.Count == 0) warnings.Add("Приложено иллюстраций: " + images + ", в тексте задания на них нет ссылок.");
            foreach (int n in referenced.Where(n => n > images)) warnings.Add("В тексте есть ссылка на иллюстрацию " + n + ", но её нет среди приложенных.");
            var plan = new Obj { { "title", Text.Clip(title, 200) }, { "steps", steps }, { "warnings", warnings.Take(20).ToList() } };
            if (discipline.Success) plan.Add("discipline", Text.NoStop(discipline.Groups["d"].Value));
            return new Obj { { "assignment", plan } };
        }

        /// <summary>Whether the picture can show the step's result: blank, too small, or with content.</summary>
        public static Obj AssignmentCheck(Dictionary<string, object> r)
        {
            Text.Picture p = Text.Measure(r.S("image"));
            if (p == null) throw new Refusal("bad_image", "Снимок не читается как изображение.");
            Dictionary<string, object> step = r.O("step");
            string title = Text.NoStop(step.S("title") ?? "этап");
            string size = p.Width + "×" + p.Height;
            string status, message, suggestion = "";
            if (p.Contrast < 6)
            {
                status = "incomplete";
                message = "Снимок " + size + " почти однотонный: результата этапа «" + title + "» на нём не видно.";
                suggestion = "Снимите окно, где виден итог: " + Text.Lower(step.S("evidence") ?? title);
            }
            else if (p.Width < 200 || p.Height < 120)
            {
                status = "uncertain";
                message = "Снимок " + size + " слишком мелкий, чтобы разглядеть результат этапа «" + title + "».";
                suggestion = "Снимите окно целиком, не меньше 200×120 пикселей.";
            }
            else
            {
                status = "complete";
                message = "На снимке " + size + " есть содержимое (в " + p.Tone + " оформлении, разброс яркости " + Math.Round(p.Contrast) + "); этап «" + title + "» засчитан по снимку.";
            }
            return new Obj { { "check", new Obj { { "status", status }, { "message", Text.Clip(message, 700) }, { "suggestion", Text.Clip(suggestion, 700) } } } };
        }

        // ------------------------------------------------------------------ title page

        private const string Person = @"(?<v>\p{Lu}\p{Ll}+(?:-\p{Lu}\p{Ll}+)?\s+\p{Lu}\.\s?\p{Lu}\.|\p{Lu}\.\s?\p{Lu}\.\s?\p{Lu}\p{Ll}+(?:-\p{Lu}\p{Ll}+)?|\p{Lu}\p{Ll}+\s+\p{Lu}\p{Ll}+\s+\p{Lu}\p{Ll}+(?:вич|вна|ич|ична))";

        /// <summary>The changeable lines of a title page: each field with its line and value.</summary>
        public static Obj TitleTemplate(Dictionary<string, object> r)
        {
            List<string> lines = Text.Lines(r.S("text"));
            var fields = new[]
            {
                new[] { "work_number", @"(?:№|\bN)\s*(?<v>\d[\p{L}\d.\-]*)", null, "номер работы" },
                new[] { "discipline", @"дисциплин\w*\s*[:«""]*\s*(?<v>[^»""]{3,})", null, "дисциплина" },
                new[] { "topic", @"(?:на\s+тему|^тема\w*)\s*[:«""]*\s*(?<v>[^»""]{3,})", null, "тема" },
                new[] { "student", Person, "выполнил|студент|обучающ", "студент" },
                new[] { "group", @"групп\w*\s*[:№]?\s*(?<v>[\p{L}\d][\p{L}\d._/-]{1,24})", null, "группа" },
                new[] { "teacher", Person, "проверил|принял|руководител|преподавател", "преподаватель" },
                new[] { "year", @"\b(?<v>(?:19|20)\d{2})\b", null, "год" }
            };
            var analysis = new Obj();
            var warnings = new List<string>();
            foreach (string[] f in fields)
            {
                Obj slot = null;
                for (int i = 0; i < lines.Count && slot == null; i++)
                {
                    if (f[2] != null && !Regex.IsMatch(lines[i], f[2], I)) continue;
                    // A person's name may stand on the line after its label.
                    foreach (string line in f[2] != null && i + 1 < lines.Count ? new[] { lines[i], lines[i + 1] } : new[] { lines[i] })
                    {
                        Match m = Regex.Match(line, f[1], f[0] == "student" || f[0] == "teacher" ? RegexOptions.None : I);
                        if (!m.Success) continue;
                        string v = m.Groups["v"].Value.Trim();
                        slot = Pair("line", line, "value", f[2] != null ? v : v.TrimEnd('.', ' '));
                        break;
                    }
                }
                // The year stands last on a title page (city and year), so the last one is taken.
                if (f[0] == "year")
                {
                    string last = lines.LastOrDefault(l => Regex.IsMatch(l, f[1]));
                    if (last != null) slot = Pair("line", last, "value", Regex.Match(last, f[1]).Groups["v"].Value);
                }
                analysis.Add(f[0], slot);
                if (slot == null) warnings.Add("Не найдено: " + f[3] + ".");
            }
            analysis.Add("warnings", warnings);
            return new Obj { { "analysis", analysis } };
        }

        // ------------------------------------------------------------------ review and fix

        private static List<string> Expected(string kind, Dictionary<string, object> template)
        {
            List<string> listed = template.Strings("sections");
            if (listed.Count > 0) return listed;
            return kind == "lab" ? new List<string> { "Цель работы", "Ход работы", "Вывод" }
                : kind == "report" ? new List<string> { "Введение", "Заключение" }
                : new List<string> { "Содержание", "Введение", "Заключение", "Список использованных источников" };
        }

        /// <summary>Sections present or missing, and issues from the headings and sentences of the text.</summary>
        public static Obj Review(Dictionary<string, object> r)
        {
            string text = r.S("text") ?? "";
            Doc doc = Doc.Read(text);
            if (doc.Lines.Count == 0) throw new Refusal("text_empty", "Текст документа пустой.");
            string kind = r.S("work_type") ?? Kind(text);
            var sections = new List<Obj>();
            var missing = new List<string>();
            var issues = new List<string>();
            var levels = new List<string>();
            Action<string, string> issue = (level, s) => { issues.Add(s); levels.Add(level); };
            foreach (string name in Expected(kind, r.O("template")))
            {
                string stem = name.ToLowerInvariant().Split(' ')[0];
                stem = stem.Substring(0, Math.Min(5, stem.Length));
                Part part = doc.Parts.FirstOrDefault(p => p.Heading != null && p.Name.ToLowerInvariant().StartsWith(stem));
                string found = part != null ? part.Heading : doc.Lines.FirstOrDefault(l => l.ToLowerInvariant().StartsWith(stem) && l.Contains(":"));
                bool present = found != null;
                bool contents = Regex.IsMatch(name, "^(содержание|оглавление)$", I);
                int count = part == null ? (found != null ? 1 : 0) : contents ? part.Paragraphs.Count : part.Sentences.Count;
                sections.Add(new Obj { { "name", name }, { "present", present }, { "found", present ? Text.Clip(found, 80) : null },
                    { "note", !present ? "раздел не найден" : count == 0 ? "раздел пустой" : (contents ? "строк: " : "предложений: ") + count } });
                if (!present) { missing.Add(name); issue("critical", "Нет раздела «" + name + "»."); }
                else if (count == 0) issue("major", "Раздел «" + name + "» пустой.");
            }
            if ((kind == "course" || kind == "thesis") && doc.Body.Count < 2) issue("major", "В основной части меньше двух разделов.");
            foreach (string s in doc.Sentences.Where(s => Text.Words(s) > 45).Take(3))
                issue("minor", "Слишком длинное предложение (" + Text.Words(s) + " слов), начинается с «" + string.Join(" ", s.Split(' ').Take(8)) + "».");
            foreach (Match m in Regex.Matches(text, @"(?<!\p{L})(?:\p{L}+[ \t]+)?(\p{L}+)[ \t]+\1(?!\p{L})(?:[ \t]+\p{L}+)?", I).Cast<Match>().Take(3))
                issue("minor", "Повтор слова: «" + m.Value + "».");
            List<string> figures = doc.Lines.Select(l => Text.FigureRe.Match(l)).Where(m => m.Success).Select(m => m.Groups["n"].Value).ToList();
            for (int i = 1; i < figures.Count; i++)
                if (!figures[i].Contains('.') && !figures[i - 1].Contains('.') && int.Parse(figures[i]) != int.Parse(figures[i - 1]) + 1)
                    issue("major", "Нумерация рисунков сбита: после рисунка " + figures[i - 1] + " идёт рисунок " + figures[i] + ".");
            foreach (string n in figures.Where(n => !Regex.IsMatch(text, @"(?:рис\.|рисун\w+)\s*" + Regex.Escape(n) + @"(?![\d.])(?!\s*[–—-])", I)).Take(3))
                issue("minor", "На рисунок " + n + " нет ссылки в тексте.");
            Dictionary<string, object> assignment = r.O("assignment");
            foreach (object o in assignment.A("steps"))
            {
                string title = (o as Dictionary<string, object>).S("title") ?? "";
                List<string> words = Regex.Matches(title, @"\p{L}{5,}").Cast<Match>().Select(m => m.Value.Substring(0, 5)).ToList();
                if (words.Count > 0 && words.Count(w => text.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) * 2 < words.Count)
                    issue("major", "Не видно пункта задания «" + title + "».");
            }
            int? minPages = r.O("template").I("min_pages");
            int pages = Text.Words(text) / 300 + 1;
            if (minPages != null && pages < minPages) issue("major", "Объём около " + pages + " стр., а нужно не меньше " + minPages + ".");
            bool ok = !levels.Contains("critical") && !levels.Contains("major");
            int sentences = doc.Parts.Where(p => p.Heading != null && !Regex.IsMatch(p.Name, "^(содержание|оглавление)$", I)).Sum(p => p.Sentences.Count);
            string summary = "Найдено разделов: " + (sections.Count - missing.Count) + " из " + sections.Count + "; предложений: " + sentences
                + ", рисунков: " + figures.Count + ". " + (ok ? "Серьёзных замечаний нет." : "Замечаний: " + issues.Count + ".");
            return new Obj { { "review", new Obj { { "sections", sections }, { "missing", missing }, { "issues", issues }, { "levels", levels }, { "ok", ok }, { "summary", summary } } } };
        }

        /// <summary>The text mended the way an issue asks: spaces, punctuation, doubled words, quotes, dashes.</summary>
        private static string Mend(string q, string issue)
        {
            string s = Regex.Replace(q, @"[ \t\u00A0]{2,}", " ");
            s = Regex.Replace(s, @"\s+([,.;:!?])", "$1");
            s = Regex.Replace(s, @"([,;:])(?=\p{L})", "$1 ");
            s = Regex.Replace(s, @"(?<!\p{L})(\p{L}+)(\s+\1)+(?!\p{L})", "$1", I);
            s = Regex.Replace(s, "\"([^\"]*)\"", "«$1»");
            s = Regex.Replace(s, @"(?<=\d)\s*-\s*(?=\d)", "–");
            s = Regex.Replace(s, @"(?<=\s)-(?=\s)", "—");
            if (Regex.IsMatch(issue, "заголов", I) && Regex.IsMatch(issue, "точк", I)) s = s.TrimEnd('.');
            if (Regex.IsMatch(issue, @"с\s+(?:заглавн|прописн|большой)", I)) s = Text.Upper(s);
            return s;
        }

        /// <summary>A replacement for each quoted fragment that is really in the text; the rest is skipped with why.</summary>
        public static Obj Fix(Dictionary<string, object> r)
        {
            string text = r.S("text") ?? "";
            var fixes = new List<Obj>();
            var skipped = new List<Obj>();
            foreach (string issue in r.Strings("issues"))
            {
                List<string> quotes = Text.Quotes(issue);
                List<string> inText = quotes.Where(q => text.Contains(q)).ToList();
                int before = fixes.Count;
                foreach (string q in inText)
                {
                    string replacement = Mend(q, issue);
                    if (replacement != q) fixes.Add(new Obj { { "quote", q }, { "replacement", replacement }, { "note", Text.Clip(Text.NoStop(issue), 200) } });
                }
                if (fixes.Count > before) continue;
                skipped.Add(Pair("issue", issue, "why", quotes.Count == 0 ? "В замечании нет цитаты из текста — место правки не определить."
                    : inText.Count == 0 ? "Процитированного фрагмента нет в тексте документа."
                    : "Фрагмент найден, но заменой текста это не исправить — нужна правка вручную."));
            }
            return new Obj { { "fixes", fixes }, { "skipped", skipped } };
        }

        // ------------------------------------------------------------------ section, defense, presentation

        private static List<Part> Body(Doc doc)
        {
            List<Part> body = doc.Body.Where(p => p.Sentences.Count > 0).ToList();
            if (body.Count == 0) throw new Refusal("text_without_sections", "В тексте нет разделов с текстом, на которые можно опереться.");
            return body;
        }

        /// <summary>An introduction or conclusion built on the body's headings and their first and last sentences.</summary>
        public static Obj Section(Dictionary<string, object> r)
        {
            string text = r.S("text") ?? "";
            Doc doc = Doc.Read(text);
            List<Part> body = Body(doc);
            bool lab = (r.S("work_type") ?? Kind(text)) == "lab";
            List<string> names = body.Select(p => p.Name).ToList();
            var paragraphs = new List<string>();
            if (r.S("kind") == "conclusion")
            {
                paragraphs.Add(lab ? "В ходе выполнения работы получены следующие результаты."
                    : "В работе" + (doc.Topic != null ? " по теме «" + doc.Topic + "»" : "") + " рассмотрены " + Text.List(names.Select(n => "«" + n + "»")) + ".");
                foreach (Part p in body.Take(8)) paragraphs.Add("В разделе «" + p.Name + "»: " + Text.Lower(Text.NoStop(p.Sentences.Last())) + ".");
                paragraphs.Add(lab ? "Цель работы достигнута." : "Таким образом, поставленные задачи решены, цель работы достигнута.");
            }
            else
            {
                paragraphs.Add((doc.Topic != null ? "Тема работы — «" + doc.Topic + "». " : "") + body[0].Sentences[0]);
                paragraphs.Add("Цель работы — рассмотреть " + Text.List(names.Select(n => "«" + n + "»")) + ".");
                paragraphs.Add("Для достижения цели решаются задачи:");
                for (int i = 0; i < names.Count && i < 8; i++) paragraphs.Add("— " + Text.Lower(names[i]) + (i == Math.Min(names.Count, 8) - 1 ? "." : ";"));
                if (!lab) paragraphs.Add("Работа состоит из введения, " + names.Count + (names.Count == 1 ? " раздела" : " разделов") + ", заключения и списка источников.");
            }
            return Pair("text", string.Join("\n", paragraphs), "based_on", names.Take(12).ToList());
        }

        /// <summary>A defence speech from the topic and each part's sentences, and questions on the parts.</summary>
        public static Obj Defense(Dictionary<string, object> r)
        {
            string text = r.S("text") ?? "";
            Doc doc = Doc.Read(text);
            List<Part> body = Body(doc);
            string kind = r.S("work_type") ?? Kind(text);
            Part intro = doc.Find("^введение$"), end = doc.Find("^(заключение|выводы?)$");
            var speech = new List<string> { "Уважаемые члены комиссии! Вашему вниманию представляется работа" + (doc.Topic != null ? " на тему «" + doc.Topic + "»." : ".") };
            if (intro != null && intro.Sentences.Count > 0) speech.Add(intro.Sentences[0]);
            foreach (Part p in body.Take(8)) speech.Add("В разделе «" + p.Name + "» " + Text.Lower(Text.NoStop(p.Sentences[0])) + ".");
            if (end != null) speech.AddRange(end.Sentences.Take(2));
            speech.Add("Доклад окончен. Спасибо за внимание!");
            var questions = body.Take(5).Select(p => Pair("question", "Какой результат получен в разделе «" + p.Name + "»?", "answer", p.Sentences.Last())).ToList();
            string goal = doc.Sentences.FirstOrDefault(s => Regex.IsMatch(s, @"цель", I));
            if (goal != null) questions.Insert(0, Pair("question", "Какова цель работы?", "answer", goal));
            if (end != null && end.Sentences.Count > 0) questions.Add(Pair("question", "Какие выводы сделаны по работе?", "answer", end.Sentences[0]));
            bool final = kind == "course" || kind == "thesis" || Regex.IsMatch(string.Join("\n", doc.Lines.Take(40)), @"выпускн\w*\s+квалификационн|дипломн|курсов\w*\s+(работ|проект)", I);
            return new Obj { { "speech", string.Join("\n", speech) }, { "questions", questions }, { "final_work", final } };
        }

        /// <summary>Slides: the title, one per part (its sentences, the speech's paragraph, its first figure), the conclusions.</summary>
        public static Obj Presentation(Dictionary<string, object> r)
        {
            string text = r.S("text") ?? "";
            Doc doc = Doc.Read(text);
            List<Part> body = Body(doc);
            List<string> speech = Text.Lines(r.S("speech"));
            string title = doc.Topic ?? body[0].Name;
            var figures = doc.Lines.Where(l => Text.FigureRe.IsMatch(l)).ToList();
            Obj Slide(string head, IEnumerable<string> bullets, string notes, string figure)
            {
                int n = figure == null ? 0 : figures.IndexOf(figure) + 1;
                return new Obj { { "title", head }, { "bullets", bullets.Select(b => Text.Clip(Text.NoStop(b), 110)).ToList() }, { "notes", notes },
                    { "figure", n > 0 ? (object)n : null }, { "figure_label", n > 0 ? Text.FigureRe.Match(figure).Groups["n"].Value : null } };
            }
            string student = doc.Parts[0].Paragraphs.FirstOrDefault(l => Regex.IsMatch(l, "выполнил|студент", I));
            var slides = new List<Obj> { Slide(title, new[] { Title(r.S("work_type") ?? Kind(text)), student }.Where(x => !string.IsNullOrEmpty(x)),
                speech.FirstOrDefault() ?? "Тема работы — «" + title + "».", null) };
            foreach (Part p in body.Take(10))
                slides.Add(Slide(p.Name, p.Sentences.Take(3),
                    speech.FirstOrDefault(s => s.IndexOf(p.Name, StringComparison.OrdinalIgnoreCase) >= 0) ?? string.Join(" ", p.Sentences.Take(2)),
                    p.Paragraphs.FirstOrDefault(l => Text.FigureRe.IsMatch(l))));
            Part end = doc.Find("^(заключение|выводы?)$");
            slides.Add(Slide("Выводы", end != null && end.Sentences.Count > 0 ? end.Sentences.Take(3) : body.Take(3).Select(p => p.Sentences.Last()),
                speech.Count > 1 ? speech.Last() : "Спасибо за внимание.", null));
            return new Obj { { "title", title }, { "slides", slides } };
        }

        // ------------------------------------------------------------------ bibliography, work type

        /// <summary>Sources on the body's headings (or the topic), in the asked style and years, cited in each part's first paragraph.</summary>
        public static Obj Bibliography(Dictionary<string, object> r)
        {
            string text = r.S("text") ?? "";
            Doc doc = Doc.Read(text);
            string kind = r.S("work_type") ?? Kind(text);
            List<Part> body = doc.Body.Where(p => p.Paragraphs.Count > 0).ToList();
            List<string> terms = body.Select(p => p.Name).Distinct().ToList();
            if (terms.Count == 0 && doc.Topic != null) terms.Add(doc.Topic);
            if (terms.Count == 0) throw new Refusal("text_without_topics", "В тексте не нашлось тем, по которым подбирать источники.");
            int count = Math.Max(3, Math.Min(50, r.I("count") ?? (kind == "thesis" ? 40 : kind == "course" ? 20 : kind == "lab" ? 5 : 10)));
            int now = DateTime.Now.Year, from = Math.Min(now, r.I("year_from") ?? now - 5);
            bool old = r.S("style") == "7.1-2003", abbreviate = r.B("abbreviate");
            string[] kinds = { "учебное пособие", "монография", "учебник", "статья", "сборник научных трудов" };
            string[][] cities = { new[] { "Москва", "М." }, new[] { "Санкт-Петербург", "СПб." }, new[] { "Екатеринбург", "Екатеринбург" }, new[] { "Новосибирск", "Новосибирск" } };
            string[] publishers = { "Учебная литература", "Наука и практика", "Высшая школа" };
            var entries = new List<Obj>();
            for (int i = 0; i < count; i++)
            {
                string term = terms[i % terms.Count], what = kinds[(i / terms.Count) % kinds.Length];
                int year = from + (i * 3) % (now - from + 1), pages = 80 + (term.Sum(c => c) % 97 + i * 37) % 320;
                string city = cities[i % cities.Length][abbreviate ? 1 : 0];
                string head = term + (old ? " [Текст]" : "");
                string entry = what == "статья"
                    ? head + " / коллектив авторов // Вестник " + publishers[i % publishers.Length].ToLowerInvariant() + ". — " + year + ". — № " + (1 + i % 12) + ". — С. " + (10 + i) + "–" + (18 + i) + "."
                    : head + " : " + what + " / коллектив авторов. — " + city + " : " + publishers[i % publishers.Length] + ", " + year + ". — " + pages + " с.";
                entries.Add(Pair("text", entry + (old ? "" : " — Текст : непосредственный."), "url", null));
            }
            var citations = body.Take(Math.Min(count, terms.Count)).Select((p, i) => new Obj { { "entry", terms.IndexOf(p.Name) }, { "paragraph", p.Paragraphs[0] } }).ToList();
            var queries = terms.Select(t => (t + (doc.Topic != null && doc.Topic != t ? " " + doc.Topic : "")).Trim()).Distinct().ToList();
            return new Obj { { "entries", entries }, { "citations", citations }, { "queries", queries } };
        }

        private static readonly string[][] Kinds =
        {
            new[] { "thesis", @"выпускн\w*\s+квалификационн|дипломн\w*\s+(работ|проект)|(?<!\p{L})ВКР(?!\p{L})" },
            new[] { "course", @"курсов\w*\s+(работ|проект)" },
            new[] { "practice", @"отч[её]т\w*\s+(?:о|по)\s+(?:\p{L}+\s+)?практик(?:а|е|и|у|ой)?(?!\p{L})" },
            new[] { "lab", @"(лабораторн|практическ)\w*\s+(работ|заняти)" },
            new[] { "essay", @"(?<!\p{L})(реферат|эссе|доклад)(?!\p{L})" },
            new[] { "report", @"(?<!\p{L})отч[её]т(?!\p{L})" }
        };

        /// <summary>The work kind's code named by the text (title page first), or "".</summary>
        public static string Kind(string text)
        {
            string[] found = Kinds.FirstOrDefault(k => Regex.IsMatch(text ?? "", k[1], I));
            return found != null ? found[0] : "";
        }

        private static string Title(string code)
        {
            switch (code)
            {
                case "lab": return "Лабораторная работа";
                case "practice": return "Отчёт по практике";
                case "course": return "Курсовая работа";
                case "thesis": return "Выпускная квалификационная работа";
                case "essay": return "Реферат";
                case "report": return "Отчёт";
                default: return null;
            }
        }

        /// <summary>The work kind from the title page (its first 40 lines), else from the whole text.</summary>
        public static Obj WorkType(Dictionary<string, object> r)
        {
            string text = r.S("text") ?? "";
            string head = Kind(string.Join("\n", Text.Lines(text).Take(40)));
            string code = head != "" ? head : Kind(text);
            return new Obj { { "work_type", code }, { "model", "stand-in" }, { "source", head != "" ? "титульный лист" : code != "" ? "текст" : "не определён" } };
        }
    }
}
