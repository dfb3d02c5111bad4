/*
 * Drives the admins' console through the test base's helpers: Click presses buttons by label,
 * GUI.Type and GUI.Slide fill fields, and GUI.Drawn holds the text of the last frame drawn. Each
 * test checks what a button does to the raid database, the saved file, the event list and the
 * routed calls sent. A test begins on the server side. After BecomeClient, the same buttons only
 * send a routed call to ZRoutedRpc.ServerPeerID. Join adds a peer with a uid and an admin flag.
 * Deliver runs a routed call as if that peer had sent it, which is how the server's admin checks
 * are tested.
 */
using System.IO;
using System.Linq;
using RaidMaster.Core;
using RaidMaster.Example;
using RaidMaster.Models;
using RaidMaster.UI;
using UnityEngine;
using Xunit;

namespace RaidMaster.Tests
{
    /// <summary>One short test for each job of the admins' console.</summary>
    public class ConsoleTests : PluginTest
    {
        [Fact]
        public void ApplyAndPushLiveSavesAppliesAndBroadcastsAndTakesClientPushesFromAdminsOnly()
        {
            OpenConsole();
            Raid("wolves").Duration = 77f;
            Click("Apply & Push Live");
            Assert.Equal(77f, SavedDatabase().Raids.First(r => r.Name == "wolves").Duration);
            Assert.Equal(77f, RandEventSystem.instance.m_events.First(e => e.m_name == "wolves").m_duration);
            Assert.Equal(0, Sent("SyncDatabase").Single().m_target);

            BecomeClient(admin: true);
            OpenConsole();
            // This leaves one of the 29 built-in raids, so a push that gets through is easy to
            // tell apart from the defaults.
            RaidManager.Database.Raids.RemoveRange(1, 28);
            Click("Apply & Push Live");
            ZRoutedRpc.RoutedCall push = Sent("AdminPushDatabase").Single();
            Assert.Equal(ZRoutedRpc.ServerPeerID, push.m_target);

            // The captured push is replayed on a fresh server with reset raids, so only the
            // delivered call can change the count.
            Host.BuildWorld(server: true);
            RaidManager.ResetToDefaults();
            ZNetPeer stranger = Join(8, "Ulf", admin: false);
            // A push from a peer that is not an admin is logged as rejected, and all 29 raids
            // stay.
            Assert.Contains("Rejected", CaptureLog(() => ZRoutedRpc.instance.Deliver(stranger.m_uid, push.m_method, push.m_args)));
            Assert.Equal(29, RaidManager.Database.Raids.Count);

            ZNetPeer admin = Join(9, "Astrid", admin: true);
            // The admin's push replaces the database, is saved, and is broadcast on to everyone.
            ZRoutedRpc.instance.Deliver(admin.m_uid, push.m_method, push.m_args);
            Assert.Single(RaidManager.Database.Raids);
            Assert.Single(SavedDatabase().Raids);
            Assert.Contains(Sent("SyncDatabase"), c => c.m_target == 0);
        }

        [Fact]
        public void LaunchRaidNowAtMyPositionOnANamedPlayerAndWithOverrides()
        {
            ZNetPeer bjorn = Join(4, "Bjorn", admin: false, new Vector3(-300f, 12f, 40f));
            Frames(2);
            OpenConsole();
            Click("GM Director", "[Standard Split] army_eikthyr", "At My Position");
            Click("LAUNCH RAID NOW");
            Assert.Equal(("army_eikthyr", Host.LocalPlayer.transform.position), (Running.m_name, Running.m_pos));
            // A manual launch also restarts the master cooldown at its full length, given in
            // seconds as minutes times 60.
            Assert.Equal(Global.MinCooldownMinutes * 60f, RaidManager.BuildServerTelemetry().CooldownRemainingSeconds);

            Click("On Player: Bjorn");
            Click("LAUNCH RAID NOW");
            Assert.Equal(bjorn.m_refPos, Running.m_pos);

            GUI.Type("Custom Start Banner", "Hold the gate!");
            GUI.Type("Custom End Banner", "The gate held.");
            GUI.Type("Override Duration", "45");
            Click("ThunderStorm", "At My Position");
            Click("LAUNCH RAID NOW");
            // The overrides go only into the running event; the stored raid keeps its 90-second
            // duration.
            Assert.Equal(("Hold the gate!", "The gate held.", 45f, "ThunderStorm"), (Running.m_startMessage, Running.m_endMessage, Running.m_duration, Running.m_forceEnvironment));
            Assert.Equal(90f, Raid("army_eikthyr").Duration);
            // The overrides also go to clients as one string argument, kept here for replay on a
            // client below.
            var sentOverride = (string)Sent("NarrativeOverride").Single().m_args[0];
            // Once the overridden run ends, later runs of the raid take the stored definition again.
            Click("FORCE STOP ACTIVE RAID");
            RandomEvent stored = RandEventSystem.instance.m_events.Single(e => e.m_name == "army_eikthyr");
            Assert.Equal((Raid("army_eikthyr").StartMessage, 90f), (stored.m_startMessage, stored.m_duration));

            // The fields are emptied and one frame drawn before the switch, so the replayed call
            // is the only source of the new banner.
            GUI.Type("Custom Start Banner", "");
            GUI.Type("Custom End Banner", "");
            GUI.Type("Override Duration", "");
            GUI.Type("Force Weather", "");
            Host.Frame(0f);
            BecomeClient(admin: false);
            // A client that is not an admin still takes a narrative override, as long as the
            // server sent it.
            ZRoutedRpc.instance.Deliver(ZRoutedRpc.ServerPeerID, "RaidMaster_NarrativeOverride", sentOverride);
            Assert.Equal("Hold the gate!", RandEventSystem.instance.m_events.Single(e => e.m_name == "army_eikthyr").m_startMessage);
        }

