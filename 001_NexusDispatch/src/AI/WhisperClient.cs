using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using NexusDispatch.Handlers;
using NexusDispatch.Util;

namespace NexusDispatch.AI
{
    /// <summary>
    /// Speech-to-text over an OpenAI-compatible transcription endpoint ([OpenAI] WhisperBaseUrl) with the user's own key.
    /// </summary>
    internal sealed class WhisperClient
    {
        private readonly HttpClient _http;

        public WhisperClient(HttpClient http) { _http = http; }

        /// <summary>The transcript ("" for silence), or null when the request failed.</summary>
        public async Task<string> TranscribeAsync(byte[] wav, CancellationToken ct)
        {
            try
            {
                using (var form = new MultipartFormDataContent())
                using (var req = new HttpRequestMessage(HttpMethod.Post, ConfigHandler.WhisperBaseUrl.TrimEnd('/') + "/audio/transcriptions"))
                {
                    var file = new ByteArrayContent(wav);
                    file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
                    form.Add(file, "file", "ptt.wav");
                    form.Add(new StringContent(ConfigHandler.WhisperModel), "model");
                    form.Add(new StringContent(ConfigHandler.Language.Split('-')[0]), "language");
                    form.Add(new StringContent(("Police radio traffic. Callsign " + ConfigHandler.Callsign + ". " + ConfigHandler.WhisperPromptExtra).Trim()), "prompt");
                    form.Add(new StringContent("json"), "response_format");
                    req.Content = form;
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ConfigHandler.WhisperApiKey ?? "");
                    using (var resp = await _http.SendAsync(req, ct).ConfigureAwait(false))
                    {
                        string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!resp.IsSuccessStatusCode)
                        {
                            ApiKeyDiagnostics.ReportWhisperHttp((int)resp.StatusCode);
                            Logging.Warning("Whisper HTTP " + (int)resp.StatusCode + ": " + body, "WhisperClient");
                            return null;
                        }
                        var d = new JavaScriptSerializer().DeserializeObject(body) as Dictionary<string, object>;
                        return d != null && d.TryGetValue("text", out var t) ? (t as string ?? "") : null;
                    }
                }
            }
            catch (Exception e) { Logging.Warning("Whisper request failed: " + e.Message, "WhisperClient"); return null; }
        }
    }
}
