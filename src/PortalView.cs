using System;
using System.Diagnostics;
using HarmonyLib;
using InstaPort.Core;
using UnityEngine;

namespace InstaPort
{
    sealed class PortalView : IDisposable
    {
        const double Fade = .15;

        Camera camera;
        GameObject surface;
        Mesh mesh;
        MeshRenderer renderer;
        Material material;
        RenderTexture texture;
        TeleportWorld portal;
        ParticleSystemRenderer[] particles;
        ParticleSystemRenderer[] exitParticles;
        ZDOID exitId;
        float lastFrame;
        float statsStart;
        Vector3 frameEye;
        int frameCount;
        bool shown;
        bool fadeSupported;
        int size;
        float nextResize;

        internal string Visibility { get; private set; } = "no_image";
        int geometryRevision = -1;
        readonly PreviewPacer pacer = new PreviewPacer();
        readonly PreviewFade fade = new PreviewFade();
        readonly PortalEnvironment environmentSampler = new PortalEnvironment();
        readonly FrameSamples renderGaps = new FrameSamples(256);
        double cpuMs = 1;
        readonly Stopwatch clock = new Stopwatch();
        float appliedOpacity = -1;

        internal float ActualFps { get; private set; }
        internal float ScheduledFps { get; private set; }
        internal float GapP95Ms { get; private set; }
        internal float GapMaxMs { get; private set; }
        /// <summary>
        /// Reads -1 while no frame exists.
        /// </summary>
        internal float FrameAgeMs => lastFrame > 0 ? (Time.unscaledTime - lastFrame) * 1000 : -1;
        internal int TextureSize => size;
        internal string SurfaceShader => material == null ? "none" : material.shader.name;
        internal string TextureFormat => texture == null ? "none" : texture.format.ToString();
        internal string RenderPath => camera == null ? "none" : camera.actualRenderingPath.ToString();
        internal int VisibilityChanges { get; private set; }
        internal float Opacity => fade.Opacity;
        internal string EnvironmentName => environmentSampler.Name;
        internal double LastCpuMs => cpuMs;
        internal int CameraPasses { get; private set; }
        internal double LastSetupMs { get; private set; }
        /// <summary>
        /// Any frame data in use needs every part of the preview to exist and a render to have
        /// completed.
        /// </summary>
        bool ValidFrame => camera != null && portal != null && renderer != null && FrameEntry != null &&
            lastFrame > 0 && texture != null && texture.IsCreated();
        internal bool HasImage => ValidFrame && renderer.enabled && fade.Opacity > 0f;
        internal bool Matches(TeleportWorld source, ZDO target) => ValidFrame && portal == source && target != null &&
            FrameTarget == target.m_uid;
        /// <summary>
        /// Fresh means fully faded in and rendered within the last 0.15 s.
        /// </summary>
        internal bool FreshImage => HasImage && fade.Opacity >= .99f && shown && Time.unscaledTime - lastFrame < .15f;
        internal Camera ImageCamera => camera;
        internal TeleportWorld ImagePortal => portal;
        internal Aperture FrameEntry { get; private set; }
        internal Vector3 FrameExit { get; private set; }
        internal ZDOID FrameTarget { get; private set; }

