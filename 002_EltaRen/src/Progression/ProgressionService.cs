using System;
using EltaRen.Core;
using Rage;

namespace EltaRen.Progression
{
    /// <summary>
    /// Feeds <see cref="ProgressionStore"/>: on-duty time from a background fiber, and actions
    /// (arrests, citations, reports) as they are filed. Time and actions count toward the next
    /// rank only while progression is enabled in the settings.
    /// </summary>
    internal static class ProgressionService
    {
        private const int TickMs = 10000;
        private static volatile bool _running;
        private static GameFiber _fiber;

        public static void Start()
        {
            if (_running) return;
            _running = true;
            _fiber = GameFiber.StartNew(Loop, "EltaRen.ProgressionService");
            Log.Info("ProgressionService: started.");
        }

        public static void Stop()
        {
            _running = false;
        }

        /// <summary>Counts <paramref name="count"/> actions of <paramref name="kind"/> ("arrest", "citation", "report").</summary>
        public static void NoteAction(string kind, int count)
        {
            if (count <= 0) return;
            try
            {
                ProgressionStore.Accrue(0, count, Enabled());
                Log.Info($"ProgressionService: +{count} {kind}.");
            }
            catch (Exception ex) { Log.Error("ProgressionService.NoteAction failed.", ex); }
        }

        private static void Loop()
        {
            var last = DateTime.UtcNow;
            while (_running)
            {
                GameFiber.Sleep(TickMs);
                var now = DateTime.UtcNow;
                long secs = (long)(now - last).TotalSeconds;
                if (secs <= 0) continue;
                last = last.AddSeconds(secs);
                try { if (Main.IsOnDuty) ProgressionStore.Accrue(secs, 0, Enabled()); }
                catch (Exception ex) { Log.Error("ProgressionService tick failed.", ex); }
            }
        }

        private static bool Enabled()
        {
            try { return UserSettingsStore.Snapshot().ProgressionEnabled; }
            catch { return false; }
        }
    }
}
