// Stand-in for Valheim (assembly_valheim), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour { public void Poke(bool delayed) { } }
public class HeightmapBuilder { public class HMBuildData { } }
public class TerrainComp : MonoBehaviour { }
public class TerrainModifier : MonoBehaviour { }
public class TerrainLod : MonoBehaviour { }
public class ClutterSystem : MonoBehaviour { public enum Quality { Off, Low, Med, High } public void LateUpdate() { } }
public class WorldGenerator { }
public class Location : MonoBehaviour { }
public class LocationProxy : MonoBehaviour { }
public class DungeonGenerator : MonoBehaviour { }
public class BiomeSector { }
public class InstanceRenderer : MonoBehaviour { public void CustomUpdate() { } }
public class MaterialVariationWorld : MonoBehaviour { }
public class RenderGroupSubscriber : MonoBehaviour { }
public class RenderGroupSystem : MonoBehaviour { public void LateUpdate() { } }
public class LightLod : MonoBehaviour { }
public class SimulationDistance : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class SimpleMeshCombine : MonoBehaviour { }
public class SnapToGround : MonoBehaviour { }
public class TimedDestruction : MonoBehaviour { }
public class Mister : MonoBehaviour { }
public class ParticleMist : MonoBehaviour { }
public class EnvMan : MonoBehaviour { }
public class EnvSetup { }
public class EnvEntry { }

namespace SoftReferenceableAssets
{
    public struct SoftReference<T> where T : UnityEngine.Object { }
    public static class Utils { }
}
