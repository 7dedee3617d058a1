// Stand-in for the Unity engine (UnityEngine), written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2 { }
    public struct Vector2Int { }
    public struct Vector3 { }
    public struct Vector4 { }
    public struct Quaternion { }
    public struct Matrix4x4 { }
    public struct Bounds { }
    public struct Plane { }
    public struct Ray { }
    public struct Color { }
    public struct Color32 { }
    public static class Mathf { }
    public static class Random { public struct State { } }
    public struct BoundingSphere { }
    public struct LayerMask { }
    public static class GeometryUtility { }
}
