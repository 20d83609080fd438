using System;
using NexusDispatch.Util;
using Rage;

// NexusDispatch - SIGNAL (proximity-based channel availability).
//
// This monitor computes the signal reading for the active channel and raises
// an event whenever the signal level OR jam state changes.
//
// The tick loop runs on its own GameFiber at 1Hz.
namespace NexusDispatch.Signal
{
    internal static class SignalMonitor
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Initial reading is level 4, strength 1 and not jammed, so the first tick only raises
        /// OnSignalChanged if the computed reading differs from that.
        /// </summary>
        private static SignalCalculator.Reading _latest = new SignalCalculator.Reading(4, 1f, false, "");
        private static GameFiber _fiber;
        private static bool _running;

        /// <summary>
        /// Most recently computed reading. Lock-protected; safe to read from any thread.
        /// </summary>
        public static SignalCalculator.Reading Latest
        {
            get { lock (_lock) return _latest; }
        }

        /// <summary>Fires when level OR jam state changes from the prior reading.</summary>
        public static event Action<SignalCalculator.Reading> OnSignalChanged;

        // -------------------------------------------------------------------
        // Start / stop
        // -------------------------------------------------------------------

        public static void Start()
        {
            if (_running) return;
            _running = true;

            // Also re-evaluate on channel change so the reading refreshes at once.
            ChannelHandler.OnChannelChanged += OnChannelChanged;

            _fiber = GameFiber.StartNew(Loop, "nexusdispatch-signal-monitor");
            Logging.Info("started", "SignalMonitor");
        }

        public static void Stop()
        {
            if (!_running) return;
            _running = false;
            ChannelHandler.OnChannelChanged -= OnChannelChanged;
            _fiber = null;
            Logging.Info("stopped", "SignalMonitor");
        }

        // -------------------------------------------------------------------
        // Tick loop
        // -------------------------------------------------------------------

        private static void Loop()
        {
            // Persist the radio state every 300 ticks (~5 minutes at 1Hz).
            int saveTickCounter = 0;
            // Stop() only clears the flag, so the fiber leaves the loop after its current sleep,
            // up to a second later.
            while (_running)
            {
                // Compute and the event run on the game thread, since the reading depends on the
                // game state. The posted work is not awaited, so one tick can overlap the next
                // post.
                GameThread.Post(() =>
                {
                    try { Tick(); }
                    catch (Exception ex) { Logging.Warning("tick threw: " + ex.Message, "SignalMonitor"); }
                });

                // 300 iterations of the one-second sleep gives a save about every five minutes. A
                // failed save is swallowed so the loop keeps running.
                if (++saveTickCounter >= 300)
                {
                    saveTickCounter = 0;
                    try { RadioStateStore.Save(); } catch { }
                }

                GameFiber.Sleep(1000);
            }
        }

        /// <summary>
        /// Same path as the timed tick, so a channel switch updates Latest and may fire the event
        /// without waiting for the next second.
        /// </summary>
        private static void OnChannelChanged(DispatchChannel _)
        {
            GameThread.Post(() =>
            {
                try { Tick(); }
                catch (Exception ex) { Logging.Warning("tick threw: " + ex.Message, "SignalMonitor"); }
            });
        }

        private static void Tick()
        {
            var reading = SignalCalculator.Compute(ChannelHandler.Active);
            SignalCalculator.Reading prev;
            bool changed;
            // Swap and compare under one lock so two ticks racing cannot both see the same
            // previous reading and miss or double a change.
            lock (_lock)
            {
                prev = _latest;
                _latest = reading;
                // Only level and jam state count as a change; strength drifting within one level
                // never fires the event.
                changed = prev.Level != reading.Level || prev.Jammed != reading.Jammed;
            }

            if (changed)
            {
                // The handler runs outside the lock, so a subscriber that reads Latest cannot
                // deadlock.
                try { OnSignalChanged?.Invoke(reading); }
                catch (Exception ex) { Logging.Warning("event handler threw: " + ex.Message, "SignalMonitor"); }
            }
        }
    }
}
