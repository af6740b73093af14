/*
 * Sends each AI request to the subscription web service as an HTTP POST with a JSON body, and maps
 * every outcome to a Result. Each public call checks for a stored key and builds a request object.
 * It then hands that object to the generic Post, which serializes it once, records paid paths in a
 * retry journal before sending, and loops over Send with one network retry and a bounded number of
 * rate-limit retries. Send copies a parsed success body into Result through a per-call callback,
 * and FromWebException turns error responses into a Status, message and device-busy details. Quota
 * blocks in replies are pushed into the LicenseInfo singleton. A start-then-poll device link
 * stores a new key, and two GET helpers fetch title-page templates with a hash check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using WindowCapture.App;
using WindowCapture.Helpers;
using WindowCapture.Models;

namespace WindowCapture.Integration
{
    /// <summary>
    /// Клиент сервиса: весь ИИ идёт через сервер, а в нём лежит учёт по подпискам.
    /// HTTP и JSON без стороннего кода.
    /// </summary>
    public static class ServerBackend
    {
        /// <summary>
        /// Outcome of every call; only Ok means success. NetworkError is also returned for local
        /// failures such as image encoding or serialization. ServiceUnavailable covers maintenance,
        /// upstream and operation-journal codes, any unrecognized error code or HTTP status, an
        /// unreadable success body and a key that could not be saved.
        /// </summary>
        public enum Status
        {
            Ok,
            NoLicense,
            LicenseInvalid,
            LicenseExpired,
            DeviceLimit,
            DeviceBusy,
            TakeoverLimit,
            QuotaExceeded,
            RateLimited,
            ServiceUnavailable,
            NetworkError
        }

        /// <summary>
        /// Внутренний «сервер разработчика» для теста. Включается ТОЛЬКО переменной окружения
        /// AUTOFORMAT_SERVER на этом компьютере; без неё приложение ходит на боевой адрес.
        /// </summary>
        public static readonly string DevServer = ReadDevServer();

        private static string ReadDevServer()
        {
            string s = Environment.GetEnvironmentVariable("AUTOFORMAT_SERVER");
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim().TrimEnd('/');
            if (!Uri.TryCreate(s, UriKind.Absolute, out Uri u)
                || (u.Scheme != "http" && u.Scheme != "https"))
            {
                PerformanceLogger.Event("app",
                    "AUTOFORMAT_SERVER не похож на адрес http(s): «{0}»", s);
            }
            return s;
        }

        /// <summary>
        /// True whenever the environment variable had a non-blank value, even one that failed the
        /// URI check in ReadDevServer.
        /// </summary>
        public static bool IsDevServer => DevServer != null;

        /// <summary>
        /// Static initializers run in textual order, so DevServer is already set when this line
        /// runs. The field is writable and is read on every request by Send and GetBytes, so
        /// assigning it redirects all later calls; a trailing slash is trimmed at each use.
        /// </summary>
        public static string BaseUrl = DevServer ?? "https://mellalia.ru/autoformat";
        /// <summary>
        /// Used as both connect and read/write timeout for every POST path that Send does not list
        /// explicitly; that list includes /v1/status, /v1/describe and /v1/template.
        /// </summary>
        private static readonly int TimeoutMs = 90000;

        /// <summary>
        /// Сколько прозрачных повторов делать, когда сервер вернул 429 rate_limited
        /// с паузой не длиннее минуты.
        /// </summary>
        internal static int RateLimitRetries = 3;
        /// <summary>
        /// Called by Post with the pause in milliseconds between rate-limit retries. Replacing it
        /// changes only that pause; the 1.5 second network retry calls Thread.Sleep directly.
        /// </summary>
        internal static Action<int> RateLimitSleep = delegate(int ms) { System.Threading.Thread.Sleep(ms); };

        /// <summary>
        /// Plain text log under the roaming application data folder; Log appends one timestamped
        /// line per network or HTTP outcome.
        /// </summary>
        internal static string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "WindowCapture", "server.log");

        // -------------------------------------------------------------- result

        public class Result
        {
            /// <summary>
            /// One Result shape serves every endpoint. A success callback fills only its own
            /// payload fields, and a failure sets only Status, Message and the error fields further
            /// down, so payload fields must be read only when Ok is true.
            /// </summary>
            public AssignmentPlan Assignment;
            public AssignmentCheck StepCheck;
            public Status Status;
            public string Message;
            public string ActionUrl;
            /// <summary>
            /// Copied from the server's retry_after; 0 when the server sent none or there was no
            /// HTTP response at all.
            /// </summary>
            public int RetryAfterSeconds;

            public string Description;
            public string Caption;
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
            public WorkKind WorkKind;
            /// <summary>
            /// Model name reported by the server; WorkType appends the source after a comma when
            /// the server sends one.
            /// </summary>
            public string Model;

            /// <summary>
            /// The fields from here on (apart from the link fields) are filled only by
            /// FromWebException. HttpStatus stays 0 for local failures and for network errors with
            /// no response.
            /// </summary>
            public int HttpStatus;
            public string ErrorCode;
            public string BusyDeviceLabel;
            public int BusyIdleSeconds;
            public int BusyFreeInSeconds;
            public bool CanTakeover;
            /// <summary>
            /// Filled only by LinkStart (code, user code, verify URL, timings) and LinkPoll
            /// (state).
            /// </summary>
            public string LinkDeviceCode, LinkUserCode, LinkVerifyUrl, LinkState;
            public int LinkIntervalSeconds, LinkExpiresInSeconds;

            /// <summary>
            /// True only for Status.Ok. LinkPoll can downgrade a parsed reply to a failure after
            /// Send has set Ok.
            /// </summary>
            public bool Ok => Status == Status.Ok;
        }

        // -------------------------------------------------------- title library

        [DataContract]
        public class TitleLibraryEntry
        {
            /// <summary>
            /// Sha256 is a hex digest that TitleLibraryFile compares with the downloaded bytes,
            /// ignoring case. An empty value skips that check.
            /// </summary>
            [DataMember(Name = "id")] public string Id { get; set; }
            [DataMember(Name = "name")] public string Name { get; set; }
            [DataMember(Name = "description")] public string Description { get; set; }
            [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        }

        /// <summary>
        /// Matches the list reply shaped as an object with a "templates" array; TitleLibrary
        /// returns only the array.
        /// </summary>
        [DataContract]
        private class TitleLibraryResponse
        {
            [DataMember(Name = "templates")] public List<TitleLibraryEntry> Templates { get; set; }
        }

        /// <summary>
        /// In these request contracts, members without EmitDefaultValue = false are always written,
        /// so a null Pdf goes out as an explicit null. Members marked with it are left out when
        /// null, or when false for bool.
        /// </summary>
        [DataContract]
        public class TemplateRequest
        {
            [DataMember(Name = "text")] public string Text { get; set; }
            [DataMember(Name = "pdf")] public string Pdf { get; set; }
            [DataMember(Name = "takeover")] public bool Takeover { get; set; }
        }

        [DataContract]
        public class TemplateResponse
        {
            [DataMember(Name = "template")] public FormatTemplate Template { get; set; }
            [DataMember(Name = "model")] public string Model { get; set; }
            /// <summary>
            /// May be absent; Absorb ignores a null quota, so the stored quota then stays as it
            /// was.
            /// </summary>
            [DataMember(Name = "quota")] public QuotaDto Quota { get; set; }
        }

        /// <summary>
        /// Uses public fields instead of properties; DataContractJsonSerializer treats both alike
        /// as long as they carry DataMember.
        /// </summary>
        [DataContract]
        public class AssignmentRequest
        {
            [DataMember(Name = "text")] public string Text;
            [DataMember(Name = "pdf")] public string Pdf;
            [DataMember(Name = "images")] public List<AssignmentImage> Images;
            [DataMember(Name = "takeover")] public bool Takeover;
        }

        /// <summary>
        /// Image holds base64 bytes produced by CheckAssignment, and Mime names their format.
        /// </summary>
        [DataContract]
        public class AssignmentCheckRequest
        {
            [DataMember(Name = "image")] public string Image;
            [DataMember(Name = "mime")] public string Mime;
            [DataMember(Name = "step")] public AssignmentStep Step;
            [DataMember(Name = "takeover")] public bool Takeover;
        }

        /// <summary>
        /// Shared by /v1/assignment and /v1/assignment-check. AnalyzeAssignment reads only
        /// Assignment, and CheckAssignment reads only Check.
        /// </summary>
        [DataContract]
        public class AssignmentResponse
        {
            [DataMember(Name = "assignment")] public AssignmentPlan Assignment;
            [DataMember(Name = "check")] public AssignmentCheck Check;
            [DataMember(Name = "model")] public string Model;
            [DataMember(Name = "quota")] public QuotaDto Quota;
        }

        [DataContract]
        public class TitleTemplateRequest
        {
            [DataMember(Name = "text")] public string Text { get; set; }
            [DataMember(Name = "takeover")] public bool Takeover { get; set; }
        }

        [DataContract]
        public class TitleTemplateResponse
        {
            [DataMember(Name = "analysis")] public TitlePageTemplateAnalysis Analysis { get; set; }
            [DataMember(Name = "model")] public string Model { get; set; }
            [DataMember(Name = "quota")] public QuotaDto Quota { get; set; }
        }

        [DataContract]
        public class ReviewRequest
        {
            [DataMember(Name = "text")] public string Text { get; set; }
            [DataMember(Name = "template")] public FormatTemplate Template { get; set; }
            /// <summary>
            /// Left out of the JSON when Review is called without an assignment.
            /// </summary>
            [DataMember(Name = "assignment", EmitDefaultValue = false)] public AssignmentPlan Assignment { get; set; }
            [DataMember(Name = "takeover")] public bool Takeover { get; set; }
            /// <summary>
            /// Filled from WorkTypeCode, which gives null for an empty code, so an unknown kind
            /// sends no work_type at all.
            /// </summary>
            [DataMember(Name = "work_type", EmitDefaultValue = false)] public string WorkType { get; set; }
        }

        [DataContract]
        public class ReviewResponse
        {
            [DataMember(Name = "review")] public DocumentReview Review { get; set; }
            [DataMember(Name = "model")] public string Model { get; set; }
            [DataMember(Name = "quota")] public QuotaDto Quota { get; set; }
        }

        [DataContract]
        public class FixRequest
        {
            [DataMember(Name = "text")] public string Text { get; set; }
            [DataMember(Name = "issues")] public List<string> Issues { get; set; }
            [DataMember(Name = "template")] public FormatTemplate Template { get; set; }
            [DataMember(Name = "takeover")] public bool Takeover { get; set; }
        }

        [DataContract]
        public class FixResponse
        {
            [DataMember(Name = "fixes")] public List<DocumentFix> Fixes { get; set; }
            /// <summary>
            /// Either list may be missing in the reply; Fix replaces a null list with an empty one
            /// before building the plan.
            /// </summary>
            [DataMember(Name = "skipped")] public List<SkippedFix> Skipped { get; set; }
            [DataMember(Name = "model")] public string Model { get; set; }
            [DataMember(Name = "quota")] public QuotaDto Quota { get; set; }
        }

        [DataContract]
        public class SectionRequest
        {
            [DataMember(Name = "kind")] public string Kind { get; set; }
            [DataMember(Name = "text")] public string Text { get; set; }
            [DataMember(Name = "template")] public FormatTemplate Template { get; set; }
            [DataMember(Name = "takeover")] public bool Takeover { get; set; }
            [DataMember(Name = "work_type", EmitDefaultValue = false)] public string WorkType { get; set; }
        }

        [DataContract]
        public class SectionResponse
        {
            [DataMember(Name = "text")] public string Text { get; set; }
            [DataMember(Name = "based_on")] public List<string> BasedOn { get; set; }
            [DataMember(Name = "model")] public string Model { get; set; }
            [DataMember(Name = "quota")] public QuotaDto Quota { get; set; }
        }

        [DataContract]
        public class DefenseRequest
        {
            [DataMember(Name = "text")] public string Text { get; set; }
            [DataMember(Name = "takeover")] public bool Takeover { get; set; }
            [DataMember(Name = "work_type", EmitDefaultValue = false)] public string WorkType { get; set; }
        }

        [DataContract]
        public class DefenseResponse
        {
            [DataMember(Name = "speech")] public string Speech { get; set; }
            [DataMember(Name = "questions")] public List<DefenseQuestion> Questions { get; set; }
            /// <summary>
            /// Copied into DefensePrep.FinalWork unchanged; a missing member reads as false.
            /// </summary>
            [DataMember(Name = "final_work")] public bool FinalWork { get; set; }
            [DataMember(Name = "model")] public string Model { get; set; }
            [DataMember(Name = "quota")] public QuotaDto Quota { get; set; }
        }

        [DataContract]
        public class BibliographyRequest
        {
            [DataMember(Name = "text")] public string Text { get; set; }
            [DataMember(Name = "takeover")] public bool Takeover { get; set; }
            /// <summary>
            /// Nullable, so an unset count or start year is not sent. Abbreviate below is sent only
            /// when true, because false is its default value.
            /// </summary>
            [DataMember(Name = "count", EmitDefaultValue = false)] public int? Count { get; set; }
            [DataMember(Name = "year_from", EmitDefaultValue = false)] public int? YearFrom { get; set; }
            [DataMember(Name = "style", EmitDefaultValue = false)] public string Style { get; set; }
            [DataMember(Name = "abbreviate", EmitDefaultValue = false)] public bool Abbreviate { get; set; }
            [DataMember(Name = "work_type", EmitDefaultValue = false)] public string WorkType { get; set; }
        }

        [DataContract]
        public class BibliographyResponse
        {
            [DataMember(Name = "entries")] public List<BibliographyEntry> Entries { get; set; }
            [DataMember(Name = "citations")] public List<BibliographyCitation> Citations { get; set; }
            [DataMember(Name = "queries")] public List<string> Queries { get; set; }
            [DataMember(Name = "model")] public string Model { get; set; }
            [DataMember(Name = "quota")] public QuotaDto Quota { get; set; }
        }

        /// <summary>Определение вида работы по тексту -- отдельный запрос.</summary>
        [DataContract]
        public class WorkTypeRequest
        {
            /// <summary>
            /// WorkType sends at most the first 6000 characters here.
            /// </summary>
            [DataMember(Name = "text")] public string Text { get; set; }
        }

        [DataContract]
        public class WorkTypeResponse
        {
            [DataMember(Name = "work_type")] public string WorkType { get; set; }
            [DataMember(Name = "model")] public string Model { get; set; }
            /// <summary>
            /// When present, WorkType appends this to Model, e.g. Model "m" and Source "s" give "m,
            /// s".
            /// </summary>
            [DataMember(Name = "source")] public string Source { get; set; }
        }

        [DataContract]
        public class PresentationRequest
        {
            [DataMember(Name = "text")] public string Text { get; set; }
            [DataMember(Name = "work_type", EmitDefaultValue = false)] public string WorkType { get; set; }
            [DataMember(Name = "speech", EmitDefaultValue = false)] public string Speech { get; set; }
            [DataMember(Name = "takeover")] public bool Takeover { get; set; }
        }

        [DataContract]
        public class PresentationResponse
        {
            [DataMember(Name = "title")] public string Title { get; set; }
            [DataMember(Name = "slides")] public List<PresentationSlidePlan> Slides { get; set; }
            [DataMember(Name = "model")] public string Model { get; set; }
            [DataMember(Name = "quota")] public QuotaDto Quota { get; set; }
        }

        /// <summary>
        /// Serializes to an empty JSON object. It is the body for status and release calls, where
        /// only the headers matter.
        /// </summary>
        [DataContract]
        public class EmptyRequest { }

        [DataContract]
        public class OperationReceipt
        {
            /// <summary>
            /// Set to the journal ticket Id after a paid call succeeds, and posted to
            /// /v1/operation-ack from a pool thread.
            /// </summary>
            [DataMember(Name = "operation_id")] public string OperationId;
        }

        [DataContract]
        public class LinkStartRequest
        {
            [DataMember(Name = "device_label")] public string DeviceLabel { get; set; }
        }

        [DataContract]
        public class LinkStartResponse
        {
            [DataMember(Name = "device_code")] public string DeviceCode { get; set; }
            [DataMember(Name = "user_code")] public string UserCode { get; set; }
            [DataMember(Name = "verify_url")] public string VerifyUrl { get; set; }
            /// <summary>
            /// Zero or negative values are replaced in LinkStart with 3 seconds for Interval and
            /// 900 seconds for ExpiresIn.
            /// </summary>
            [DataMember(Name = "interval")] public int Interval { get; set; }
            [DataMember(Name = "expires_in")] public int ExpiresIn { get; set; }
        }

        [DataContract]
        public class LinkPollRequest
        {
            [DataMember(Name = "device_code")] public string DeviceCode { get; set; }
        }

        [DataContract]
        public class LinkPollResponse
        {
            /// <summary>
            /// A null State is read as "pending". Key is used only when State is "approved" and Key
            /// is non-empty.
            /// </summary>
            [DataMember(Name = "state")] public string State { get; set; }
            [DataMember(Name = "key")] public string Key { get; set; }
            [DataMember(Name = "quota")] public QuotaDto Quota { get; set; }
        }

        [DataContract]
        public class DescribeRequest
        {
            [DataMember(Name = "image")] public string Image { get; set; }
            [DataMember(Name = "mime")] public string Mime { get; set; }
            [DataMember(Name = "context")] public string Context { get; set; }
            [DataMember(Name = "profile")] public string Profile { get; set; }
            [DataMember(Name = "avoid", EmitDefaultValue = false)] public string Avoid { get; set; }
            // Обведено ли на снимке то, о чём идёт речь; без значения поле не шлётся.
            [DataMember(Name = "marked", EmitDefaultValue = false)] public bool? Marked { get; set; }
            // Указатели на обведённые места; пустой список не шлётся.
            [DataMember(Name = "marks", EmitDefaultValue = false)] public List<string> Marks { get; set; }
            // Увеличенный вырез из-под пометок, если он есть.
            [DataMember(Name = "detail", EmitDefaultValue = false)] public string Detail { get; set; }
            /// <summary>
            /// Sent only together with Detail. Both stay null when no cut-out was made, so neither
            /// member appears in the JSON.
            /// </summary>
            [DataMember(Name = "detail_mime", EmitDefaultValue = false)] public string DetailMime { get; set; }
            [DataMember(Name = "takeover")] public bool Takeover { get; set; }
        }

        [DataContract]
        public class DescribeResponse
        {
            [DataMember(Name = "description")] public string Description { get; set; }
            [DataMember(Name = "caption")] public string Caption { get; set; }
            [DataMember(Name = "model")] public string Model { get; set; }
            [DataMember(Name = "quota")] public QuotaDto Quota { get; set; }
        }

        [DataContract]
        public class RephraseRequest
        {
            /// <summary>
            /// Passed through unchanged; the reply list replaces Result.Texts as a whole.
            /// </summary>
            [DataMember(Name = "texts")] public List<string> Texts { get; set; }
            [DataMember(Name = "takeover")] public bool Takeover { get; set; }
        }

        [DataContract]
        public class RephraseResponse
        {
            [DataMember(Name = "texts")] public List<string> Texts { get; set; }
            [DataMember(Name = "quota")] public QuotaDto Quota { get; set; }
        }

        [DataContract]
        public class StatusResponse
        {
            [DataMember(Name = "quota")] public QuotaDto Quota { get; set; }
        }

        [DataContract]
        public class QuotaDto
        {
            /// <summary>
            /// All six members are forwarded as they are to LicenseInfo.ApplyQuota by Absorb.
            /// </summary>
            [DataMember(Name = "used")] public int Used { get; set; }
            [DataMember(Name = "limit")] public int Limit { get; set; }
            [DataMember(Name = "resets")] public string Resets { get; set; }
            [DataMember(Name = "plan")] public string Plan { get; set; }
            [DataMember(Name = "plan_title")] public string PlanTitle { get; set; }
            // До какого дня есть доступ.
            [DataMember(Name = "valid_until")] public string ValidUntil { get; set; }
        }

        [DataContract]
        public class ErrorResponse
        {
            /// <summary>
            /// Parsed from an error body by FromWebException. Error selects the Status in MapError
            /// and decides whether the journal ticket is closed.
            /// </summary>
            [DataMember(Name = "error")] public string Error { get; set; }
            [DataMember(Name = "message")] public string Message { get; set; }
            [DataMember(Name = "action_url")] public string ActionUrl { get; set; }
            [DataMember(Name = "retry_after")] public int RetryAfter { get; set; }
            [DataMember(Name = "can_takeover")] public bool CanTakeover { get; set; }
            [DataMember(Name = "busy")] public BusyDto Busy { get; set; }
        }

        [DataContract]
        public class BusyDto
        {
            /// <summary>
            /// Copied into the Busy fields of Result only when the error body contains a busy
            /// object.
            /// </summary>
            [DataMember(Name = "device_label")] public string DeviceLabel { get; set; }
            [DataMember(Name = "idle_seconds")] public int IdleSeconds { get; set; }
            [DataMember(Name = "free_in_seconds")] public int FreeInSeconds { get; set; }
        }

        // ------------------------------------------------------------- publics

        public static string AppVersion
        {
            // Read from the assembly on every access. It goes into the User-Agent and
            // X-App-Version headers of each POST and into the User-Agent of each GET.
            get { return typeof(ServerBackend).Assembly.GetName().Version.ToString(); }
        }

        /// <param name="focus">
        /// Область пометок на снимке; по ней к запросу прикладывается увеличенный вырез.
        /// </param>
        public static Result Describe(Bitmap image, string previousContext, bool takeover = false,
            string avoid = null, bool? marked = null, List<string> marks = null,
            Rectangle? focus = null)
        {
            // Returns NoLicense without touching the network when no key is stored. Otherwise it
            // encodes the image with size and quality from settings, optionally adds an enlarged
            // cut-out of the marked area, and posts to /v1/describe. A success fills Description,
            // Caption and Model and updates the quota.
            LicenseInfo license = LicenseInfo.Instance;
            if (!license.HasKey)
                return Fail(Status.NoLicense, "Подписка не подключена. Откройте настройки и введите ключ.");

            ImageCodec.Encoded encoded;
            GeminiSettings s;
            try
            {
                // Any failure while reading settings or encoding ends the call with NetworkError
                // before a request is built. The exception message is appended to the user text.
                s = TitlePageData.Instance.Gemini;
                encoded = ImageCodec.Encode(image, s.ImageMaxSide, s.ImageJpegQuality);
                // Bytes are counted as soon as encoding succeeds, whether or not the request later
                // goes through.
                GeminiUsage.AddImageBytes(encoded.Bytes.Length);
            }
            catch (Exception ex)
            {
                return Fail(Status.NetworkError, "Не удалось подготовить изображение: " + ex.Message);
            }

            // Trim keeps the tail of the context, capped at ContextCharLimit, or 400 when that
            // limit is not positive. Avoid is capped at 1200 tail characters. An empty marks list
            // becomes null so that "marks" is not sent. Profile is always the constant "gost".
            var request = new DescribeRequest
            {
                Image = Convert.ToBase64String(encoded.Bytes),
                Mime = encoded.MimeType,
                Context = Trim(previousContext, TitlePageData.Instance.Gemini.ContextCharLimit),
                Profile = "gost",
                Avoid = string.IsNullOrWhiteSpace(avoid) ? null : Trim(avoid, 1200),
                Marked = marked,
                Marks = marks != null && marks.Count > 0 ? marks : null,
                Takeover = takeover
            };

            // Если указана область пометок, прилагаем её увеличенный вырез.
            if (focus.HasValue && Settings.SendMarkDetail)
            {
                // Runs only when a focus rectangle is given and Settings.SendMarkDetail is on. Any
                // exception here is logged, and the request is still sent without Detail.
                try
                {
                    string detailNote;
                    ImageCodec.Encoded detail = ImageCodec.EncodeDetail(image, focus.Value,
                        TitlePageData.Instance.Gemini.ImageJpegQuality, out detailNote);
                    // EncodeDetail may return null and explain why in detailNote. The event below
                    // logs either outcome with that note.
                    if (detail != null)
                    {
                        request.Detail = Convert.ToBase64String(detail.Bytes);
                        request.DetailMime = detail.MimeType;
                        GeminiUsage.AddImageBytes(detail.Bytes.Length);
                    }
                    PerformanceLogger.Event("описание", "вырез из-под пометок: {0}{1}",
                        detail != null ? "есть, " : "нет — ", detailNote);
                }
                catch (Exception ex)
                {
                    PerformanceLogger.Error("описание", "вырез из-под пометок", ex);
                }
            }

            // The success callback copies the text fields and updates the stored quota. Errors
            // come back from Post already mapped.
            return Post<DescribeRequest, DescribeResponse>("/v1/describe", request, delegate(DescribeResponse body, Result result)
            {
                result.Description = body.Description;
                result.Caption = body.Caption;
                result.Model = body.Model;
                Absorb(body.Quota);
            }, true);
        }

        /// <summary>
        /// Same key gate and quota update as Describe. The list is sent as given, and the server's
        /// texts replace Result.Texts.
        /// </summary>
        public static Result Rephrase(List<string> texts, bool takeover = false)
        {
            LicenseInfo license = LicenseInfo.Instance;
            if (!license.HasKey)
                return Fail(Status.NoLicense, "Подписка не подключена. Откройте настройки и введите ключ.");

            var request = new RephraseRequest { Texts = texts, Takeover = takeover };
            return Post<RephraseRequest, RephraseResponse>("/v1/rephrase", request, delegate(RephraseResponse body, Result result)
            {
                result.Texts = body.Texts;
                Absorb(body.Quota);
            }, true);
        }

        /// <summary>
        /// pdfBase64 is expected to be base64 already; it is placed into the request without
        /// encoding. A null value is sent as JSON null.
        /// </summary>
        public static Result Template(string text, string pdfBase64 = null, bool takeover = false)
        {
            LicenseInfo license = LicenseInfo.Instance;
            if (!license.HasKey)
                return Fail(Status.NoLicense,
                    "Подписка не подключена. Откройте «Подписка» и войдите через сайт.");

            var request = new TemplateRequest
            {
                Text = text,
                Pdf = pdfBase64,
                Takeover = takeover
            };
            return Post<TemplateRequest, TemplateResponse>("/v1/template", request,
                delegate(TemplateResponse body, Result result)
                {
                    result.Template = body.Template;
                    result.Model = body.Model;
                    Absorb(body.Quota);
                }, true);
        }

        public static Result AnalyzeAssignment(AssignmentSource source, bool takeover = false)
        {
            // Copies text, PDF and images straight from source, so a null source fails with an
            // exception instead of a Result.
            if (!LicenseInfo.Instance.HasKey)
                return Fail(Status.NoLicense, "Для разбора задания войдите в подписку.");
            var request = new AssignmentRequest();
            request.Text = source.Text;
            request.Pdf = source.Pdf;
            request.Images = source.Images;
            request.Takeover = takeover;
            return Post<AssignmentRequest, AssignmentResponse>("/v1/assignment", request,
                delegate(AssignmentResponse body, Result result)
                {
                    result.Assignment = body.Assignment;
                    result.Model = body.Model;
                    Absorb(body.Quota);
                }, true);
        }

        /// <summary>
        /// Проверяет текущий этап по снимку окна.
        /// </summary>
        public static Result CheckAssignment(Bitmap image, AssignmentStep step, bool takeover = false)
        {
            if (!LicenseInfo.Instance.HasKey)
                return Fail(Status.NoLicense, "Для проверки этапа войдите в подписку.");
            // Uses a fixed longest side of 1920 and quality 90 instead of the Gemini settings used
            // by Describe. Encoding happens outside any try block, so encoding exceptions reach
            // the caller.
            ImageCodec.Encoded encoded = ImageCodec.Encode(image, 1920, 90);
            var request = new AssignmentCheckRequest();
            request.Image = Convert.ToBase64String(encoded.Bytes);
            request.Mime = encoded.MimeType;
            request.Step = step;
            request.Takeover = takeover;
            return Post<AssignmentCheckRequest, AssignmentResponse>("/v1/assignment-check", request,
                delegate(AssignmentResponse body, Result result)
                {
                    result.StepCheck = body.Check;
                    result.Model = body.Model;
                    Absorb(body.Quota);
                }, true);
        }

        public static Result AnalyzeTitleTemplate(string text, bool takeover = false)
        {
            // The NoLicense message here tells the user that parsing will be done locally; the
            // local path itself is up to the caller.
            LicenseInfo license = LicenseInfo.Instance;
            if (!license.HasKey)
                return Fail(Status.NoLicense, "Подписка не подключена. Автоматический разбор будет выполнен локально.");

            var request = new TitleTemplateRequest { Text = text, Takeover = takeover };
            return Post<TitleTemplateRequest, TitleTemplateResponse>("/v1/title-template", request,
                delegate(TitleTemplateResponse body, Result result)
                {
                    result.TitleTemplate = body.Analysis;
                    result.Model = body.Model;
                    Absorb(body.Quota);
                }, true);
        }

        /// <summary>Код вида работы, как его ждёт сервер.</summary>
        internal static string WorkTypeCode(WorkKind kind)
        {
            // Maps an empty or null code from WorkKinds to null, so that work_type is left out of
            // the JSON through EmitDefaultValue = false.
            string code = WorkKinds.Code(kind);
            return string.IsNullOrEmpty(code) ? null : code;
        }

        public static Result Review(string documentText, FormatTemplate template, bool takeover = false,
            AssignmentPlan assignment = null, WorkKind kind = WorkKind.Unknown)
        {
            LicenseInfo license = LicenseInfo.Instance;
            if (!license.HasKey)
                return Fail(Status.NoLicense, "Подписка не подключена. Откройте «Подписка» и войдите через сайт.");

            // A null assignment and an unknown work kind are both left out of the JSON. Text,
            // template and takeover are always sent.
            var request = new ReviewRequest { Text = documentText, Template = template, Takeover = takeover, Assignment = assignment, WorkType = WorkTypeCode(kind) };
            return Post<ReviewRequest, ReviewResponse>("/v1/review", request,
                delegate(ReviewResponse body, Result result)
                {
                    result.Review = body.Review;
                    result.Model = body.Model;
                    Absorb(body.Quota);
                }, true);
        }

        public static Result Fix(string documentText, List<string> issues, FormatTemplate template, bool takeover = false)
        {
            LicenseInfo license = LicenseInfo.Instance;
            if (!license.HasKey)
                return Fail(Status.NoLicense, "Подписка не подключена. Откройте «Подписка» и войдите через сайт.");

            var request = new FixRequest { Text = documentText, Issues = issues, Template = template, Takeover = takeover };
            return Post<FixRequest, FixResponse>("/v1/fix", request,
                delegate(FixResponse body, Result result)
                {
                    // Missing lists become empty lists, so callers can enumerate Fixes and Skipped
                    // without null checks.
                    result.Fixes = new DocumentFixPlan
                    {
                        Fixes = body.Fixes ?? new List<DocumentFix>(),
                        Skipped = body.Skipped ?? new List<SkippedFix>()
                    };
                    result.Model = body.Model;
                    Absorb(body.Quota);
                }, true);
        }

        public static Result Section(string kind, string documentText, FormatTemplate template, bool takeover = false, WorkKind workKind = WorkKind.Unknown)
        {
            LicenseInfo license = LicenseInfo.Instance;
            if (!license.HasKey)
                return Fail(Status.NoLicense, "Подписка не подключена. Откройте «Подписка» и войдите через сайт.");

            // kind is sent as given; this method does not check its value.
            var request = new SectionRequest { Kind = kind, Text = documentText, Template = template, Takeover = takeover, WorkType = WorkTypeCode(workKind) };
            return Post<SectionRequest, SectionResponse>("/v1/section", request,
                delegate(SectionResponse body, Result result)
                {
                    result.SectionText = body.Text;
                    result.SectionBasedOn = body.BasedOn;
                    result.Model = body.Model;
                    Absorb(body.Quota);
                }, true);
        }

        public static Result Defense(string documentText, bool takeover = false, WorkKind kind = WorkKind.Unknown)
        {
            LicenseInfo license = LicenseInfo.Instance;
            if (!license.HasKey)
                return Fail(Status.NoLicense, "Подписка не подключена. Откройте «Подписка» и войдите через сайт.");

            var request = new DefenseRequest { Text = documentText, Takeover = takeover, WorkType = WorkTypeCode(kind) };
            return Post<DefenseRequest, DefenseResponse>("/v1/defense", request,
                delegate(DefenseResponse body, Result result)
                {
                    // Questions falls back to an empty list. Speech is copied as is and may be
                    // null.
                    result.Defense = new DefensePrep
                    {
                        Speech = body.Speech,
                        Questions = body.Questions ?? new List<DefenseQuestion>(),
                        FinalWork = body.FinalWork
                    };
                    result.Model = body.Model;
                    Absorb(body.Quota);
                }, true);
        }

        /// <summary>
        /// Подбор литературы по тексту документа.
        /// </summary>
        public static Result Bibliography(string documentText, bool takeover = false,
            BibliographyOptions options = null, WorkKind kind = WorkKind.Unknown)
        {
            LicenseInfo license = LicenseInfo.Instance;
            if (!license.HasKey)
                return Fail(Status.NoLicense, "Подписка не подключена. Откройте «Подписка» и войдите через сайт.");

            // The work type is set after BibliographyRequestFor because that helper only knows the
            // options. An unknown kind leaves work_type out.
            var request = BibliographyRequestFor(documentText, takeover, options);
            request.WorkType = WorkTypeCode(kind);
            return Post<BibliographyRequest, BibliographyResponse>("/v1/bibliography", request,
                delegate(BibliographyResponse body, Result result)
                {
                    result.Bibliography = ToBibliography(body);
                    result.Model = body.Model;
                    Absorb(body.Quota);
                }, true);
        }

        /// <summary>Определяет вид работы по началу текста.</summary>
        public static Result WorkType(string text)
        {
            // No takeover flag is sent and no quota is read from the reply. Blank text returns
            // ServiceUnavailable locally, without a request.
            if (!LicenseInfo.Instance.HasKey)
                return Fail(Status.NoLicense, "Подписка не подключена.");
            if (string.IsNullOrWhiteSpace(text))
                return Fail(Status.ServiceUnavailable, "Нет текста, чтобы определить тип работы.");
            // Keeps the first 6000 characters, whereas Trim keeps the last part. For example, a
            // 9000-character text is sent as characters 0 to 5999.
            var request = new WorkTypeRequest { Text = text.Length > 6000 ? text.Substring(0, 6000) : text };
            return Post<WorkTypeRequest, WorkTypeResponse>("/v1/work-type", request,
                delegate(WorkTypeResponse body, Result result)
                {
                    result.WorkKind = WorkKinds.FromCode(body.WorkType);
                    // Unrecognized codes go through WorkKinds.FromCode as they are, so what they
                    // map to depends on that method.
                    result.Model = string.IsNullOrEmpty(body.Source) ? body.Model : body.Model + ", " + body.Source;
                });
        }

        /// <summary>План презентации по тексту работы и, если есть, тексту выступления.</summary>
        public static Result Presentation(string text, WorkKind kind, string speech, bool takeover)
        {
            // Posts through the three-argument overload, which always sends the key. Blank speech
            // becomes null and is not sent.
            if (!LicenseInfo.Instance.HasKey)
                return Fail(Status.NoLicense, "Подписка не подключена. Откройте «Подписка» и войдите через сайт.");
            // Выступление длиннее 20000 знаков обрезается.
            if (!string.IsNullOrWhiteSpace(speech) && speech.Length > 20000) speech = speech.Substring(0, 20000);
            var request = new PresentationRequest { Text = text, WorkType = WorkTypeCode(kind),
                Speech = string.IsNullOrWhiteSpace(speech) ? null : speech, Takeover = takeover };
            return Post<PresentationRequest, PresentationResponse>("/v1/presentation", request,
                delegate(PresentationResponse body, Result result)
                {
                    result.Presentation = ToPresentation(body);
                    result.Model = body.Model;
                    Absorb(body.Quota);
                });
        }

        /// <summary>Перекладывает ответ сервиса в свои модели; пустые слайды отбрасываются.</summary>
        internal static PresentationPlan ToPresentation(PresentationResponse body)
        {
            // A null body gives null. Slides that are null, or that have no title and no non-blank
            // bullet, are dropped. Titles, bullets and notes are trimmed.
            if (body == null) return null;
            var plan = new PresentationPlan { Title = (body.Title ?? "").Trim() };
            if (body.Slides != null)
                foreach (PresentationSlidePlan slide in body.Slides)
                {
                    if (slide == null) continue;
                    var bullets = new List<string>();
                    if (slide.Bullets != null)
                        foreach (string b in slide.Bullets)
                            if (!string.IsNullOrWhiteSpace(b)) bullets.Add(b.Trim());
                    if (string.IsNullOrWhiteSpace(slide.Title) && bullets.Count == 0) continue;
                    // Метка рисунка вида «2.1»; всё иное отбрасывается.
                    string label = (slide.FigureLabel ?? "").Trim();
                    // The label must be numbers joined by dots, one to three digits each, so "2",
                    // "2.1" and "12.3.4" are kept. "2.", "A1" and "1234" become null.
                    if (!Regex.IsMatch(label, @"^\d{1,3}(\.\d{1,3})*$")) label = null;
                    // Figure is kept only when it is a positive number; zero or a negative value
                    // becomes null.
                    plan.Slides.Add(new PresentationSlidePlan
                    {
                        Title = (slide.Title ?? "").Trim(),
                        Bullets = bullets,
                        Notes = (slide.Notes ?? "").Trim(),
                        Figure = slide.Figure.HasValue && slide.Figure.Value > 0 ? slide.Figure : null,
                        FigureLabel = label
                    });
                }
            return plan;
        }

        /// <summary>Собирает запрос подбора литературы из текста и настроек подбора.</summary>
        internal static BibliographyRequest BibliographyRequestFor(string documentText, bool takeover,
            BibliographyOptions options)
        {
            // With null options only text and takeover are set, so count, year, style and
            // abbreviate are all left out of the JSON.
            var request = new BibliographyRequest { Text = documentText, Takeover = takeover };
            if (options != null)
            {
                request.Count = options.Count;
                request.YearFrom = options.YearFrom;
                request.Style = options.Style;
                request.Abbreviate = options.Abbreviate;
            }
            return request;
        }

        /// <summary>Перекладывает ответ сервиса в свои модели.</summary>
        internal static BibliographyResult ToBibliography(BibliographyResponse body)
        {
            // A null body gives null; otherwise entries, citations and queries go to
            // BibliographyResult.From as they are, nulls included.
            return body == null ? null : BibliographyResult.From(body.Entries, body.Citations, body.Queries);
        }

        /// <summary>Проверка подключения: возвращает актуальные остатки лимита и заодно
        /// показывает, действителен ли ключ.</summary>
        public static Result CheckLicense()
        {
            // Posts an empty body with the key. A success changes only the stored quota;
            // everything else in Result is the status and message.
            LicenseInfo license = LicenseInfo.Instance;
            if (!license.HasKey)
                return Fail(Status.NoLicense, "Подписка не подключена.");

            var request = new EmptyRequest();
            return Post<EmptyRequest, StatusResponse>("/v1/status", request,
                delegate(StatusResponse body, Result result)
                {
                    Absorb(body.Quota);
                }, true);
        }

        /// <summary>
        /// Освободить слот на сервере. Без ожидания ответа: если интернет уже пропал,
        /// бессмысленно держать программу в памяти на закрытии.
        /// </summary>
        /// <paramref name="released"/> runs after the request has read the key, on the pool thread.
        public static void ReleaseAsync(Action released = null)
        {
            // Without a key the callback runs immediately on the calling thread and no request is
            // made. With a key, the request runs on a pool thread. The callback runs after Post
            // returns, whatever the outcome.
            LicenseInfo license = LicenseInfo.Instance;
            if (!license.HasKey) { released?.Invoke(); return; }
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Post maps its own errors to a Result, so this catch guards only against
                    // anything thrown outside that mapping. The Result is discarded.
                    Post<EmptyRequest, StatusResponse>("/v1/release", new EmptyRequest(),
                        delegate { }, true);
                }
                catch { /* уже закрываемся */ }
                released?.Invoke();
            });
        }

        // ------------------------------------------------------------- device link

        public static Result LinkStart()
        {
            // Sent without a key, so there is no Authorization header and no journal ticket. The
            // device id and label headers are still sent.
            LicenseInfo license = LicenseInfo.Instance;
            var request = new LinkStartRequest { DeviceLabel = license.DeviceLabel };
            return Post<LinkStartRequest, LinkStartResponse>("/v1/link/start", request,
                delegate(LinkStartResponse body, Result result)
                {
                    result.LinkDeviceCode = body.DeviceCode;
                    result.LinkUserCode = body.UserCode;
                    result.LinkVerifyUrl = body.VerifyUrl;
                    // Zero or negative timings from the server fall back to polling every 3
                    // seconds for up to 900 seconds.
                    result.LinkIntervalSeconds = body.Interval > 0 ? body.Interval : 3;
                    result.LinkExpiresInSeconds = body.ExpiresIn > 0 ? body.ExpiresIn : 900;
                }, false);
        }

        public static Result LinkPoll(string deviceCode)
        {
            // Also sent without a key. Only the "approved" state with a key present changes any
            // stored data; every other state is just copied into LinkState.
            var request = new LinkPollRequest { DeviceCode = deviceCode };
            return Post<LinkPollRequest, LinkPollResponse>("/v1/link/poll", request,
                delegate(LinkPollResponse body, Result result)
                {
                    result.LinkState = body.State ?? "pending";
                    if (result.LinkState == "approved" && !string.IsNullOrEmpty(body.Key))
                    {
                        LicenseInfo license = LicenseInfo.Instance;
                        string previousKey = license.Key;
                        // The new key is saved at once. If saving fails, the previous key is put
                        // back and saved again, and the call reports failure with LinkState forced
                        // back to "pending", so the caller keeps polling instead of treating the
                        // link as done.
                        license.Key = body.Key;
                        if (!license.Save())
                        {
                            license.Key = previousKey;
                            license.Save();
                            // Overrides the Ok that Send set before calling this callback; Send
                            // returns this same Result.
                            result.Status = Status.ServiceUnavailable;
                            result.Message = "Не удалось сохранить активацию на компьютере. " +
                                "Проверьте доступ к папке настроек и повторите вход.";
                            result.LinkState = "pending";
                            return;
                        }
                        Absorb(body.Quota);
                    }
                }, false);
        }

        // ---------------------------------------------------------------- core

        private static Result Post<TReq, TResp>(string path, TReq payload,
            Action<TResp, Result> onOk) where TResp : class
        {
            // Convenience overload that always sends the key. WorkType, Presentation and the
            // operation receipt use it.
            return Post<TReq, TResp>(path, payload, onOk, true);
        }

        private static Result Post<TReq, TResp>(string path, TReq payload,
            Action<TResp, Result> onOk, bool withKey) where TResp : class
        {
            // Serializes once, records a journal ticket for keyed paid paths, then loops over
            // Send. Only WebException can lead to a retry: one pause for an unreachable network,
            // and up to RateLimitRetries pauses for rate_limited replies with retry_after of 60
            // seconds or less. Every outcome is returned as a Result; exceptions do not leave this
            // method.
            LicenseInfo license = LicenseInfo.Instance;
            // Платные запросы записываются в журнал повторов до отправки.
            PendingRequests.Ticket ticket = null;
            byte[] data;
            try
            {
                // The same byte array is reused by every retry, so repeats send identical bodies.
                data = Encoding.UTF8.GetBytes(Serialize(payload));
                // The ticket exists before the first send, and Send puts its Id into
                // Idempotency-Key on every attempt. Retries of one call therefore share a single
                // key.
                if (withKey && PendingRequests.IsPaid(path))
                {
                    try
                    {
                        ticket = PendingRequests.Begin(license.Key, license.DeviceId, path, data);
                    }
                    catch
                    {
                        // If the journal entry cannot be written, the paid request is not sent at
                        // all.
                        return Fail(Status.ServiceUnavailable,
                            "Не удалось сохранить журнал повторов. AI-запрос не отправлен. " +
                            "Проверьте доступ к папке настроек и свободное место.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when serialization fails; it is reported as NetworkError with the
                // generic connection message.
                Log("unexpected: " + ex.GetType().Name + " " + ex.Message);
                return Fail(Status.NetworkError, "Не удалось связаться с сервисом. Проверьте интернет.");
            }

            // Один повтор при недоступности сети, только до любых других повторов;
            // отказ по частоте с короткой паузой повторяется до RateLimitRetries раз.
            int taken = 0, unreachable = 0;
            // taken counts rate-limit retries. unreachable blocks the network retry once any retry
            // has happened, because the rate-limit branch also increments it.
            for (;;)
            {
                try
                {
                    return Send<TResp>(path, data, onOk, withKey, ticket);
                }
                catch (WebException ex)
                {
                    // Retries once after 1.5 seconds, only for a DNS or connect failure with no
                    // response. Timeouts and other statuses go straight to mapping.
                    if (unreachable == 0 && ex.Response == null
                        && (ex.Status == WebExceptionStatus.NameResolutionFailure
                            || ex.Status == WebExceptionStatus.ConnectFailure))
                    {
                        Log("network: " + ex.Status + ", повтор через 1,5 с");
                        System.Threading.Thread.Sleep(1500);
                        unreachable++;
                        continue;
                    }
                    // With RateLimitRetries 3, the first three failed replies are retryable. On
                    // the fourth (taken = 3) FromWebException is told not to keep the ticket, so
                    // it closes it.
                    bool retryable = taken < RateLimitRetries;
                    var mapped = FromWebException(ex, ticket, retryable);
                    if (retryable && mapped.ErrorCode == "rate_limited" && mapped.RetryAfterSeconds <= 60)
                    {
                        taken++;
                        // A missing retry_after counts as 5 seconds. The pause adds 500 ms per
                        // retry already taken: retry_after 10 gives 10500 ms on the first retry,
                        // and 0 gives 5500, 6000 and 6500 ms over three retries.
                        int wait = Math.Max(1, mapped.RetryAfterSeconds > 0 ? mapped.RetryAfterSeconds : 5);
                        Log("http 429 rate_limited на " + path + ": повтор " + taken + " из " + RateLimitRetries + " через " + wait + " с");
                        PerformanceLogger.Event("сервис", "{0}: отказ по частоте — повтор {1} из {2} через {3} с",
                            path, taken, RateLimitRetries, wait);
                        RateLimitSleep(wait * 1000 + taken * 500);
                        unreachable++;
                        continue;
                    }
                    // Отказ по частоте, который уже не повторяется: запись журнала больше не нужна.
                    if (mapped.ErrorCode == "rate_limited" && retryable)
                    {
                        // Reached when rate_limited was still retryable but retry_after was over
                        // 60 seconds. FromWebException kept the ticket for a retry that will not
                        // happen, so it is closed here.
                        try { PendingRequests.Complete(ticket); } catch { }
                    }
                    return mapped;
                }
                catch (Exception ex)
                {
                    // Any other failure, such as a bad response parse or a stream error, ends the
                    // loop as NetworkError without a retry.
                    Log("unexpected: " + ex.GetType().Name + " " + ex.Message);
                    return Fail(Status.NetworkError, "Не удалось связаться с сервисом. Проверьте интернет.");
                }
            }
        }

        /// <summary>Один POST к сервису; ответы с кодом ошибки приходят исключением WebException.</summary>
        private static Result Send<TResp>(string path, byte[] data, Action<TResp, Result> onOk, 
            bool withKey, PendingRequests.Ticket ticket) where TResp : class
        {
            // Makes one attempt. Success returns a filled Result, and error statuses surface from
            // GetResponse as WebException for Post to handle.
            var result = new Result();
            LicenseInfo license = LicenseInfo.Instance;

            // BaseUrl is trimmed on every call, so a trailing slash on it never doubles the slash
            // before path.
            var request = (HttpWebRequest)WebRequest.Create(BaseUrl.TrimEnd('/') + path);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            // Long generation paths get 240 seconds and /v1/work-type 20 seconds; every other path
            // uses the 90 second default.
            request.Timeout = path == "/v1/assignment" || path == "/v1/review"
                || path == "/v1/section" || path == "/v1/defense" || path == "/v1/bibliography" || path == "/v1/presentation" ? 240000
                : path == "/v1/work-type" ? 20000
                : TimeoutMs;
            request.ReadWriteTimeout = request.Timeout;
            request.UserAgent = "WindowCapture/" + AppVersion;
            // Only the bearer header depends on withKey. Device id, version and label are sent on
            // every POST.
            if (withKey)
                request.Headers["Authorization"] = "Bearer " + license.Key;
            request.Headers["X-Device-Id"] = license.DeviceId;
            request.Headers["X-App-Version"] = AppVersion;
            // The label is percent-encoded as UTF-8 so that non-ASCII device names fit in a header
            // value.
            request.Headers["X-Device-Label"] = Uri.EscapeDataString(license.DeviceLabel);
            // Present only for journaled paid requests; the value is the ticket Id created once in
            // Post.
            if (ticket != null) request.Headers["Idempotency-Key"] = ticket.Id;
            request.ContentLength = data.Length;

            // ContentLength is set above, before the stream is opened, as HttpWebRequest requires
            // for a buffered body of known size.
            using (Stream stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);

            // HttpWebRequest throws WebException here for 4xx and 5xx statuses, so only successful
            // replies reach the parsing below.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                string body = reader.ReadToEnd();
                TResp parsed = Deserialize<TResp>(body);
                // An empty body or a body of the wrong type gives ServiceUnavailable; this path
                // does not close the journal ticket.
                if (parsed == null)
                    return Fail(Status.ServiceUnavailable,
                        "Сервис вернул непонятный ответ. Попробуйте ещё раз.");

                // Status is set before the callback so that a callback such as LinkPoll's can
                // still turn the result into a failure.
                result.Status = Status.Ok;
                onOk(parsed, result);
                // Ответ получен: запись журнала закрываем сразу, а квитанцию серверу шлём в фоне.
                if (ticket != null)
                {
                    // The ticket is copied into a local that the pool-thread closure captures.
                    // Completion happens before the receipt is sent, so the journal no longer
                    // holds the entry whatever the receipt's outcome.
                    PendingRequests.Ticket receipt = ticket;
                    try { PendingRequests.Complete(receipt); } catch { }
                    System.Threading.ThreadPool.QueueUserWorkItem(delegate
                    {
                        var ack = new OperationReceipt();
                        ack.OperationId = receipt.Id;
                        // Runs on a pool thread so the caller does not wait for the receipt. The
                        // receipt's own Result is ignored, and Post's error handling keeps its
                        // failures inside the thread.
                        Post<OperationReceipt, StatusResponse>("/v1/operation-ack", ack,
                            delegate(StatusResponse ignoredResponse, Result ignoredResult) { });
                    });
                }
                return result;
            }
        }

        /// <summary>
        /// Without an HTTP response this is a network error, with its own message for a timeout.
        /// Otherwise the error body is read and parsed, the journal ticket is closed or kept, and
        /// the status code, message, action link, retry pause, takeover flag and busy details are
        /// copied into a new Result.
        /// </summary>
        private static Result FromWebException(WebException ex, PendingRequests.Ticket ticket = null, bool keepTicket = false)
        {
            var http = ex.Response as HttpWebResponse;
            if (http == null)
            {
                // Нет ответа вообще -- нет связи.
                Log("network: " + ex.Status + " " + ex.Message);
                return Fail(Status.NetworkError, ex.Status == WebExceptionStatus.Timeout
                    ? "Сервис не ответил вовремя. Попробуйте ещё раз."
                    : "Нет связи с сервисом. Проверьте интернет.");
            }

            string raw = "";
            // A body that cannot be read leaves raw empty, and Deserialize then returns null, so
            // mapping falls back to the HTTP status alone.
            try
            {
                using (var reader = new StreamReader(http.GetResponseStream(), Encoding.UTF8))
                    raw = reader.ReadToEnd();
            }
            catch { }

            ErrorResponse err = null;
            try { err = Deserialize<ErrorResponse>(raw); } catch { }

            // Сервер ответил кодом ошибки -- запись журнала закрываем. Оставляем её, пока
            // операция ещё идёт (operation_pending) и пока отказ по частоте будет повторён.
            bool keep = keepTicket && err != null && err.Error == "rate_limited";
            // The ticket is closed only for a parsed, non-empty error code other than
            // operation_pending, and not when keep is true. For example, a retryable rate_limited
            // reply keeps it, while a 502 with a non-JSON body leaves err null and also keeps it.
            if (err != null && !string.IsNullOrEmpty(err.Error) && err.Error != "operation_pending" && !keep)
            {
                try { PendingRequests.Complete(ticket); } catch { }
            }

            // The server's message is used when present; otherwise DefaultMessage for the mapped
            // status fills it in below.
            var mapped = new Result
            {
                Status = MapError(err != null ? err.Error : null, (int)http.StatusCode),
                Message = err != null && !string.IsNullOrEmpty(err.Message) ? err.Message : null,
                ActionUrl = err != null ? err.ActionUrl : null,
                RetryAfterSeconds = err != null ? err.RetryAfter : 0,
                CanTakeover = err != null && err.CanTakeover,
                HttpStatus = (int)http.StatusCode,
                ErrorCode = err != null ? err.Error : null
            };
            if (err != null && err.Busy != null)
            {
                mapped.BusyDeviceLabel = err.Busy.DeviceLabel;
                mapped.BusyIdleSeconds  = err.Busy.IdleSeconds;
                mapped.BusyFreeInSeconds = err.Busy.FreeInSeconds;
            }
            if (string.IsNullOrEmpty(mapped.Message))
                mapped.Message = DefaultMessage(mapped.Status);

            Log("http " + (int)http.StatusCode + " -> " + mapped.Status);
            return mapped;
        }

        /// <summary>
        /// Known server codes decide first. Any other code, or none, falls back to the HTTP status:
        /// 409 becomes DeviceBusy, 401 and 403 LicenseInvalid, 402 QuotaExceeded, 429 RateLimited,
        /// and anything else, such as 500, ServiceUnavailable.
        /// </summary>
        private static Status MapError(string code, int httpStatus)
        {
            switch (code)
            {
                case "license_missing": return Status.NoLicense;
                case "license_invalid": return Status.LicenseInvalid;
                case "license_expired": return Status.LicenseExpired;
                case "device_limit": return Status.DeviceLimit;
                case "device_busy": return Status.DeviceBusy;
                case "takeover_limit": return Status.TakeoverLimit;
                case "quota_exceeded": return Status.QuotaExceeded;
                case "rate_limited": return Status.RateLimited;
                case "upstream_unavailable":
                case "maintenance":
                    return Status.ServiceUnavailable;
                // Codes from the operation journal on the server side all surface as
                // ServiceUnavailable. Only operation_pending is treated differently, in
                // FromWebException, where it keeps the local ticket open.
                case "operation_pending":
                case "operation_result_lost":
                case "operation_receipt_missing":
                case "operation_expired":
                case "operation_already_completed":
                case "operation_conflict":
                    return Status.ServiceUnavailable;
            }
            if (httpStatus == 409) return Status.DeviceBusy;
            if (httpStatus == 401 || httpStatus == 403) return Status.LicenseInvalid;
            if (httpStatus == 402) return Status.QuotaExceeded;
            if (httpStatus == 429) return Status.RateLimited;
            return Status.ServiceUnavailable;
        }

        /// <summary>
        /// Used only when the error body has no message of its own. NetworkError and Ok reach the
        /// default branch.
        /// </summary>
        private static string DefaultMessage(Status s)
        {
            switch (s)
            {
                case Status.NoLicense: return "Подписка не подключена.";
                case Status.LicenseInvalid: return "Ключ подписки не распознан. Проверьте, что скопировали его целиком.";
                case Status.LicenseExpired: return "Подписка закончилась. Продлите её, чтобы описания снова заполнялись сами.";
                case Status.DeviceLimit: return "Ключ уже используется на другом компьютере. Отключите его в личном кабинете.";
                case Status.DeviceBusy: return "Ключ сейчас занят на другом компьютере.";
                case Status.TakeoverLimit: return "Ключ слишком часто переносили между компьютерами. Похоже, им пользуется несколько человек — оформите отдельную подписку.";
                case Status.QuotaExceeded: return "Лимит AI-единиц на этот период исчерпан.";
                case Status.RateLimited: return "Слишком много запросов подряд. Подождите несколько секунд.";
                case Status.ServiceUnavailable: return "Сервис временно недоступен. Мы уже чиним.";
                default: return "Не удалось связаться с сервисом.";
            }
        }

        /// <summary>
        /// Builds a failure without an HTTP status or error code, so HttpStatus stays 0 and
        /// ErrorCode stays null.
        /// </summary>
        private static Result Fail(Status s, string message)
        {
            return new Result { Status = s, Message = message };
        }

        /// <summary>
        /// Every field of the reply's quota is forwarded, and a reply without quota leaves the
        /// stored figures as they were.
        /// </summary>
        private static void Absorb(QuotaDto q)
        {
            if (q == null) return;
            LicenseInfo.Instance.ApplyQuota(q.Used, q.Limit, q.Resets, q.Plan, q.PlanTitle, q.ValidUntil);
        }

        /// <summary>
        /// Returns null for null or empty input, and 400 replaces a non-positive limit. After
        /// trimming spaces it keeps the last limit characters, so a 1000-character text with limit
        /// 400 sends characters 600 to 999.
        /// </summary>
        private static string Trim(string s, int limit)
        {
            if (string.IsNullOrEmpty(s)) return null;
            if (limit <= 0) limit = 400;
            s = s.Trim();
            return s.Length > limit ? s.Substring(s.Length - limit) : s;
        }

        /// <summary>
        /// Timestamp in local time, two spaces, then the message, written as UTF-8. Any failure to
        /// write is ignored so that logging never affects a request.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                string path = LogPath;
                File.AppendAllText(path,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch { }
        }

        // ----------------------------------------------------------- json plumbing

        private static string Serialize<T>(T value)
        {
            // The serializer is created per call from the static type T. Names come from the
            // DataMember attributes on the request classes.
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static T Deserialize<T>(string json) where T : class
        {
            // Empty input gives null without parsing. Malformed JSON throws, and callers either
            // catch that or let Post turn it into NetworkError.
            if (string.IsNullOrEmpty(json)) return null;
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return serializer.ReadObject(stream) as T;
        }

        // -------------------------------------------------- server-owned content

        private static byte[] GetBytes(string path, int timeoutMs)
        {
            // Sends no key and no device headers. A non-success status throws WebException, which
            // both callers catch and turn into an error text.
            var request = (HttpWebRequest)WebRequest.Create(BaseUrl.TrimEnd('/') + path);
            request.Method = "GET";
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            request.UserAgent = "Autoformat/" + AppVersion;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Returns null with a user message on any failure; a reply without a templates array
        /// counts as failure too. Success leaves error null.
        /// </summary>
        public static List<TitleLibraryEntry> TitleLibrary(out string error)
        {
            error = null;
            try
            {
                string json = Encoding.UTF8.GetString(GetBytes("/v1/title-templates", 15000));
                TitleLibraryResponse body = Deserialize<TitleLibraryResponse>(json);
                if (body != null && body.Templates != null) return body.Templates;
                error = "Сервер вернул пустой список шаблонов.";
            }
            catch (Exception ex)
            {
                error = "Не удалось получить шаблоны с сервера. Проверьте интернет.";
                PerformanceLogger.Error("титульный лист", "список шаблонов с сервера", ex);
            }
            return null;
        }

        /// <summary>Скачивает шаблон целиком; хеш сверяется с отпечатком из списка.</summary>
        public static byte[] TitleLibraryFile(TitleLibraryEntry entry, out string error)
        {
            error = null;
            try
            {
                // The id is percent-encoded so that any character in it stays within one path
                // segment.
                byte[] data = GetBytes("/v1/title-templates/" + Uri.EscapeDataString(entry.Id), 30000);
                string shaBytes;
                // The digest becomes lowercase hex without separators, the same form as the list's
                // Sha256 value.
                using (SHA256 sha = SHA256.Create())
                    shaBytes = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                // A mismatch discards the download and reports it as incomplete. An entry without
                // a hash returns the bytes unchecked.
                if (!string.IsNullOrEmpty(entry.Sha256) &&
                    !string.Equals(shaBytes, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    error = "Шаблон скачался не полностью. Попробуйте ещё раз.";
                    PerformanceLogger.Event("титульный лист", "отпечаток не совпал: " + entry.Id);
                    return null;
                }
                return data;
            }
            catch (Exception ex)
            {
                error = "Не удалось скачать шаблон. Проверьте интернет.";
                PerformanceLogger.Error("титульный лист", "скачивание шаблона " + entry.Id, ex);
                return null;
            }
        }
    }
}
