using System;
using NexusDispatch.Handlers;
using NexusDispatch.Util;

namespace NexusDispatch.UI.Radio
{
    /// <summary>
    /// Radio POWER — the one switch that decides whether the box is ON at all.
    /// </summary>
    internal static class RadioPower
    {
        /// <summary>
        /// The radio starts powered on, and the field is volatile because IsOn can be read from
        /// other fibers.
        /// </summary>
        private static volatile bool _isOn = true;
        public static bool IsOn => _isOn;

        /// <summary>Fires on every REAL state change (not on set-same).</summary>
        public static event Action<bool> OnPowerChanged;

        public static void Toggle() => SetPower(!_isOn, false);

        public static void SetPower(bool on, bool silent)
        {
            // Setting the same state again returns here, so there is no sound, log or event.
            if (_isOn == on) return;
            _isOn = on;

            if (on)
            {
                RadioUI.UnfreezeBattery();
            }
            else
            {
                RadioUI.FreezeBattery();   // power-off freezes the battery
                // Silence an alert already in progress: clicking OFF must mute a live siren/tone,
                // not just stop the next one.
                try { PriorityToneHandler.Stop(); }
                catch (Exception e) { Logging.Debug($"priority tone stop on power-off threw: {e.Message}", "RadioPower"); }
            }

            // The latch sound plays on both on and off unless the caller asks for silence.
            if (!silent) DockController.PlayLatch();
            Logging.Info($"radio power → {(on ? "ON" : "OFF")}", "RadioPower");

            // A subscriber that throws is logged, and SetPower still finishes normally.
            try { OnPowerChanged?.Invoke(on); }
            catch (Exception e) { Logging.Warning($"OnPowerChanged subscriber threw: {e.Message}", "RadioPower"); }
        }
    }
}
