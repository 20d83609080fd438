namespace EltaRen.Core
{
    /// <summary>
    /// The officer's settings as stored in settings.json. Defaults lie inside the ranges
    /// <see cref="UserSettingsStore"/> clamps to.
    /// </summary>
    internal class UserSettings
    {
        public string Department { get; set; } = "LSPD";
        public bool ProgressionEnabled { get; set; } = true;
        /// <summary>0–9; the rank shown while progression is off.</summary>
        public int ManualRankIndex { get; set; }
        /// <summary>StopThePed, PolicingRedefined or Both.</summary>
        public string InteractionBackend { get; set; } = "Both";
        /// <summary>"classic" or "ncic".</summary>
        public string CriminalRecordLayout { get; set; } = "classic";
        /// <summary>0.4–1.0.</summary>
        public double MdtScale { get; set; } = 1.0;
        /// <summary>-0.4–0.4.</summary>
        public double MdtOffsetXFraction { get; set; }
        /// <summary>-0.4–0.4.</summary>
        public double MdtOffsetYFraction { get; set; }
        /// <summary>0.7–1.5.</summary>
        public double UiFontScale { get; set; } = 1.0;
        /// <summary>0.7–1.5.</summary>
        public double UiIconScale { get; set; } = 1.0;
        /// <summary>0.7–1.5.</summary>
        public double UiWindowScale { get; set; } = 1.0;
        public bool TabletAllowScan { get; set; } = true;
        public bool ExperimentalNpcaiCalloutIntegration { get; set; }
        /// <summary>"both", "llm_only" or "vanilla_only".</summary>
        public string LlmCalloutCoexistenceMode { get; set; } = "both";
        public bool ExperimentalNpcaiPursuitMemory { get; set; }
        public bool MdtSoftwareRendering { get; set; }
        public string UnitNumber { get; set; } = "";
        public bool SetupWizardCompleted { get; set; }
        public bool AdvancedCourtEnabled { get; set; } = true;
        /// <summary>"lenient", "balanced" or "strict".</summary>
        public string AiCriticality { get; set; } = "balanced";
        public bool SyncPersonalityWithBehavior { get; set; }
        /// <summary>Trimmed, at most 24 characters; empty uses the rank title.</summary>
        public string OfficerTitleOverride { get; set; } = "";
        public bool NpcaiPushOnRecordOpen { get; set; }
        /// <summary>"strict", "lenient" or "off".</summary>
        public string MotorpoolLockingTier { get; set; } = "lenient";
        /// <summary>"current", "precinct" or "fixed".</summary>
        public string MotorpoolSpawnLocation { get; set; } = "current";
        public double MotorpoolSpawnX { get; set; }
        public double MotorpoolSpawnY { get; set; }
        public double MotorpoolSpawnZ { get; set; }
        public double MotorpoolSpawnHeading { get; set; }
        public bool MotorpoolAutoMaintenance { get; set; } = true;
        /// <summary>5–95.</summary>
        public double MotorpoolMaintenanceThresholdPct { get; set; } = 40;
        public bool MotorpoolAutoDestroy { get; set; } = true;
        /// <summary>"high", "mid" or "low".</summary>
        public string MotorpoolFleetBudget { get; set; } = "high";
        public bool AlprEnabled { get; set; } = true;
        public bool AlprBlipFlagged { get; set; } = true;
        /// <summary>0–3.</summary>
        public double AlprHitRateMultiplier { get; set; } = 1.0;
        public bool TrafficStopAssistEnabled { get; set; }
        public bool MugshotExtractionEnabled { get; set; } = true;
        public bool AutoFillEvidenceWhenEmpty { get; set; } = true;
    }
}
