using System;
using NexusDispatch.Handlers;
using NexusDispatch.Util;
using Rage;

namespace NexusDispatch.Audio
{
    /// <summary>
    /// Radio-talk animation on the player while push-to-talk is held ([PTT] ShowRadioAnimation; in a vehicle only with
    /// [PTT] ShowInCarAnimation). Called from the listener fiber, so the work is posted to the game thread.
    /// </summary>
    internal static class RadioAnimationHandler
    {
        private static bool _playing;

        public static void Start()
        {
            if (!ConfigHandler.ShowRadioAnimation) return;
            GameThread.Post(() =>
            {
                try
                {
                    Ped p = Game.LocalPlayer.Character;
                    if (!p.Exists() || (p.IsInAnyVehicle(false) && !ConfigHandler.ShowInCarAnimation)) return;
                    p.Tasks.PlayAnimation("random@arrests", "generic_radio_chatter", 2f, AnimationFlags.Loop | AnimationFlags.UpperBodyOnly | AnimationFlags.SecondaryTask);
                    _playing = true;
                }
                catch (Exception e) { Logging.Debug("radio animation failed: " + e.Message, "RadioAnimationHandler"); }
            });
        }

        public static void Stop()
        {
            GameThread.Post(() =>
            {
                try
                {
                    if (_playing && Game.LocalPlayer.Character.Exists()) Game.LocalPlayer.Character.Tasks.ClearSecondary();
                    _playing = false;
                }
                catch (Exception e) { Logging.Debug("radio animation stop failed: " + e.Message, "RadioAnimationHandler"); }
            });
        }
    }
}
