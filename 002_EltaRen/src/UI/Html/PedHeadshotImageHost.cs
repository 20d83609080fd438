using System;
using System.Collections.Concurrent;
using EltaRen.Core;

namespace EltaRen.UI.Html
{
    /// <summary>
    /// Headshot PNGs by TXD name for the HTML MDT to serve; record cards carry the TXD name as
    /// <c>mugshotTxd</c>.
    /// </summary>
    internal static class PedHeadshotImageHost
    {
        private static readonly ConcurrentDictionary<string, byte[]> _png = new ConcurrentDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        public static void PublishPng(string txdName, byte[] png)
        {
            if (string.IsNullOrEmpty(txdName) || png == null || png.Length == 0) return;
            _png[txdName] = png;
            Log.Info("PedHeadshotImageHost: published " + txdName + " (" + png.Length + " bytes).");
        }

        public static void RemovePng(string txdName)
        {
            if (!string.IsNullOrEmpty(txdName)) _png.TryRemove(txdName, out _);
        }

        /// <summary>The PNG published under a TXD name, for the MDT host to serve.</summary>
        public static bool TryGet(string txdName, out byte[] png)
        {
            png = null;
            return !string.IsNullOrEmpty(txdName) && _png.TryGetValue(txdName, out png);
        }
    }
}
