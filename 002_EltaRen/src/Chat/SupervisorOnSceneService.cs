using System;
using EltaRen.Core;
using EltaRen.Integration;

namespace EltaRen.Chat
{
    /// <summary>
    /// "Request supervisor on scene": the request goes into the supervisor's chat thread, then a
    /// supervisor unit is dispatched to the player on the game fiber and the supervisor answers.
    /// </summary>
    internal static class SupervisorOnSceneService
    {
        private static readonly ChatReplyQueue _queue = new ChatReplyQueue("EltaRen.SupervisorOnSceneService");

        public static void Start() => _queue.Start();

        public static void Stop() => _queue.Stop();

        public static ChatMessage RequestOnScene(string officer, string personaId, string reason)
        {
            var sent = ChatService.PostOfficerMessage(officer, personaId, "Requesting you on scene: " + (reason ?? "").Trim());
            _queue.Enqueue(TimeSpan.FromSeconds(3), () =>
            {
                var source = BackupRequestService.RequestSupervisor();
                bool coming = source != BackupRequestService.BackupSource.None;
                ChatService.PostReply(officer, personaId, coming
                    ? "Copy, en route to your location now. Keep the scene contained until I get there."
                    : "Can't get a unit loose right now. Hold what you've got and raise me on the radio if it escalates.");
                Log.Info("SupervisorOnSceneService: " + personaId + " requested by " + officer + " — dispatch via " + BackupRequestService.Label(source) + ".");
            }, onFiber: true);
            return sent;
        }
    }
}
