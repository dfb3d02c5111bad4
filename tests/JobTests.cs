/*
 * Checks the plug-in's jobs from load onward: Harmony patching and unpatching, reading and
 * rewriting raids.json, and turning raids into the event list. It also checks the two timer modes
 * that start raids, phased waves, the siege breaker, the last-spawn readout and server-client
 * sync. Frames advances time, and the tests read each frame as one second. FramesUntilEvent gives
 * the frame on which an event starts, or -1 when none starts within the limit.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using RaidMaster.Core;
using RaidMaster.Example;
using RaidMaster.Models;
using RaidMaster.UI;
using UnityEngine;
using Xunit;

namespace RaidMaster.Tests
{
    /// <summary>One short test for each job of the plug-in.</summary>
    public class JobTests : PluginTest
    {
        /// <summary>
        /// Counts only methods with a patch owned by Plugin.PluginGuid, so other owners' patches
        /// are left out.
        /// </summary>
        private static int PatchedMethods() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid));

        [Fact]
        public void PluginLoadCreatesFoldersSettingsDatabasePatchesAndConsole()
        {
            Assert.Equal(13, PatchedMethods());
            Host.PluginObject.SendMessage("OnDestroy");
            // OnDestroy removes all 13 patches, so loading again starts from none.
            Assert.Equal(0, PatchedMethods());

            // Without raids.json, the load writes the 29 built-in raids to disk.
            File.Delete(Plugin.RaidsJsonPath);
            Host.LoadPlugin();

            Assert.True(Directory.Exists(Plugin.ConfigDir) && Directory.Exists(Plugin.ImportDir));
            Assert.Equal((KeyCode.F9, 1.25f, false), (Plugin.ToggleGuiKey.Value, Plugin.UiScale.Value, Plugin.VerboseLogging.Value));
            Assert.Equal(29, SavedDatabase().Raids.Count);
            Assert.Equal(13, PatchedMethods());
            Assert.NotNull(Host.PluginObject.GetComponent<RaidMasterUI>());
        }

        [Fact]
        public void RaidsJsonIsLoadedAsItIsAndAnUnreadableOneIsReplacedByDefaults()
        {
            Global.SiegeBreaker = SiegeBreakerMode.OutdoorsOnly;
            Raid("wolves").Waves[0].StartAfterSeconds = 30f;
            RaidManager.Database.Raids.RemoveAt(0);
            // The global setting, the wave change and the removed raid must survive a save and
            // load. The check compares the serialized text exactly.
            string written = RaidManager.SerializeDatabase();
            RaidManager.SaveToDisk();
            RaidManager.ResetToDefaults();
            File.WriteAllText(Plugin.RaidsJsonPath, written);

            RaidManager.LoadFromDiskOrCreateDefaults();
            Assert.Equal(written, RaidManager.SerializeDatabase());

            File.WriteAllText(Plugin.RaidsJsonPath, "{ not json");
            // Unreadable JSON is logged, then replaced both in memory and on disk by the 29
            // defaults.
            string log = CaptureLog(RaidManager.LoadFromDiskOrCreateDefaults);
            Assert.Contains("Failed to read", log);
            Assert.Equal(29, RaidManager.Database.Raids.Count);
            Assert.Equal(29, SavedDatabase().Raids.Count);
        }

        [Fact]
        public void RaidsAreAppliedToTheEventListOnStart()
        {
            var events = RandEventSystem.instance.m_events;
            // Thirty events means the 29 raids plus boss_summoned, which stays while
            // KeepVanillaNonRandomEvents is on. The vanilla wild_pack does not stay.
            Assert.Equal(30, events.Count);
            Assert.Contains(events, e => e.m_name == "boss_summoned");
            Assert.DoesNotContain(events, e => e.m_name == "wild_pack");
            Assert.Equal(3, events.First(e => e.m_name == "army_theforest").m_spawn.Count);

            Global.KeepVanillaNonRandomEvents = false;
            Raid("wolves").Waves[0].PrefabName = "NoSuchCreature";
            // Sending Start rebuilds the list, now without boss_summoned. The wave with the
            // unknown prefab is dropped, and the rest of wolves stays.
            string log = CaptureLog(() => RandEventSystem.instance.gameObject.SendMessage("Start"));

            Assert.Contains("unresolved prefabs skipped: 1", log);
            Assert.Equal(29, RandEventSystem.instance.m_events.Count);
            Assert.Equal(Raid("wolves").Waves.Count - 1, RandEventSystem.instance.m_events.First(e => e.m_name == "wolves").m_spawn.Count);
        }

        [Fact]
        public void MasterClockStartsARaidAndCooldownPauseAndARunningEventHoldTheNextOff()
        {
            OnlyRandom("army_eikthyr");
            Raid("army_eikthyr").Duration = 300f;
            RaidManager.ApplyToRandEventSystem();
            Global.CheckIntervalMinutes = 1f;
            Global.TriggerChancePercent = 100f;
            Global.MinCooldownMinutes = 5f;

            // With a one-minute interval and a 100% chance, a raid starts within 60 frames at the
            // local player's position.
            Assert.InRange(FramesUntilEvent(60), 1, 60);
            RandomEvent raid = Running;
            Assert.Equal("army_eikthyr", raid.m_name);
            Assert.Equal(Host.LocalPlayer.transform.position, raid.m_pos);

            Frames(120);
            // A 300-second raid is still running after 120 more frames.
            Assert.True(raid.m_time >= 120f);

            RandEventSystem.instance.ResetRandomEvent();
            Global.MinCooldownMinutes = 0f;
            Assert.InRange(FramesUntilEvent(240), 170, 240);

            RandEventSystem.instance.ResetRandomEvent();
            Global.AutoRaidsPaused = true;
            // While paused, no raid starts within 120 frames; once resumed, one starts within the
            // next interval.
            Assert.Equal(-1, FramesUntilEvent(120));
            Global.AutoRaidsPaused = false;
            Assert.InRange(FramesUntilEvent(60), 1, 60);
        }

        [Fact]
        public void PerRaidTimerStartsARaidWhoseFrequencyHasPassed()
        {
            Global.UseIndividualRaidChecks = true;
            OnlyRandom("ambush_meadows");
            Raid("ambush_meadows").RaidFrequencyMinutes = 1f;
            Raid("ambush_meadows").RaidChancePercent = 100f;

            Assert.InRange(FramesUntilEvent(60), 1, 60);
            Assert.Equal("ambush_meadows", Running.m_name);
        }

        [Fact]
        public void EventsAreTrackedAndPhasedWavesSpawnOnlyInTheirWindow()
        {
            RaidDefinition raid = Raid("army_eikthyr");
            // Wave 0 waits 5 seconds and wave 1 stops after 5 seconds. The first frame therefore
            // spawns only Neck, and Boar appears only later.
            raid.Waves[0].StartAfterSeconds = 5f;
            raid.Waves[1].StopAfterSeconds = 5f;
            raid.Waves.ForEach(w => w.SpawnRadiusMin = 40f);
            RaidManager.ApplyToRandEventSystem();
            RandomEvent ev = RandEventSystem.instance.m_events.First(e => e.m_name == "army_eikthyr");

            RandEventSystem.instance.SetRandomEvent(ev, Host.LocalPlayer.transform.position);
            Assert.Equal("army_eikthyr", RaidManager.ActiveEventName);
            Host.Frame();
            Assert.Equal(new[] { "Neck(Clone)" }, Host.Spawner.m_spawned.Select(s => s.name));

            Frames(5);
            Assert.Equal(6f, RaidManager.ActiveEventElapsedSeconds);
            Assert.True(RandEventSystem.instance.m_eventTimer <= 1f);
            Assert.Equal("Neck Neck Neck Neck Boar Neck Boar", string.Join(" ", Host.Spawner.m_spawned.Select(s => s.name.Replace("(Clone)", ""))));

            RandEventSystem.instance.ResetRandomEvent();
            // Resetting the event clears the tracked name and elapsed time.
            Assert.Equal(("", 0f), (RaidManager.ActiveEventName, RaidManager.ActiveEventElapsedSeconds));
        }

        [Fact]
        public void SiegeBreakerLetsEventSpawnsPastWardsByMode()
        {
            RandEventSystem.instance.SetRandomEvent(new RandomEvent { m_name = "siege", m_duration = 600f }, Host.LocalPlayer.transform.position);
            // This spawn lies 5 to 10 m from the local player, inside the host's ward.
            var inside = new SpawnSystem.SpawnData { m_name = "inside", m_prefab = ZNetScene.instance.GetPrefab("Troll"), m_spawnRadiusMin = 5f, m_spawnRadiusMax = 10f };
            int Spawns(SiegeBreakerMode mode)
            {
                Global.SiegeBreaker = mode;
                int before = Host.Spawner.m_spawned.Count;
                Host.Spawner.UpdateSpawnList(new() { inside }, true);
                return Host.Spawner.m_spawned.Count - before;
            }

            Assert.Equal(0, Spawns(SiegeBreakerMode.Off));
            Assert.Equal(1, Spawns(SiegeBreakerMode.FullBypass));
            Assert.Equal(1, Spawns(SiegeBreakerMode.OutdoorsOnly));
            // A box 30 m wide on the piece layer, 6 m above the player, gives a roof, so the
            // OutdoorsOnly mode then blocks the spawn.
            Physics.AddBox(Host.LocalPlayer.transform.position + new Vector3(0f, 6f, 0f), new Vector3(30f, 1f, 30f), "piece");
            Assert.Equal(0, Spawns(SiegeBreakerMode.OutdoorsOnly));

            Global.SiegeBreaker = SiegeBreakerMode.FullBypass;
            // The bypass only affects event spawns; the ward test itself still finds Host.Ward.
            Assert.Same(Host.Ward, EffectArea.IsPointInsideArea(Host.LocalPlayer.transform.position, EffectArea.Type.PlayerBase));
        }

        [Fact]
        public void EventSpawnsOfCreaturesButNotPlayersAreShownAsLastSpawn()
        {
            RandEventSystem.instance.SetRandomEvent(new RandomEvent { m_name = "watch", m_duration = 600f }, Host.LocalPlayer.transform.position);
            SpawnSystem.SpawnData Ring(string prefab) => new SpawnSystem.SpawnData { m_prefab = ZNetScene.instance.GetPrefab(prefab), m_spawnRadiusMin = 40f, m_spawnRadiusMax = 40f };

            Host.Spawner.UpdateSpawnList(new() { Ring("Boar") }, true);
            Host.Spawner.UpdateSpawnList(new() { Ring("Player") }, true);
            OpenConsole();
            Click("GM Director");

            // The Player spawn is not recorded, so the line still names Boar, placed on a 40 m
            // ring.
            Assert.Contains(GUI.Drawn, line => line.StartsWith("Last Spawn Event: Boar (40m away @ "));
        }

        [Fact]
        public void ServerAndClientsStayInSync()
        {
            ZNetPeer admin = Join(5, "Astrid", admin: true);
            // A joining admin gets its admin status and the database, and both calls go to that
            // peer only.
            Assert.Equal(new[] { "RaidMaster_AdminStatus", "RaidMaster_SyncDatabase" }, ZRoutedRpc.instance.m_sent.Select(c => c.m_method));
            Assert.Equal(true, Sent("AdminStatus")[0].m_args[0]);
            Assert.All(ZRoutedRpc.instance.m_sent, c => Assert.Equal(admin.m_uid, c.m_target));

            Frames(6);
            // Six frames give three telemetry broadcasts to everyone, one every two frames.
            Assert.Equal(3, Sent("Telemetry").Count(c => c.m_target == 0));
            Assert.Equal(("5", "Meadows", ""), (ZNet.instance.m_serverSyncedPlayerData["rm_base"], ZNet.instance.m_serverSyncedPlayerData["rm_biome"], ZNet.instance.m_serverSyncedPlayerData["rm_keys"]));

            Host.LocalPlayer.m_dead = true;
            OnlyRandom("wolves");
            Global.CheckIntervalMinutes = 1f;
            Global.TriggerChancePercent = 100f;
            ZNetPeer hunter = Join(6, "Leif", admin: false, new Vector3(900f, 80f, 900f));
            hunter.m_serverSyncedPlayerData["rm_biome"] = "Mountain";
            hunter.m_serverSyncedPlayerData["rm_keys"] = " defeated_bonemass ,";
            Assert.InRange(FramesUntilEvent(60), 1, 60);
            // With the local player dead, the raid lands on the joined peer's m_refPos.
            Assert.Equal(("wolves", hunter.m_refPos), (Running.m_name, Running.m_pos));

            RaidManager.Database.Raids.RemoveRange(3, 26);
            Join(7, "Sigrid", admin: false);
            var package = (ZPackage)Sent("SyncDatabase").Last().m_args[0];
            RaidManager.ResetToDefaults();

            BecomeClient(admin: false);
            ZRoutedRpc.instance.Deliver(ZRoutedRpc.ServerPeerID, "RaidMaster_SyncDatabase", package);
            // The client takes the 3 synced raids, 29 minus 26, in memory, while its raids.json
            // keeps 29.
            Assert.Equal(3, RaidManager.Database.Raids.Count);
            Assert.Equal(29, SavedDatabase().Raids.Count);
        }
    }
}
