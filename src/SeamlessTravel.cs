/*
 * Moves the local player through a linked portal pair by rewriting the player's position,
 * rotation, velocities and camera during the native teleport call, instead of letting the native
 * arrival run. When the native portal trigger fires, DeferTrigger decides whether to block it,
 * cross at once, arm a pending crossing, or leave it to the native path. Tick then watches each
 * frame for the armed player's capsule sweeping through the opening and calls Cross, which invokes
 * the portal's Teleport while the attempting flag is set. TryComplete only acts inside that
 * window: it maps the entry offset to the exit portal, aligns and clears the arrival capsule, and
 * either writes the new state or logs a fallback reason. All state is static and shared by these
 * calls, including the arrival guard against bouncing straight back through the exit. PreviewReady
 * runs the same arrival checks ahead of time and caches the answer.
 */
using System;
using System.Diagnostics;
using UnityEngine;

namespace InstaPort {
    internal static class SeamlessTravel {
        /// <summary>
        /// Layers treated as floor or blocking geometry for the floor rays; bodies adds the
        /// character layers so the arrival overlap test also refuses to place the player inside
        /// another character.
        /// </summary>
        private static readonly int solids = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        private static readonly int bodies = solids | LayerMask.GetMask("character", "character_net", "character_noenv");
        /// <summary>
        /// Shared non-allocating result buffers. A query that fills all 32 slots is treated as
        /// inconclusive, and each slot is cleared after it is read so no collider references stay
        /// behind.
        /// </summary>
        private static readonly RaycastHit[] floorHits = new RaycastHit[32];
        private static readonly Collider[] exitOverlaps = new Collider[32];
        /// <summary>
        /// While false, DeferTrigger never defers and returns false at once; Reset clears it.
        /// </summary>
        internal static bool NaturalTrigger;
        /// <summary>
        /// Starts far in the past so the post-arrival windows in Eligible and NativeReturnAllowed
        /// stay closed until an arrival is recorded.
        /// </summary>
        private static float lastArrivalAt = -10f;
        /// <summary>
        /// Initialize sets available, and an exception during a seamless write clears it.
        /// attempting is true only while Cross is inside portal.Teleport, which is how TryComplete
        /// and NativeReturnAllowed recognise a crossing started here.
        /// </summary>
        private static bool available, attempting;
        /// <summary>
        /// Frame of the last seamless move; -1 means none, so CompletedNow starts false.
        /// </summary>
        private static int movedFrame = -1;
        /// <summary>
        /// pending is the portal armed for a crossing, and crossing is the portal being teleported
        /// through during Cross. sampledPortal is the portal that was selected at the previous Tick
        /// sample, used for the swept recovery check.
        /// </summary>
        private static TeleportWorld pending, crossing, sampledPortal;
        /// <summary>
        /// Arming time and the smallest depth relative to the opening seen while armed; both only
        /// feed the cancellation diagnostics.
        /// </summary>
        private static float armedAt, closestOpeningZ;
        /// <summary>
        /// targetId is the destination recorded when arming, and TryComplete falls back if it
        /// changes. blockedExit is the exit just arrived at, refused as an entry until blockedUntil
        /// unless the return counts as deliberate.
        /// </summary>
        private static ZDOID targetId = ZDOID.None, blockedExit = ZDOID.None;
        /// <summary>
        /// previous is the start of the sweep Tick tests for the armed portal. sampledPosition is
        /// the player position from the last Tick, stamped by sampledAt.
        /// </summary>
        private static Vector3 previous, sampledPosition;
        private static float sampledAt, blockedUntil;
        private static Player lastTraveller;
        /// <summary>
        /// World-space centre and rotation of the blocked exit opening, used by Tick to end the
        /// guard once the player walks forward.
        /// </summary>
        private static Vector3 blockedPosition;
        private static Quaternion blockedRotation;
        /// <summary>
        /// Exit portal particle renderers held hidden after a seamless arrival, plus the exit pose
        /// and the deadline Tick uses to decide when to release them.
        /// </summary>
        private static ParticleSystemRenderer[] exitParticles;
        private static Vector3 exitPosition;
        private static Quaternion exitRotation;
        private static float exitEffectUntil;
        /// <summary>
        /// Diagnostic labels filled by SafeArrival, AlignFloor and PreviewReady; the preview copies
        /// keep the last PreviewReady result separate from a real crossing.
        /// </summary>
        private static string previewReason = "exit_not_checked", exitBlocker = "none", previewBlocker = "none";
        private static string alignmentReason = "not_checked", previewAlignmentReason = "not_checked";
        /// <summary>
        /// Times TryComplete from the start of the geometric work to completion for the Crossed
        /// diagnostic.
        /// </summary>
        private static readonly Stopwatch clock = new Stopwatch();
        /// <summary>
        /// Cache keys for PreviewReady. The probe is redone when any of these differ from the
        /// current values or when previewCheckAt passes.
        /// </summary>
        private static Player previewPlayer;
        private static TeleportWorld previewPortal;
        private static ZDOID previewTarget = ZDOID.None;
        private static int previewEpoch;
        private static float previewCheckAt, previewFootHeight, previewLane;
        private static bool previewClear;
        /// <summary>
        /// Outputs of the latest AlignFloor and SafeArrival run, read after those calls by
        /// TryComplete and Fallback; PreviewReady copies them into the preview fields.
        /// </summary>
        private static float exitLift, previewLift, exitThresholdShift, previewThresholdShift;
        private static float exitFloorCorrection, exitAlignment;
        private static float sourceFloorClearance, targetFloorOffset, previewSourceFloorClearance, previewTargetFloorOffset;
        private static Vector3 previewSourcePosition, previewTargetPosition, previewScale;
        private static Quaternion previewSourceRotation, previewTargetRotation;

        /// <summary>
        /// True while a crossing is armed and waiting for Tick to see the capsule reach the
        /// opening.
        /// </summary>
        internal static bool Armed => pending != null;

        internal static string PreviewProbeDetails =>
            "probe_reason=" + previewReason + " mapped_foot_offset_y=" + previewFootHeight.ToString("F3")
            + " mapped_crossing_x=" + previewLane.ToString("F3") + " exit_blocker=" + previewBlocker
            + " exit_lift_y=" + previewLift.ToString("F3") + " threshold_shift_m=" + previewThresholdShift.ToString("F3")
            + " alignment=" + previewAlignmentReason
            + " source_floor_clearance_y=" + previewSourceFloorClearance.ToString("F3")
            + " target_floor_offset_y=" + previewTargetFloorOffset.ToString("F3");

