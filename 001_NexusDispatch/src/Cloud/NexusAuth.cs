using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using NexusDispatch.Handlers;
using NexusDispatch.Util;

namespace NexusDispatch.Cloud
{
    /// <summary>
    /// Activation. A code is redeemed at [Cloud] ActivationServer (POST /v1/activate) with the install key and
    /// hardware id; only a token the server issues is kept. A stored token is re-checked at start (POST /v1/validate)
    /// and counts only once the server confirms it.
    /// </summary>
    public static class NexusAuth
    {
        private static volatile string _token;
        private static volatile bool _entitled;
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public static bool HasToken => !string.IsNullOrEmpty(_token);
        public static bool IsEntitled => HasToken && _entitled;
        public static string CurrentToken => _token;
        private static string TokenFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EltaRen", "nexus_token");

        /// <summary>Re-checks a stored token with the activation server in the background.</summary>
        public static void Start()
        {
            string stored = null;
            try { if (File.Exists(TokenFile)) stored = File.ReadAllText(TokenFile).Trim(); } catch { }
            if (string.IsNullOrEmpty(stored)) { Logging.Info("not activated", "NexusAuth"); return; }
            Task.Run(async () =>
            {
                var r = await PostAsync("/v1/validate", new Dictionary<string, object> { ["token"] = stored, ["install_key"] = InstallId.Get(), ["hwid"] = HardwareId.Value });
                if (r == null || !(r.TryGetValue("valid", out var v) && v is bool ok && ok)) { Logging.Warning("stored activation token was not confirmed by the activation server", "NexusAuth"); return; }
                _entitled = r.TryGetValue("entitled", out var e) && e is bool b && b;
                _token = stored;
                Logging.Info("activation confirmed (entitled=" + _entitled + ")", "NexusAuth");
            });
        }

        [Rage.Attributes.ConsoleCommand("Activate NexusDispatch with your activation code")]
        public static void NexusActivate(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) { Logging.Warning("usage: NexusActivate <code>", "NexusAuth"); return; }
            var r = PostAsync("/v1/activate", new Dictionary<string, object> { ["code"] = code.Trim(), ["install_key"] = InstallId.Get(), ["hwid"] = HardwareId.Value }).GetAwaiter().GetResult();
            string token = r != null && r.TryGetValue("token", out var t) ? t as string : null;
            if (string.IsNullOrEmpty(token))
            {
                string why = r != null && r.TryGetValue("message", out var m) ? m as string : "activation server unreachable";
                Logging.Warning("activation refused: " + why, "NexusAuth");
                Notify("~r~Activation refused", why);
                return;
            }
            _entitled = r.TryGetValue("entitled", out var e) && e is bool b && b;
            _token = token;
            try { Directory.CreateDirectory(Path.GetDirectoryName(TokenFile)); File.WriteAllText(TokenFile, token); } catch (Exception ex) { Logging.Warning("could not store token: " + ex.Message, "NexusAuth"); }
            Logging.Info("activated (entitled=" + _entitled + ")", "NexusAuth");
            Notify("~g~Activated", _entitled ? "AI Dispatch unlocked." : "Code accepted, but this account has no dispatch entitlement.");
        }

        /// <summary>POSTs JSON to the activation server: the reply object, only its message when refused, null when unreachable.</summary>
        private static async Task<Dictionary<string, object>> PostAsync(string path, Dictionary<string, object> body)
        {
            try
            {
                var json = new JavaScriptSerializer();
                var content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
                using (var resp = await _http.PostAsync(ConfigHandler.ActivationServer.TrimEnd('/') + path, content).ConfigureAwait(false))
                {
                    string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Logging.Debug(path + " -> HTTP " + (int)resp.StatusCode, "NexusAuth");
                    var d = json.DeserializeObject(text) as Dictionary<string, object>;
                    if (resp.IsSuccessStatusCode) return d;
                    return new Dictionary<string, object> { ["message"] = d != null && d.TryGetValue("message", out var m) ? m : "HTTP " + (int)resp.StatusCode };
                }
            }
            catch (Exception e) { Logging.Warning("activation server request failed: " + e.Message, "NexusAuth"); return null; }
        }

        private static void Notify(string title, string text)
        {
            Rage.GameFiber.StartNew(() => { try { Rage.Game.DisplayNotification("3dtextures", "mpgroundlogo_cops", "NexusDispatch", title, text); } catch { } }, "nexusdispatch-auth-notify");
        }
    }
}
