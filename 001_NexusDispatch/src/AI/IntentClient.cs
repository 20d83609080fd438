using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using NexusDispatch.Cloud;
using NexusDispatch.Handlers;
using NexusDispatch.Util;

namespace NexusDispatch.AI
{
    /// <summary>
    /// Intent classification. With [OpenAI] UseDispatchEndpoint the dispatch endpoint ({IntentBaseUrl}/dispatch/intent,
    /// gated by the activation token) classifies; otherwise chat completions at IntentBaseUrl, falling through the model
    /// chain on 429/5xx.
    /// </summary>
    internal sealed class IntentClient
    {
        private static readonly string[] Models = { "gpt-4o-mini", "gpt-4.1-mini", "gpt-4o" };
        private readonly HttpClient _http;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public IntentClient(HttpClient http) { _http = http; }

        /// <summary>The classification, or null when the service could not be reached or answered badly.</summary>
        public async Task<IntentResult> ClassifyAsync(string transcript, IReadOnlyList<string> actionNames, CancellationToken ct, bool peersActive)
        {
            try
            {
                string baseUrl = ConfigHandler.IntentBaseUrl.TrimEnd('/');
                if (ConfigHandler.UseDispatchEndpoint)
                {
                    var body = new Dictionary<string, object> { ["transcript"] = transcript, ["actions"] = actionNames, ["callsign"] = ConfigHandler.Callsign, ["peers_active"] = peersActive };
                    var (status, text) = await PostAsync(baseUrl + "/dispatch/intent", NexusAuth.CurrentToken, body, ct).ConfigureAwait(false);
                    if (status != 200) { Logging.Warning("dispatch intent HTTP " + status + ": " + text, "IntentClient"); return null; }
                    return IntentResult.From(_json.DeserializeObject(text) as Dictionary<string, object>);
                }
                string system = "Classify a police officer's radio transmission to dispatch. Reply with a JSON object "
                    + "{\"actions\":[],\"confidence\":0,\"reason\":\"\",\"note\":\"\",\"none\":false}. actions: only names from this list: "
                    + string.Join(", ", actionNames) + "; \"unit_chatter\" when the officer talks to another unit, not dispatch; \"advise\" for plain information. "
                    + "confidence 0..1. note: a short dispatcher log line, or null. none: true when nothing applies.";
                string user = "Callsign " + ConfigHandler.Callsign + (peersActive ? " (other units talked in the last 10 s)" : "") + ": \"" + transcript + "\"";
                foreach (string model in Models)
                {
                    var req = new Dictionary<string, object>
                    {
                        ["model"] = model, ["temperature"] = 0,
                        ["response_format"] = new Dictionary<string, object> { ["type"] = "json_object" },
                        ["messages"] = new[] { new Dictionary<string, object> { ["role"] = "system", ["content"] = system }, new Dictionary<string, object> { ["role"] = "user", ["content"] = user } },
                    };
                    var (status, text) = await PostAsync(baseUrl + "/chat/completions", ConfigHandler.IntentApiKey, req, ct).ConfigureAwait(false);
                    if (status == 429 || status >= 500) { Logging.Warning(model + " HTTP " + status + " - trying the next model", "IntentClient"); continue; }
                    if (status != 200) { Logging.Warning("intent HTTP " + status + ": " + text, "IntentClient"); return null; }
                    var choice = ((_json.DeserializeObject(text) as Dictionary<string, object>)?["choices"] as object[])?[0] as Dictionary<string, object>;
                    string content = (choice?["message"] as Dictionary<string, object>)?["content"] as string;
                    return IntentResult.From(_json.DeserializeObject(content ?? "") as Dictionary<string, object>);
                }
                return null;
            }
            catch (Exception e) { Logging.Warning("intent request failed: " + e.Message, "IntentClient"); return null; }
        }

        private async Task<(int, string)> PostAsync(string url, string bearer, object body, CancellationToken ct)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(_json.Serialize(body), Encoding.UTF8, "application/json") })
            {
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer ?? "");
                using (var resp = await _http.SendAsync(req, ct).ConfigureAwait(false))
                    return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }
    }
}
