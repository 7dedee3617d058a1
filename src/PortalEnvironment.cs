/*
 * Temporarily swaps the scene's fog, ambient light, directional light and shader globals for the
 * lighting of the environment at a distant point, then puts the local values back. Begin snapshots
 * the current render settings, shader globals and directional light, and then writes values
 * resolved for the destination. End restores that snapshot, so each Begin must be followed by End
 * before the next Begin. Resolution repeats the environment choice for the current interval,
 * blends with the previous interval's choice during a transition, and caches the result briefly.
 * The day, night, morning and evening weights it blends with are static fields that the SetEnv
 * postfix fills for all instances.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace InstaPort
{
    // Each location and weather-altered biome selects an environment from the
    // current interval and shared server time. Use that exact choice,
    // including native alternates, and blend at the same transition boundary.
    internal sealed class PortalEnvironment
    {
        // Normalized time weights captured from EnvMan.SetEnv.
        private static float day = 1f, night, morning, evening;
        /// <summary>
        /// Begin resolves no destination environment until the SetEnv postfix has run at least once
        /// and set this.
        /// </summary>
        private static bool haveWeights;
        private static readonly int netRef =
            Shader.PropertyToID("_NetRefPos");
        private static readonly int sunDir =
            Shader.PropertyToID("_SunDir");
        private static readonly int skyDir =
            Shader.PropertyToID("_SkyboxSunDir");
        private static readonly int sunColor =
            Shader.PropertyToID("_SunColor");
        private static readonly int sunFog =
            Shader.PropertyToID("_SunFogColor");
        private static readonly int ambient =
            Shader.PropertyToID("_AmbientColor");
        private static readonly int wet =
            Shader.PropertyToID("_Wet");
        /// <summary>
        /// This order indexes the saved array, so Begin and End read and write both in the same
        /// order.
        /// </summary>
        private static readonly int[] vectors = {
            netRef, sunDir, skyDir, sunColor, sunFog, ambient
        };
        /// <summary>
        /// Open delegates bound once to EnvMan's non-public selection and interpolation methods, so
        /// destination picks and blends go through the same code as the live environment.
        /// </summary>
        private static class Native
        {
            internal static readonly Func<EnvMan,List<EnvEntry>,EnvSetup>
                Select = AccessTools.MethodDelegate<
                    Func<EnvMan,List<EnvEntry>,EnvSetup>>(
                    AccessTools.Method(typeof(EnvMan),
                        "SelectWeightedEnvironment"));
            /// <summary>
            /// The overload taking two EnvSetup values and a float is picked explicitly by its
            /// parameter types.
            /// </summary>
            internal static readonly Func<
                EnvMan,EnvSetup,EnvSetup,float,EnvSetup> Blend =
                    AccessTools.MethodDelegate<Func<EnvMan,
                        EnvSetup,EnvSetup,float,EnvSetup>>(
                        AccessTools.Method(typeof(EnvMan),
                            "InterpolateEnvironment",
                            new[] { typeof(EnvSetup), typeof(EnvSetup),
                                typeof(float) }));
        }
        /// <summary>
        /// Reads "local" when native lighting is kept, the resolved environment's name when one
        /// applies, or "unavailable" after Begin has failed.
        /// </summary>
        internal string Name { get; private set; } = "local";
        // Shared effects, not per-camera state.
        private readonly Vector4[] saved = new Vector4[vectors.Length];
        private Color fogColor, ambientColor, lightColor;
        private float fogDensity, wetness, lightIntensity;
        private AmbientMode ambientMode;
        private Light light;
        private Quaternion lightRotation;
        private Vector3 lightPosition;
        private Vector3 cachedPosition;
        private LightRenderMode lightMode;
        /// <summary>
        /// Set only once Begin has taken its snapshot; End restores nothing unless it is set, so a
        /// repeated End cannot write stale values.
        /// </summary>
        private bool applied;
        /// <summary>
        /// Latched by the first exception in Begin; after that Begin returns at once, and Reset
        /// does not clear it.
        /// </summary>
        private bool disabled;
        /// <summary>
        /// Unscaled time before which Resolve returns the cached result, as long as the point has
        /// moved less than one unit.
        /// </summary>
        private float nextResolve;
        private EnvSetup resolved;
        /// <summary>
        /// Called from the SetEnv postfix; the weights are shared by every instance and are read by
        /// Mix and by Begin.
        /// </summary>
        internal static void CaptureWeights(float d, float n,
            float m, float e)
        {
            day = d; night = n; morning = m; evening = e;
            haveWeights = true;
        }
        /// <summary>
        /// A forced environment on any alternate biome wins, matched by name in the first alternate
        /// whose name is found; otherwise the native weighted pick is used, then ashlands or
        /// deepnorth overrides. Null means no destination environment, so local lighting stays.
        /// </summary>
        private EnvSetup Choose(EnvMan env, BiomeSector biome,
            Vector3 point, long period)
        {
            foreach (AltBiome a in biome.AltBiomes)
                if (!string.IsNullOrEmpty(a.m_forceEnvironment))
                    foreach (EnvSetup e in env.m_environments)
                        if (e.m_name == a.m_forceEnvironment) return e;
            List<EnvEntry> available =
                env.GetAvailableEnvironments(biome);
            // An empty or missing list yields null before the random state is touched.
            if (available == null || available.Count == 0) return null;
            // Native selection calls Unity random. Observing a destination
            // must not become a source of unrelated visible events.
            UnityEngine.Random.State saved = UnityEngine.Random.state;
            try
            {
                // Seeding with the period makes every call within one interval pick the same
                // entry, and period - 1 reproduces the previous interval's pick for blending.
                UnityEngine.Random.InitState((int)period);
                EnvSetup selected =
                    Native.Select(env, available);
                bool ashlands = WorldGenerator.IsAshlands(point.x, point.z);
                bool deepnorth = WorldGenerator.IsDeepnorth(
                    point.x, point.z);
                // The loop does not break, so when several entries match, the last override in the
                // list wins.
                foreach (EnvEntry e in available)
                    if ((e.m_ashlandsOverride && ashlands) ||
                        (e.m_deepnorthOverride && deepnorth))
                        selected = e.m_env;
                return selected;
            }
            finally { UnityEngine.Random.state = saved; }
        }
        /// <summary>
        /// Returns null when the point lies in the camera's own biome sector or a debug environment
        /// is forced, because native lighting already covers those cases.
        /// </summary>
        private EnvSetup Resolve(EnvMan env, Vector3 point)
        {
            // For example, after a resolve at t = 10.0, a call at 10.1 with the point moved 0.5
            // units (0.25 squared) gets the cached value.
            if (Time.unscaledTime < nextResolve &&
                (point - cachedPosition).sqrMagnitude < 1f)
                return resolved;
            // The cache time is set before the early null returns, so a missing world or network
            // is also rechecked only every 0.25 s.
            nextResolve = Time.unscaledTime + 0.25f;
            cachedPosition = point;
            WorldGenerator world = WorldGenerator.instance;
            if (world == null || ZNet.instance == null)
                return resolved = null;
            BiomeSector biome = world.GetBiomeSector(point, false);
            Camera main = Camera.main;
            if (main != null &&
                (biome == world.GetBiomeSector(
                    main.transform.position, false) ||
                 !string.IsNullOrEmpty(env.m_debugEnv)))
            {
                Name = "local";
                return resolved = null;
            }
            double seconds = ZNet.instance.GetTimeSeconds();
            // Clamping to at least 1 keeps a zero or negative duration from dividing by zero.
            long duration = Math.Max(1, env.m_environmentDuration);
            // Example: 3725.4 s with a duration of 600 gives period 6 and elapsed 125.4; with a
            // 150 s transition, period 5's pick is blended in at 125.4 / 150 ≈ 0.836.
            long period = (long)seconds / duration;
            resolved = Choose(env, biome, point, period);
            double elapsed = seconds - period * duration;
            if (resolved != null &&
                elapsed < env.m_transitionDuration &&
                env.m_transitionDuration > 0f)
            {
                EnvSetup previous = Choose(env, biome, point, period - 1);
                // When both intervals pick the same setup, the blend is skipped and the setup is
                // used as it is.
                if (previous != null && previous != resolved)
                    resolved = Native.Blend(env, previous, resolved,
                        (float)(elapsed / env.m_transitionDuration));
            }
            Name = resolved != null ? resolved.m_name : "local";
            return resolved;
        }
        /// <summary>
        /// Everything is snapshotted before any write, even when there is no target, so End always
        /// has values to restore.
        /// </summary>
        internal void Begin(Vector3 point)
        {
            if (disabled) return;
            try
            {
                EnvMan env = EnvMan.instance;
                if (env == null) return;
                // The target is null when biome lighting is off or no weights are known yet; only
                // the reference position then changes.
                EnvSetup target = Plugin.BiomeLighting.Value &&
                    haveWeights ? Resolve(env, point) : null;
                fogColor = RenderSettings.fogColor;
                fogDensity = RenderSettings.fogDensity;
                ambientColor = RenderSettings.ambientLight;
                ambientMode = RenderSettings.ambientMode;
                wetness = Shader.GetGlobalFloat(wet);
                for (int i = 0; i < vectors.Length; i++)
                    saved[i] = Shader.GetGlobalVector(vectors[i]);
                light = env.m_dirLight;
                if (light != null)
                {
                    lightPosition = light.transform.position;
                    lightRotation = light.transform.rotation;
                    lightColor = light.color;
                    lightIntensity = light.intensity;
                    lightMode = light.renderMode;
                }
                // Set before the writes start, so if an exception occurs partway, End in the catch
                // still restores the snapshot.
                applied = true;
                // Even when nothing is currently active, the location needs a
                // finite fallback; never leave the previous portal's position.
                Shader.SetGlobalVector(netRef, point);
                // Without a target or a directional light, the reference position set just above
                // is the only change.
                if (target == null || light == null) return;

                Color fog = Mix(target.m_fogColorDay,
                    target.m_fogColorNight, target.m_fogColorMorning,
                    target.m_fogColorEvening);
                RenderSettings.fogColor = fog;
                RenderSettings.fogDensity =
                    target.m_fogDensityDay * day +
                    target.m_fogDensityNight * night +
                    target.m_fogDensityMorning * morning +
                    target.m_fogDensityEvening * evening;
                RenderSettings.ambientMode = AmbientMode.Trilight;
                // Only the day weight drives this lerp; morning and evening weights do not enter
                // the ambient colour.
                RenderSettings.ambientLight = Color.Lerp(
                    target.m_ambColorNight, target.m_ambColorDay, day);
                // Tilts by the setup's sun angle, turns -90° about the vertical axis, then pitches
                // by the day fraction; a fraction of 0.5 gives a pitch of 90°.
                Quaternion sky = Quaternion.Euler(
                    target.m_sunAngle - 90f, 0f, 0f) *
                    Quaternion.Euler(0f, -90f, 0f) *
                    Quaternion.Euler(env.GetDayFraction() * 360f - 90f,
                        0f, 0f);
                // Whenever the night weight is positive at all, the light is flipped 180° about
                // its x axis.
                light.transform.rotation = night > 0f ?
                    sky * Quaternion.Euler(180f, 0f, 0f) : sky;
                // Keep the local directional light entirely finite.
                light.transform.position = point - light.transform.forward *
                    3000f;
                light.renderMode = LightRenderMode.ForcePixel;
                // Intensity uses only the day and night weights; morning and evening weights add
                // nothing here.
                light.intensity = target.m_lightIntensityDay * day +
                    target.m_lightIntensityNight * night;
                // The day, morning and evening colours count only while the day weight is
                // positive; with day at zero only the night colour remains.
                light.color = target.m_sunColorNight * night +
                    (day > 0f ? target.m_sunColorDay * day +
                        target.m_sunColorMorning * morning +
                        target.m_sunColorEvening * evening : Color.clear);
                Color sunFogColor = target.m_fogColorSunNight * night +
                    (day > 0f ? target.m_fogColorSunDay * day +
                        target.m_fogColorSunMorning * morning +
                        target.m_fogColorSunEvening * evening :
                        Color.clear);
                Shader.SetGlobalVector(skyDir, -(sky * Vector3.forward));
                Shader.SetGlobalVector(sunDir,
                    -light.transform.forward);
                Shader.SetGlobalColor(sunColor,
                    light.color * light.intensity);
                // The sun-fog mix reaches full strength once the larger of day and night exceeds
                // 1/3; a weight of 0.2 gives 0.6.
                Shader.SetGlobalColor(sunFog, Color.Lerp(fog,
                    sunFogColor, Mathf.Clamp01(
                        Mathf.Max(day, night) * 3f)));
                Shader.SetGlobalColor(ambient,
                    RenderSettings.ambientLight);
                Shader.SetGlobalFloat(wet,
                    target.m_isWet ? 1f : 0f);
            }
            catch (Exception exception)
            {
                // End restores whatever was snapshotted before the throw; disabled then keeps
                // Begin from trying again.
                End(); disabled = true; Name = "unavailable";
                Plugin.Log.LogWarning(
                    "Destination lighting unavailable; using local " +
                    "lighting. " + exception);
            }
        }
        /// <summary>
        /// A weighted sum using the shared time weights; when the weights sum to 1, the result is
        /// an average of the four colours.
        /// </summary>
        private static Color Mix(Color d, Color n, Color m, Color e)
        { return d * day + n * night + m * morning + e * evening; }
        internal void End()
        {
            if (!applied) return;
            applied = false;
            RenderSettings.fogColor = fogColor;
            RenderSettings.fogDensity = fogDensity;
            RenderSettings.ambientLight = ambientColor;
            RenderSettings.ambientMode = ambientMode;
            Shader.SetGlobalFloat(wet, wetness);
            for (int i = 0; i < vectors.Length; i++)
                Shader.SetGlobalVector(vectors[i], saved[i]);
            if (light != null)
            {
                light.transform.SetPositionAndRotation(
                    lightPosition, lightRotation);
                light.color = lightColor;
                light.intensity = lightIntensity;
                light.renderMode = lightMode;
            }
        }
        /// <summary>
        /// Clears the cache so the next Begin resolves at once, while a disabled instance keeps
        /// reporting "unavailable".
        /// </summary>
        internal void Reset()
        {
            End();
            nextResolve = 0f; resolved = null;
            Name = disabled ? "unavailable" : "local";
        }
    }
    /// <summary>
    /// Copies the four weights passed to SetEnv on every call, so Begin always uses the latest
    /// ones.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), "SetEnv")]
    internal static class ReadNativeDaylight
    {
        private static void Postfix(float dayInt, float nightInt,
            float morningInt, float eveningInt)
        {
            PortalEnvironment.CaptureWeights(dayInt, nightInt,
                morningInt, eveningInt);
        }
    }
}
