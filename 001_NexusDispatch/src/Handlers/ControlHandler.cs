using NexusDispatch.Util;

namespace NexusDispatch.Handlers
{
    /// <summary>
    /// No-op control handler. The dispatch key is owned by the PttListener.
    /// </summary>
    internal static class ControlHandler
    {
        private static bool IsRunning;

        /// <summary>
        /// Repeated calls only log once; Stop clears the flag so a later Start logs again.
        /// </summary>
        public static void Start()
        {
            if (IsRunning) return;
            IsRunning = true;
            // The call does nothing but log, because PttListener handles the dispatch key.
            Logging.Info("ControlHandler is a no-op in NexusDispatch (PttListener owns the dispatch key)", nameof(ControlHandler));
        }

        public static void Stop()
        {
            IsRunning = false;
        }
    }
}
