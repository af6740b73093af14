/*
 * Finds a running Word instance over late-bound COM, lists its open documents, and remembers which
 * one the user picked; it can also open a file, read a document's text and type text at the
 * cursor. Static fields hold the shared state: the connected application, the chosen document, the
 * thread that obtained those references, and an optional probe application that replaces the
 * normal lookup. GetOpenDocuments reads the list inside a short message-filter scope. If the read
 * came back empty because the server disconnected, it drops the cached references with Forget and
 * retries once before setting a user-facing error. Most failures become false, null or a
 * LastConnectError text instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using WindowCapture.App;
using WindowCapture.Models;
using WindowCapture.Native;

namespace WindowCapture.Integration
{
    public static partial class WordIntegration
    {
        /// <summary>
        /// Numeric values of Word object-model enumerations, kept as plain ints because Word
        /// objects are reached through reflection calls rather than typed interop.
        /// </summary>
        private const int wdStyleNormal = -1;
        private const int wdCollapseEnd = 0;
        private const int wdAlignParagraphLeft = 0;
        private const int wdAlignParagraphCenter = 1;
        private const int wdAlignParagraphJustify = 3;
        private const int wdLineSpaceMultiple = 5;
        private const int wdStory = 6;
        private const int wdLine = 5;
        private const int wdExtend = 1;
        private const int wdCaptionPositionBelow = 1;
        private const int wdCaptionPositionAbove = 0;
        private const int wdActiveEndPageNumber = 3;
        private const int wdPageBreak = 7;
        /// <summary>
        /// HRESULTs compared against COMException.ErrorCode; unchecked is needed because these hex
        /// values exceed int.MaxValue. MK_E_UNAVAILABLE is what GetActiveObject reports when no
        /// object is registered under the ProgID in the Running Object Table.
        /// </summary>
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);
        private const int RPC_E_DISCONNECTED = unchecked((int)0x80010108);   // сервер закрылся
        private const int RPC_E_SERVERFAULT = unchecked((int)0x80010105);    // сервер упал
        private const int RPC_S_SERVER_UNAVAILABLE = unchecked((int)0x800706BA); // RPC-сервер недоступен
        private const string IntroBookmark = "AF_Intro";
        private const string ConclusionBookmark = "AF_Conclusion";
        private const string WorkHeading = "ХОД РАБОТЫ";
        public const string PictureTagPrefix = "autoformat:";
        // ГОСТ 7.32 для лабораторных: «Рисунок 1 – Подпись…».
        private const string GostFigureSeparator = " – ";
        private const float MaxUpscale = 1.0f;
        private const float TallRatio = 1.05f;
        private const int wdVerticalPositionRelativeToPage = 6;
        private const float MinPictureHeight = 110f;
        private const float MaxShrink = 0.6f;
        /// <summary>
        /// PrintWindow flags: PW_CLIENTONLY limits the copy to the client area, and
        /// PW_RENDERFULLCONTENT asks for the window's full composed content.
        /// </summary>
        private const uint PW_CLIENTONLY = 0x1;
        private const uint PW_RENDERFULLCONTENT = 0x2;
        private const int wdFormatOriginalFormatting = 16;
        private const int MsoPropertyTypeString = 4;
        private const string BibliographyBookmark = "AF_Bibliography";
        internal const string BibliographyTitle = "СПИСОК ИСПОЛЬЗОВАННЫХ ИСТОЧНИКОВ";
        private const string IntroTextVariable = "AF_IntroText";
        private const string ConclusionTextVariable = "AF_ConclusionText";

        /// <summary>
        /// Application object from the last successful read, or the probe application; cleared by
        /// Forget and by EnsureOwnThread on a thread switch.
        /// </summary>
        private static object wordApp;
        private static WordDocumentInfo selectedDocument;
        /// <summary>
        /// Set by ReadOpenDocuments when any failure during the read was a disconnect;
        /// GetOpenDocumentsCore uses it to decide whether one reconnect attempt is worth making.
        /// </summary>
        private static bool lastReadDisconnected;
        /// <summary>
        /// Managed thread id that obtained the cached COM references; 0 means no owner yet.
        /// </summary>
        private static int owner;
        /// <summary>
        /// When set, GetRunningWordApp returns it without any Running Object Table lookup; Forget
        /// does not clear it.
        /// </summary>
        private static object probeApp;

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdcBlt, uint nFlags);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        /// <summary>
        /// Appends a timestamped line to LogPath. Any exception is swallowed, so a locked or
        /// missing log file never changes the caller's result.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                System.IO.File.AppendAllText(LogPath,
                    DateTime.Now.ToString("HH:mm:ss") + " " + message + "\r\n");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only checks that the ProgID resolves to a registered type; any exception during the
        /// lookup counts as not installed.
        /// </summary>
        public static bool IsWordInstalled()
        {
            try
            {
                Type word = ComActivation.TypeFromProgID("Word.Application");
                return word != null;
            }
            catch
            {
                return false;
            }
        }

        // Почему связь с Word не удалась — текст уходит в строку состояния программы.
        public static string LastConnectError { get; private set; }

        /// <summary>
        /// Order matters: the probe application wins, then the running instance is fetched. Success
        /// clears LastConnectError, and failure leaves a diagnosed message there and returns null.
        /// </summary>
        public static object GetRunningWordApp()
        {
            if (probeApp != null)
            {
                LastConnectError = null;
                return probeApp;
            }

            try
            {
                object app = ComActivation.GetActiveObject("Word.Application");
                LastConnectError = null;
                return app;
            }
            catch (COMException ex)
            {
                LastConnectError = DiagnoseConnectFailure(ex);
                Log("GetRunningWordApp failed: 0x" + ex.ErrorCode.ToString("X8") + " " + ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                LastConnectError = "Не удалось связаться с Word: " + ex.Message;
                Log("GetRunningWordApp failed: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Checks run from the broadest cause down: no Word at all, then MK_E_UNAVAILABLE split by
        /// whether a WINWORD process exists (a process with no registered object gets the
        /// different-rights message), and finally a generic text with the code, e.g. "0x80010108".
        /// </summary>
        private static string DiagnoseConnectFailure(COMException ex)
        {
            if (!IsWordInstalled()) return "Microsoft Word не установлен. Вставка в документ работает только с Word.";
            if (ex.ErrorCode == MK_E_UNAVAILABLE)
            {
                return IsWordProcessRunning()
                    ? "Word запущен, но недоступен для программы. Чаще всего это значит, что Word и "
                        + "программа запущены с разными правами — закройте Word и откройте его обычным "
                        + "способом, без «Запуск от имени администратора»."
                    : "Откройте документ в Word — программа вставляет рисунки в уже открытый документ.";
            }
            return "Word не отвечает (код 0x" + ex.ErrorCode.ToString("X8") + "). "
                + "Попробуйте закрыть и открыть документ.";
        }

        private static bool IsWordProcessRunning()
        {
            try
            {
                return System.Diagnostics.Process.GetProcessesByName("WINWORD").Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The read runs inside the scope returned by OleMessageFilter.Impatient(3000), which is
        /// disposed on return even if an exception escapes.
        /// </summary>
        public static List<WordDocumentInfo> GetOpenDocuments()
        {
            using (OleMessageFilter.Impatient(3000))
            {
                return GetOpenDocumentsCore();
            }
        }

        // Что выбранное пользователем — среди документов сейчас запущенного Word.
        // Совпадение обязано быть ровно одно: два документа с одним названием неразличимы,
        // и угадывать нельзя.
        public static WordDocumentInfo MatchOpenDocument(WordDocumentInfo selected, IList<WordDocumentInfo> documents)
        {
            // Compares by FullPath when the selection has one, otherwise by Name, both
            // case-insensitively. Two unsaved documents named "Document1" with empty paths both
            // match, so the result is null; a selected path never matches a candidate whose
            // FullPath is empty.
            if (selected == null || documents == null) return null;

            WordDocumentInfo match = null;
            foreach (WordDocumentInfo candidate in documents)
            {
                bool same = !string.IsNullOrEmpty(selected.FullPath)
                    ? string.Equals(selected.FullPath, candidate.FullPath, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(selected.Name, candidate.Name, StringComparison.OrdinalIgnoreCase);
                if (!same) continue;
                if (match != null) return null; // неоднозначно: два экземпляра с одним именем
                match = candidate;
            }
            return match;
        }

        /// <summary>
        /// Only an empty list caused by a disconnect triggers the retry; an empty list from Word
        /// simply having no documents is returned as is. If the second read is also empty and
        /// disconnected, the restart message overwrites LastConnectError.
        /// </summary>
        private static List<WordDocumentInfo> GetOpenDocumentsCore()
        {
            List<WordDocumentInfo> documents = ReadOpenDocuments();

            if (documents.Count == 0 && lastReadDisconnected)
            {
                PerformanceLogger.Event("word", "связь с Word оборвана — переподключаюсь");
                Forget();
                documents = ReadOpenDocuments();
                if (documents.Count == 0 && lastReadDisconnected)
                    LastConnectError = "Word перезапускался, и связь с ним потеряна. "
                        + "Закройте и снова откройте документ — или перезапустите Word.";
                else
                    PerformanceLogger.Event("word", "переподключение помогло, документов: {0}",
                        documents.Count);
            }

            return documents;
        }

        /// <summary>
        /// Drops the cached application, the selection and the owner, then asks the runtime to
        /// release wrappers no longer in use in this context; a failure there is ignored. probeApp
        /// is kept, so the next lookup still returns it.
        /// </summary>
        public static void Forget()
        {
            wordApp = null;
            selectedDocument = null;
            owner = 0;
            try
            {
                Marshal.CleanupUnusedObjectsInCurrentContext();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The first call on an unowned state just records the thread. A call from a different
        /// thread discards the application and selection obtained elsewhere and takes ownership; a
        /// repeat call from the owner does nothing.
        /// </summary>
        internal static void EnsureOwnThread()
        {
            int current = Thread.CurrentThread.ManagedThreadId;
            if (owner == current) return;
            if (owner != 0)
            {
                wordApp = null;
                selectedDocument = null;
            }
            owner = current;
        }

        /// <summary>
        /// Walks the InnerException chain because errors raised through InvokeMember arrive wrapped
        /// in TargetInvocationException; a matching COMException at any depth counts as a
        /// disconnect.
        /// </summary>
        internal static bool IsDisconnected(Exception ex)
        {
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                COMException com = current as COMException;
                if (com == null) continue;
                int code = com.ErrorCode;
                if (code == RPC_E_DISCONNECTED || code == RPC_E_SERVERFAULT
                    || code == RPC_S_SERVER_UNAVAILABLE)
                    return true;
            }
            return false;
        }

        private static List<WordDocumentInfo> ReadOpenDocuments()
        {
            List<WordDocumentInfo> documents = new List<WordDocumentInfo>();
            // Reset first so the flag describes this read only, not an earlier one.
            lastReadDisconnected = false;

            try
            {
                object app = GetRunningWordApp();
                if (app == null)
                {
                    PerformanceLogger.Event("word", "запущенный Word не найден: {0}",
                        string.IsNullOrEmpty(LastConnectError) ? "GetActiveObject вернул пусто" : LastConnectError);
                    return documents; // Word не запущен или недоступен
                }
    
                // Cached only once an application was actually found; a failed lookup leaves the
                // previous value in place.
                wordApp = app;

                object docs = app.GetType().InvokeMember("Documents", BindingFlags.GetProperty, null, app, null);
                int count = (int)docs.GetType().InvokeMember("Count", BindingFlags.GetProperty, null, docs, null);

                // Word collections are 1-based, so items run from 1 through Count inclusive.
                for (int i = 1; i <= count; i++)
                {
                    try
                    {
                        object item = docs.GetType().InvokeMember("Item", BindingFlags.InvokeMethod, null, docs, new object[] { i });
                        string name = (string)item.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, item, null);
                        string full = "";
                        // FullName is read on its own so a failure there still lists the document,
                        // with an empty path, which makes MatchOpenDocument fall back on the name.
                        try
                        {
                            full = (string)item.GetType().InvokeMember("FullName", BindingFlags.GetProperty, null, item, null);
                        }
                        catch
                        {
                        }

                        documents.Add(new WordDocumentInfo { Name = name, FullPath = full, DocumentObject = item });
                    }
                    catch (Exception ex)
                    {
                        // Один нечитаемый документ не должен обрывать весь список.
                        if (IsDisconnected(ex)) lastReadDisconnected = true;
                        PerformanceLogger.Event("word", "документ {0} не прочитан: {1}", i, Short(ex));
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure before or outside the loop ends the read with whatever documents were
                // collected so far.
                if (IsDisconnected(ex)) lastReadDisconnected = true;
                LastConnectError = "Word не отвечает на запрос списка документов: " + ex.Message;
                PerformanceLogger.Event("word", "список документов не получен: {0}", Short(ex));
            }

            return documents;
        }

        // Класс и текст ошибки без трассы стека.
        private static string Short(Exception ex)
        {
            // A COMException gets its hex code in front, e.g. "0x80010108 COMException: …". Line
            // breaks become spaces, and a 200-character message is cut to its first 160 characters
            // plus an ellipsis.
            COMException com = ex as COMException;
            string code = com != null ? "0x" + com.ErrorCode.ToString("X8") + " " : "";
            string message = (ex.Message ?? "").Replace('\r', ' ').Replace('\n', ' ');
            if (message.Length > 160) message = message.Substring(0, 160) + "…";
            return code + ex.GetType().Name + ": " + message;
        }

        public static WordDocumentInfo SelectedDocument
        {
            get { return selectedDocument; }
            set { selectedDocument = value; }
        }

        internal static bool HasProbeApp
        {
            get { return probeApp != null; }
        }

        /// <summary>
        /// Marks the current thread as owner so a later EnsureOwnThread on the same thread keeps
        /// these references. A null doc clears the selection; otherwise the empty FullPath makes
        /// matching use the name.
        /// </summary>
        internal static void UseForProbe(object app, object doc, string name)
        {
            owner = Thread.CurrentThread.ManagedThreadId;
            probeApp = app;
            wordApp = app;
            selectedDocument = doc == null ? null
                : new WordDocumentInfo { Name = name, FullPath = "", DocumentObject = doc };
        }

        public static bool OpenDocument(string path)
        {
            // Fails at once for an empty path or a file that does not exist, before any COM work.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return false;

            object app = null;
            try
            {
                app = GetRunningWordApp();
                if (app == null)
                {
                    // Word не запущен — запускаем новый экземпляр.
                    Type wordType = ComActivation.TypeFromProgID("Word.Application");
                    if (wordType == null)
                    {
                        LastConnectError = "Microsoft Word не установлен.";
                        return false;
                    }
        
                    // No running instance and the type is registered, so a new Word process is
                    // started.
                    app = Activator.CreateInstance(wordType);
                }
    
                Com.TrySet(app, "Visible", true);
                object docs = Com.Get(app, "Documents");
                // Made absolute because the path is interpreted by the separate Word process, not
                // by this one.
                object opened = Com.Call(docs, "Open", Path.GetFullPath(path));
                if (opened == null) return false;
                try
                {
                    // Activation failure is ignored; the document is already open, so the call
                    // still counts as a success.
                    Com.Call(app, "Activate");
                }
                catch
                {
                }
    
                LastConnectError = null;
                return true;
            }
            catch (Exception ex)
            {
                LastConnectError = "Не удалось открыть документ: " + ex.Message;
                Log("OpenDocument: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Word ends paragraphs with '\r'; those become '\n' and the result is trimmed. Empty text
        /// or any error gives null.
        /// </summary>
        public static string GetDocumentText(object doc)
        {
            if (doc == null) return null;

            try
            {
                object content = Com.Get(doc, "Content");
                string text = Com.GetString(content, "Text");
                if (string.IsNullOrEmpty(text)) return null;
                return text.Replace('\r', '\n').Trim();
            }
            catch (Exception ex)
            {
                Log("GetDocumentText: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The document is activated first because Selection belongs to the application's active
        /// window, so the text lands in this document. TypeParagraph then leaves the cursor on a
        /// new empty paragraph.
        /// </summary>
        public static bool InsertTextAtCursor(object doc, string text)
        {
            if (doc == null || string.IsNullOrEmpty(text)) return false;

            try
            {
                object app = Com.Get(doc, "Application");
                Com.Call(doc, "Activate");
                object selection = Com.Get(app, "Selection");
                if (selection == null) return false;
                Com.Call(selection, "TypeText", text);
                Com.Call(selection, "TypeParagraph");
                return true;
            }
            catch (Exception ex)
            {
                Log("InsertTextAtCursor: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Overload chain that fills defaults in turn: no template, then WorkKind.Unknown, then
        /// false for the final flag.
        /// </summary>
        public static bool InsertOrReplaceGeneratedSection(object doc, string kind, string text)
        {
            return InsertOrReplaceGeneratedSectionWithTemplate(doc, kind, text, null);
        }

        public static bool InsertOrReplaceGeneratedSectionWithTemplate(object doc, string kind, string text, FormatTemplate template)
        {
            return InsertOrReplaceGeneratedSectionWithTemplate(doc, kind, text, template, WorkKind.Unknown);
        }
        public static bool InsertOrReplaceGeneratedSectionWithTemplate(object doc, string kind, string text, FormatTemplate template, WorkKind workKind)
        {
            return InsertOrReplaceGeneratedSectionWithTemplate(doc, kind, text, template, workKind, false);
        }
    }
}
