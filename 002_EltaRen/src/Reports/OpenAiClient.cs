using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using EltaRen.Core;

namespace EltaRen.Reports
{
    /// <summary>
    /// Blocking client for an OpenAI-style chat-completions endpoint
    /// (<c>POST {Config.OpenAiBaseUrl}/chat/completions</c>). Throws on network or HTTP errors;
    /// callers catch.
    /// </summary>
    internal static class OpenAiClient
    {
        /// <summary>One chat message; lower-case names as on the wire.</summary>
        public class Message
        {
            public string role;
            public string content;
        }

        /// <summary>The assistant's content and the token usage of one call.</summary>
        public class ChatResult
        {
            public string Content;
            public int PromptTokens;
            public int CompletionTokens;
            public int TotalTokens;
        }

        private const int TimeoutMs = 120000;
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };

        /// <summary>Sends a chat and returns the assistant's content; <paramref name="jsonMode"/> asks for a JSON object.</summary>
        public static string SendChat(string model, string apiKey, List<Message> messages, bool jsonMode, double temperature)
        {
            var format = jsonMode ? new Dictionary<string, object> { ["type"] = "json_object" } : null;
            return Post(model, apiKey, messages, format, temperature).Content;
        }

        /// <summary>Sends a chat whose reply must follow the JSON schema <paramref name="schemaJson"/> (strict).</summary>
        public static ChatResult SendChatWithJsonSchema(string model, string apiKey, List<Message> messages, string schemaName, string schemaJson, double temperature)
        {
            var format = new Dictionary<string, object>
            {
                ["type"] = "json_schema",
                ["json_schema"] = new Dictionary<string, object>
                {
                    ["name"] = schemaName,
                    ["strict"] = true,
                    ["schema"] = _json.DeserializeObject(schemaJson),
                },
            };
            return Post(model, apiKey, messages, format, temperature);
        }

        private static ChatResult Post(string model, string apiKey, List<Message> messages, object responseFormat, double temperature)
        {
            var body = new Dictionary<string, object>
            {
                ["model"] = model,
                ["messages"] = messages ?? new List<Message>(),
                ["temperature"] = temperature,
            };
            if (responseFormat != null) body["response_format"] = responseFormat;

            var req = (HttpWebRequest)WebRequest.Create(Config.OpenAiBaseUrl.TrimEnd('/') + "/chat/completions");
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Timeout = req.ReadWriteTimeout = TimeoutMs;
            if (!string.IsNullOrEmpty(apiKey)) req.Headers["Authorization"] = "Bearer " + apiKey;
            byte[] bytes = Encoding.UTF8.GetBytes(_json.Serialize(body));
            using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);

            string text;
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    text = r.ReadToEnd();
            }
            catch (WebException wex) when (wex.Response != null)
            {
                string err;
                using (var r = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8)) err = r.ReadToEnd();
                throw new InvalidOperationException("Chat completion failed (HTTP " + (int)((HttpWebResponse)wex.Response).StatusCode + "): " + err, wex);
            }

            var root = _json.DeserializeObject(text) as Dictionary<string, object>;
            var choices = root != null && root.TryGetValue("choices", out var c) ? c as IList : null;
            var first = choices != null && choices.Count > 0 ? choices[0] as Dictionary<string, object> : null;
            var msg = first != null && first.TryGetValue("message", out var m) ? m as Dictionary<string, object> : null;
            if (msg == null) throw new InvalidOperationException("Chat completion returned no choices.");
            var usage = root.TryGetValue("usage", out var u) ? u as Dictionary<string, object> : null;
            return new ChatResult
            {
                Content = msg.TryGetValue("content", out var content) ? content as string : null,
                PromptTokens = Count(usage, "prompt_tokens"),
                CompletionTokens = Count(usage, "completion_tokens"),
                TotalTokens = Count(usage, "total_tokens"),
            };
        }

        private static int Count(Dictionary<string, object> usage, string key)
        {
            return usage != null && usage.TryGetValue(key, out var v) && v != null ? Convert.ToInt32(v) : 0;
        }
    }
}