        void Ensure(Camera main, TeleportWorld source, ZDO z, PerformanceBudget budget)
        {
            if (camera == null)
            {
                var go = new GameObject("InstaPort preview camera");
                go.hideFlags = HideFlags.HideAndDontSave;
                camera = go.AddComponent<Camera>();
                camera.enabled = false;
                camera.useOcclusionCulling = false;
                camera.depthTextureMode = DepthTextureMode.None;
                camera.clearFlags = CameraClearFlags.Skybox;
                camera.layerCullSpherical = true;

                var shader = Shader.Find("Sprites/Default");
                if (shader == null || !shader.isSupported)
                    shader = Shader.Find("Unlit/Texture");
                if (shader == null || !shader.isSupported)
                    throw new InvalidOperationException("No supported unlit portal surface shader in this player.");
                material = new Material(shader)
                {
                    name = "InstaPort window",
                    hideFlags = HideFlags.HideAndDontSave
                };
                // Fading needs Sprites/Default with _Color; the Unlit/Texture fallback shows or
                // hides without alpha.
                fadeSupported = shader.name == "Sprites/Default" && material.HasProperty("_Color");
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            }

            var current = PortalAperture.Get(source, z);
            // Screen-space bounds of the opening as the main camera sees it. Outline points behind
            // the camera are skipped, so if none is in front the span passed to TextureSize is
            // negative.
            float left = float.MaxValue, bottom = float.MaxValue, right = float.MinValue, top = float.MinValue;
            foreach (var p in current.Outline)
            {
                var sp = main.WorldToScreenPoint(source.transform.TransformPoint(current.Center + new Vector3(p.x, p.y)));
                if (sp.z <= 0) continue;
                left = Mathf.Min(left, sp.x); right = Mathf.Max(right, sp.x);
                bottom = Mathf.Min(bottom, sp.y); top = Mathf.Max(top, sp.y);
            }
            int wanted = PreviewDetail.TextureSize(Mathf.Max(right - left, top - bottom), Plugin.Resolution.Value, budget.Tier);
            var wantedFormat = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RGB111110Float)
                ? RenderTextureFormat.RGB111110Float : RenderTextureFormat.RGB565;
            if (!SystemInfo.SupportsRenderTextureFormat(wantedFormat))
                throw new InvalidOperationException("No supported opaque RGB portal render target.");
            int wantedAntiAliasing = 1;
            // Grow the texture at once, but shrink only when the wanted size drops to 75% or less,
            // and at most every half second. At 512 px, a wanted 400 keeps 512 while 384 shrinks
            // it.
            bool resize = size != wanted && Time.unscaledTime >= nextResize && (wanted > size || wanted <= size * .75f);
            if (texture == null || resize || texture.format != wantedFormat ||
                texture.antiAliasing != wantedAntiAliasing || !texture.IsCreated())
            {
                if (texture != null)
                {
                    // Detach before release so the camera never holds a destroyed target.
                    camera.targetTexture = null;
                    texture.Release();
                    UnityEngine.Object.Destroy(texture);
                }
                size = wanted;
                nextResize = Time.unscaledTime + .5f;
                texture = new RenderTexture(size, size, 24, wantedFormat)
                {
                    name = "InstaPort live view",
                    hideFlags = HideFlags.HideAndDontSave,
                    antiAliasing = wantedAntiAliasing,
                    useMipMap = false,
                    autoGenerateMips = false,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                if (!texture.Create() || texture.format != wantedFormat)
                    throw new InvalidOperationException("The opaque portal render target could not be created: " + wantedFormat);
                camera.targetTexture = texture;
                material.mainTexture = texture;
                // A new texture has no image yet; ValidFrame stays false until the next render.
                lastFrame = 0;
                PortalDiagnostics.Event("preview_surface", "shader=" + SurfaceShader + " format=" + TextureFormat +
                    " opaque_rgb=true texture_px=" + size +
                    " camera_path=Forward fade_supported=" + fadeSupported + " fade_s=" + Fade);
            }

            // The surface is rebuilt only for another portal or a new aperture revision.
            if (portal == source && surface != null && geometryRevision == current.Revision) return;

            ResetSurface();
            portal = source;
            geometryRevision = current.Revision;
            surface = new GameObject("InstaPort aperture");
            surface.hideFlags = HideFlags.DontSave;
            surface.transform.SetParent(portal.transform, false);
            surface.transform.localPosition = current.Center;
            surface.layer = LayerMask.NameToLayer("Default");
            mesh = new Mesh { name = "InstaPort fitted opening" };
            int n = current.Outline.Length;
            var vertices = new Vector3[n + 1];
            var uvs = new Vector2[n + 1];
            var colors = new Color[n + 1];
            var triangles = new int[n * 6];
            vertices[0] = new Vector3(current.Fan.x, current.Fan.y, 0); uvs[0] = TexturePoint(current.Fan, current); colors[0] = Color.white;
            for (int i = 0; i < n; i++)
            {
                var p = current.Outline[i];
                vertices[i + 1] = new Vector3(p.x, p.y, 0);
                uvs[i + 1] = TexturePoint(p, current); colors[i + 1] = Color.white;
                // Wraps the last edge back to the first outline vertex. With n = 4 and i = 3, next
                // is 1.
                int next = (i + 1) % n + 1;
                // Each edge gets both windings, so the fan shows from either side. That is why the
                // array holds n * 6 indices.
                triangles[i * 6] = 0; triangles[i * 6 + 1] = i + 1; triangles[i * 6 + 2] = next;
                triangles[i * 6 + 3] = 0; triangles[i * 6 + 4] = next; triangles[i * 6 + 5] = i + 1;
            }
            mesh.vertices = vertices; mesh.uv = uvs; mesh.colors = colors; mesh.triangles = triangles;
            mesh.RecalculateBounds(); mesh.RecalculateNormals();
            surface.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = surface.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            renderer.enabled = false;

            // Includes inactive children, so the particles are found even while the marker object
            // is off.
            particles = portal.m_target_found == null ? new ParticleSystemRenderer[0] :
                portal.m_target_found.GetComponentsInChildren<ParticleSystemRenderer>(true);
        }

