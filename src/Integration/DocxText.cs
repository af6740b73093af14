using System;
using System.IO;
using System.IO.Packaging;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace WindowCapture.Integration {
// Plain-text extraction from a manual: OOXML paragraphs for .docx, raw text for .txt/.md, the
// control tags removed for .rtf. The extraction only needs to keep paragraph structure and
// nothing else. .pdf is not read here and returns null without a reason.
public static class DocxText {
    /// <summary>
    /// .pdf is offered in the dialog, but Read returns null for it without a reason; callers use
    /// IsPdf to handle it.
    /// </summary>
    public const string FileFilter = "Методические указания (*.docx;*.pdf;*.txt;*.rtf)|*.docx;*.pdf;*.txt;*.rtf|Все файлы (*.*)|*.*";
    const string WordNs = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public static bool IsPdf(string path) {
        return !string.IsNullOrEmpty(path) && string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Returns the document as one plain string with \n between paragraphs — or null when the
    /// file is missing, too large, or has no readable text. A PDF returns null too, with no reason.</summary>
    public static string Read(string path, out string reason) {
        reason = null;
        try {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { reason = "Файл не найден."; return null; }
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            // Size is checked before any format branch, so every reader sees at most 64 MB.
            if (new FileInfo(path).Length > 64L * 1024 * 1024) { reason = "Файл больше 64 МБ. Выберите меньший файл или разделите методичку."; return null; }
            if (ext == ".docx") return FromDocx(path, out reason);
            if (ext == ".txt" || ext == ".md") return FromPlain(path);
            if (ext == ".rtf") return FromRtf(path);
            if (ext == ".doc") { reason = "Старый формат .doc не читается. Откройте файл в Word и сохраните как .docx — это займёт несколько секунд."; return null; }
            // A PDF is the only case returning null with reason null; any caller must tell it
            // apart from a failure.
            if (ext == ".pdf") { reason = null; return null; }
            // Unknown extensions are read as text and accepted only above 200 characters, so short
            // binary noise is rejected.
            string any = FromPlain(path);
            if (!string.IsNullOrEmpty(any) && any.Length > 200) return any;
            reason = "Не удалось прочитать файл. Подойдёт .docx или обычный текстовый файл."; return null;
        } catch (Exception e) { reason = "Не удалось прочитать файл: " + e.Message; return null; }
    }

    static string FromDocx(string path, out string reason) {
        reason = null;
        // Copy first so a Word window still holding the lock doesn't refuse the read. Parts other than
        // the main document and the headers/footers are skipped on purpose: footnotes, comments,
        // endnotes and settings are not needed, and a manual with thousands of footnotes must
        // not be parsed whole. The file is capped by the size check above, so the parse cost
        // stays bounded.
        string tmp = Path.Combine(Path.GetTempPath(), "af_doc_" + System.Guid.NewGuid().ToString("N") + ".docx");
        try {
            // Copy overwrites; the GUID name keeps parallel reads from sharing one temp file.
            File.Copy(path, tmp, true);
            var sb = new StringBuilder();
            using (var pkg = Package.Open(tmp, FileMode.Open, FileAccess.Read)) {
                foreach (PackagePart part in pkg.GetParts()) {
                    string uri = part.Uri.ToString().ToLowerInvariant();
                    // Part order follows the package, so header and footer text may come before
                    // the body.
                    if (uri != "/word/document.xml" && !uri.StartsWith("/word/header") && !uri.StartsWith("/word/footer")) continue;
                    using (Stream s = part.GetStream(FileMode.Open, FileAccess.Read))
                    using (XmlReader r = XmlReader.Create(s, SafeXmlSettings())) AppendParagraphs(sb, r);
                }
            }
            string text = sb.ToString().Trim();
            if (text.Length == 0) reason = "В документе не нашлось текста.";
            return text.Length == 0 ? null : text;
        } catch (Exception e) { reason = "Файл .docx не открылся: " + e.Message; return null; }
        finally { try { File.Delete(tmp); } catch { } }
    }

    // A word-processing part is hostile input: no DTD, no external entities, bounded size.
    internal static XmlReaderSettings SafeXmlSettings() {
        return new XmlReaderSettings {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 16 * 1024 * 1024,
        };
    }

    static void AppendParagraphs(StringBuilder sb, XmlReader reader) {
        bool inText = false;
        StringBuilder para = new StringBuilder();
        while (reader.Read()) {
            if (reader.NodeType == XmlNodeType.Element && reader.NamespaceURI == WordNs) {
                // An empty w:t holds no text, so the flag is set only for a non-empty one.
                if (reader.LocalName == "t") inText = !reader.IsEmptyElement;
                else if (reader.LocalName == "tab") para.Append('\t');
                else if (reader.LocalName == "br" || reader.LocalName == "cr") para.Append('\n');
            } else if (reader.NodeType == XmlNodeType.EndElement && reader.NamespaceURI == WordNs) {
                if (reader.LocalName == "t") inText = false;
                else if (reader.LocalName == "p") { string line = para.ToString().Trim(); if (line.Length > 0) sb.AppendLine(line); para.Length = 0; }
            } else if (inText && (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA || reader.NodeType == XmlNodeType.SignificantWhitespace)) {
                para.Append(reader.Value);
            }
        }
        // Covers a part whose last paragraph is never closed.
        if (para.Length > 0) sb.AppendLine(para.ToString().Trim());
    }

    static string FromPlain(string path) {
        try {
            byte[] b = File.ReadAllBytes(path);
            // BOM-aware, so a UTF-16 file is not read as mojibake.
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
            string utf8 = Encoding.UTF8.GetString(b);
            // Invalid UTF-8 decodes to U+FFFD; that marker is what triggers the fallback.
            if (utf8.IndexOf('\uFFFD') < 0) return utf8;          // clean UTF-8
            return Encoding.GetEncoding(1251).GetString(b);      // Cyrillic code page, the usual fallback
        } catch { return null; }
    }

    static string FromRtf(string path) {
        string raw = FromPlain(path); if (string.IsNullOrEmpty(raw)) return null;
        // RichTextBox does the RTF parsing; it is a WinForms control, so this needs the Windows
        // Forms runtime.
        using (var rtb = new RichTextBox()) { rtb.DetectUrls = false; rtb.Rtf = raw; return rtb.Text.Trim(); }
    }
}
}
