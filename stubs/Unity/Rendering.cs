// Stand-in for the Unity engine (UnityEngine), written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics { }
    public struct RaycastHit { }
    public class Collider : Component { }
    public class BoxCollider : Collider { }
    public class CapsuleCollider : Collider { }
    public class MeshCollider : Collider { }
    public class SphereCollider : Collider { }
    public class Rigidbody : Component { }
    public class Collision { }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public sealed class Camera : Behaviour { }
    public sealed class Light : Behaviour { }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LightType { Spot, Directional, Point }
    public sealed class Mesh : Object { }
    public sealed class MeshFilter : Component { }
    public class Renderer : Component { }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class Material : Object { }
    public sealed class MaterialPropertyBlock { }
    public sealed class Shader : Object { }
    public class RenderTexture : Object { }
    public struct RenderParams { }
    public static class Graphics { }
    public class LODGroup : Component { }
    public struct LOD { }
    public struct CombineInstance { }
    public sealed class ParticleSystem : Component { }
    public sealed class ParticleSystemRenderer : Renderer { }
    public class ParticleSystemForceField : Behaviour { }
    public class Animator : Behaviour { }
    public class Animation : Behaviour { }
    public sealed class AudioSource : Behaviour { }
    public sealed class Canvas : Behaviour { }
    public sealed class CanvasGroup : Behaviour { }
    public sealed class RectTransform : Transform { }
    public static class RectTransformUtility { }
    public static class RenderSettings { }
    public enum MeshTopology { Triangles = 0 }
    public enum RenderTextureFormat { RGB565 = 4, RGB111110Float = 22 }
    public enum DepthTextureMode { None = 0 }
    public enum CameraClearFlags { Skybox = 1 }
    public enum RenderingPath { Forward = 1 }
    public enum FogMode { Linear = 1 }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum ReflectionProbeUsage { Off }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }
    public enum AmbientMode { Skybox, Trilight }
    public enum GraphicsDeviceType { Null = 4 }
}

namespace UnityEngine.UI
{
    public static class LayoutRebuilder { }
    public class Graphic : MonoBehaviour { }
    public class CanvasUpdateRegistry { }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour { }
}
