using System;

namespace RaidMaster.Models
{
    /// <summary>
    /// Scheduler, siege breaker and spawn ring settings. The initial values are the built-in
    /// defaults, so a raids.json that lacks a field keeps the default for it.
    /// </summary>
    [Serializable]
    public class GlobalRaidSettings
    {
        public bool AutoRaidsPaused = false;
        public bool UseIndividualRaidChecks = false;
        public float CheckIntervalMinutes = 15f;
        public float TriggerChancePercent = 50f;
        public float MinCooldownMinutes = 15f;
        public ProgressionMode Progression = ProgressionMode.PlayerKeys;
        public SiegeBreakerMode SiegeBreaker = SiegeBreakerMode.Off;
        public bool OverrideGlobalSpawnRadius = false;
        public float GlobalSpawnRadiusMin = 40f;
        public float GlobalSpawnRadiusMax = 80f;
        public bool KeepVanillaNonRandomEvents = true;
    }
}
