// The start: plays BepInEx's and the game's part on the stand-ins, and no more.
using System;
using BepInEx.Bootstrap;
using InstaPort;
using UnityEngine;

public static class Program
{
    public const float Step = 1f / 60f;
    public const int MaxFrames = 60 * 90;
    public static bool Teleported;
    public static readonly Vector3 Entry = new Vector3(0f, 0f, 0f), Exit = new Vector3(2000f, 0f, 0f);

    public static int Main()
    {
        World world = BuildWorld();
        LoadPlugin();
        // Stand a moment, walk north to the entry portal at 4 m/s, read its hover text, then walk through.
        int frame = Walk(world, new Vector3(0f, 0f, 4f), 660, 180);
        Console.WriteLine("Host: hover at the entry portal: " + ZNetScene.instance.FindInstance(world.EntryPortal).GetComponent<TeleportWorld>().GetHoverText().Replace('\n', ' '));
        frame += Walk(world, new Vector3(0f, 0f, 4f), MaxFrames - frame);
        Console.WriteLine(world.Player.transform.position.x > 1000f
            ? "Host: travel completed at frame " + frame + (Teleported ? " by teleport" : " by run-through, no teleport wait") +
              "; player at " + world.Player.transform.position + ", velocity " + world.Player.GetComponent<Rigidbody>().linearVelocity
            : "Host: stopped after " + frame + " frames; player at " + world.Player.transform.position);
        return 0;
    }

    public sealed class World
    {
        public GameObject Prefabs, Main, Camera;
        public ZDO EntryPortal, ExitPortal;
        public Player Player;
    }

    // The game: a listen-server world with its managers, prefabs, two linked portals 2 km apart and a base at the exit.
    public static World BuildWorld()
    {
        var world = new World { Prefabs = new GameObject("prefabs") };
        world.Prefabs.SetActive(false);
        GameObject portal = Prefab(world, "portal_wood", ZDO.ObjectType.Default, typeof(TeleportWorld));
        var trigger = new GameObject("TeleportTrigger");
        trigger.transform.SetParent(portal.transform, false);
        trigger.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        var box = trigger.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(2f, 3f, 0.5f);
        trigger.AddComponent<TeleportWorldTrigger>();
        // The game's portal glows through its "target found" effect child, which TeleportWorld.UpdatePortal toggles.
        var glow = new GameObject("_target_found");
        glow.transform.SetParent(portal.transform, false);
        glow.SetActive(false);
        portal.GetComponent<TeleportWorld>().m_target_found = glow;
        GameObject wall = Prefab(world, "wood_wall", ZDO.ObjectType.Solid, typeof(Piece), typeof(WearNTear));
        wall.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.2f);
        wall.GetComponent<WearNTear>().m_noSupportWear = false;
        GameObject tree = Prefab(world, "Beech1", ZDO.ObjectType.Default, typeof(TreeBase));
        tree.AddComponent<CapsuleCollider>();
        GameObject floor = Prefab(world, "wood_floor", ZDO.ObjectType.Solid, typeof(Piece), typeof(WearNTear));
        var plank = floor.AddComponent<BoxCollider>();
        plank.center = new Vector3(0f, -0.1f, 0f);
        plank.size = new Vector3(2f, 0.2f, 2f);
        floor.GetComponent<WearNTear>().m_noSupportWear = false;

        world.Main = new GameObject("_GameMain");
        world.Main.AddComponent<ZNet>();
        var scene = world.Main.AddComponent<ZNetScene>();
        foreach (GameObject prefab in new[] { portal, wall, tree, floor }) scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        var zones = world.Main.AddComponent<ZoneSystem>();
        // The world save: the zones around both portals were generated when the base was built.
        var generated = (System.Collections.Generic.HashSet<Vector2s>)typeof(ZoneSystem).GetField("m_generatedZones",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(zones);
        foreach (Vector3 at in new[] { Entry, Exit })
            for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++) generated.Add(new Vector2s(ZoneSystem.GetZone(at).x + x, ZoneSystem.GetZone(at).y + z));
        world.Main.AddComponent<Game>();
        world.Main.AddComponent<Hud>();
        world.Main.AddComponent<MessageHud>();
        world.Main.AddComponent<Minimap>();
        world.Main.AddComponent<MonoUpdaters>();
        world.Camera = new GameObject("Main Camera") { tag = "MainCamera" };
        world.Camera.AddComponent<Camera>();
        world.Camera.AddComponent<GameCamera>();

        // Both portals face south, the way the player comes; each stands on a strip of floor.
        world.EntryPortal = Place(portal, Entry, Quaternion.Euler(0f, 180f, 0f));
        world.ExitPortal = Place(portal, Exit, Quaternion.Euler(0f, 180f, 0f));
        world.EntryPortal.SetConnection(ZDOExtraData.ConnectionType.Portal, world.ExitPortal.m_uid);
        world.ExitPortal.SetConnection(ZDOExtraData.ConnectionType.Portal, world.EntryPortal.m_uid);
        for (int i = 0; i < 6; i++)
        {
            Place(floor, (i < 3 ? Entry : Exit) + new Vector3(0f, 0f, 2f * (i % 3) - 2f), Quaternion.identity);
            Place(wall, Exit + new Vector3(-6f + i * 2f, 0f, -8f), Quaternion.identity);
            Place(tree, Exit + new Vector3(20f * Mathf.Cos(i), 0f, 20f * Mathf.Sin(i)), Quaternion.identity);
        }

        var body = new GameObject("Player");
        body.transform.position = Entry + new Vector3(0f, 0f, -40f);
        body.AddComponent<ZNetView>();
        body.AddComponent<Rigidbody>();
        body.AddComponent<ZSyncTransform>();
        var capsule = body.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 1f, 0f);
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(body.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.7f, 0f);
        world.Player = body.AddComponent<Player>();
        world.Player.m_eye = eye.transform;
        Player.m_localPlayer = world.Player;
        return world;
    }

    // BepInEx: the manager object, the plug-in component, its PluginInfo.
    public static Plugin LoadPlugin()
    {
        var manager = new GameObject("BepInEx_Manager");
        Plugin plugin = manager.AddComponent<Plugin>();
        Chainloader.PluginInfos[Plugin.Id] = plugin.Info;
        return plugin;
    }

    // Frames at 60 per second; the player stands for `wait` frames, then walks with `velocity` until the travel has completed.
    public static int Walk(World world, Vector3 velocity, int frames, int wait = 0)
    {
        Transform body = world.Player.transform;
        Vector3 start = body.position;
        Teleported = false;
        for (int frame = 0; frame < frames; frame++)
        {
            bool walking = frame >= wait && !world.Player.IsTeleporting() && (body.position - start).sqrMagnitude < 1000f * 1000f;
            Vector3 move = walking ? velocity : Vector3.zero;
            body.position += move * Step;
            world.Player.GetComponent<Rigidbody>().linearVelocity = move;
            EngineLoop.RunFrame(Step);
            Teleported |= world.Player.IsTeleporting();
            if ((body.position - start).sqrMagnitude > 1000f * 1000f && !world.Player.IsTeleporting()) return frame;
        }
        return frames;
    }

    static GameObject Prefab(World world, string name, ZDO.ObjectType type, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(world.Prefabs.transform, false);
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
