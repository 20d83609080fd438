using System;
using System.Collections.Generic;

namespace EltaRen.Motorpool
{
    // ----- Unit types -----

    /// <summary>
    /// A unit type entry as stored in the motorpool JSON. Only carries a
    /// name and a description.
    /// </summary>
    internal class MotorpoolUnitType
    {
        public string Name
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }
    }

    /// <summary>
    /// The fully resolved in-game vehicle: the actual GTA vehicle definition under an MDT
    /// display name + one exact unit type name, required rank, and flavor settings.
    /// </summary>
    internal class MotorpoolVehicle
    {
        public string Id
        {
            get;
            set;
        }

        public string DisplayName
        {
            get;
            set;
        }

        public string ModelName
        {
            get;
            set;
        }

        /// <summary>
        /// The exact name of the unit type this vehicle belongs to.
        /// </summary>
        public string UnitTypeName
        {
            get;
            set;
        }

        public int RankRequired
        {
            get;
            set;
        }

        public string PlateText
        {
            get;
            set;
        }

        /// <summary>
        /// -1 leaves the livery unset.
        /// </summary>
        public int Livery
        {
            get;
            set;
        } = -1;

        /// <summary>
        /// -1 leaves the colour unset. The same applies to the secondary colour.
        /// </summary>
        public int PrimaryColor
        {
            get;
            set;
        } = -1;

        public int SecondaryColor
        {
            get;
            set;
        } = -1;

        public List<int> Extras
        {
            get;
            set;
        } = new List<int>();
    }

    // ----- Vehicle status model -----

    /// <summary>
    /// Runtime view of a single motor pool vehicle joined with its checkout state.
    /// </summary>
    internal class MotorpoolVehicleRecord
    {
        public MotorpoolVehicle Config
        {
            get;
            set;
        }

        public MotorpoolStatus Status
        {
            get;
            set;
        }

        public string CurrentOperator
        {
            get;
            set;
        } = "";

        /// <summary>
        /// Profile id of the current operator. Empty when there is none.
        /// </summary>
        public string OperatorProfileId {
            get;
            set;
        } = "";

        public bool CurrentOperatorIsPlayer
        {
            get;
            set;
        }

        public DateTime? LastCheckOutAtUtc
        {
            get;
            set;
        }

        public DateTime? LastCheckInAtUtc
        {
            get;
            set;
        }

        /// <summary>
        /// Last captured mechanical / wear state.
        /// </summary>
        public MotorpoolVehicleStateSnapshot LastSnapshot
        {
            get;
            set;
        } = new MotorpoolVehicleStateSnapshot();

        /// <summary>
        /// Mechanical / wear state captured at shift start. Compared against
        /// <see cref="LastSnapshot"/> to compute the shift delta the Vehicle
        /// Return Report reads. Null when no shift has been run on this record.
        /// </summary>
        public MotorpoolVehicleStateSnapshot ShiftStartSnapshot
        {
            get;
            set;
        }

        /// <summary>
        /// Wall-clock timestamps for the active repair job, if any.
        /// Null when the vehicle is not actively being repaired.
        /// </summary>
        public DateTime? RepairStartedAtUtc
        {
            get;
            set;
        }

        public DateTime? RepairEtaUtc
        {
            get;
            set;
        }

        /// <summary>
        /// Per-component health targets the repair job drives toward.
        /// </summary>
        public float RepairTargetEngineHp
        {
            get;
            set;
        }

        public float RepairTargetBodyHp
        {
            get;
            set;
        }

        public float RepairTargetTankHp
        {
            get;
            set;
        }

        /// <summary>
        /// The max health percentage (0-100) the repair job will bring the vehicle to.
        /// </summary>
        public int RepairCapPct
        {
            get;
            set;
        }

        /// <summary>Service-history entries.</summary>
        public List<ServiceHistoryEntry> History
        {
            get;
            set;
        } = new List<ServiceHistoryEntry>();
    }

    /// <summary>
    /// Mechanical / wear state of a vehicle at the moment of capture. Lightweight
    /// — holds only serializable primitives so it round-trips through JSON cleanly.
    /// </summary>
    internal class MotorpoolVehicleStateSnapshot
    {
        /// <summary>
        /// This defaults to the time the object is built, including when it is deserialized without
        /// this field.
        /// </summary>
        public DateTime CapturedAtUtc
        {
            get;
            set;
        } = DateTime.UtcNow;

        /// <summary>
        /// New snapshots default to full health on every component (1000).
        /// </summary>
        public float EngineHealth
        {
            get;
            set;
        } = 1000f;

        public float BodyHealth
        {
            get;
            set;
        } = 1000f;

        public float TankHealth
        {
            get;
            set;
        } = 1000f;

        /// <summary>Dirt level of the vehicle body.</summary>
        public float DirtLevel
        {
            get;
            set;
        }

        /// <summary>
        /// Burst state of each tire. Length can be short if the model has fewer
        /// than four wheels — index defensively.
        /// </summary>
        public List<bool> TireBursts
        {
            get;
            set;
        } = new List<bool>();

        /// <summary>
        /// Smashed state per window; index defensively in callers.
        /// </summary>
        public List<bool> WindowsSmashed
        {
            get;
            set;
        } = new List<bool>();

        /// <summary>Detached state of each door.</summary>
        public List<bool> DoorsDetached
        {
            get;
            set;
        } = new List<bool>();

        /// <summary>
        /// Estimated odometer in miles.
        /// </summary>
        public double OdometerMiles
        {
            get;
            set;
        }

        /// <summary>
        /// Estimated oil life remaining (100 = freshly serviced).
        /// </summary>
        public double OilLifePct
        {
            get;
            set;
        } = 100d;

        /// <summary>
        /// Collision counter; the Vehicle Return Report reads its change over a shift.
        /// </summary>
        public int CollisionCount
        {
            get;
            set;
        }

        /// <summary>
        /// Citation / arrest counter; the Vehicle Return Report reads its change over a shift.
        /// </summary>
        public int TicketsIssued
        {
            get;
            set;
        }

        /// <summary>
        /// Seeds a fresh snapshot using the fleet budget from the user settings
        /// (High when none is set).
        /// </summary>
        public static MotorpoolVehicleStateSnapshot NewWithBaselineWear(string vehicleId)
        {
            // The tier falls back to high when the settings are unavailable, when they throw, or
            // when the budget is blank.
            string tier = "high";
            try
            {
                EltaRen.Core.UserSettings s = EltaRen.Core.UserSettingsStore.Snapshot();

                if (s != null && !string.IsNullOrWhiteSpace(s.MotorpoolFleetBudget))
                {
                    tier = s.MotorpoolFleetBudget;
                }
            }
            catch
            {
            }

            return NewWithBaselineWear(vehicleId, tier);
        }

        /// <summary>
        /// Seed a fresh vehicle's snapshot with randomized starting wear.
        /// Deterministic per vehicleId so the same unit gets the same
        /// starting wear across reseeds / restarts.
        /// </summary>
        /// <param name="budgetTier">
        /// Low / Mid / High — drives the starting engine / body health, dirt,
        /// odometer and oil life ranges. Anything else is treated as High.
        /// </param>
        public static MotorpoolVehicleStateSnapshot NewWithBaselineWear(string vehicleId, string budgetTier)
        {
            // Masking with int.MaxValue clears the sign bit so the seed is never negative. A null
            // id hashes like an empty one, so every null or empty id rolls the same wear.
            System.Random rng = new System.Random((int)Fnv1aHash(vehicleId ?? "") & int.MaxValue);
            float engineLow;
            float engineHigh;
            float bodyLow;
            float bodyHigh;
            float dirtLow;
            float dirtHigh;
            double odomLow;
            double odomHigh;
            double oilLow;
            double oilHigh;
            // The tier match ignores case, so "Low", "LOW" and "low" all select the low budget. A
            // null tier, or any unknown text, falls to the default (high) ranges.
            string tier = (budgetTier ?? "high").ToLowerInvariant();

            switch (tier)
            {
                case "low":
                    engineLow = 550f; engineHigh = 800f; bodyLow = 500f; bodyHigh = 800f;
                    dirtLow = 6f;  dirtHigh = 12f;
                    odomLow = 60000d; odomHigh = 140000d;
                    oilLow = 5d; oilHigh = 40d;
                    break;
                case "mid":
                    engineLow = 750f; engineHigh = 950f; bodyLow = 700f; bodyHigh = 900f;
                    dirtLow = 4f;  dirtHigh = 9f;
                    odomLow = 25000d; odomHigh = 80000d;
                    oilLow = 25d; oilHigh = 70d;
                    break;
                default:
                    engineLow = 900f; engineHigh = 1000f; bodyLow = 850f; bodyHigh = 1000f;
                    dirtLow = 2f;  dirtHigh = 7f;
                    odomLow = 5000d;  odomHigh = 50000d;
                    oilLow = 40d; oilHigh = 90d;
                    break;
            }

            // Each range is low + r * (high - low) with r in [0, 1). With the mid tier and r =
            // 0.5, engine health is 750 + 0.5 * 200 = 850.
            return new MotorpoolVehicleStateSnapshot()
            {
                CapturedAtUtc = DateTime.UtcNow,
                EngineHealth = engineLow + (float)(rng.NextDouble() * (engineHigh - engineLow)),
                BodyHealth = bodyLow + (float)(rng.NextDouble() * (bodyHigh - bodyLow)),
                TankHealth = 1000f,
                DirtLevel = dirtLow + (float)(rng.NextDouble() * (dirtHigh - dirtLow)),
                TireBursts = new List<bool>(),
                WindowsSmashed = new List<bool>(),
                DoorsDetached = new List<bool>(),
                OdometerMiles = odomLow + rng.NextDouble() * (odomHigh - odomLow),
                OilLifePct = oilLow + rng.NextDouble() * (oilHigh - oilLow),
                CollisionCount = 0,
                TicketsIssued = 0
            };
        }

        /// <param name="budgetTier">Low / Mid / High.</param>
        /// <returns>
        /// 1.0 for High, 1.5 for Mid, 2.0 for Low.
        /// </returns>
        public static double BudgetWearMultiplier(string budgetTier)
        {
            // This uses the same case-insensitive tier names as the starting-wear ranges. Any
            // unrecognized tier gets the high multiplier of 1.0.
            switch ((budgetTier ?? "high").ToLowerInvariant())
            {
                case "low":
                    return 2.0d;
                case "mid":
                    return 1.5d;
                default:
                    return 1.0d;
            }
        }

        // FNV-1a hash (32-bit) — small, dependency-free, deterministic
        // across runs. Used to seed the per-vehicle randomized starting
        // wear so a given unit always rolls the same wear.
        private const uint Fnv1aOffset = 2166136261u;
        private const uint Fnv1aPrime = 16777619u;

        private static uint Fnv1aHash(string s)
        {
            // The offset basis is returned unchanged for empty input, which matches what the loop
            // would produce with zero iterations.
            uint h = Fnv1aOffset;

            if (string.IsNullOrEmpty(s))
            {
                return h;
            }

            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Each UTF-16 char is hashed as one unit, not per byte. Keeping it this way keeps
                // existing seeds stable.
                h ^= c;
                // Unsigned multiplication wraps modulo 2^32, and the default unchecked context
                // does not throw on overflow.
                h *= Fnv1aPrime;
            }

            return h;
        }
    }

    /// <summary>
    /// One row in a vehicle's service log.
    /// </summary>
    internal class ServiceHistoryEntry
    {
        public DateTime AtUtc
        {
            get;
            set;
        }

        /// <summary>Kind of entry, e.g. "CheckOut" | "CheckIn" | "Maintenance".</summary>
        public string Kind
        {
            get;
            set;
        }

        public string Operator
        {
            get;
            set;
        }

        public string Message
        {
            get;
            set;
        }
    }
}
