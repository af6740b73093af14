/*
 * Routes every AI request from the app to one of two backends: a direct model call keyed by a
 * developer key, or the subscription server through ServerBackend. The backend is chosen once from
 * an environment variable and read again on each call. Each public ...Async method queues the work
 * on the thread pool and turns any thrown exception into a failed AiResult. The result is then
 * posted to the UI thread through UiThread.Post. Server replies pass through Translate, which maps
 * server statuses to the subscription and busy-device flags that the UI uses to decide which
 * dialog to show.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using WindowCapture.App;
using WindowCapture.Models;

namespace WindowCapture.Integration
{
    public static class AiService
    {
        /// <summary>
        /// Server sends requests through ServerBackend and depends on the license. DirectKey calls
        /// GeminiIntegration directly and needs only its key to be configured.
        /// </summary>
        public enum Backend { Server, DirectKey }

        /// <summary>
        /// Returns DirectKey only when the environment variable equals exactly "1". Any other
        /// value, an unset variable or an exception from reading it falls back to Server.
        /// </summary>
        private static Backend DetectMode()
        {
            try
            {
                // An unset variable yields null, which fails the comparison below, so the default
                // branch is taken.
                string devMode = Environment.GetEnvironmentVariable("WINDOWCAPTURE_DEV_KEY_MODE");
                if (devMode == "1") return Backend.DirectKey;
            }
            catch { }
            
            return Backend.Server;
        }

        /// <summary>
        /// Evaluated once when the type is first used. It is a public mutable field, and every
        /// method below reads it at call time, so changing it switches the route for later calls.
        /// </summary>
        public static Backend Mode = DetectMode();

        /// <summary>
        /// Есть ли всё необходимое, чтобы писать в документе. Ключ разработчика,
        /// если он задан, является достаточным условием.
        /// </summary>
        public static bool IsReady
        {
            get 
            {
                // In developer mode the license is not consulted at all. A configured key is
                // enough even if no subscription exists.
                if (Mode == Backend.DirectKey)
                    return GeminiIntegration.IsConfigured;
                    
                return LicenseInfo.Instance.HasKey;
            }
        }

        /// <summary>Понятная подсказка, когда готовности нет.</summary>
        public static string NotReadyMessage
        {
            get
            {
                // Returns an empty string rather than null when ready, so callers can show it
                // without a null check.
                if (IsReady) return "";
                if (Mode == Backend.DirectKey)
                    return "Ключ разработчика не задан";
                return "Подписка не подключена. Откройте «Подписка» в меню программы.";
            }
        }

        /// <summary>Строка состояния для окна входа или диагностики.</summary>
        public static string StatusLine()
        {
            // In developer mode the license status is never read, so the fixed label stands in for
            // any subscription details.
            if (Mode == Backend.DirectKey)
                return "Режим разработчика";
                
            return LicenseInfo.Instance.StatusLine();
        }

        /// <summary>
        /// Короткий вариант строки состояния для шапки окна. Окно узкое, и полная
        /// фраза со сроком обрезалась.
        /// </summary>
        public static string ShortStatusLine()
        {
            string line = StatusLine();
            // Null or empty passes through unchanged, so callers still get no text when the
            // license has nothing to report.
            if (string.IsNullOrEmpty(line)) return line;
            // Срез делается по первому вхождению тире.
            int split = line.IndexOf(" — ", StringComparison.Ordinal);
            // An em dash with spaces is tried first, and a plain hyphen with spaces only when no
            // em dash is present.
            if (split < 0) split = line.IndexOf(" - ", StringComparison.Ordinal);
            // A separator at index 0 would leave an empty prefix, so the full line is kept in that
            // case and when no separator is found.
            if (split <= 0) return line;
            // Часть после разделителя « · », если она стоит дальше тире, сохраняется.
            int nameAt = line.IndexOf(" · ", StringComparison.Ordinal);
            // Keeps the text before the dash and, if a " · " separator comes after the dash,
            // re-appends everything from that separator on. For example, "A — B · C" becomes "A ·
            // C", while "A · C — B" becomes "A".
            return nameAt > split ? line.Substring(0, split) + line.Substring(nameAt) : line.Substring(0, split);
        }

        /// <summary>Результат запроса описания на фоновом потоке.</summary>
        public class AiResult
        {
            /// <summary>
            /// Ok decides which fields matter. On success, only the payload field for the requested
            /// operation is filled. On failure, only Message and the subscription or busy-device
            /// fields below carry meaning.
            /// </summary>
            public bool Ok;
            public string Description;
            public string Caption;
            public string Model;
            public List<string> Texts;
            public FormatTemplate Template;
            public TitlePageTemplateAnalysis TitleTemplate;
            public DocumentReview Review;
            public string SectionText;
            public List<string> SectionBasedOn;
            public DocumentFixPlan Fixes;
            public DefensePrep Defense;
            public BibliographyResult Bibliography;
            public PresentationPlan Presentation;
            public AssignmentPlan Assignment;
            public AssignmentCheck StepCheck;
            public WorkKind WorkKind;
            /// <summary>
            /// Copied from the server only on the failure path of Translate. It stays 0 on success
            /// and for every direct-key result.
            /// </summary>
            public int HttpStatus;
            /// <summary>
            /// Text shown to the user on failure. The async wrappers also put exception messages
            /// here, most with a fixed prefix.
            /// </summary>
            public string Message;

            /// <summary>
            /// Куда отправить пользователя, чтобы решить проблему самому.
            /// Ссылку присылает сервер вместе с отказом.
            /// </summary>
            public string ActionUrl;

            /// <summary>
            /// Отказ произошёл из-за подписки или права, и у пользователя есть
            /// что сделать.
            /// </summary>
            public bool NeedsSubscription;

            /// <summary>
            /// Подписка занята другим компьютером.
            /// </summary>
            public bool IsBusyElsewhere;

            /// <summary>Имя компьютера, который сейчас держит подписку, для сообщения.</summary>
            public string BusyDeviceLabel;

            /// <summary>
            /// Сколько секунд тот компьютер не подавал признаков жизни. Большое
            /// число значит, что пользователь о нём забыл, и диалог это подчёркивает.
            /// </summary>
            public int BusyIdleSeconds;

            /// <summary>
            /// Можно ли предложить перенести подписку на этот компьютер.
            /// </summary>
            public bool CanTakeover;

            /// <summary>Текст вопроса перед переносом.</summary>
            public string TakeoverPrompt()
            {
                // Falls back to a generic phrase when the server sent no device name.
                string who = string.IsNullOrEmpty(BusyDeviceLabel)
                    ? "другом компьютере" : "«" + BusyDeviceLabel + "»";
                // Integer division by 60 truncates. For example, 59 seconds gives 0 and the
                // "working right now" wording, while 150 seconds gives 2 and "2 min. ago".
                int idle = BusyIdleSeconds / 60;
                // The leading newlines place the activity line and the question on separate lines
                // of the dialog text.
                string ago = idle >= 1 ? "\nПоследняя активность там: " + idle + " мин. назад."
                                       : "\nТам работают прямо сейчас.";
                return "Подписка сейчас используется на " + who + "." + ago
                     + "\n\nПеренести её на этот компьютер? На том компьютере работа прервётся.";
            }
        }

        // Запрашивает у выбранного бэкенда описание для изображения. Выполняется на
        // фоновом потоке. В режиме DirectKey идёт напрямую в Gemini по ключу
        // разработчика, в серверном режиме — через сервер.
        private static AiService.AiResult Describe(
            System.Drawing.Bitmap image, string previousContext,
            Action<string> onProgress, bool takeover, string avoid,
            bool? marked = null, List<string> marks = null,
            Rectangle? focus = null)
        {
            // On the direct path only the image, the previous context and the progress callback
            // are used. The takeover, avoid, mark and focus arguments go to the server path alone.
            if (Mode == Backend.DirectKey)
            {
                // Progress messages are wrapped in UiThread.Post so the caller's handler runs on
                // the UI thread and not on the worker thread. A null callback stays null. The
                // returned tuple holds description, caption and model name in that order.
                var result = GeminiIntegration.GenerateDescriptionWithFallback(
                    image, previousContext, onProgress == null ? (Action<string>)null : m => UiThread.Post(() => onProgress(m)));
                if (result == null)
                    return new AiResult { Ok = false, Message = GeminiIntegration.LastError ?? "Модель не ответила" };
                return new AiResult { Ok = true, Description = result.Item1, Caption = result.Item2, Model = result.Item3 };
            }
            else
            {
                // The server reply is normalised by Translate before use, so server statuses
                // become the shared flags in AiResult.
                var r = Translate(ServerBackend.Describe(image, previousContext, takeover, avoid,
                    marked, marks, focus));
                // The JSON-tail cleanup runs only for successful server replies. Direct-key
                // descriptions are returned as the model produced them.
                if (r.Ok) RepairDescription(r);
                return r;
            }
        }

        // Модель иногда дописывает в конец описания кусок JSON с полями ответа.
        // Если такой хвост есть — обрежем по нему, чтобы в документе и копировании его не было.
        internal static void RepairDescription(AiResult r)
        {
            // Null results and empty descriptions are left untouched.
            if (r == null || string.IsNullOrEmpty(r.Description)) return;
            // JsonTail matches, anchored to the end of the text, one or more of the known response
            // keys with string, boolean, null or numeric values. The match may carry leading
            // separators, an optional closing brace and an optional final period.
            var tail = JsonTail.Match(r.Description);
            // No match means there is nothing to cut. A match at index 0 means the whole
            // description is JSON; it is left as is so the description is not wiped to empty.
            if (!tail.Success || tail.Index == 0) return;
            string junk = r.Description.Substring(tail.Index);
            // Trims separators, quotes and an opening brace that the regex left just before the
            // match. For example, 'Settings window is shown, "title": "Settings"}' is cut to
            // "Settings window is shown", and a period is then appended.
            string cleaned = r.Description.Substring(0, tail.Index)
                .TrimEnd(' ', ',', ';', '"', '{');
            // Обрезанный хвост мог снести конечный знак точки. Поставим его обратно,
            // иначе последнее предложние читается незаконченным.
            if (cleaned.Length > 0 && ".!?".IndexOf(cleaned[cleaned.Length - 1]) < 0) cleaned += ".";
            // Из хвоста иногда удаётся достать готовую подпись — её и подставим,
            // если своей подписи нет.
            var capFix = System.Text.RegularExpressions.Regex.Match(junk, @"""title""\s*:\s*""([^""]{1,200})""");
            // The caption is only replaced when the result has none, so a real caption from the
            // server always wins over one recovered from the tail.
            bool fixedCaption = capFix.Success && string.IsNullOrWhiteSpace(r.Caption);
            // Removes surrounding spaces and trailing periods from the recovered title, so
            // "Settings." becomes "Settings".
            if (fixedCaption) r.Caption = capFix.Groups[1].Value.Trim().TrimEnd('.');
            r.Description = cleaned;
            // Logs how many characters were cut and whether the caption came from the tail, which
            // helps when the model's output format drifts.
            PerformanceLogger.Event("описание", "хвост JSON в описании отрезан ({0} знаков){1}",
                junk.Length, fixedCaption ? ", подпись взята из него" : "");
        }

        // Хвост JSON, попавший в текст описания: в конце текста идут ключи ответа
        // в кавычках со значениями, возможно с закрывающей фигурной скобкой.
        private static readonly System.Text.RegularExpressions.Regex JsonTail =
            new System.Text.RegularExpressions.Regex(
                @"[\s,;]*""?\s*(?:,\s*)?""(?:title|core|has_arrow|arrow_target|confidence)""\s*:\s*" +
                @"(?:""[^""]*""|true|false|null|-?\d+(?:\.\d+)?)" +
                @"(?:\s*,\s*""(?:title|core|has_arrow|arrow_target|confidence)""\s*:\s*" +
                @"(?:""[^""]*""|true|false|null|-?\d+(?:\.\d+)?))*\s*\}?\s*\.?\s*$");

        // Переформулирует тексты (подписи и описания).
        private static AiService.AiResult Rephrase(List<string> texts, bool takeover)
        {
            // The direct path returns the rephrased list in Texts. A null from the model becomes a
            // failure that carries the model's last error or a generic message.
            if (Mode == Backend.DirectKey)
            {
                var result = GeminiIntegration.RephraseTextsWithFallback(texts);
                if (result == null)
                    return new AiService.AiResult { Ok = false, Message = GeminiIntegration.LastError ?? "Модель не ответила" };
                return new AiService.AiResult { Ok = true, Texts = result };
            }
            // The server route passes takeover through, so a retry after the busy-device prompt
            // can claim the subscription.
            return Translate(ServerBackend.Rephrase(texts, takeover));
        }

        /// <summary>Приводит ответ сервера к общему виду результата.</summary>
        private static AiService.AiResult Translate(ServerBackend.Result r)
        {
            // On success, all payload fields are copied across whether or not the operation filled
            // them. Fields the server left empty simply stay null.
            if (r.Ok)
            {
                return new AiService.AiResult
                {
                    Ok = true, Description = r.Description, Caption = r.Caption,
                    Model = r.Model, Texts = r.Texts, Template = r.Template,
                    TitleTemplate = r.TitleTemplate,
                    Review = r.Review,
                    SectionText = r.SectionText,
                    SectionBasedOn = r.SectionBasedOn,
                    Fixes = r.Fixes,
                    Defense = r.Defense,
                    Bibliography = r.Bibliography,
                    Presentation = r.Presentation,
                    WorkKind = r.WorkKind,
                    Assignment = r.Assignment,
                    StepCheck = r.StepCheck
                };
            }
            // These five statuses mark a refusal the user can fix through the subscription, so
            // NeedsSubscription is set. DeviceBusy is kept apart as IsBusyElsewhere, because it
            // leads to the takeover prompt and not to the subscription page.
            bool subscription = r.Status == ServerBackend.Status.NoLicense
                              || r.Status == ServerBackend.Status.LicenseInvalid
                              || r.Status == ServerBackend.Status.LicenseExpired
                              || r.Status == ServerBackend.Status.QuotaExceeded
                              || r.Status == ServerBackend.Status.DeviceLimit;
            // The failure result carries no payload. Message, ActionUrl and the busy-device
            // details come straight from the server so the dialog can show them.
            return new AiService.AiResult
            {
                Ok = false, Message = r.Message, ActionUrl = r.ActionUrl,
                NeedsSubscription = subscription,
                IsBusyElsewhere = r.Status == ServerBackend.Status.DeviceBusy,
                CanTakeover = r.CanTakeover,
                BusyDeviceLabel = r.BusyDeviceLabel,
                BusyIdleSeconds = r.BusyIdleSeconds,
                HttpStatus = r.HttpStatus
            };
        }

        // Запускает запрос на фоне и возвращает результат. onDone вызывается в UI-потоке.
        public static void DescribeAsync(
            System.Drawing.Bitmap image, string previousContext,
            Action<AiService.AiResult> onDone, Action<string> onProgress = null,
            bool takeover = false, string avoid = null,
            bool? marked = null, List<string> marks = null,
            Rectangle? focus = null)
        {
            // The request runs on a thread-pool thread so the UI stays responsive. Describe may
            // block on the network or the model.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                AiService.AiResult result;
                try
                {
                    // Exceptions thrown by either backend are caught here and turned into a failed
                    // result, so onDone is posted once whether the call succeeded or threw.
                    result = Describe(image, previousContext, onProgress, takeover, avoid, marked, marks, focus);
                }
                catch (Exception ex)
                {
                    result = new AiService.AiResult { Ok = false, Message = "Непредвиденная ошибка: " + ex.Message };
                }
                // Posting to the UI thread lets onDone touch controls directly. The result is
                // captured by the lambda before it is posted.
                UiThread.Post(() => onDone(result));
            });
        }

        /// <summary>
        /// Same thread-pool and UI-posting pattern as DescribeAsync, applied to rephrasing captions
        /// and descriptions.
        /// </summary>
        public static void RephraseAsync(List<string> texts, Action<AiService.AiResult> onDone, bool takeover = false)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                AiService.AiResult result;
                try { result = AiService.Rephrase(texts, takeover); }
                catch (Exception ex)
                {
                    result = new AiService.AiResult { Ok = false, Message = "Непредвиденная ошибка: " + ex.Message };
                }
                UiThread.Post(() => onDone(result));
            });
        }

        /// <summary>
        /// Builds a formatting template from document text and an optional PDF in Base64. In direct
        /// mode the model name is taken from GeminiIntegration.LastUsedModel after the call.
        /// </summary>
        public static void TemplateAsync(string text, string pdfBase64, Action<AiService.AiResult> onDone, bool takeover = false)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                AiService.AiResult result;
                try
                {
                    // A null template from the direct call counts as a failure, with the model's
                    // last error or a generic message.
                    if (AiService.Mode == AiService.Backend.DirectKey)
                    {
                        var tpl = GeminiIntegration.TemplateDirect(text, pdfBase64);
                        result = tpl != null
                            ? new AiService.AiResult { Ok = true, Template = tpl, Model = GeminiIntegration.LastUsedModel }
                            : new AiService.AiResult { Ok = false, Message = GeminiIntegration.LastError ?? "Модель не ответила" };
                    }
                    else
                    {
                        // takeover is honoured only on the server route. The direct call has no
                        // notion of a busy device.
                        result = AiService.Translate(ServerBackend.Template(text, pdfBase64, takeover));
                    }
                }
                catch (Exception ex)
                {
                    result = new AiService.AiResult { Ok = false, Message = "Непредвиденная ошибка: " + ex.Message };
                }
                UiThread.Post(() => onDone(result));
            });
        }

        /// <summary>
        /// Запрашивает у сервера разбор задания пользователя на этапы. Результат —
        /// <see cref="AssignmentPlan"/>.
        /// </summary>
        public static void AssignmentAsync(AssignmentSource source, Action<AiService.AiResult> onDone, bool takeover = false)
        {
            // This method has no direct-key branch. It always calls the server, whatever the
            // current Mode.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                AiService.AiResult result;
                try { result = AiService.Translate(ServerBackend.AnalyzeAssignment(source, takeover)); }
                catch (Exception ex)
                {
                    result = new AiService.AiResult { Ok = false, Message = "Не удалось разобрать задание: " + ex.Message };
                }
                UiThread.Post(() => onDone(result));
            });
        }

        /// <summary>Проверяет, выполнен ли один этап по снимку экрана.</summary>
        public static void CheckAssignmentAsync(System.Drawing.Bitmap image, AssignmentStep step,
            Action<AiService.AiResult> onDone, bool takeover = false)
        {
            // Like AssignmentAsync, this always goes to the server and takes one step together
            // with the screenshot used to check it.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                AiService.AiResult result;
                try { result = AiService.Translate(ServerBackend.CheckAssignment(image, step, takeover)); }
                catch (Exception ex)
                {
                    result = new AiService.AiResult { Ok = false, Message = "Не удалось проверить этап: " + ex.Message };
                }
                UiThread.Post(() => onDone(result));
            });
        }

        /// <summary>
        /// In direct mode the title page is analysed locally, without any model call. In server
        /// mode the analysis comes from the server.
        /// </summary>
        public static void TitleTemplateAsync(string text, Action<AiService.AiResult> onDone, bool takeover = false)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                AiService.AiResult result;
                try
                {
                    if (AiService.Mode == AiService.Backend.DirectKey)
                    {
                        // The local analysis succeeds only if it found at least one field. Zero
                        // found fields becomes a failure with an explanatory message.
                        var analysis = TitlePageTemplateBuilder.AnalyzeLocally(text);
                        result = analysis.FoundCount() > 0
                            ? new AiService.AiResult { Ok = true, TitleTemplate = analysis, Model = "Локальный анализ" }
                            : new AiService.AiResult { Ok = false, Message = "Не удалось определить изменяемые поля." };
                    }
                    else
                    {
                        result = AiService.Translate(ServerBackend.AnalyzeTitleTemplate(text, takeover));
                    }
                }
                catch (Exception ex)
                {
                    result = new AiService.AiResult { Ok = false, Message = "Непредвиденная ошибка: " + ex.Message };
                }
                UiThread.Post(() => onDone(result));
            });
        }

        // Запрашивает у сервера состояние подписки. В режиме разработчика сразу
        // возвращает успех.
        public static void RefreshLicenseAsync(Action<AiService.AiResult> onDone)
        {
            // Lets the UI refresh the subscription state in the background and react to the
            // translated status flags.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                AiService.AiResult result;
                try
                {
                    // Developer mode does not check a license, so it reports success without any
                    // network call.
                    if (AiService.Mode == AiService.Backend.DirectKey)
                        result = new AiService.AiResult { Ok = true };
                    else
                        result = AiService.Translate(ServerBackend.CheckLicense());
                }
                catch (Exception ex)
                {
                    // Unlike the other wrappers, the exception message is passed on without a
                    // prefix.
                    result = new AiService.AiResult { Ok = false, Message = ex.Message };
                }
                UiThread.Post(() => onDone(result));
            });
        }

        /// <summary>
        /// Reviews the document against the template. The assignment plan and work kind are
        /// optional context, and kind reaches only the server route.
        /// </summary>
        public static void ReviewAsync(string documentText, FormatTemplate template, Action<AiService.AiResult> onDone, bool takeover = false, AssignmentPlan assignment = null, WorkKind kind = WorkKind.Unknown)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                AiService.AiResult result;
                try
                {
                    if (AiService.Mode == AiService.Backend.DirectKey)
                    {
                        // The direct review receives the assignment but not the work kind. A null
                        // review counts as a failure.
                        var review = GeminiIntegration.ReviewDirect(documentText, template, assignment);
                        result = review != null
                            ? new AiService.AiResult { Ok = true, Review = review, Model = GeminiIntegration.LastUsedModel }
                            : new AiService.AiResult { Ok = false, Message = GeminiIntegration.LastError ?? "Модель не ответила" };
                    }
                    else
                    {
                        // The server route sends the template, takeover flag, assignment and kind
                        // together.
                        result = AiService.Translate(ServerBackend.Review(documentText, template, takeover, assignment, kind));
                    }
                }
                catch (Exception ex)
                {
                    result = new AiService.AiResult { Ok = false, Message = "Непредвиденная ошибка: " + ex.Message };
                }
                UiThread.Post(() => onDone(result));
            });
        }

        /// <summary>
        /// Asks for a fix plan for the listed issues. The result goes into Fixes on success.
        /// </summary>
        public static void FixAsync(string documentText, List<string> issues, FormatTemplate template, Action<AiService.AiResult> onDone, bool takeover = false)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                AiService.AiResult result;
                try
                {
                    if (AiService.Mode == AiService.Backend.DirectKey)
                    {
                        // A null plan from the direct call becomes a failure with the model's last
                        // error or a generic message.
                        var plan = GeminiIntegration.FixDirect(documentText, issues, template);
                        result = plan != null
                            ? new AiService.AiResult { Ok = true, Fixes = plan, Model = GeminiIntegration.LastUsedModel }
                            : new AiService.AiResult { Ok = false, Message = GeminiIntegration.LastError ?? "Модель не ответила" };
                    }
                    else
                    {
                        // The server route adds the takeover flag to the same inputs.
                        result = AiService.Translate(ServerBackend.Fix(documentText, issues, template, takeover));
                    }
                }
                catch (Exception ex)
                {
                    result = new AiService.AiResult { Ok = false, Message = "Непредвиденная ошибка: " + ex.Message };
                }
                UiThread.Post(() => onDone(result));
            });
        }

        // Подготовка к защите идёт только через сервер. Прямой ключ разработчика
        // ходит не на сервер, а напрямую в Gemini и не знает про этот маршрут.
        public static void DefenseAsync(string documentText, Action<AiService.AiResult> onDone, bool takeover = false, WorkKind kind = WorkKind.Unknown)
        {
            // The direct-key branch fails at once with a message, so the model is never called for
            // this feature.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                AiService.AiResult result;
                try
                {
                    // The emptiness check below only affects server replies, since the direct
                    // branch is already a failure.
                    if (AiService.Mode == AiService.Backend.DirectKey)
                        result = new AiService.AiResult { Ok = false, Message = "Подготовка к защите работает только через сервер Quasaro." };
                    else
                        result = AiService.Translate(ServerBackend.Defense(documentText, takeover, kind));

                    // Успешный ответ без доклада тоже считаем неудачей: экран иначе открылся бы пустым.
                    if (result.Ok && (result.Defense == null || string.IsNullOrWhiteSpace(result.Defense.Speech)))
                        result = new AiService.AiResult { Ok = false, Message = "Сервер не прислал доклад. Попробуйте ещё раз." };
                }
                catch (Exception ex)
                {
                    result = new AiService.AiResult { Ok = false, Message = "Непредвиденная ошибка: " + ex.Message };
                }
                UiThread.Post(() => onDone(result));
            });
        }

        // Список литературы — только через сервер.
        public static void BibliographyAsync(string documentText, Action<AiService.AiResult> onDone, bool takeover = false, BibliographyOptions options = null, WorkKind kind = WorkKind.Unknown)
        {
            // Follows the defence pattern: a fixed failure in direct mode, the server otherwise,
            // then a check of the payload.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                AiService.AiResult result;
                try
                {
                    if (AiService.Mode == AiService.Backend.DirectKey)
                        result = new AiService.AiResult { Ok = false, Message = "Список литературы работает только через сервер Quasaro." };
                    else
                        result = AiService.Translate(ServerBackend.Bibliography(documentText, takeover, options, kind));

                    // A successful reply with no entries is turned into a failure so the list
                    // screen never opens empty.
                    if (result.Ok && (result.Bibliography == null || result.Bibliography.Entries.Count == 0))
                        result = new AiService.AiResult { Ok = false, Message = "Сервер не прислал ни одной записи. Попробуйте ещё раз." };
                }
                catch (Exception ex)
                {
                    result = new AiService.AiResult { Ok = false, Message = "Непредвиденная ошибка: " + ex.Message };
                }
                UiThread.Post(() => onDone(result));
            });
        }

        /// <summary>
        /// Here kind is a string naming the section to generate, passed to both routes and to the
        /// cleanup. workKind is the document type and reaches only the server route.
        /// </summary>
        public static void SectionAsync(string kind, string documentText, FormatTemplate template, Action<AiService.AiResult> onDone, bool takeover = false, WorkKind workKind = WorkKind.Unknown)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                AiService.AiResult result;
                try
                {
                    if (AiService.Mode == AiService.Backend.DirectKey)
                    {
                        var section = GeminiIntegration.SectionDirect(kind, documentText, template);
                        result = section != null
                            ? new AiService.AiResult { Ok = true, SectionText = section.Text, SectionBasedOn = section.BasedOn, Model = GeminiIntegration.LastUsedModel }
                            : new AiService.AiResult { Ok = false, Message = GeminiIntegration.LastError ?? "Модель не ответила" };
                    }
                    else
                    {
                        result = AiService.Translate(ServerBackend.Section(kind, documentText, template, takeover, workKind));
                    }
                    // The cleanup runs for both backends, so the two routes produce section text
                    // in the same form.
                    if (result.Ok)
                    {
                        // If cleaning leaves only whitespace, the result becomes a failure that
                        // asks the user to retry. Otherwise the same result object is kept, and
                        // SectionBasedOn survives.
                        string cleaned = GeminiIntegration.CleanSectionText(kind, result.SectionText);
                        if (string.IsNullOrWhiteSpace(cleaned))
                            result = new AiService.AiResult { Ok = false, Message = "Модель не подготовила подходящий текст раздела. Повторите генерацию." };
                        else result.SectionText = cleaned;
                    }
                }
                catch (Exception ex)
                {
                    result = new AiService.AiResult { Ok = false, Message = "Непредвиденная ошибка: " + ex.Message };
                }
                UiThread.Post(() => onDone(result));
            });
        }

        /// <summary>
        /// Frees the subscription this computer holds. In direct mode there is nothing to free, so
        /// released runs at once on the calling thread; in server mode ServerBackend.ReleaseAsync
        /// decides when it runs.
        /// </summary>
        public static void Release(Action released = null)
        {
            // A null callback is allowed on both routes. The direct branch guards it with the
            // null-conditional call.
            if (AiService.Mode == AiService.Backend.Server)
                ServerBackend.ReleaseAsync(released);
            else released?.Invoke();
        }

        // Определяет тип работы по фрагменту текста документа.
        public static void WorkTypeAsync(string text, Action<AiService.AiResult> onDone)
        {
            // Server only, with no takeover flag. In direct mode it fails with a fixed message,
            // which callers can treat as "kind unknown".
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                AiService.AiResult result;
                try
                {
                    if (AiService.Mode == AiService.Backend.DirectKey)
                        result = new AiService.AiResult { Ok = false, Message = "Тип работы определяет только сервер Quasaro." };
                    else
                        result = AiService.Translate(ServerBackend.WorkType(text));
                }
                catch (System.Exception ex)
                {
                    result = new AiService.AiResult { Ok = false, Message = "Непредвиденная ошибка: " + ex.Message };
                }
                UiThread.Post(() => onDone(result));
            });
        }

        // Тезисы для слайдов доклада. Только через сервер.
        public static void PresentationAsync(string text, WorkKind kind, string speech,
            Action<AiService.AiResult> onDone, bool takeover = false)
        {
            // Sends the document text, work kind and the prepared speech so the server can build
            // slides from them. The direct route fails at once.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                AiService.AiResult result;
                try
                {
                    if (AiService.Mode == AiService.Backend.DirectKey)
                        result = new AiService.AiResult { Ok = false,
                            Message = "Презентация к защите работает только через сервер Quasaro." };
                    else
                        result = AiService.Translate(ServerBackend.Presentation(text, kind, speech, takeover));

                    // A successful reply with no slides is treated as a failure, in the same way
                    // as empty defence and bibliography replies.
                    if (result.Ok && (result.Presentation == null
                        || result.Presentation.Slides.Count == 0))
                        result = new AiService.AiResult { Ok = false,
                            Message = "Сервер не прислал ни одного слайда. Попробуйте ещё раз." };
                }
                catch (System.Exception ex)
                {
                    result = new AiService.AiResult { Ok = false, Message = "Непредвиденная ошибка: " + ex.Message };
                }
                UiThread.Post(() => onDone(result));
            });
        }
    }
}
