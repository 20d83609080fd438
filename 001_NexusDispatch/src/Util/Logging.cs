/*
 * Writes messages to the game log, prefixed with the plugin name and a caller label. Messages
 * whose level is below the threshold in ConfigHandler are dropped.
 */
using NexusDispatch.Handlers;
using Rage;
using System;
using System.Runtime.CompilerServices;

namespace NexusDispatch.Util
{
    internal class Logging
    {



        /// <summary>
        /// CallerMemberName fills in the calling member's name when caller is omitted; the code
        /// here passes nameof(class) instead.
        /// </summary>
        public static void Debug(string message, [CallerMemberName] string caller = "", Exception ex = null)
        {
            Log(LoggingLevel.DEBUG, message, caller, ex);
        }

        public static void Error(string message, [CallerMemberName] string caller = "", Exception ex = null)
        {
            Log(LoggingLevel.ERROR, message, caller, ex);
        }

        public static void Info(string message, [CallerMemberName] string caller = "", Exception ex = null)
        {
            Log(LoggingLevel.INFO, message, caller, ex);
        }

        public static void Warning(string message, [CallerMemberName] string caller = "", Exception ex = null)
        {
            Log(LoggingLevel.WARNING, message, caller, ex);
        }

        public static void Log(LoggingLevel level, string message, string caller, Exception ex = null)
        {
            if (((int) level) >= ConfigHandler.LoggingLevel)
            {
                Game.LogTrivial("NexusDispatch: [" + caller + "] " + message);

                // The exception's message and stack trace go back through Error and Debug, so each
                // is tested against the threshold again at its own level.
                if (ex != null)
                {
                    Error(ex.Message, caller);
                    Debug(ex.StackTrace, caller);
                }
            }
        }
    }
}