        [Fact]
        public void ForceStopEndsTheRunningEventOnTheServerAndFromAnAdminClient()
        {
            RandomEvent wolves = RandEventSystem.instance.m_events.First(e => e.m_name == "wolves");
            OpenConsole();
            RandEventSystem.instance.SetRandomEvent(wolves, Vector3.zero);
            Click("GM Director", "FORCE STOP ACTIVE RAID");
            Assert.False(RandEventSystem.HaveActiveEvent());

            ZNetPeer stranger = Join(8, "Ulf", admin: false);
            ZNetPeer admin = Join(9, "Astrid", admin: true);
            RandEventSystem.instance.SetRandomEvent(wolves, Vector3.zero);
            // The stranger's call is ignored, so the event is still active.
            ZRoutedRpc.instance.Deliver(stranger.m_uid, "RaidMaster_AdminStopRaid");
            Assert.True(RandEventSystem.HaveActiveEvent());
            ZRoutedRpc.instance.Deliver(admin.m_uid, "RaidMaster_AdminStopRaid");
            Assert.False(RandEventSystem.HaveActiveEvent());

            BecomeClient(admin: true);
            OpenConsole();
            Click("FORCE STOP ACTIVE RAID");
            Assert.Equal(ZRoutedRpc.ServerPeerID, Sent("AdminStopRaid").Single().m_target);
        }

        [Fact]
        public void DirectorPausesAndResumesAutomaticRaidsLive()
        {
            OpenConsole();
            Click("GM Director", "Pause Automatic Background Raids");
            Assert.True(Global.AutoRaidsPaused);
            Assert.True(SavedDatabase().Global.AutoRaidsPaused);
            Assert.Single(Sent("SyncDatabase"));

            Click("Auto-Raids PAUSED (Click to Resume & Push)");
            Assert.False(SavedDatabase().Global.AutoRaidsPaused);
            Assert.Equal(2, Sent("SyncDatabase").Count);
        }

        [Fact]
        public void CfgFilesAreImportedFromTheServerAndOnAnAdminClientsRequest()
        {
            File.WriteAllLines(Path.Combine(Plugin.ImportDir, "turret_sieges.cfg"), new[]
            {
                "[wolves]", "duration = 33", "RequiredGlobalKeys = k1, k2",
                "[wolves.1]", "PrefabName = Troll", "ConditionSpawnMustBePlayerBaseFree = false",
                "[night_siege]", "ConditionPlayerMustNotHaveAnyOfPlayerKeys = x1",
            });
            OpenConsole();
            Click("Presets & Import", "Import .cfg Files from Server & Sync Live");

            Assert.Equal(30, RaidManager.Database.Raids.Count);
            RaidDefinition wolves = Raid("wolves");
            Assert.Equal(("turret_sieges", 33f, "k1|k2"), (wolves.Category, wolves.Duration, string.Join("|", wolves.RequiredKeysAny)));
            Assert.Equal(("Troll", true), (wolves.Waves.Single().PrefabName, wolves.Waves.Single().InsidePlayerBase));
            Assert.Equal(new[] { "x1" }, Raid("night_siege").NotRequiredKeysAny);
            Assert.Equal(0, Sent("SyncDatabase").Single().m_target);

            RaidManager.ResetToDefaults();
            ZNetPeer stranger = Join(8, "Ulf", admin: false);
            // The import request is ignored from a non-admin and honoured from an admin. The cfg
            // file is still in ImportDir, so the admin's request again gives 30.
            ZRoutedRpc.instance.Deliver(stranger.m_uid, "RaidMaster_RequestImport");
            Assert.Equal(29, RaidManager.Database.Raids.Count);
            ZNetPeer admin = Join(9, "Astrid", admin: true);
            ZRoutedRpc.instance.Deliver(admin.m_uid, "RaidMaster_RequestImport");
            Assert.Equal(30, RaidManager.Database.Raids.Count);

            BecomeClient(admin: true);
            OpenConsole();
            Click("Import .cfg Files from Server & Sync Live");
            Assert.Equal(ZRoutedRpc.ServerPeerID, Sent("RequestImport").Single().m_target);
        }

