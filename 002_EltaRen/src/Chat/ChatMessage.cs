using System;

namespace EltaRen.Chat
{
    /// <summary>One text in a squad-chat or judge thread.</summary>
    internal class ChatMessage
    {
        public string Id { get; set; }
        /// <summary>"officer" for the player, otherwise the persona id.</summary>
        public string From { get; set; }
        public string Body { get; set; }
        public DateTime SentAt { get; set; }
        /// <summary>"Sent" or "Delivered".</summary>
        public string Status { get; set; }
        public DateTime? DeliveredAt { get; set; }
        public bool IsRead { get; set; }
    }
}
