using System;
using System.Collections.Generic;

namespace RaidMaster.Models
{
    /// <summary>
    /// The whole raid database, as stored in raids.json and sent to clients. A new one already
    /// has its settings and an empty raid list, because RaidManager reads Global at once.
    /// </summary>
    [Serializable]
    public class RaidDatabase
    {
        public int SchemaVersion = 1;
        public GlobalRaidSettings Global = new GlobalRaidSettings();
        public List<RaidDefinition> Raids = new List<RaidDefinition>();
    }
}