        /// <summary>
        /// If TravelApi.Verify throws, seamless travel stays disabled. Eligible then rejects every
        /// player, so only the native travel path runs.
        /// </summary>
        internal static void Initialize() {
            try { TravelApi.Verify(); available = true; }
            catch (Exception e) { available = false; Plugin.Log.LogWarning("Seamless travel unavailable; normal travel remains enabled. " + e); }
        }

        /// <summary>
        /// A cooldown below 2 seconds is accepted only for the player who last arrived, and only
        /// between 0.35 and 2.5 seconds after that arrival. For example, an arrival 1 second ago
        /// passes and one 0.2 seconds ago does not.
        /// </summary>
        private static bool Eligible(Player p) => available && Plugin.Instance != null && Plugin.Instance.Running
            && Plugin.Seamless.Value && Plugin.Preload.Value && p != null
            && p == Player.m_localPlayer && !p.IsDead() && !p.IsTeleporting() && !p.InInterior() && !p.IsAttached() && !p.InIntro()
            && !GameCamera.InFreeFly() && (p.GetComponent<ZNetView>()?.IsOwner() ?? false)
            && (TravelApi.Cooldown(p) >= 2f || (ReferenceEquals(lastTraveller, p)
                    && Time.unscaledTime - lastArrivalAt >= 0.35f && Time.unscaledTime - lastArrivalAt < 2.5f));

        /// <summary>
        /// Returns true when this code has taken over or blocked the trigger, and false when the
        /// native trigger is left to run normally.
        /// </summary>
        internal static bool DeferTrigger(TeleportWorld portal, Player p) {
            // Triggers raised while Cross is already teleporting return false, so the nested
            // native call is not intercepted.
            if (!NaturalTrigger || attempting || p == null || p != Player.m_localPlayer) return false;
            ZDO inbound = portal.GetComponent<ZNetView>()?.GetZDO();
            // Arrival guard: within blockedUntil, the portal just arrived at can be re-entered
            // only if the motion looks like a deliberate walk back.
            if (inbound != null && inbound.m_uid == blockedExit && Time.unscaledTime < blockedUntil) {
                Aperture inboundOpening = PortalAperture.Get(portal, inbound);
                float inboundDistance = portal.transform.InverseTransformPoint(p.transform.position).z - inboundOpening.Center.z;
                float previousInboundDistance = portal.transform.InverseTransformPoint(sampledPosition).z - inboundOpening.Center.z;
                // The guard is lifted only with a sample younger than 0.3 seconds that
                // CrossingRules.DeliberateReturn accepts, given the time since arrival and the
                // previous and current depths.
                if (Time.unscaledTime - sampledAt < 0.3f
                        && Core.CrossingRules.DeliberateReturn(Time.unscaledTime - lastArrivalAt, previousInboundDistance, inboundDistance)) {
                    blockedExit = ZDOID.None;
                    PortalDiagnostics.Event("return_rearmed", "since_arrival_s=" + (Time.unscaledTime - lastArrivalAt).ToString("F3"));
                } else {
                    PortalDiagnostics.Event("crossing_blocked", "reason=arrival_guard since_arrival_s="
                        + (Time.unscaledTime - lastArrivalAt).ToString("F3"));
                    return true;
                }
            }
            // Repeated triggers while already armed for this portal are swallowed, and Tick
            // performs the crossing.
            if (ReferenceEquals(pending, portal)) return true;
            if (!Eligible(p)) {
                PortalDiagnostics.Event("crossing_blocked", "reason=player_not_eligible cooldown_s="
                    + TravelApi.Cooldown(p).ToString("F3"));
                return false;
            }
            if (!PortalAccess.Allowed(portal, p, out string accessReason)) {
                PortalDiagnostics.Event("crossing_blocked", "reason=" + accessReason + " allow_all_items="
                    + portal.m_allowAllItems);
                return false;
            }
            // Recomputed for the entry portal before FocusForCrossing selects it.
            PortalBarrier.RefreshFor(portal, p);
            PortalClient client = Plugin.Instance.Client;
            client.FocusForCrossing(portal);
            // The crossing continues only if the client now has this portal selected and its
            // target still equals the network destination of its source.
            if (!ReferenceEquals(client.Selected, portal) || client.Target == null
                    || !ReferenceEquals(PortalNetwork.Destination(client.Source), client.Target)) {
                Fallback("destination_changed_or_not_selected"); return false;
            }
            // ready is not needed for arming. It decides the immediate-cross branch below and is
            // logged.
            bool ready = client.ReadyForSeamless(portal, out string reason);
            // allowUnloaded is true here because the exit only has to be loaded by the time
            // TryComplete runs.
            if (!SupportedPair(portal, client.Target, true)) { Fallback("unsupported_portal_orientation_or_pair"); return false; }
            Vector3 localNow = portal.transform.InverseTransformPoint(p.transform.position);
            // A sample from this portal younger than 0.3 seconds gives the motion that led to the
            // trigger. Without one, previous and current positions are the same.
            bool sampled = ReferenceEquals(sampledPortal, portal) && Time.unscaledTime - sampledAt < 0.3f;
            Vector3 localPrevious = sampled ? portal.transform.InverseTransformPoint(sampledPosition) : localNow;
            ZDO source = portal.GetComponent<ZNetView>()?.GetZDO();
            Aperture aperture = PortalAperture.Get(portal, source);
            // Arming needs the previous position in front of the opening centre and the current
            // depth between -1 and 2.5 metres. For example, previous z 0.4 and current 0.2 arms,
            // but a previous z of -0.1 does not.
            if (localPrevious.z <= aperture.Center.z || localNow.z - aperture.Center.z < -1f || localNow.z - aperture.Center.z > 2.5f) {
                // Outside that window, a ready client crosses at once; otherwise the native
                // trigger handles it.
                if (ready) {
                    PortalDiagnostics.Event("native_trigger_ready_attempt", "sampled=" + sampled
                        + " old_z=" + (localPrevious.z - aperture.Center.z).ToString("F3")
                        + " current_z=" + (localNow.z - aperture.Center.z).ToString("F3"));
                    Cross(portal, p, true);
                    return true;
                }
                Fallback("not_a_front_crossing"); return false;
            }
            // previous starts at the recent sample when there is one, so the first Tick sweep
            // covers the motion from before the trigger.
            pending = portal; previous = sampled ? sampledPosition : p.transform.position; targetId = client.Target.m_uid; armedAt = Time.unscaledTime;
            closestOpeningZ = localNow.z - aperture.Center.z;
            PortalDiagnostics.BeforeCross("armed", client);
            PortalDiagnostics.Event("arming_state", "ready=" + ready + " reason=" + reason
                + " stable_s=" + client.StableSeconds.ToString("F3")
                + " decision_at_aperture=true"
                + " contact_radius=" + ContactRadius(p).ToString("F3")
                + " local_position=" + (localNow - aperture.Center).ToString("F3"));
            return true;
        }

