// Stand-in for Valheim (assembly_valheim), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDO { public enum ObjectType { Default, Prioritized, Solid, Terrain } public bool IsOwner() { return false; } }
public struct ZDOID { }
public class ZDOMan { public void Update(float dt) { } }
public class ZPackage { }
public class ZNet : MonoBehaviour { }
public class ZNetPeer { }
public class ZRoutedRpc { }
public class ZRpc { }
public class ZNetView : MonoBehaviour { public void ClaimOwnership() { } }
public class ZNetScene : MonoBehaviour { public bool IsAreaReady(Vector3 point) { return false; } public void CreateDestroyObjects() { } public void RemoveObjects() { } public void Destroy(GameObject go) { } }
public static class ZDOVars { }
public static class ZDOExtraData { }
public class ZPlayFabSocket { }
public class ZSyncTransform : MonoBehaviour { }
public class ZoneSystem : MonoBehaviour { public void Update() { } public bool IsZoneReadyForType(Vector2i zone, ZDO.ObjectType type) { return false; } }
public struct Vector2s { }
public struct Vector2i { }

namespace Splatform
{
    public class PlatformUserID { }
}
