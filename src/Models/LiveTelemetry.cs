using System;
using System.Collections.Generic;

namespace RaidMaster.Models
{
    /// <summary>
    /// What the server reports to the admins' console every 2 seconds.
    /// </summary>
    [Serializable]
    public class LiveTelemetry
    {
        public bool AutoRaidsPaused;
        public float CooldownRemainingSeconds;
        public int ActiveRaidCount;
        public float NextCheckSeconds;
        public List<string> OnlinePlayers = new List<string>();
        public string ActiveEventName = "";
        public float ActiveEventDuration;
        public float ActiveEventElapsed;
    }
}
