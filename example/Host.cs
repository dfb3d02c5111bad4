using System.Linq;
using RaidMaster.Models;
using UnityEngine;

namespace RaidMaster.Example
{
    /// <summary>
    /// The host's part, which the mod loader and the game play around the plug-in: loading it,
    /// building a world and running its frames. The example and the tests share it.
    /// </summary>
    public static class Host
    {
        public static GameObject PluginObject { get; private set; }
        public static SpawnSystem Spawner { get; private set; }
        public static Player LocalPlayer { get; private set; }
        public static EffectArea Ward { get; private set; }

        /// <summary>As the mod loader does: a GameObject with the plug-in added, so that its Awake runs.</summary>
        public static GameObject LoadPlugin()
        {
            PluginObject = new GameObject("BepInEx_Manager");
            PluginObject.AddComponent<Plugin>();
            return PluginObject;
        }

        /// <summary>
        /// As the game does when a world starts: the network, the scene's prefabs (a creature for
        /// each prefab of the built-in raids, and the player), the world's generators, the event
        /// system with a boss event and a random event of its own, and a local player, an admin
        /// with a base, standing in a player-base ward.
        /// </summary>
        public static void BuildWorld(bool server)
        {
            EffectArea.m_allAreas.Clear();
            Physics.ClearBoxes();

            ZNet.s_startAsServer = server;
            var world = new GameObject("_GameMain");
            world.AddComponent<ZNet>();
            ZNetScene scene = world.AddComponent<ZNetScene>();
            foreach (string prefabName in DefaultRaidPresets.BuildDefaultDatabase().Raids.SelectMany(r => r.Waves).Select(w => w.PrefabName).Distinct())
            {
                var creature = new GameObject(prefabName);
                creature.AddComponent<Character>();
                scene.m_prefabs.Add(creature);
            }
            var playerPrefab = new GameObject("Player");
            playerPrefab.AddComponent<Player>();
            scene.m_prefabs.Add(playerPrefab);

            WorldGenerator.instance = new WorldGenerator();
            ZoneSystem.instance = new ZoneSystem();

            RandEventSystem events = world.AddComponent<RandEventSystem>();
            events.m_events.Add(new RandomEvent { m_name = "boss_summoned", m_random = false });
            events.m_events.Add(new RandomEvent { m_name = "wild_pack" });
            world.SendMessage("Start");
            Spawner = world.AddComponent<SpawnSystem>();

            Vector3 home = new Vector3(120f, 32f, -45f);
            LocalPlayer = Object.Instantiate(playerPrefab, home, Quaternion.identity).GetComponent<Player>();
            LocalPlayer.m_playerName = "Ragnhild";
            LocalPlayer.m_currentBiome = Heightmap.Biome.Meadows;
            LocalPlayer.m_baseValue = 5;
            Player.m_localPlayer = LocalPlayer;

            var wardObject = new GameObject("guard_stone");
            wardObject.transform.position = home;
            Ward = wardObject.AddComponent<EffectArea>();
            Ward.m_radius = 30f;
            Ward.m_type = EffectArea.Type.PlayerBase;
        }

        /// <summary>One frame of the game loop, dt seconds long.</summary>
        public static void Frame(float dt = 1f)
        {
            Time.unscaledDeltaTime = dt;
            RandEventSystem.instance.UpdateRandomEvent(dt);
            RandomEvent running = RandEventSystem.instance.GetCurrentRandomEvent();
            if (running != null)
            {
                Spawner.UpdateSpawnList(running.m_spawn, true);
            }

            GUI.Drawn.Clear();
            PluginObject.SendMessage("Update");
            PluginObject.SendMessage("OnGUI");
            GUI.EndFrame();
            Input.EndFrame();
        }
    }
}
