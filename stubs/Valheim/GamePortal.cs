// Stand-in for Valheim's portals (assembly_valheim), written from the plug-in's calls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    public float m_activationRange = 5f;
    public float m_exitDistance = 1f;
    public bool m_allowAllItems;
    public Renderer m_model;
    public GameObject m_target_found;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update() { UpdatePortal(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePortal()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        Player player = Player.m_localPlayer;
        bool near = player != null && (player.transform.position - transform.position).sqrMagnitude < m_activationRange * m_activationRange;
        bool show = near && TargetFound();
        if (m_target_found != null && m_target_found.activeSelf != show) m_target_found.SetActive(show);
    }

    /// <summary>
    /// This stub builds plain English text. Valheim builds the hover text from localized $ tokens
    /// and adds the key hints for using the portal and setting its tag.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid()) return "";
        string tag = m_nview.GetZDO().GetString(ZDOVars.s_tag, "");
        return "Portal" + (tag.Length > 0 ? " \"" + tag + "\"" : "") + (TargetFound() ? "" : "\n(not connected)");
    }

    private bool TargetFound()
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        if (zdo == null || ZDOMan.instance == null) return false;
        ZDOID target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        if (target == ZDOID.None) return false;
        if (ZDOMan.instance.GetZDO(target) != null) return true;
        ZDOMan.instance.RequestZDO(target);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        if (player == null || !TargetFound()) return;
        if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorldPortals))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_blocked");
            return;
        }
        if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.PortalNoBossRestriction) &&
            ((RandEventSystem.instance != null && RandEventSystem.instance.GetBossEvent() != null) ||
             (ZoneSystem.instance.GetGlobalKey(GlobalKeys.BossPortalTimer, out float timer) && timer > 0f)))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss");
            return;
        }
        if (!player.IsTeleportable(m_allowAllItems))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        Quaternion rotation = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rotation * Vector3.forward * m_exitDistance + Vector3.up, rotation, true);
    }
}

public class TeleportWorldTrigger : MonoBehaviour
{
    private TeleportWorld m_teleportWorld;

    private void Awake() { m_teleportWorld = GetComponentInParent<TeleportWorld>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider colliderIn)
    {
        Player player = colliderIn.GetComponentInParent<Player>();
        if (player == null || Player.m_localPlayer != player || m_teleportWorld == null) return;
        m_teleportWorld.Teleport(player);
    }
}
