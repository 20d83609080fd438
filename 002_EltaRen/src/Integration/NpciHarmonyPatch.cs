using System;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using EltaRen.Core;
using HarmonyLib;

namespace EltaRen.Integration
{
    /// <summary>
    /// Harmony prefix on <see cref="ClientWebSocket.SendAsync"/>: when an AI conversation plug-in
    /// (NPCI) sends its model the setup message (a whole text frame with a
    /// <c>systemInstruction</c> / <c>system_instruction</c> text), the current engagement's
    /// dossier from <see cref="NpcaiContextPusher"/> is appended to that text. Every setup seen is
    /// recorded by <see cref="NpciPromptCapture"/>.
    /// </summary>
    internal static class NpciHarmonyPatch
    {
        private const string HarmonyId = "eltaren.npci.websocket";
        private static Harmony _harmony;

        public static void Install()
        {
            if (_harmony != null) return;
            var target = typeof(ClientWebSocket).GetMethod(nameof(ClientWebSocket.SendAsync),
                new[] { typeof(ArraySegment<byte>), typeof(WebSocketMessageType), typeof(bool), typeof(CancellationToken) });
            var harmony = new Harmony(HarmonyId);
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(NpciHarmonyPatch).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            _harmony = harmony;
            Log.Info("NpciHarmonyPatch: WebSocket setup splice installed.");
        }

        private static void Prefix(ref ArraySegment<byte> __0, WebSocketMessageType __1, bool __2)
        {
            try
            {
                if (__1 != WebSocketMessageType.Text || !__2 || __0.Array == null || __0.Count == 0) return;
                string json = Encoding.UTF8.GetString(__0.Array, __0.Offset, __0.Count);
                int at = InstructionKey(json);
                if (at < 0) return;
                string dossier = NpcaiContextPusher.CurrentDossier();
                string merged = dossier == null ? null : Splice(json, at, dossier);
                NpciPromptCapture.CaptureEngagement(json, dossier, merged);
                if (merged != null) __0 = new ArraySegment<byte>(Encoding.UTF8.GetBytes(merged));
            }
            catch (Exception ex)
            {
                Log.Warn("NpciHarmonyPatch: splice skipped — " + ex.Message);
            }
        }

        private static int InstructionKey(string json)
        {
            int at = json.IndexOf("\"systemInstruction\"", StringComparison.Ordinal);
            return at >= 0 ? at : json.IndexOf("\"system_instruction\"", StringComparison.Ordinal);
        }

        /// <summary>The JSON with the dossier appended to the instruction's first "text" string; null when there is none.</summary>
        private static string Splice(string json, int keyAt, string dossier)
        {
            int text = json.IndexOf("\"text\"", keyAt, StringComparison.Ordinal);
            int colon = text < 0 ? -1 : json.IndexOf(':', text + 6);
            int open = colon < 0 ? -1 : json.IndexOf('"', colon);
            if (open < 0) return null;
            for (int i = open + 1; i < json.Length; i++)
            {
                if (json[i] == '\\') { i++; continue; }
                if (json[i] == '"') return json.Substring(0, i) + Escape("\n\n" + dossier) + json.Substring(i);
            }
            return null;
        }

        /// <summary>The text as a JSON string body (the serializer's quoted form without its quotes).</summary>
        private static string Escape(string s)
        {
            string quoted = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(s);
            return quoted.Substring(1, quoted.Length - 2);
        }
    }
}
