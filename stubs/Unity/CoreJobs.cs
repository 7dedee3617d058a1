// Stand-in for the Unity engine (async instantiation, jobs, native collections, profiler recorders), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using Unity.Jobs;
using Unity.Profiling;

namespace UnityEngine
{
    // InstantiateAsync is integrated in the PlayerLoop's UpdateAsyncInstantiate system, within the integration time budget
    // (at least one operation per frame).
    public abstract class AsyncInstantiateOperation
    {
        internal static readonly List<AsyncInstantiateOperation> pending = new List<AsyncInstantiateOperation>();
        static float integrationTimeMs = 2f;
        Action<AsyncInstantiateOperation> completedHandlers;

        public static float GetIntegrationTimeMS() { return integrationTimeMs; }
        public static void SetIntegrationTimeMS(float integrationTimeMS) { integrationTimeMs = Math.Max(0f, integrationTimeMS); }

        public bool isDone { get; private set; }
        public event Action<AsyncInstantiateOperation> completed
        {
            add { if (isDone) value?.Invoke(this); else completedHandlers += value; }
            remove { completedHandlers -= value; }
        }

        public void Cancel()
        {
            if (isDone) return;
            pending.Remove(this);
            isDone = true;
        }

        internal abstract void Integrate();

        internal static void IntegratePending()
        {
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            while (pending.Count > 0)
            {
                AsyncInstantiateOperation operation = pending[0];
                pending.RemoveAt(0);
                operation.Integrate();
                operation.isDone = true;
                Action<AsyncInstantiateOperation> handlers = operation.completedHandlers;
                operation.completedHandlers = null;
                try { handlers?.Invoke(operation); }
                catch (Exception e) { Debug.LogException(e); }
                if (System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds >= integrationTimeMs) break;
            }
        }
    }

    public sealed class AsyncInstantiateOperation<T> : AsyncInstantiateOperation
    {
        readonly Func<T> create;
        internal AsyncInstantiateOperation(Func<T> create) { this.create = create; }

        public T[] Result { get; private set; }

        internal override void Integrate()
        {
            try { Result = new[] { create() }; }
            catch (ArgumentException) { Result = Array.Empty<T>(); }
        }
    }
}

namespace UnityEngine.Jobs
{
    public struct TransformAccess
    {
        readonly Transform transform;
        internal TransformAccess(Transform transform) { this.transform = transform; }
        public bool isValid { get { return (object)transform != null && !transform.destroyed; } }
        public Vector3 position { get { return transform.position; } }
    }

    public struct TransformAccessArray
    {
        List<Transform> transforms;
        public TransformAccessArray(int capacity) { transforms = new List<Transform>(capacity); }
        public bool isCreated { get { return transforms != null; } }
        internal int length { get { return transforms.Count; } }
        internal Transform this[int index] { get { return transforms[index]; } }
        public void Add(Transform transform) { transforms.Add(transform); }
        public void RemoveAtSwapBack(int index)
        {
            int last = transforms.Count - 1;
            transforms[index] = transforms[last];
            transforms.RemoveAt(last);
        }
        public void Dispose() { transforms = null; }
    }

    public interface IJobParallelForTransform
    {
        void Execute(int index, TransformAccess transform);
    }

    // A job runs synchronously when it is scheduled.
    public static class IJobParallelForTransformExtensions
    {
        /// <summary>
        /// batchSize is ignored and an empty handle is returned here, unlike Unity, which splits
        /// the indices into batches of that size for worker threads and returns a handle to wait
        /// on.
        /// </summary>
        public static JobHandle ScheduleReadOnly<T>(this T jobData, TransformAccessArray transforms, int batchSize) where T : struct, IJobParallelForTransform
        {
            for (int i = 0; i < transforms.length; i++) jobData.Execute(i, new TransformAccess(transforms[i]));
            return default;
        }
    }
}

