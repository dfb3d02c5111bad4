using System;

namespace RaidMaster.Models
{
    /// <summary>
    /// An admin's "Launch raid now": where to start the raid, and one-off overrides that blank
    /// strings and a duration of 0 leave unset.
    /// </summary>
    [Serializable]
    public class TriggerRaidRequest
    {
        public string RaidName = "";
        public bool UseSenderPosition;
        public string TargetPlayerName = "";
        public float PosX;
        public float PosY;
        public float PosZ;
        public string OverrideStartMessage = "";
        public string OverrideEndMessage = "";
        public float OverrideDuration;
        public string OverrideEnvironment = "";
    }
}