        internal static void Tick() {
            Player player;
            if (exitParticles != null) {
                Camera cam = Camera.main;
                // Held exit particles are released at their deadline, when there is no camera, or
                // once the camera is more than 0.15 m in front of the exit in that portal's frame.
                if (Time.unscaledTime >= exitEffectUntil || cam == null
                        || (Quaternion.Inverse(exitRotation) * (cam.transform.position - exitPosition)).z > 0.15f) {
                    RestoreExitEffect();
                }
            }
            player = Player.m_localPlayer;
            // Unfocused, paused, dead or teleporting players drop any armed crossing and the swept
            // sample, so a later frame cannot sweep across the gap.
            if (player == null || player.IsDead() || player.IsTeleporting() || !Application.isFocused || Time.timeScale <= 0f) {
                CancelPending("player_inactive"); sampledPortal = null; return;
            }
            if (blockedExit != ZDOID.None) {
                // The arrival guard also ends early once the player is more than 1.75 m forward of
                // the exit opening centre.
                Vector3 offset = Quaternion.Inverse(blockedRotation) * (player.transform.position - blockedPosition);
                if (Time.unscaledTime >= blockedUntil || offset.z > 1.75f) blockedExit = ZDOID.None;
            }
            if (pending != null) {
                TeleportWorld active = pending; Vector3 start = active.transform.InverseTransformPoint(previous); Vector3 end = active.transform.InverseTransformPoint(player.transform.position);
                ZDO source = active.GetComponent<ZNetView>()?.GetZDO();
                // 16 is a squared distance, so the armed crossing is cancelled beyond 4 m from the
                // portal.
                if (source == null || !Eligible(player) || (player.transform.position - active.transform.position).sqrMagnitude > 16f) {
                    CancelPending(source == null ? "source_unavailable" : !Eligible(player) ? "player_not_eligible" : "left_portal");
                } else if (!PortalAccess.Allowed(active, player, out string cancelReason)) {
                    // When access is lost, the crossing is cancelled and the portal's own Teleport
                    // is called outside the attempting window, so TryComplete will not take it
                    // over.
                    CancelPending(cancelReason);
                    PortalDiagnostics.Event("crossing_blocked", "reason=" + cancelReason);
                    active.Teleport(player);
                } else {
                    Aperture aperture = PortalAperture.Get(active, source);
                    // Depths are made relative to the opening centre. closestOpeningZ keeps the
                    // smallest depth reached, for the diagnostics.
                    start -= aperture.Center; end -= aperture.Center; closestOpeningZ = Mathf.Min(closestOpeningZ, end.z);
                    var client = Plugin.Instance.Client;
                    // Any change of selection or link since arming cancels the crossing rather
                    // than sending the player to another destination.
                    if (!ReferenceEquals(client.Selected, active) || client.Target == null || client.Target.m_uid != targetId || !ReferenceEquals(PortalNetwork.Destination(source), client.Target)) {
                        CancelPending("link_changed"); return;
                    }
                    // When the swept capsule reaches the opening, the player crosses. Falling more
                    // than 0.4 m behind the centre plane cancels; otherwise the crossing stays
                    // armed for the next frame.
                    if (ReachedOpening(player, start, end, aperture)) Cross(active, player);
                    else if (end.z < -0.4f) CancelPending("outside_aperture");
                    previous = player.transform.position;
                }
            } else if (Eligible(player) && sampledPortal != null && ReferenceEquals(sampledPortal, Plugin.Instance.Client.Selected)
                    && Time.unscaledTime - sampledAt < 0.3f
                    && (player.transform.position - sampledPortal.transform.position).sqrMagnitude <= 16f) {
                ZDO source = sampledPortal.GetComponent<ZNetView>()?.GetZDO();
                if (source != null) {
                    Aperture aperture = PortalAperture.Get(sampledPortal, source);
                    Vector3 start = sampledPortal.transform.InverseTransformPoint(sampledPosition) - aperture.Center;
                    Vector3 end = sampledPortal.transform.InverseTransformPoint(player.transform.position) - aperture.Center;
                    if (ReachedOpening(player, start, end, aperture)) Cross(sampledPortal, player, true);
                }
            }
            // The sample is refreshed on every active frame, after the checks above have used the
            // old one.
            sampledPortal = Plugin.Instance?.Client?.Selected;
            sampledPosition = player.transform.position;
            sampledAt = Time.unscaledTime;
        }

        /// <summary>
        /// Horizontal capsule radius in world units. For example, radius 0.5 at scale (1.2, 1, 0.8)
        /// gives 0.6; without a capsule it is 0.
        /// </summary>
        private static float ContactRadius(Player player) {
            CapsuleCollider capsule = player.GetComponent<CapsuleCollider>();
            Vector3 scale = player.transform.lossyScale;
            return capsule == null ? 0f : capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        }

        /// <summary>
        /// Adds the scaled capsule centre height to both foot positions so CrossingRules tests the
        /// capsule centre against the opening. Only upright capsules (direction 1, the Y axis) are
        /// handled.
        /// </summary>
        private static bool ReachedOpening(Player player, Vector3 a, Vector3 b, Aperture opening) {
            CapsuleCollider capsule = player.GetComponent<CapsuleCollider>();
            if (capsule == null || capsule.direction != 1) return false;
            float imageFootToCapsuleCenter = capsule.center.y * player.transform.lossyScale.y;
            return Core.CrossingRules.ReachedOpening(
                a.x, a.y + imageFootToCapsuleCenter, a.z, b.x, b.y + imageFootToCapsuleCenter, b.z,
                opening.Width, opening.Height, ContactRadius(player), out _, out _);
        }