        /// <summary>
        /// Maps outline coordinates to texture space with x mirrored. x = Width gives u = 0, x =
        /// -Width gives u = 1, and y = Height gives v = 1.
        /// </summary>
        static Vector2 TexturePoint(Vector2 point, Aperture opening) =>
            new Vector2(.5f - point.x / (opening.Width * 2), .5f + point.y / (opening.Height * 2));

        internal void Render(Camera main, TeleportWorld source, ZDO sourceZdo, ZDO target, PerformanceBudget budget)
        {
            if (main == null)
            {
                Hide("main_camera_missing");
                return;
            }
            if (!pacer.Due(Time.unscaledTime))
            {
                Hold("showing", main);
                return;
            }
            clock.Restart();
            Ensure(main, source, sourceZdo, budget);
            var current = PortalAperture.Get(source, sourceZdo);
            var destinationInstance = ZNetScene.instance.FindInstance(target);
            var destination = destinationInstance == null ? null : destinationInstance.GetComponent<TeleportWorld>();
            if (destination == null)
            {
                Hide("destination_portal_missing"); return;
            }
            var exitAperture = PortalAperture.Get(destination, target);
            // The eye is mirrored through the exit, with x and z negated. It is scaled by the
            // ratio of the two openings, so an eye 0.5 right of a 2-wide source sits 1.0 to the
            // other side of a 4-wide exit.
            var eyeInSource = source.transform.InverseTransformPoint(main.transform.position) - current.Center;
            var eyeFromExit = new Vector3(-eyeInSource.x * exitAperture.Width / current.Width,
                                          eyeInSource.y * exitAperture.Height / current.Height, -eyeInSource.z);
            ApertureFrustum lens;
            // Fails when the eye is not in front of the source plane; the preview is then hidden.
            if (!ApertureFrustum.TryCreate(eyeFromExit.x, eyeFromExit.y, -eyeFromExit.z,
                    exitAperture.Width, exitAperture.Height, out lens))
            { Hide("camera_behind_plane"); return; }
            var exitRotation = target.GetRotation();
            // Exit particle renderers are looked up again only when the target portal changes.
            if (exitParticles == null || exitId != target.m_uid)
            {
                exitId = target.m_uid;
                var exit = destinationInstance == null ? null : destinationInstance.GetComponent<TeleportWorld>();
                exitParticles = exit == null || exit.m_target_found == null ? new ParticleSystemRenderer[0] :
                    exit.m_target_found.GetComponentsInChildren<ParticleSystemRenderer>(true);
            }

            // The camera state is set again before every render rather than relying on what Ensure
            // configured.
            camera.renderingPath = RenderingPath.Forward;
            camera.allowHDR = main.allowHDR && texture.format == RenderTextureFormat.RGB111110Float;
            camera.allowMSAA = false;
            camera.depthTextureMode = DepthTextureMode.None;
            camera.stereoTargetEye = StereoTargetEyeMask.None;
            camera.enabled = false;
            camera.targetTexture = texture;
            camera.rect = new Rect(0, 0, 1, 1);
            camera.useOcclusionCulling = false;
            camera.clearFlags = CameraClearFlags.Skybox;
            camera.transform.SetPositionAndRotation(target.GetPosition() + exitRotation * (exitAperture.Center + eyeFromExit), exitRotation);
            camera.nearClipPlane = lens.Near;
            // The view distance is measured from the near plane, which starts at the aperture.
            camera.farClipPlane = lens.Near + Plugin.ViewDistance.Value;
            // An off-axis frustum whose edges pass through the exit opening, so the image lines up
            // with the window.
            camera.projectionMatrix = Matrix4x4.Frustum(lens.Left, lens.Right, lens.Bottom, lens.Top, lens.Near, camera.farClipPlane);
            camera.ResetWorldToCameraMatrix();
            camera.ResetCullingMatrix();
            // Leaves out the UI layer. If the layer name is not found, NameToLayer returns -1 and
            // C# masks the shift to 31, so layer 31 is dropped instead.
            int previewLayers = ~(1 << LayerMask.NameToLayer("UI"));
            camera.cullingMask = main.cullingMask & previewLayers;
            // Alpha is forced to 1 because the render target is opaque RGB.
            var opaque = main.backgroundColor; opaque.a = 1; camera.backgroundColor = opaque;
            // These values are changed inside the try and put back in the finally, even if the
            // render throws.
            float previousShadowDistance = QualitySettings.shadowDistance;
            var previousTarget = RenderTexture.active;
            bool previousState = renderer.enabled;
            LastSetupMs = clock.Elapsed.TotalMilliseconds;
            try
            {
                // Hides our own surface so the preview does not render itself.
                renderer.enabled = false;
                // Exit portal particles are held for this render and released in the finally.
                PortalEffects.Hold(exitParticles);
                // Shadows never reach past the preview's far plane.
                QualitySettings.shadowDistance = Mathf.Min(previousShadowDistance, camera.farClipPlane);
                environmentSampler.Begin(target.GetPosition());
                Plugin.Instance.Client.Clutter.Draw(camera, target.GetPosition());
                camera.Render();
                CameraPasses++;
                FrameEntry = current; FrameExit = target.GetPosition() + exitRotation * exitAperture.Center;
                FrameTarget = target.m_uid;
                frameEye = eyeInSource;
                // Gaps are recorded only between two real frames, never before the first.
                if (lastFrame > 0) renderGaps.Add((Time.unscaledTime - lastFrame) * 1000);
                lastFrame = Time.unscaledTime;
                frameCount++;
                if (statsStart == 0) statsStart = lastFrame;
                // FPS and gap statistics are taken over windows of at least 2 seconds, then reset.
                if (lastFrame - statsStart >= 2) { ActualFps = frameCount / (lastFrame - statsStart); frameCount = 0; statsStart = lastFrame;
                    float p95, maximum, average; int count; renderGaps.Summarize(out average, out p95, out maximum, out count);
                    GapP95Ms = p95; GapMaxMs = maximum; renderGaps.Clear(); }
            }
            finally { environmentSampler.End(); QualitySettings.shadowDistance = previousShadowDistance; RenderTexture.active = previousTarget; PortalEffects.Release(exitParticles); if (renderer != null) renderer.enabled = previousState; clock.Stop(); }
            // Moving average of render cost with weight 0.2. A previous 1 ms and a new 6 ms give 2
            // ms.
            cpuMs = cpuMs * .8 + clock.Elapsed.TotalMilliseconds * .2;
            // The interval is capped at 0.5 s, so ScheduledFps never falls below 2.
            double interval = Math.Min(.5, budget.Interval(Plugin.PreviewFps.Value, cpuMs, Plugin.RenderMs.Value));
            ScheduledFps = (float)(1 / interval);
            pacer.Rendered(Time.unscaledTime, interval);
            // Elapsed covers setup and render, since the clock stops in the finally. Over 35 ms
            // pauses the budget and keeps the old image instead of showing this one.
            if (clock.Elapsed.TotalMilliseconds > 35)
            {
                PortalDiagnostics.Event("render_work", "cpu_ms=" + clock.Elapsed.TotalMilliseconds.ToString("F2") + " texture_px=" + size);
                budget.EmergencyPause(Time.unscaledTime); Hold("held_after_expensive_render"); return;
            }
            Show();
        }