        [Fact]
        public void PresetsTabResetsToTheBuiltInRaidsAndPushesLive()
        {
            // This leaves 9 raids; the reset restores all 29, saves them and sends one sync.
            RaidManager.Database.Raids.RemoveRange(0, 20);
            OpenConsole();
            Click("Presets & Import", "Reset Database to 29 Built-In Default Raids");
            Assert.Equal(29, RaidManager.Database.Raids.Count);
            Assert.Equal(29, SavedDatabase().Raids.Count);
            Assert.Single(Sent("SyncDatabase"));
        }

        [Fact]
        public void ConsoleOpensForAdminsShowsTelemetryScalesAndShowsStatus()
        {
            Input.Press(KeyCode.F9);
            Host.Frame(0f);
            Assert.True(RaidMasterUI.IsOpen);
            Assert.Contains("Active Raid: NONE", GUI.Drawn);
            RandEventSystem.instance.SetRandomEvent(RandEventSystem.instance.m_events.First(e => e.m_name == "wolves"), Vector3.zero);
            Frames(2);
            // The elapsed 2s matches the two frames run since the event was set, out of the raid's
            // 120-second duration.
            Assert.Contains("ACTIVE: wolves (2s / 120s)", GUI.Drawn);

            Click("GM Director", "Pause Automatic Background Raids");
            Frames(2);
            // The pause notice shows for a few frames and is gone five frames later, while the
            // Auto-Raids status line stays.
            Assert.Contains("Automatic raids PAUSED server-wide.", GUI.Drawn);
            Assert.Contains("Auto-Raids: PAUSED", GUI.Drawn);
            Frames(5);
            Assert.DoesNotContain("Automatic raids PAUSED server-wide.", GUI.Drawn);

            for (int i = 0; i < 12; i++)
            {
                Click("-");
            }
            // Twelve presses stop at the lower bound 0.8, and sixteen from there stop at the upper
            // bound 2.2, drawn as 220%.
            Assert.Equal(0.8f, Plugin.UiScale.Value);
            for (int i = 0; i < 16; i++)
            {
                Click("+");
            }
            Assert.Equal(2.2f, Plugin.UiScale.Value);
            Assert.Contains("UI: 220%", GUI.Drawn);

            Click("X");
            Assert.False(RaidMasterUI.IsOpen);
            OpenConsole();
            Input.Press(KeyCode.Escape);
            Host.Frame(0f);
            Assert.False(RaidMasterUI.IsOpen);

            BecomeClient(admin: false);
            Input.Press(KeyCode.F9);
            // A non-admin client pressing F9 only gets a log line, and the console stays closed.
            Assert.Contains("RaidMaster: Admin privileges required.", CaptureLog(() => Host.Frame(0f)));
            Assert.False(RaidMasterUI.IsOpen);
        }

        [Fact]
        public void GlobalTabChangesTheSettingsAndKeepsTheSpawnRingValid()
        {
            OpenConsole();
            GUI.Slide("Minimum Cooldown", 30f);
            Click("Global & Siege Breaker", "Use Individual Per-Raid Timers & Chances (Unchecked = Master Clock Mode)", "Global World Keys", "Full Bypass (Apocalypse Mode)");
            Assert.Equal((true, ProgressionMode.GlobalKeys, SiegeBreakerMode.FullBypass, 30f), (Global.UseIndividualRaidChecks, Global.Progression, Global.SiegeBreaker, Global.MinCooldownMinutes));

            GUI.Slide("Global Spawn Radius Min", 90f);
            // The maximum is set below the minimum of 90, and the check below expects it raised to
            // 90, so the spawn ring never inverts.
            GUI.Slide("Global Spawn Radius Max", 50f);
            // Keep Vanilla starts on, so this one click turns it off while Override turns on.
            Click("Override ALL Wave Spawn Radii Globally (e.g., push mobs into outer turret kill-zones)", "Keep Vanilla Boss Fight Events (Recommended: ON)");
            Assert.Equal((true, 90f, 90f, false), (Global.OverrideGlobalSpawnRadius, Global.GlobalSpawnRadiusMin, Global.GlobalSpawnRadiusMax, Global.KeepVanillaNonRandomEvents));
        }

