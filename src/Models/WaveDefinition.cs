using System;

namespace RaidMaster.Models
{
    /// <summary>
    /// One spawner of a raid. The initial values make a wave that spawns when only its name and
    /// prefab are set, as "+ Add Wave" does; StartAfterSeconds and StopAfterSeconds of 0 set no
    /// bound.
    /// </summary>
    [Serializable]
    public class WaveDefinition
    {
        public string Name = "";
        public string PrefabName = "";
        public bool Enabled = true;
        public int MinLevel = 1;
        public int MaxLevel = 1;
        public float SpawnInterval = 30f;
        public float SpawnChancePerInterval = 50f;
        public float SpawnDistance = 10f;
        public float SpawnRadiusMin = 20f;
        public float SpawnRadiusMax = 50f;
        public int GroupSizeMin = 1;
        public int GroupSizeMax = 2;
        public float GroupRadius = 4f;
        public int MaxSpawned = 3;
        public bool InsidePlayerBase = false;
        public bool HuntPlayer = false;
        public float StartAfterSeconds = 0f;
        public float StopAfterSeconds = 0f;
    }
}