        internal void Hold(string reason = "showing", Camera main = null)
        {
            if (!ValidFrame) { Hide("no_image"); return; }
            if (main == null) main = Camera.main;
            if (main == null) { Hide("main_camera_missing"); return; }
            var eyeInSource = portal.transform.InverseTransformPoint(main.transform.position) - FrameEntry.Center;
            // Movement since the last frame, relative to how far the eye was from the plane. The
            // divisor is at least 0.5, so an eye close to the plane does not inflate it.
            float distance = (eyeInSource - frameEye).magnitude / Mathf.Max(.5f, Mathf.Abs(frameEye.z));
            // A recent frame from a nearby eye position is shown again instead of hiding.
            if (PreviewDisplay.Reusable(Time.unscaledTime - lastFrame, distance)) { Show(reason); return; }
            Hide("stale_camera_image");
        }

        void Show(string reason = "showing")
        {
            if (renderer == null) return;
            Visibility = reason;
            fade.Target(true);
            // VisibilityChanges counts only transitions, not repeated calls.
            if (shown) return;
            shown = true;
            VisibilityChanges++;
        }

        internal void Hide(string reason = "not_visible", bool immediately = false)
        {
            Visibility = reason;
            fade.Target(false);
            if (shown)
            {
                shown = false;
                VisibilityChanges++;
            }
            // A normal hide only retargets the fade; AdvanceFade lowers the opacity over time.
            if (!immediately)
                return;
            fade.Reset();
            appliedOpacity = -1;
            if (renderer != null)
                renderer.enabled = false;
            // Native particles go back to full opacity once the preview is gone.
            PortalEffects.Opacity(particles, 1);
        }

