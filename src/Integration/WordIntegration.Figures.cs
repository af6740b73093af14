using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using WindowCapture.App;
using WindowCapture.Models;

namespace WindowCapture.Integration
{
    public static partial class WordIntegration
    {
        /// <summary>
        /// Журнал обмена с Word (Log). Самодиагностика переводит его в папку своего прогона.
        /// </summary>
        internal static string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WindowCapture", "word_log.txt");

        /// <summary>
        /// Подгонка вёрстки после вставки рисунка: высокий рисунок начинает свою страницу,
        /// блок подтягивается на прошлую страницу, законченная страница растягивается.
        /// </summary>
        internal static bool PullBlocks = true;

        /// <summary>
        /// Строка содержания, набранного вручную: название, затем табуляция или отточие и номер страницы.
        /// </summary>
        private static readonly Regex ContentsLine = new Regex(
            @"^\s*(?=.*\p{L}).+?(?:\t+\s*|\s*(?:\.{3,}|…)[.…]*\s*)\d{1,3}\s*$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Строка содержания с римским номером страницы («Аннотация ........ II»).
        /// </summary>
        private static readonly Regex ContentsRomanPage = new Regex(
            @"^\s*(?=.*\p{L}).+?(?:\t+\s*|\s*(?:\.{3,}|…)[.…]*\s*)[IVXLCivxlc]{1,7}\s*$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Начало подписи рисунка: «Рисунок 3», «Рис. 2.1», «Рисунок № 4», «Рисунок А.1»;
        /// группа 1 — номер.
        /// </summary>
        private static readonly Regex FigureCaptionStart = new Regex(
            @"^\s*Рис(?:унок|\.)\s*(?:№\s*)?((?:[А-ЯЁA-Z]\.)?\d+(?:\.\d+)*)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Заголовок вывода с продолжением (после CleanHeading): «ЗАКЛЮЧЕНИЕ И ПРЕДЛОЖЕНИЯ»,
        /// «ВЫВОДЫ И РЕКОМЕНДАЦИИ».
        /// </summary>
        private static readonly Regex ConclusionWithMore = new Regex(
            @"^(?:(?:ОБЩИЕ\s+)?ВЫВОДЫ?|ЗАКЛЮЧЕНИЕ)(?:\s*,\s*|\s+И\s+)[А-ЯЁ][А-ЯЁ ,-]{2,50}$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Вывод к чему-то (после CleanHeading): part — слово, к которому вывод («ГЛАВЕ», «ЗАДАНИЮ»),
        /// mid — числительные и прилагательные перед ним, tail — всё после. «ВЫВОДЫ ПО … РАБОТЕ» —
        /// вывод всей работы и сюда не подходит.
        /// </summary>
        private static readonly Regex PartConclusion = new Regex(
            @"^(?>(?:(?:ОБЩИЕ|КРАТКИЕ)\s+)?(?:ВЫВОДЫ?|ЗАКЛЮЧЕНИЕ)(?:\s+(?:ПО|К|ДЛЯ)(?=\s))?\s+)" +
            @"(?<mid>(?>(?:(?:№\s*)?[\dIVX]+[.)]?\s+|[А-ЯЁ]+(?:ОЙ|ЕЙ|ОМУ|ЕМУ|ОГО|ЕГО|ЫМ|ИМ|ОМ|ЫХ|ИХ)\s+)*))" +
            @"(?<part>(?!РАБОТ)[А-ЯЁ]+)(?<tail>.*)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Порядковый номер части: число, римская цифра или числительное («первой», «2», «II»).
        /// </summary>
        private static readonly Regex PartOrdinal = new Regex(
            @"(?<![\p{L}\d])(?:\d{1,2}(?!\d)|[IVX]{1,4}(?![\p{L}\d])|(?:ПЕРВ|ВТОР|ТРЕТЬ|ЧЕТВ[ЕЁ]РТ|ПЯТ|ШЕСТ|СЕДЬМ|ВОСЬМ|ДЕВЯТ|ДЕСЯТ)\p{L}*)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Вложения отчёта по практике за её текстом: дневник, отзыв, характеристика, аттестационный лист.
        /// </summary>
        private static readonly Regex PracticeAttachment = new Regex(
            @"^(?:Дневник(?:\s+прохождения)?(?:\s+\p{L}+)?\s+практики|Отзыв(?:\s+\S+){0,6}|Характеристика(?:\s+\S+){0,6}|Аттестационный\s+лист(?:\s+\S+){0,6})$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Номер пункта, набранный вручную в начале абзаца: «2. …», «3) …»; группа 1 — номер.
        /// </summary>
        private static readonly Regex TypedNumber = new Regex(
            @"^(\d{1,3})[.)](?!\d)\s*\S", RegexOptions.CultureInvariant);

        /// <summary>
        /// Подписи полей титульного листа: строка, где от поля осталась одна подпись (значение
        /// не заполнено).
        /// </summary>
        private static readonly Dictionary<string, Regex> TitleLabels = new Dictionary<string, Regex>
        {
            { "%WORKNUMBER%", new Regex(@"^\s*№\s*$") },
            { "%DISCIPLINE%", new Regex(@"^\s*(?:по\s+)?(?:учебной\s+)?дисциплин[еаы]\s*:?\s*$", RegexOptions.IgnoreCase) },
            { "%TOPIC%", new Regex(@"^\s*(?:на\s+)?тем[аеу]\s*:?\s*$", RegexOptions.IgnoreCase) },
            { "%STUDENT%", new Regex(@"^\s*(?:Выполнил(?:а|\(а\))?|Студент(?:ка)?|Обучающ(?:ийся|аяся))\s*:?\s*$", RegexOptions.IgnoreCase) },
            { "%GROUP%", new Regex(@"^\s*(?:студент(?:ка|а)?\s+)?(?:учебной\s+)?групп[аые]\s*[:№]?\s*$", RegexOptions.IgnoreCase) },
            { "%TEACHER%", new Regex(@"^\s*(?:Проверил(?:а|\(а\))?|Принял(?:а|\(а\))?|Руководитель(?:\s+практики)?|Преподаватель)\s*:?\s*$", RegexOptions.IgnoreCase) },
        };

        /// <summary>
        /// Заголовки списка источников после CleanHeading и замены «Ё» на «Е».
        /// </summary>
        private static readonly HashSet<string> BibliographyHeadings = new HashSet<string>
        {
            BibliographyTitle, "СПИСОК ИСПОЛЬЗОВАННОЙ ЛИТЕРАТУРЫ", "СПИСОК ЛИТЕРАТУРЫ", "СПИСОК ИСТОЧНИКОВ",
            "СПИСОК ИСПОЛЬЗУЕМОЙ ЛИТЕРАТУРЫ", "СПИСОК ИСПОЛЬЗУЕМЫХ ИСТОЧНИКОВ",
            "СПИСОК ИСПОЛЬЗОВАННЫХ ИСТОЧНИКОВ И ЛИТЕРАТУРЫ", "СПИСОК ИСТОЧНИКОВ И ЛИТЕРАТУРЫ",
            "БИБЛИОГРАФИЧЕСКИЙ СПИСОК", "БИБЛИОГРАФИЯ", "ЛИТЕРАТУРА", "ИСПОЛЬЗОВАННАЯ ЛИТЕРАТУРА",
            "ИСПОЛЬЗУЕМАЯ ЛИТЕРАТУРА", "ИСПОЛЬЗОВАННЫЕ ИСТОЧНИКИ", "ИСТОЧНИКИ",
        };

        /// <summary>
        /// Размеры рисунков при первой проверке растяжки (CaptionEnd): масштаб считается от них,
        /// масштаб 1 возвращает их.
        /// </summary>
        private static readonly ConditionalWeakTable<List<object>, float[][]> stretchBase =
            new ConditionalWeakTable<List<object>, float[][]>();

        /// <summary>Рисунок документа, из которого читается изображение.</summary>
        private sealed class WordPicture
        {
            public object Shape;
        }

        /// <summary>Вопросы к Range.Information (WdInformation).</summary>
        private enum WdInformation
        {
            wdWithInTable = 12
        }

        /// <summary>Уровни структуры абзаца (WdOutlineLevel).</summary>
        private enum WdOutlineLevel
        {
            wdOutlineLevelBodyText = 10
        }

        /// <summary>Строка для журнала: не длиннее limit знаков, обрезанная — с многоточием.</summary>
        private static string Clip(string text, int limit)
        {
            text = text ?? "";
            return text.Length <= limit ? text : text.Substring(0, limit) + "…";
        }

        /// <summary>
        /// Порядок записей списка литературы по алфавиту: сначала записи на кириллице, затем
        /// остальные; номер записи, кавычки и скобки в начале не учитываются, «ё» — как «е».
        /// </summary>
        private static int Compare(string a, string b)
        {
            string x = AlphabetKey(a), y = AlphabetKey(b);
            int gx = x.Length > 0 && x[0] >= '\u0400' && x[0] <= '\u04FF' ? 0 : 1;
            int gy = y.Length > 0 && y[0] >= '\u0400' && y[0] <= '\u04FF' ? 0 : 1;
            return gx != gy ? gx.CompareTo(gy) : string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Текст записи без номера и открывающих кавычек и скобок, «ё» — как «е».</summary>
        private static string AlphabetKey(string text)
        {
            string t = Regex.Replace(text ?? "", @"^\s*\[?\d{1,4}\]?\s*[.)]?\s+", "");
            return t.TrimStart(' ', '\t', '"', '«', '„', '“', '(', '[').Replace('ё', 'е').Replace('Ё', 'Е');
        }

        // ===== РИСУНКИ =====

        /// <summary>
        /// Номер следующего рисунка по всему документу: подписей «Рисунок N» в тексте плюс один
        /// (так же считает поле SEQ новой подписи в конце). 1, если текст не прочитан.
        /// </summary>
        private static int GetNextFigureNumber(object doc)
        {
            try { return CountFigureCaptions(Convert.ToString(Com.Get(Com.Get(doc, "Content"), "Text"))) + 1; }
            catch (Exception ex) { Log("GetNextFigureNumber: " + ex.Message); return 1; }
        }

        /// <summary>
        /// Подписей рисунков в тексте до позиции; -1, если текст не прочитан.
        /// </summary>
        private static int FiguresBefore(object doc, int position)
        {
            try { return CountFigureCaptions(Convert.ToString(Com.Get(Com.Call(doc, "Range", 0, Math.Max(0, position)), "Text"))); }
            catch (Exception ex) { Log("FiguresBefore: " + ex.Message); return -1; }
        }

        /// <summary>Абзацы-подписи «Рисунок N …»; строки перечня рисунков и ссылки-предложения не в счёт.</summary>
        private static int CountFigureCaptions(string text)
        {
            int count = 0;
            foreach (string line in (text ?? "").Split('\r'))
                if (!IsContentsTextLine(line) && IsCaptionLine(CleanLine(line))) count++;
            return count;
        }

        /// <summary>
        /// Название «Рисунок» среди названий подписей Word: без него InsertCaption не работает.
        /// </summary>
        private static void EnsureFigureCaptionLabel(object app)
        {
            try
            {
                object labels = Com.Get(app, "CaptionLabels");
                int count = Com.GetInt(labels, "Count");
                for (int i = 1; i <= count; i++)
                    if (Com.GetString(Com.Call(labels, "Item", i), "Name") == "Рисунок") return;
                Com.Call(labels, "Add", "Рисунок");
                Log("CaptionLabels: добавлено название «Рисунок»");
            }
            catch (Exception ex) { Log("EnsureFigureCaptionLabel: " + ex.Message); }
        }

        /// <summary>
        /// Тире между номером и названием новой подписи: из записи подписи в выбранном шаблоне,
        /// иначе по ГОСТ — « – ».
        /// </summary>
        internal static string FigureSeparatorForInsert()
        {
            FormatTemplate template = TemplateStore.Selected();
            return DocumentFormatter.Options.FigureSeparatorOf(template == null ? null : template.FigureCaption) ?? GostFigureSeparator;
        }

        /// <summary>
        /// Ссылки в тексте на рисунки first..last увеличиваются на один: перед ними встал новый рисунок.
        /// Новый блок skipStart..skipEnd, подписи, листинги и содержание не трогаются; ссылка, чей
        /// текст не на своей позиции (в абзаце поле), остаётся как была.
        /// </summary>
        private static void ShiftFigureReferences(object doc, int first, int last, int skipStart, int skipEnd)
        {
            int shifted = 0, missed = 0;
            try
            {
                string[] lines = Convert.ToString(Com.Get(Com.Get(doc, "Content"), "Text")).Split('\r');
                object paragraphs = Com.Get(doc, "Paragraphs");
                // From the last paragraph to the first, so a longer number (9 → 10) never moves a
                // position that is still to be changed.
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    string line = lines[i];
                    var matches = new List<Match>();
                    foreach (Match m in DocumentFormatter.ReferenceRe.Matches(line))
                        if (ReferenceTokens(line, m, first, last).Count > 0) matches.Add(m);
                    if (matches.Count == 0) continue;
                    string inner = CleanLine(line);
                    if (DocumentFormatter.CaptionRe.IsMatch(inner) || IsContentsTextLine(line)) continue;
                    object range = Com.Get(Com.Call(paragraphs, "Item", i + 1), "Range");
                    if (InsideTableOfContents(doc, range) || DocumentFormatter.Classify(range, inner) == DocumentFormatter.Kind.Code) continue;
                    // A cell's closing \a opens the next piece of the split text, but it belongs
                    // to the paragraph before.
                    int start = Com.GetInt(range, "Start") - (line.Length - line.TrimStart('\a').Length);
                    for (int k = matches.Count - 1; k >= 0; k--)
                    {
                        Match m = matches[k];
                        if (start + m.Index + m.Length > skipStart && start + m.Index < skipEnd) continue;
                        if (Com.GetString(Com.Call(doc, "Range", start + m.Index, start + m.Index + m.Length), "Text") != m.Value) { missed++; continue; }
                        List<KeyValuePair<int, string>> tokens = ReferenceTokens(line, m, first, last);
                        for (int t = tokens.Count - 1; t >= 0; t--)
                        {
                            int at = start + tokens[t].Key;
                            Com.Set(Com.Call(doc, "Range", at, at + tokens[t].Value.Length), "Text", (int.Parse(tokens[t].Value) + 1).ToString());
                            shifted++;
                        }
                    }
                }
            }
            catch (Exception ex) { Log("ShiftFigureReferences: " + ex.Message); }
            PerformanceLogger.Event("word", "ссылки на рисунки {0}–{1} сдвинуты на номер вперёд: {2}{3}", first, last, shifted,
                missed > 0 ? ", не на своём месте (в абзаце поле) — " + missed : "");
        }

        /// <summary>
        /// Номера ссылки в пределах first..last: позиция в строке и номер. Перечень «рисунки 2, 3 и 5»
        /// даёт все номера только после формы множественного числа; «рис. 2.3» — номер главы, не рисунка.
        /// </summary>
        private static List<KeyValuePair<int, string>> ReferenceTokens(string line, Match m, int first, int last)
        {
            var numbers = new List<KeyValuePair<int, string>> { new KeyValuePair<int, string>(m.Groups[1].Index, m.Groups[1].Value) };
            if (m.Groups[2].Length > 0 && Regex.IsMatch(m.Value, @"^рисунк(и|ов|ам|ами|ах)\b", RegexOptions.IgnoreCase))
                foreach (Match sm in Regex.Matches(m.Groups[2].Value, @"\d+"))
                    numbers.Add(new KeyValuePair<int, string>(m.Groups[2].Index + sm.Index, sm.Value));
            // A number followed by ".digit" is a chapter number, so only "рис. 2" counts, not "рис. 2.3".
            return numbers.FindAll(n => {
                int end = n.Key + n.Value.Length, number;
                return !(end + 1 < line.Length && line[end] == '.' && char.IsDigit(line[end + 1]))
                    && int.TryParse(n.Value, out number) && number >= first && number <= last; });
        }

        /// <summary>
        /// Номер снимка в истории по метке рисунка («autoformat:&lt;номер&gt;»); null — метка не программы.
        /// </summary>
        private static string HistoryIdFromTag(string tag)
        {
            if (string.IsNullOrEmpty(tag) || !tag.StartsWith(PictureTagPrefix, StringComparison.Ordinal)) return null;
            string id = tag.Substring(PictureTagPrefix.Length).Trim();
            return id.Length > 0 ? id : null;
        }

        /// <summary>
        /// Изображение рисунка документа: метафайл, который отдаёт Word, отрисовывается в исходном
        /// размере рисунка (96 точек на дюйм). null и причина — если Word его не отдал.
        /// </summary>
        private static Image ReadPictureImage(WordPicture picture, out string reason)
        {
            reason = null;
            try
            {
                object shape = picture.Shape;
                byte[] bits = Com.Get(Com.Get(shape, "Range"), "EnhMetaFileBits") as byte[];
                if (bits == null || bits.Length == 0)
                {
                    reason = "Word не отдал изображение рисунка";
                    return null;
                }
                float width, height;
                if (!NativeSize(shape, out width, out height))
                {
                    width = Com.GetFloat(shape, "Width");
                    height = Com.GetFloat(shape, "Height");
                }
                // Points to pixels at 96 dpi: a 300 pt picture gives 400 px.
                int w = Math.Max(1, (int)Math.Round(width * 96f / 72f)), h = Math.Max(1, (int)Math.Round(height * 96f / 72f));
                // Word gives an EMF; Image.FromStream opens it as a Metafile.
                using (var stream = new MemoryStream(bits))
                using (Image source = Image.FromStream(stream))
                {
                    var bitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        g.Clear(Color.White);
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(source, 0, 0, w, h);
                    }
                    return bitmap;
                }
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                Log("ReadPictureImage: " + ex.Message);
                return null;
            }
        }

        // ===== ВЁРСТКА =====

        /// <summary>
        /// Страница и расстояние от верха страницы (pt) для позиции документа; false, если Word
        /// их не дал (например, не режим разметки).
        /// </summary>
        private static bool Locate(object doc, int position, out int page, out float y)
        {
            page = 0;
            y = 0f;
            try
            {
                object at = Com.Call(doc, "Range", position, position);
                page = Convert.ToInt32(Com.Get(at, "Information", wdActiveEndPageNumber));
                y = Convert.ToSingle(Com.Get(at, "Information", wdVerticalPositionRelativeToPage));
                return page > 0 && y >= 0f;
            }
            catch (Exception ex)
            {
                Log("Locate " + position + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Рисунки увеличиваются в scale раз от размеров при первой проверке (не шире текста);
        /// возвращает страницу конца подписи последнего рисунка, int.MaxValue — её не определить.
        /// </summary>
        private static int CaptionEnd(List<object> shapes, float textWidth, double scale)
        {
            float[][] sizes = stretchBase.GetValue(shapes, list => list.ConvertAll(s => new[] {
                Convert.ToSingle(Com.Get(s, "Width")), Convert.ToSingle(Com.Get(s, "Height")) }).ToArray());
            for (int i = 0; i < shapes.Count; i++)
            {
                double f = scale;
                if (sizes[i][0] * f > textWidth) f = Math.Max(1d, textWidth / sizes[i][0]);
                Com.Set(shapes[i], "Width", (float)(sizes[i][0] * f));
                Com.Set(shapes[i], "Height", (float)(sizes[i][1] * f));
            }
            object caption = CaptionAfter(shapes[shapes.Count - 1]);
            if (caption == null) return int.MaxValue;
            object doc = Com.Get(Com.Get(shapes[0], "Range"), "Document");
            int page;
            float y;
            return Locate(doc, Math.Max(0, Com.GetInt(Com.Get(caption, "Range"), "End") - 1), out page, out y) ? page : int.MaxValue;
        }

        /// <summary>
        /// Блок «описание, рисунок, подпись» целиком ушёл на новую страницу, а на прошлой осталось
        /// место: рисунок ужимается (не ниже допустимой высоты), чтобы блок встал на прошлую страницу.
        /// Не вышло — размер возвращается.
        /// </summary>
        private static void PullOntoPreviousPage(object doc, object shape, int descriptionStart, object caption)
        {
            if (caption == null || descriptionStart <= 0) return;
            int page, previousPage, captionPage;
            float top, previousY, captionY;
            if (!Locate(doc, descriptionStart, out page, out top) || page <= 1) return;
            // A page break the author put before the block is meant to be there.
            if (Com.GetString(Com.Call(doc, "Range", descriptionStart - 1, descriptionStart), "Text").IndexOf('\f') >= 0) return;
            if (!Locate(doc, descriptionStart - 1, out previousPage, out previousY) || previousPage != page - 1) return;
            if (!Locate(doc, Math.Max(0, Com.GetInt(caption, "End") - 1), out captionPage, out captionY) || captionPage != page) return;
            object setup = Com.Get(Com.Call(doc, "Range", descriptionStart, descriptionStart), "PageSetup");
            float topMargin = Convert.ToSingle(Com.Get(setup, "TopMargin"));
            float bottomLimit = Convert.ToSingle(Com.Get(setup, "PageHeight")) - Convert.ToSingle(Com.Get(setup, "BottomMargin"));
            // A block that does not open its page was not pushed over.
            if (top - topMargin > 24f) return;
            // 20 pt stands for the height of the last line, as in EstimateStretch.
            float free = bottomLimit - (previousY + 20f);
            float block = captionY + 20f - top;
            float overflow = block - free;
            if (free < 60f || overflow <= 0f) return;
            float width = Convert.ToSingle(Com.Get(shape, "Width"));
            float height = Convert.ToSingle(Com.Get(shape, "Height"));
            float newHeight = height - overflow - 6f;
            if (newHeight < Math.Max(MinPictureHeight, height * MaxShrink))
            {
                PerformanceLogger.Event("word", "на прошлой странице {0:0} pt — рисунок пришлось бы ужать до {1:0} pt, блок остаётся на странице {2}",
                    free, newHeight, page);
                return;
            }
            Com.Set(shape, "Width", width * newHeight / height);
            Com.Set(shape, "Height", newHeight);
            int after;
            float ignored;
            if (Locate(doc, descriptionStart, out after, out ignored) && after == page - 1
                && Locate(doc, Math.Max(0, Com.GetInt(caption, "End") - 1), out captionPage, out ignored) && captionPage == page - 1)
            {
                PerformanceLogger.Event("word", "блок рисунка подтянут на страницу {0}: рисунок ужат с {1:0} до {2:0} pt", page - 1, height, newHeight);
                return;
            }
            Com.Set(shape, "Width", width);
            Com.Set(shape, "Height", height);
            PerformanceLogger.Event("word", "блок рисунка на страницу {0} не встал — размер рисунка возвращён", page - 1);
        }

        // ===== ОФОРМЛЕНИЕ =====

        /// <summary>
        /// Заголовок раздела, вставленного программой, по ГОСТ: Times New Roman 14, полужирный, по центру,
        /// без отступа, полуторный интервал, держится со следующим абзацем, уровень 1 (в содержании).
        /// Разрыв страницы перед ним ставит вызывающий.
        /// </summary>
        private static void StyleGeneratedHeading(object heading)
        {
            ResetToBodyStyle(heading);
            object font = Com.Get(heading, "Font");
            Com.TrySet(font, "Name", "Times New Roman");
            Com.TrySet(font, "Size", 14f);
            Com.TrySet(font, "Bold", -1);
            Com.TrySet(font, "Italic", 0);
            Com.TrySet(font, "Underline", 0);
            Com.TrySet(font, "Color", 0);
            object format = Com.Get(heading, "ParagraphFormat");
            Com.TrySet(format, "Alignment", wdAlignParagraphCenter);
            Com.TrySet(format, "FirstLineIndent", 0f);
            Com.TrySet(format, "LeftIndent", 0f);
            Com.TrySet(format, "RightIndent", 0f);
            Com.TrySet(format, "LineSpacingRule", wdLineSpaceMultiple);
            Com.TrySet(format, "LineSpacing", 18f);
            Com.TrySet(format, "SpaceBefore", Com.Mm(6));
            Com.TrySet(format, "SpaceAfter", Com.Mm(3));
            Com.TrySet(format, "KeepWithNext", -1);
            Com.TrySet(format, "OutlineLevel", 1);
        }

        /// <summary>
        /// Текст раздела, вставленного программой, по ГОСТ: стиль «Обычный», Times New Roman 14,
        /// по ширине, отступ первой строки 1,25 см, полуторный интервал, без интервалов между абзацами,
        /// уровень основного текста, без разрыва страницы перед ним.
        /// </summary>
        private static void StyleGeneratedBody(object range)
        {
            ResetToBodyStyle(range);
            object font = Com.Get(range, "Font");
            Com.TrySet(font, "Name", "Times New Roman");
            Com.TrySet(font, "Size", 14f);
            Com.TrySet(font, "Bold", 0);
            Com.TrySet(font, "Italic", 0);
            Com.TrySet(font, "Underline", 0);
            Com.TrySet(font, "Color", 0);
            object format = Com.Get(range, "ParagraphFormat");
            Com.TrySet(format, "Alignment", wdAlignParagraphJustify);
            Com.TrySet(format, "FirstLineIndent", Com.Cm(1.25f));
            Com.TrySet(format, "LeftIndent", 0f);
            Com.TrySet(format, "RightIndent", 0f);
            Com.TrySet(format, "LineSpacingRule", wdLineSpaceMultiple);
            Com.TrySet(format, "LineSpacing", 18f);
            Com.TrySet(format, "SpaceBefore", 0f);
            Com.TrySet(format, "SpaceAfter", 0f);
            Com.TrySet(format, "OutlineLevel", (int)WdOutlineLevel.wdOutlineLevelBodyText);
            Com.TrySet(format, "PageBreakBefore", 0);
            Com.TrySet(format, "KeepWithNext", 0);
        }

        /// <summary>
        /// Шрифт, кегль и интервалы из шаблона оформления поверх оформления по ГОСТ: заголовку —
        /// кегль и полужирность заголовков, тексту — кегль и абзацный отступ. Без шаблона ничего не меняется.
        /// </summary>
        private static void ApplyTemplateTypography(object range, FormatTemplate template, bool sectionHeading)
        {
            if (template == null) return;
            var o = DocumentFormatter.Options.FromTemplate(template);
            object font = Com.Get(range, "Font");
            object format = Com.Get(range, "ParagraphFormat");
            Com.TrySet(font, "Name", o.FontName);
            Com.TrySet(format, "LineSpacingRule", wdLineSpaceMultiple);
            // With the multiple rule 12 pt is one line, so 1.5 gives 18 pt.
            Com.TrySet(format, "LineSpacing", 12f * o.LineSpacing);
            if (sectionHeading)
            {
                Com.TrySet(font, "Size", o.HeadingSize > 0 ? o.HeadingSize : o.BodySize);
                Com.TrySet(font, "Bold", o.HeadingBold ? -1 : 0);
            }
            else
            {
                Com.TrySet(font, "Size", o.BodySize);
                Com.TrySet(format, "FirstLineIndent", Com.Cm(o.FirstLineIndentCm));
            }
        }

        /// <summary>
        /// Заголовок раздела лабораторной («Цель работы», «Задание», «Ход работы») — как при оформлении
        /// работы: прописными, по центру, кеглем заголовков лабораторной, уровень 1.
        /// sectionOpens — заголовок только что поставлен и открывает раздел: разрыв страницы,
        /// унаследованный от соседнего абзаца, снимается; у готовых заголовков разрыв остаётся как был.
        /// </summary>
        private static void StyleLabHeading(object range, FormatTemplate template, bool sectionOpens)
        {
            var o = DocumentFormatter.Options.FromTemplate(template);
            object font = Com.Get(range, "Font");
            Com.TrySet(font, "Name", o.FontName);
            Com.TrySet(font, "Size", DocumentFormatter.LabHeadingSize(o));
            Com.TrySet(font, "Bold", o.HeadingBold ? -1 : 0);
            Com.TrySet(font, "Italic", 0);
            Com.TrySet(font, "Underline", 0);
            Com.TrySet(font, "Color", 0);
            Com.TrySet(font, "AllCaps", -1);
            object format = Com.Get(range, "ParagraphFormat");
            Com.TrySet(format, "Alignment", wdAlignParagraphCenter);
            Com.TrySet(format, "FirstLineIndent", 0f);
            Com.TrySet(format, "LeftIndent", 0f);
            Com.TrySet(format, "RightIndent", 0f);
            Com.TrySet(format, "LineSpacingRule", wdLineSpaceMultiple);
            Com.TrySet(format, "LineSpacing", 12f * o.LineSpacing);
            Com.TrySet(format, "SpaceBefore", Com.Mm(6));
            Com.TrySet(format, "SpaceAfter", Com.Mm(3));
            Com.TrySet(format, "KeepWithNext", -1);
            Com.TrySet(format, "OutlineLevel", 1);
            if (sectionOpens) Com.TrySet(format, "PageBreakBefore", 0);
        }

        /// <summary>
        /// Заголовок введения или вывода в лабораторной выглядит как соседний её раздел («Ход работы»,
        /// «Цель работы», «Задание»): шрифт, выравнивание, отступы и интервалы берутся у него.
        /// </summary>
        private static void LabHeadingLook(object doc, object heading)
        {
            try
            {
                object sibling = LabSiblingRange(doc, Com.GetInt(heading, "Start"));
                if (sibling == null) return;
                object[] look = ReadTitleFont(Com.Get(sibling, "Font"));
                if (UniformTitleFont(look))
                {
                    object font = Com.Get(heading, "Font");
                    string[] names = { "Name", "Size", "Bold", "Italic", "Underline", "Color", "AllCaps", "SmallCaps", "Spacing" };
                    for (int i = 0; i < names.Length; i++) Com.TrySet(font, names[i], look[i]);
                }
                object from = Com.Get(sibling, "ParagraphFormat");
                object to = Com.Get(heading, "ParagraphFormat");
                Com.TrySet(to, "Alignment", Com.GetInt(from, "Alignment"));
                foreach (string name in new[] { "FirstLineIndent", "LeftIndent", "RightIndent", "SpaceBefore", "SpaceAfter" })
                    Com.TrySet(to, name, Com.GetFloat(from, name));
                int rule = Com.GetInt(from, "LineSpacingRule");
                Com.TrySet(to, "LineSpacingRule", rule);
                // Single, 1.5 and double spacing are fixed by the rule alone.
                if (rule > 2) Com.TrySet(to, "LineSpacing", Com.GetFloat(from, "LineSpacing"));
                PerformanceLogger.Event("документ", "заголовок «{0}» оформлен как раздел лабораторной «{1}»",
                    CleanLine(Com.GetString(heading, "Text")), CleanLine(Com.GetString(sibling, "Text")).TrimEnd('.', ':'));
            }
            catch (Exception ex) { Log("LabHeadingLook: " + ex.Message); }
        }
    }
}
