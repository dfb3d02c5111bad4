/*
 * Keeps the raid database in memory, stores it as JSON, converts each raid into a RandEventSystem
 * event, and on the server decides when a raid starts. Data can come from the disk file, a JSON
 * string or imported .cfg files; after each change, RebuildWaveLookup indexes waves by
 * "raid|wave", and ApplyToRandEventSystem rebuilds the live event list from the raids, the cached
 * vanilla non-random events and any pending narrative override. TickServerScheduler receives a
 * frame delta and checks server role, pause, active event, cooldown and player count, then runs
 * either one master clock or per-raid timers, picks an eligible player and calls
 * ExecuteRaidOnServer, which starts the event and sets the cooldown. Lifecycle hooks track the
 * active event name and elapsed time for telemetry. All state is static and shared, so every
 * Database replacement must be followed by a lookup rebuild.
 */
using BepInEx;
using RaidMaster.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace RaidMaster.Core
{
    /// <summary>
    /// Central server and client runtime controller for RaidMaster.
    /// Handles disk persistence, SpawnSystem conversion, and the randomized scheduler.
    /// </summary>
    public static class RaidManager
    {
        /// <summary>
        /// Loaders replace this whole object rather than editing it. After any replacement,
        /// RebuildWaveLookup and usually ApplyToRandEventSystem must run, or the lookup and live
        /// events describe the previous database.
        /// </summary>
        public static RaidDatabase Database { get; private set; } = new RaidDatabase();
        /// <summary>
        /// Keys have the form "RaidName|WaveName" and are compared case-insensitively, so
        /// "Ogre|Ogre.1" and "ogre|OGRE.1" share one slot and the later wave wins.
        /// </summary>
        private static readonly Dictionary<string, WaveDefinition> _waveLookup = new Dictionary<string, WaveDefinition>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An empty string means no known active event. OnEventActivated sets it, and
        /// OnEventDeactivated or TickActiveEventElapsed clears it.
        /// </summary>
        public static string ActiveEventName { get; private set; } = "";
        public static string LastSpawnSummary { get; private set; } = "None yet";
        /// <summary>
        /// Grows only while RandEventSystem reports an active event, and is reported as
        /// ActiveEventElapsed in telemetry.
        /// </summary>
        public static float ActiveEventElapsedSeconds { get; private set; } = 0f;

        // --- Server Scheduler State ---
        private static float _masterCheckTimer = 0f;
        /// <summary>
        /// Seconds. ExecuteRaidOnServer sets it from MinCooldownMinutes, and TickServerScheduler
        /// drains it, even while auto raids are paused.
        /// </summary>
        private static float _cooldownRemaining = 0f;
        /// <summary>
        /// Accumulated seconds per raid name, compared case-insensitively. An entry is created the
        /// first time a raid is ticked.
        /// </summary>
        private static readonly Dictionary<string, float> _individualTimers = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A snapshot of the vanilla events whose m_random is false, taken on the first
        /// ApplyToRandEventSystem that finds both instances. Later rebuilds reuse it because
        /// m_events by then also holds RaidMaster events.
        /// </summary>
        private static List<RandomEvent> _cachedVanillaNonRandomEvents;
        /// <summary>
        /// An event built from a narrative override. While it is set, ApplyToRandEventSystem may
        /// re-add it to m_events; OnEventDeactivated clears it.
        /// </summary>
        private static RandomEvent _pendingNarrativeEvent;

        #region Initialization & Persistence

        /// <summary>
        /// Only loads or creates the database. Pushing it into RandEventSystem is done by a
        /// separate ApplyToRandEventSystem call once the game systems exist.
        /// </summary>
        public static void Initialize()
        {
            LoadFromDiskOrCreateDefaults();
        }

        public static void RecordEventSpawn(string rawPrefabName, Vector3 pos)
        {
            // Removes the "(Clone)" suffix Unity adds to instantiated objects, e.g. "Troll(Clone)"
            // becomes "Troll"; a null name becomes "Unknown".
            string cleanName = (rawPrefabName ?? "Unknown").Replace("(Clone)", "").Trim();
            // Without a local player the distance is reported as 0.
            float distToPlayer = Player.m_localPlayer != null ? Vector3.Distance(Player.m_localPlayer.transform.position, pos) : 0f;
            // F0 rounds the distance to whole metres, e.g. 37.6 becomes "38m".
            LastSpawnSummary = $"{cleanName} ({distToPlayer:F0}m away @ {DateTime.Now:HH:mm:ss})";
            if (Plugin.VerboseLogging.Value)
            {
                Plugin.Log.LogInfo($"[SpawnTelemetry] {LastSpawnSummary}");
            }
        }

        /// <summary>
        /// A file is accepted only if it parses and holds at least one raid. A missing file, an
        /// empty raid list or a read or parse error all fall through to the defaults, which then
        /// overwrite the file.
        /// </summary>
        public static void LoadFromDiskOrCreateDefaults()
        {
            try
            {
                if (File.Exists(Plugin.RaidsJsonPath))
                {
                    string json = File.ReadAllText(Plugin.RaidsJsonPath);
                    var loaded = JsonUtility.FromJson<RaidDatabase>(json);
                    if (loaded != null && loaded.Raids != null && loaded.Raids.Count > 0)
                    {
                        Database = loaded;
                        Plugin.Log.LogInfo($"Loaded {Database.Raids.Count} raids from {Plugin.RaidsJsonPath}.");
                        RebuildWaveLookup();
                        // Returning here skips the default branch, so a valid file is never
                        // rewritten on load.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Failed to read {Plugin.RaidsJsonPath}, falling back to defaults: {ex}");
            }

            // Reached on a missing file, an empty raid list or a caught exception; SaveToDisk then
            // replaces whatever file was there.
            Database = DefaultRaidPresets.BuildDefaultDatabase();
            SaveToDisk();
            RebuildWaveLookup();
            Plugin.Log.LogInfo($"Created default RaidMaster database with {Database.Raids.Count} built-in raids.");
        }

        /// <summary>
        /// Unlike the loader, this also pushes the defaults into the live RandEventSystem.
        /// </summary>
        public static void ResetToDefaults()
        {
            Database = DefaultRaidPresets.BuildDefaultDatabase();
            SaveToDisk();
            RebuildWaveLookup();
            ApplyToRandEventSystem();
        }

        /// <summary>
        /// Errors are logged, not thrown, so callers continue with the in-memory Database even if
        /// the write failed.
        /// </summary>
        public static void SaveToDisk()
        {
            try
            {
                Directory.CreateDirectory(Plugin.ConfigDir);
                // The second argument asks for indented output, which keeps the disk file
                // readable.
                string json = JsonUtility.ToJson(Database, true);
                File.WriteAllText(Plugin.RaidsJsonPath, json);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Failed to save raids.json: {ex}");
            }
        }

        /// <summary>
        /// Replaces the live database on both Server and Client, optionally writing it to disk.
        /// </summary>
        public static void LoadFromJsonString(string json, bool saveToDisk)
        {
            // A payload without raids is ignored and the live database is kept. This matches the
            // rule in LoadFromDiskOrCreateDefaults.
            var loaded = JsonUtility.FromJson<RaidDatabase>(json);
            if (loaded == null || loaded.Raids == null || loaded.Raids.Count == 0)
            {
                return;
            }

            Database = loaded;
            if (saveToDisk)
            {
                SaveToDisk();
            }

            // The lookup is rebuilt before the live events, so wave metadata and events come from
            // the same database.
            RebuildWaveLookup();
            ApplyToRandEventSystem();
        }

        public static string SerializeDatabase()
        {
            // Compact output, unlike the indented form SaveToDisk writes.
            return JsonUtility.ToJson(Database, false);
        }

        private static void RebuildWaveLookup()
        {
            // Cleared first so waves from a replaced database cannot linger; when two waves share
            // a composite key, the last one written wins.
            _waveLookup.Clear();
            foreach (var raid in Database.Raids)
            {
                foreach (var wave in raid.Waves)
                {
                    string compositeKey = raid.Name + "|" + wave.Name;
                    _waveLookup[compositeKey] = wave;
                }
            }
        }

        /// <summary>
        /// Returns null for a null or empty name before building a key, and also for an unknown
        /// pair.
        /// </summary>
        public static WaveDefinition FindWaveMeta(string eventName, string waveName)
        {
            if (string.IsNullOrEmpty(eventName) || string.IsNullOrEmpty(waveName))
            {
                return null;
            }

            // For example, ("Ogre", "Ogre.1") looks up "Ogre|Ogre.1", the same format
            // RebuildWaveLookup writes.
            string compositeKey = eventName + "|" + waveName;
            _waveLookup.TryGetValue(compositeKey, out WaveDefinition result);
            return result;
        }

        #endregion

        #region Active Event Lifecycle Patch

        public static void OnEventActivated(string eventName)
        {
            // A null name is stored as "" so readers never see null.
            ActiveEventName = eventName ?? "";
            ActiveEventElapsedSeconds = 0f;
            // A placeholder shown until RecordEventSpawn writes the first real spawn.
            LastSpawnSummary = "Waiting for first wave interval...";
        }

        public static void OnEventDeactivated()
        {
            ActiveEventName = "";
            ActiveEventElapsedSeconds = 0f;
            bool overridden = _pendingNarrativeEvent != null;
            _pendingNarrativeEvent = null;
            // The override took the place of the raid's own event, so a rebuild puts it back for
            // later runs.
            if (overridden) ApplyToRandEventSystem();
        }

        /// <summary>
        /// Call once per frame with the frame delta. When no event is active, the first tick with a
        /// positive elapsed value clears both the timer and the name; later ticks do nothing
        /// because elapsed is already zero.
        /// </summary>
        public static void TickActiveEventElapsed(float dt)
        {
            if (RandEventSystem.HaveActiveEvent())
            {
                ActiveEventElapsedSeconds += dt;
            }
            else if (ActiveEventElapsedSeconds > 0f)
            {
                ActiveEventElapsedSeconds = 0f;
                ActiveEventName = "";
            }
        }

        #endregion

        #region Unprotected Siege & Base Integrity Patch

        /// <summary>
        /// Determines whether a specific ground coordinate should be treated as shielded 
        /// or unprotected inside player bases during an active raid event.
        /// </summary>
        public static bool ShouldBypassPlayerBaseAt(Vector3 point)
        {
            // Checked in order: Off never bypasses, no active event never bypasses, FullBypass
            // always bypasses, and any other mode uses the sky test below.
            SiegeBreakerMode mode = Database.Global.SiegeBreaker;
            if (mode == SiegeBreakerMode.Off) return false;
            if (!RandEventSystem.HaveActiveEvent()) return false;

            if (mode == SiegeBreakerMode.FullBypass) return true;

            // Otherwise, if there is a vertical clear path upwards (no roof/walls blocking sky),
            // the raider is treated as an exposed outdoor unit and allowed past the shield.
            int roofAndWallLayers = LayerMask.GetMask("piece", "piece_nonsolid", "Default_small");
            // The ray starts 0.5 units above the point so it does not hit the surface beneath it,
            // and it reaches 25 units. A roof 30 units up therefore counts as open sky, and the
            // point is bypassed.
            bool blockedAbove = Physics.Raycast(point + Vector3.up * 0.5f, Vector3.up, 25f, roofAndWallLayers);
            
            return !blockedAbove;
        }

        #endregion

        #region Live ZNetScene & RandEventSystem Translation

        /// <summary>
        /// Does nothing if either instance is missing, so calls made before the world loads have no
        /// effect and must be repeated later.
        /// </summary>
        public static void ApplyToRandEventSystem()
        {
            if (RandEventSystem.instance == null || ZNetScene.instance == null)
            {
                return;
            }

            if (_cachedVanillaNonRandomEvents == null)
            {
                // Only events with m_random false are cached; vanilla random events are left out
                // of every rebuilt list.
                _cachedVanillaNonRandomEvents = RandEventSystem.instance.m_events.Where(e => e != null && !e.m_random).ToList();
            }

            var finalEvents = new List<RandomEvent>();

            // With this flag off, the cached vanilla non-random events are dropped from the live
            // list entirely.
            if (Database.Global.KeepVanillaNonRandomEvents)
            {
                finalEvents.AddRange(_cachedVanillaNonRandomEvents);
            }

            int skippedWaves = 0;
            foreach (var raidDef in Database.Raids)
            {
                // skippedWaves accumulates across all raids and is used only in the summary log.
                RandomEvent ev = BuildRandomEvent(raidDef, ref skippedWaves);
                if (ev != null)
                {
                    finalEvents.Add(ev);
                }
            }

            if (_pendingNarrativeEvent != null)
            {
                // The pending event is added only if no event with exactly the same m_name is
                // already in the list. This comparison is case-sensitive, unlike the one in
                // ApplyTemporaryOverrideEvent.
                if (!finalEvents.Any(e => e.m_name == _pendingNarrativeEvent.m_name))
                {
                    finalEvents.Add(_pendingNarrativeEvent);
                }
            }

            // The whole list is replaced, so anything else added to m_events since the last
            // rebuild is lost, apart from the cached vanilla events.
            RandEventSystem.instance.m_events = finalEvents;
            Plugin.Log.LogInfo($"Applied {Database.Raids.Count} RaidMaster raids live to RandEventSystem (total events: {finalEvents.Count}, unresolved prefabs skipped: {skippedWaves}).");
        }

        /// <summary>
        /// Copies the raid's fields into a new event. A wave whose prefab ZNetScene cannot resolve
        /// is counted in skippedWaves and left out, so an event may end up with no spawns.
        /// ZNetScene.instance must exist.
        /// </summary>
        public static RandomEvent BuildRandomEvent(RaidDefinition def, ref int skippedWaves)
        {
            // Duration has a 5 s floor, e.g. 0 becomes 5. The key lists are left empty because key
            // eligibility is checked in IsPlayerEligibleForRaid instead.
            RandomEvent ev = new RandomEvent
            {
                m_name = def.Name,
                m_enabled = def.Enabled,
                m_random = def.Random,
                m_duration = Mathf.Max(5f, def.Duration),
                m_nearBaseOnly = def.NearBaseOnly,
                m_pauseIfNoPlayerInArea = def.PauseIfNoPlayerInArea,
                m_biome = ParseBiomes(def.Biomes),
                m_requiredGlobalKeys = new List<string>(),
                m_notRequiredGlobalKeys = new List<string>(),
                m_startMessage = def.StartMessage ?? "",
                m_endMessage = def.EndMessage ?? "",
                m_forceMusic = def.ForceMusic ?? "",
                m_forceEnvironment = def.ForceEnvironment ?? "",
                m_spawn = new List<SpawnSystem.SpawnData>()
            };

            // Read once per build, so a change of mode takes effect only after
            // ApplyToRandEventSystem runs again.
            SiegeBreakerMode siegeBreaker = Database.Global.SiegeBreaker;
            bool siegeBreakerOn = siegeBreaker != SiegeBreakerMode.Off;

            foreach (var wDef in def.Waves)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(wDef.PrefabName);
                if (prefab == null)
                {
                    skippedWaves++;
                    if (Plugin.VerboseLogging.Value)
                    {
                        Plugin.Log.LogWarning($"[{def.Name}] Prefab '{wDef.PrefabName}' not found in ZNetScene; wave '{wDef.Name}' skipped.");
                    }
                    continue;
                }

                // Scale down spawn radii slightly to reduce off-terrain spawn physics failures ("not on ground contact physics")
                float minR = Database.Global.OverrideGlobalSpawnRadius ? Database.Global.GlobalSpawnRadiusMin : (siegeBreakerOn ? Mathf.Min(wDef.SpawnRadiusMin, 12f) : wDef.SpawnRadiusMin);
                // The global override wins. Otherwise, with the siege breaker on, the radii are
                // capped at 12 and 38: a wave set to 20/60 becomes 12/38, and with the breaker off
                // it stays 20/60.
                float maxR = Database.Global.OverrideGlobalSpawnRadius ? Database.Global.GlobalSpawnRadiusMax : (siegeBreakerOn ? Mathf.Min(wDef.SpawnRadiusMax, 38f) : wDef.SpawnRadiusMax);
                // An inverted pair is fixed by raising max to min, e.g. min 40 and max 30 both
                // become 40.
                if (maxR < minR) maxR = minR;

                // FullBypass forces every wave to be allowed inside bases, whatever the wave's own
                // flag says.
                bool spawnInsideBase = wDef.InsidePlayerBase || siegeBreaker == SiegeBreakerMode.FullBypass;

                // Values are clamped: max spawned and group sizes at least 1, interval at least 1
                // s, chance 0 to 100, levels 1 to 5. Biome is All here because filtering happens
                // on the event's m_biome. Close spawning is allowed when the wave may be inside a
                // base, the siege breaker is on, or min radius is under 25: a min of 30 with the
                // breaker off and no base flag disallows it.
                var spawnData = new SpawnSystem.SpawnData
                {
                    m_name = wDef.Name,
                    m_prefab = prefab,
                    m_enabled = wDef.Enabled,
                    m_biome = Heightmap.Biome.All,
                    m_biomeArea = Heightmap.BiomeArea.Everything,
                    m_maxSpawned = Mathf.Max(1, wDef.MaxSpawned),
                    m_spawnInterval = Mathf.Max(1f, wDef.SpawnInterval),
                    m_spawnChance = Mathf.Clamp(wDef.SpawnChancePerInterval, 0f, 100f),
                    m_spawnDistance = Mathf.Max(1f, wDef.SpawnDistance),
                    m_spawnRadiusMin = Mathf.Max(0f, minR),
                    m_spawnRadiusMax = Mathf.Max(0f, maxR),
                    m_groupSizeMin = Mathf.Max(1, wDef.GroupSizeMin),
                    m_groupSizeMax = Mathf.Max(1, wDef.GroupSizeMax),
                    m_groupRadius = Mathf.Max(1f, wDef.GroupRadius),
                    m_minLevel = Mathf.Clamp(wDef.MinLevel, 1, 5),
                    m_maxLevel = Mathf.Clamp(wDef.MaxLevel, 1, 5),
                    m_huntPlayer = wDef.HuntPlayer,
                    m_insidePlayerBase = spawnInsideBase,
                    m_canSpawnCloseToPlayer = spawnInsideBase || siegeBreakerOn || minR < 25f,
                    m_spawnAtDay = true, // Remove day/night locks so events trigger at any time
                    m_spawnAtNight = true,
                    m_inForest = true,
                    m_outsideForest = true,
                    m_minAltitude = -10f,
                    m_maxAltitude = 1000f,
                    m_minTilt = 0f,
                    m_maxTilt = 45f,
                    m_requiredGlobalKey = "",
                    m_requiredEnvironments = new List<string>()
                };

                ev.m_spawn.Add(spawnData);
            }

            return ev;
        }

        /// <summary>
        /// Null or empty gives All. Names that do not parse are skipped, and if none parse the
        /// result is also All: ["Swamp", "Foo"] gives Swamp, ["Foo"] gives All.
        /// </summary>
        public static Heightmap.Biome ParseBiomes(List<string> biomeNames)
        {
            if (biomeNames == null || biomeNames.Count == 0)
            {
                return Heightmap.Biome.All;
            }

            var acc = Heightmap.Biome.None;
            foreach (var name in biomeNames)
            {
                string trimmed = name.Trim();
                
                // Translate the "Ashlands" spelling to vanilla's "AshLands"
                if (trimmed.Equals("Ashlands", StringComparison.OrdinalIgnoreCase))
                {
                    trimmed = "AshLands";
                }

                // ignoreCase is true, so "meadows" matches Meadows.
                if (Enum.TryParse(trimmed, true, out Heightmap.Biome parsed))
                {
                    // Flags are OR-ed, so ["Meadows", "BlackForest"] yields both bits.
                    acc |= parsed;
                }
            }

            return acc != Heightmap.Biome.None ? acc : Heightmap.Biome.All;
        }

        #endregion

        #region Dual-Mode Server Scheduler

        /// <summary>
        /// Runs only on the server. The cooldown drains first; then pause, active event, remaining
        /// cooldown and an empty player list each end the tick before any scheduler timer advances.
        /// </summary>
        public static void TickServerScheduler(RandEventSystem res, float dt)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            // Decrement post-raid cooldown timer
            if (_cooldownRemaining > 0f)
            {
                // Placed before the pause check so cooldown time still passes while auto raids are
                // paused.
                _cooldownRemaining = Mathf.Max(0f, _cooldownRemaining - dt);
            }

            if (Database.Global.AutoRaidsPaused)
            {
                return;
            }

            // Do not stack raids or trigger new ones while an event is actively resolving
            if (RandEventSystem.HaveActiveEvent())
            {
                // Master and per-raid timers are advanced only past this point, so they stand
                // still during an event.
                return;
            }

            if (_cooldownRemaining > 0f)
            {
                return;
            }

            // With no players, the tick ends without advancing the timers.
            var onlinePlayers = CollectOnlinePlayersForCheck();
            if (onlinePlayers.Count == 0)
            {
                return;
            }

            if (Database.Global.UseIndividualRaidChecks)
            {
                TickIndividualChecks(res, dt, onlinePlayers);
            }
            else
            {
                TickMasterClock(res, dt, onlinePlayers);
            }
        }

        /// <summary>
        /// A per-player snapshot holding only what IsPlayerEligibleForRaid needs.
        /// </summary>
        private class PlayerCandidate
        {
            public string Name;
            public Vector3 Position;
            public Heightmap.Biome Biome;
            public int BaseValue;
            public HashSet<string> Keys;
        }

        /// <summary>
        /// Lists the local player if alive, then each ready peer with a name not already listed.
        /// Peer data is read from server-synced keys: "rm_base" is an integer defaulting to 0,
        /// "rm_biome" overrides the world biome at the peer's reference position, and "rm_keys" is
        /// a comma list.
        /// </summary>
        private static List<PlayerCandidate> CollectOnlinePlayersForCheck()
        {
            var list = new List<PlayerCandidate>();

            if (Player.m_localPlayer != null && !Player.m_localPlayer.IsDead())
            {
                list.Add(new PlayerCandidate
                {
                    Name = Player.m_localPlayer.GetPlayerName(),
                    Position = Player.m_localPlayer.transform.position,
                    Biome = Player.m_localPlayer.GetCurrentBiome(),
                    BaseValue = Player.m_localPlayer.GetBaseValue(),
                    Keys = new HashSet<string>(Player.m_localPlayer.GetUniqueKeys(), StringComparer.OrdinalIgnoreCase)
                });
            }

            if (ZNet.instance != null)
            {
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    if (peer == null || !peer.IsReady() || string.IsNullOrEmpty(peer.m_playerName))
                    {
                        continue;
                    }

                    // Skips a peer whose name is already listed, so a host who is also a peer
                    // appears once.
                    if (list.Any(p => p.Name == peer.m_playerName))
                    {
                        continue;
                    }

                    var data = peer.m_serverSyncedPlayerData;
                    int baseVal = 0;
                    if (data.TryGetValue("rm_base", out string baseStr))
                    {
                        // int.TryParse leaves 0 on failure, which fails the NearBaseOnly threshold
                        // of 3.
                        int.TryParse(baseStr, out baseVal);
                    }

                    // Meadows is used when there is no WorldGenerator to ask.
                    Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(peer.m_refPos) : Heightmap.Biome.Meadows;
                    // This Enum.TryParse is case-sensitive, unlike the one in ParseBiomes.
                    if (data.TryGetValue("rm_biome", out string biomeStr) && Enum.TryParse(biomeStr, out Heightmap.Biome parsedBiome))
                    {
                        biome = parsedBiome;
                    }

                    var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    if (data.TryGetValue("rm_keys", out string keysStr) && !string.IsNullOrEmpty(keysStr))
                    {
                        // For example, "defeated_eikthyr, killed_troll," yields two trimmed keys,
                        // and the blank piece is ignored.
                        foreach (var k in keysStr.Split(','))
                        {
                            if (!string.IsNullOrWhiteSpace(k))
                            {
                                keys.Add(k.Trim());
                            }
                        }
                    }

                    list.Add(new PlayerCandidate
                    {
                        Name = peer.m_playerName,
                        Position = peer.m_refPos,
                        Biome = biome,
                        BaseValue = baseVal,
                        Keys = keys
                    });
                }
            }

            return list;
        }

        // The interval has a 30 s floor. For example, 0.25 minutes (15 s) still waits 30 s. The
        // telemetry's next check counts down to the same value.
        private static float MasterCheckIntervalSeconds => Mathf.Max(30f, Database.Global.CheckIntervalMinutes * 60f);

        /// <summary>
        /// On reaching the interval the timer resets to 0 before the roll, so a failed roll waits a
        /// full interval again, and any overshoot is discarded.
        /// </summary>
        private static void TickMasterClock(RandEventSystem res, float dt, List<PlayerCandidate> players)
        {
            _masterCheckTimer += dt;
            if (_masterCheckTimer < MasterCheckIntervalSeconds)
            {
                return;
            }

            _masterCheckTimer = 0f;

            // Roll Master Trigger Probability
            float roll = UnityEngine.Random.Range(0f, 100f);
            // The check passes when the roll is at most the chance: with 25%, a roll of 30 skips
            // and a roll of 12 continues.
            if (roll > Database.Global.TriggerChancePercent)
            {
                if (Plugin.VerboseLogging.Value)
                {
                    Plugin.Log.LogInfo($"[Scheduler] Master check rolled {roll:F1} > {Database.Global.TriggerChancePercent:F1}%. Skipping.");
                }
                return;
            }

            // Collect all valid raids available to ANY online player
            var validOptions = new List<(RaidDefinition raid, PlayerCandidate targetPlayer)>();
            // Adds one entry per eligible pair of raid and player, so a raid eligible for three
            // players is three times as likely to be picked as one eligible for one.
            foreach (var raid in Database.Raids)
            {
                if (!raid.Enabled || !raid.Random) continue;

                foreach (var p in players)
                {
                    if (IsPlayerEligibleForRaid(p, raid))
                    {
                        validOptions.Add((raid, p));
                    }
                }
            }

            if (validOptions.Count == 0)
            {
                if (Plugin.VerboseLogging.Value)
                {
                    Plugin.Log.LogInfo($"[Scheduler] Master check succeeded, but 0 raids matched any online player's biome/base/keys.");
                }
                return;
            }

            // Select random raid + player and execute
            var selection = validOptions[UnityEngine.Random.Range(0, validOptions.Count)];
            // The raid starts at the chosen player's position.
            ExecuteRaidOnServer(res, selection.raid.Name, selection.targetPlayer.Position);
        }

        /// <summary>
        /// Each enabled random raid has its own timer, with a 60 s floor: 0.5 minutes still waits
        /// 60 s. The loop stops after the first raid executes, so raids later in the list get no
        /// delta on that tick.
        /// </summary>
        private static void TickIndividualChecks(RandEventSystem res, float dt, List<PlayerCandidate> players)
        {
            foreach (var raid in Database.Raids)
            {
                if (!raid.Enabled || !raid.Random) continue;

                // A missing entry yields 0, starting that raid's timer fresh.
                _individualTimers.TryGetValue(raid.Name, out float timer);
                timer += dt;

                float freqSec = Mathf.Max(60f, raid.RaidFrequencyMinutes * 60f);
                if (timer < freqSec)
                {
                    _individualTimers[raid.Name] = timer;
                    continue;
                }

                // Reset before the roll, so a failed roll, or a passed roll with no eligible
                // player, waits a full period again.
                _individualTimers[raid.Name] = 0f; // Reset timer

                // Roll Raid Probability
                float roll = UnityEngine.Random.Range(0f, 100f);
                if (roll > raid.RaidChancePercent) continue;

                var validPlayers = players.Where(p => IsPlayerEligibleForRaid(p, raid)).ToList();
                if (validPlayers.Count > 0)
                {
                    var target = validPlayers[UnityEngine.Random.Range(0, validPlayers.Count)];
                    ExecuteRaidOnServer(res, raid.Name, target.Position);
                    // ExecuteRaidOnServer has just set the cooldown, which blocks the next ticks
                    // as well.
                    return; // Execute only one raid per tick cycle
                }
            }
        }

        /// <summary>
        /// Checks in order: for NearBaseOnly raids a base value of at least 3, then biome overlap,
        /// then keys according to the progression mode.
        /// </summary>
        private static bool IsPlayerEligibleForRaid(PlayerCandidate p, RaidDefinition raid)
        {
            if (raid.NearBaseOnly && p.BaseValue < 3)
            {
                return false;
            }

            Heightmap.Biome requiredBiomes = ParseBiomes(raid.Biomes);
            // Bitwise overlap test. A raid with no biomes parses to All and matches any player
            // biome.
            if ((requiredBiomes & p.Biome) == Heightmap.Biome.None)
            {
                return false;
            }

            // Advanced Progression Key Filtering
            ProgressionMode mode = Database.Global.Progression;
            if (mode == ProgressionMode.IgnoreKeys)
            {
                return true;
            }

            // PlayerKeys uses the player's own keys. The other mode uses world global keys, or an
            // empty set if ZoneSystem is absent, in which case any required key fails.
            var activeKeys = (mode == ProgressionMode.PlayerKeys) ? p.Keys : new HashSet<string>(ZoneSystem.instance != null ? ZoneSystem.instance.GetGlobalKeys() : new List<string>(), StringComparer.OrdinalIgnoreCase);

            // Check "Add keys" (ConditionPlayerMustHaveAnyOfPlayerKeys / RequiredGlobalKeys)
            if (raid.RequiredKeysAny != null && raid.RequiredKeysAny.Count > 0)
            {
                // Any one listed key is enough. Blank entries are ignored, and matching is
                // case-insensitive because every key set here is built with OrdinalIgnoreCase.
                bool hasRequired = raid.RequiredKeysAny.Any(k => !string.IsNullOrWhiteSpace(k) && activeKeys.Contains(k.Trim()));
                if (!hasRequired) return false;
            }

            // Check "Exclude keys" (ConditionPlayerMustNotHaveAnyOfPlayerKeys / NotRequiredGlobalKeys)
            if (raid.NotRequiredKeysAny != null && raid.NotRequiredKeysAny.Count > 0)
            {
                bool hasExcluded = raid.NotRequiredKeysAny.Any(k => !string.IsNullOrWhiteSpace(k) && activeKeys.Contains(k.Trim()));
                // Any single excluded key rejects the player, even if a required key also matched.
                if (hasExcluded) return false;
            }

            return true;
        }

        #endregion

        #region Execution & Network Broadcasting

        /// <summary>
        /// The raid name is matched case-insensitively. If an override sets at least one field and
        /// the raid exists in Database, a modified copy is built and injected; otherwise the
        /// same-named event already in res.m_events is used.
        /// </summary>
        public static void ExecuteRaidOnServer(RandEventSystem res, string raidName, Vector3 pos, TriggerRaidRequest narrativeOverride = null)
        {
            if (res == null) return;

            RaidDefinition targetRaidDef = Database.Raids.FirstOrDefault(r => r.Name.Equals(raidName, StringComparison.OrdinalIgnoreCase));
            RandomEvent ev = null;

            if (targetRaidDef != null && narrativeOverride != null)
            {
                if (!string.IsNullOrWhiteSpace(narrativeOverride.OverrideStartMessage) ||
                    !string.IsNullOrWhiteSpace(narrativeOverride.OverrideEndMessage) ||
                    narrativeOverride.OverrideDuration > 0f ||
                    !string.IsNullOrWhiteSpace(narrativeOverride.OverrideEnvironment))
                {
                    // The clone leaves the stored definition unchanged. Only non-blank text and a
                    // positive duration replace the original values.
                    RaidDefinition modifiedDef = targetRaidDef.DeepClone();
                    
                    if (!string.IsNullOrWhiteSpace(narrativeOverride.OverrideStartMessage))
                    {
                        modifiedDef.StartMessage = narrativeOverride.OverrideStartMessage;
                    }
                    if (!string.IsNullOrWhiteSpace(narrativeOverride.OverrideEndMessage))
                    {
                        modifiedDef.EndMessage = narrativeOverride.OverrideEndMessage;
                    }
                    if (narrativeOverride.OverrideDuration > 0f)
                    {
                        modifiedDef.Duration = narrativeOverride.OverrideDuration;
                    }
                    if (!string.IsNullOrWhiteSpace(narrativeOverride.OverrideEnvironment))
                    {
                        modifiedDef.ForceEnvironment = narrativeOverride.OverrideEnvironment;
                    }

                    // Broadcast before the event is built and started locally.
                    RaidNetworkSync.BroadcastNarrativeOverride(modifiedDef);

                    int skipped = 0;
                    // The skipped-wave count is not used here.
                    ev = BuildRandomEvent(modifiedDef, ref skipped);
                    _pendingNarrativeEvent = ev;
                    // Puts the modified event into m_events in place of the same-named raid event.
                    // OnEventDeactivated later rebuilds the list to restore it.
                    ApplyTemporaryOverrideEvent(ev);
                }
            }

            if (ev == null)
            {
                ev = res.m_events.FirstOrDefault(e => e.m_name.Equals(raidName, StringComparison.OrdinalIgnoreCase));
            }

            if (ev == null)
            {
                Plugin.Log.LogWarning($"Cannot execute raid '{raidName}': not found in RandEventSystem.");
                return;
            }

            // Starts the event at the target position.
            res.SetRandomEvent(ev, pos);

            // Set post-raid cooldown
            _cooldownRemaining = Mathf.Max(0f, Database.Global.MinCooldownMinutes * 60f);
            // The next master check comes a full interval after the raid; per-raid timers are not
            // reset.
            _masterCheckTimer = 0f; // Reset master scheduler clock

            Plugin.Log.LogInfo($"Executed raid '{ev.m_name}' at {pos} (Duration: {ev.m_duration}s).");
        }

        /// <summary>
        /// Removes every event with the same name, ignoring case, then appends this one, so the
        /// list holds exactly one copy. It also records the event as pending so a later rebuild can
        /// keep it.
        /// </summary>
        public static void ApplyTemporaryOverrideEvent(RandomEvent ev)
        {
            if (RandEventSystem.instance == null || ev == null) return;
            _pendingNarrativeEvent = ev;

            // Ensure the narrative event is visible for the duration of the broadcast without stacking duplicates
            RandEventSystem.instance.m_events.RemoveAll(e => e.m_name.Equals(ev.m_name, StringComparison.OrdinalIgnoreCase));
            RandEventSystem.instance.m_events.Add(ev);
        }

        #endregion

        #region Telemetry & Telemetry Translation

        /// <summary>
        /// NextCheckSeconds always comes from the master clock, even when UseIndividualRaidChecks
        /// is on: with a 300 s interval and 120 s elapsed it reports 180. ActiveRaidCount counts
        /// enabled raids, random or not.
        /// </summary>
        public static LiveTelemetry BuildServerTelemetry()
        {
            var tm = new LiveTelemetry
            {
                AutoRaidsPaused = Database.Global.AutoRaidsPaused,
                CooldownRemainingSeconds = _cooldownRemaining,
                ActiveRaidCount = Database.Raids.Count(r => r.Enabled),
                NextCheckSeconds = Mathf.Max(0f, MasterCheckIntervalSeconds - _masterCheckTimer),
                OnlinePlayers = new List<string>()
            };

            // With no active event, the event fields keep their defaults.
            if (RandEventSystem.instance != null && RandEventSystem.HaveActiveEvent())
            {
                RandomEvent ev = RandEventSystem.instance.GetActiveEvent();
                tm.ActiveEventName = ev?.m_name ?? "";
                tm.ActiveEventDuration = ev?.m_duration ?? 0f;
                tm.ActiveEventElapsed = ActiveEventElapsedSeconds;
            }

            if (Player.m_localPlayer != null)
            {
                tm.OnlinePlayers.Add(Player.m_localPlayer.GetPlayerName());
            }

            if (ZNet.instance != null)
            {
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    // Unlike CollectOnlinePlayersForCheck, peers are listed without a readiness
                    // check; names are still de-duplicated.
                    if (peer != null && !string.IsNullOrEmpty(peer.m_playerName) && !tm.OnlinePlayers.Contains(peer.m_playerName))
                    {
                        tm.OnlinePlayers.Add(peer.m_playerName);
                    }
                }
            }

            return tm;
        }

        #endregion

        #region RaidMaster.cfg Importer Parser

        /// <summary>
        /// Reads every .cfg file in ImportDir and uses its file name without extension as the
        /// category. Imported raids replace same-named raids (ignoring case) or are appended. Each
        /// raid counts, replacements included, and the database is saved and applied only if at
        /// least one was imported.
        /// </summary>
        public static int ImportCustomRaidsCfgFolder()
        {
            if (!Directory.Exists(Plugin.ImportDir))
            {
                return 0;
            }

            int totalImported = 0;
            // Directory.GetFiles with only a pattern searches the top folder, not subfolders.
            string[] files = Directory.GetFiles(Plugin.ImportDir, "*.cfg");

            foreach (var filePath in files)
            {
                string category = Path.GetFileNameWithoutExtension(filePath);
                var imported = ParseCustomRaidsCfg(File.ReadAllLines(filePath), category);

                foreach (var raid in imported)
                {
                    int existingIdx = Database.Raids.FindIndex(r => r.Name.Equals(raid.Name, StringComparison.OrdinalIgnoreCase));
                    if (existingIdx >= 0)
                    {
                        // The old definition is replaced whole, waves included; nothing is merged.
                        Database.Raids[existingIdx] = raid;
                    }
                    else
                    {
                        Database.Raids.Add(raid);
                    }
                    totalImported++;
                }
            }

            if (totalImported > 0)
            {
                SaveToDisk();
                RebuildWaveLookup();
                ApplyToRandEventSystem();
            }

            return totalImported;
        }

        /// <summary>
        /// Line-based parser. Blank lines and lines starting with "#" or ";" are skipped. "[Name]"
        /// starts or resumes a raid, and "[Name.N]" with an integer suffix adds a wave to raid
        /// Name, creating the raid if needed. key=value lines apply to the current wave, or to the
        /// raid when no wave is open. Lines before any header are ignored.
        /// </summary>
        private static List<RaidDefinition> ParseCustomRaidsCfg(string[] lines, string category)
        {
            var raidsDict = new Dictionary<string, RaidDefinition>(StringComparer.OrdinalIgnoreCase);
            RaidDefinition currentRaid = null;
            WaveDefinition currentWave = null;

            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                if (string.IsNullOrEmpty(line) || line.StartsWith("#") || line.StartsWith(";"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string header = line.Substring(1, line.Length - 2).Trim();
                    int lastDot = header.LastIndexOf('.');
                    
                    // "[Ogre.2]" becomes wave "Ogre.2" of raid "Ogre", while "[Ogre.Night]"
                    // becomes its own raid because the suffix is not an integer. lastDot > 0 makes
                    // "[.1]" a raid named ".1".
                    if (lastDot > 0 && int.TryParse(header.Substring(lastDot + 1), out int _))
                    {
                        string parentName = header.Substring(0, lastDot);
                        if (!raidsDict.TryGetValue(parentName, out currentRaid))
                        {
                            currentRaid = new RaidDefinition { Name = parentName, Category = category };
                            raidsDict[parentName] = currentRaid;
                        }
                        currentWave = new WaveDefinition { Name = header };
                        // Waves keep file order, and a repeated wave header adds a second wave
                        // with the same name.
                        currentRaid.Waves.Add(currentWave);
                    }
                    else
                    {
                        if (!raidsDict.TryGetValue(header, out currentRaid))
                        {
                            // A raid created from a raid header gets an empty biome list, which
                            // ParseBiomes treats as All. A raid created from a wave header keeps
                            // the RaidDefinition default.
                            currentRaid = new RaidDefinition { Name = header, Category = category, Biomes = new List<string>() };
                            raidsDict[header] = currentRaid;
                        }
                        // Closing the open wave sends the following keys to the raid.
                        currentWave = null;
                    }
                    continue;
                }

                int eqIdx = line.IndexOf('=');
                // A line starting with "=" is ignored. Values may contain more "=" because only
                // the first one splits the line.
                if (eqIdx > 0 && currentRaid != null)
                {
                    string key = line.Substring(0, eqIdx).Trim();
                    string val = line.Substring(eqIdx + 1).Trim();

                    if (currentWave == null)
                    {
                        ApplyRaidCfgField(currentRaid, key, val);
                    }
                    else
                    {
                        ApplyWaveCfgField(currentWave, key, val);
                    }
                }
            }

            return raidsDict.Values.ToList();
        }

        /// <summary>
        /// Keys are case-insensitive and unknown keys are ignored. Because TryParse writes straight
        /// into the field, a failed parse stores the type default: "enabled = yes" sets Enabled to
        /// false. Floats use invariant culture, so "1.5" reads the same in any locale. "name"
        /// renames the raid, but the parser's dictionary still holds it under the header name.
        /// </summary>
        private static void ApplyRaidCfgField(RaidDefinition r, string key, string val)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (key.ToLowerInvariant())
            {
                case "name": r.Name = val; break;
                case "enabled": bool.TryParse(val, out r.Enabled); break;
                case "random": bool.TryParse(val, out r.Random); break;
                case "duration": float.TryParse(val, NumberStyles.Float, inv, out r.Duration); break;
                case "nearbaseonly": bool.TryParse(val, out r.NearBaseOnly); break;
                case "raidfrequency": float.TryParse(val, NumberStyles.Float, inv, out r.RaidFrequencyMinutes); break;
                case "raidchance": float.TryParse(val, NumberStyles.Float, inv, out r.RaidChancePercent); break;
                case "startmessage": r.StartMessage = val; break;
                case "endmessage": r.EndMessage = val; break;
                case "forcemusic": r.ForceMusic = val; break;
                case "forceenvironment": r.ForceEnvironment = val; break;
                // For example, "Meadows, BlackForest," becomes ["Meadows", "BlackForest"].
                case "biomes": r.Biomes = val.Split(',').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToList(); break;
                // Both spellings fill the same field, and the last one in the section wins.
                case "conditionplayermusthaveanyofplayerkeys":
                case "requiredglobalkeys":
                    r.RequiredKeysAny = val.Split(',').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToList();
                    break;
                case "conditionplayermustnothaveanyofplayerkeys":
                case "notrequiredglobalkeys":
                    r.NotRequiredKeysAny = val.Split(',').Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToList();
                    break;
            }
        }

        /// <summary>
        /// Follows the same rules as raid fields: keys ignore case, and a failed parse stores the
        /// type default. Integer fields parse with the current culture, floats with the invariant
        /// culture.
        /// </summary>
        private static void ApplyWaveCfgField(WaveDefinition w, string key, string val)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (key.ToLowerInvariant())
            {
                case "name": w.Name = val; break;
                case "prefabname": w.PrefabName = val; break;
                case "enabled": bool.TryParse(val, out w.Enabled); break;
                case "minlevel": int.TryParse(val, out w.MinLevel); break;
                case "maxlevel": int.TryParse(val, out w.MaxLevel); break;
                case "spawninterval": float.TryParse(val, NumberStyles.Float, inv, out w.SpawnInterval); break;
                case "spawnchanceperinterval": float.TryParse(val, NumberStyles.Float, inv, out w.SpawnChancePerInterval); break;
                case "spawndistance": float.TryParse(val, NumberStyles.Float, inv, out w.SpawnDistance); break;
                case "spawnradiusmin": float.TryParse(val, NumberStyles.Float, inv, out w.SpawnRadiusMin); break;
                case "spawnradiusmax": float.TryParse(val, NumberStyles.Float, inv, out w.SpawnRadiusMax); break;
                case "groupsizemin": int.TryParse(val, out w.GroupSizeMin); break;
                case "groupsizemax": int.TryParse(val, out w.GroupSizeMax); break;
                case "maxspawned": int.TryParse(val, out w.MaxSpawned); break;
                case "insideplayerbase": bool.TryParse(val, out w.InsidePlayerBase); break;
                case "conditionspawnmustbeplayerbasefree":
                    // The value is inverted, so true means InsidePlayerBase is false. Unlike the
                    // other fields, an unparseable value leaves the field unchanged.
                    if (bool.TryParse(val, out bool free)) w.InsidePlayerBase = !free;
                    break;
                case "huntplayer":
                // Both spellings set HuntPlayer.
                case "sethuntplayer":
                    bool.TryParse(val, out w.HuntPlayer);
                    break;
            }
        }

        #endregion
    }
}
