// Stand-in for Valheim (assembly_valheim), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour { public void SetVisible(bool visible) { } }
public class Humanoid : Character { }
public class Player : Humanoid { }
public class TeleportWorld : MonoBehaviour { public string GetHoverText() { return ""; } }
public class TeleportWorldTrigger : MonoBehaviour { }
public class ItemDrop : MonoBehaviour { public class ItemData { } }
public class Inventory { }
public class WearNTear : MonoBehaviour { }
public class WearNTearUpdater : MonoBehaviour { public void Update() { } }
public class Piece : MonoBehaviour { }
public class HitData { }
public class Hud : MonoBehaviour { }
public class EnemyHud : MonoBehaviour { }
public class Minimap : MonoBehaviour { }
public class MessageHud : MonoBehaviour { }
public class InventoryGui : MonoBehaviour { }
public class Game : MonoBehaviour { }
public class GameCamera : MonoBehaviour { }
public enum GlobalKeys { NoWorldPortals, PortalNoBossRestriction, BossPortalTimer }
public class Localization { }
public static class StringExtensionMethods { }
public static class Utils { }
public class Version { }
public class RandEventSystem : MonoBehaviour { }
public class ZSFX : MonoBehaviour { }
public static class MonoUpdatersExtra { }
public interface IMonoUpdater { }
public class AltBiome { }