        /// <summary>
        /// recovered marks entry from the swept path, which skipped DeferTrigger's arming, so the
        /// portal is focused and the destination recorded here.
        /// </summary>
        private static void Cross(TeleportWorld portal, Player player, bool recovered = false) {
            PortalClient client = Plugin.Instance.Client;
            if (recovered) { client.FocusForCrossing(portal); targetId = client.Target == null ? ZDOID.None : client.Target.m_uid; PortalDiagnostics.BeforeCross("swept_recovery", client); }
            // The finally block clears attempting, crossing and pending together, even when
            // Teleport throws.
            crossing = portal; attempting = true;
            try {
                portal.Teleport(player);
                // If there was no seamless move this frame and no native teleport started, the
                // portal itself refused the crossing.
                if (!CompletedNow && !player.IsTeleporting()) PortalDiagnostics.Event("crossing_blocked", "reason=native_portal_validation");
            } finally { attempting = false; crossing = null; pending = null; }
        }

        /// <summary>
        /// True only during Cross, for the player who just arrived, with cooldown below 2 seconds
        /// and 0.35 to 2.5 seconds after arrival.
        /// </summary>
        internal static bool NativeReturnAllowed(Player player) => attempting && crossing != null && Eligible(player)
            && ReferenceEquals(lastTraveller, player) && TravelApi.Cooldown(player) < 2f
            && Time.unscaledTime - lastArrivalAt >= 0.35f && Time.unscaledTime - lastArrivalAt < 2.5f;

        /// <summary>
        /// Applies the same 2-second arrival guard after a native teleport. It only does so once
        /// the player has stopped teleporting and is within 6 m of the target (36 is squared).
        /// </summary>
        internal static void RememberNativeArrival(Player player, ZDO target) {
            if (player == null || player != Player.m_localPlayer || player.IsTeleporting() || target == null
                    || (player.transform.position - target.GetPosition()).sqrMagnitude > 36f) return;
            TeleportWorld portal = ZNetScene.instance?.FindInstance(target)?.GetComponent<TeleportWorld>();
            if (portal == null || !PortalNetwork.Supported(target)) return;
            Aperture exit = PortalAperture.Get(portal, target);
            lastTraveller = player; lastArrivalAt = Time.unscaledTime;
            blockedExit = target.m_uid; blockedUntil = Time.unscaledTime + 2f;
            // World-space centre of the exit opening. Tick measures forward distance from here.
            blockedPosition = target.GetPosition() + target.GetRotation() * exit.Center;
            blockedRotation = target.GetRotation();
            // Drops any armed crossing and swept sample, so the arrival jump is never treated as a
            // sweep through a portal.
            pending = null; sampledPortal = null;
            PortalBarrier.RefreshFor(portal, player);
            PortalDiagnostics.Event("native_return_rearmed", "guard_s=0.35 target=" + target.m_uid);
        }

        /// <summary>
        /// Logs only when something was armed; clearing pending alone is enough to disarm.
        /// </summary>
        private static void CancelPending(string reason) {
            if (pending != null) PortalDiagnostics.Event("crossing_cancelled", "reason=" + reason
                + " armed_s=" + (Time.unscaledTime - armedAt).ToString("F3")
                + " closest_opening_z=" + closestOpeningZ.ToString("F3")
                + " local_position=" + (Player.m_localPlayer == null ? "none" : pending.transform.InverseTransformPoint(Player.m_localPlayer.transform.position).ToString("F3")));
            pending = null;
        }

        /// <summary>
        /// True for the rest of the frame in which TryComplete moved the player.
        /// </summary>
        internal static bool CompletedNow => movedFrame == Time.frameCount;

