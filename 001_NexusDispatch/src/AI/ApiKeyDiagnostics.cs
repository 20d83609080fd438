using System;
using System.Threading;
using NexusDispatch.Handlers;
using NexusDispatch.Util;
using Rage;

namespace NexusDispatch.AI
{
    /// <summary>
    /// API-key misconfiguration diagnostics for the Whisper transcriber: a key validator
    /// against the detected provider, and a one-shot notification on the first HTTP
    /// 401/403 answer.
    /// </summary>
    internal static class ApiKeyDiagnostics
    {
        private static int _shownWhisper;

        /// <summary>Called from the Whisper transcription handler with the HTTP status.
        /// On 401/403 fires a one-shot in-game notification explaining the likely fix.</summary>
        public static void ReportWhisperHttp(int status)
        {
            switch (status)
            {
                case 401:
                case 403:
                    // Interlocked.Exchange lets exactly one caller through, even under concurrent
                    // failures, so the notification appears at most once per process.
                    if (Interlocked.Exchange(ref _shownWhisper, 1) != 0) break;
                    // When the key and URL look consistent, a generic reason is shown instead.
                    string reason = DiagnoseWhisper() ?? "Whisper API rejected the key.";
                    Notify("~r~Whisper auth failed", reason);
                    Logging.Error("Whisper auth failed (HTTP " + status + ") - " + reason, "ApiKeyDiagnostics");
                    break;
            }
        }

        /// <summary>If the key/provider look mismatched, notify up front instead of waiting
        /// for the first failed PTT call.</summary>
        public static void PreflightCheck()
        {
            string whisperProblem = DiagnoseWhisper();
            if (whisperProblem != null)
            {
                Logging.Warning("Whisper pre-flight: " + whisperProblem, "ApiKeyDiagnostics");
                Notify("~y~Whisper key/provider mismatch", whisperProblem);
            }
        }

        private static string DiagnoseWhisper()
        {
            return DiagnosePair(ConfigHandler.WhisperApiKey, ConfigHandler.WhisperBaseUrl, "Whisper");
        }

        private static string DiagnosePair(string key, string url, string service)
        {
            key = key ?? "";
            // Null inputs become empty strings, and the URL is lowercased so the host checks
            // ignore case.
            url = (url ?? "").ToLowerInvariant();
            bool groq = url.Contains("groq.com");
            bool openai = url.Contains("api.openai.com");

            // Checks run in order and the first match wins; an empty key is reported before any
            // prefix check.
            if (string.IsNullOrWhiteSpace(key))
                return service + " has no API key. Get a FREE Groq key at https://console.groq.com/keys and paste into [OpenAI] WhisperApiKey=";
            if (key.StartsWith("xai-", StringComparison.OrdinalIgnoreCase))
                return service + " key starts with 'xai-' (that's an xAI/Grok key, not Groq). Groq keys start with 'gsk_'. Get a free Groq key at https://console.groq.com/keys";
            if (groq && !key.StartsWith("gsk_", StringComparison.OrdinalIgnoreCase))
                return service + " BaseUrl is Groq but key doesn't start with 'gsk_'. Get a Groq key at https://console.groq.com/keys, or change BaseUrl.";
            if (openai && !key.StartsWith("sk-", StringComparison.OrdinalIgnoreCase))
                return service + " BaseUrl is OpenAI but key doesn't start with 'sk-'. Get an OpenAI key at https://platform.openai.com/api-keys, or change BaseUrl.";
            // A key with no recognised provider pattern passes, so an unknown BaseUrl is never
            // flagged.
            return null;
        }

        private static void Notify(string title, string body)
        {
            // Runs on its own fiber so callers on worker threads can still raise an in-game
            // notification.
            GameFiber.StartNew(delegate()
            {
                try { Game.DisplayNotification("3dtextures", "mpgroundlogo_cops", "NexusDispatch", title, body); }
                catch { /* game thread gone at shutdown */ }
            }, "nexusdispatch-apikey-notify");
        }
    }
}
