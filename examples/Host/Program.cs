// The start: plays BepInEx's and the game's part on the stand-ins, and no more.
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using InstaPort;
using UnityEngine;

internal static class Program
{
    const float Step = 1f / 60f;
    const int MaxFrames = 60 * 90;

    static GameObject prefabs;

    static int Main()
    {
        // The game: a listen-server world with its managers, prefabs, two linked portals 2 km apart and a base at the exit.
        prefabs = new GameObject("prefabs");
        prefabs.SetActive(false);
        GameObject portal = Prefab("portal_wood", ZDO.ObjectType.Default, typeof(TeleportWorld));
        var trigger = new GameObject("TeleportTrigger");
        trigger.transform.SetParent(portal.transform, false);
        trigger.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        var box = trigger.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(2f, 3f, 0.5f);
        trigger.AddComponent<TeleportWorldTrigger>();
        GameObject wall = Prefab("wood_wall", ZDO.ObjectType.Solid, typeof(Piece), typeof(WearNTear));
        wall.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.2f);
        wall.GetComponent<WearNTear>().m_noSupportWear = false;
        GameObject tree = Prefab("Beech1", ZDO.ObjectType.Default, typeof(TreeBase));
        tree.AddComponent<CapsuleCollider>();

        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        var scene = main.AddComponent<ZNetScene>();
        foreach (GameObject prefab in new[] { portal, wall, tree }) scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        main.AddComponent<ZoneSystem>();
        main.AddComponent<Game>();
        main.AddComponent<Hud>();
        main.AddComponent<MessageHud>();
        main.AddComponent<Minimap>();
        main.AddComponent<MonoUpdaters>();
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();

        Vector3 entry = new Vector3(0f, 0f, 0f), exit = new Vector3(2000f, 0f, 0f);
        ZDO a = Place(portal, entry, Quaternion.identity), b = Place(portal, exit, Quaternion.Euler(0f, 180f, 0f));
        a.SetConnection(ZDOExtraData.ConnectionType.Portal, b.m_uid);
        b.SetConnection(ZDOExtraData.ConnectionType.Portal, a.m_uid);
        for (int i = 0; i < 6; i++)
        {
            Place(wall, exit + new Vector3(-6f + i * 2f, 0f, -8f), Quaternion.identity);
            Place(tree, exit + new Vector3(20f * Mathf.Cos(i), 0f, 20f * Mathf.Sin(i)), Quaternion.identity);
        }

        var body = new GameObject("Player");
        body.transform.position = new Vector3(0f, 0f, -40f);
        body.AddComponent<ZNetView>();
        body.AddComponent<Rigidbody>();
        body.AddComponent<CapsuleCollider>().direction = 1;
        Player player = body.AddComponent<Player>();
        Player.m_localPlayer = player;

        // BepInEx: the manager object, the plug-in component, its PluginInfo.
        var manager = new GameObject("BepInEx_Manager");
        Plugin plugin = manager.AddComponent<Plugin>();
        Chainloader.PluginInfos[Plugin.Id] = plugin.Info;

        // Frames: stand a moment, then walk north through the entry portal.
        Vector3 start = body.transform.position;
        for (int frame = 0; frame < MaxFrames; frame++)
        {
            bool walking = frame >= 180 && !player.IsTeleporting() && body.transform.position.x < 1000f;
            Vector3 velocity = walking ? new Vector3(0f, 0f, 4f) : Vector3.zero;
            if (walking) body.transform.position += velocity * Step;
            body.GetComponent<Rigidbody>().linearVelocity = velocity;
            EngineLoop.RunFrame(Step);
            if (body.transform.position.x > 1000f && !player.IsTeleporting())
            {
                Console.WriteLine("Host: travel completed at frame " + frame + "; player at " + body.transform.position);
                return 0;
            }
        }
        Console.WriteLine("Host: stopped after " + MaxFrames + " frames; player at " + body.transform.position + " (from " + start + ")");
        return 0;
    }

    static GameObject Prefab(string name, ZDO.ObjectType type, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(prefabs.transform, false);
        var view = go.AddComponent<ZNetView>();
        view.m_persistent = true;
        view.m_type = type;
        foreach (Type component in components) go.AddComponent(component);
        return go;
    }

    static ZDO Place(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefab.name.GetStableHashCode());
        zdo.Persistent = true;
        zdo.Type = prefab.GetComponent<ZNetView>().m_type;
        zdo.SetRotation(rotation);
        return zdo;
    }
}