        /// <summary>
        /// Returns true when the player was moved here. After the eligibility check, each refusal
        /// logs a Fallback reason and returns false.
        /// </summary>
        internal static bool TryComplete(Player p, Vector3 nativeArrival, Quaternion nativeRotation) {
            // Probe outputs are reset first so a fallback report never shows values from an
            // earlier attempt.
            ResetExitProbe();
            if (!attempting || crossing == null || !Eligible(p)) return false;
            if (!PortalAccess.Allowed(crossing, p, out string accessReason)) { Fallback(accessReason); return false; }
            PortalClient client = Plugin.Instance.Client;
            if (!client.ReadyForSeamless(crossing, out string readyReason)) { Fallback(readyReason); return false; }
            ZDO target = client.Target;
            if (target.m_uid != targetId) { Fallback("destination_changed"); return false; }
            if (!SupportedPair(crossing, target)) { Fallback("unsupported_portal_orientation_or_pair"); return false; }
            // Refuses to move the player anywhere other than where the native request was heading.
            if (!PortalPairGeometry.MatchesNativeRequest(crossing, target, nativeArrival, nativeRotation)) {
                Fallback("native_destination_mismatch");
                return false;
            }
            Rigidbody body = p.GetComponent<Rigidbody>(); CapsuleCollider capsule = p.GetComponent<CapsuleCollider>(); GameCamera camera = GameCamera.instance;
            // Only a non-kinematic body, an upright capsule and a live game camera can be
            // transferred.
            if (body == null || body.isKinematic || capsule == null || capsule.direction != 1 || camera == null) {
                Fallback("unsupported_player_or_camera"); return false;
            }
            clock.Restart();
            Vector3 oldPlayer = p.transform.position;
            Aperture entry = PortalAperture.Get(crossing, client.Source), exit = PortalAperture.Get(ZNetScene.instance.FindInstance(target).GetComponent<TeleportWorld>(), target);
            // Player feet relative to the entry opening centre, in the entry portal's frame.
            Vector3 local = crossing.transform.InverseTransformPoint(oldPlayer) - entry.Center;
            Vector3 scale = p.transform.lossyScale;
            float arrivalRadius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            Vector3 point = MapArrival(target, exit, local, arrivalRadius);
            // Yaw turns source-relative directions into exit-relative ones. For example, source
            // yaw 90 and target yaw 0 give 0 + 180 - 90 = 90 degrees.
            float yaw = target.GetRotation().eulerAngles.y + 180f - crossing.transform.eulerAngles.y;
            Quaternion offset = Quaternion.Euler(0f, yaw, 0f), orientation = offset * p.transform.rotation;
            // Brings physics up to date with transform changes before the floor rays and overlap
            // tests below.
            Physics.SyncTransforms();
            // AlignFloor must run before SafeArrival, which reads sourceFloorClearance from it.
            AlignFloor(oldPlayer, crossing, target, exit, scale, capsule, ref point);
            if (!SafeArrival(point, orientation, scale, capsule, arrivalRadius, target, out point, out string arrivalReason)) {
                clock.Stop();
                Fallback(arrivalReason);
                return false;
            }
            // Only logged; an airborne arrival keeps its clearance instead of being snapped to the
            // floor.
            if (Core.ArrivalClearance.PreservesAirborneClearance(exitFloorCorrection, sourceFloorClearance)) {
                PortalDiagnostics.Event("exit_airborne_clearance", "source_floor_clearance_y="
                    + sourceFloorClearance.ToString("F3") + " target_floor_clearance_y="
                    + (-exitFloorCorrection).ToString("F3") + " threshold_shift_m="
                    + exitThresholdShift.ToString("F3") + " vertical_adjustment_y=0 full_capsule_clear=True");
            }
            if (Math.Abs(exitAlignment) > 0.05f) {
                PortalDiagnostics.Event("exit_floor_alignment", "offset_y=" + exitAlignment.ToString("F3")
                    + " final_step_y=" + exitLift.ToString("F3")
                    + " source_floor_clearance_y=" + sourceFloorClearance.ToString("F3")
                    + " target_floor_offset_y=" + targetFloorOffset.ToString("F3")
                    + " full_capsule_clear=True");
            }
            // Momentum, facing, movement and camera offset are all rotated by the same yaw, so
            // they keep their relation to the portal.
            Vector3 velocity = Rotate(body.linearVelocity, yaw), angular = Rotate(body.angularVelocity, yaw);
            Vector3 look = Rotate(p.GetLookDir(), yaw), move = Rotate(p.GetMoveDir(), yaw);
            Vector3 camPoint = point + Rotate(camera.transform.position - oldPlayer, yaw);
            Quaternion camRotation = offset * camera.transform.rotation;
            float oldSpeed = body.linearVelocity.magnitude;
            // Records whether the transform write happened, so the exception path knows if the
            // player already moved.
            bool write = false;
            try {
                body.position = point; body.rotation = orientation;
                // Setting movedFrame right after the write makes CompletedNow true, which Cross
                // uses to tell a seamless move from a refusal.
                p.transform.SetPositionAndRotation(point, orientation); write = true; movedFrame = Time.frameCount;
                body.linearVelocity = velocity; body.angularVelocity = angular;
                TravelApi.CurrentVelocity(p) = Rotate(TravelApi.CurrentVelocity(p), yaw);
                TravelApi.PushForce(p) = Rotate(TravelApi.PushForce(p), yaw);
                TravelApi.BodyVelocity(p) = Vector3.negativeInfinity;
                p.SetMoveDir(move); p.SetLookDir(look); p.m_eye.rotation = Quaternion.LookRotation(look, Vector3.up);
                TravelApi.LookTransition(p) = 0f;
                // Position history and ground contact restart at the arrival point, so values from
                // the entry side do not carry over.
                TravelApi.LastPosition(p) = TravelApi.LazyPosition(p) = point; TravelApi.MaxAltitude(p) = point.y;
                TravelApi.GroundContact(p) = false; TravelApi.GroundTouch(p) = 1f;
                TravelApi.GroundCollider(p) = null; TravelApi.GroundBody(p) = null; TravelApi.GroundHeightmap(p) = null;
                TravelApi.AttachBody(p) = null; TravelApi.GroundNormal(p) = Vector3.up; TravelApi.GroundPoint(p) = point;
                // While cooldown stays below 2, Eligible passes only through the post-arrival
                // window of lastTraveller.
                TravelApi.Cooldown(p) = 0f;
                TravelApi.InvalidateLiquid(p);
                Physics.SyncTransforms();
                ZNet.instance.SetReferencePosition(point);
                p.GetComponent<ZSyncTransform>()?.SyncNow();
                // On a client, the position is sent at once to each ready server peer.
                if (!ZNet.instance.IsServer()) foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.m_server && peer.IsReady()) TravelApi.ReportPosition(ZNet.instance, peer);
                // The camera's tracked position and velocity are mapped the same way as the
                // player, then the transform is placed directly.
                TravelApi.CameraPosition(camera) = point + Rotate(TravelApi.CameraPosition(camera) - oldPlayer, yaw); TravelApi.CameraVelocity(camera) = Rotate(TravelApi.CameraVelocity(camera), yaw);
                camera.transform.SetPositionAndRotation(camPoint, camRotation);
                EnvMan.instance?.ForceInstantEnvironmentSwitch();
                p.ResetCloth();
                // Hides the exit effect and sets the same 2-second arrival guard as
                // RememberNativeArrival.
                HideExitEffect(target); blockedExit = target.m_uid; blockedUntil = Time.unscaledTime + 2f;
                blockedPosition = target.GetPosition() + target.GetRotation() * exit.Center; blockedRotation = target.GetRotation();
                lastTraveller = p; lastArrivalAt = Time.unscaledTime; clock.Stop();
                PortalDiagnostics.Crossed(client, clock.Elapsed.TotalMilliseconds, oldSpeed, body.linearVelocity.magnitude);
                client.CompleteSeamlessArrival(); return true;
            } catch (Exception e) {
                // Any exception disables seamless travel. If the player had already moved, the
                // reference position and client arrival are still completed, and write is
                // returned.
                available = false; clock.Stop(); Plugin.Log.LogError("Seamless crossing disabled after an exception; moved=" + write + ". " + e);
                if (write) try { ZNet.instance.SetReferencePosition(p.transform.position); client.CompleteSeamlessArrival(); } catch (Exception inner) { Plugin.Log.LogError("Post-crossing cleanup: " + inner); }
                // The native return value remains unconsumed, so Valheim will run its original arrival.
                return write;
            }
        }

