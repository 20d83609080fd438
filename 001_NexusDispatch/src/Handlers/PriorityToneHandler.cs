using NexusDispatch.Util;
using Rage;

namespace NexusDispatch.Handlers
{
    /// <summary>
    /// The priority (emergency traffic) tone: start tone after a delay, a middle tone every
    /// PriorityToneInterval seconds (0 = none) while it runs, and the end tone on Stop.
    /// </summary>
    internal static class PriorityToneHandler
    {
        private static volatile bool _running;
        /// <summary>Bumped on every Start, so a fiber left over from an earlier tone ends at once.</summary>
        private static volatile int _generation;

        public static bool IsRunning => _running;

        public static void Start(int delay)
        {
            if (_running || !ConfigHandler.EnablePriorityTone) return;
            _running = true;
            int generation = ++_generation;
            Logging.Info("priority tone on", "PriorityToneHandler");
            GameFiber.StartNew(() =>
            {
                if (delay > 0) GameFiber.Sleep(delay);
                if (!_running || generation != _generation) return;
                SoundHandler.PlayAudio(SoundHandler.Audio.PriorityStart);
                int waitedMs = 0;
                while (_running && generation == _generation)
                {
                    GameFiber.Sleep(250);
                    waitedMs += 250;
                    if (ConfigHandler.PriorityToneInterval > 0 && waitedMs >= ConfigHandler.PriorityToneInterval * 1000)
                    {
                        waitedMs = 0;
                        SoundHandler.PlayAudio(SoundHandler.Audio.PriorityMiddle);
                    }
                }
            }, "nexusdispatch-priority-tone");
        }

        public static void Stop()
        {
            if (!_running) return;
            _running = false;
            Logging.Info("priority tone off", "PriorityToneHandler");
            SoundHandler.PlayAudio(SoundHandler.Audio.PriorityEnd);
        }
    }
}
