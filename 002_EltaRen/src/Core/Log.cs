using System;

namespace EltaRen.Core
{
    /// <summary>Writes to the host log, every line tagged "[EltaRen]".</summary>
    internal static class Log
    {
        /// <summary>Informational line.</summary>
        public static void Info(string msg, Exception ex = null) => Write("INFO", msg, ex);

        /// <summary>Warning line.</summary>
        public static void Warn(string msg, Exception ex = null) => Write("WARN", msg, ex);

        /// <summary>Error line; the exception, if any, follows the message.</summary>
        public static void Error(string msg, Exception ex = null) => Write("ERROR", msg, ex);

        private static void Write(string level, string msg, Exception ex)
        {
            var line = "[EltaRen] [" + level + "] " + msg + (ex != null ? " — " + ex : "");
            try { Rage.Game.LogTrivial(line); }
            catch { }
        }
    }
}
