using System;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

namespace RaidMaster.Example
{
    /// <summary>
    /// Loads the plug-in into a listen-server world, runs it for some simulated minutes and then
    /// prints the admins' console. Arguments: the config folder, then the minutes.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("example-data", "config"));
            float minutes = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 35f;
            // A fixed seed makes every run roll the same raids.
            UnityEngine.Random.InitState(7);

            Host.LoadPlugin();
            Host.BuildWorld(server: true);

            int shown = 0;
            for (int second = 0; second < minutes * 60f; second++)
            {
                int before = Host.Spawner.m_spawned.Count;
                Host.Frame();
                for (int i = before; i < Host.Spawner.m_spawned.Count && shown < 12; i++, shown++)
                {
                    GameObject spawned = Host.Spawner.m_spawned[i];
                    Console.WriteLine($"[{second / 60:D2}:{second % 60:D2}] Spawned {spawned.name} at {spawned.transform.position}");
                }
            }
            Console.WriteLine($"{Host.Spawner.m_spawned.Count} creatures spawned in {minutes} minutes.");

            Input.Press(KeyCode.F9);
            Host.Frame();
            Console.WriteLine();
            Console.WriteLine(string.Join(Environment.NewLine, GUI.Drawn));
        }
    }
}