        [Fact]
        public void RaidAndWaveEditorMakesEditsAndDeletesRaidsAndWaves()
        {
            OpenConsole();
            Click("Raid & Wave Editor", "+ New Raid");
            RaidDefinition made = RaidManager.Database.Raids.Last();
            // The new raid follows the 29 built-in ones, hence the number 30 in its name, and it
            // starts with one Greydwarf wave.
            Assert.Equal(("custom_raid_30", "Greydwarf"), (made.Name, made.Waves.Single().PrefabName));

            GUI.Type("Raid ID", "night_siege");
            GUI.Type("Must Have Key(s)", "a, ,b,");
            Click("Swamp", "+ Add Wave");
            Click("Remove");
            // The typed text stays while it reads as the same keys, so a further key can follow the comma.
            Assert.Contains("[a, ,b,]", GUI.Drawn);
            GUI.Type("Min Lvl", "3");
            Host.Frame(0f);
            // The stored keys drop the blank entries and spaces: "a, ,b," becomes a and b.
            Assert.Equal(("night_siege", "Swamp", "a|b"), (made.Name, string.Join("|", made.Biomes), string.Join("|", made.RequiredKeysAny)));
            Assert.Equal(("Wave_1", 3), (made.Waves.Single().Name, made.Waves.Single().MinLevel));

            Click("Browse...");
            Host.Frame(0f);
            // The prefab browser lists creatures such as Boar but leaves out Player.
            Assert.Contains("Boar", GUI.Drawn);
            Assert.DoesNotContain("Player", GUI.Drawn);
            Click("Neck");
            Assert.Equal("Neck", made.Waves.Single().PrefabName);

            Click("Clone");
            RaidDefinition copy = RaidManager.Database.Raids.Last();
            Assert.Equal("night_siege_copy", copy.Name);
            // Cloning copies the waves too, so editing the clone's waves leaves the source
            // untouched.
            Assert.NotSame(made.Waves[0], copy.Waves[0]);
            Click("Del");
            // Del removes the selected clone, so the raid made above is last again.
            Assert.Same(made, RaidManager.Database.Raids.Last());

            // Of the 30 raids, 29 are removed, and Del then leaves the one that remains.
            RaidManager.Database.Raids.RemoveRange(1, 29);
            Click("Del");
            Assert.Single(RaidManager.Database.Raids);
        }

        [Fact]
        public void PresetsTabEnablesAndDisablesACategory()
        {
            OpenConsole();
            // Disable and Enable act on the chosen category only, here Standard Split; every other
            // raid keeps its Enabled flag.
            Click("Presets & Import", "Disable All");
            Assert.All(RaidManager.Database.Raids, r => Assert.Equal(r.Category != "Standard Split", r.Enabled));
            Click("Enable All");
            Assert.All(RaidManager.Database.Raids, r => Assert.True(r.Enabled));
        }

        [Fact]
        public void OpenConsoleTakesTheInputAndFreesTheCursor()
        {
            var input = new GameObject("_GameMain");
            PlayerController controller = input.AddComponent<PlayerController>();
            GameCamera camera = input.AddComponent<GameCamera>();
            camera.UpdateMouseCapture();
            // Before the console opens, the player controller and the local player take input and
            // the camera locks the cursor.
            Assert.Equal((false, true, true, CursorLockMode.Locked), (TextInput.IsVisible(), controller.TakeInput(), Host.LocalPlayer.TakeInput(), Cursor.lockState));

            OpenConsole();
            camera.UpdateMouseCapture();
            // While the console is open, TextInput reports visible and neither controller nor
            // player takes input. UpdateMouseCapture then unlocks the cursor and shows it.
            Assert.Equal((true, false, false, CursorLockMode.None, true), (TextInput.IsVisible(), controller.TakeInput(), Host.LocalPlayer.TakeInput(), Cursor.lockState, Cursor.visible));
        }
    }
}
