/*
 * Hooks the game's networking, random-event, spawn, character and input code so the raid system
 * can register its network calls, run its own event timing and scheduling, filter and adjust event
 * spawns, and block player input while its window is open. Event start and end hooks report to
 * RaidManager. The per-update event hook ticks elapsed event time before the game's update, then
 * runs network loops and the scheduler after it. The spawn-list prefix raises a shared flag that
 * the effect-area and character patches read, so they act only during an event spawner pass. The
 * UI patches all key off RaidMasterUI.IsOpen.
 */
using System.Collections.Generic;
using HarmonyLib;
using RaidMaster.Core;
using RaidMaster.Models;
using RaidMaster.UI;
using UnityEngine;

namespace RaidMaster.Patches
{
    // ------------------------------------------------------------------------
    // ZNET LIFECYCLE - register RaidMaster RPCs
    // ------------------------------------------------------------------------
    [HarmonyPatch(typeof(ZNet), "Awake")]
    public static class Patch_ZNet_Awake
    {
        private static void Postfix()
        {
            // Registration state is cleared before registering, so each new ZNet instance gets the
            // RPCs registered again instead of being treated as already done.
            RaidNetworkSync.ResetRegistration();
            RaidNetworkSync.RegisterRpcs();
        }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    public static class Patch_ZNet_PeerInfo
    {
        private static void Postfix(ZNet __instance, ZRpc rpc)
        {
            // Only the server pushes raid state to a joining peer; clients leave the handshake
            // unchanged.
            if (!__instance.IsServer())
            {
                return;
            }

            ZNetPeer peer = __instance.GetPeer(rpc);
            // GetPeer can return null when no peer matches this rpc, in which case nothing is
            // synced.
            if (peer != null)
            {
                RaidNetworkSync.SyncPeerOnJoin(peer);
            }
        }
    }

    // ------------------------------------------------------------------------
    // RAND EVENT SYSTEM - custom schedule
    // ------------------------------------------------------------------------
    [HarmonyPatch(typeof(RandEventSystem), "Start")]
    public static class Patch_RandEventSystem_Start
    {
        private static void Postfix()
        {
            RaidManager.ApplyToRandEventSystem();
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "SetRandomEvent")]
    public static class Patch_RandEventSystem_SetRandomEvent
    {
        private static void Postfix(RandomEvent ev)
        {
            if (ev != null)
            {
                // A null event passed to SetRandomEvent means the current event was cleared, so it
                // is reported as a deactivation rather than an activation.
                RaidManager.OnEventActivated(ev.m_name);
            }
            else
            {
                RaidManager.OnEventDeactivated();
            }
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "ResetRandomEvent")]
    public static class Patch_RandEventSystem_ResetRandomEvent
    {
        private static void Postfix()
        {
            RaidManager.OnEventDeactivated();
        }
    }

    [HarmonyPatch(typeof(RandEventSystem), "UpdateRandomEvent")]
    public static class Patch_RandEventSystem_UpdateRandomEvent
    {
        private static void Prefix(RandEventSystem __instance, float dt)
        {
            // Resetting m_eventTimer on every update keeps the game's own event timer at zero; the
            // mod's scheduler runs in the postfix instead.
            __instance.m_eventTimer = 0f;
            RaidManager.TickActiveEventElapsed(dt);
        }

        private static void Postfix(RandEventSystem __instance, float dt)
        {
            RaidNetworkSync.TickNetworkLoops(dt);
            RaidManager.TickServerScheduler(__instance, dt);
        }
    }

