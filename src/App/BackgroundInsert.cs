/*
 * Runs picture insertions into Word one at a time in the background. Each bitmap pair is wrapped
 * in a job, numbered and queued under a lock. Next takes one job and either asks the description
 * service or uses a description already supplied, then inserts picture and caption into the
 * document if it is still open. Every step after queuing is handed to Post, so dequeueing, the
 * description callback and the insertion run through the same scheduler. The running flag covers
 * the whole asynchronous span of one job, and Complete clears it, disposes the images, reports the
 * result and posts the next job or ends the tray indicator.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using WindowCapture.Integration;

namespace WindowCapture.App
{
    // Вставка в фоне: рисунки стоят в очереди, описание приходит по сети,
    // а пользователь тем временем продолжает работать.
    public static class BackgroundInsert
    {
        /// <summary>
        /// Holds one queued insertion, and it owns both bitmaps from queuing until Complete
        /// disposes them.
        /// </summary>
        private sealed class Job
        {
            public Bitmap Image;
            public Bitmap ModelImage;
            public WordDocumentInfo Document;
            public int Number;
            public Action<bool> Done;
            /// <summary>
            /// Marked, Marks and Focus are passed unchanged to the description request.
            /// </summary>
            public bool? Marked;
            public List<string> Marks;
            public Rectangle? Focus;
            public string PictureTag;
            /// <summary>
            /// Description already received from the model; the job then inserts it without asking
            /// the service again.
            /// </summary>
            public string Description;
            /// <summary>The model's caption that came with <see cref="Description"/>; null — the picture gets its number only.</summary>
            public string Caption;
            /// <summary>The target document is open read-only: the picture goes in, saving needs another name.</summary>
            public bool ReadOnly;
            /// <summary>
            /// Nulls both references after disposing, so a second call does nothing.
            /// </summary>
            public void Dispose()
            {
                if (Image != null) Image.Dispose();
                if (ModelImage != null) ModelImage.Dispose();
                Image = ModelImage = null;
            }
        }

        /// <summary>
        /// Jobs waiting to start; the running job has already been dequeued.
        /// </summary>
        private static readonly Queue<Job> jobs = new Queue<Job>();
        private static readonly object gate = new object();
        /// <summary>
        /// True from dequeue until Complete, including while the description request is in flight;
        /// Add reads it outside the lock, hence volatile.
        /// </summary>
        private static volatile bool running;
        /// <summary>
        /// Incremented only under gate, so job numbers in the log are unique and ascending.
        /// </summary>
        private static int counter;

        /// <summary>
        /// Assignable scheduler; by default every step is handed to WordWorker.Post. OpenDocuments
        /// is assignable the same way.
        /// </summary>
        internal static Action<Action> Post = WordWorker.Post;
        internal static Func<List<WordDocumentInfo>> OpenDocuments = WordIntegration.GetOpenDocuments;

        // Точка индикатора живёт в главном потоке, недоступна до создания формы.
        public static bool Available { get { return TrayApp.Instance != null && !TrayApp.Instance.IsDisposed; } }

        /// <summary>
        /// Counts queued jobs plus the one in progress, e.g. two waiting and one running gives 3.
        /// </summary>
        public static int Pending { get { lock (gate) { return jobs.Count + (running ? 1 : 0); } } }

        // Картинки переходят во владение очереди и освобождаются после завершения вставки.
        public static void Enqueue(Bitmap image, Bitmap modelImage, WordDocumentInfo document, bool? marked = null, List<string> marks = null,
            bool showIndicator = true, Rectangle? focus = null, string pictureTag = null, Action<bool> done = null)
        {
            // No description is given here, so Next sends this job through Describe.
            Add(new Job { Image = image, ModelImage = modelImage, Document = document,
                Marked = marked, Marks = marks, Focus = focus, PictureTag = pictureTag, Done = done }, showIndicator);
        }

        /// <summary>
        /// Вставка с описанием, которое модель уже дала (быстрая вставка без очереди описаний):
        /// сервис второй раз не спрашивается. <paramref name="bookmarkValidation"/> — сколько раз
        /// документ уже сверялся, <paramref name="picturesLocked"/> — документ открыт только для чтения,
        /// <paramref name="caption"/> — подпись, которую модель дала вместе с описанием.
        /// </summary>
        public static void Enqueue(Bitmap image, Bitmap modelImage, WordDocumentInfo document, bool? marked, List<string> marks,
            bool showIndicator, Rectangle? focus, string pictureTag, string description, int bookmarkValidation, bool picturesLocked, string caption = null)
        {
            PerformanceLogger.Event("вставка", "описание уже получено ({0} знаков), документ сверен {1} раз{2}",
                (description ?? "").Length, bookmarkValidation, picturesLocked ? ", открыт только для чтения" : "");
            // This overload attaches no completion callback, so Done stays null.
            Add(new Job { Image = image, ModelImage = modelImage, Document = document, Marked = marked, Marks = marks,
                Focus = focus, PictureTag = pictureTag, Description = description, Caption = caption, ReadOnly = picturesLocked }, showIndicator);
        }

        private static void Add(Job job, bool showIndicator)
        {
            lock (gate)
            {
                // Numbering and enqueueing share the lock, so numbers follow queue order.
                job.Number = ++counter;
                jobs.Enqueue(job);
            }

            PerformanceLogger.Event("вставка", "фон №{0}: в очереди, всего {1}", job.Number, Pending);
            if (showIndicator) UI.InsertIndicator.Busy();

            // Unlocked check: if a job is running, Complete sees the new item under the lock and
            // posts Next itself. A redundant post does no harm because Next checks again under the
            // lock.
            if (!running) Post(Next);
        }

        private static void Next()
        {
            Job job;
            lock (gate)
            {
                // Only one job runs at a time, so a second posted Next returns here.
                if (running || jobs.Count == 0) return;
                running = true;
                job = jobs.Dequeue();
            }
            // Describe only starts the request; running stays true until Complete, which the
            // callback reaches later. A description that came with the job goes straight in.
            try
            {
                // A supplied description is wrapped in a successful result and inserted directly,
                // with takeover false because the service was never called.
                if (job.Description != null) Insert(job, new AiService.AiResult { Ok = true, Description = job.Description, Caption = job.Caption }, false);
                else Describe(job, false);
            }
            catch (Exception ex)
            {
                PerformanceLogger.Error("вставка", "фон №" + job.Number, ex);
                // A synchronous failure still goes through Complete, so running is cleared and the
                // queue keeps moving.
                Complete(job, false, "Не удалось вставить рисунок: " + ex.Message);
            }
        }

        private static void Describe(Job job, bool takeover)
        {
            // Контекст только по свежему состоянию живого открытого документа.
            string context = null;
            // Context comes from the three most recent context entries of the resolved document.
            // If it cannot be read, the request goes ahead with null context.
            try
            {
                var live = UI.EditorForm.ResolveLiveDocument(OpenDocuments(), job.Document);
                if (live != null)
                {
                    WordIntegration.SelectedDocument = live;
                    context = AssignmentManager.DescribeContext(WordIntegration.GetRecentContext(3));
                }
            }
            catch (Exception ex) { PerformanceLogger.Event("вставка", "фон №{0}: ход работы не прочитан — {1}", job.Number, ex.Message); }

            PerformanceLogger.Event("вставка", "фон №{0}: запрашиваю описание, картинка {1}x{2}", job.Number, job.Image.Width, job.Image.Height);
            // Sends the model image when present, otherwise the full picture. The result callback
            // is posted back through Post, and exceptions there reach Complete just as in Next.
            AiService.DescribeAsync(job.ModelImage ?? job.Image, context, r => Post(() =>
            {
                try { Insert(job, r, takeover); }
                catch (Exception ex)
                {
                    PerformanceLogger.Error("вставка", "фон №" + job.Number, ex);
                    Complete(job, false, "Не удалось вставить рисунок: " + ex.Message);
                }
            }), model => PerformanceLogger.Event("вставка", "фон №{0}: смена модели — {1}", job.Number, model), takeover, null, job.Marked, job.Marks, job.Focus);
        }

        private static void Insert(Job job, AiService.AiResult result, bool takeover)
        {
            if (!result.Ok)
            {
                PerformanceLogger.Event("вставка", "фон №{0}: сервис отказал — {1}{2}", job.Number, result.Message ?? "без сообщения", result.IsBusyElsewhere ? " (занято на другой машине)" : "");

                // A takeover is offered only once: the retry passes takeover as true, so a second
                // busy answer falls through to the notification.
                if (result.IsBusyElsewhere && result.CanTakeover && !takeover &&
                    WindowCapture.UI.DarkDialog.Ask(null, "Подписка занята на другом компьютере", result.TakeoverPrompt(), "Перенести сюда", "Отмена"))
                {
                    Describe(job, true);
                    return;
                }

                // Без модального диалога — в очереди живут и другие рисунки.
                if (result.NeedsSubscription && !string.IsNullOrEmpty(result.ActionUrl))
                {
                    // A failure to open the link is ignored, and the job still ends with a
                    // notification.
                    try { System.Diagnostics.Process.Start(result.ActionUrl); } catch { }
                }
                // Subscription and busy answers show as a warning; anything else shows as an
                // error.
                Notify(result.NeedsSubscription || result.IsBusyElsewhere ? "Подписка" : "Ошибка",
                    result.Message ?? "Не удалось получить описание",
                    result.NeedsSubscription || result.IsBusyElsewhere ? System.Windows.Forms.ToolTipIcon.Warning : System.Windows.Forms.ToolTipIcon.Error);
                // No error text is passed because a notification has already been shown.
                Complete(job, false);
                return;
            }

            // The document is resolved again because it may have been closed while the description
            // was being requested.
            var document = UI.EditorForm.ResolveLiveDocument(OpenDocuments(), job.Document);
            if (document == null)
            {
                // Нет модального окна выбора — потеря этого рисунка ничего не тормозит.
                PerformanceLogger.Event("вставка", "фон №{0}: ОТКАЗ — документ закрыт за время описания", job.Number);
                Complete(job, false, "Выбранный документ Word уже закрыт. Откройте его и повторите вставку.");
                return;
            }

            WordIntegration.SelectedDocument = document;
            bool ok;
            // The timing covers only the Word insertion call.
            using (PerformanceLogger.Time("вставка", "InsertImageWithCaption (фон)"))
                ok = WordIntegration.InsertImageWithCaption(job.Image, result.Description, result.Caption, job.PictureTag);

            if (ok)
            {
                PerformanceLogger.Event("вставка", "фон №{0}: ГОТОВО, {1} знаков описания, подпись {2}",
                    job.Number, (result.Description ?? "").Length, string.IsNullOrWhiteSpace(result.Caption) ? "без названия" : "«" + result.Caption + "»");
                // A read-only target still counts as success, and the user only gets a warning.
                if (job.ReadOnly) Notify("Документ только для чтения", "Рисунок вставлен, но «" + document.Name + "» открыт только для чтения — сохраните его под другим именем.", System.Windows.Forms.ToolTipIcon.Warning);
                Complete(job, true);
            }
            else
            {
                // Falls back to a generic message when Word integration recorded no connection
                // error.
                var connectError = WordIntegration.LastConnectError;
                Complete(job, false, string.IsNullOrEmpty(connectError) ? "Не удалось вставить в Word" : connectError);
            }
        }

        private static void Complete(Job job, bool success, string error = null)
        {
            // The images are disposed before Done runs, so the callback must not touch the
            // bitmaps. Exceptions from Done are logged and do not stop the queue.
            job.Dispose();
            if (job.Done != null) try { job.Done(success); } catch (Exception ex) { PerformanceLogger.Error("вставка", "фон №" + job.Number + ": обратный вызов", ex); }

            bool more;
            // Clearing running and checking for more work in one lock pairs with Add, so a job
            // queued meanwhile is never left without a Next.
            lock (gate) { running = false; more = jobs.Count > 0; }

            if (error != null) Notify("Ошибка", error, System.Windows.Forms.ToolTipIcon.Error);
            // The indicator finishes only when the queue is empty, and it reflects the result of
            // the last job.
            if (more) Post(Next); else WindowCapture.UI.InsertIndicator.Finish(success);
        }

        private static void Notify(string title, string message, System.Windows.Forms.ToolTipIcon icon)
        {
            // The notification is shown on the UI thread for 7000 ms and skipped if the tray app
            // is gone.
            UiThread.Post(() => { if (TrayApp.Instance != null) TrayApp.Instance.ShowNotification(title, message, icon, 7000); });
        }
    }
}
