/*
 * Per-ped scenario record that CalloutCastTracker keys by ped handle; strings default to empty and
 * EscalationTrigger to comply, the same values Register substitutes for nulls.
 */
using System;

namespace EltaRen.Integration
{
    /// <summary>
    /// Scenario metadata registered for a single callout-spawned ped.
    /// </summary>
    internal class CalloutCastEntry
    {
        public uint PedHandle;
        public bool EscalationFired;
        /// <summary>
        /// Register stamps this in UTC, not local time.
        /// </summary>
        public DateTime RegisteredAt;
        public string CalloutId = "";
        public string ScenarioName = "";
        public string Role = "";
        public string HiddenTruth = "";
        public string BehaviorHint = "";
        public string SpeechStyle = "";
        public string EscalationTrigger = "comply";
        public string EscalationReason = "";
    }
}
