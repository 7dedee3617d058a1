// The start: plays BepInEx's and the game's part on the stand-ins, and no more.
using System;
using BepInEx.Bootstrap;
using InstaPort;
using UnityEngine;

public static class Program
{
    public const float Step = 1f / 60f;
    public const int MaxFrames = 60 * 90;
    // The world's seed, and the profile of the player who built its base.
    public const int WorldSeed = 120;
    public const long ProfileId = 1L;
    public static bool Teleported;
    public static readonly Vector3 Entry = Ground(0f, 0f), Exit = Ground(2000f, 0f);

    public static int Main()
    {
        LoadPlugin();
        World world = BuildWorld();
        int frame = Spawn(world);
        // Stand a moment, walk north to the entry portal at 4 m/s, read its hover text, then walk through.
        frame += Walk(world, new Vector3(0f, 0f, 4f), 660, 180);
        Console.WriteLine("Host: hover at the entry portal: " + ZNetScene.instance.FindInstance(world.EntryPortal).GetComponent<TeleportWorld>().GetHoverText().Replace('\n', ' '));
        frame += Walk(world, new Vector3(0f, 0f, 4f), MaxFrames - frame);
        bool arrived = world.Player.transform.position.x > 1000f;
        Console.WriteLine(arrived
            ? "Host: travel completed at frame " + frame + (Teleported ? " by teleport" : " by run-through, no teleport wait") +
              "; player at " + world.Player.transform.position + ", velocity " + world.Player.GetComponent<Rigidbody>().linearVelocity
            : "Host: stopped after " + frame + " frames; player at " + world.Player.transform.position);
        // Stand at the exit for 10 s while the game goes on.
        if (arrived) Walk(world, Vector3.zero, 600);
        return 0;
    }

    public sealed class World
    {
        public GameObject Prefabs, Main, Camera;
        public ZDO EntryPortal, ExitPortal;
        public Player Player;
    }

    // A point on the world generator's ground.
    public static Vector3 Ground(float x, float z) => new Vector3(x, new WorldGenerator(WorldSeed).GetBiomeHeight(x, z), z);

