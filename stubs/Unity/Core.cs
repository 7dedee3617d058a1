// Stand-in for the Unity engine (UnityEngine), written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object { }
    public sealed class GameObject : Object { }
    public class Component : Object { }
    public class Transform : Component { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public static class Time { }
    public static class Application { }
    public static class Debug { }
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }
    public class UnityException : Exception { }
    public interface ISerializationCallbackReceiver { }
    public class AsyncInstantiateOperation<T> { }
    public static class QualitySettings { }
    public static class SystemInfo { }
    public enum RuntimePlatform { }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
    public struct Scene { }
}

namespace UnityEngine.LowLevel
{
    public static class PlayerLoop { }
    public struct PlayerLoopSystem { }
}

namespace UnityEngine.Jobs
{
    public struct TransformAccess { }
    public struct TransformAccessArray { }
    public interface IJobParallelForTransform { }
}

namespace Unity.Jobs
{
    public struct JobHandle { }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct { }
    public enum Allocator { Persistent = 4 }
    public sealed class ReadOnlyAttribute : Attribute { }
    public sealed class WriteOnlyAttribute : Attribute { }
}

namespace Unity.Profiling
{
    public struct ProfilerRecorder { }
    public enum ProfilerRecorderOptions { }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    public struct ProfilerRecorderHandle { }
}
