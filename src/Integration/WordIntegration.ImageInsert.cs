/*
 * Inserts a bitmap into the chosen Word document as an inline picture, with an optional justified
 * description paragraph above it and a numbered "Рисунок" caption below it, driving Word through
 * late-bound COM calls. The flow runs in this order: check the image and the selected document,
 * get the Word application, switch off screen updating, compute the next figure number, and choose
 * the placement via PicturePlace. It then fixes the description's figure number, may add the work
 * heading, types the description, and adds the picture from a temporary PNG before scaling it.
 * Last it adds and formats the caption, updates numbering when the picture lands mid-document, and
 * fits the layout. The outer finally restores the conclusion bookmark and screen updating, and
 * failures come back as false with a user-facing message in LastConnectError.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using WindowCapture.App;

namespace WindowCapture.Integration
{
    public static partial class WordIntegration
    {
        public static bool InsertImageWithCaption(Bitmap image, string description, string captionText, string pictureTag = null)
        {
            // Cleared first so that the final catch can tell whether an earlier step already left
            // a more specific message, because it only fills LastConnectError when it is still
            // empty.
            LastConnectError = null;
            bool tall;
            try
            {
                // Reading Width or Height of a disposed Bitmap throws, so the catch below turns
                // both a missing and a disposed image into the same "open the snapshot again"
                // message.
                if (image == null || image.Width <= 0 || image.Height <= 0)
                    throw new ArgumentException("Нет изображения для вставки.");
                // A picture counts as tall when its height exceeds its width times TallRatio; tall
                // pictures may start their own page and get a larger height limit when scaled.
                tall = image.Height > image.Width * TallRatio;
            }
            catch
            {
                LastConnectError = "Изображение недоступно. Откройте снимок заново.";
                return false;
            }
            Log("=== InsertImageWithCaption start ===");
            Log("Description: " + (description ?? "null"));
            Log("Caption: " + (captionText ?? "null"));

            // Fails before any Word call is made, so nothing in the document is touched.
            if (selectedDocument == null || selectedDocument.DocumentObject == null)
            {
                Log("ERROR: selectedDocument is null");
                LastConnectError = "Документ для вставки не выбран.";
                PerformanceLogger.Event("word", "вставка отменена: документ не выбран");
                return false;
            }

            // When the conclusion bookmark is removed for the insertion, escapedConclusion holds
            // the document and the two positions record where the mark was, so the outer finally
            // can put it back even after a failure.
            object escapedConclusion = null;
            int conclusionStart = -1;
            int conclusionEnd = -1;

            // Length of the content before anything is inserted, handed to RestoreConclusionMark
            // together with the recorded positions.
            int contentEndBefore = 0;

            // Remembered so the finally only switches redraw back on if this call switched it off.
            object screenUpdateApp = null;
            bool screenUpdatingWasOn = false;

            try
            {
                dynamic doc = selectedDocument.DocumentObject;
                // Without a cached application the running Word instance is fetched and cached in
                // wordApp for later calls.
                dynamic app = wordApp;
                if (app == null)
                {
                    Log("wordApp is null, getting running Word app...");
                    app = GetRunningWordApp();
                    if (app == null)
                    {
                        Log("ERROR: Could not get Word app");
                        return false;
                    }
                    wordApp = app;
                }

                // Turning off redraw is optional: on failure screenUpdateApp is nulled so the
                // finally skips re-enabling, and the insertion carries on.
                try
                {
                    screenUpdateApp = app;
                    screenUpdatingWasOn = Convert.ToBoolean(Com.Get(app, "ScreenUpdating"));
                    if (screenUpdatingWasOn) Com.Set(app, "ScreenUpdating", false);
                }
                catch (Exception screenError)
                {
                    screenUpdateApp = null;
                    Log("ScreenUpdating: " + screenError.Message);
                }

                Log("Getting next figure number...");
                // The timer is disposed in a finally so the stage is timed even when
                // GetNextFigureNumber throws.
                IDisposable figureNumberTimer = PerformanceLogger.Time("вставка", "этап: номер рисунка");
                int figureNumber;
                try
                {
                    figureNumber = GetNextFigureNumber(doc);
                }
                finally
                {
                    if (figureNumberTimer != null) figureNumberTimer.Dispose();
                }
                Log("Next figure number: " + figureNumber);

                // Activating the document makes the application's Selection, read next, belong to
                // this document's window.
                doc.GetType().InvokeMember("Activate", BindingFlags.InvokeMethod, null, doc, null);

                dynamic selection = app.GetType().InvokeMember(
                    "Selection",
                    BindingFlags.GetProperty, null, app, null);
                // Starts as the whole document content; only the end-of-document branch uses it
                // directly, collapsing it to the end.
                dynamic range = doc.GetType().InvokeMember(
                    "Content",
                    BindingFlags.GetProperty, null, doc, null);

                // Filled by PicturePlace through out parameters and used to choose one of the four
                // placement branches below.
                int reportHeadStart = -1;
                int reportSecondStart = -1;
                int reportFreeParagraph = -1;
                bool addWorkHeading = false;
                bool headingBeforePlace = false;

                IDisposable placeTimer = PerformanceLogger.Time("вставка", "этап: место вставки");
                int insertionPoint;
                try
                {
                    // Placement order (PicturePlace, shared with the context for the description):
                    // the cursor position wins; otherwise a free spot before the conclusion;
                    // otherwise, only when no conclusion heading was found, the spot before the
                    // conclusion heading; otherwise the document end.
                    insertionPoint = PicturePlace((object)doc, (object)selection, out reportFreeParagraph,
                        out reportHeadStart, out reportSecondStart, out headingBeforePlace);
                }
                finally
                {
                    if (placeTimer != null) placeTimer.Dispose();
                }

                // Cursor placement: the picture gets its own paragraph at the position
                // PicturePlace returned.
                if (insertionPoint >= 0)
                {
                    range = OwnParagraphAt(doc, insertionPoint);
                    PerformanceLogger.Event("word", "рисунок вставляется в место курсора, позиция {0}",
                        Com.GetInt(range, "Start"));
                }
                else if (headingBeforePlace)
                {
                    // Before the conclusion heading, without touching the conclusion bookmark.
                    range = OpenParagraphBefore(doc, reportFreeParagraph, false);
                    PerformanceLogger.Event("word",
                        "рисунок вставляется в конец основной части — перед заголовком вывода, в позицию {0}",
                        Com.GetInt(range, "Start"));
                }
                else if (reportFreeParagraph > 0)
                {
                    // Free spot before the conclusion: the bookmark is deleted for the duration of
                    // the insertion and its recorded bounds are kept for the restore in the outer
                    // finally.
                    contentEndBefore = Com.GetInt(Com.Get(doc, "Content"), "End");
                    Com.Call(Com.Call(Com.Get(doc, "Bookmarks"), "Item", ConclusionBookmark), "Delete");
                    escapedConclusion = doc;
                    conclusionStart = reportHeadStart;
                    conclusionEnd = reportSecondStart;
                    range = OpenParagraphBefore(doc, reportFreeParagraph);
                    PerformanceLogger.Event("word", "рисунок вставляется перед выводом, в позицию {0}",
                        Com.GetInt(range, "Start"));
                }
                else
                {
                    // Collapse with 0 moves the range to its end, i.e. the end of the document.
                    range.GetType().InvokeMember("Collapse",
                        BindingFlags.InvokeMethod, null, range, new object[] { 0 });

                    // The work heading is only considered for the first figure; lab documents skip
                    // it because a later step adds it.
                    addWorkHeading = figureNumber == 1 && NeedsWorkHeading(doc, DocumentTextEnd(doc));
                    if (addWorkHeading && IsLabDocument(doc))
                    {
                        addWorkHeading = false;
                        PerformanceLogger.Event("word",
                            "лабораторная без вывода — «{0}» не ставлю, его добавит «Оформить работу»", WorkHeading);
                    }
                    // When the heading will be added, the range stays at the document end and the
                    // heading block further down positions the selection itself.
                    if (!addWorkHeading) range = OwnParagraphAtEnd(doc);
                }

                // Mid-document placements renumber from the figures before the insertion point.
                // Example: figures 1–3 exist so the requested number is 4; inserting after figure
                // 1 makes FiguresBefore return 1 and figureNumber 2.
                int requestedNumber = figureNumber;
                if (insertionPoint >= 0 || headingBeforePlace)
                {
                    int previousNumber = FiguresBefore(doc,
                        Com.GetInt(range, "Start"));
                    if (previousNumber >= 0) figureNumber = previousNumber + 1;
                }

                if (!string.IsNullOrEmpty(description))
                {
                    // A %PICNUM% placeholder takes the final number; otherwise the regex rewrites
                    // "рисунок 4", "рис. 4" or "рис. № 4" to the new number, and (?!\d) keeps "45"
                    // untouched. Example: "см. рис. 4" with requested 4 and final 2 becomes "см.
                    // рис. 2".
                    if (description.Contains("%PICNUM%"))
                        description = description.Replace("%PICNUM%", figureNumber.ToString());
                    else if (figureNumber != requestedNumber)
                        description = System.Text.RegularExpressions.Regex.Replace(
                            description,
                            @"((?:рисун\w*|рис\.)\s*(?:№\s*)?)" + requestedNumber + @"(?!\d)", "${1}" + figureNumber,
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }

                // From here on everything is typed at the selection, so the chosen range must be
                // selected first.
                range.GetType().InvokeMember("Select",
                    BindingFlags.InvokeMethod, null, range, null);

                // Free-spot case: the heading goes at the selection start, told whether non-blank
                // text precedes it, and the selection then moves past the heading plus its
                // paragraph mark (length + 1).
                if (figureNumber == 1 && reportFreeParagraph > 0)
                {
                    try
                    {
                        int selStart = Com.GetInt(selection, "Start");
                        if (NeedsWorkHeading(doc, selStart))
                        {
                            InsertWorkHeading(doc, selStart, selStart > 0
                                && Com.GetString(Com.Call(doc, "Range", 0, selStart), "Text")
                                    .Trim().Length > 0,
                                IsLabDocument(doc));
                            dynamic after = Com.Call(doc, "Range",
                                selStart + WorkHeading.Length + 1, selStart + WorkHeading.Length + 1);
                            Com.Call(after, "Select");
                        }
                    }
                    catch (Exception ex) { Log("WorkHeading: " + ex.Message); }
                }
                else if (figureNumber == 1 && insertionPoint < 0)
                {
                    try
                    {
                        if (addWorkHeading)
                        {
                            int textEnd = DocumentTextEnd(doc);
                            dynamic lastPara = Com.Get(Com.Get(doc, "Paragraphs"), "Last");
                            bool lastEmpty = Com.GetString(Com.Get(lastPara, "Range"), "Text")
                                .Trim().Length == 0;
                            int headingStart = textEnd;
                            if (!lastEmpty)
                            {
                                dynamic end = Com.Call(doc, "Range", textEnd, textEnd);
                                Com.Set(end, "Text", "\r");
                                headingStart = textEnd + 1;
                            }
                            InsertWorkHeading(doc, headingStart, headingStart > 0 && Com.GetString(
                                Com.Call(doc, "Range", 0, headingStart), "Text").Trim().Length > 0,
                                false);
                            dynamic endRange = Com.Get(doc, "Content");
                            Com.Call(endRange, "Collapse", 0);
                            Com.Call(endRange, "Select");
                        }
                    }
                    catch (Exception ex) { Log("WorkHeading: " + ex.Message); }
                }

                // Only tall pictures with PullBlocks set start their own page; the returned start
                // stays -1 on failure and is passed to FitReportPicture.
                bool pullNewPage = tall && PullBlocks;
                int ownPageStart = -1;
                if (pullNewPage)
                {
                    try { ownPageStart = StartOwnPage(doc, selection); }
                    catch (Exception ex) { Log("StartOwnPage: " + ex.Message); }
                }

                // Start of the whole inserted block (description, picture, caption), used later to
                // shift references and to fit the layout.
                int selBefore = Com.GetInt(selection, "Start");

                // Description text: Times New Roman 14 pt, colour 0 (black), not bold or italic.
                if (!string.IsNullOrEmpty(description))
                {
                    dynamic descFont = selection.GetType().InvokeMember(
                        "Font",
                        BindingFlags.GetProperty, null, selection, null);
                    descFont.GetType().InvokeMember("Name", 
                        BindingFlags.SetProperty, null, descFont, new object[] { "Times New Roman" });
                    descFont.GetType().InvokeMember("Size",
                        BindingFlags.SetProperty, null, descFont, new object[] { 14f });
                    descFont.GetType().InvokeMember("Color",
                        BindingFlags.SetProperty, null, descFont, new object[] { 0 });
                    Com.TrySet(descFont, "Bold", 0);    
                    Com.TrySet(descFont, "Italic", 0);

                    dynamic descPara = selection.GetType().InvokeMember(
                        "ParagraphFormat",
                        BindingFlags.GetProperty, null, selection, null);
                    // OutlineLevel 10 marks it as body text; KeepWithNext -1 (true) keeps it on
                    // the picture's page; LineSpacingRule 5 (multiple) with 18 pt gives 1.5 lines;
                    // a 35.4 pt first-line indent; Alignment 3 justifies.
                    Com.TrySet(descPara, "OutlineLevel", 10);   
                    Com.TrySet(descPara, "SpaceBefore", 0f);
                    Com.TrySet(descPara, "SpaceAfter", 0f);
                    Com.TrySet(descPara, "PageBreakBefore", 0);
                    Com.TrySet(descPara, "KeepWithNext", -1);
                    Com.TrySet(descPara, "KeepTogether", -1);
                    Com.TrySet(descPara, "LeftIndent", 0f);
                    Com.TrySet(descPara, "RightIndent", 0f);
                    descPara.GetType().InvokeMember("LineSpacingRule", 
                        BindingFlags.SetProperty, null, descPara, new object[] { 5 }); 
                    descPara.GetType().InvokeMember("LineSpacing",
                        BindingFlags.SetProperty, null, descPara, new object[] { 18f }); 
                    descPara.GetType().InvokeMember("FirstLineIndent", 
                        BindingFlags.SetProperty, null, descPara, new object[] { 35.4f });
                    descPara.GetType().InvokeMember("Alignment",
                        BindingFlags.SetProperty, null, descPara, new object[] { 3 }); 

                    // TypeParagraph leaves the selection in a fresh paragraph for the picture,
                    // which inherits this formatting, hence the reset below.
                    selection.GetType().InvokeMember("TypeText",
                        BindingFlags.InvokeMethod, null, selection, new object[] { description });
                    selection.GetType().InvokeMember("TypeParagraph",
                        BindingFlags.InvokeMethod, null, selection, null);
                }

                // Tick-based name in the temp folder; the file is deleted in the inner finally
                // whether or not the insertion succeeds.
                string tempPath = Path.Combine(Path.GetTempPath(), "wc_temp_" + DateTime.Now.Ticks + ".png");
                image.Save(tempPath, ImageFormat.Png);
                try
                {

                // Picture paragraph: no first-line indent, centred (1), single line spacing (0) so
                // the line height follows the picture.
                dynamic picPara = selection.GetType().InvokeMember(
                    "ParagraphFormat",
                    BindingFlags.GetProperty, null, selection, null);
                picPara.GetType().InvokeMember("FirstLineIndent", 
                    BindingFlags.SetProperty, null, picPara, new object[] { 0f });
                picPara.GetType().InvokeMember("Alignment",
                    BindingFlags.SetProperty, null, picPara, new object[] { 1 }); 
                picPara.GetType().InvokeMember("LineSpacingRule",
                    BindingFlags.SetProperty, null, picPara, new object[] { 0 }); 

                dynamic shapes = selection.GetType().InvokeMember(
                    "InlineShapes",
                    BindingFlags.GetProperty, null, selection, null);

                // Arguments are LinkToFile false and SaveWithDocument true, so the picture is
                // stored in the document and the temp file can go.
                dynamic picture = shapes.GetType().InvokeMember(
                    "AddPicture",
                    BindingFlags.InvokeMethod, null, shapes, new object[] { tempPath, false, true });

                // The tag is written to the shape's Title; a failure is only logged.
                if (!string.IsNullOrEmpty(pictureTag)
                    && !Com.TrySet(picture, "Title", pictureTag))
                    Log("метка рисунка не записана: " + pictureTag);

                // KeepWithNext on the picture's paragraph keeps it on the same page as the
                // caption.
                dynamic shapePara = Com.Get(Com.Get(picture, "Range"), "ParagraphFormat");
                Com.TrySet(shapePara, "KeepWithNext", -1);   
                Com.TrySet(shapePara, "SpaceBefore", 0f);
                Com.TrySet(shapePara, "SpaceAfter", 0f);
                Com.TrySet(shapePara, "PageBreakBefore", 0);
                Com.TrySet(shapePara, "LeftIndent", 0f);
                Com.TrySet(shapePara, "RightIndent", 0f);

                float width = (float)picture.GetType().InvokeMember("Width",
                    BindingFlags.GetProperty, null, picture, null);
                float height = (float)picture.GetType().InvokeMember("Height",
                    BindingFlags.GetProperty, null, picture, null);

                // Width limit is 425 pt or the text width between margins, whichever is smaller,
                // never below 20; height limit is 240 pt, or for tall pictures the free page
                // height minus 120 pt when that is larger.
                float imageMaxWidth = 425f;
                float imageMaxHeight = 240f;
                dynamic pageSetup = Com.Get(Com.Get(picture, "Range"), "PageSetup");
                imageMaxWidth = Math.Max(20f, Math.Min(imageMaxWidth,
                    Convert.ToSingle(Com.Get(pageSetup, "PageWidth"))
                    - Convert.ToSingle(Com.Get(pageSetup, "LeftMargin"))
                    - Convert.ToSingle(Com.Get(pageSetup, "RightMargin"))));
                if (tall)
                {
                    float freePage = Convert.ToSingle(Com.Get(pageSetup, "PageHeight"))
                        - Convert.ToSingle(Com.Get(pageSetup, "TopMargin"))
                        - Convert.ToSingle(Com.Get(pageSetup, "BottomMargin"));
                    imageMaxHeight = Math.Max(imageMaxHeight, freePage - 120f);
                }
                // One scale for both axes keeps the aspect ratio and never enlarges. Example: 850
                // × 300 pt gives scaleX 0.5 and scaleY 0.8, so 0.5 and a 425 × 150 picture.
                float scaleX = width > imageMaxWidth ? imageMaxWidth / width : 1f;
                float scaleY = height > imageMaxHeight ? imageMaxHeight / height : 1f;
                float scale = Math.Min(scaleX, scaleY);
                if (scale < 1f)
                {
                    float newWidth = width * scale;
                    float newHeight = height * scale;
                    picture.GetType().InvokeMember("Width",
                        BindingFlags.SetProperty, null, picture, new object[] { newWidth });
                    picture.GetType().InvokeMember("Height",
                        BindingFlags.SetProperty, null, picture, new object[] { newHeight });
                }

                // Collapsing to the end of the picture and typing a paragraph creates the empty
                // paragraph that receives the caption.
                dynamic rangeAfter = Com.Get(picture, "Range");
                Com.Call(rangeAfter, "Collapse", 0); 
                Com.Call(rangeAfter, "Select");

                // Without a title the caption holds only the label and its number.
                bool captionHasTitle = !string.IsNullOrWhiteSpace(captionText);
                if (!captionHasTitle)
                {
                    PerformanceLogger.Event("вставка",
                        "подпись без названия: сервис его не дал — «Рисунок N» без названия");
                }
                selection.GetType().InvokeMember("TypeParagraph",
                    BindingFlags.InvokeMethod, null, selection, null);

                IDisposable captionTimer = PerformanceLogger.Time("вставка", "этап: подпись");
                // Makes sure the "Рисунок" label exists before InsertCaption uses it.
                EnsureFigureCaptionLabel(app);
                // Arguments: label, title as separator plus trimmed text, default title position,
                // position 1 (below) and label not excluded.
                selection.GetType().InvokeMember("InsertCaption",
                    BindingFlags.InvokeMethod, null, selection, new object[]
                    {
                        "Рисунок",
                        captionHasTitle
                            ? FigureSeparatorForInsert() + captionText.Trim()
                            : "",        
                        Type.Missing,    
                        1,               
                        false            
                    });

                // The first paragraph of the selection after InsertCaption is the caption; it is
                // selected so the formatting below applies to it.
                dynamic paraToFormat = Com.Call(Com.Get(selection, "Paragraphs"), "Item", 1);
                dynamic rangeCaption = Com.Get(paraToFormat, "Range");
                Com.Call(rangeCaption, "Select");

                dynamic capFont = selection.GetType().InvokeMember(
                    "Font",
                    BindingFlags.GetProperty, null, selection, null);
                capFont.GetType().InvokeMember("Name",
                    BindingFlags.SetProperty, null, capFont, new object[] { "Times New Roman" });
                capFont.GetType().InvokeMember("Size", 
                    BindingFlags.SetProperty, null, capFont, new object[] { 12f });
                capFont.GetType().InvokeMember("Color",
                    BindingFlags.SetProperty, null, capFont, new object[] { 0 });
                capFont.GetType().InvokeMember("Italic",
                    BindingFlags.SetProperty, null, capFont, new object[] { false });
                Com.TrySet(capFont, "Bold", 0);

                dynamic capPara = selection.GetType().InvokeMember(
                    "ParagraphFormat",
                    BindingFlags.GetProperty, null, selection, null);
                // KeepWithNext is off so the caption does not chain onto the following text; 3 pt
                // before and 6 pt after separate it from the picture and body.
                Com.TrySet(capPara, "KeepWithNext", 0);
                Com.TrySet(capPara, "KeepTogether", -1);
                Com.TrySet(capPara, "OutlineLevel", 10);
                Com.TrySet(capPara, "SpaceBefore", 3f);
                Com.TrySet(capPara, "SpaceAfter", 6f);
                Com.TrySet(capPara, "PageBreakBefore", 0);
                Com.TrySet(capPara, "LeftIndent", 0f);
                Com.TrySet(capPara, "RightIndent", 0f);
                capPara.GetType().InvokeMember("Alignment",
                    BindingFlags.SetProperty, null, capPara, new object[] { 1 }); 
                capPara.GetType().InvokeMember("FirstLineIndent",
                    BindingFlags.SetProperty, null, capPara, new object[] { 0f });
                capPara.GetType().InvokeMember("LineSpacingRule",
                    BindingFlags.SetProperty, null, capPara, new object[] { 0 });

                // The end is read before InsertParagraphAfter, which runs on a duplicate so
                // rangeCaption keeps its bounds; tail is the empty spot after the caption for the
                // next picture.
                int captionEnd = Com.GetInt(rangeCaption, "End");
                Com.Call(Com.Get(rangeCaption, "Duplicate"), "InsertParagraphAfter");
                dynamic tail = doc.GetType().InvokeMember("Range",
                    BindingFlags.InvokeMethod, null, doc, new object[] { captionEnd, captionEnd });
                try { NormalizeEmptyParagraphs(doc, captionEnd, captionEnd); }
                catch (Exception ex) { Log("место за подписью: " + ex.Message); }
                Com.Call(tail, "Select");

                captionTimer.Dispose();

                // When the picture went in mid-document, fields from the caption to the end are
                // updated so later caption numbers follow the new one.
                if (insertionPoint >= 0 || headingBeforePlace)
                {
                    try
                    {
                        int textStart = Com.GetInt(rangeCaption, "Start");
                        int textEnd = Com.GetInt(Com.Get(doc, "Content"), "End");
                        Com.Call(Com.Get(doc.GetType().InvokeMember(
                            "Range", BindingFlags.InvokeMethod, null, doc,
                            new object[] { textStart, textEnd }), "Fields"), "Update");
                    }
                    catch (Exception ex) { Log("обновление номеров подписей: " + ex.Message); }
                }

                // Only when the number moved down: references to the numbers between the final
                // number and requestedNumber - 1 are shifted, outside the new block from selBefore
                // to the caption end. Example: requested 4, final 2 passes 2 and 3.
                if ((insertionPoint >= 0 || headingBeforePlace)
                    && figureNumber <= requestedNumber - 1)
                    ShiftFigureReferences(doc, figureNumber, requestedNumber - 1,
                        selBefore, Com.GetInt(rangeCaption, "End"));

                IDisposable fitTimer = PerformanceLogger.Time("вставка", "этап: подгонка вёрстки");
                try
                {
                    // Layout fitting gets the block start, the caption range, the tall flag and
                    // the own-page start.
                    FitReportPicture(doc, picture, selBefore, rangeCaption, tall,
                        ownPageStart);
                }
                finally
                {
                    if (fitTimer != null) fitTimer.Dispose();
                }

                // Reselects the spot after the caption, since fitting may have moved the
                // selection.
                try { Com.Call(tail, "Select"); }
                catch (Exception ex) { Log("место следующего рисунка: " + ex.Message); }
                }
                finally
                {
                    // Deletion errors are ignored so a leftover temp file never turns a finished
                    // insertion into a failure.
                    try { File.Delete(tempPath); } catch { }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log("ERROR: " + ex.Message);
                PerformanceLogger.Event("word", "вставка не прошла: {0}", Short(ex));

                // A lost connection drops the cached Word state and asks the user to pick the
                // document again; otherwise an earlier specific message wins over Word's text.
                if (IsDisconnected(ex))
                {
                    Forget();
                    LastConnectError = "Word перезапускался, и связь с документом потеряна. "
                        + "Выберите документ заново.";
                }
                else if (string.IsNullOrEmpty(LastConnectError))
                    LastConnectError = "Word отказал при вставке: " + ex.Message;
                return false;
            }
            finally
            {
                // Runs on success and failure alike: the conclusion bookmark comes back, and
                // redraw is re-enabled only if this call turned it off.
                if (escapedConclusion != null)
                    RestoreConclusionMark(escapedConclusion, conclusionStart, conclusionEnd,
                        contentEndBefore);
                if (screenUpdateApp != null && screenUpdatingWasOn)
                {
                    try { Com.Set(screenUpdateApp, "ScreenUpdating", true); }
                    catch (Exception ex)
                    { PerformanceLogger.Error("word", "включение перерисовки Word", ex); }
                }
            }
        }
    }
}
