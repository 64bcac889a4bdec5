// Stand-in for the game with BepInEx inside it: loads the sample world, then the plug-ins as
// BepInEx does, runs frames about 30 times a second until Ctrl+C or the end of standard input,
// and destroys the plug-ins at exit.
using System;
using System.Threading;
using AchievementTracker;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static void Main()
        {
            SampleWorld.Load();
            GameObject manager = LoadPlugins(typeof(SampleMod), typeof(HostPlugin));
            ManualResetEventSlim stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
            while (!stop.Wait(33)) MonoBehaviour.RunFrame();
            UnityEngine.Object.Destroy(manager);
        }

        /// <summary>
        /// BepInEx's part: each plug-in's PluginInfo, with its DLL's location, goes into
        /// Chainloader.PluginInfos, then the plug-in becomes a component of the manager object,
        /// which runs its Awake.
        /// </summary>
        public static GameObject LoadPlugins(params Type[] plugins)
        {
            GameObject manager = new GameObject("BepInEx_Manager");
            foreach (Type t in plugins)
            {
                BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = t.Assembly.Location };
                manager.AddComponent(t);
            }
            return manager;
        }
    }
}
