using System;
using NexusDispatch.Util;

namespace NexusDispatch.Signal
{
    /// <summary>
    /// Process-wide dispatch-channel state.
    ///
    /// Next/Previous cycle through the enum in declaration order (wrapping around), so every
    /// channel, including Statewide, can be reached.
    /// </summary>
    internal static class ChannelHandler
    {
        private static readonly object _lock = new object();
        private static DispatchChannel _active = DispatchChannel.LosSantos;

        /// <summary>
        /// This holds every declared enum value in declaration order, so cycling reaches all
        /// channels, including any not named in the switches below.
        /// </summary>
        private static readonly DispatchChannel[] _order = (DispatchChannel[])Enum.GetValues(typeof(DispatchChannel));

        /// <summary>Fired when the active channel changes; not fired when the same channel is set again.</summary>
        public static event Action<DispatchChannel> OnChannelChanged;

        public static DispatchChannel Active
        {
            get { lock (_lock) return _active; }
        }

        public static void SetChannel(DispatchChannel ch)
        {
            bool changed;
            lock (_lock)
            {
                // The field is written even when unchanged, but the event fires only on a real
                // change and only after the lock is released, so handlers can call back into this
                // class.
                changed = _active != ch;
                _active = ch;
            }
            if (changed)
            {
                // A throwing handler is swallowed so it cannot undo or block the channel change.
                try { OnChannelChanged?.Invoke(ch); } catch { }
            }
        }

        public static void NextChannel() { Step(+1); }
        public static void PreviousChannel() { Step(-1); }

        private static void Step(int dir)
        {
            if (_order.Length == 0) return;
            // Active takes the lock itself; the read and the following SetChannel are separate
            // locked steps, so two steps running at once can both start from the same channel.
            int idx = Array.IndexOf(_order, Active);
            if (idx < 0) idx = 0;
            // Adding Length before the second modulo keeps the index non-negative when stepping
            // back from 0: with 4 channels, ((0 - 1) % 4 + 4) % 4 = 3.
            idx = ((idx + dir) % _order.Length + _order.Length) % _order.Length;
            SetChannel(_order[idx]);
        }
    }

    /// <summary>
    /// Per-channel UI helpers, overridable via signal-config.ini's
    /// [Channel_Name] DisplayName= / AgencyTag= keys (loaded by
    /// <see cref="SignalConfig"/>; built-in defaults live in
    /// <see cref="DispatchChannelExtensions"/>).
    /// </summary>
    internal static class DispatchChannelExtensions
    {
        public static string DisplayName(this DispatchChannel ch) =>
            SignalConfig.DisplayNameFor(ch);

        public static string AgencyTag(this DispatchChannel ch) =>
            SignalConfig.AgencyTagFor(ch);

        /// <summary>The hard-coded DisplayName default (SignalConfig consults this when no .ini
        /// override exists).</summary>
        public static string DefaultDisplayName(this DispatchChannel ch)
        {
            switch (ch)
            {
                case DispatchChannel.LosSantos:    return "LOS SANTOS";
                case DispatchChannel.BlaineCounty: return "BLAINE COUNTY";
                case DispatchChannel.FortZancudo:  return "FORT ZANCUDO";
                case DispatchChannel.Statewide:    return "STATEWIDE";
                // Channels without a case here fall back to the upper-cased enum name.
                default:                           return ch.ToString().ToUpperInvariant();
            }
        }

        /// <summary>The hard-coded AgencyTag default.</summary>
        public static string DefaultAgencyTag(this DispatchChannel ch)
        {
            switch (ch)
            {
                case DispatchChannel.LosSantos:    return "LSPD / LSSD";
                case DispatchChannel.BlaineCounty: return "BCSO / SAHP";
                case DispatchChannel.FortZancudo:  return "MILITARY OPS";
                case DispatchChannel.Statewide:    return "ALL AGENCIES";
                // Channels without a case get an empty tag.
                default:                           return "";
            }
        }
    }
}
