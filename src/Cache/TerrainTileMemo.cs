/*
 * Caches heightmap build data for tiles near the local player's zone or near the portal client's
 * target sector, on the thread that called Enable. Tick refreshes those zones, resets the cache
 * when the scene or world generator changes, and reports counters every ten seconds. ReadSync,
 * Stored and Ready follow Harmony's __result/__state convention. ReadSync returns a copy of a
 * cached tile, or marks a miss so that Stored caches the freshly built result. Ready reports
 * cached tiles as ready. The cache holds at most MaxTiles tiles and MaxSamples samples and evicts
 * the least recently used tile first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine;
using static UnityEngine.Object;

namespace InstaPort {
  internal static class TerrainTileMemo {
    /// <summary>
    /// Each tile costs (width+1)² samples, e.g. width 64 costs 4225.
    /// </summary>
    internal const int MaxTiles = 18, MaxSamples = 100000;
    private static WorldGenerator world;
    private static HeightmapBuilder builder;
    private static ZNetScene scene;
    private static bool enabled, hasLocal, hasTarget;
    private static Vector2s local, target;
    /// <summary>
    /// main is the thread id captured by Enable, and the unsynchronised dictionary is touched only
    /// from that thread.
    /// </summary>
    private static int main, total, hits, readyHits, stores;
    /// <summary>
    /// stamp increases with each store or hit and orders tiles for eviction.
    /// </summary>
    private static long stamp;
    private static float report;
    internal static void Enable() {
      main = Thread.CurrentThread.ManagedThreadId;
      enabled = true;
    }
    internal static void Stop() {
      enabled = false;
      Reset();
    }
    internal static void Reset() {
      tiles.Clear();
      world = null;
      builder = null;
      scene = null;
      stores = readyHits = hits = total = 0;
      stamp = 0;
      report = 0;
      hasTarget = hasLocal = false;
    }
    internal static void Tick(PortalClient client) {
      if (!enabled) return;
      var current = ZNetScene.instance;
      var gen = WorldGenerator.instance;
      var player = Player.m_localPlayer;
      // Clears the cache once when the feature is off or the scene, generator or player is
      // missing; the condition avoids resetting on every tick.
      if (!Plugin.TerrainMemo.Value || current == null || gen == null || player == null) {
        if (world != null || hasLocal) Reset();
        return;
      }
      if (scene != current || gen != world) {
        Reset();
        scene = current;
        world = gen;
      }
      local = ZoneSystem.GetZone(player.transform.position);
      hasLocal = true;
      hasTarget = client?.Target != null;
      if (hasTarget) target = client.Target.GetSector();
      if (Time.unscaledTime >= report) {
        report = Time.unscaledTime + 10;
        PortalDiagnostics.Event("terrain_tile_memo",
          "tiles=" + tiles.Count + " samples=" + total + " reuse=" + hits +
          " readiness_hits=" + readyHits + " stored=" + stores + " distant_lod=false");
        stores = readyHits = hits = 0;
      }
    }
    /// <summary>
    /// Shared gate for all hooks. It rejects distant builds, widths outside 1..128, scales outside
    /// (0,16] including NaN, and non-finite positions. It also requires the thread, generator and
    /// scene that Tick saw. A different builder instance clears the cache.
    /// </summary>
    private static bool Applies(HeightmapBuilder b, Vector3 p, int w, float scale,
      bool distant, WorldGenerator gen) {
      if (!enabled || Thread.CurrentThread.ManagedThreadId != main || !Plugin.TerrainMemo.Value ||
          !hasLocal || distant || b == null || w < 1 || w > 128 || !(scale > 0) || !(scale <= 16) ||
          !Finite(p.x) || !Finite(p.y) || !Finite(p.z) || world != gen || WorldGenerator.instance != gen ||
          scene != ZNetScene.instance) return false;
      if (b != builder) {
        tiles.Clear();
        total = 0;
        builder = b;
      }
      var zone = ZoneSystem.GetZone(p);
      return Near(zone, local) || hasTarget && Near(zone, target);
    }
    /// <summary>
    /// Chebyshev distance of at most one, a 3×3 block: zone (5,7) is near (4,8).
    /// </summary>
    private static bool Near(Vector2s a, Vector2s b) {
      return Math.Abs(a.x - b.x) <= 1 && Math.Abs(a.y - b.y) <= 1;
    }
    private static bool Finite(float n) {
      return !float.IsInfinity(n) && !float.IsNaN(n);
    }
    /// <summary>
    /// Builds a fresh list and cloned arrays so the cache and its callers never share mutable
    /// buffers. The distant flag is always false, because only non-distant data is cached.
    /// </summary>
    private static HeightmapBuilder.HMBuildData Copy(HeightmapBuilder.HMBuildData source,
      WorldGenerator gen) {
      return new HeightmapBuilder.HMBuildData(source.m_center, source.m_width, source.m_scale,
        false, gen) {
        m_baseHeights = new List<float>(source.m_baseHeights),
        m_baseMask = (Color[])source.m_baseMask.Clone(),
        m_cornerBiomes = (BiomeSector[])source.m_cornerBiomes.Clone(),
        m_menu = source.m_menu
      };
    }
    /// <summary>
    /// Parameters __0 to __4 are position, width, scale, distant flag and generator. On a hit the
    /// tile's stamp is refreshed, a copy is returned and the original build is skipped. On a miss
    /// __state is set for Stored.
    /// </summary>
    internal static bool ReadSync(HeightmapBuilder __instance, Vector3 __0, int __1,
      float __2, bool __3, WorldGenerator __4, ref HeightmapBuilder.HMBuildData __result, out bool __state) {
      __state = false;
      if (!Applies(__instance, __0, __1, __2, __3, __4)) return true;
      Tile tile;
      if (!tiles.TryGetValue(new Key(__0, __1, __2), out tile)) {
        __state = true;
        return true;
      }
      tile.Stamp = ++stamp;
      __result = Copy(tile.Data, __4);
      ++hits;
      return false;
    }
    internal static void Stored(HeightmapBuilder __instance, Vector3 __0, int __1,
      float __2, bool __3, WorldGenerator __4, HeightmapBuilder.HMBuildData __result, bool __state) {
      // Stores only misses flagged by ReadSync, and only when the result matches the request and
      // is neither menu nor distant data.
      if (!__state || __result == null || !Applies(__instance, __0, __1, __2, __3, __4) ||
          __result.m_menu || __result.m_distantLod || !__result.m_center.Equals(__0) ||
          __result.m_scale != __2 || __result.m_width != __1 || __result.m_worldGen != __4) return;
      // Width 32 needs 33×33 = 1089 heights and mask entries, plus exactly four corner biomes.
      var count = (__1 + 1) * (__1 + 1);
      var key = new Key(__0, __1, __2);
      if (__result.m_baseHeights?.Count != count || __result.m_baseMask?.Length != count ||
          __result.m_cornerBiomes?.Length != 4 || tiles.ContainsKey(key)) return;
      // Evicts the lowest stamp until both limits fit. For example, a total of 98000 plus a new
      // tile of 4225 exceeds 100000, so one tile goes.
      while (tiles.Count >= MaxTiles || total + count > MaxSamples) {
        Tile oldest = null;
        foreach (var tile in tiles.Values)
          if (oldest == null || tile.Stamp < oldest.Stamp) oldest = tile;
        if (oldest == null) return;
        tiles.Remove(oldest.Key);
        total -= oldest.Samples;
      }
      tiles.Add(key, new Tile {
        Key = key,
        Data = Copy(__result, __4), Samples = count, Stamp = ++stamp
      });
      total += count;
      ++stores;
    }
    internal static bool Ready(HeightmapBuilder __instance, Vector3 __0, int __1,
      float __2, bool __3, WorldGenerator __4, ref bool __result) {
      if (!Applies(__instance, __0, __1, __2, __3, __4) ||
          !tiles.ContainsKey(new Key(__0, __1, __2))) return true;
      __result = true;
      ++readyHits;
      return false;
    }
    /// <summary>
    /// Copy sets its fields by name, so the memo is trusted only while HMBuildData has exactly nine
    /// instance fields including a bool m_menu.
    /// </summary>
    internal static bool LayoutKnown() {
      var fields = typeof(HeightmapBuilder.HMBuildData).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
      return fields.Length == 9 && Array.Exists(fields, f => f.Name == "m_menu" && f.FieldType == typeof(bool));
    }
    private static readonly Dictionary<Key, Tile> tiles = new Dictionary<Key, Tile>();
    /// <summary>
    /// Keys compare positions by exact float equality, so any difference in center, width or scale
    /// is a separate tile.
    /// </summary>
    private readonly struct Key : IEquatable<Key> {
      internal readonly Vector3 Center;
      internal readonly int Width;
      internal readonly float Scale;
      internal Key(Vector3 p, int w, float s) {
        Center = p;
        Width = w;
        Scale = s;
      }
      public bool Equals(Key b) {
        return Center.Equals(b.Center) && Width == b.Width && Scale == b.Scale;
      }
      public override bool Equals(object v) {
        return v is Key && Equals((Key)v);
      }
      public override int GetHashCode() {
        return (Center.GetHashCode() * 397 ^ Width) * 397 ^ Scale.GetHashCode();
      }
    }
    private sealed class Tile {
      internal Key Key;
      internal HeightmapBuilder.HMBuildData Data;
      internal long Stamp;
      internal int Samples;
    }
  }
}
