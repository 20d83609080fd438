using System;
using System.Collections.Generic;
using System.Drawing;

namespace NexusDispatch.UI.Cursor
{
    /// <summary>
    /// Registry of clickable regions for the cursor-driven UI. Each widget
    /// registers its on-screen bounds + an onClick callback.
    /// </summary>
    internal static class HitTestRegistry
    {
        private sealed class Region
        {
            public string Id;
            public RectangleF Bounds;
            public System.Action OnClick;
        }

        private static readonly object _lock = new object();
        private static readonly List<Region> _regions = new List<Region>();

        /// <summary>Register (or update) a clickable region. Adding with an
        /// existing ID updates bounds + callback in place.</summary>
        public static void Register(string id, RectangleF bounds, System.Action onClick)
        {
            // Empty IDs and null callbacks are ignored silently, so a region can never be stored
            // without a handler.
            if (string.IsNullOrEmpty(id) || onClick == null) return;
            lock (_lock)
            {
                for (int i = 0; i < _regions.Count; i++)
                {
                    // IDs are unique in the list; a repeat ID replaces bounds and callback instead
                    // of adding a duplicate.
                    if (_regions[i].Id == id)
                    {
                        _regions[i].Bounds = bounds;
                        _regions[i].OnClick = onClick;
                        return;
                    }
                }
                _regions.Add(new Region { Id = id, Bounds = bounds, OnClick = onClick });
            }
        }

        /// <summary>Remove all regions whose Id starts with the given prefix.</summary>
        public static void ClearWithPrefix(string prefix)
        {
            if (string.IsNullOrEmpty(prefix)) return;
            lock (_lock)
            {
                // Backwards iteration keeps indices valid while RemoveAt shifts later entries
                // down.
                for (int i = _regions.Count - 1; i >= 0; i--)
                    if (_regions[i].Id.StartsWith(prefix, StringComparison.Ordinal))
                        _regions.RemoveAt(i);
            }
        }

        /// <summary>Return the ID of the topmost region containing the given
        /// screen coord, or null. Topmost = last-registered (we scan
        /// end-to-start so newest region wins on overlap).</summary>
        public static string HitTestAt(System.Drawing.Point pos)
        {
            lock (_lock)
            {
                // Scanning from the end makes the newest registration win on overlap;
                // re-registering an existing ID keeps its original slot and stacking order.
                for (int i = _regions.Count - 1; i >= 0; i--)
                    if (_regions[i].Bounds.Contains(pos.X, pos.Y))
                        return _regions[i].Id;
            }
            // Null means no region contains the point, including when nothing is registered.
            return null;
        }

        /// <summary>Hit-test and invoke the callback at the given screen coord.
        /// Returns the ID that was fired (for logging) or null.</summary>
        public static string FireClick(System.Drawing.Point pos)
        {
            // The callback is copied out under the lock and invoked after release, so a handler
            // can call Register or ClearWithPrefix without deadlocking or mutating the list
            // mid-scan.
            System.Action cb = null;
            string hitId = null;
            lock (_lock)
            {
                for (int i = _regions.Count - 1; i >= 0; i--)
                {
                    if (_regions[i].Bounds.Contains(pos.X, pos.Y))
                    {
                        hitId = _regions[i].Id;
                        cb = _regions[i].OnClick;
                        break;
                    }
                }
            }
            if (cb != null)
            {
                Util.Logging.Info($"click → {hitId}", "HitTestRegistry", null);
                // A throwing handler is logged and swallowed; the hit ID is still returned, so one
                // faulty widget cannot break the click loop.
                try { cb(); }
                catch (Exception ex) { Util.Logging.Warning($"click handler threw for {hitId}: {ex.Message}", "HitTestRegistry", null); }
            }
            return hitId;
        }
    }
}
