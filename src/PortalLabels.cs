/*
 * Keeps creature name labels coherent while a portal shows a fresh image of another place. Local
 * labels are captured through a Harmony postfix and given a CanvasGroup; each frame, Draw sets to
 * zero the alpha of those whose characters lie on one side of the aperture plane and whose screen
 * bounds overlap the portal outline projected to the screen. If the image is fresh and the frame
 * budget allows, Draw then fills up to eight reusable label copies with destination characters.
 * Each copy is placed by mapping the character's head from the image camera's viewport onto the
 * aperture, after raycasts on both sides confirm it is visible. Time, ray and creation caps bound
 * each frame, and any exception latches the whole feature off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using InstaPort.Core;

namespace InstaPort
{
    /// <summary>
    /// The postfix hands the hud instance and character to the client's label tracker;
    /// null-conditionals skip it when the plugin or client is absent.
    /// </summary>
    internal static class TrackEnemyLabel
    {
        private static void Postfix(EnemyHud __instance, Character c)
        {
            Plugin.Instance?.Client?.Labels.Capture(__instance, c);
        }
    }
    /// <summary>
    /// The prefix returns every captured local label to full opacity before the patched method
    /// runs.
    /// </summary>
    internal static class RestoreEnemyLabels
    {
        private static void Prefix()
        {
            Plugin.Instance?.Client?.Labels.RestoreLocal();
        }
    }
    /// <summary>Destination-only creature names inside a fresh portal image.</summary>
    internal sealed class PortalLabels : IDisposable
    {
        /// <summary>
        /// The number of remote label slots; at most this many destination names are shown at once.
        /// </summary>
        private const int Limit = 8;
        /// <summary>
        /// A local label with a CanvasGroup added so Draw can hide it through alpha without
        /// deactivating the game object.
        /// </summary>
        private sealed class NativeTag
        {
            internal Character Character;
            internal GameObject Gui;
            internal RectTransform Rect;
            internal CanvasGroup Mask;
        }
        /// <summary>
        /// Name holds the last localized string, so the text and size are recomputed only when it
        /// changes.
        /// </summary>
        private sealed class RemoteTag
        {
            internal Character Character;
            internal TextMeshProUGUI Text;
            internal string Name;
        }
        /// <summary>
        /// Reflected access to EnemyHud's private dictionary of per-character hud data and to each
        /// entry's gui object.
        /// </summary>
        private static readonly FieldInfo huds =
            AccessTools.Field(typeof(EnemyHud), "m_huds");
        private static readonly FieldInfo gui =
            AccessTools.Field(AccessTools.Inner(typeof(EnemyHud),
            "HudData"), "m_gui");
        /// <summary>
        /// The layers that occlusion rays test; a hit on any of them, other than the ignored
        /// character, blocks a label.
        /// </summary>
        private static readonly int solids = LayerMask.GetMask("Default",
            "static_solid", "Default_small", "piece", "terrain", "vehicle",
            "character", "character_net", "character_noenv");
        private readonly Dictionary<Character,NativeTag> native =
            new Dictionary<Character,NativeTag>();
        /// <summary>
        /// A reused buffer of dead entries, removed after enumeration because a dictionary cannot
        /// change while it is being enumerated.
        /// </summary>
        private readonly List<Character> stale = new List<Character>();
        private readonly RemoteTag[] tags = new RemoteTag[Limit];
        private readonly WindowPolygon polygon = new WindowPolygon(64);
        private readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// A result buffer of 16; a cast that fills it is treated as blocked, since further hits
        /// cannot be checked.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[16];
        private readonly Stopwatch clock = new Stopwatch();
        private EnemyHud owner;
        private Canvas canvas;
        private ZDOID target;
        private TeleportWorld source;
        /// <summary>
        /// The cursor persists across frames so the search for candidates continues round-robin;
        /// rays and creates are reset each frame.
        /// </summary>
        private int cursor, rays, creates;
        private bool failed;
        internal int LocalHidden { get; private set; }
        internal int RemoteShown { get; private set; }
        internal double CpuMs { get; private set; }
        /// <summary>
        /// Records each character's label once; an entry whose gui was destroyed is replaced with a
        /// fresh one. Players, bosses and frames with no selected portal are ignored.
        /// </summary>
        internal void Capture(EnemyHud hud, Character character)
        {
            if (failed || Plugin.Instance?.Client?.Selected == null ||
                character == null || character.IsPlayer() ||
                character.IsBoss()) return;
            try
            {
                NativeTag old;
                if (native.TryGetValue(character, out old) && old.Gui != null)
                    return;
                IDictionary data = huds?.GetValue(hud) as IDictionary;
                object hudData = data == null ? null : data[character];
                GameObject canvas = hudData == null ? null :
                    gui?.GetValue(hudData) as GameObject;
                if (canvas == null) return;
                RectTransform text = canvas.transform.Find("Name") as
                    RectTransform;
                if (text == null) return;
                CanvasGroup mask = canvas.AddComponent<CanvasGroup>();
                mask.alpha = 1f;
                mask.blocksRaycasts = false;
                mask.interactable = false;
                native[character] = new NativeTag {
                    Character = character, Gui = canvas,
                    Rect = text, Mask = mask };
            }
            catch (Exception exception) { Disable(exception); }
        }
        /// <summary>
        /// Sets any hidden local label back to alpha 1; Draw calls it first so the hiding is
        /// decided anew each frame.
        /// </summary>
        internal void RestoreLocal()
        {
            foreach (KeyValuePair<Character,NativeTag> pair in native)
                if (pair.Value.Mask != null && pair.Value.Mask.alpha != 1f)
                    pair.Value.Mask.alpha = 1f;
            LocalHidden = 0;
        }
        /// <summary>
        /// Order matters: restore local labels, rebuild the screen outline, hide overlapped local
        /// labels, prune dead entries, then, only for a fresh image within budget, refresh existing
        /// remote labels and fill free slots.
        /// </summary>
        internal void Draw(Camera main, PortalView view,
            PerformanceBudget budget)
        {
            RestoreLocal(); RemoteShown = 0;
            if (failed) return;
            clock.Restart(); creates = rays = 0;
            try
            {
                EnemyHud hud = EnemyHud.instance;
                if (hud != owner)
                {
                    // The copies live under the previous hud's root, so a new hud instance
                    // destroys them and looks up its canvas again.
                    ClearNames(); owner = hud;
                    canvas = hud == null ? null :
                        hud.m_hudRoot.GetComponentInParent<Canvas>();
                }
                if (hud == null || main == null || !view.HasImage ||
                    Hud.IsUserHidden() || Player.m_localPlayer == null ||
                    Player.m_localPlayer.IsTeleporting())
                { Hide(); return; }
                // A different portal or target makes the current remote assignments meaningless,
                // so the slots are emptied and the search restarts at index 0.
                if (source != view.ImagePortal || target !=
                    view.FrameTarget)
                {
                    ClearCharacters();
                    source = view.ImagePortal; target = view.FrameTarget;
                    cursor = 0;
                }
                Aperture entry = view.FrameEntry;
                polygon.Count = entry.Outline.Length;
                for (int i = 0; i < polygon.Count; i++)
                {
                    Vector2 o = entry.Outline[i];
                    Vector3 p = Utils.WorldToScreenPointScaled(main,
                        source.transform.TransformPoint(entry.Center +
                            new Vector3(o.x, o.y, 0f)));
                    // If any outline point projects behind the camera, the outline cannot be
                    // trusted, so all labels go back to their normal state.
                    if (p.z <= 0f) { Hide(); return; }
                    polygon.Set(i, p.x, p.y);
                }
                stale.Clear();
                foreach (KeyValuePair<Character,NativeTag> pair in native)
                {
                    NativeTag tag = pair.Value;
                    if (tag.Character == null || tag.Gui == null ||
                        tag.Mask == null) { stale.Add(pair.Key); continue; }
                    // Only active labels whose character's local z is below the aperture centre's
                    // z are tested for overlap.
                    if (!tag.Gui.activeInHierarchy ||
                        source.transform.InverseTransformPoint(
                            tag.Character.GetCenterPoint()).z >=
                            entry.Center.z) continue;
                    BoundsOnScreen(tag.Rect, out float left, out float bottom,
                        out float right, out float top);
                    if (!polygon.Overlaps(left, bottom, right, top)) continue;
                    tag.Mask.alpha = 0f; LocalHidden++;
                }
                foreach (Character character in stale)
                    native.Remove(character);
                // Local hiding stays in effect even when the image is stale or the frame budget is
                // exhausted; only remote labels are cleared.
                if (!view.FreshImage ||
                    !budget.CanWork(Time.unscaledDeltaTime * 1000f,
                        Plugin.MinimumFps.Value))
                { ClearCharacters(); return; }
                // Existing assignments are checked again every frame; a failed placement frees the
                // slot and hides its text.
                for (int i = 0; i < Limit; i++)
                {
                    RemoteTag tag = tags[i];
                    if (tag == null || tag.Character == null) continue;
                    if (!Place(tag, main, view, hud))
                    {
                        tag.Character = null;
                        if (tag.Text != null)
                            tag.Text.gameObject.SetActive(false);
                    }
                }
                List<Character> characters = Character.GetAllCharacters();
                int attempts = 0;
                // At most min(64, count) attempts, 0.45 ms and 24 rays; with 10 characters, each
                // is visited at most once per frame, starting from the cursor.
                while (characters.Count > 0 && attempts++ <
                    Math.Min(64, characters.Count) &&
                    clock.Elapsed.TotalMilliseconds < 0.45 && rays < 24)
                {
                    int slot = -1;
                    for (int i = 0; i < Limit; i++)
                        if (tags[i] == null || tags[i].Character == null)
                        { slot = i; break; }
                    if (slot < 0) break;
                    if (cursor >= characters.Count) cursor = 0;
                    Character candidate = characters[cursor++];
                    if (!Candidate(candidate, view, hud)) continue;
                    bool duplicate = false;
                    for (int i = 0; i < Limit; i++)
                        if (tags[i]?.Character == candidate)
                        { duplicate = true; break; }
                    if (duplicate) continue;
                    if (tags[slot] == null || tags[slot].Text == null)
                    {
                        // Only one label copy is instantiated per frame; a second need ends the
                        // search until the next frame.
                        if (creates++ > 0) break;
                        // Clones the base hud's Name child so the copy keeps the native font and
                        // style.
                        Transform first = hud.m_baseHud.transform
                            .Find("Name");
                        if (first == null) break;
                        GameObject copy = UnityEngine.Object.Instantiate(
                            first.gameObject, hud.m_hudRoot.transform, false);
                        copy.name = "InstaPort destination name";
                        TextMeshProUGUI text = copy
                            .GetComponent<TextMeshProUGUI>();
                        if (text == null)
                        {
                            UnityEngine.Object.Destroy(copy);
                            break;
                        }
                        text.raycastTarget = false;
                        text.enableAutoSizing = false;
                        text.richText = false;
                        text.alignment = TextAlignmentOptions.Center;
                        text.overflowMode = TextOverflowModes.Overflow;
                        // A centred pivot and anchors make the position set in Place mark the
                        // middle of the text.
                        text.rectTransform.pivot = text.rectTransform
                            .anchorMin = text.rectTransform.anchorMax =
                            new Vector2(0.5f, 0.5f);
                        tags[slot] = new RemoteTag { Text = text };
                        // Stays inactive until Place succeeds, so a copy never appears at its
                        // default position.
                        copy.SetActive(false);
                    }
                    tags[slot].Character = candidate;
                    if (!Place(tags[slot], main, view, hud))
                    {
                        tags[slot].Character = null;
                        tags[slot].Text.gameObject.SetActive(false);
                    }
                }
            }
            catch (Exception exception) { Disable(exception); }
            finally
            {
                clock.Stop();
                // Exponential smoothing: a previous average of 1.0 and a 0.5 ms frame give 0.9.
                CpuMs = CpuMs * 0.8 + clock.Elapsed.TotalMilliseconds * 0.2;
            }
        }
        /// <summary>
        /// The range is measured from the portal exit, with the hud's show distance clamped to
        /// 10–25; a value of 40 gives a squared limit of 625.
        /// </summary>
        private bool Candidate(Character c, PortalView view, EnemyHud hud)
        {
            return c != null && !c.IsPlayer() && !c.IsDead() &&
                !c.m_hideHud && c.gameObject.activeInHierarchy &&
                (c.GetCenterPoint() - view.FrameExit).sqrMagnitude <
                Mathf.Pow(Mathf.Clamp(hud.m_maxShowDistance, 10f, 25f), 2f);
        }
        /// <summary>
        /// Fails when out of time or rays, off the image, outside the outline, hidden from the
        /// image camera at both the centre and 80% toward the top, or blocked between the local
        /// camera and the aperture point.
        /// </summary>
        private bool Place(RemoteTag tag, Camera main, PortalView view,
            EnemyHud hud)
        {
            if (tag.Text == null || !Candidate(tag.Character, view, hud) ||
                clock.Elapsed.TotalMilliseconds >= 0.45 || rays >= 22)
                return false;
            Character character = tag.Character;
            Camera camera = view.ImageCamera;
            Vector3 top = character.GetTopPoint(),
                center = character.GetCenterPoint(),
                anchor = camera.WorldToViewportPoint(top);
            if (anchor.z <= camera.nearClipPlane || anchor.x <= 0f ||
                anchor.x >= 1f || anchor.y <= 0f || anchor.y >= 1f)
                return false;
            // Converts the viewport position to an offset within the aperture's width and height,
            // which is then carried into world space on the source portal.
            WindowPolygon.FromUv(anchor.x, anchor.y, view.FrameEntry.Width,
                view.FrameEntry.Height, out float localX, out float localY);
            Vector3 worldPoint = source.transform.TransformPoint(
                view.FrameEntry.Center + new Vector3(localX, localY, 0f));
            Vector3 screen = Utils.WorldToScreenPointScaled(main, worldPoint);
            if (!polygon.Contains(screen.x, screen.y)) return false;
            if (!RemoteClear(camera, center, character) && !RemoteClear(camera,
                Vector3.Lerp(center, top, 0.8f), character)) return false;
            if (!ClearRay(main.transform.position, worldPoint,
                Player.m_localPlayer)) return false;
            string localized = Localization.instance.Localize(
                character.GetHoverName());
            if (tag.Name != localized)
            {
                tag.Name = localized;
                tag.Text.text = localized;
                // Width is padded by 8 and clamped to 24–360; a preferred size of 100×20 gives
                // 108×24.
                Vector2 size = tag.Text.GetPreferredValues(localized);
                tag.Text.rectTransform.sizeDelta = new Vector2(
                    Mathf.Clamp(size.x + 8f, 24f, 360f), size.y + 4f);
            }
            // Converts the screen point into the hud root's plane through the canvas camera, or
            // with none for an overlay canvas.
            if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(
                hud.m_hudRoot.transform as RectTransform,
                new Vector2(screen.x, screen.y), UiCamera,
                out Vector3 world)) return false;
            tag.Text.rectTransform.position = world;
            BoundsOnScreen(tag.Text.rectTransform, out float left,
                out float bottom, out float right, out float textTop);
            // The whole label rectangle must lie inside the outline, not merely overlap it.
            if (!polygon.Encloses(left, bottom, right, textTop)) return false;
            if (!tag.Text.gameObject.activeSelf)
                tag.Text.gameObject.SetActive(true);
            RemoteShown++;
            return true;
        }
        /// <summary>
        /// Null for overlay canvases, which is what the RectTransformUtility conversions expect in
        /// that mode.
        /// </summary>
        private Camera UiCamera
        {
            get
            {
                return canvas == null || canvas.renderMode ==
                    RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            }
        }
        /// <summary>
        /// Builds an axis-aligned screen rectangle from the four world corners, whatever rotation
        /// or scale the canvas has.
        /// </summary>
        private void BoundsOnScreen(RectTransform rect, out float left,
            out float bottom, out float right, out float top)
        {
            rect.GetWorldCorners(corners);
            left = bottom = float.PositiveInfinity;
            right = top = float.NegativeInfinity;
            for (int i = 0; i < 4; i++)
            {
                Vector2 p = RectTransformUtility.WorldToScreenPoint(
                    UiCamera, corners[i]);
                left = Mathf.Min(left, p.x); right = Mathf.Max(right, p.x);
                bottom = Mathf.Min(bottom, p.y);
                top = Mathf.Max(top, p.y);
            }
        }
        /// <summary>
        /// Starts the ray just beyond the near plane on the line to the point: with near 0.3 and
        /// depth 10, it starts 3.2% of the way.
        /// </summary>
        private bool RemoteClear(Camera camera, Vector3 point, Character c)
        {
            Vector3 viewport = camera.WorldToViewportPoint(point);
            if (viewport.z <= camera.nearClipPlane || viewport.x <= 0f ||
                viewport.x >= 1f || viewport.y <= 0f || viewport.y >= 1f)
                return false;
            Vector3 origin = Vector3.Lerp(camera.transform
                .position, point, (camera.nearClipPlane + 0.02f) /
                viewport.z);
            return ClearRay(origin, point, c);
        }
        /// <summary>
        /// Every call uses up a ray, even one that returns early; past 24 the result is "blocked".
        /// The cast stops 0.025 short so a surface at the endpoint does not count.
        /// </summary>
        private bool ClearRay(Vector3 start, Vector3 end, Character ignore)
        {
            if (++rays > 24) return false;
            Vector3 delta = end - start;
            float distance = delta.magnitude;
            if (distance < 0.04f) return true;
            int count = Physics.RaycastNonAlloc(start, delta / distance,
                hits, distance - 0.025f, solids,
                QueryTriggerInteraction.Ignore);
            if (count == hits.Length) return false;
            for (int i = 0; i < count; i++)
            {
                Collider collider = hits[i].collider;
                // Hits on any collider belonging to the ignored character are skipped, so its own
                // body never blocks its label.
                if (collider == null || (ignore != null &&
                    collider.GetComponentInParent<Character>() == ignore))
                    continue;
                return false;
            }
            return true;
        }
        private void Disable(Exception e)
        {
            // Failure restores the local labels and hides the remote ones; preview and travel keep
            // working.
            failed = true; Hide();
            Plugin.Log.LogWarning(
                "Portal names disabled; preview/travel remain active. " + e);
        }
        /// <summary>
        /// Keeps the text objects for reuse and only hides them and unassigns their characters.
        /// </summary>
        private void ClearCharacters()
        {
            foreach (RemoteTag tag in tags)
                if (tag != null)
                {
                    tag.Character = null;
                    if (tag.Text != null) tag.Text.gameObject.SetActive(false);
                }
            RemoteShown = 0;
        }
        /// <summary>
        /// Destroys the copies and empties the slots; Draw calls this when the hud instance
        /// changes, as does Dispose.
        /// </summary>
        private void ClearNames()
        {
            for (int i = 0; i < Limit; i++)
            {
                if (tags[i]?.Text != null)
                    UnityEngine.Object.Destroy(tags[i].Text.gameObject);
                tags[i] = null;
            }
        }
        /// <summary>
        /// Forgetting source and target makes the next Draw reset its slots and cursor.
        /// </summary>
        internal void Hide() { RestoreLocal(); ClearCharacters(); source = null; target = ZDOID.None; }
        public void Dispose()
        {
            // The CanvasGroups added by Capture are removed too, so local labels are left as they
            // were before capture.
            Hide(); ClearNames();
            foreach (KeyValuePair<Character,NativeTag> pair in native)
                if (pair.Value.Mask != null)
                    UnityEngine.Object.Destroy(pair.Value.Mask);
            native.Clear();
        }
    }
}
