using System;
using System.IO;
using EltaRen.Core;

namespace EltaRen.Callouts.Llm
{
    /// <summary>
    /// Lightweight per-call cost log for LLM scenario generation. One row
    /// per attempt (so we see retries), pipe-separated for easy pasting
    /// into a spreadsheet.
    ///
    /// File location: <c>llm-scenario-cost.log</c> under PluginPaths.PluginRoot.
    /// </summary>
    internal static class ScenarioCostLog
    {
        private static readonly object _lock = new object();
        private static string _path;
        private static bool   _sessionHeaderWritten;
        /// <summary>
        /// The counter lives only for this process and is never reset, so call numbers keep rising
        /// across sessions logged within one run.
        /// </summary>
        private static int    _callCount;

        /// <summary>Call once at startup after PluginPaths is resolvable.</summary>
        public static void Initialize()
        {
            try
            {
                _path = Path.Combine(PluginPaths.PluginRoot, "llm-scenario-cost.log");
                // Clearing the flag makes the next Record write a new session banner, so every
                // Initialize call starts a fresh block in the same file.
                _sessionHeaderWritten = false;  // re-header on each session
                Log.Info("ScenarioCostLog: writing to " + _path);
            }
            catch (Exception ex)
            {
                Log.Warn("ScenarioCostLog.Initialize failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Append one row. <paramref name="success"/> reflects whether the
        /// result was usable (parsed + passed sanity checks); failed
        /// attempts still cost tokens so we log them too.
        /// </summary>
        public static void Record(
            string templateId,
            string model,
            int promptTokens,
            int completionTokens,
            int totalTokens,
            long latencyMs,
            bool success,
            string error = null)
        {
            // Record does nothing until Initialize has set a path, and also when Initialize
            // failed.
            if (string.IsNullOrEmpty(_path))
                return;
            try
            {
                // The counter increment and the file append share one lock so row numbers match
                // the order of the lines in the file.
                lock (_lock)
                {
                    _callCount++;
                    // The file is opened and closed for every row, so a crash loses at most the
                    // row being written.
                    using (var sw = new StreamWriter(_path, append: true))
                    {
                        if (!_sessionHeaderWritten)
                        {
                            sw.WriteLine();
                            sw.WriteLine("################################################################");
                            sw.WriteLine($"## SESSION START — {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                            sw.WriteLine("## ts | call# | template | model | prompt_tok | completion_tok | total_tok | latency_ms | success | error");
                            sw.WriteLine("################################################################");
                            _sessionHeaderWritten = true;
                        }
                        // Fields are joined with " | ", and CR and LF in the error are turned into
                        // spaces so each attempt stays on exactly one line. A pipe inside an error
                        // message is left unescaped.
                        sw.WriteLine(string.Join(" | ",
                            DateTime.Now.ToString("HH:mm:ss"),
                            _callCount.ToString(),
                            templateId ?? "(unknown)",
                            model ?? "(default)",
                            promptTokens.ToString(),
                            completionTokens.ToString(),
                            totalTokens.ToString(),
                            latencyMs.ToString(),
                            success ? "OK" : "FAIL",
                            string.IsNullOrEmpty(error) ? "" : error.Replace("\n", " ").Replace("\r", " ")));
                    }
                }
            }
            catch (Exception ex)
            {
                // Never let cost logging fail generation.
                Log.Warn("ScenarioCostLog.Record threw — " + ex.Message);
            }
        }
    }
}
