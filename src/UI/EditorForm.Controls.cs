/*
 * Handles the editor's finishing actions: quick insertion of the cropped snapshot into an open
 * Word document, saving and opening image files, rendering the final composite image, and the
 * frameless window's lifetime and Win32 message handling. Quick insertion runs through a
 * QuickAiRequest. The request is stored in quickAiRequest, and every asynchronous continuation
 * goes through QueueQuickAiUi and IsQuickAiActive, so results that arrive after cancellation,
 * after a newer request or after the form closes are dropped. quickAIInProgress is the reentrancy
 * guard; FinishQuickAi or CancelQuickAi resets it. RenderFinalImage layers the base image,
 * highlight cut-outs and annotations in a fixed order inside cropRect.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using WindowCapture.Models;
using WindowCapture.Helpers;
using WindowCapture.Native;
using WindowCapture.Effects;

namespace WindowCapture.UI {
    public partial class EditorForm {
        
        /// <summary>
        /// Starts a quick insert of the current crop into Word. It goes through a chain of guards,
        /// each of which stops early and resets quickAIInProgress where it had been set. If the
        /// background insert queue exists, the image is handed off and the form closes. Otherwise a
        /// QuickAiRequest is built and RunQuickAi asks the model for a description. In that path
        /// quickAIInProgress stays true until FinishQuickAi or CancelQuickAi runs.
        /// </summary>
        private void QuickAIInsert() {
            if (RefuseInSeries("быстрая вставка")) return;
            // The flag is only cleared by the early exits below, FinishQuickAi or CancelQuickAi,
            // so a second trigger during a pending model call is logged and ignored.
            if (quickAIInProgress) {
                App.PerformanceLogger.Event("вставка", "пропущено: предыдущая вставка ещё идёт");
                return;
            }
            quickAIInProgress = true;
            App.PerformanceLogger.Event("вставка", "начало быстрой вставки");
            // When the AI service is not ready, the flag is reset first and the ordinary Word
            // export runs instead, so the user still gets the picture without a caption.
            if (!Integration.AiService.IsReady) {
                App.PerformanceLogger.Event("вставка", "ОТКАЗ: подписка не готова — {0}", Integration.AiService.NotReadyMessage);
                quickAIInProgress = false;
                ExportToWord(false);
                return;   
            }

            // The document list is fetched fresh on every run. The remembered document is only
            // trusted if it still appears in this list.
            List<Integration.WordDocumentInfo> available;
            using (App.PerformanceLogger.Time("вставка", "опрос открытых документов Word"))
                available = Integration.WordIntegration.GetOpenDocuments();
            App.PerformanceLogger.Event("вставка", "документов в Word: {0}", available.Count);
            // An empty list means nothing can be targeted. The connector's last error is shown
            // when there is one; otherwise a generic hint about opening a document is used.
            if (available.Count == 0) {
                string err = Integration.WordIntegration.LastConnectError;
                if (string.IsNullOrEmpty(err)) err = "Откройте документ в Word — программа вставляет рисунки в уже открытый документ.";
                App.PerformanceLogger.Event("вставка", "ОТКАЗ: нет открытых документов — {0}", err);
                NotifyUser("Word недоступен", err, ToolTipIcon.Error, 7000);
                quickAIInProgress = false;
                return;   
            }

            // Prefer the document remembered from the previous successful run. Fall
            // back to Word's front document so a stale object from WPS or a closed
            // Word instance cannot hide the real document being edited.
            Integration.WordDocumentInfo activeDoc = ResolveLiveDocument(available, Integration.WordIntegration.SelectedDocument, true);
            // The resolved document is written back, so the next run prefers it. Since available
            // is non-empty and fallback is allowed, activeDoc is never null here.
            Integration.WordIntegration.SelectedDocument = activeDoc;

            // The composite includes all canvas layers. A null result aborts before any Word
            // change, with the flag reset.
            Bitmap fullImage = canvas.GetFullCompositeImage();
            if (fullImage == null) {
                App.PerformanceLogger.Event("вставка", "ОТКАЗ: холст не отдал изображение");
                NotifyUser("Ошибка", "Не удалось получить изображение", ToolTipIcon.Error, 3000);
                quickAIInProgress = false;
                return;
            }

            // Crop to the canvas logical rect.
            Bitmap cropped;
            // When cropRect covers the whole composite, the composite itself is used without a
            // copy. For example, a 1200x800 image with cropRect (0,0,1200,800) takes this branch.
            if (cropRect.X == 0 && cropRect.Y == 0 && cropRect.Width == fullImage.Width && cropRect.Height == fullImage.Height) {
                cropped = fullImage;
            } else {
                // A partial crop is copied into a new 32-bit ARGB bitmap of the crop size, with
                // the source rectangle mapped to (0,0).
                cropped = new Bitmap(cropRect.Width, cropRect.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(cropped)) {
                    g.DrawImage(fullImage, new Rectangle(0, 0, cropRect.Width, cropRect.Height), cropRect, GraphicsUnit.Pixel);
                }
                // Only the uncropped composite is released here. The cropped bitmap is owned by
                // the queue or the request from now on.
                fullImage.Dispose();
            }
            App.PerformanceLogger.Event("вставка", "документ «{0}», картинка {1}x{2} — запрашиваю описание", activeDoc.Name, cropped.Width, cropped.Height);
            // Fire-and-forget path: hand the finished image to the background queue
            // and close immediately.
            if (App.BackgroundInsert.Available) {
                // The model-facing copy is optional. If building it throws, the job still proceeds
                // with null and the failure is only logged.
                Bitmap jobDim = null;
                try { jobDim = GetCroppedImageForModel(); }
                catch (Exception ex) { App.PerformanceLogger.Event("вставка", "кадр без затемнения не собран: {0}", ex.Message); }
                // The queued job gets the crop, the optional model copy, the target document, the
                // mark state and summaries, and the focus. Its tag is "autoformat:" plus the
                // picture tag id, which is the same tag format used in the foreground path below.
                App.BackgroundInsert.Enqueue(cropped, jobDim, activeDoc, HasMarks, MarkSummaries(), false, FocusForModel(), "autoformat:" + PictureTagId());
                CommitAssignmentCapture();
                quickAIInProgress = false;
                FlyAwayAndClose();
                return;
            }
            NotifyUser("Обработка", "Генерация описания…", ToolTipIcon.Info, 3000);
            string previousPicturesContext = null;
            try {
                // Describes up to three recent pictures from the document as context for the
                // model. Any failure leaves the context null and is swallowed.
                previousPicturesContext = App.AssignmentManager.DescribeContext(Integration.WordIntegration.GetRecentContext(3));
            } catch { }
            Bitmap dimmedCopy = null;
            try { dimmedCopy = GetCroppedImageForModel(); }
            catch (Exception ex) { App.PerformanceLogger.Event("вставка", "кадр без затемнения не собран: {0}", ex.Message); }
            QuickAiRequest request = new QuickAiRequest(cropped, dimmedCopy, activeDoc);
            request.Marked = HasMarks;
            request.Marks = MarkSummaries();
            request.Focus = FocusForModel();
            request.PictureTag = "autoformat:" + PictureTagId();
            // Storing the request makes it the active one. Any older request stops passing
            // IsQuickAiActive from this point.
            quickAiRequest = request;
            // takeover is false for the normal quick insert.
            RunQuickAi(request, previousPicturesContext, false);
        }

        /// <summary>
        /// Picks the entry in documents that matches the remembered document. It returns null for a
        /// null or empty list. Matching is tried in this order: the same non-null document object
        /// by reference; then, if the remembered entry has a full path, a case-insensitive path
        /// match; otherwise a name match, but only when exactly one document has that name. With
        /// allowFallback set, the first listed document is returned whenever no match is found;
        /// otherwise the result is null.
        /// </summary>
        internal static Integration.WordDocumentInfo ResolveLiveDocument(IList<Integration.WordDocumentInfo> documents,
                                                                         Integration.WordDocumentInfo remembered,
                                                                         bool allowFallback = false) {
            if (documents == null || documents.Count == 0) return null;
            // With nothing remembered there is nothing to match, so the result depends only on
            // allowFallback.
            if (remembered == null) return allowFallback ? documents[0] : null;
            for (int i = 0; i < documents.Count; i++) {
                // Reference equality on the live document object is the strongest match. It is
                // only accepted when the remembered object is non-null, so two null objects never
                // count as equal.
                if (ReferenceEquals(documents[i].DocumentObject, remembered.DocumentObject) &&
                    remembered.DocumentObject != null)
                    return documents[i];
            }
            // When the remembered entry has a path, names are not consulted at all, even if no
            // path matches. A document renamed or moved since then falls through to the fallback.
            if (!string.IsNullOrEmpty(remembered.FullPath)) {
                for (int i = 0; i < documents.Count; i++)
                    if (!string.IsNullOrEmpty(documents[i].FullPath) &&
                        string.Equals(documents[i].FullPath, remembered.FullPath, StringComparison.OrdinalIgnoreCase))
                        return documents[i];
            } else if (!string.IsNullOrEmpty(remembered.Name)) {
                // Names are only used without a path. Two open documents with the same name, such
                // as two unsaved "Document1" windows, make the match ambiguous: the loop clears
                // match and stops, and the fallback applies.
                Integration.WordDocumentInfo match = null;
                for (int i = 0; i < documents.Count; i++) {
                    if (!string.Equals(documents[i].Name, remembered.Name, StringComparison.OrdinalIgnoreCase)) continue;
                    if (match != null) { match = null; break; }
                    match = documents[i];
                }
                if (match != null) return match;
            }
            // This is reached when nothing matched. The same rule as for a null remembered entry
            // applies.
            return allowFallback ? documents[0] : null;
        }

        /// <summary>
        /// Asks the model for a caption, then on the UI thread picks the target document and
        /// bookmark, applies any textual marks, and queues the background insert. The result, a
        /// failure included, goes through QueueQuickAiUi, so it drops out once the request is no
        /// longer active.
        /// </summary>
        private void RunQuickAi(QuickAiRequest request, string previousContext, bool takeover) {
            Integration.AiService.DescribeAsync(request.ImageForModel, previousContext,
                aiResult => QueueQuickAiUi(request, delegate {
                    // The active check is repeated inside the UI callback, because the request may
                    // have been finished or replaced after QueueQuickAiUi posted it.
                    if (!IsQuickAiActive(request)) return;
                    string aiText = aiResult.Description;
                    // An empty description ends the request without inserting anything. The
                    // model's message is shown if present.
                    if (string.IsNullOrEmpty(aiText)) {
                        App.PerformanceLogger.Event("вставка", "ПУСТО: {0}", aiResult.Message ?? "пустой ответ");
                        NotifyUser("Генерация", "Нет ответа от модели: " + (aiResult.Message ?? "пустой ответ"), ToolTipIcon.Warning, 5000);
                        FinishQuickAi(request);
                        return;
                    }

                    bool picturesLocked;
                    int bookmarkValidation = 0;
                    Match<Integration.WordDocumentInfo> match;
                    string resolvedAiText;
                    using (App.PerformanceLogger.Time("вставка", "AutoFormat → выбор документа и закладки"))
                    {
                        // The render-style check runs on the raw model text, before the selection
                        // step may rewrite it. It only matters when no bookmark is found.
                        bool renderStyleTask = App.AssignmentManager.LooksLikeRenderStyleTask(aiText);
                        // Chooses the target document and bookmark for the description. It fills
                        // match, picturesLocked and bookmarkValidation. It returns the text to
                        // insert, or null when no usable bookmark exists.
                        resolvedAiText = SelectInsertDocumentAndBookmark(aiText, request.Document,
                            true, out match, out picturesLocked,
                            request.Marked, request.Marks, request.Focus, ref bookmarkValidation);
                        // A null result normally cancels the insert with no change to the
                        // document. A render-style task is the exception: when the background
                        // queue is available, it still goes to the queue.
                        if (resolvedAiText == null) {
                            if (App.BackgroundInsert.Available && renderStyleTask) {
                                App.PerformanceLogger.Event("вставка", "нет НИР-закладки — вставляю в фоне после дорисовки разметки");
                                Bitmap painted = null;
                                // Marks are painted onto the painter base only when that base
                                // exists and painting succeeds with a non-null result. In that
                                // case the painted bitmap replaces request.Image; otherwise the
                                // unpainted image is queued.
                                if (request.MarkedPainterBase != null &&
                                    TextualMarkPainter.TryPaint(request.MarkedPainterBase, ref painted) &&
                                    painted != null) {
                                    request.Image.Dispose(); request.Image = null;
                                    request.Image = painted;
                                    App.PerformanceLogger.Event("вставка", "первичная разметка текста применена до фоновой вставки");
                                }
                                // The model copy is released unless it is the same object as the
                                // image. In that case the queue receives null for it.
                                if (request.ImageForModel != null && !ReferenceEquals(request.ImageForModel, request.Image)) {
                                    request.ImageForModel.Dispose(); request.ImageForModel = null;
                                }
                                // Unlike the bookmark path, this job keeps request.Document and
                                // passes the original model text, because no resolved target
                                // exists.
                                App.BackgroundInsert.Enqueue(request.Image, request.ImageForModel, request.Document,
                                    request.Marked, request.Marks, false, request.Focus, request.PictureTag,
                                    aiText, bookmarkValidation, picturesLocked, aiResult.Caption);
                                CommitAssignmentCapture();
                                FinishQuickAi(request);
                                FlyAwayAndClose();
                                return;
                            }
                            // Without a bookmark and outside the render-style case, the request
                            // ends with only a warning and the form stays open.
                            App.PerformanceLogger.Event("вставка", "ОТМЕНА перед изображением: нет НИР-закладки рисунка");
                            NotifyUser("Вставка", "Не вставлено — нет закладки НИР рисунка на заявленной/разрешённой синхронизированной странице.\r\nИзменений в документ не внесено.", ToolTipIcon.Warning, 6000);
                            FinishQuickAi(request);
                            return;
                        }
                        aiText = resolvedAiText;
                    }
                    // Textual mark instructions embedded in the reply are separated out. Only the
                    // cleaned text goes on to insertion.
                    TextualMarkExtractResult markExt = TextualMarkExtractor.Extract(aiText, true);
                    aiText = markExt.CleanText;
                    // Symbol painting is only used when the model asked for symbols, a painter
                    // base exists, and the chosen target is the same document object the request
                    // was made for.
                    Bitmap paintBase = markExt.SymbolRequests.Count > 0 &&
                                       request.MarkedPainterBase != null &&
                                       ReferenceEquals(match.Info.DocumentObject, request.Document.DocumentObject)
                        ? request.MarkedPainterBase : null;
                    // When painting is not used, the review image is rebuilt with the marks drawn
                    // in only if a text base exists and the target changed to another document.
                    // Otherwise the request image is used as it is.
                    Bitmap reviewImage = paintBase != null
                        ? null
                        : (request.MarkedTextBase != null && !ReferenceEquals(match.Info.DocumentObject, request.Document.DocumentObject)
                        ? DrawTextualMarksOntoImage(request.MarkedTextBase, markExt, request.MarkedVisualBase)
                        : request.Image);
                    // Observation actions exclude symbol comments, since those are handled by
                    // painting.
                    TextualMarkExtractResult observations = markExt.WithoutSymbolComments();
                    string nirFeedback = null;
                    string nirHeadingAction = null;
                    string nirHeadingFeedback = null;
                    string nirBodyFeedback = null;
                    // The feedback pass runs only when there are actions. Any exception in it is
                    // logged and the insert continues.
                    if (observations.Actions.Count > 0) {
                        try {
                            string observationText = Mark.ModelFeedbackContext.InlineMetadataXml(
                                Mark.ModelFeedbackContext.Observations(observations));
                            Dictionary<string, object> observationArg = new Dictionary<string, object>();
                            observationArg["feedback_text"] = observationText;
                            Mark.ModelFeedbackContext.AnnotateCandidates(match.Info.OpenTextSelectFile("nir_feedback", observationArg),
                                observationText, request.Marked, request.Marks, request.Focus);
                            // The heading scope is resolved from the selection made for the chosen
                            // bookmark, plus title and alias candidates taken from the cleaned
                            // text. It is applied before the actions run.
                            Integration.WordIntegration.HeadingScope observationHeading =
                                Integration.WordIntegration.ResolveHeadingScopeForAction(match.Info.DocumentObject,
                                    match.Selection.HeadingKey,
                                    match.Selection.SubtaskHeadingScopeKey, match.Selection.SubtaskHeadingAssigned,
                                    match.Selection.SubtaskAssignmentFromRemainder, match.Selection.SubtaskIsStandaloneHeading,
                                    match.Selection.AssignmentUsedTitleName, match.Selection.AssignmentUsedTitleLocation,
                                    match.Selection.SubtaskAssignmentId, match.Selection.SubtaskTitleOrdinal,
                                    Integration.WordIntegration.HeadingTitleCandidates(aiText),
                                    Integration.WordIntegration.HeadingAliasCandidates(
                                        match.Selection.AssignmentUsedTitleName, match.Selection.AssignmentUsedTitleLocation));
                            Integration.WordIntegration.ApplyHeadingScope(observationHeading);
                            // Executes the mark actions in the target document within that heading
                            // scope. It returns a heading action, which is passed to the
                            // applied-actions log.
                            nirHeadingAction = TextualMarkActionExecutor.Apply(match.Info.DocumentObject, observations.Actions,
                                observations.SynthesizableSpecs, observationHeading.Context,
                                match.Selection.SubtaskState, out nirBodyFeedback, out nirHeadingFeedback);
                            // A false result from the log is only logged, and the insert still
                            // goes ahead.
                            if (!MarkActionLog.RecordApplied(observations, match.Info.DocumentObject,
                                    match.Selection.SubtaskState, nirHeadingAction))
                                App.PerformanceLogger.Event("разметка", "журнал применённого не записан (повтор пропущен защитой)");
                        } catch (Exception ex) { App.PerformanceLogger.Error("разметка", "вторичное наблюдение модели", ex); }
                    }
                    // Without painting, the insert is queued right away to the matched document,
                    // and the form closes.
                    if (paintBase == null) {
                        // The replaced request image is released before the review image takes its
                        // place, so exactly one bitmap goes to the queue.
                        if (reviewImage != null && !ReferenceEquals(reviewImage, request.Image)) {
                            request.Image.Dispose();
                            request.Image = reviewImage;
                        }
                        App.BackgroundInsert.Enqueue(request.Image, request.ImageForModel, match.Info,
                            request.Marked, request.Marks, false, request.Focus, request.PictureTag, aiText,
                            bookmarkValidation, picturesLocked, aiResult.Caption);
                        // Marking the assignment as inserted is best effort. A failure there does
                        // not stop the remaining bookkeeping or the close.
                        try { App.AssignmentManager.MarkInserted(aiText); } catch { }
                        Integration.WordIntegration.RememberInsertedSubtask(match.Selection, aiText);
                        CommitAssignmentCapture();
                        App.PerformanceLogger.Event("маркер", request.Marked == null ? "рисунок: разметки нет" : (request.Marked.Value ? "рисунок: разметка есть" : "рисунок: разметки нет"));
                        FinishQuickAi(request);
                        FlyAwayAndClose();
                        return;
                    }
                    // Symbol painting runs on a background thread so the UI stays responsive. The
                    // result comes back through QueueQuickAiUi, which drops it if the request is
                    // no longer active.
                    new Thread(delegate () {
                        TextualMarkPaintResult paint = null;
                        Exception failure = null;
                        // A thrown exception and an unsuccessful paint are told apart later only
                        // by failure, which picks the warning text.
                        try { TextualMarkPainter.TryPaint(paintBase, markExt.SymbolRequests, out paint); }
                        catch (Exception ex) { failure = ex; App.PerformanceLogger.Error("разметка", "отрисовка отменена", ex); }
                        QueueQuickAiUi(request, delegate {
                            // If the request went stale while painting, the paint result is
                            // released here, because nothing else will take it.
                            if (!IsQuickAiActive(request)) {
                                if (paint != null) paint.Dispose();
                                return;
                            }
                            // A missing paint result ends the request without inserting. The
                            // warning says no changes were made to the document.
                            if (paint == null || paint.Image == null) {
                                if (paint != null) paint.Dispose();
                                request.Image.Dispose(); request.Image = null;
                                NotifyToolbarWarning("разметка текста",
                                    (failure != null ? failure.Message : "графическая отрисовка не прошла проверку") + "\r\nИзменений в документ не внесено.", ToolTipIcon.Warning, 10000);
                                FinishQuickAi(request);
                                return;
                            }
                            // request.Document is used for this job. This path is only taken when
                            // it is the same document object as match.Info.
                            request.Image.Dispose(); request.Image = null;
                            request.Image = paint.Image;
                            App.BackgroundInsert.Enqueue(request.Image, request.ImageForModel, request.Document,
                                request.Marked, request.Marks, false, request.Focus, request.PictureTag, aiText,
                                bookmarkValidation, picturesLocked, aiResult.Caption);
                            try { App.AssignmentManager.MarkInserted(aiText); } catch { }
                            Integration.WordIntegration.RememberInsertedSubtask(match.Selection, aiText);
                            CommitAssignmentCapture();
                            App.PerformanceLogger.Event("маркер", "разметка рисунка готова, фоновая вставка передана");
                            FinishQuickAi(request);
                            FlyAwayAndClose();
                        });
                    }) { IsBackground = true, Name = "WindowCapture image-mark painter" }.Start();
                }),
                null, takeover, null, request.Marked, request.Marks, request.Focus);
        }

        /// <summary>
        /// Posts a continuation to the UI thread only while the request is active and the form has
        /// a window handle. In every path where the action will not run, the request is cancelled.
        /// </summary>
        private void QueueQuickAiUi(QuickAiRequest request, Action action) {
            if (!IsQuickAiActive(request) || action == null) {
                request.Cancel();
                return;
            }
            try {
                if (!IsHandleCreated) {
                    request.Cancel();
                    return;
                }
                // BeginInvoke queues the action instead of blocking, so a background caller, such
                // as the painter thread, returns at once.
                BeginInvoke(new Action(delegate {
                    // The state can change between posting and running, for example through
                    // closing or a newer request, so it is checked again on the UI thread.
                    if (!IsQuickAiActive(request)) {
                        request.Cancel();
                        return;
                    }
                    action();
                }));
            } catch (InvalidOperationException) {
                // BeginInvoke throws this when the handle is destroyed after the IsHandleCreated
                // check. The request is cancelled instead.
                request.Cancel();
            }
        }

        /// <summary>
        /// A request counts as active only while it is still the stored current request, has not
        /// been cancelled, and the form is neither disposed nor disposing.
        /// </summary>
        private bool IsQuickAiActive(QuickAiRequest request) {
            return object.ReferenceEquals(quickAiRequest, request) &&
                   !request.IsCancelled &&
                   !IsDisposed &&
                   !Disposing;
        }

        private void FinishQuickAi(QuickAiRequest request) {
            // The stored request is cleared only if it is this one, so finishing a stale request
            // cannot drop a newer one. The flag reset and the cancel happen either way.
            if (object.ReferenceEquals(quickAiRequest, request)) quickAiRequest = null;
            quickAIInProgress = false;
            request.Cancel();
        }

        /// <summary>
        /// The current request is taken and the field cleared before cancelling, so IsQuickAiActive
        /// fails at once for every pending continuation. If no request is pending, only the flag is
        /// reset.
        /// </summary>
        private void CancelQuickAi() {
            QuickAiRequest request = quickAiRequest;
            quickAiRequest = null;
            quickAIInProgress = false;
            if (request != null) request.Cancel();
        }

        private void OpenFileDialog() {
            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Filter = "Изображения|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tiff;*.tif;*.ico|Все файлы|*.*";
                dlg.Title = "Открыть изображение";
                if (dlg.ShowDialog(this) == DialogResult.OK) {
                    // Each chosen file opens in a new editor window, and this editor stays open.
                    EditorForm editor = new EditorForm(dlg.FileName);
                    editor.Show();
                }
            }
        }

        private void SaveImage() {
            using (SaveFileDialog dlg = new SaveFileDialog()) {
                dlg.Filter = "Изображение PNG|*.png|Изображение JPEG|*.jpg|Bitmap|*.bmp";
                dlg.DefaultExt = "png";
                // The suggested name carries a local timestamp down to seconds, and png is the
                // default extension.
                dlg.FileName = "capture_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

                if (dlg.ShowDialog(this) == DialogResult.OK) {
                    // A save failure is logged and reported, and the snapshot stays in the editor
                    // so the user can retry elsewhere.
                    try { SaveImageToFile(dlg.FileName); }
                    catch (Exception ex) {
                        App.PerformanceLogger.Event("сохранение", "файл не сохранён: {0}", ex.Message);
                        NotifyUser("Не удалось сохранить", "Снимок оставлен в редакторе. Проверьте доступ к выбранной папке, свободное место и не открыт ли файл другой программой.", ToolTipIcon.Warning, 6000);
                    }
                }
            }
        }

        /// <summary>
        /// Produces the final image at crop size. The base image is drawn first, then highlight
        /// areas, optional highlight borders, then arrows, markers, text blocks and comment
        /// bubbles. Later items paint over earlier ones.
        /// </summary>
        private Bitmap RenderFinalImage() {
            Rectangle cr = cropRect;
            Bitmap result = new Bitmap(cr.Width, cr.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            using (Graphics g = Graphics.FromImage(result)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                // Canvas coordinates are shifted by the crop origin. For example, a crop at
                // (100,50) puts canvas point (100,50) at pixel (0,0), so every later draw can use
                // canvas coordinates.
                g.TranslateTransform(-cr.X, -cr.Y);

                if (canvas.Highlights.Count > 0) {
                    // One highlight with dimming disabled is enough to use the unblurred capture
                    // as the whole background.
                    bool hasDimmedFill = false;
                    foreach (HighlightRect highlight in canvas.Highlights) {
                        HighlightRect h = highlight;
                        if (h.DimDisabled) {
                            hasDimmedFill = true;
                            break;
                        }
                    }

                    // Only the first highlight with an outside-blur effect is used. Its cached
                    // result supplies the background.
                    bool hasOutsideBlur = false;
                    HighlightRect outsideBlurHighlight = null;
                    foreach (HighlightRect highlight in canvas.Highlights) {
                        HighlightRect h = highlight;
                        EffectLayer layer = canvas.GetEffectLayer(h.Id);
                        if (layer != null && (layer.Type == EffectType.BlurOutside || layer.Type == EffectType.MotionBlurOutside)) {
                            hasOutsideBlur = true;
                            outsideBlurHighlight = h;
                            break;
                        }
                    }

                    // Background choice: the sharp capture if any highlight disables dimming; else
                    // the outside-blur layer's cached result, or blurredBitmap if that cache is
                    // empty; else blurredBitmap.
                    if (hasDimmedFill) {
                        g.DrawImageUnscaled(captured, 0, 0);
                    } else if (hasOutsideBlur && outsideBlurHighlight != null) {
                        EffectLayer layer = canvas.GetEffectLayer(outsideBlurHighlight.Id);
                        Bitmap backImage = layer.GetCachedResult(captured);
                        if (backImage != null)
                            g.DrawImageUnscaled(backImage, 0, 0);
                        else
                            g.DrawImageUnscaled(blurredBitmap, 0, 0);
                    } else {
                        g.DrawImageUnscaled(blurredBitmap, 0, 0);
                    }

                    // Each highlight is cut through to its own effect or to the sharp capture by
                    // clipping to its rectangle. Outside-blur highlights are skipped because their
                    // result already forms the background.
                    foreach (HighlightRect highlight in canvas.Highlights) {
                        HighlightRect h = highlight;
                        EffectLayer layer = canvas.GetEffectLayer(h.Id);
                        if (layer != null && (layer.Type == EffectType.BlurOutside || layer.Type == EffectType.MotionBlurOutside))
                            continue;

                        g.SetClip(h.Rect);
                        if (layer != null && layer.Type != EffectType.None) {
                            Bitmap effectImage = layer.GetCachedResult(captured);
                            if (effectImage != null)
                                g.DrawImageUnscaled(effectImage, 0, 0);
                            else
                                g.DrawImageUnscaled(captured, 0, 0);
                        } else {
                            g.DrawImageUnscaled(captured, 0, 0);
                        }
                    }
                    // The clip must be cleared before borders and annotations, or they would be
                    // limited to the last highlight's rectangle.
                    g.ResetClip();

                    if (Settings.ShowHighlightBorder) {
                        foreach (HighlightRect highlight in canvas.Highlights) {
                            HighlightRect h = highlight;
                            ArrowPainter.DrawHighlightBorder(g, h.Rect);
                        }
                    }
                } else {
                    // With no highlights, the sharp capture is the whole background, and neither
                    // blurred image is used.
                    g.DrawImageUnscaled(captured, 0, 0);
                }

                foreach (ArrowAnnotation arrow in canvas.Arrows) {
                    DrawArrowFinal(g, arrow);
                }

                foreach (NumberMarker marker in canvas.Markers) {
                    DrawMarkerFinal(g, marker);
                }

                foreach (TextBlock tb in canvas.TextBlocks) {
                    DrawTextBlockFinal(g, tb);
                }

                foreach (CommentBubble bubble in canvas.CommentBubbles) {
                    DrawBubbleFinal(g, bubble);
                }
            }

            return result;
        }

        private void DrawArrowFinal(Graphics g, ArrowAnnotation arr) {
            ArrowPainter.Draw(g, arr, false, 1f);
        }

        private void DrawMarkerFinal(Graphics g, NumberMarker marker) {
            MarkerPainter.Draw(g, marker);
        }

        private void DrawTextBlockFinal(Graphics g, TextBlock tb) {
            // Tilts under 0.1 degree on both axes count as flat, which avoids the transform path
            // for tiny rotations.
            bool is3D = Math.Abs(tb.RotationX) > 0.1f || Math.Abs(tb.RotationY) > 0.1f;

            if (is3D) {
                DrawTextBlockFinal3D(g, tb);
            } else {
                DrawTextBlockFinalFlat(g, tb);
            }
        }

        private void DrawTextBlockFinalFlat(Graphics g, TextBlock tb) {
            // The shadow is a soft halo of eight offset copies per pass, followed by one solid
            // "ground" copy at the shadow offset.
            if (tb.ShadowOffset > 0) {
                PointF tbShadowOffset = tb.GetShadowOffset();
                float tbShadowX = tb.Location.X + tbShadowOffset.X;
                float tbShadowY = tb.Location.Y + tbShadowOffset.Y;
                int shadowAlpha = tb.ShadowColor.A;
                float currentZoom = zoomMin;
                // The ground alpha is reduced as the offset grows, scaled by zoomMin, and then
                // takes 70 percent of that.
                float zoomCompensation = 1.0f / (1.0f + tb.ShadowOffset * currentZoom);
                int groundAlpha = (int)(shadowAlpha * zoomCompensation * 0.7f);
                float shadowSpread = tb.ShadowOffset * 0.4f;
                // The pass count grows with the offset and is capped at 6. Offset 16 gives 2+2=4
                // passes and spread 6.4, so pass radii are 6.4, 4.8, 3.2 and 1.6.
                int shadowPasses = Math.Min(6, 2 + tb.ShadowOffset / 8);
                int shadowSamples = 8;

                for (int pass = shadowPasses; pass >= 1; pass--) {
                    float passRadius = shadowSpread * pass / shadowPasses;
                    // Weights fall off toward the outer passes. With 4 passes the outermost weight
                    // is (1-4/5)^2=0.04 and the innermost is (1-1/5)^2=0.64, so the halo is
                    // densest near the text.
                    float passWeight = 1.0f - (float)pass / (float)(shadowPasses + 1);
                    passWeight *= passWeight;
                    int passAlpha = (int)(groundAlpha * 0.3f * passWeight);
                    // Passes whose alpha rounds below 1 would be invisible, so they are skipped.
                    if (passAlpha < 1) continue;

                    using (SolidBrush softBrush = new SolidBrush(Color.FromArgb(passAlpha, tb.ShadowColor))) {
                        for (int i = 0; i < shadowSamples; i++) {
                            double angle = 2.0 * Math.PI * i / shadowSamples;
                            float ox = (float)(passRadius * Math.Cos(angle));
                            float oy = (float)(passRadius * Math.Sin(angle));
                            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                            g.DrawString(tb.Text, tb.TextFont, softBrush, tbShadowX + ox, tbShadowY + oy);
                        }
                    }
                }

                if (groundAlpha > 0) {
                    using (SolidBrush groundBrush = new SolidBrush(Color.FromArgb(groundAlpha, tb.ShadowColor))) {
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        g.DrawString(tb.Text, tb.TextFont, groundBrush, tbShadowX, tbShadowY);
                    }
                }
            }

            // The outline is drawn before the fill, so the fill lies on top of it.
            ArrowPainter.DrawTextOutline(g, tb.Text, tb.TextFont, tb.TextColor, tb.Location);
            using (SolidBrush textBrush = new SolidBrush(tb.TextColor)) {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.DrawString(tb.Text, tb.TextFont, textBrush, tb.Location);
            }
        }

        /// <summary>
        /// Gives a pseudo-3D tilt with scale and shear about the text centre, then draws the same
        /// shadow, outline and fill as the flat version under that transform. The caller's
        /// transform is restored at the end.
        /// </summary>
        private void DrawTextBlockFinal3D(Graphics g, TextBlock tb) {
            // The centre comes from the measured string size, so the pivot follows the actual text
            // extent.
            SizeF textSize = g.MeasureString(tb.Text, tb.TextFont);
            float centerX = tb.Location.X + textSize.Width / 2.0f;
            float centerY = tb.Location.Y + textSize.Height / 2.0f;

            // Rotations are stored in degrees and converted to radians here.
            float rx = tb.RotationX * (float)Math.PI / 180.0f;
            float ry = tb.RotationY * (float)Math.PI / 180.0f;

            float cosX = (float)Math.Cos(rx);
            float cosY = (float)Math.Cos(ry);

            Matrix originalTransform = g.Transform.Clone();
            
            Matrix transform = new Matrix();
            transform.Translate(centerX, centerY);
            
            float shearX = (float)Math.Sin(ry) * 0.5f;
            // Scale follows the cosine, with a floor of 0.3, so a 90-degree tilt still leaves the
            // text visible at 30 percent. For example, RotationY 30 gives scaleX about 0.866 and
            // shearX 0.25.
            float scaleX = Math.Max(0.3f, cosY);
            float shearY = (float)Math.Sin(rx) * 0.5f;
            float scaleY = Math.Max(0.3f, cosX);
            
            // Matrix calls prepend by default, so points are moved to the centre origin, sheared,
            // scaled and moved back. The pivot is the text centre.
            transform.Scale(scaleX, scaleY);
            transform.Shear(shearX, shearY);
            transform.Translate(-centerX, -centerY);

            // The tilt is combined with the crop offset set by RenderFinalImage, so the tilted
            // text keeps that offset until the transform is restored.
            transform.Multiply(originalTransform, MatrixOrder.Append);
            // Everything drawn until the restore below, shadow included, is tilted and keeps the
            // crop offset.
            g.Transform = transform;

            if (tb.ShadowOffset > 0) {
                PointF tbShadowOffset = tb.GetShadowOffset();
                float tbShadowX = tb.Location.X + tbShadowOffset.X;
                float tbShadowY = tb.Location.Y + tbShadowOffset.Y;
                int shadowAlpha = tb.ShadowColor.A;
                float currentZoom = zoomMin;
                float zoomCompensation = 1.0f / (1.0f + tb.ShadowOffset * currentZoom);
                int groundAlpha = (int)(shadowAlpha * zoomCompensation * 0.7f);
                float shadowSpread = tb.ShadowOffset * 0.4f;
                int shadowPasses = Math.Min(6, 2 + tb.ShadowOffset / 8);
                int shadowSamples = 8;

                for (int pass = shadowPasses; pass >= 1; pass--) {
                    float passRadius = shadowSpread * pass / shadowPasses;
                    float passWeight = 1.0f - (float)pass / (float)(shadowPasses + 1);
                    passWeight *= passWeight;
                    int passAlpha = (int)(groundAlpha * 0.3f * passWeight);
                    if (passAlpha < 1) continue;

                    using (SolidBrush softBrush = new SolidBrush(Color.FromArgb(passAlpha, tb.ShadowColor))) {
                        for (int i = 0; i < shadowSamples; i++) {
                            double angle = 2.0 * Math.PI * i / shadowSamples;
                            float ox = (float)(passRadius * Math.Cos(angle));
                            float oy = (float)(passRadius * Math.Sin(angle));
                            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                            g.DrawString(tb.Text, tb.TextFont, softBrush, tbShadowX + ox, tbShadowY + oy);
                        }
                    }
                }

                if (groundAlpha > 0) {
                    using (SolidBrush groundBrush = new SolidBrush(Color.FromArgb(groundAlpha, tb.ShadowColor))) {
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        g.DrawString(tb.Text, tb.TextFont, groundBrush, tbShadowX, tbShadowY);
                    }
                }
            }

            ArrowPainter.DrawTextOutline(g, tb.Text, tb.TextFont, tb.TextColor, tb.Location);
            using (SolidBrush textBrush = new SolidBrush(tb.TextColor)) {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.DrawString(tb.Text, tb.TextFont, textBrush, tb.Location);
            }

            // The saved transform is put back before disposal, so later annotations are not
            // tilted.
            g.Transform = originalTransform;
            originalTransform.Dispose();
            transform.Dispose();
        }

        /// <summary>
        /// Draws a bubble as a shadow offset 3 px right and down in 60-alpha black, then the fill,
        /// the border and the text. If there is no path, nothing is drawn.
        /// </summary>
        private void DrawBubbleFinal(Graphics g, CommentBubble bubble) {
            GraphicsPath path = bubble.GetBubblePath(g);
            if (path == null) return;

            Matrix shadowMatrix = new Matrix();
            shadowMatrix.Translate(3, 3);
            GraphicsPath shadowPath = (GraphicsPath)path.Clone();
            shadowPath.Transform(shadowMatrix);
            using (SolidBrush shadowBrush = new SolidBrush(Color.FromArgb(60, 0, 0, 0))) {
                g.FillPath(shadowBrush, shadowPath);
            }
            shadowPath.Dispose();

            using (SolidBrush fillBrush = new SolidBrush(bubble.FillColor)) {
                g.FillPath(fillBrush, path);
            }

            using (Pen borderPen = new Pen(bubble.BorderColor, bubble.BorderWidth)) {
                g.DrawPath(borderPen, path);
            }

            // Text is placed at the top-left of the bounds the bubble reports for this Graphics.
            Rectangle textBounds = bubble.GetTextBounds(g);
            using (SolidBrush textBrush = new SolidBrush(bubble.TextColor)) {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.DrawString(bubble.Text, bubble.TextFont, textBrush, textBounds.Location);
            }

            path.Dispose();
        }

        /// <summary>
        /// Runs the settings dialog modally. Afterwards, whatever the dialog result, the blurred
        /// background and corner style are rebuilt and both the canvas and the form repaint, so
        /// changed settings take effect at once.
        /// </summary>
        private void ShowSettings() {
            using (SettingsDialog dlg = new SettingsDialog()) {
                dlg.ShowDialog(this);
            }
            
            CreateBlurredBitmap();
            ApplyRoundedCorners();
            canvas.Invalidate();
            Invalidate();
        }

        /// <summary>
        /// On close the snapshot is kept in history and removed from the open editors. Any quick
        /// insert is cancelled so its pending callbacks drop out, and the space-hold and
        /// delayed-name timers stop.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) {
            RememberInHistory();
            openEditors.Remove(this);
            spaceHeld = false;
            CancelQuickAi();
            if (spaceHoldTimer != null) spaceHoldTimer.Stop();
            if (delayedNameTimer != null) delayedNameTimer.Stop();
            base.OnFormClosed(e);
        }
        /// <summary>
        /// Releases timers, the renderer, overlays, the image cache and bitmaps. Cancelling the
        /// quick insert here as well covers disposal without a normal close; a second cancel only
        /// resets the flag.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                // Safety net: if closing was forced, drop the slot too.
                openEditors.Remove(this);
                CancelQuickAi();
                InvalidateHintsCache();
                if (editorDetector != null) {
                    editorDetector.SetScreen(null);
                    editorDetector = null;
                }
                if (d2d != null) {
                    // The canvas is detached from the renderer before the renderer is disposed, so
                    // the canvas no longer holds it.
                    if (canvas != null) canvas.Renderer = null;
                    d2d.Dispose();
                    d2d = null;
                }
                if (zoomTimer != null) { zoomTimer.Stop(); zoomTimer.Dispose(); }
                if (glassLeaveTimer != null) { glassLeaveTimer.Stop(); glassLeaveTimer.Dispose(); }
                if (spaceHoldTimer != null) { spaceHoldTimer.Stop(); spaceHoldTimer.Dispose(); spaceHoldTimer = null; }
                if (delayedNameTimer != null) { delayedNameTimer.Stop(); delayedNameTimer.Dispose(); delayedNameTimer = null; }
                if (zoomFadeTimer != null) { zoomFadeTimer.Stop(); zoomFadeTimer.Dispose(); }
                if (fileNameFadeTimer != null) { fileNameFadeTimer.Stop(); fileNameFadeTimer.Dispose(); }
                if (videoUpdateTimer != null) { videoUpdateTimer.Stop(); videoUpdateTimer.Dispose(); }
                if (videoControlsFadeTimer != null) { videoControlsFadeTimer.Stop(); videoControlsFadeTimer.Dispose(); }
                if (insertPanel != null) insertPanel.Close();
                if (videoOverlay != null) videoOverlay.Dispose();              
                if (imageCache != null) {
                    lock (imageCache) {
                        // The cache is marked closed and preloadGeneration bumped under the same
                        // lock, before its images are disposed and cleared.
                        imageCacheClosed = true;
                        preloadGeneration++;
                        foreach (var img in imageCache.Values)
                            img.Dispose();
                        imageCache.Clear();
                    }
                }
                if (captured != null) captured.Dispose();
                if (blurredBitmap != null) blurredBitmap.Dispose();
                if (backdrop != null) backdrop.Dispose();
                if (backdropTinted != null) { backdropTinted.Dispose(); backdropTinted = null; }
                if (clipPath != null) clipPath.Dispose();
                if (canvas != null) canvas.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// With a zero or negative radius the window region is removed. Otherwise the DWM
        /// rounded-corner request is tried first, and if it fails, the region is still cleared.
        /// </summary>
        private void ApplyRoundedCorners() {
            int radius = Settings.CornerRadius;
            if (radius <= 0) {
                this.Region = null;
                return;
            }
            
            // Try modern Windows 11 DWM API first
            if (WinApi.TryEnableRoundedCorners(this.Handle, 2))
                return;
            
            this.Region = null;  // Skip window region - use manual rounded drawing instead
        }

        /// <summary>
        /// The background is cleared to fully transparent black rather than a system colour.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) {
            e.Graphics.Clear(Color.FromArgb(0, 0, 0, 0));
        }

        protected override void OnPaint(PaintEventArgs e) {
            // Skip window region - use manual rounded path in DrawBackdrop
            base.OnPaint(e);
        }

        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                cp.Style |= 0x02000000 | 0x00040000;
                return cp;
            }
        }

        /// <summary>
        /// Recomputed on every access, so the 8-pixel border follows the current DPI scale.
        /// </summary>
        private static int RESIZE_BORDER { get { return Dpi.Px(8); } }

        /// <summary>
        /// Custom non-client handling for the frameless editor: background erase and non-client
        /// activation are answered without the base handler, the frame is removed, the maximised
        /// size is limited, and hit testing is done by hand.
        /// </summary>
        protected override void WndProc(ref Message m) {
            if (m.Msg == WM_ERASEBKGND) {
                m.Result = (IntPtr)1;
                return;
            }
            if (m.Msg == WM_NCACTIVATE) {
                m.Result = (IntPtr)1;
                return;
            }
            if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero) {
                // The editor draws its own chrome; the system frame is suppressed.
                m.Result = IntPtr.Zero;
                return;
            }
            if (m.Msg == WM_GETMINMAXINFO) {
                // Keep the maximised window on the working area, without covering the taskbar.
                base.WndProc(ref m);
                try {
                    Screen screen = Screen.FromHandle(Handle);
                    // The base handler fills the structure first, and only the maximised position
                    // and size are overwritten. Position is relative to the monitor. For example,
                    // a taskbar 40 px tall at the top gives WorkingArea.Top minus Bounds.Top = 40.
                    MINMAXINFO mmi = (MINMAXINFO)Marshal.PtrToStructure(m.LParam, typeof(MINMAXINFO));
                    mmi.ptMaxPosition.X = screen.WorkingArea.Left - screen.Bounds.Left;
                    mmi.ptMaxPosition.Y = screen.WorkingArea.Top - screen.Bounds.Top;
                    mmi.ptMaxSize.X = screen.WorkingArea.Width;
                    mmi.ptMaxSize.Y = screen.WorkingArea.Height;
                    Marshal.StructureToPtr(mmi, m.LParam, false);
                } catch (Exception ex) { App.PerformanceLogger.Error("редактор", "границы разворота", ex); }
                return;
            }
            if (m.Msg == WM_NCHITTEST) {
                // The point is in screen coordinates packed as two signed 16-bit halves. Casting
                // to short keeps negative values on monitors left of or above the primary one.
                int x = (short)(m.LParam.ToInt64() & 0xFFFF);
                int y = (short)((m.LParam.ToInt64() >> 16) & 0xFFFF);
                Point clientPt = PointToClient(new Point(x, y));

                // Over a canvas resize handle the window returns the same code as its interior.
                // This leaves the mouse to the canvas instead of starting a window resize.
                if (canvas != null && canvas.IsHandleCreated && canvas.HasResizeHandleAt(canvas.PointToClient(new Point(x, y)))) {
                    m.Result = (IntPtr)1;
                    return;
                }

                // Edges are RESIZE_BORDER pixels deep inside the client area. At 100 percent scale
                // in an 800x600 client, point (3,595) is both left and bottom.
                bool left = clientPt.X < RESIZE_BORDER;
                bool right = clientPt.X > ClientSize.Width - RESIZE_BORDER;
                bool top = clientPt.Y < RESIZE_BORDER;
                bool bottom = clientPt.Y > ClientSize.Height - RESIZE_BORDER;

                // Corners are tested before single edges, so a point near both edges gets the
                // corner code. Points that hit no edge get the interior code.
                if (top && left) m.Result = (IntPtr)HTTOPLEFT;
                else if (top && right) m.Result = (IntPtr)HTTOPRIGHT;
                else if (bottom && left) m.Result = (IntPtr)16;
                else if (bottom && right) m.Result = (IntPtr)HTBOTTOMRIGHT;
                else if (left) m.Result = (IntPtr)10;
                else if (right) m.Result = (IntPtr)HTRIGHT;
                else if (top) m.Result = (IntPtr)HTTOP;
                else if (bottom) m.Result = (IntPtr)HTBOTTOM;
                else m.Result = (IntPtr)1;
                return;
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Public wrapper so code outside the form can rebuild the blurred background.
        /// </summary>
        public void RefreshBlurredBitmap() {
            CreateBlurredBitmap();
        }

    /// <summary>
    /// Diagnostic hooks expose maximise toggling, bounds and state without other access to the
    /// form.
    /// </summary>
    internal void DiagToggleMaximize() { ToggleMaximizeAnimated(); }
    internal System.Drawing.Rectangle DiagWindowBounds {
        get { return Bounds; }
    }
    internal bool DiagIsMaximized {
        get { return WindowState == System.Windows.Forms.FormWindowState.Maximized; }
    }
   
    /// <summary>
    /// Screen-space centre of the drawn image. It adds the form position, the container offset, the
    /// canvas draw offset and half the scaled bounds.
    /// </summary>
    internal System.Drawing.PointF DiagImageCenterOnScreen {
        get {
            // Before the container exists or has a handle, the result is PointF.Empty.
            if (scrollContainer == null || !scrollContainer.IsHandleCreated) return PointF.Empty;
            float screenX = this.Left + scrollContainer.Left;
            float screenY = this.Top + scrollContainer.Top;
            // With the system frame suppressed, the client origin sits at the form's top-left. For
            // example, a form at (100,50), container at (0,40), draw offset (20,10), bounds
            // 400x300 and scale 0.5 give (220,175).
            return new PointF(
                screenX + canvasDrawX + bounds.Width * canvasDrawScale / 2f,
                screenY + canvasDrawY + bounds.Height * canvasDrawScale / 2f);
        }
    }
    }
}