        /// <summary>
        /// Yaw rotation of a vector through CrossingRules.RotateYaw.
        /// </summary>
        private static Vector3 Rotate(Vector3 v, float yaw) {
            Core.CrossingRules.RotateYaw(v.x, v.y, v.z, yaw, out float x, out float y, out float z);
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Mirrors the entry offset into the exit frame: x is negated and depth is flipped to the
        /// exit front, but never less than radius + 0.12. For example, local (0.3, 0, -0.2) with
        /// radius 0.5 gives (-0.3, 0, 0.62).
        /// </summary>
        private static Vector3 MapArrival(ZDO target, Aperture exit, Vector3 local, float radius) {
            return target.GetPosition() + target.GetRotation() * (exit.Center
                + new Vector3(-local.x, local.y, Mathf.Max(-local.z, radius + 0.12f)));
        }

        /// <summary>
        /// Casts down and keeps the nearest hit that is not the player's own collider or body, and
        /// not part of the given portal. Success needs normal.y of at least 0.5 and a collider with
        /// no rigidbody.
        /// </summary>
        private static bool ProbeFloor(Vector3 origin, float distance, ZNetView portal, CapsuleCollider capsule,
                out RaycastHit floor, out string reason) {
            floor = default;
            reason = "missing";
            int count = Physics.RaycastNonAlloc(origin, Vector3.down, floorHits, distance, solids, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped the nearest hit, so the probe fails as buffer_full.
            if (count >= floorHits.Length) { Array.Clear(floorHits, 0, floorHits.Length); reason = "buffer_full"; return false; }
            float closest = float.PositiveInfinity;
            for (int i = 0; i < count; i++) {
                // Each slot is cleared as it is read, leaving the shared buffer empty for the next
                // query.
                RaycastHit hit = floorHits[i]; floorHits[i] = default;
                Collider collider = hit.collider;
                if (collider == null) continue;
                if (collider == capsule) continue;
                if (capsule.attachedRigidbody != null && collider.attachedRigidbody == capsule.attachedRigidbody)
                    continue;
                if (portal != null && collider.GetComponentInParent<ZNetView>() == portal) continue;
                if (hit.distance < closest) { floor = hit; closest = hit.distance; }
            }
            if (floor.collider == null) return false;
            if (floor.normal.y < 0.5f) { reason = "steep"; return false; }
            if (floor.collider.attachedRigidbody != null) { reason = "dynamic"; return false; }
            reason = "static";
            return true;
        }

        /// <summary>
        /// Measures how far the capsule bottom stood above the source floor, then asks
        /// ArrivalClearance to reproduce that height over the exit floor. On any failure, point is
        /// unchanged and alignmentReason records why.
        /// </summary>
        private static void AlignFloor(Vector3 sourceFeet, TeleportWorld source, ZDO target,
                Aperture exit, Vector3 scale, CapsuleCollider capsule, ref Vector3 point) {
            // NaN marks values that were not measured; they stay NaN on an early return.
            exitAlignment = 0f; sourceFloorClearance = targetFloorOffset = float.NaN;
            if (!ProbeFloor(sourceFeet + Vector3.up, 3f, source.GetComponent<ZNetView>(), capsule,
                    out RaycastHit sourceFloor, out string sourceReason)) {
                alignmentReason = "source_" + sourceReason;
                return;
            }
            // Offset from transform origin to capsule bottom: scaled centre height minus half the
            // scaled height. For example, centre 0.9 and height 1.8 at scale 1 give 0.
            float imageFootToCapsule = Vector3.Scale(capsule.center, scale).y
                - capsule.height * Mathf.Abs(scale.y) * 0.5f;
            sourceFloorClearance = sourceFeet.y + imageFootToCapsule - sourceFloor.point.y;
            // Only source clearances from -0.08 to 1.75 m are projected.
            if (sourceFloorClearance < -0.08f
                    || sourceFloorClearance > 1.75f) { alignmentReason = "source_clearance_out_of_range"; return; }

            Vector3 nominal = target.GetPosition() + target.GetRotation() * exit.Center;
            // The exit ray starts 0.25 m above the opening centre at the mapped x and z, and
            // reaches one opening height plus 1 m down.
            if (!ProbeFloor(new Vector3(point.x, nominal.y + 0.25f, point.z), exit.Height + 1f,
                    ZNetScene.instance.FindInstance(target), capsule, out RaycastHit exitFloor,
                    out string targetReason)) {
                alignmentReason = "target_" + targetReason;
                return;
            }
            // Measured from nominal.y - exit.Height. An offset beyond 0.75 m either way is not
            // treated as this opening's floor.
            targetFloorOffset = exitFloor.point.y - (nominal.y - exit.Height);
            if (Math.Abs(targetFloorOffset) > 0.75f) { alignmentReason = "target_outside_opening"; return; }
            // Grounded projection is tried first, then the airborne one. If both fail, point stays
            // at its mapped height.
            if (Core.ArrivalClearance.ProjectFeet(sourceFeet.y, sourceFloor.point.y, exitFloor.point.y,
                    imageFootToCapsule, point.y, out float projectedY)) {
                exitAlignment = projectedY - point.y;
                point.y = projectedY;
                alignmentReason = "aligned";
            } else if (Core.ArrivalClearance.ProjectAirborneFeet(sourceFeet.y, sourceFloor.point.y,
                    exitFloor.point.y, imageFootToCapsule, point.y, out projectedY)) {
                exitAlignment = projectedY - point.y;
                point.y = projectedY;
                alignmentReason = "airborne_aligned";
            } else {
                alignmentReason = "projection_limit";
            }
        }

        /// <summary>
        /// Stores the distance PortalThreshold.Move shifted the candidate, which SafeArrival then
        /// checks.
        /// </summary>
        private static void ClearThreshold(ref Vector3 point, Quaternion rotation, Vector3 scale,
                CapsuleCollider capsule, float radius, ZDO target) {
            exitThresholdShift = PortalThreshold.Move(ref point, rotation, scale, capsule, radius, target);
        }

        /// <summary>
        /// Checks finite coordinates, a radius in (0, 1], loaded zones at the point and 2 m ahead,
        /// an allowed static floor, a lift step whose capsule overlaps nothing, and ground 1.5 m
        /// ahead. arrival only changes when a lift step clears.
        /// </summary>
        private static bool SafeArrival(Vector3 point, Quaternion rotation, Vector3 scale,
                CapsuleCollider capsule, float radius, ZDO target, out Vector3 arrival, out string reason) {
            // Outputs start at neutral values, so an early return reports no lift, shift or
            // blocker.
            arrival = point; reason = "arrival_floor_not_ready"; exitBlocker = "none"; exitLift = exitFloorCorrection = exitThresholdShift = 0f;
            if (!Core.Rules.Finite(point.x) || !Core.Rules.Finite(point.y) || !Core.Rules.Finite(point.z)
                    || radius <= 0f || radius > 1f) return false;
            Vector3 direction = target.GetRotation() * Vector3.forward;
            if (!ZoneSystem.instance.IsZoneLoaded(point) || !ZoneSystem.instance.IsZoneLoaded(point + direction * 2f))
                return false;
            ZNetView portal = ZNetScene.instance.FindInstance(target);
            if (!ProbeFloor(point + Vector3.up, 3f, portal, capsule, out RaycastHit floor, out string floorReason)) {
                reason = "arrival_floor_" + floorReason;
                return false;
            }
            float imageFootToCapsule = Vector3.Scale(capsule.center, scale).y
                - capsule.height * Mathf.Abs(scale.y) * 0.5f;
            // Positive when the floor is above the capsule bottom, meaning the mapped point would
            // sit below ground.
            float floorCorrection = floor.point.y - (point.y + imageFootToCapsule);
            exitFloorCorrection = floorCorrection;
            if (!Core.ArrivalClearance.FloorAllowed(floorCorrection, sourceFloorClearance)) {
                reason = "arrival_floor_height_mismatch";
                return false;
            }

            // Distance from capsule centre to each end-sphere centre. For example, height 1.8 and
            // radius 0.5 give 0.4.
            float half = Mathf.Max(0f, capsule.height * Mathf.Abs(scale.y) * 0.5f - radius);
            bool lifted = false;
            // Up to four lift steps from ArrivalClearance.Lift are tried in order; the first whose
            // capsule overlaps nothing is taken.
            for (int step = 0; step < 4; step++) {
                if (!Core.ArrivalClearance.Lift(floorCorrection, step, sourceFloorClearance, out float lift)) break;
                Vector3 candidate = point + Vector3.up * lift;
                ClearThreshold(ref candidate, rotation, scale, capsule, radius, target);
                // When the threshold step moved the candidate, it must again be in a loaded zone
                // and over an allowed floor, or that step is skipped.
                if (exitThresholdShift > 0f && (!ZoneSystem.instance.IsZoneLoaded(candidate)
                        || !ProbeFloor(candidate + Vector3.up, 3f, portal, capsule, out RaycastHit candidateFloor, out _)
                        || !Core.ArrivalClearance.FloorAllowed(
                            candidateFloor.point.y - (candidate.y + imageFootToCapsule), sourceFloorClearance))) continue;
                Vector3 center = candidate + rotation * Vector3.Scale(capsule.center, scale);
                // The test radius is 0.03 smaller than the capsule, but at least 0.05, so touching
                // surfaces do not count as overlaps.
                int count = Physics.OverlapCapsuleNonAlloc(center + Vector3.up * half, center - Vector3.up * half,
                    Math.Max(0.05f, radius - 0.03f), exitOverlaps, bodies, QueryTriggerInteraction.Ignore);
                bool blocked = count >= exitOverlaps.Length;
                if (blocked) exitBlocker = "overlap_buffer_full";
                for (int i = 0; i < count; i++) {
                    Collider hit = exitOverlaps[i]; exitOverlaps[i] = null;
                    if (hit == null || hit == capsule) continue;
                    if (capsule.attachedRigidbody != null && hit.attachedRigidbody == capsule.attachedRigidbody)
                        continue;
                    // Any other collider blocks the step; exitBlocker names the last one found,
                    // for the fallback report.
                    blocked = true;
                    ZNetView owner = hit.GetComponentInParent<ZNetView>();
                    exitBlocker = ((owner != null ? owner.name : hit.transform.root.name) + "/" + hit.name)
                        .Replace(' ', '_') + "_layer_" + hit.gameObject.layer;
                }
                if (!blocked) { arrival = candidate; exitLift = lift; exitBlocker = "none"; lifted = true; break; }
            }
            if (!lifted) { reason = "arrival_capsule_blocked"; return false; }
            // A loaded zone and solid ground 1.5 m in front of the arrival are required before the
            // move is accepted.
            if (!ZoneSystem.instance.IsZoneLoaded(arrival + direction * 1.5f) || !Physics.Raycast(
                    arrival + direction * 1.5f + Vector3.up, Vector3.down, out RaycastHit exit,
                    3f, solids, QueryTriggerInteraction.Ignore)) {
                reason = "exit_corridor_not_ready"; return false;
            }
            reason = "ready";
            return true;
        }

        /// <summary>
        /// Only logs the reason, the client state and the latest probe values; it changes no
        /// crossing state.
        /// </summary>
        private static void Fallback(string reason) {
            PortalClient client = Plugin.Instance?.Client; Player player = Player.m_localPlayer;
            PortalDiagnostics.Event("fallback", "reason=" + reason
                + " selected=" + (client?.Selected != null) + " airborne=" + (player != null && !player.IsOnGround())
                + " velocity_y=" + (player == null ? 0f : player.GetVelocity().y).ToString("F3")
                + " objects_ready=" + (client?.ArrivalObjectsReady ?? false)
                + " full_manifest=" + (client?.FullManifest ?? false)
                + " stable_s=" + (client?.StableSeconds ?? 0d).ToString("F3")
                + " reply_age_s=" + (client?.ReplyAge ?? float.PositiveInfinity).ToString("F3")
                + " exit_floor_correction_y=" + exitFloorCorrection.ToString("F3")
                + " exit_alignment_y=" + exitAlignment.ToString("F3")
                + " exit_threshold_shift=" + exitThresholdShift.ToString("F3")
                + " alignment=" + alignmentReason
                + " source_floor_clearance_y=" + sourceFloorClearance.ToString("F3")
                + " target_floor_offset_y=" + targetFloorOffset.ToString("F3")
                + (reason == "arrival_capsule_blocked" ? " exit_blocker=" + exitBlocker : "")
                + " " + client?.MissingSummary());
        }

        /// <summary>
        /// Releases any earlier hold, then hides the exit portal's found-target particles for up to
        /// 2 seconds.
        /// </summary>
        private static void HideExitEffect(ZDO target) {
            RestoreExitEffect();
            TeleportWorld portal = ZNetScene.instance.FindInstance(target)?.GetComponent<TeleportWorld>();
            if (portal == null || portal.m_target_found == null) return;
            exitParticles = portal.m_target_found.GetComponentsInChildren<ParticleSystemRenderer>(true);
            PortalEffects.Hold(exitParticles);
            exitPosition = target.GetPosition();
            exitRotation = target.GetRotation();
            exitEffectUntil = Time.unscaledTime + 2f;
        }

        private static void RestoreExitEffect() {
            PortalEffects.Release(exitParticles);
            exitParticles = null;
        }

        /// <summary>
        /// Same neutral values as at the start of TryComplete, so fallback logs reflect only the
        /// current attempt.
        /// </summary>
        private static void ResetExitProbe() {
            exitLift = exitThresholdShift = exitAlignment = exitFloorCorrection = 0f;
            sourceFloorClearance = targetFloorOffset = float.NaN;
            alignmentReason = "not_checked";
            exitBlocker = "none";
        }

        /// <summary>
        /// Clears all crossing, guard, effect and preview state, and lets PreviewReady probe again
        /// on its next call.
        /// </summary>
        internal static void Reset() {
            ResetExitProbe(); RestoreExitEffect(); sampledPortal = crossing = pending = null; attempting = NaturalTrigger = false;
            blockedExit = ZDOID.None; blockedUntil = 0f; movedFrame = -1;
            lastTraveller = null; lastArrivalAt = -10f;
            previewPlayer = null; previewPortal = null; previewTarget = ZDOID.None;
            previewCheckAt = 0f; previewClear = false;
        }

        /// <summary>
        /// Shared orientation and pair check. allowUnloaded is only used when arming.
        /// </summary>
        private static bool SupportedPair(TeleportWorld source, ZDO target, bool allowUnloaded = false) =>
            PortalPairGeometry.Supported(source, target, ZNetScene.instance, allowUnloaded);

        // The automatic arrival point is cached briefly.
        internal static bool PreviewReady(PortalClient client, Player player, out string reason) {
            // Runs MapArrival, AlignFloor and SafeArrival on a predicted arrival for the selected
            // pair and returns whether it would clear. It keeps separate copies of the probe
            // outputs for PreviewProbeDetails.
            reason = "player_not_eligible";
            if (!Eligible(player)) return false;
            TeleportWorld source = client.Selected; ZDO target = client.Target;
            if (!PortalAccess.Allowed(source, player, out reason)) return false;
            if (!SupportedPair(source, target)) { reason = "unsupported_portal_orientation_or_pair"; return false; }
            Rigidbody body = player.GetComponent<Rigidbody>();
            CapsuleCollider capsule = player.GetComponent<CapsuleCollider>();
            if (body == null || body.isKinematic || capsule == null || capsule.direction != 1 || GameCamera.instance == null) {
                reason = "unsupported_player_or_camera"; return false;
            }
            Vector3 sourcePosition = source.transform.position, targetPosition = target.GetPosition();
            Vector3 scale = player.transform.lossyScale;
            Quaternion sourceRotation = source.transform.rotation, targetRotation = target.GetRotation();
            Aperture sourceOpening = PortalAperture.Get(source, client.Source);
            float radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            // The probe is redone when the player, portal, client epoch, target, either pose or
            // the player scale changes, or when the cache time passes.
            if (previewPlayer != player || previewPortal != source || previewEpoch != client.Epoch
                    || previewTarget != target.m_uid || sourcePosition != previewSourcePosition
                    || targetPosition != previewTargetPosition || scale != previewScale || sourceRotation != previewSourceRotation
                    || targetRotation != previewTargetRotation || Time.unscaledTime >= previewCheckAt) {
                Vector3 localFoot = source.transform.InverseTransformPoint(player.transform.position) - sourceOpening.Center;
                float footHeight = localFoot.y;
                // ArrivalClearance.PreviewLane picks a crossing x from the player's current
                // offset, the opening width and the radius.
                previewLane = Core.ArrivalClearance.PreviewLane(localFoot.x, sourceOpening.Width, radius);
                // Floor is sampled just in front of the source opening on that lane. When found,
                // footHeight comes from the floor instead of the player's current height.
                if (ProbeFloor(source.transform.TransformPoint(sourceOpening.Center + new Vector3(previewLane, 0f, radius + 0.12f))
                            + Vector3.up, 4f, source.GetComponent<ZNetView>(), capsule, out RaycastHit floor, out _)) {
                    float imageFootToCapsule = Vector3.Scale(capsule.center, scale).y
                        - capsule.height * Mathf.Abs(scale.y) * 0.5f;
                    footHeight = source.transform.InverseTransformPoint(floor.point - Vector3.up * imageFootToCapsule).y
                        - sourceOpening.Center.y;
                }
                previewPlayer = player; previewPortal = source; previewEpoch = client.Epoch;
                previewTarget = target.m_uid; previewSourcePosition = sourcePosition; previewTargetPosition = targetPosition;
                previewScale = scale; previewSourceRotation = sourceRotation; previewTargetRotation = targetRotation;
                // The result stays cached for 0.1 seconds unless a key changes.
                previewFootHeight = footHeight; previewCheckAt = Time.unscaledTime + 0.1f;
                TeleportWorld targetPortal = ZNetScene.instance.FindInstance(target).GetComponent<TeleportWorld>();
                Aperture exitOpening = PortalAperture.Get(targetPortal, target);
                // Depth 0 makes MapArrival place the point at the minimum radius + 0.12 in front
                // of the exit.
                Vector3 nominalPoint = MapArrival(target, exitOpening,
                    new Vector3(previewLane, footHeight, 0f), radius);
                // The source foot for alignment is at the same lane and height, radius + 0.12 in
                // front of the entry opening.
                AlignFloor(source.transform.TransformPoint(sourceOpening.Center
                    + new Vector3(previewLane, footHeight, radius + 0.12f)), source, target, exitOpening, scale,
                    capsule, ref nominalPoint);
                previewClear = SafeArrival(nominalPoint, targetRotation, scale, capsule, radius, target,
                    out Vector3 ignoredArrival, out previewReason);
                // Copied right after the probe, because a real crossing overwrites the shared exit
                // fields.
                previewBlocker = exitBlocker;
                previewLift = exitLift;
                previewThresholdShift = exitThresholdShift;
                previewAlignmentReason = alignmentReason;
                previewSourceFloorClearance = sourceFloorClearance;
                previewTargetFloorOffset = targetFloorOffset;
            }
            reason = previewReason;
            return previewClear;
        }
    }
}
