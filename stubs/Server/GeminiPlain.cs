// Plain stand-in for the Gemini generateContent endpoint (direct-key mode of the program): not
// the real API and no model behind it. The answer is chosen by the asked responseSchema and
// computed by the same Handlers from the request's parts.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace ServerStandIn
{
    /// <summary>
    /// Pulls the texts and inline files from all request parts, picks one handler by the property
    /// names in the requested schema, and returns its JSON as a single candidate's text.
    /// </summary>
    public static class GeminiPlain
    {
        private static StandInServer.Reply Fail(int code, string status, string message)
        {
            return StandInServer.Json(new Obj { { "error", new Obj { { "code", code }, { "message", message }, { "status", status } } } }, code);
        }

        private static bool IsJson(string s, out object value)
        {
            value = null;
            string t = (s ?? "").Trim();
            if (!(t.StartsWith("[") || t.StartsWith("{"))) return false;
            try { value = Json.Parse(t); return true; } catch { return false; }
        }

        /// <summary>POST /v1beta/models/{model}:generateContent?key=...</summary>
        internal static StandInServer.Reply Generate(string path, HttpListenerRequest req, Dictionary<string, object> json)
        {
            Match m = Regex.Match(path, @"^/v1beta/models/(?<model>[^/:]+):generateContent$");
            if (!m.Success) return Fail(404, "NOT_FOUND", "Нет такого метода: " + path);
            if (string.IsNullOrEmpty(req.QueryString["key"] ?? req.Headers["x-goog-api-key"]))
                return Fail(403, "PERMISSION_DENIED", "Method doesn't allow unregistered callers. Please use an API key.");
            var texts = new List<string>();
            var inline = new List<Dictionary<string, object>>();
            foreach (object content in json.A("contents"))
                foreach (object part in (content as Dictionary<string, object>).A("parts"))
                {
                    var p = part as Dictionary<string, object>;
                    if (p.S("text") != null) texts.Add(p.S("text"));
                    Dictionary<string, object> data = p.O("inline_data") ?? p.O("inlineData");
                    if (data != null) inline.Add(data);
                }
            string system = string.Join("\n", json.O("systemInstruction").A("parts").Concat(json.O("system_instruction").A("parts"))
                .Select(x => (x as Dictionary<string, object>).S("text")));
            Dictionary<string, object> config = json.O("generationConfig");
            Dictionary<string, object> schema = config.O("responseSchema") ?? config.O("response_schema");
            var props = new HashSet<string>((schema.O("properties") ?? new Dictionary<string, object>()).Keys);
            string document = texts.Where(t => !IsJson(t, out object _)).OrderByDescending(t => t.Length).FirstOrDefault() ?? "";
            List<object> array = texts.Select(t => IsJson(t, out object v) ? v as List<object> : null).FirstOrDefault(v => v != null) ?? new List<object>();
            Func<string, string> data64 = mime => inline.Where(d => (d.S("mime_type") ?? d.S("mimeType") ?? "").StartsWith(mime)).Select(d => d.S("data")).FirstOrDefault();
            var r = new Dictionary<string, object>();
            Func<Dictionary<string, object>, Obj> handler;
            string inner = null;
            // The real API answers without any schema, but here only schemas naming one of these
            // properties get an answer. The first match in this order wins, and anything else gets
            // a 400.
            if (props.Contains("description")) { handler = Handlers.Describe; r["image"] = data64("image/"); r["context"] = string.Join("\n", texts); }
            else if (props.Contains("texts")) { handler = Handlers.Rephrase; r["texts"] = array; }
            else if (props.Contains("body_size_pt")) { handler = Handlers.Template; inner = "template"; r["text"] = document; r["pdf"] = data64("application/pdf"); }
            else if (props.Contains("fixes")) { handler = Handlers.Fix; r["text"] = document; r["issues"] = array; }
            else if (props.Contains("based_on")) { handler = Handlers.Section; r["text"] = document; r["kind"] = Regex.IsMatch(system, "заключени|вывод", Text.I) ? "conclusion" : "intro"; }
            else if (props.Contains("issues") && props.Contains("sections")) { handler = Handlers.Review; inner = "review"; r["text"] = document; }
            else return Fail(400, "INVALID_ARGUMENT", "Заглушка Gemini отвечает только на запросы с responseSchema (описание, перефразирование, шаблон, проверка, правки, раздел).");
            string answer;
            try
            {
                Obj result = handler(r);
                answer = Json.Write(inner != null ? result.First(kv => kv.Key == inner).Value : result);
            }
            catch (Refusal refusal) { answer = refusal.Message; }
            string model = m.Groups["model"].Value;
            // Token counts are characters divided by four, so 400 characters give 100, not a real
            // tokenizer count.
            int prompt = (texts.Sum(t => t.Length) + system.Length) / 4;
            return StandInServer.Json(new Obj
            {
                { "candidates", new List<object> { new Obj { { "content", new Obj { { "parts", new List<object> { new Obj { { "text", answer } } } }, { "role", "model" } } },
                    { "finishReason", "STOP" }, { "index", 0 } } } },
                { "usageMetadata", new Obj { { "promptTokenCount", prompt }, { "candidatesTokenCount", answer.Length / 4 }, { "totalTokenCount", prompt + answer.Length / 4 } } },
                { "modelVersion", model }
            });
        }
    }
}