    // The game's world load: a listen-server world with its managers, prefabs, two linked portals 2 km apart and a base at the exit.
    public static World BuildWorld()
    {
        var world = new World { Prefabs = EngineLoop.AssetFolder("prefabs") };
        WorldGenerator.Initialize(WorldSeed);
        var shader = new Shader();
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
        // Its model is 3 m wide and 4 m high; the frame (two posts, lintel, sill) leaves a 2 m x 3.3 m opening.
        var model = new GameObject("model");
        model.transform.SetParent(portal.transform, false);
        var bounds = new Mesh { vertices = new[] { new Vector3(-1.5f, 0f, -0.25f), new Vector3(1.5f, 4f, 0.25f) } };
        bounds.RecalculateBounds();
        model.AddComponent<MeshFilter>().sharedMesh = bounds;
        portal.GetComponent<TeleportWorld>().m_model = model.AddComponent<MeshRenderer>();
        foreach (var (at, size) in new[] { (new Vector3(-1.2f, 2f, 0f), new Vector3(0.4f, 4f, 0.4f)), (new Vector3(1.2f, 2f, 0f), new Vector3(0.4f, 4f, 0.4f)),
            (new Vector3(0f, 3.8f, 0f), new Vector3(2.8f, 0.4f, 0.4f)), (new Vector3(0f, 0.15f, 0f), new Vector3(2.8f, 0.3f, 0.4f)) })
        {
            var part = new GameObject("frame");
            part.transform.SetParent(portal.transform, false);
            part.transform.localPosition = at;
            part.AddComponent<BoxCollider>().size = size;
        }
        GameObject wall = Piece(world, "wood_wall", new Vector3(2f, 2f, 0.2f), new Vector3(0f, 1f, 0f), shader);
        GameObject tree = Prefab(world, "Beech1", ZDO.ObjectType.Default, typeof(TreeBase));
        tree.AddComponent<CapsuleCollider>();
        GameObject floor = Piece(world, "wood_floor", new Vector3(2f, 0.2f, 2f), new Vector3(0f, -0.1f, 0f), shader);
        // The ground: the zone prefab's heightmap covers one whole zone.
        var zone = new GameObject("_Zone");
        zone.transform.SetParent(world.Prefabs.transform, false);
        var terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        terrain.transform.SetParent(zone.transform, false);
        terrain.AddComponent<MeshFilter>();
        terrain.AddComponent<MeshCollider>();
        terrain.AddComponent<Heightmap>().m_width = 64;
        GameObject body = Prefab(world, "Player", ZDO.ObjectType.Default, typeof(Rigidbody), typeof(ZSyncTransform));
        body.GetComponent<ZNetView>().m_persistent = false;
        body.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
        var eye = new GameObject("EyePos");
        eye.transform.SetParent(body.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.7f, 0f);
        body.AddComponent<Player>().m_eye = eye.transform;

        world.Main = new GameObject("_GameMain");
        world.Main.AddComponent<ZNet>();
        var scene = world.Main.AddComponent<ZNetScene>();
        foreach (GameObject prefab in new[] { portal, wall, tree, floor, body }) scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        var zones = world.Main.AddComponent<ZoneSystem>();
        zones.m_zonePrefab = zone;
        // The world save: the zones around both portals were generated when the base was built.
        var generated = (System.Collections.Generic.HashSet<Vector2s>)typeof(ZoneSystem).GetField("m_generatedZones",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(zones);
        foreach (Vector3 at in new[] { Entry, Exit })
            for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++) generated.Add(new Vector2s(ZoneSystem.GetZone(at).x + x, ZoneSystem.GetZone(at).y + z));
        var game = world.Main.AddComponent<Game>();
        game.m_playerPrefab = body;
        game.m_spawnPoint = Ground(Entry.x, Entry.z - 40f);
        world.Main.AddComponent<Hud>();
        world.Main.AddComponent<MessageHud>();
        world.Main.AddComponent<Minimap>();
        world.Main.AddComponent<MonoUpdaters>();
        world.Main.AddComponent<WearNTearUpdater>();
        world.Camera = new GameObject("Main Camera") { tag = "MainCamera" };
        world.Camera.AddComponent<Camera>();
        world.Camera.AddComponent<GameCamera>();

        // Both portals face south, the way the player comes; each stands on a strip of floor, on land.
        world.EntryPortal = Place(portal, Entry, Quaternion.Euler(0f, 180f, 0f));
        world.ExitPortal = Place(portal, Exit, Quaternion.Euler(0f, 180f, 0f));
        world.EntryPortal.SetConnection(ZDOExtraData.ConnectionType.Portal, world.ExitPortal.m_uid);
        world.ExitPortal.SetConnection(ZDOExtraData.ConnectionType.Portal, world.EntryPortal.m_uid);
        for (int i = 0; i < 6; i++)
        {
            Place(floor, (i < 3 ? Entry : Exit) + new Vector3(0f, 0f, 2f * (i % 3) - 2f), Quaternion.identity);
            Place(wall, Ground(Exit.x - 6f + i * 2f, Exit.z - 8f), Quaternion.identity);
            Place(tree, Ground(Exit.x + 20f * Mathf.Cos(i), Exit.z + 20f * Mathf.Sin(i)), Quaternion.identity);
        }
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

    // Frames until the game has spawned the local player (none when the game has no player to spawn).
    public static int Spawn(World world)
    {
        int frame = 0;
        for (; Player.m_localPlayer == null && Game.instance.m_playerPrefab != null && frame < MaxFrames; frame++) EngineLoop.RunFrame(Step);
        world.Player = Player.m_localPlayer;
        return frame;
    }

    // Frames at 60 per second; the player stands for `wait` frames, then walks on the ground with `velocity` until the travel has completed.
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
            if (walking && ZoneSystem.instance.FindFloor(body.position, out float floor) && Mathf.Abs(floor - body.position.y) < 1f)
                body.position = new Vector3(body.position.x, floor, body.position.z);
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

    // A building piece: its collider, and its box mesh drawn with the game's piece material.
    static GameObject Piece(World world, string name, Vector3 size, Vector3 center, Shader shader)
    {
        GameObject piece = Prefab(world, name, ZDO.ObjectType.Solid, typeof(Piece), typeof(WearNTear));
        piece.layer = LayerMask.NameToLayer("piece");
        var collider = piece.AddComponent<BoxCollider>();
        collider.center = center;
        collider.size = size;
        piece.GetComponent<WearNTear>().m_noSupportWear = false;
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++) corners[i] = center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
        piece.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = corners, triangles = new[] {
            0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5 } };
        piece.AddComponent<MeshRenderer>().sharedMaterial = new Material(shader);
        return piece;
    }

    static ZDO Place(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefab.name.GetStableHashCode());
        zdo.Persistent = true;
        zdo.Type = prefab.GetComponent<ZNetView>().m_type;
        zdo.SetRotation(rotation);
        if (prefab.GetComponent<Piece>() != null) zdo.Set("creator".GetStableHashCode(), ProfileId);
        return zdo;
    }
}
