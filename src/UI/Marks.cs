using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using WindowCapture.Effects;
using WindowCapture.Helpers;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    /// <summary>Вид указания разметки в ответе модели.</summary>
    public enum TextualMarkKind
    {
        /// <summary>Рамка вокруг части снимка.</summary>
        Frame,
        /// <summary>Стрелка, указывающая на часть снимка.</summary>
        Arrow,
        /// <summary>Цифровая метка.</summary>
        Marker,
        /// <summary>Пояснение к рамке, стрелке или метке (рисуется подписью на снимке).</summary>
        SymbolComment,
        /// <summary>Абзац, который модель предлагает в текст раздела.</summary>
        Body,
        /// <summary>Заголовок раздела, под которым идут абзацы; создаётся, если его нет.</summary>
        Heading
    }

    /// <summary>
    /// Одно указание разметки из ответа модели, например «[метка 1: справа вверху — кнопка
    /// «Сохранить»]»: вид, номер, место на снимке словами и текст.
    /// </summary>
    public sealed class TextualMark
    {
        public TextualMarkKind Kind;
        public int Number;
        /// <summary>Место на снимке в словах разметки: «слева вверху», «по центру внизу»…</summary>
        public string Where;
        /// <summary>Пояснение символа, абзац текста или название раздела.</summary>
        public string Text;
        public override string ToString()
        {
            switch (Kind)
            {
                case TextualMarkKind.Frame: return "рамка " + Where;
                case TextualMarkKind.Arrow: return "стрелка " + Where;
                case TextualMarkKind.Marker: return "метка " + Number + " " + Where;
                case TextualMarkKind.SymbolComment: return Number + " — " + Text;
                case TextualMarkKind.Heading: return "раздел «" + Text + "»";
                default: return Text;
            }
        }
    }

    /// <summary>Ответ модели, разобранный на чистый текст и указания разметки.</summary>
    public sealed class TextualMarkExtractResult
    {
        /// <summary>Текст без указаний разметки.</summary>
        public string CleanText = "";
        /// <summary>Рамки, стрелки и метки, которые надо нарисовать на снимке.</summary>
        public List<TextualMark> SymbolRequests = new List<TextualMark>();
        /// <summary>Действия с текстом документа и пояснения к символам.</summary>
        public List<TextualMark> Actions = new List<TextualMark>();
        /// <summary>Заголовки, которые исполнитель может создать, если их нет в документе.</summary>
        public List<TextualMark> SynthesizableSpecs = new List<TextualMark>();

        /// <summary>
        /// Копия без пояснений к символам: они уходят на снимок, а в документ идут только
        /// абзацы и заголовки.
        /// </summary>
        public TextualMarkExtractResult WithoutSymbolComments()
        {
            var copy = new TextualMarkExtractResult
            {
                CleanText = CleanText,
                SymbolRequests = new List<TextualMark>(SymbolRequests),
                SynthesizableSpecs = new List<TextualMark>(SynthesizableSpecs)
            };
            foreach (TextualMark a in Actions) if (a.Kind != TextualMarkKind.SymbolComment) copy.Actions.Add(a);
            return copy;
        }
    }

    /// <summary>
    /// Находит в ответе модели указания разметки в квадратных скобках и убирает их из текста.
    /// Символы на снимке: «[рамка: где]», «[стрелка: где — пояснение]», «[метка 2: где —
    /// пояснение]»; текст документа: «[текст: абзац]» (или «[в текст: …]»), «[раздел:
    /// название]» (или «[заголовок: …]»). «Где» — те же слова, что в описании меток снимка:
    /// слева / по центру / справа и вверху / в средней части / внизу.
    /// </summary>
    public static class TextualMarkExtractor
    {
        private static readonly Regex Directive = new Regex(
            @"\[\s*(?<kind>рамк[аи]|стрелк[аи]|метк[аи]|в\s+текст|текст|раздел|заголовок)\s*(?:№\s*)?(?<n>\d{1,2})?\s*:\s*(?<body>[^\[\]]*?)\s*\]",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Разбирает ответ модели. Без <paramref name="withActions"/> указания для документа
        /// только убираются из текста и в результат не попадают. Метки без номера получают
        /// следующий свободный номер.
        /// </summary>
        public static TextualMarkExtractResult Extract(string aiText, bool withActions)
        {
            var result = new TextualMarkExtractResult();
            if (string.IsNullOrEmpty(aiText) || !Directive.IsMatch(aiText)) { result.CleanText = aiText ?? ""; return result; }
            var numbers = new HashSet<int>();
            foreach (Match m in Directive.Matches(aiText))
                if (m.Groups["n"].Success && m.Groups["kind"].Value.ToLowerInvariant().StartsWith("метк")) numbers.Add(int.Parse(m.Groups["n"].Value));
            int next = 1;
            string clean = Directive.Replace(aiText, m =>
            {
                string kind = m.Groups["kind"].Value.ToLowerInvariant();
                string body = Regex.Replace(m.Groups["body"].Value, @"\s+", " ").Trim();
                if (body.Length == 0) return " ";
                if (kind.StartsWith("рамк") || kind.StartsWith("стрелк") || kind.StartsWith("метк"))
                {
                    var mark = new TextualMark { Kind = kind.StartsWith("рамк") ? TextualMarkKind.Frame : kind.StartsWith("стрелк") ? TextualMarkKind.Arrow : TextualMarkKind.Marker };
                    // «где — пояснение»: the first dash surrounded by spaces splits place and comment.
                    Match split = Regex.Match(body, @"^(?<where>.*?)\s+[—–-]\s+(?<text>.+)$");
                    mark.Where = split.Success ? split.Groups["where"].Value.Trim() : body;
                    mark.Text = split.Success ? split.Groups["text"].Value.Trim() : null;
                    if (mark.Kind == TextualMarkKind.Marker)
                    {
                        if (m.Groups["n"].Success) mark.Number = int.Parse(m.Groups["n"].Value);
                        else { while (numbers.Contains(next)) next++; mark.Number = next; numbers.Add(next); }
                    }
                    else mark.Number = result.SymbolRequests.Count + 1;
                    result.SymbolRequests.Add(mark);
                    if (!string.IsNullOrEmpty(mark.Text))
                        result.Actions.Add(new TextualMark { Kind = TextualMarkKind.SymbolComment, Number = mark.Number, Where = mark.Where, Text = mark.Text });
                }
                else if (withActions && (kind == "раздел" || kind == "заголовок"))
                    result.SynthesizableSpecs.Add(new TextualMark { Kind = TextualMarkKind.Heading, Text = body.Trim('«', '»', '"', ' ').TrimEnd('.') });
                else if (withActions)
                    result.Actions.Add(new TextualMark { Kind = TextualMarkKind.Body, Text = body });
                return " ";
            });
            // Spaces left by removed marks are folded, and none stays before punctuation; a text
            // without marks comes back exactly as it was.
            clean = Regex.Replace(clean, @"[ \t]{2,}", " ");
            clean = Regex.Replace(clean, @" +([.,;:!?)»])", "$1");
            clean = Regex.Replace(clean, @"\(\s*\)", "");
            clean = Regex.Replace(clean, @" *\n *", "\n");
            result.CleanText = clean.Trim();
            return result;
        }
    }

    /// <summary>Снимок с нарисованной разметкой модели. Владеет картинкой, пока её не забрали.</summary>
    public sealed class TextualMarkPaintResult : IDisposable
    {
        public Bitmap Image;
        /// <summary>Сколько символов нарисовано.</summary>
        public int Painted;
        public void Dispose()
        {
            if (Image != null) { Image.Dispose(); Image = null; }
        }
    }

    /// <summary>
    /// Рисует разметку из ответа модели на копии снимка теми же средствами, что и редактор:
    /// рамку как у выделения, стрелку и цифровую метку с настройками пользователя, пояснение
    /// подписью рядом. Снимок делится на 3×3 части, место символа — часть, названная словами.
    /// </summary>
    public static class TextualMarkPainter
    {
        /// <summary>
        /// Первичный проход: снимок ложится на непрозрачный белый лист (прозрачные углы и края
        /// Word показывает по-разному), в <paramref name="painted"/> — если там уже
        /// картинка того же размера, иначе в новую. Исходник не меняется.
        /// </summary>
        public static bool TryPaint(Bitmap markedPainterBase, ref Bitmap painted)
        {
            if (markedPainterBase == null) return false;
            Size size = markedPainterBase.Size;
            if (size.Width <= 0 || size.Height <= 0) return false;
            if (painted == null || painted.Size != size)
            {
                if (painted != null) painted.Dispose();
                painted = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            }
            using (Graphics g = Graphics.FromImage(painted))
            {
                g.Clear(Color.White);
                g.DrawImageUnscaled(markedPainterBase, 0, 0);
            }
            return true;
        }

        /// <summary>
        /// Рисует все символы. Проверка: место каждого символа должно читаться и лежать на
        /// снимке; иначе ничего не рисуется, <paramref name="paint"/> = null и результат false.
        /// </summary>
        public static bool TryPaint(Bitmap paintBase, List<TextualMark> symbolRequests, out TextualMarkPaintResult paint)
        {
            paint = null;
            if (paintBase == null || symbolRequests == null || symbolRequests.Count == 0) return false;
            Size size = paintBase.Size;
            var cells = new List<Rectangle>();
            foreach (TextualMark mark in symbolRequests)
            {
                Rectangle? cell = Cell(mark.Where, size);
                if (cell == null)
                {
                    App.PerformanceLogger.Event("разметка", "место не распознано: «{0}»", mark.Where ?? "");
                    return false;
                }
                cells.Add(cell.Value);
            }
            Bitmap image = null;
            if (!TryPaint(paintBase, ref image)) return false;
            try
            {
                using (Graphics g = Graphics.FromImage(image))
                using (Font font = new Font(Settings.TextBlockFont, Math.Max(10f, AnnotationScale.Px(Settings.TextBlockFontSize)), FontStyle.Bold, GraphicsUnit.Pixel))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    for (int i = 0; i < symbolRequests.Count; i++)
                    {
                        TextualMark mark = symbolRequests[i];
                        Rectangle cell = cells[i];
                        Point centre = new Point(cell.X + cell.Width / 2, cell.Y + cell.Height / 2);
                        Rectangle shape;
                        switch (mark.Kind)
                        {
                            case TextualMarkKind.Frame:
                                shape = Rectangle.Inflate(cell, -cell.Width / 10, -cell.Height / 10);
                                ArrowPainter.DrawHighlightBorder(g, shape);
                                break;
                            case TextualMarkKind.Arrow:
                                // The arrow comes from the side of the picture's middle, a quarter of
                                // the shorter side long; from the lower left for the middle cell.
                                float reach = Math.Min(size.Width, size.Height) / 4f;
                                float dx = size.Width / 2f - centre.X, dy = size.Height / 2f - centre.Y;
                                float len = (float)Math.Sqrt(dx * dx + dy * dy);
                                if (len < 1f) { dx = -1f; dy = 1f; len = 1.4142f; }
                                Point start = new Point((int)(centre.X + dx / len * reach), (int)(centre.Y + dy / len * reach));
                                ArrowPainter.Draw(g, new ArrowAnnotation(start, centre), false, 1f);
                                shape = Rectangle.FromLTRB(Math.Min(start.X, centre.X), Math.Min(start.Y, centre.Y), Math.Max(start.X, centre.X), Math.Max(start.Y, centre.Y));
                                break;
                            default:
                                MarkerPainter.Draw(g, new NumberMarker(centre, mark.Number));
                                int half = Math.Max(8, AnnotationScale.Px(Settings.MarkerSize)) / 2;
                                shape = new Rectangle(centre.X - half, centre.Y - half, half * 2, half * 2);
                                break;
                        }
                        if (!string.IsNullOrEmpty(mark.Text)) DrawComment(g, font, mark.Text, shape, size);
                    }
                }
                paint = new TextualMarkPaintResult { Image = image, Painted = symbolRequests.Count };
                App.PerformanceLogger.Event("разметка", "нарисовано символов: {0}", symbolRequests.Count);
                return true;
            }
            catch
            {
                image.Dispose();
                throw;
            }
        }

        /// <summary>Подпись под символом (над ним, если снизу нет места), в пределах снимка.</summary>
        private static void DrawComment(Graphics g, Font font, string text, Rectangle shape, Size size)
        {
            string wrapped = TextBlock.Wrap(text, font, Math.Max(size.Width / 3f, 80f));
            SizeF box = g.MeasureString(wrapped, font);
            float gap = font.Size / 3f;
            float x = Math.Max(0f, Math.Min(size.Width - box.Width, shape.X + shape.Width / 2f - box.Width / 2f));
            float y = shape.Bottom + gap;
            if (y + box.Height > size.Height) y = Math.Max(0f, shape.Top - gap - box.Height);
            PointF at = new PointF(x, y);
            ArrowPainter.DrawTextOutline(g, wrapped, font, Settings.TextBlockColor, at);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using (SolidBrush brush = new SolidBrush(Settings.TextBlockColor)) g.DrawString(wrapped, font, brush, at);
        }

        /// <summary>
        /// Часть снимка 3×3 по словам места. Без слова по одной оси берётся середина; без слов
        /// вовсе — null.
        /// </summary>
        internal static Rectangle? Cell(string where, Size size)
        {
            if (string.IsNullOrWhiteSpace(where) || size.Width <= 0 || size.Height <= 0) return null;
            string w = where.ToLowerInvariant().Replace('ё', 'е');
            int col = Regex.IsMatch(w, @"слева|лев\w*") ? 0 : Regex.IsMatch(w, @"справа|прав\w*") ? 2
                : Regex.IsMatch(w, @"по центру|в центре|посередине|по середине|центр\w*") ? 1 : -1;
            int row = Regex.IsMatch(w, @"вверху|сверху|верх\w*") ? 0 : Regex.IsMatch(w, @"внизу|снизу|нижн\w*|низ\w*") ? 2
                : Regex.IsMatch(w, @"средн\w*|посередине|в центре|по центру") ? 1 : -1;
            if (col < 0 && row < 0) return null;
            if (col < 0) col = 1;
            if (row < 0) row = 1;
            int cw = size.Width / 3, ch = size.Height / 3;
            return new Rectangle(col * cw, row * ch, col == 2 ? size.Width - 2 * cw : cw, row == 2 ? size.Height - 2 * ch : ch);
        }
    }
}
