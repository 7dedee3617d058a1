/*
 * Hooks portal network objects, portal barriers and item drops. A transpiler on
 * ZNetScene.CreateObject points its single generic GameObject Instantiate call at
 * PortalAsync.Instantiate, and sets PortalAsync.Available to record whether that rewrite was made.
 * PortalBarrier puts a thin box collider child on each supported portal, then keeps per-player
 * collision ignores in step with PortalAccess on timers. RememberDropper records which Humanoid is
 * dropping, so the ItemDrop postfix can pull a player's drop back to the player's side of a nearby
 * barrier. That postfix also gives drops near any barrier continuous collision through
 * PortalDropGuard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using InstaPort.Core;
using UnityEngine;

namespace InstaPort {
  /// <summary>
  /// Counts its Awake and OnEnable calls and records whether PortalAsync.ProbeActivation was set
  /// when Awake ran.
  /// </summary>
  internal sealed class PortalAsyncProbe : MonoBehaviour {
    [NonSerialized] internal int Awakes;
    [NonSerialized] internal int Enabled;
    [NonSerialized] internal bool InScope;
    void Awake() { Awakes++; InScope = PortalAsync.ProbeActivation; }
    void OnEnable() { Enabled++; }
  }

  [HarmonyPatch(typeof(ZNetView), "Awake")]
  internal static class GuardInactiveNetworkAwake {
    /// <summary>
    /// Runs ahead of other prefixes; returning false from GuardAwake skips the game's
    /// ZNetView.Awake.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    static bool Prefix(ZNetView __instance) {
      return PortalAsync.GuardAwake(__instance);
    }
  }

  [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
  static class ConsumeAsyncClone {
    static IEnumerable<CodeInstruction> Transpiler(
      IEnumerable<CodeInstruction> instructions) {
      var source = instructions.ToList();
      var instantiations = source.Where(i => i.opcode == OpCodes.Call && i.operand is MethodInfo m &&
        m.DeclaringType == typeof(UnityEngine.Object) && m.Name == "Instantiate" && m.IsGenericMethod &&
        m.ReturnType == typeof(GameObject) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(
          new[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion) })).ToList();
      var stores = source.Select((instruction, index) => new { instruction, index }).Where(p =>
        p.instruction.opcode == OpCodes.Stsfld && p.instruction.operand is FieldInfo f &&
        f.DeclaringType == typeof(ZNetView) && f.Name == "m_initZDO").Select(p => p.index).ToArray();
      // The layout is accepted only with exactly one matching Instantiate and exactly two
      // m_initZDO stores, one before and one after it; for example, stores at indexes 10 and 30
      // around a call at 20 pass, but two stores both before it fail.
      PortalAsync.Available = instantiations.Count == 1 && stores.Length == 2 &&
        stores[0] < source.IndexOf(instantiations[0]) && stores[1] > source.IndexOf(instantiations[0]);
      if (!PortalAsync.Available) {
        Plugin.Log.LogWarning("Async preparation disabled: native creation layout unrecognized; synchronous preparation retained.");
        return source;
      }
      // Only the call target changes, so PortalAsync.Instantiate must take the same GameObject,
      // Vector3, Quaternion stack arguments and leave a GameObject.
      instantiations[0].operand = AccessTools.Method(typeof(PortalAsync), "Instantiate");
      return source;
    }
  }

  internal sealed class PortalBarrier : MonoBehaviour {
    internal static readonly List<PortalBarrier> All = new List<PortalBarrier>();
    internal TeleportWorld Portal;
    BoxCollider wall;
    Aperture opening;
    /// <summary>
    /// Starting at -1 makes the first UpdateGeometry apply position and size, unless the aperture
    /// revision is itself -1.
    /// </summary>
    int revision = -1;
    readonly List<PlayerPair> players = new List<PlayerPair>();
    float nextPlayers, nextRules;
    bool stopped;
    int repairedIgnores;
    float nextRepairReport;
    float nextContactNotice;
    sealed class PlayerPair { internal Player Player; internal Collider[] Colliders; }

    /// <summary>
    /// Lets callers reapply rules at once for one player, adding that player when RefreshPlayers
    /// did not list them.
    /// </summary>
    internal static void RefreshFor(TeleportWorld portal, Player player) {
      var barrier = portal == null ? null : portal.GetComponentInChildren<PortalBarrier>();
      if (barrier == null || barrier.stopped || barrier.wall == null) { return; }
      barrier.RefreshPlayers();
      bool known = false;
      foreach (var pair in barrier.players) { if (pair.Player == player) { known = true; break; } }
      if (!known && player != null) {
        barrier.players.Add(new PlayerPair { Player = player,
          Colliders = player.GetComponentsInChildren<Collider>(true) });
      }
      barrier.ApplyRules();
    }

    internal static void Attach(TeleportWorld portal) {
      if (portal == null || portal.GetComponentInChildren<PortalBarrier>() != null) { return; }
      var zdo = portal.GetComponent<ZNetView>()?.GetZDO();
      if (!PortalNetwork.Supported(zdo)) { return; }
      // DontSave keeps the object out of saved scenes; layer 2 is Unity's built-in Ignore Raycast
      // layer.
      var go = new GameObject("InstaPort creature and item barrier") {
        hideFlags = HideFlags.DontSave, layer = 2
      };
      go.transform.SetParent(portal.transform, false);
      var barrier = go.AddComponent<PortalBarrier>();
      barrier.Portal = portal;
      barrier.Initialize();
      PortalDiagnostics.Event("portal_barrier_attached", "source=" + zdo.m_uid + " prefab=" + zdo.GetPrefab());
    }

    void Initialize() {
      wall = gameObject.AddComponent<BoxCollider>();
      // The wall stays disabled until it has been placed and sized and the player list is built;
      // includeLayers of -1 covers every layer.
      wall.enabled = false; wall.includeLayers = -1;
      All.Add(this);
      UpdateGeometry(); RefreshPlayers(); wall.enabled = true; ApplyRules();
    }

    void UpdateGeometry() {
      var zdo = Portal?.GetComponent<ZNetView>()?.GetZDO();
      if (zdo == null) { return; }
      opening = PortalAperture.Get(Portal, zdo);
      // Geometry changes only when the aperture revision changes, so the 0.1 second poll is cheap.
      if (revision == opening.Revision) { return; }
      revision = opening.Revision;
      transform.localPosition = opening.Center;
      // Width and Height are doubled, so they act as half-extents; a width of 1.5 gives a wall 3
      // units wide and 0.12 thick.
      wall.size = new Vector3(opening.Width * 2f, opening.Height * 2f, 0.12f);
    }

    void RefreshPlayers() {
      for (int i = players.Count - 1; i >= 0; i--) {
        if (players[i].Player == null) { players.RemoveAt(i); }
      }
      foreach (var player in Player.GetAllPlayers()) {
        bool known = false;
        foreach (var pair in players) if (pair.Player == player) {
          // Colliders are re-read only for players within 8 units (64 is 8 squared); players
          // further away keep their cached array.
          if ((player.transform.position - transform.position).sqrMagnitude < 64f) {
            pair.Colliders = player.GetComponentsInChildren<Collider>(true);
          }
          known = true; break;
        }
        if (!known) players.Add(new PlayerPair { Player = player,
          Colliders = player.GetComponentsInChildren<Collider>(true) });
      }
    }

    void ApplyRules() {
      foreach (var pair in players) {
        if (pair.Player == null) continue;
        // True means the wall ignores that collider: every other player is always let through, and
        // the local player is let through when access is allowed. For example, a denied local
        // player gives false, so the wall blocks only them.
        bool outsider = pair.Player != Player.m_localPlayer ||
          PortalAccess.Allowed(Portal, pair.Player, out _);
        foreach (var collider in pair.Colliders) {
          if (collider == null || collider.isTrigger || !collider.enabled ||
              !collider.gameObject.activeInHierarchy) continue;
          // Only pairs whose ignore state differs are changed; the counter tracks ignores restored
          // for the local player.
          if (Physics.GetIgnoreCollision(wall, collider) != outsider) {
            Physics.IgnoreCollision(wall, collider, outsider);
            if (outsider && pair.Player == Player.m_localPlayer) repairedIgnores++;
          }
        }
      }
      // Restored-ignore counts are summed and reported at most once every 5 seconds of unscaled
      // time.
      if (repairedIgnores > 0 && Time.unscaledTime >= nextRepairReport) {
        nextRepairReport = Time.unscaledTime + 5f;
        PortalDiagnostics.Event("barrier_player_pairs", "configured_or_restored=" + repairedIgnores +
          " source=" + Portal?.GetComponent<ZNetView>()?.GetZDO()?.m_uid);
        repairedIgnores = 0;
      }
    }

    void FixedUpdate() {
      if (stopped || Portal == null || wall == null) return;
      try {
        if (Time.unscaledTime >= nextPlayers) { nextPlayers = Time.unscaledTime + 0.5f; RefreshPlayers(); }
        if (Time.unscaledTime >= nextRules) {
          nextRules = Time.unscaledTime + 0.1f; UpdateGeometry(); ApplyRules();
        }
      } catch (Exception e) {
        stopped = true;
        wall.enabled = false;
        Plugin.Log.LogError("Portal barrier disabled after an error: " + e);
      }
    }

    void OnCollisionEnter(Collision collision) { ContactNotice(collision); }
    void OnCollisionStay(Collision collision) { ContactNotice(collision); }
    /// <summary>
    /// Messages the local player about barrier contact at most once every 0.25 seconds.
    /// </summary>
    void ContactNotice(Collision collision) {
      if (stopped || wall == null || !wall.enabled || collision == null ||
          Time.unscaledTime < nextContactNotice)
        return;
      var player = collision.collider?.GetComponentInParent<Player>();
      if (player == null || player != Player.m_localPlayer) return;
      nextContactNotice = Time.unscaledTime + 0.25f;
      PortalAccess.DenyWithMessage(Portal, player, "barrier_contact");
    }

    /// <summary>
    /// Works in barrier-local space and asks BarrierRules.Crosses for the fraction along the
    /// segment where it meets the opening. The point moves to that crossing, and z is then set 0.3
    /// toward the start's side. For example, from z=1 to z=-0.5 crosses at about fraction 0.667 and
    /// ends at z=+0.3.
    /// </summary>
    internal bool ClampDrop(Vector3 from, ref Vector3 point) {
      if (opening == null || wall == null || !wall.enabled) return false;
      var local = transform.InverseTransformPoint(from);
      var target = transform.InverseTransformPoint(point);
      float fraction;
      if (!BarrierRules.Crosses(local.x, local.y, local.z, target.x, target.y, target.z,
          opening.Width, opening.Height, out fraction))
        return false;
      var intersection = Vector3.Lerp(local, target, fraction);
      intersection.z = (local.z >= 0f ? 1f : -1f) * 0.3f;
      point = transform.TransformPoint(intersection);
      return true;
    }

    void OnDestroy() { All.Remove(this); }
    /// <summary>
    /// Walls are disabled first because Destroy takes effect only at the end of the frame, and a
    /// disabled collider stops blocking at once.
    /// </summary>
    internal static void Clear() { for (int i = All.Count - 1; i >= 0; i--) {
      if (All[i] != null) { if (All[i].wall != null) All[i].wall.enabled = false; Destroy(All[i].gameObject); } }
      All.Clear();
    }
  }

  internal sealed class PortalDropGuard : MonoBehaviour {
    Rigidbody body;
    CollisionDetectionMode previous;
    float until;
    internal void Begin(Rigidbody value) {
      // The guard lasts 4 seconds of scaled time; kinematic bodies keep their mode, which is still
      // restored on destroy.
      body = value; previous = body.collisionDetectionMode; until = Time.time + 4f;
      if (!body.isKinematic) body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
    }
    void FixedUpdate() { if (body == null || Time.time >= until) Destroy(this); }
    void OnDestroy() { if (body != null) body.collisionDetectionMode = previous; }
  }

  [HarmonyPatch(typeof(Humanoid), "DropItem", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) })]
  static class RememberDropper {
    internal static Humanoid Current;
    // The earlier Current is kept in __state so nested drops restore it; Finalizer restores it
    // even when DropItem throws, then rethrows by returning the exception.
    static void Prefix(Humanoid __instance, ref Humanoid __state) { __state = Current; Current = __instance; }
    static Exception Finalizer(Humanoid __state, Exception __exception) { Current = __state; return __exception; }
  }
  [HarmonyPatch(typeof(ItemDrop), "DropItem")]
  static class ProtectPortalDrop {
    static void Postfix(ItemDrop __result) {
      if (__result == null) return;
      try {
        var body = __result.GetComponent<Rigidbody>();
        if (body == null) return;
        var point = body.position;
        bool changed = false, nearby = false;
        foreach (var barrier in PortalBarrier.All) {
          // Only barriers within 6 units (36 is 6 squared) are considered. Clamping needs a Player
          // dropper and measures from one unit above the player's position.
          if (barrier == null || (barrier.transform.position - point).sqrMagnitude > 36f) continue;
          nearby = true;
          if (RememberDropper.Current is Player player)
            changed |= barrier.ClampDrop(player.transform.position + Vector3.up, ref point);
        }
        if (changed) {
          body.position = point; __result.transform.position = point;
          // Sends the corrected position over the network right away.
          __result.GetComponent<ZSyncTransform>()?.SyncNow();
          PortalDiagnostics.Event("item_blocked", "reason=drop_spawn_crossed_portal");
        }
        // Non-player drops near a barrier are not moved but still get the guard.
        if (nearby && __result.GetComponent<PortalDropGuard>() == null)
          __result.gameObject.AddComponent<PortalDropGuard>().Begin(body);
      } catch (Exception e) { Plugin.Log.LogWarning("Portal dropped-item guard: " + e); }
    }
  }
}
