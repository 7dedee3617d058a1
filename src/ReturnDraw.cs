/*
 * Each frame, callers call Begin with a draw budget, then Add for each mesh render, then Flush.
 * Add either appends the pose to a batch whose key holds every render setting, or draws at once
 * through Scalar when instancing is off, a batch cannot open or the budget is spent. Flush issues
 * each open batch and tallies draws and copies. A batch that throws marks its material
 * unsupported, so later Adds of that material go through Scalar. The pool, the unsupported set and
 * the device latch persist across frames until Reset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace InstaPort;

// Groups same-frame mesh renders that share their render parameters into
// instanced draws, within a per-frame draw budget and vertex budget.
internal static class ReturnDrawQueue
{
	/// <summary>
	/// Equality compares all twelve fields, but the hash mixes only mesh, material, sub and layer,
	/// so keys differing only in other settings share a bucket yet stay separate entries.
	/// </summary>
	private struct Key : IEquatable<Key>
	{
		internal int mesh;
		internal int material;
		internal int sub;
		internal int layer;
		internal int priority;
		internal int light;
		internal int reflection;
		internal uint mask;
		internal bool shadows;
		internal int casting;
		internal int motion;
		internal int camera;

		public bool Equals(Key k)
		{
			return mesh == k.mesh && material == k.material && sub == k.sub && layer == k.layer && priority == k.priority && light == k.light && reflection == k.reflection && mask == k.mask && shadows == k.shadows && casting == k.casting && motion == k.motion && camera == k.camera;
		}

		public override int GetHashCode()
		{
			return (mesh * 397 ^ material) * 31 ^ sub ^ layer << 24;
		}
	}

	private sealed class Batch
	{
		internal Mesh mesh;
		internal int sub;
		internal int count;
		internal RenderParams args;
		internal readonly Matrix4x4[] poses = new Matrix4x4[64];
	}

	/// <summary>
	/// Slots are reused across frames; used counts the slots opened since Begin.
	/// </summary>
	private static readonly Batch[] pool = new Batch[48];
	private static readonly Dictionary<Key, int> open = new Dictionary<Key, int>(48);
	private static readonly HashSet<int> unsupported = new HashSet<int>();
	private static int used;
	private static int limit;
	/// <summary>
	/// planned counts opened batches plus scalar draws against limit; points counts poses queued or
	/// drawn.
	/// </summary>
	private static int planned;
	private static int points;
	private static int vertexBudget;
	private static bool deviceFailed;
	internal static int Draws { get; private set; }
	internal static int Copies { get; private set; }

	internal static void Begin(int budget)
	{
		open.Clear();
		planned = used = points = 0;
		// For budget 10, Full trips after 120 poses or 36000 vertices, whichever comes first.
		vertexBudget = budget * 3600;
		limit = budget;
		Copies = Draws = 0;
	}

	internal static bool Full => points >= limit * 12 || vertexBudget <= 0;

	internal static void Add(RenderParams args, Mesh mesh, int sub, Matrix4x4 matrix)
	{
		if (Full)
			return;
		int material = args.material.GetInstanceID();
		if (deviceFailed || !SystemInfo.supportsInstancing || !args.material.enableInstancing || args.matProps != null || unsupported.Contains(material))
		{
			Scalar(args, mesh, sub, matrix);
			return;
		}
		Key key = new Key
		{
			mesh = mesh.GetInstanceID(),
			material = material,
			sub = sub,
			layer = args.layer,
			priority = args.rendererPriority,
			mask = args.renderingLayerMask,
			light = (int)args.lightProbeUsage,
			reflection = (int)args.reflectionProbeUsage,
			shadows = args.receiveShadows,
			casting = (int)args.shadowCastingMode,
			motion = (int)args.motionVectorMode,
			camera = args.camera != null ? args.camera.GetInstanceID() : 0
		};
		// A key whose batch already holds 64 poses gets a fresh slot, and open is repointed so
		// later poses fill the newest batch.
		if (!open.TryGetValue(key, out int i) || pool[i].count == 64)
		{
			// Once planned reaches limit, Scalar also returns early, so the pose is dropped rather
			// than drawn.
			if (used == pool.Length || planned >= limit)
			{
				Scalar(args, mesh, sub, matrix);
				return;
			}
			i = used++;
			planned++;
			open[key] = i;
			// Slots are allocated lazily, so a pool cleared by Reset rebuilds its batches on
			// demand.
			Batch b = pool[i] ??= new Batch();
			b.count = 0;
			b.mesh = mesh;
			b.sub = sub;
			b.args = args;
		}
		Batch batch = pool[i];
		batch.poses[batch.count++] = matrix;
		// The batch bounds grow to enclose every added pose, so culling treats the instanced draw
		// as a whole.
		Bounds bounds = batch.args.worldBounds;
		bounds.Encapsulate(args.worldBounds);
		batch.args.worldBounds = bounds;
		points++;
		vertexBudget -= mesh.vertexCount;
	}

	private static void Scalar(RenderParams args, Mesh mesh, int sub, Matrix4x4 matrix)
	{
		if (planned >= limit)
			return;
		Graphics.RenderMesh(in args, mesh, sub, matrix);
		planned++;
		Draws++;
		Copies++;
		points++;
		vertexBudget -= mesh.vertexCount;
	}

	internal static void Flush()
	{
		// Up to 64 poses on one mesh in one call.  A batch the device
		// refuses records its material as unsupported (the whole device
		// once 256 materials are recorded), and falls back to per-pose
		// calls inside the remaining draw budget.
		for (int i = 0; i < used; i++)
		{
			Batch batch = pool[i];
			RenderParams args = batch.args;
			try
			{
				if (batch.count == 1)
					Graphics.RenderMesh(in args, batch.mesh, batch.sub, batch.poses[0]);
				else
					Graphics.RenderMeshInstanced(in args, batch.mesh, batch.sub, batch.poses, batch.count);
				Draws++;
				Copies += batch.count;
			}
			catch (Exception e) when (e is InvalidOperationException or ArgumentException or NotSupportedException or UnityException)
			{
				if (unsupported.Count < 256)
					unsupported.Add(args.material.GetInstanceID());
				else
					deviceFailed = true;
				// This keeps one draw in reserve for each later batch: with limit 10, used 4 and i
				// 1, fallback stops once Draws reaches 8.
				for (int k = 0; k < batch.count && Draws < limit - (used - i - 1); k++)
				{
					Graphics.RenderMesh(in args, batch.mesh, batch.sub, batch.poses[k]);
					Draws++;
					Copies++;
				}
			}
			finally
			{
				// Only references are released; stale poses stay in the array and are overwritten
				// after count resets when the slot reopens.
				batch.mesh = null;
				batch.args = default;
			}
		}
	}

	// Tables clear and the device-failure latch returns to its initial
	// state.
	internal static void Reset()
	{
		Array.Clear(pool, 0, pool.Length);
		open.Clear();
		unsupported.Clear();
		deviceFailed = false;
		Copies = Draws = used = 0;
	}
}
