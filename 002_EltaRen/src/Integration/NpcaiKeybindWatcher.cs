using System;
using System.Runtime.InteropServices;
using EltaRen.Core;
using EltaRen.Data;
using Rage;

namespace EltaRen.Integration
{
    /// <summary>
    /// Watches the NPC conversation plug-in's talk key (<see cref="NpcaiInterop.TalkKey"/>); on a
    /// press, the nearest ped within 4 m that has a full record gets it pushed as the engagement
    /// (<see cref="NpcaiContextPusher"/>) before the conversation opens. Idle in lazy mode
    /// (NpcaiPushOnRecordOpen) and when the plug-in or its key is not found.
    /// </summary>
    internal static class NpcaiKeybindWatcher
    {
        private const int PollMs = 50;
        private const float Radius = 4f;
        private static volatile bool _running;
        private static GameFiber _fiber;

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        public static void Start()
        {
            if (_running) return;
            var key = NpcaiInterop.TalkKey;
            if (key == null)
            {
                Log.Info("NpcaiKeybindWatcher: NPCAI talk key not found — watcher idle.");
                return;
            }
            _running = true;
            _fiber = GameFiber.StartNew(() => Loop((int)key.Value), "EltaRen NPCAI Keybind Watcher");
            Log.Info("NpcaiKeybindWatcher: watching " + key.Value + ".");
        }

        public static void Stop()
        {
            _running = false;
            _fiber = null;
        }

        private static void Loop(int vk)
        {
            bool wasDown = false;
            while (_running)
            {
                try
                {
                    bool down = (GetAsyncKeyState(vk) & 0x8000) != 0;
                    if (down && !wasDown) OnTalk();
                    wasDown = down;
                }
                catch (Exception ex)
                {
                    Log.Warn("NpcaiKeybindWatcher: " + ex.GetType().Name + ": " + ex.Message + " — watcher stopped.");
                    _running = false;
                }
                GameFiber.Sleep(PollMs);
            }
        }

        private static void OnTalk()
        {
            if (UserSettingsStore.Snapshot()?.NpcaiPushOnRecordOpen == true) return;
            var player = Game.LocalPlayer?.Character;
            if (player == null || !player.Exists()) return;
            Ped target = null;
            float best = float.MaxValue;
            foreach (var e in World.GetEntities(player.Position, Radius, GetEntitiesFlags.ConsiderHumanPeds | GetEntitiesFlags.ExcludePlayerPed))
            {
                if (!(e is Ped p) || !p.Exists() || p.IsDead) continue;
                float d = player.DistanceTo(p.Position);
                if (d < best) { best = d; target = p; }
            }
            var rec = target == null ? null : RecordsStore.FindByPed(target);
            if (rec == null || rec.SearchableOnly) return;
            NpcaiContextPusher.PushPedRecord(target, rec, "Engagement");
        }
    }
}
