/*
 * Tests the raid rules through the plugin's own entry points, using helpers from PluginTest to set
 * global settings, edit raid definitions in RaidManager.Database and count frames until an event
 * starts. Each test sets up its config first and then makes one call, so that the outcome rests
 * only on the rule under test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RaidMaster.Core;
using RaidMaster.Example;
using RaidMaster.Models;
using UnityEngine;
using Xunit;

namespace RaidMaster.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests : PluginTest
    {
        [Fact]
        public void CfgParserSkipsCommentsAndStrayLinesAndTellsWavesFromRaids()
        {
            // Lines before the first section are ignored. A section whose suffix after the dot is
            // all digits, such as alpha.2, becomes a wave of the raid before it, while alpha.v2
            // and .5 become raids of their own.
            File.WriteAllLines(Path.Combine(Plugin.ImportDir, "pack.cfg"), new[]
            {
                "# comment", "; comment", "name = stray",
                "[alpha]", "; name = commented", "startmessage = Raid = on", "duration = abc", "enabled = maybe", "biomes = Swamp, , Plains", "no equals sign",
                "[alpha.2]", "prefabname = Boar", "maxspawned = x", "sethuntplayer = true",
                "[alpha.v2]",
                "[.5]",
            });

            // The three raids counted here are alpha, alpha.v2 and .5.
            Assert.Equal(3, RaidManager.ImportCustomRaidsCfgFolder());
            RaidDefinition alpha = Raid("alpha");
            // A value is split at the first equals sign only, so "Raid = on" stays whole. The
            // unreadable duration gives 0, "maybe" gives false, and the blank biome entry is
            // dropped.
            Assert.Equal(("Raid = on", 0f, false, "Swamp|Plains"), (alpha.StartMessage, alpha.Duration, alpha.Enabled, string.Join("|", alpha.Biomes)));
            WaveDefinition wave = alpha.Waves.Single();
            // The unreadable maxspawned value falls back to 0.
            Assert.Equal(("alpha.2", "Boar", 0, true), (wave.Name, wave.PrefabName, wave.MaxSpawned, wave.HuntPlayer));
            Assert.Empty(Raid("alpha.v2").Waves);
            // The category comes from the file name without its extension.
            Assert.Equal("pack", Raid(".5").Category);
            Assert.DoesNotContain(RaidManager.Database.Raids, r => r.Name == "stray" || r.Name == "commented");
        }

        [Theory]
        [InlineData(Heightmap.Biome.All)]
        [InlineData(Heightmap.Biome.AshLands, "Ashlands")]
        [InlineData(Heightmap.Biome.Meadows | Heightmap.Biome.Swamp, " meadows", "Nope", "Swamp")]
        [InlineData(Heightmap.Biome.All, "Nope")]
        public void ParseBiomesReadsNamesAndTakesNoneAsAll(Heightmap.Biome expected, params string[] names)
        {
            // Names are trimmed and matched without case, and unknown names are skipped. When no
            // name is recognised, the result is All rather than None.
            Assert.Equal(expected, RaidManager.ParseBiomes(names.ToList()));
        }

        [Theory]
        [InlineData(ProgressionMode.PlayerKeys, "k1", "", 5, true)]
        [InlineData(ProgressionMode.PlayerKeys, "", "k1", 5, false)]
        [InlineData(ProgressionMode.PlayerKeys, "k1,x1", "", 5, false)]
        [InlineData(ProgressionMode.PlayerKeys, "k1", "", 2, false)]
        [InlineData(ProgressionMode.GlobalKeys, "", "K1", 5, true)]
        [InlineData(ProgressionMode.GlobalKeys, "k1", "", 5, false)]
        [InlineData(ProgressionMode.IgnoreKeys, "x1", "", 5, true)]
        public void EligibilityFollowsTheProgressionModeKeysAndBase(ProgressionMode mode, string playerKeys, string globalKeys, int baseValue, bool starts)
        {
            Raid("army_eikthyr").RequiredKeysAny = new List<string> { "k1" };
            // The blank entry must not block the raid. Only x1 does.
            Raid("army_eikthyr").NotRequiredKeysAny = new List<string> { " ", "x1" };
            OnlyRandom("army_eikthyr");
            Global.Progression = mode;
            Global.CheckIntervalMinutes = 1f;
            Global.TriggerChancePercent = 100f;
            // The rows show that key matching ignores case (K1 meets k1). In PlayerKeys mode only
            // the player's keys count, and a base value of 2 stops the start where 5 allows it.
            Host.LocalPlayer.m_uniqueKeys = playerKeys.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            ZoneSystem.instance.m_globalKeys = globalKeys.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            Host.LocalPlayer.m_baseValue = baseValue;

            // A positive frame count means an event started within the limit, and -1 means none
            // did.
            Assert.Equal(starts, FramesUntilEvent(60) > 0);
        }

        [Fact]
        public void RaidOutsideItsBiomesIsNotEligible()
        {
            OnlyRandom("army_eikthyr");
            Global.CheckIntervalMinutes = 1f;
            Global.TriggerChancePercent = 100f;
            Host.LocalPlayer.m_currentBiome = Heightmap.Biome.Swamp;

            // The raid's biomes do not include Swamp, so the check finds nothing eligible.
            Assert.Equal(-1, FramesUntilEvent(60));
        }

        [Fact]
        public void MasterIntervalHasA30SecondFloorAndRaidFrequencyA60SecondFloor()
        {
            Global.MinCooldownMinutes = 0f;
            Global.CheckIntervalMinutes = 0.25f;
            Global.TriggerChancePercent = 100f;
            OnlyRandom("army_eikthyr");
            // A raid start restarts the master clock.
            RaidManager.ExecuteRaidOnServer(RandEventSystem.instance, "wolves", Vector3.zero);
            RandEventSystem.instance.ResetRandomEvent();
            // A 0.25 minute interval (15 seconds) is raised to the 30 second floor.
            Assert.Equal(30, FramesUntilEvent(30));
            RandEventSystem.instance.ResetRandomEvent();

            // The clone has a unique name, so repeated runs never add a duplicate to the database.
            RaidDefinition fresh = Raid("army_eikthyr").DeepClone();
            fresh.Name = "fresh_" + Guid.NewGuid().ToString("N");
            fresh.RaidFrequencyMinutes = 0.5f;
            fresh.RaidChancePercent = 100f;
            RaidManager.Database.Raids.Add(fresh);
            RaidManager.ApplyToRandEventSystem();
            OnlyRandom(fresh.Name);
            Global.UseIndividualRaidChecks = true;
            // With individual checks on, the 0.5 minute frequency (30 seconds) is raised to the 60
            // second floor.
            Assert.Equal(60, FramesUntilEvent(60));
        }

        /// <summary>
        /// With siege breaker off the radii pass through, except that max is raised to min (40/30
        /// gives 40/40). Close spawns are allowed only when min is 20. Either siege mode caps the
        /// radii at 12 and 38, only FullBypass allows spawns inside a base, and the global override
        /// sets 40 and 80 in every mode.
        /// </summary>
        [Theory]
        [InlineData(SiegeBreakerMode.Off, false, 30f, 60f, 30f, 60f, false, false)]
        [InlineData(SiegeBreakerMode.Off, false, 20f, 60f, 20f, 60f, false, true)]
        [InlineData(SiegeBreakerMode.Off, false, 40f, 30f, 40f, 40f, false, false)]
        [InlineData(SiegeBreakerMode.OutdoorsOnly, false, 30f, 60f, 12f, 38f, false, true)]
        [InlineData(SiegeBreakerMode.FullBypass, false, 30f, 60f, 12f, 38f, true, true)]
        [InlineData(SiegeBreakerMode.OutdoorsOnly, true, 30f, 60f, 40f, 80f, false, true)]
        public void SpawnRadiiAreCappedBySiegeBreakerOrSetByTheGlobalOverride(SiegeBreakerMode mode, bool globalRing, float min, float max, float expectedMin, float expectedMax, bool inside, bool close)
        {
            Global.SiegeBreaker = mode;
            Global.OverrideGlobalSpawnRadius = globalRing;
            RaidDefinition raid = Raid("wolves");
            // Every wave is reset so that only the mode and override decide the result.
            raid.Waves.ForEach(w => (w.SpawnRadiusMin, w.SpawnRadiusMax, w.InsidePlayerBase) = (min, max, false));
            int skipped = 0;

            SpawnSystem.SpawnData spawner = RaidManager.BuildRandomEvent(raid, ref skipped).m_spawn[0];
            Assert.Equal((expectedMin, expectedMax, inside, close), (spawner.m_spawnRadiusMin, spawner.m_spawnRadiusMax, spawner.m_insidePlayerBase, spawner.m_canSpawnCloseToPlayer));
        }

        [Fact]
        public void BadDatabasePackageFromTheServerIsLoggedAndNotThrown()
        {
            BecomeClient(admin: false);
            var package = new ZPackage();
            package.Write(new byte[] { 1, 2, 3 });

            // Three arbitrary bytes cannot be read as a database, so unpacking fails on the
            // client.
            string log = CaptureLog(() => ZRoutedRpc.instance.Deliver(ZRoutedRpc.ServerPeerID, "RaidMaster_SyncDatabase", package));
            Assert.Contains("Failed to unpack server RaidMaster database", log);
            // The failed sync leaves the 29 raids that were already loaded in place.
            Assert.Equal(29, RaidManager.Database.Raids.Count);
        }
    }
}