namespace Unity.Jobs
{
    public struct JobHandle
    {
        /// <summary>
        /// Complete does nothing in this stub, since scheduling already ran the job; in Unity it
        /// blocks until the job and its dependencies have finished.
        /// </summary>
        public void Complete() { }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] items;
        /// <summary>
        /// The allocator is ignored and the items live in a managed array, unlike Unity, which
        /// allocates unmanaged memory with that allocator.
        /// </summary>
        public NativeArray(int length, Allocator allocator)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            items = new T[length];
        }
        public bool IsCreated { get { return items != null; } }
        public int Length { get { return items == null ? 0 : items.Length; } }
        public T this[int index] { get { return items[index]; } set { items[index] = value; } }
        public void Dispose()
        {
            if (items == null) throw new ObjectDisposedException("The NativeArray has been deallocated.");
            items = null;
        }
    }

    public enum Allocator { Persistent = 4 }
    [AttributeUsage(AttributeTargets.Field)] public sealed class ReadOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class WriteOnlyAttribute : Attribute { }
}

namespace Unity.Profiling
{
    // A recorder of one of the engine's per-frame figures: once started it holds the last finished frame's value.
    public struct ProfilerRecorder : IDisposable
    {
        readonly int stat, capacity;
        long startedAt;

        /// <summary>
        /// The options are ignored here, so LastValue always reads the last finished frame's sum,
        /// whereas Unity honours flags such as SumAllSamplesInFrame.
        /// </summary>
        public ProfilerRecorder(Unity.Profiling.LowLevel.Unsafe.ProfilerRecorderHandle statHandle, int capacity, ProfilerRecorderOptions options)
        {
            stat = statHandle.index; this.capacity = capacity; startedAt = 0;
        }
        public bool Valid { get { return stat > 0; } }
        public int Count { get { return stat > 0 && startedAt > 0 ? (int)Math.Min(capacity, FrameStats.Frames + 1 - startedAt) : 0; } }
        public long LastValue { get { return Count > 0 ? FrameStats.Last[stat - 1] : 0; } }
        public void Start() { if (startedAt == 0) startedAt = FrameStats.Frames + 1; }
        public void Dispose() { }
    }

    [Flags]
    public enum ProfilerRecorderOptions { None = 0, WrapAroundWhenCapacityReached = 1 << 3, SumAllSamplesInFrame = 1 << 4 }
    public enum ProfilerMarkerDataUnit { Undefined = 0, TimeNanoseconds = 1, Count = 3 }

    // What the engine measures in each frame (EngineLoop.RunFrame, Camera.Render, Graphics): the running frame's sums,
    // which become the last frame's values when the frame ends.
    internal static class FrameStats
    {
        internal const int MainThread = 0, CameraRender = 1, DrawCalls = 2;
        internal static readonly string[] Names = { "Main Thread", "Camera.Render", "Draw Calls Count" };
        internal static readonly ProfilerMarkerDataUnit[] Units = { ProfilerMarkerDataUnit.TimeNanoseconds, ProfilerMarkerDataUnit.TimeNanoseconds, ProfilerMarkerDataUnit.Count };
        internal static readonly long[] Current = new long[3], Last = new long[3];
        internal static long Frames;

        internal static void EndFrame()
        {
            Array.Copy(Current, Last, Current.Length);
            Array.Clear(Current);
            Frames++;
        }
    }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    public struct ProfilerRecorderHandle
    {
        internal int index;

        /// <summary>
        /// Only the three figures named in FrameStats are listed, with indices 1 to 3, while Unity
        /// lists every stat its profiler offers.
        /// </summary>
        public static void GetAvailable(List<ProfilerRecorderHandle> outRecorderHandleList)
        {
            outRecorderHandleList.Clear();
            for (int i = 1; i <= FrameStats.Names.Length; i++) outRecorderHandleList.Add(new ProfilerRecorderHandle { index = i });
        }
        public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle)
        {
            return handle.index > 0 ? new ProfilerRecorderDescription(FrameStats.Names[handle.index - 1], FrameStats.Units[handle.index - 1]) : default;
        }
    }

    public struct ProfilerRecorderDescription
    {
        internal ProfilerRecorderDescription(string name, ProfilerMarkerDataUnit unit) { Name = name; UnitType = unit; }
        public string Name { get; }
        public ProfilerMarkerDataUnit UnitType { get; }
    }
}
