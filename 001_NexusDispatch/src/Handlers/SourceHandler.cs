/*
 * Runs one action through whichever handler source can perform it. The caller supplies one
 * callback per source, and an integer index picks the preferred source. If that attempt does not
 * complete, the other sources are tried in a fixed order until one succeeds. Each attempt needs
 * the matching external plugin to be reported as running, and an exception from a callback counts
 * as a failed attempt rather than escaping.
 */
using System;
using System.Runtime.CompilerServices;
using NexusDispatch.Util;

namespace NexusDispatch.Handlers
{
    internal static class SourceHandler
    {
        /// <summary>
        /// Fallback sequence used after the preferred source fails; the preferred one is skipped in
        /// the loop so it is never attempted twice.
        /// </summary>
        private static readonly HandlerSource[] FallbackOrder =
        {
            HandlerSource.PolicingRedefined,
            HandlerSource.BejoIjo,
            HandlerSource.NexusDispatch
        };

        /// <summary>
        /// Pass this as the callback for a source that lacks the requested feature; its exception
        /// is logged as a skip and routing moves on to the next source.
        /// </summary>
        public static readonly Action NotSupported = () =>
        {
            throw new NotSupportedException("This handler does not support this functionality.");
        };

        public static void RouteToSource(
            int handlerIndex,
            Action callNative,
            Action callBejo,
            Action callPR,
            bool useStopThePed = false)
        {
            var preferred = ResolveHandler(handlerIndex);

            if (Attempt(preferred, callNative, callBejo, callPR, useStopThePed))
            {
                return;
            }

            // If every source fails, the loop simply ends and nothing is reported to the caller.
            foreach (var fallback in FallbackOrder)
            {
                if (fallback == preferred) continue;
                if (Attempt(fallback, callNative, callBejo, callPR, useStopThePed))
                {
                    break;
                }
            }
        }

        private static bool Attempt(
            HandlerSource source,
            Action callNative,
            Action callBejo,
            Action callPR,
            bool useStopThePed = false)
        {
            try
            {
                switch (source)
                {
                    case HandlerSource.NexusDispatch:
                        callNative();
                        return true;
                    case HandlerSource.BejoIjo:
                        // Runs only when the plugin flag for the mode is set: IsStopThePedRunning
                        // when useStopThePed is true, otherwise IsUltimateBackupRunning. Otherwise
                        // break falls through to the check below, which is false for this source.
                        if (useStopThePed && ExternalPluginHandler.IsStopThePedRunning ||
                            !useStopThePed && ExternalPluginHandler.IsUltimateBackupRunning)
                        {
                            callBejo();
                            return true;
                        }
                        break;
                }

                if (source == HandlerSource.PolicingRedefined && ExternalPluginHandler.IsPolicingRedefinedRunning)
                {
                    callPR();
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (ex is NotSupportedException)
                {
                    Logging.Info($"skipped unsupported handler: {source}", nameof(SourceHandler));
                }
                else
                {
                    Logging.Error($"Handler {source} failed: {ex.Message}", nameof(SourceHandler), ex);
                }
            }

            return false;
        }

        private static HandlerSource ResolveHandler(int handlerIndex)
        {
            // An index that names no HandlerSource member resolves to NexusDispatch, so the native
            // callback is tried first; if it throws, PolicingRedefined and then BejoIjo are tried.
            return Enum.IsDefined(typeof(HandlerSource), handlerIndex) ? (HandlerSource)handlerIndex : HandlerSource.NexusDispatch;
        }
    }
}
