using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using RaidMaster.Core;
using RaidMaster.Example;
using RaidMaster.Models;
using RaidMaster.UI;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaidMaster.Tests
{
    /// <summary>
    /// The plug-in keeps static state and patches once, so all tests share one loaded plug-in and
    /// each starts from a new listen-server world with the built-in raids and no cooldown.
    /// </summary>
    public abstract class PluginTest
    {
        static PluginTest()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "raidmaster-tests-" + Environment.ProcessId);
            Host.LoadPlugin();
        }

        protected PluginTest()
        {
            UnityEngine.Random.InitState(1);
            RandEventSystem.instance?.ResetRandomEvent();
            foreach (string file in Directory.GetFiles(Plugin.ImportDir))
            {
                File.Delete(file);
            }
            Plugin.UiScale.Value = 1.25f;
            Host.BuildWorld(server: true);
            RaidManager.ResetToDefaults();
            // One long paused frame runs out any cooldown that an earlier test left.
            Global.AutoRaidsPaused = true;
            if (RaidMasterUI.IsOpen)
            {
                Input.Press(KeyCode.Escape);
            }
            Host.Frame(100000f);
            Global.AutoRaidsPaused = false;
            ZRoutedRpc.instance.m_sent.Clear();
        }

        protected static GlobalRaidSettings Global => RaidManager.Database.Global;
        protected static RandomEvent Running => RandEventSystem.instance.GetActiveEvent();

        protected static RaidDefinition Raid(string name) => RaidManager.Database.Raids.First(r => r.Name == name);

        protected static void Frames(int count, float dt = 1f)
        {
            for (int i = 0; i < count; i++)
            {
                Host.Frame(dt);
            }
        }

        /// <summary>Frames until an event runs; the frame count, or -1 when none ran within max.</summary>
        protected static int FramesUntilEvent(int max)
        {
            for (int i = 1; i <= max; i++)
            {
                Host.Frame();
                if (RandEventSystem.HaveActiveEvent())
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>One console frame with these clicks queued.</summary>
        protected static void Click(params string[] texts)
        {
            foreach (string text in texts)
            {
                GUI.Click(text);
            }
            Host.Frame(0f);
        }

        protected static void OpenConsole()
        {
            if (!RaidMasterUI.IsOpen)
            {
                Input.Press(KeyCode.F9);
                Host.Frame(0f);
            }
        }

        protected static void OnlyRandom(params string[] names)
        {
            foreach (RaidDefinition raid in RaidManager.Database.Raids)
            {
                raid.Random = names.Contains(raid.Name);
            }
        }

        protected static string CaptureLog(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        /// <summary>A peer joins the server: its info arrives and the game marks it ready.</summary>
        protected static ZNetPeer Join(long uid, string name, bool admin, Vector3 position = default)
        {
            var peer = new ZNetPeer { m_uid = uid, m_playerName = name, m_refPos = position, m_socket = new ZSocket { m_hostName = "steam_" + uid } };
            ZNet.instance.m_peers.Add(peer);
            if (admin)
            {
                ZNet.instance.m_adminList.Add(peer.m_socket.GetHostName());
            }
            ZNet.instance.RPC_PeerInfo(peer.m_rpc);
            return peer;
        }

        protected static List<ZRoutedRpc.RoutedCall> Sent(string method)
        {
            return ZRoutedRpc.instance.m_sent.Where(c => c.m_method == "RaidMaster_" + method).ToList();
        }

        /// <summary>A client world whose server has confirmed this player as an admin or not.</summary>
        protected static void BecomeClient(bool admin)
        {
            Host.BuildWorld(server: false);
            ZRoutedRpc.instance.Deliver(ZRoutedRpc.ServerPeerID, "RaidMaster_AdminStatus", admin);
        }

        protected static RaidDatabase SavedDatabase()
        {
            return JsonUtility.FromJson<RaidDatabase>(File.ReadAllText(Plugin.RaidsJsonPath));
        }
    }
}