        internal void AdvanceFade()
        {
            if (!ValidFrame)
            {
                Hide(Visibility, immediately: true);
                return;
            }
            fade.Step(Time.unscaledTime);
            // Without fade support, opacity jumps between 0 and 1.
            float opacity = fadeSupported ? fade.Opacity : (shown ? 1 : 0);
            renderer.enabled = opacity > 0;
            // Skips SetColor and particle updates when opacity has not changed. appliedOpacity =
            // -1 forces the next apply.
            if (Mathf.Approximately(opacity, appliedOpacity)) return;
            appliedOpacity = opacity;
            if (fadeSupported) material.SetColor("_Color", new Color(1, 1, 1, opacity));
            // Native portal particles fade inversely to the preview.
            PortalEffects.Opacity(particles, 1 - opacity);
        }

        void ResetSurface()
        {
            // Hides while the renderer still exists, then drops all frame state so ValidFrame is
            // false.
            Hide("no_image", immediately: true);
            if (surface != null) UnityEngine.Object.Destroy(surface);
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            surface = null; mesh = null; renderer = null; portal = null; particles = null; exitParticles = null;
            exitId = ZDOID.None;
            FrameEntry = null; FrameTarget = ZDOID.None; lastFrame = statsStart = 0; frameCount = 0; ActualFps = ScheduledFps = 0; geometryRevision = -1; pacer.Reset();
            GapP95Ms = GapMaxMs = 0; renderGaps.Clear();
            environmentSampler.Reset();
        }

        internal void Reset() => ResetSurface();

        public void Dispose()
        {
            ResetSurface();
            // The camera lets go of the texture before the texture is released.
            if (camera != null) { camera.targetTexture = null; UnityEngine.Object.Destroy(camera.gameObject); }
            if (texture != null) { texture.Release(); UnityEngine.Object.Destroy(texture); }
            if (material != null) UnityEngine.Object.Destroy(material);
            camera = null; texture = null; material = null;
        }
    }

