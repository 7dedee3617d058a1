// Stand-in for Valheim's building pieces (assembly_valheim), written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, BuildingWorkbench, BuildingStonecutter }
    private static readonly List<Piece> s_allPieces = new List<Piece>();
    private static readonly int s_creator = "creator".GetStableHashCode();
    public PieceCategory m_category;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allPieces.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { s_allPieces.Remove(this); }

    public bool IsPlacedByPlayer() { return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(s_creator) != 0L; }
}

public class WearNTear : MonoBehaviour
{
    /// <summary>
    /// In this stub these support values are the same for every piece. Valheim takes each piece's
    /// maximum support, minimum support and loss per step from the piece's material (wood, stone,
    /// iron and so on), with separate horizontal and vertical loss.
    /// </summary>
    private const float MaxSupport = 100f, MinSupport = 10f, SupportLoss = 25f, NeighbourDistance = 2.1f;
    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();
    private static int s_groundMask;
    public float m_health = 100f;
    public bool m_noSupportWear = true;
    public Renderer m_snow;
    public Renderer m_snowWorn;
    public Renderer m_snowBroken;
    private ZNetView m_nview;
    private float m_support;
    private float m_snowAmount;
    private float m_updateCoverTimer;
    private bool m_haveRoof;
    private bool m_grounded;
    private bool m_supportCached;
    private readonly List<WearNTear> m_supports = new List<WearNTear>();

    public static List<WearNTear> GetAllInstances() { return s_allInstances; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_support = MaxSupport;
        s_allInstances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { UpdateVisual(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        s_allInstances.Remove(this);
        foreach (WearNTear piece in s_allInstances) piece.m_supports.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlaced() { ClearCachedSupport(); }

    /// <summary>
    /// Highlight has an empty body here. Valheim's version tints the piece's renderers to show how
    /// well the piece is supported.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Highlight() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_HealthChanged(long sender, float health)
    {
        m_health = health;
        UpdateVisual();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetSnow(long sender, float snow)
    {
        m_snowAmount = snow;
        UpdateVisual();
    }

    private void UpdateVisual()
    {
        if (m_snow != null) m_snow.enabled = m_snowAmount > 0f;
    }

    /// <summary>
    /// This stub ignores hitData and blockDrop, and it only removes the object through ZNetScene.
    /// Valheim's version also plays the destruction effects and drops the piece's resources unless
    /// blockDrop is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData, bool blockDrop)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void UpdateCover(float dt)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // The roof above a piece is looked for every few seconds, not every frame.
        m_updateCoverTimer += dt;
        if (m_updateCoverTimer <= 4f) return;
        m_updateCoverTimer = 0f;
        m_haveRoof = Physics.Raycast(transform.position + Vector3.up, Vector3.up, out RaycastHit _, 100f, GroundMask(), QueryTriggerInteraction.Ignore);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void UpdateWear(float time)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateSupport();
        if (m_noSupportWear && !HaveSupport()) Destroy(null, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void UpdateAshlandsMaterialValues(float time) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSupport()
    {
        Vector3 position = transform.position;
        if (!m_supportCached)
        {
            m_grounded = Physics.Raycast(position + Vector3.up * 0.1f, Vector3.down, out RaycastHit _, 0.6f, GroundMask(), QueryTriggerInteraction.Ignore);
            m_supports.Clear();
            foreach (WearNTear piece in s_allInstances)
                if (piece != this && piece.transform.position.y <= position.y && (piece.transform.position - position).sqrMagnitude <= NeighbourDistance * NeighbourDistance)
                    m_supports.Add(piece);
            m_supportCached = true;
        }
        float support = m_grounded ? MaxSupport : 0f;
        foreach (WearNTear piece in m_supports) support = Mathf.Max(support, piece.m_support - SupportLoss);
        m_support = support;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool HaveSupport() { return m_support >= MinSupport; }

    private void ClearCachedSupport()
    {
        m_supportCached = false;
        m_supports.Clear();
    }

    private static int GroundMask()
    {
        if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        return s_groundMask;
    }
}

public class WearNTearUpdater : MonoBehaviour
{
    private readonly List<WearNTear> m_batch = new List<WearNTear>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        float dt = Time.deltaTime, time = Time.time;
        m_batch.Clear();
        m_batch.AddRange(WearNTear.GetAllInstances());
        foreach (WearNTear piece in m_batch)
        {
            if (piece == null) continue;
            piece.UpdateCover(dt);
            piece.UpdateWear(time);
            piece.UpdateAshlandsMaterialValues(time);
        }
    }
}
