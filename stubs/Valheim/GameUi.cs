// Stand-in for Valheim's game manager, camera and interface (assembly_valheim), written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public GameObject m_playerPrefab;
    // Where the player's profile last stood in this world.
    public Vector3 m_spawnPoint;
    private bool m_firstSpawn = true;
    private bool m_shuttingDown;

    private void Awake() { instance = this; }
    private void OnDestroy() { m_shuttingDown = true; if (instance == this) instance = null; }

    private void Update() { UpdateRespawn(); }

    // The first spawn: the world loads around the spawn point, and the local player appears once its area is ready.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRespawn()
    {
        if (!m_firstSpawn || Player.m_localPlayer != null || m_playerPrefab == null || ZNet.instance == null || ZNetScene.instance == null) return;
        ZNet.instance.SetReferencePosition(m_spawnPoint);
        if (ZNetScene.instance.IsAreaReady(m_spawnPoint)) SpawnPlayer(m_spawnPoint);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnPlayer(Vector3 spawnPoint)
    {
        Player.m_localPlayer = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
        m_firstSpawn = false;
    }

    public bool WaitingForRespawn() { return Player.m_localPlayer == null || Player.m_localPlayer.IsDead(); }
    public bool IsShuttingDown() { return m_shuttingDown; }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private bool m_freeFly;
    private Vector3 m_playerPos;
    private Vector3 m_playerVel;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool InFreeFly() { return instance != null && instance.m_freeFly; }

    /// <summary>
    /// This stub puts the camera at the eye and points it along the look direction. Valheim's
    /// camera by default follows the player from behind at a distance the player can zoom.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_freeFly) return;
        Vector3 position = player.transform.position;
        float dt = Time.deltaTime;
        if (dt > 0f) m_playerVel = (position - m_playerPos) / dt;
        m_playerPos = position;
        Transform eye = player.m_eye != null ? player.m_eye : player.transform;
        transform.SetPositionAndRotation(eye.position, Quaternion.LookRotation(player.GetLookDir(), Vector3.up));
    }
}

public class Hud : MonoBehaviour
{
    private const float FadeDuration = 0.5f;
    public static Hud instance;
    private CanvasGroup m_loadingScreen;
    private GameObject m_teleportingProgress;
    private bool m_userHidden;

    private void Awake()
    {
        instance = this;
        GameObject screen = new GameObject("LoadingScreen");
        screen.transform.SetParent(transform, false);
        m_loadingScreen = screen.AddComponent<CanvasGroup>();
        m_loadingScreen.alpha = 0f;
        m_teleportingProgress = new GameObject("TeleportingProgress");
        m_teleportingProgress.transform.SetParent(screen.transform, false);
        m_teleportingProgress.SetActive(false);
        screen.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsUserHidden() { return instance != null && instance.m_userHidden; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);
        UpdateCrosshair(Player.m_localPlayer);
    }

    // The crosshair's label shows the hovered object's hover text (the portal is the stand-in's only hoverable); the UI draws nothing.
    private void UpdateCrosshair(Player player)
    {
        GameObject hover = player != null ? player.GetHoverObject() : null;
        TeleportWorld hoverable = hover != null ? hover.GetComponentInParent<TeleportWorld>() : null;
        if (hoverable != null) hoverable.GetHoverText();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBlackScreen(Player player, float dt)
    {
        bool teleporting = player != null && player.IsTeleporting();
        bool black = player == null || player.IsDead() || teleporting || player.IsSleeping();
        m_loadingScreen.alpha = Mathf.Clamp01(m_loadingScreen.alpha + (black ? dt : -dt) / FadeDuration);
        bool shown = black || m_loadingScreen.alpha > 0f;
        if (m_loadingScreen.gameObject.activeSelf != shown) m_loadingScreen.gameObject.SetActive(shown);
        if (m_teleportingProgress.activeSelf != teleporting) m_teleportingProgress.SetActive(teleporting);
    }
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public GameObject m_hudRoot;
    public GameObject m_baseHud;
    public float m_maxShowDistance = 10f;
    private Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private class HudData
    {
        public GameObject m_gui;
    }

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class Minimap : MonoBehaviour
{
    private const float PinSpeed = 200f;
    public static Minimap instance;
    private readonly Dictionary<ZNetPeer, Vector3> m_playerPins = new Dictionary<ZNetPeer, Vector3>();
    private readonly List<ZNetPeer> m_stalePins = new List<ZNetPeer>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { UpdatePlayerPins(Time.deltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlayerPins(float dt)
    {
        m_stalePins.Clear();
        m_stalePins.AddRange(m_playerPins.Keys);
        List<ZNetPeer> peers = ZNet.instance != null ? ZNet.instance.GetPeers() : null;
        if (peers != null)
            foreach (ZNetPeer peer in peers)
            {
                if (!peer.m_publicRefPos) continue;
                m_stalePins.Remove(peer);
                m_playerPins[peer] = m_playerPins.TryGetValue(peer, out Vector3 pin) ? Vector3.MoveTowards(pin, peer.m_refPos, PinSpeed * dt) : peer.m_refPos;
            }
        foreach (ZNetPeer peer in m_stalePins) m_playerPins.Remove(peer);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center }
}

public class InventoryGui : MonoBehaviour
{
    private static InventoryGui m_instance;
    private bool m_visible;

    private void Awake() { m_instance = this; }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public static bool IsVisible() { return m_instance != null && m_instance.m_visible; }
}

public class Localization
{
    private static Localization m_instance;
    /// <summary>
    /// Nothing in this stub ever fills this table, so Localize returns every $ token exactly as
    /// written. Valheim loads the table with the translations for the selected language.
    /// </summary>
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance { get { return m_instance ?? (m_instance = new Localization()); } }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        StringBuilder result = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            int end = i + 1;
            if (text[i] == '$') while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string word = text.Substring(i, end - i);
            result.Append(word.Length > 1 && m_translations.TryGetValue(word.Substring(1), out string translated) ? translated : word);
            i = end - 1;
        }
        return result.ToString();
    }
}