    // ------------------------------------------------------------------------
    // PHASED WAVES + SIEGE BREAKER (spawn calculations)
    // ------------------------------------------------------------------------
    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    public static class Patch_SpawnSystem_UpdateSpawnList
    {
        /// <summary>
        /// True only while UpdateSpawnList runs for event spawners; the EffectArea and
        /// Character.Awake patches read it to know they are inside an event spawn pass.
        /// </summary>
        public static bool IsUpdatingEventSpawners { get; private set; }

        private static void Prefix(ref List<SpawnSystem.SpawnData> spawners, bool eventSpawners)
        {
            if (!eventSpawners || spawners == null)
            {
                return;
            }

            // The flag is raised before the event-name check, so it stays set for the whole call
            // even when filtering is skipped; the finalizer lowers it.
            IsUpdatingEventSpawners = true;
            string eventName = RandEventSystem.instance?.GetCurrentRandomEvent()?.m_name ?? "";
            if (string.IsNullOrEmpty(eventName))
            {
                return;
            }
            float elapsed = RaidManager.ActiveEventElapsedSeconds;

            // First pass only checks whether any wave has a time window; if none does, the list is
            // left as it is and no copy is made.
            bool hasConstraints = false;
            for (int i = 0; i < spawners.Count; i++)
            {
                WaveDefinition waveMeta = RaidManager.FindWaveMeta(eventName, spawners[i].m_name);
                if (waveMeta != null)
                {
                    if (waveMeta.StartAfterSeconds > 0f || waveMeta.StopAfterSeconds > 0f)
                    {
                        hasConstraints = true;
                        break;
                    }
                }
            }

            if (!hasConstraints)
            {
                return;
            }

            List<SpawnSystem.SpawnData> filtered = new List<SpawnSystem.SpawnData>(spawners.Count);
            foreach (var spawner in spawners)
            {
                WaveDefinition waveMeta = RaidManager.FindWaveMeta(eventName, spawner.m_name);
                bool eligible = true;

                if (waveMeta != null)
                {
                    // Zero on either bound means no limit on that side, and spawners without wave
                    // data always pass. With StartAfterSeconds 60 and StopAfterSeconds 300:
                    // elapsed 30 is dropped, 60 and 300 pass because the comparisons are strict,
                    // and 301 is dropped.
                    if (waveMeta.StartAfterSeconds > 0f && elapsed < waveMeta.StartAfterSeconds)
                    {
                        eligible = false;
                    }
                    else if (waveMeta.StopAfterSeconds > 0f && elapsed > waveMeta.StopAfterSeconds)
                    {
                        eligible = false;
                    }
                }

                if (eligible)
                {
                    filtered.Add(spawner);
                }
            }

            // Replacing the ref argument makes the game's method iterate the filtered copy rather
            // than the list it was given.
            spawners = filtered;
        }

        /// <summary>
        /// A finalizer runs after the original method even if it throws, so the flag cannot stay
        /// raised into later non-event calls.
        /// </summary>
        private static void Finalizer()
        {
            IsUpdatingEventSpawners = false;
        }
    }

    [HarmonyPatch(typeof(EffectArea), "IsPointInsideArea")]
    public static class Patch_EffectArea_SiegeBreaker
    {
        private static bool Prefix(Vector3 p, EffectArea.Type type, ref EffectArea __result)
        {
            if (!Patch_SpawnSystem_UpdateSpawnList.IsUpdatingEventSpawners)
            {
                return true;
            }

            SiegeBreakerMode mode = RaidManager.Database.Global.SiegeBreaker;
            if (mode == SiegeBreakerMode.Off)
            {
                return true;
            }

            // PlayerBase queries are always candidates for bypass, while NoMonsters queries are
            // only candidates in FullBypass. For example, with a mode other than Off or FullBypass
            // and a NoMonsters-only query, the original method runs unchanged.
            if ((type & EffectArea.Type.PlayerBase) == 0 &&
                !(mode == SiegeBreakerMode.FullBypass && (type & EffectArea.Type.NoMonsters) != 0))
            {
                return true;
            }

            if (!RaidManager.ShouldBypassPlayerBaseAt(p))
            {
                return true;
            }

            // Returning a null area and skipping the original makes the game see no area at this
            // point.
            __result = null;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    public static class Patch_Character_Awake_Telemetry
    {
        private static void Postfix(Character __instance)
        {
            // Only characters whose Awake runs while the flag is set, meaning those created during
            // an event spawner update, are recorded.
            if (!Patch_SpawnSystem_UpdateSpawnList.IsUpdatingEventSpawners)
            {
                return;
            }

            if (__instance == null || __instance.IsPlayer())
            {
                return;
            }

            RaidManager.RecordEventSpawn(__instance.gameObject.name, __instance.transform.position);
        }
    }

    // ------------------------------------------------------------------------
    // UI / INPUT INTERCEPTION
    // ------------------------------------------------------------------------
    [HarmonyPatch(typeof(TextInput), "IsVisible")]
    public static class Patch_TextInput_IsVisible
    {
        private static void Postfix(ref bool __result)
        {
            // While the window is open the game is told a text input is visible, whatever the real
            // result was.
            if (RaidMasterUI.IsOpen)
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    public static class Patch_PlayerController_TakeInput
    {
        private static bool Prefix(ref bool __result)
        {
            if (!RaidMasterUI.IsOpen)
            {
                return true;
            }
            // Skipping the original and returning false means the controller takes no input while
            // the window is open.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    public static class Patch_Player_TakeInput
    {
        private static bool Prefix(ref bool __result)
        {
            if (!RaidMasterUI.IsOpen)
            {
                return true;
            }
            // The same block applied to the Player's own input check.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    public static class Patch_GameCamera_MouseCapture
    {
        private static bool Prefix()
        {
            if (!RaidMasterUI.IsOpen)
            {
                return true;
            }
            // The original is skipped so it cannot capture the mouse, and the cursor is unlocked
            // and shown again on every call while the window is open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            return false;
        }
    }
}
