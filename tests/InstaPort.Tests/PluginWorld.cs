using System;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

namespace InstaPort.Tests
{
    // Loads the plug-in as the start does (examples/Host): the BepInEx_Manager with Plugin, then the start's world,
    // then the game spawns the local player. Settings are written to the config file first, as a user would; the console log is captured.
    internal sealed class PluginWorld : IDisposable
    {
        /// <summary>
        /// The path is relative to the working directory and named by Plugin.Id.
        /// </summary>
        static readonly string ConfigPath = Path.GetFullPath(Path.Combine("BepInEx", "config", Plugin.Id + ".cfg"));
        readonly StringWriter log = new StringWriter();
        readonly TextWriter console = Console.Out;
        public readonly Program.World World;
        public readonly Plugin Plugin;

        public PluginWorld(params (string section, string key, string value)[] settings) : this(null, true, settings) { }

        // setup runs after the start's world is built and before the first frame (extra portals, peers, other plug-ins, the spawn point …).
        public PluginWorld(Action<Program.World> setup, params (string section, string key, string value)[] settings) : this(setup, true, settings) { }

        // With spawn false, the game's first spawn happens in the test's own frames.
        public PluginWorld(Action<Program.World> setup, bool spawn, params (string section, string key, string value)[] settings)
        {
            // Removing the previous test's file lets a test without settings see defaults.
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            if (settings.Length > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                var lines = new List<string>();
                foreach (var s in settings) lines.AddRange(new[] { "[" + s.section + "]", s.key + " = " + s.value });
                File.WriteAllLines(ConfigPath, lines);
            }
            // Capturing starts before loading, so messages from the load land in Log.
            Console.SetOut(log);
            Plugin = Program.LoadPlugin();
            World = Program.BuildWorld();
            // setup runs before the spawn, so a changed spawn point or prefab takes effect.
            setup?.Invoke(World);
            if (spawn) Program.Spawn(World);
        }

        public string Log => log.ToString();

        public int Walk(Vector3 velocity, int frames, int wait = 0) => Program.Walk(World, velocity, frames, wait);

        public void Frames(int count) { for (int i = 0; i < count; i++) EngineLoop.RunFrame(Program.Step); }

        public void Dispose()
        {
            // Destroying only root objects takes their children with them. The frame after it lets
            // the destruction happen.
            foreach (GameObject go in Lifecycle.gameObjects.ToArray()) if (go && go.transform.parent == null) UnityEngine.Object.Destroy(go);
            EngineLoop.RunFrame(Program.Step);
            // The world's terrain worker ends with it; the next world starts its own.
            FieldInfo builder = typeof(HeightmapBuilder).GetField("m_instance", BindingFlags.NonPublic | BindingFlags.Static);
            // The running worker is told to stop and the instance cleared, or the next world would
            // reuse it.
            if (builder.GetValue(null) is HeightmapBuilder running) typeof(HeightmapBuilder).GetField("m_stop", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(running, true);
            builder.SetValue(null, null);
            // Clearing the loaded plug-in list lets the next world load Plugin again.
            Chainloader.PluginInfos.Clear();
            Console.SetOut(console);
        }
    }
}
