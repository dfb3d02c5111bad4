using System;
using System.Collections.Generic;
using UnityEngine;

namespace RaidMaster.Models
{
    /// <summary>
    /// One raid, turned into one random event. A raid made from a name alone (the editor's
    /// "+ New Raid" or the .cfg importer) is enabled and in the random pool, with empty lists and
    /// strings that the editor can edit at once.
    /// </summary>
    [Serializable]
    public class RaidDefinition
    {
        public string Name = "";
        public string Category = "";
        public bool Enabled = true;
        public bool Random = true;
        public float Duration = 120f;
        public bool NearBaseOnly = false;
        public bool PauseIfNoPlayerInArea = false;
        public float RaidFrequencyMinutes = 60f;
        public float RaidChancePercent = 20f;
        public List<string> Biomes = new List<string>();
        public List<string> RequiredKeysAny = new List<string>();
        public List<string> NotRequiredKeysAny = new List<string>();
        public string StartMessage = "";
        public string EndMessage = "";
        public string ForceMusic = "";
        public string ForceEnvironment = "";
        public List<WaveDefinition> Waves = new List<WaveDefinition>();

        /// <summary>
        /// A copy through the same serializer that stores the raid, so it shares no list and no
        /// wave with this one.
        /// </summary>
        public RaidDefinition DeepClone()
        {
            return JsonUtility.FromJson<RaidDefinition>(JsonUtility.ToJson(this));
        }
    }
}
