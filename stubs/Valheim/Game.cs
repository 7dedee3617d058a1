// Stand-in for Valheim (assembly_valheim), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public bool m_boss;
    public bool m_hideHud;
    public Transform m_eye;
    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected bool m_dead;
    private bool m_visible = true;
    private Vector3 m_moveDir;
    private Vector3 m_lookDir = Vector3.forward;
    private Vector3 m_currentVel;
    private Vector3 m_pushForce;
    private Vector3 m_bodyVelocityCached = Vector3.negativeInfinity;
    protected Vector3 m_lastPos;
    private Vector3 m_lazyPos;
    protected float m_maxAirAltitude;
    private float m_lookTransitionTime;
    private bool m_groundContact;
    private float m_lastGroundTouch;
    private Collider m_lastGroundCollider;
    private Rigidbody m_lastGroundBody;
    private Rigidbody m_lastAttachBody;
    private Heightmap m_lastGroundHeightmap;
    private Vector3 m_lastGroundPoint;
    private Vector3 m_lastGroundNormal = Vector3.up;
    private bool m_cachedLiquidDepthValid;
    private bool m_swimming;
    private bool m_flying;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_lastPos = m_lazyPos = transform.position;
        m_maxAirAltitude = transform.position.y;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    // Ground contact as the physics step reports it: a static floor just under the feet (the stand-in sends no collision messages).
    private void FixedUpdate()
    {
        if (!Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, out RaycastHit hit, 0.3f,
                LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"), QueryTriggerInteraction.Ignore) || hit.normal.y < 0.5f) return;
        m_groundContact = true;
        m_lastGroundCollider = hit.collider;
        m_lastGroundPoint = hit.point;
        m_lastGroundNormal = hit.normal;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Update()
    {
        m_bodyVelocityCached = Vector3.negativeInfinity;
        if (m_groundContact) { m_lastGroundTouch = 0f; m_groundContact = false; }
        else m_lastGroundTouch += Time.deltaTime;
    }

    public static List<Character> GetAllCharacters() { return s_characters; }

    public virtual bool IsPlayer() { return false; }
    public bool IsBoss() { return m_boss; }
    public bool IsDead() { return m_dead; }
    public virtual bool IsTeleporting() { return false; }
    public bool IsOnGround() { return m_lastGroundTouch < 0.2f; }
    public bool IsSwimming() { return m_swimming; }
    public bool IsFlying() { return m_flying; }
    public string GetHoverName() { return m_name; }

    public Vector3 GetVelocity()
    {
        if (m_body == null) return Vector3.zero;
        if (float.IsNegativeInfinity(m_bodyVelocityCached.x)) m_bodyVelocityCached = m_body.linearVelocity;
        return m_bodyVelocityCached;
    }

    public Vector3 GetCenterPoint()
    {
        return m_collider != null ? m_collider.transform.TransformPoint(m_collider.center) : transform.position;
    }

    public Vector3 GetTopPoint()
    {
        return m_collider != null ? m_collider.transform.TransformPoint(m_collider.center + Vector3.up * (m_collider.height * 0.5f)) : transform.position;
    }

    public Vector3 GetMoveDir() { return m_moveDir; }
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public Vector3 GetLookDir() { return m_lookDir; }

    public void SetLookDir(Vector3 dir)
    {
        if (dir.sqrMagnitude <= 0f) return;
        m_lookDir = dir.normalized;
        if (m_eye != null) m_eye.rotation = Quaternion.LookRotation(m_lookDir, Vector3.up);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisible(bool visible)
    {
        if (m_visible == visible) return;
        m_visible = visible;
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = visible;
    }

    private void InvalidateCachedLiquidDepth() { m_cachedLiquidDepthValid = false; }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || item == null || amount <= 0) return false;
        Transform t = transform;
        ItemDrop drop = ItemDrop.DropItem(item, amount, t.position + t.forward + t.up, t.rotation);
        if (drop == null) return false;
        inventory.RemoveItem(item, amount);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static readonly int s_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle");
    private float m_maxInteractDistance = 5f;
    private GameObject m_hovering;
    private bool m_teleporting;
    private bool m_distantTeleport;
    private float m_teleportTimer;
    private float m_teleportCooldown;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot = Quaternion.identity;
    private bool m_attached;
    private bool m_inIntro;
    private bool m_inInterior;
    private bool m_sleeping;
    private bool m_placementMode;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update()
    {
        base.Update();
        UpdateTeleport(Time.deltaTime);
        if (this == m_localPlayer && ZNet.instance != null) ZNet.instance.SetReferencePosition(transform.position);
        if (this == m_localPlayer) UpdateHover();
    }

    // The object under the crosshair: the camera ray's first solid hit, if it lies within interact range of the eye.
    private void UpdateHover()
    {
        m_hovering = null;
        if (GameCamera.instance == null) return;
        Transform camera = GameCamera.instance.transform;
        Vector3 eye = m_eye != null ? m_eye.position : transform.position;
        if (Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, 50f, s_interactMask, QueryTriggerInteraction.Ignore)
            && Vector3.Distance(eye, hit.point) < m_maxInteractDistance)
            m_hovering = hit.collider.gameObject;
    }

    internal GameObject GetHoverObject() { return m_hovering; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        m_lastPos = transform.position;
    }

    public static List<Player> GetAllPlayers() { return s_players; }

    public override bool IsPlayer() { return true; }
    public override bool IsTeleporting() { return m_teleporting; }
    public bool IsAttached() { return m_attached; }
    public bool InIntro() { return m_inIntro; }
    public bool InInterior() { return m_inInterior; }
    public bool IsSleeping() { return m_sleeping; }
    public bool InPlaceMode() { return m_placementMode; }
    public bool IsTeleportable(bool allowAllItems) { return allowAllItems || m_inventory.IsTeleportable(); }
    /// <summary>
    /// Message does nothing in this stub. Valheim's version shows the text for the local player
    /// through the message HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) { }
    public void ResetCloth() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || m_teleportCooldown < 2f) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportCooldown = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            m_teleportCooldown += dt;
            return;
        }
        m_teleportCooldown = 0f;
        m_teleportTimer += dt;
        if (m_teleportTimer <= 2f) return;
        transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
        if (m_body != null)
        {
            m_body.position = m_teleportTargetPos;
            m_body.rotation = m_teleportTargetRot;
            m_body.linearVelocity = Vector3.zero;
        }
        SetLookDir(m_teleportTargetRot * Vector3.forward);
        m_maxAirAltitude = m_teleportTargetPos.y;
        if (m_teleportTimer <= 8f && m_distantTeleport) return;
        if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(m_teleportTargetPos)) return;
        if (ZoneSystem.instance != null && ZoneSystem.instance.FindFloor(m_teleportTargetPos, out float height) && height > m_teleportTargetPos.y)
        {
            Vector3 floor = new Vector3(m_teleportTargetPos.x, height, m_teleportTargetPos.z);
            transform.position = floor;
            if (m_body != null) m_body.position = floor;
        }
        m_teleportTimer = 0f;
        m_teleporting = false;
        ResetCloth();
    }
}

[Serializable]
public class HitData
{
    public enum HitType { Undefined }
    public HitType m_hitType;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) { Destroy(go); return null; }
        drop.m_itemData = new ItemData { m_shared = item.m_shared, m_stack = amount, m_dropPrefab = item.m_dropPrefab };
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public bool m_teleportable = true;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public bool IsTeleportable()
    {
        foreach (ItemDrop.ItemData item in m_inventory) if (!item.m_shared.m_teleportable) return false;
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
}
