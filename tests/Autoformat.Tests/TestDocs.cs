using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Security;
using WindowCapture.Integration;
using WindowCapture.Native;

namespace WindowCapture.Tests
{
    /// <summary>Documents for the tests: a minimal .docx on disk, and the running Word stand-in that opens it.</summary>
    static class TestDocs
    {
        /// <summary>A minimal .docx: one paragraph per string, "|" splits a paragraph into runs.</summary>
        internal static string MakeDocx(string path, params string[] paragraphs)
        {
            const string main = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            string body = string.Concat(paragraphs.Select(p => "<w:p>" + string.Concat(p.Split('|').Select(r =>
                "<w:r><w:t xml:space=\"preserve\">" + SecurityElement.Escape(r) + "</w:t></w:r>")) + "</w:p>"));
            using (Package package = Package.Open(path, FileMode.Create))
            {
                PackagePart part = package.CreatePart(new Uri("/word/document.xml", UriKind.Relative),
                    "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml");
                package.CreateRelationship(part.Uri, TargetMode.Internal,
                    "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
                using (var w = new StreamWriter(part.GetStream(FileMode.Create)))
                    w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"" + main + "\"><w:body>" + body + "</w:body></w:document>");
            }
            return path;
        }

        /// <summary>The running "Word" (the stand-in named by AUTOFORMAT_COM_STANDIN, see TestEnvironment).</summary>
        internal static object Word => ComActivation.GetActiveObject("Word.Application");

        /// <summary>Opens the file in the running Word, as the user's open document.</summary>
        internal static object Open(string path) => Com.Call(Com.Get(Word, "Documents"), "Open", path);
    }
}
