/*
 * Turns an assignment file, pasted text or an image into text, base64 images or a base64 PDF for
 * later use. Read chooses the path by extension. A PDF is checked by its header and passed whole.
 * Image files go through FromImage. A DOCX is opened as a package, and its main part is walked
 * paragraph by paragraph: text is joined, and each embedded picture is re-encoded and replaced by
 * a numbered placeholder. Every size or content limit throws IOException with a user-facing
 * message instead of trimming the input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.IO.Compression;
using System.IO.Packaging;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using WindowCapture.Helpers;
using WindowCapture.Models;

namespace WindowCapture.Integration {
    public sealed class AssignmentSource {
        public string Text = "";
        public List<AssignmentImage> Images = new List<AssignmentImage>();
        /// <summary>
        /// Set only for PDF input. In that case Text stays empty and Images stays empty.
        /// </summary>
        public string Pdf;
        public static AssignmentSource Read(string path) {
            FileInfo fi = new FileInfo(path);
            // This overall 20 MB cap applies to every type. PDFs then get a stricter 12 MB cap.
            if (!fi.Exists || fi.Length > 20 * 1024 * 1024) throw new IOException("Файл не найден или превышает 20 МБ.");
            AssignmentSource src = new AssignmentSource();
            if (string.Equals(fi.Extension, ".pdf", StringComparison.OrdinalIgnoreCase)) {
                if (fi.Length > 12 * 1024 * 1024) throw new IOException("PDF превышает 12 МБ. Выберите отдельную лабораторную.");
                byte[] b = File.ReadAllBytes(path); if (b.Length < 5 || System.Text.Encoding.ASCII.GetString(b, 0, 5) != "%PDF-") throw new IOException("Это не PDF-файл.");
                src.Pdf = Convert.ToBase64String(b); return src;
            }
            if (IsImageFile(path)) {
                // The bytes are read into memory first, so the file is released while the stream
                // stays alive for the probe image, as Image.FromStream requires.
                using (var ms = new MemoryStream(File.ReadAllBytes(path)))
                using (Image probe = Image.FromStream(ms)) return FromImage(probe);
            }
            if (!string.Equals(fi.Extension, ".docx", StringComparison.OrdinalIgnoreCase)) throw new IOException("Выберите DOCX, PDF или картинку (PNG, JPG).");
            // FileShare.ReadWrite lets the document open even if another program holds it for
            // writing.
            var fsIn = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using (fsIn)
            using (Package pkg = Package.Open(fsIn, FileMode.Open, FileAccess.Read)) {
                Uri du = new Uri("/word/document.xml", UriKind.Relative); if (!pkg.PartExists(du)) throw new IOException("В DOCX нет основного документа.");
                // With XmlResolver set to null, no external resources are fetched while loading
                // the XML.
                PackagePart part = pkg.GetPart(du); var d = new System.Xml.XmlDocument { XmlResolver = null }; using (var s = part.GetStream()) using (var r = System.Xml.XmlReader.Create(s, DocxText.SafeXmlSettings())) d.Load(r);
                // Charts, SmartArt and imported chunks would be dropped silently, so the whole
                // file is refused instead.
                if (d.SelectSingleNode("//*[local-name()='chart' or local-name()='relIds' or local-name()='altChunk']") != null) throw new IOException("В DOCX есть диаграмма или схема SmartArt — их программа прочитать не может. Сохраните задание как PDF и выберите его: так они попадут в разбор.");
                StringBuilder sb = new StringBuilder(); Dictionary<string, int> seen = new Dictionary<string,int>(); long bytes = 0;
                // Matching by local-name ignores namespace prefixes. Nested paragraphs, such as
                // those in tables and text boxes, are visited too.
                foreach (System.Xml.XmlNode p in d.SelectNodes("//*[local-name()='p']")) {
                    // Fallback content repeats what the alternate Choice holds, so skipping it
                    // avoids doubled text and images.
                    if (InFallback(p)) continue;
                    foreach (System.Xml.XmlNode node in p.SelectNodes(".//*[local-name()='t' or local-name()='tab' or local-name()='br' or local-name()='blip' or local-name()='imagedata']")) {
                        // A node under a deeper nested paragraph is emitted when that paragraph is
                        // visited, so each node is output once.
                        if (OwnerParagraph(node) != p || InFallback(node)) continue;
                        // A tab inside a tabs element defines a tab stop rather than a character,
                        // so only the other tabs become \t.
                        if (node.LocalName == "t") sb.Append(node.InnerText);
                        else if (node.LocalName == "tab") { if (node.ParentNode == null || node.ParentNode.LocalName != "tabs") sb.Append('\t'); }
                        else if (node.LocalName == "br") sb.AppendLine();
                        else {
                            // DrawingML blips reference the image through r:embed, and VML
                            // imagedata through r:id.
                            System.Xml.XmlNode rid = node.Attributes.GetNamedItem(node.LocalName == "blip" ? "embed" : "id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                            if (rid == null) throw new IOException("В документе есть внешняя иллюстрация. Вставьте её в DOCX или сохраните файл как PDF.");
                            var rel = part.GetRelationship(rid.Value); if (rel.TargetMode == TargetMode.External) throw new IOException("Внешние рисунки не загружаются. Вставьте их в документ.");
                            // The relationship target is relative to document.xml and is resolved
                            // to an absolute part URI.
                            Uri target = PackUriHelper.ResolvePartUri(du, rel.TargetUri); int ix;
                            // The same picture used twice keeps its first number and counts once
                            // toward the 12-image and 8 MB limits.
                            if (!seen.TryGetValue(target.ToString(), out ix)) {
                                if (src.Images.Count >= 12) throw new IOException("В задании больше 12 иллюстраций. Разделите его на отдельные работы.");
                                var ip = pkg.GetPart(target); using (var input = ip.GetStream())
                                using (var raw = ReadBounded(input, 6 * 1024 * 1024)) using (Image img = Image.FromStream(raw)) {
                                    // The raw part is already capped at 6 MB. This step caps the
                                    // decoded size at 16 million pixels before re-encoding.
                                    if ((long)img.Width * img.Height > 16000000L) throw new IOException("Иллюстрация слишком велика. Уменьшите её в документе.");
                                    using (var safe = new Bitmap(img)) { var e = ImageCodec.Encode(safe, 1600, 90); bytes += e.Bytes.Length; if (bytes > 8L*1024*1024) throw new IOException("Иллюстрации превышают 8 МБ. Разделите задание.");
                                    src.Images.Add(new AssignmentImage { Image = Convert.ToBase64String(e.Bytes), Mime = e.MimeType }); }
                                }
                                // Numbers start at 1. After the first image is added, Count is 1,
                                // which gives " [Иллюстрация 1] ".
                                ix = src.Images.Count; seen[target.ToString()] = ix;
                            }
                            sb.Append(" [Иллюстрация " + ix + "] ");
                        }
                    }
                    sb.AppendLine();
                    // The check runs after each paragraph, so the text is refused as soon as it
                    // passes 60000 characters.
                    if (sb.Length > 60000) throw new IOException("Задание превышает 60 000 символов. Выберите отдельную лабораторную; текст не будет обрезан молча.");
                }
                // Text of fewer than 30 characters, ignoring surrounding whitespace, is accepted
                // only when there is at least one image.
                src.Text = sb.ToString(); if (src.Text.Trim().Length < 30 && src.Images.Count == 0) throw new IOException("В документе не найдено задание.");
            }
            return src;
        }
        static System.Xml.XmlNode OwnerParagraph(System.Xml.XmlNode node) { for (var n = node.ParentNode; n != null; n = n.ParentNode) if (n.LocalName == "p") return n; return null; }
        static bool InFallback(System.Xml.XmlNode node) { for (var n = node; n != null; n = n.ParentNode) if (n.LocalName == "Fallback") return true; return false; }
        public static bool IsImageFile(string path) { var x = (Path.GetExtension(path) ?? "").ToLowerInvariant(); return x == ".png" || x == ".jpg" || x == ".jpeg" || x == ".bmp"; }
        public static AssignmentSource FromText(string text) {
            // CRLF line endings become LF before trimming, so the 30- and 60000-character limits
            // count each line break once.
            text = (text ?? "").Replace("\r\n", "\n").Trim(); if (text.Length < 30) throw new IOException("Текста слишком мало для плана: вставьте условие задания целиком.");
            if (text.Length > 60000) throw new IOException("Задание превышает 60 000 символов. Выберите отдельную лабораторную; текст не будет обрезан молча."); return new AssignmentSource { Text = text };
        }
        public static AssignmentSource FromImage(Image image) {
            if (image == null || image.Width < 40 || image.Height < 40) throw new IOException("Картинка слишком мала, чтобы прочитать задание.");
            // The product is taken as long so that large dimensions cannot overflow int.
            if ((long)image.Width * image.Height > 40000000L) throw new IOException("Картинка слишком велика. Уменьшите её или снимите часть экрана.");
            // 6291456 bytes is 6 MB, checked on the encoded result.
            using (var safe = new Bitmap(image)) { var e = ImageCodec.Encode(safe, 2000, 90); if (e.Bytes.Length > 6291456) throw new IOException("Картинка задания больше 6 МБ после сжатия.");
            return new AssignmentSource { Images = { new AssignmentImage { Image = Convert.ToBase64String(e.Bytes), Mime = e.MimeType } } }; }
        }
        /// <summary>
        /// Reads in 8 KB chunks and throws before the buffer would pass the limit. It disposes the
        /// buffer on failure and rewinds it on success, and the caller owns the returned stream.
        /// </summary>
        static MemoryStream ReadBounded(Stream input, int limit) { var ms = new MemoryStream(); try { byte[] b = new byte[8192]; int n; while ((n = input.Read(b, 0, b.Length)) > 0) { if (ms.Length + n > limit) throw new IOException("Встроенная иллюстрация слишком большая."); ms.Write(b, 0, n); } ms.Position = 0; return ms; } catch { ms.Dispose(); throw; } }
    }
}
