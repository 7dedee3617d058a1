// Stand-in for the Unity engine (UnityEngine: the frame, Time, Application, settings, scenes, PlayerLoop), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    // The engine's frame: Time advances, the PlayerLoop runs (its engine systems call the MonoBehaviours), then Destroy finishes.
    public static class EngineLoop
    {
        internal static readonly List<Object> destroyQueue = new List<Object>();

        // The game's loaded assets: the folder's children are prefab assets, never awake and not in the scene.
        public static GameObject AssetFolder(string name)
        {
            var folder = new GameObject(name) { assetFolder = true };
            folder.SetActive(false);
            return folder;
        }

        // The frame's wall time is the profiler's main thread time.
        public static void RunFrame(float deltaTime)
        {
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            Time.Advance(deltaTime);
            UnityEngine.LowLevel.PlayerLoop.Run(UnityEngine.LowLevel.PlayerLoop.GetCurrentPlayerLoop());
            while (destroyQueue.Count > 0)
            {
                Object[] batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object obj in batch) Lifecycle.DestroyNow(obj);
            }
            Unity.Profiling.FrameStats.Current[Unity.Profiling.FrameStats.MainThread] = System.Diagnostics.Stopwatch.GetElapsedTime(start).Ticks * 100;
            Unity.Profiling.FrameStats.EndFrame();
        }

        static MonoBehaviour[] Live()
        {
            Lifecycle.behaviours.RemoveAll(b => b.destroyed);
            return Lifecycle.behaviours.ToArray();
        }

        static void Starts()
        {
            foreach (MonoBehaviour b in Live())
                if (!b.destroyed && b.enableCalled && !b.started) { b.started = true; Lifecycle.Send(b, "Start"); }
        }

        static void Send(string message)
        {
            foreach (MonoBehaviour b in Live())
                if (!b.destroyed && b.enableCalled && b.started) Lifecycle.Send(b, message);
        }

        internal static void FixedUpdates()
        {
            Starts();
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                try { Send("FixedUpdate"); Physics.Triggers(); }
                finally { Time.inFixedTimeStep = false; }
            }
        }

        internal static void Updates() { Starts(); Send("Update"); }
        internal static void LateUpdates() { Send("LateUpdate"); }
    }

    public static class Time
    {
        static long frameTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        static float realtime;
        /// <summary>
        /// The cap on deltaTime is a fixed third of a second here, while Unity exposes it as
        /// Time.maximumDeltaTime, which scripts can change.
        /// </summary>
        const float maximumDeltaTime = 1f / 3f;
        static float deltaTimeValue, timeValue;
        internal static float fixedTime;
        internal static bool inFixedTimeStep;

        public static float time { get { return inFixedTimeStep ? fixedTime : timeValue; } }
        public static float deltaTime { get { return inFixedTimeStep ? fixedDeltaTime : deltaTimeValue; } }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        // The frames' clock plus the wall time spent in the current frame, never going back.
        public static float realtimeSinceStartup { get { return realtime = Math.Max(realtime, unscaledTime + (float)System.Diagnostics.Stopwatch.GetElapsedTime(frameTimestamp).TotalSeconds); } }
        public static int frameCount { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float delta)
        {
            frameCount++;
            frameTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
            unscaledDeltaTime = delta;
            unscaledTime += delta;
            deltaTimeValue = Math.Min(delta, maximumDeltaTime) * timeScale;
            timeValue += deltaTimeValue;
        }
    }

    public static class Application
    {
        /// <summary>
        /// Focus and batch mode are fixed at true and false here, while Unity reports the player's
        /// real focus and whether it was started with -batchmode.
        /// </summary>
        public static bool isFocused { get { return true; } }
        public static bool isBatchMode { get { return false; } }
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.Normal;
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        /// <summary>
        /// Warnings and errors go to the console just like Log, with no severity mark, unlike
        /// Unity, which logs each at its own level.
        /// </summary>
        public static void LogWarning(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.WriteLine(message); }
        public static void LogException(Exception exception) { Console.WriteLine(exception); }
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.High;
    }

    public enum ShadowResolution { Low = 0, Medium = 1, High = 2, VeryHigh = 3 }

    public static class SystemInfo
    {
        /// <summary>
        /// Instancing support, the Vulkan device type and support for any render texture format are
        /// fixed answers here, while Unity queries the graphics device.
        /// </summary>
        public static bool supportsInstancing { get { return true; } }
        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType { get { return UnityEngine.Rendering.GraphicsDeviceType.Vulkan; } }
        public static string graphicsDeviceName { get { return "Stand-in renderer (draws nothing)"; } }
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) { return true; }
        public static string processorType { get; } = Processor();

        static string Processor()
        {
            try
            {
                foreach (string line in File.ReadLines("/proc/cpuinfo"))
                    if (line.StartsWith("model name")) return line.Substring(line.IndexOf(':') + 1).Trim();
            }
            catch (Exception) { }
            return RuntimeInformation.ProcessArchitecture.ToString();
        }
    }

    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>
        /// There is one fixed active scene with handle 1, while Unity's active scene and its handle
        /// depend on which scenes are loaded.
        /// </summary>
        static readonly Scene active = new Scene(1);
        public static Scene GetActiveScene() { return active; }
    }

    public struct Scene
    {
        internal Scene(int handle) { this.handle = handle; }
        public int handle { get; }
    }
}

namespace UnityEngine.LowLevel
{
    public static class PlayerLoop
    {
        /// <summary>
        /// The default loop has five phases with one system each, whereas Unity's default player
        /// loop has many more systems in each phase.
        /// </summary>
        static PlayerLoopSystem current = new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                Phase(typeof(UnityEngine.PlayerLoop.EarlyUpdate), typeof(UnityEngine.PlayerLoop.EarlyUpdate.UpdateAsyncInstantiate), AsyncInstantiateOperation.IntegratePending),
                Phase(typeof(UnityEngine.PlayerLoop.FixedUpdate), typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate), EngineLoop.FixedUpdates),
                Phase(typeof(UnityEngine.PlayerLoop.Update), typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate), EngineLoop.Updates),
                Phase(typeof(UnityEngine.PlayerLoop.PreLateUpdate), typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate), EngineLoop.LateUpdates),
                Phase(typeof(UnityEngine.PlayerLoop.PostLateUpdate), typeof(UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering), Camera.RenderEnabled)
            }
        };

        static PlayerLoopSystem Phase(Type phase, Type system, PlayerLoopSystem.UpdateFunction work)
        {
            return new PlayerLoopSystem { type = phase, subSystemList = new[] { new PlayerLoopSystem { type = system, updateDelegate = work } } };
        }

        public static PlayerLoopSystem GetCurrentPlayerLoop() { return Copy(current); }
        public static void SetPlayerLoop(PlayerLoopSystem loop) { current = Copy(loop); }

        static PlayerLoopSystem Copy(PlayerLoopSystem system)
        {
            if (system.subSystemList != null) system.subSystemList = Array.ConvertAll(system.subSystemList, Copy);
            return system;
        }

        internal static void Run(PlayerLoopSystem system)
        {
            if (system.updateDelegate != null)
            {
                try { system.updateDelegate(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (system.subSystemList != null) foreach (PlayerLoopSystem sub in system.subSystemList) Run(sub);
        }
    }

    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct EarlyUpdate { public struct UpdateAsyncInstantiate { } }
    public struct FixedUpdate { public struct ScriptRunBehaviourFixedUpdate { } }
    public struct Update { public struct ScriptRunBehaviourUpdate { } }
    public struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } }
    public struct PostLateUpdate { public struct FinishFrameRendering { } }
}
