using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using EltaRen.Core;
using EltaRen.Data;

namespace EltaRen.Integration
{
    /// <summary>
    /// Appends human-readable dumps of the setup payloads to a log under the plugin root. Every
    /// write reopens the file in append mode under _lock, so concurrent captures never interleave
    /// and nothing is held open between calls.
    /// </summary>
    internal static class NpciPromptCapture
    {
        // Set to false once we've verified NPCI's structure. The
        // capture file can grow large fast (tens of KB per engagement)
        // so leaving this on indefinitely is rough on disk space.
        public const bool Enabled = true;

        private static string _path;
        private static readonly object _lock = new object();
        /// <summary>
        /// Set before the try, so a failed first Initialize is never retried; CaptureEngagement
        /// still runs afterwards and its writes fail inside its own catch.
        /// </summary>
        private static bool _initialised;
        private static int _captureCount;

        public static void Initialize()
        {
            // Idempotent: a second call writes no second session banner.
            if (_initialised) return;
            _initialised = true;
            try
            {
                _path = Path.Combine(PluginPaths.PluginRoot, "npcai-prompt-capture.log");
                // Mark the start of this session so the log is easy to
                // grep / read on subsequent runs (file accumulates
                // across sessions).
                lock (_lock)
                {
                    using (var s = new StreamWriter(_path, append: true))
                    {
                        s.WriteLine();
                        s.WriteLine("################################################################");
                        s.WriteLine(string.Format("## SESSION START — {0:yyyy-MM-dd HH:mm:ss}", DateTime.Now));
                        s.WriteLine("## Each block below is one Gemini WebSocket setup payload we");
                        s.WriteLine("## observed, with the prompt text NPCI sent + our spliced dossier");
                        s.WriteLine("## + the merged result. Use this to find NPCI's section structure.");
                        s.WriteLine("################################################################");
                    }
                }
                Log.Info("NpciPromptCapture: writing to " + _path);
            }
            catch (Exception ex)
            {
                Log.Warn("NpciPromptCapture.Initialize failed: " + ex.Message);
            }
        }

        // Called on every splice. Writes a complete block describing
        // what came in and what went out.
        public static void CaptureEngagement(string originalJson, string dossier, string modifiedJson)
        {
            if (!_initialised) return;
            try
            {
                // Interlocked keeps capture numbers unique even when two splices race; numbering
                // restarts at 1 each session, while the file keeps every session.
                int n = Interlocked.Increment(ref _captureCount);
                // A null, empty or unparseable payload becomes a placeholder, so the size line and
                // section below still print.
                string original = ExtractSystemInstructionText(originalJson) ?? "(extraction failed)";
                string merged;
                if (string.IsNullOrEmpty(modifiedJson))
                {
                    merged = "(passed through — no modification)";
                }
                else
                {
                    merged = ExtractSystemInstructionText(modifiedJson) ?? "(extraction failed)";
                }

                // Reference comparison: a caller that hands back the same string instance counts
                // as pass-through, but an equal copy with identical text counts as a success.
                bool spliceOk = !string.IsNullOrEmpty(modifiedJson)
                                && !ReferenceEquals(originalJson, modifiedJson);

                lock (_lock)
                {
                    using (var s = new StreamWriter(_path, append: true))
                    {
                        s.WriteLine();
                        s.WriteLine("================================================================");
                        s.WriteLine(string.Format("CAPTURE #{0} — {1:yyyy-MM-dd HH:mm:ss.fff}",
                            n, DateTime.Now));
                        s.WriteLine(string.Format("  Original JSON size:                   {0} chars",
                            originalJson?.Length ?? 0));
                        s.WriteLine(string.Format("  Original systemInstruction.text size: {0} chars",
                            original.Length));
                        s.WriteLine(string.Format("  Dossier size:                         {0} chars",
                            dossier?.Length ?? 0));
                        s.WriteLine(string.Format("  Final JSON size:                      {0} chars",
                            modifiedJson?.Length ?? 0));
                        s.WriteLine("  Splice succeeded:                     " +
                            (spliceOk ? "YES" : "NO (passed through)"));
                        s.WriteLine();
                        s.WriteLine("---- ORIGINAL systemInstruction.text (what NPCI sent) ----");
                        // Null-safe: original and merged are never null here because of the
                        // placeholders above.
                        s.WriteLine(Unescape(original));
                        s.WriteLine();
                        s.WriteLine("---- DOSSIER WE INJECTED ----");
                        s.WriteLine(string.IsNullOrEmpty(dossier) ? "(none — no recent engagement)" : dossier);
                        s.WriteLine();
                        s.WriteLine("---- FINAL systemInstruction.text (after splice) ----");
                        s.WriteLine(Unescape(merged));
                        s.WriteLine("================================================================");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("NpciPromptCapture.CaptureEngagement threw — " + ex.Message);
            }
        }

        // Naive but adequate for the diagnostic dump — find the
        // systemInstruction.text field's string value. We don't try to
        // fully round-trip the JSON. This only has to give a human
        // reader a readable view of what's in the prompt.
        private static string ExtractSystemInstructionText(string json)
        {
            // Null means "could not extract"; callers substitute a placeholder.
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                // Find the systemInstruction object's "text" field.
                int siAt = json.IndexOf("\"systemInstruction\"", StringComparison.Ordinal);
                // Accepts both camelCase and snake_case field names.
                if (siAt < 0) siAt = json.IndexOf("\"system_instruction\"", StringComparison.Ordinal);
                if (siAt < 0) return null;

                // Takes the first "text" key after the field name, wherever it sits, so a "text"
                // in an earlier sibling inside the object would be picked up instead.
                int textAt = json.IndexOf("\"text\"", siAt, StringComparison.Ordinal);
                if (textAt < 0) return null;

                int colon = json.IndexOf(':', textAt);
                if (colon < 0) return null;
                // Returns -1 if the value is not a string; the -1 check below then stops us.
                int firstQuote = json.IndexOf('"', colon);
                if (firstQuote < 0) return null;

                // Walk forward to the matching close-quote, honouring backslash escapes.
                int closeQuote = FindJsonStringClose(json, firstQuote + 1);
                if (closeQuote < 0) return null;

                // Still escaped; Unescape runs only when printing.
                return json.Substring(firstQuote + 1, closeQuote - firstQuote - 1);
            }
            catch { return null; }
        }

        // Returns the index of the closing double-quote for the JSON
        // string starting at `start` (which points just past the
        // opening quote). Honours backslash escapes.
        private static int FindJsonStringClose(string s, int start)
        {
            for (int i = start; i < s.Length; i++)
            {
                char c = s[i];
                // Skips the char after a backslash so an escaped quote does not end the string. A
                // trailing lone backslash steps past the end and the loop exits with -1.
                if (c == '\\') { i++; continue; }
                if (c == '"') return i;
            }
            return -1;
        }

        // Convert JSON string escapes (\n → newline, etc.) into real
        // chars so the dumped text is human-readable. This IS data
        // diagnostics — we're not feeding this back into JSON parsing.
        private static string Unescape(string s)
        {
            // Null becomes "" so WriteLine never receives null.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char next = s[i + 1];
                    switch (next)
                    {
                        case 'n':  sb.Append('\n'); i++; continue;
                        case 'r':  sb.Append('\r'); i++; continue;
                        case 't':  sb.Append('\t'); i++; continue;
                        case '"':  sb.Append('"');  i++; continue;
                        case '\\': sb.Append('\\'); i++; continue;
                        case '/':  sb.Append('/');  i++; continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