    static class ReadinessGlow
    {
        /// <summary>
        /// Direct delegate to the private UpdatePortal, used to re-run the portal visual on demand.
        /// </summary>
        static readonly Action<TeleportWorld> update = AccessTools.MethodDelegate<Action<TeleportWorld>>(
            AccessTools.Method(typeof(TeleportWorld), "UpdatePortal"));
        static TeleportWorld previous;
        static float next = 0f;
        static string lastReason;

        internal static bool Ready(TeleportWorld portal) => Check(portal, out _);

        internal static bool Check(TeleportWorld portal, out string reason)
        {
            var client = Plugin.Instance?.Client;
            var player = Player.m_localPlayer;
            reason = "disabled";
            // The reason is narrowed step by step; it holds the first check that failed.
            if (Plugin.Instance?.Running != true || !Plugin.Seamless.Value || !Plugin.Preload.Value) return false;
            reason = "not_selected";
            if (player == null || client?.Selected != portal || portal == null) return false;
            if (!client.CurrentReadiness(portal, out reason)) return false;
            return SeamlessTravel.PreviewReady(client, player, out reason);
        }

        internal static string Status(string reason)
        {
            if (reason == "items_not_teleportable") return "Some carried items cannot be teleported";
            if (reason == "world_portals_disabled" || reason == "world_boss_restriction") return "Portal travel blocked by world rules";
            if (reason == "player_not_eligible") return "Destination loaded • travel not available yet";
            if (reason == "unsupported_portal_orientation_or_pair") return "Destination loaded • normal travel available";
            // Any reason not listed above falls through to this text.
            return "Destination loaded • checking safe exit";
        }

        internal static void Tick()
        {
            // Runs at most every 0.1 s.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + .1f;
            var selected = Plugin.Instance?.Client?.Selected;
            // The portal that lost selection is updated once more so its marker follows the new
            // state.
            if (previous != null && previous != selected) update(previous);
            if (selected != null) update(selected);
            if (selected != null)
            {
                bool ready = Check(selected, out var reason);
                // Logged only when the selection or reason changes.
                if (previous != selected || reason != lastReason)
                    PortalDiagnostics.Event("portal_indicator", "source=" + (Plugin.Instance.Client.Source?.m_uid.ToString() ?? "none") +
                        " instant_ready=" + ready + " reason=" + reason + " native_proximity_and_inventory_required=true");
                lastReason = reason;
            }
            else lastReason = null;
            previous = selected;
        }

        internal static void Reset() { previous = null; next = 0f; lastReason = null; }
    }

    // Keep Valheim's vanilla portal visual aligned with readiness: the native
    // marker is shown only when the selected portal is ready for instant travel.
    [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
    static class GatePortalGlow
    {
        static bool Prefix(TeleportWorld __instance, ZNetView ___m_nview)
        {
            // For observer objects the original is skipped and the marker is forced off.
            if (Plugin.Instance?.Running != true || ___m_nview == null || !Plugin.Instance.Client.IsObserver(___m_nview.GetZDO())) return true;
            if (__instance.m_target_found != null) __instance.m_target_found.SetActive(false);
            return false;
        }

        static void Postfix(TeleportWorld __instance)
        {
            if (Plugin.Instance?.Running ?? false) TrackPortal.Register(__instance);
            // The native marker stays on only for the selected, ready portal.
            if ((Plugin.Instance?.Running ?? false) && __instance.m_target_found != null &&
                !ReadinessGlow.Ready(__instance))
                __instance.m_target_found.SetActive(false);
        }
    }

    [HarmonyPatch]
    static class SkipRemoteBuildingMaintenance
    {
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(WearNTear), "UpdateCover");
            yield return AccessTools.Method(typeof(WearNTear), "UpdateWear");
            yield return AccessTools.Method(typeof(WearNTear), "UpdateAshlandsMaterialValues");
        }

        /// <summary>
        /// Maintenance is skipped only for observer objects; without a ZNetView the original runs.
        /// </summary>
        static bool Prefix(ZNetView ___m_nview) => ___m_nview == null ||
            Plugin.Instance?.Client?.IsObserver(___m_nview.GetZDO()) != true;
    }
}
