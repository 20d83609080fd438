using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Chat;

namespace EltaRen.Motorpool
{
    /// <summary>
    /// Which of the player's AI squad-mates drives which fleet car in each 8-hour rotation bucket.
    /// Squad-mates on shift at the bucket's start take free non-supervisor cars in a shuffled order
    /// fixed by (player, bucket), so the same bucket always maps the same way.
    /// </summary>
    internal static class MotorpoolAiAssignments
    {
        private const int BucketHours = 8;
        private static readonly DateTime Epoch = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static int CurrentRotationBucket() => (int)((DateTime.UtcNow - Epoch).TotalHours / BucketHours);

        public static DateTime BucketStartUtc(int bucket) => Epoch.AddHours((double)bucket * BucketHours);

        /// <summary>The current bucket's map (vehicle id → AI officer label, e.g. "Ofc. Vargas").</summary>
        public static Dictionary<string, string> Build(IReadOnlyList<MotorpoolVehicleRecord> fleet, string playerRosterKey)
        {
            return Build(fleet, playerRosterKey, CurrentRotationBucket());
        }

        public static Dictionary<string, string> Build(IReadOnlyList<MotorpoolVehicleRecord> fleet, string playerRosterKey, int bucket)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (fleet == null || fleet.Count == 0) return map;
            var rng = new Random(ChatRoster.Seed(playerRosterKey + "|" + bucket));
            var cars = fleet.Where(r => r?.Config != null && r.Status == MotorpoolStatus.Available && !r.CurrentOperatorIsPlayer
                                        && string.IsNullOrWhiteSpace(r.CurrentOperator)
                                        && !string.Equals(r.Config.UnitTypeName, "Supervisor", StringComparison.OrdinalIgnoreCase))
                .OrderBy(r => r.Config.Id, StringComparer.OrdinalIgnoreCase).ToList().OrderBy(r => rng.Next()).ToList();
            string abbrev = OfficerTitle.EffectiveAbbreviation();
            DateTime start = BucketStartUtc(bucket);
            var onShift = ChatOfficerRoster.ForOfficer(playerRosterKey)
                .Where(e => ChatOfficerRoster.StatusOf(e.Slot, start) == ChatSupervisorStatus.Active).ToList();
            for (int i = 0; i < onShift.Count && i < cars.Count; i++)
                map[cars[i].Config.Id] = abbrev + " " + onShift[i].ResolvedLastName(OfficerPool.ById(onShift[i].PersonaId));
            return map;
        }
    }
}
