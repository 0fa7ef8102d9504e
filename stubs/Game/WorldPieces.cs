// Stand-in for the game: doors, wear and tear of pieces, effect lists and the cheat mark.
using System.Runtime.CompilerServices;
using UnityEngine;

// A door: its state in the ZDO is 0 when closed and 1 or -1 (the side it swung to) when open.
public partial class Door : MonoBehaviour, Hoverable
{
    public string m_name = "door";
    public ZNetView m_nview;
    public bool m_checkGuardStone = true;
    public ItemDrop m_keyItem;
    public GameObject m_openEnable;
    public GameObject m_closedEnable;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) UpdateState();
    }

    public float GetHoverOffset() => 0f;

    public bool CanInteract() => m_nview != null && m_nview.IsValid();

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !CanInteract()) return false;
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
        if (m_keyItem != null && (character == null || !character.GetInventory().HaveItem(m_keyItem.m_itemData.m_shared.m_name)))
        {
            character?.Message(MessageHud.MessageType.Center, "$door_needs_key " + m_keyItem.m_itemData.m_shared.m_name);
            return true;
        }
        var zdo = m_nview.GetZDO();
        int state = 0;
        if (zdo.GetInt(ZDOVars.s_state, 0) == 0)
        {
            Vector3 side = character == null ? transform.forward : character.transform.position - transform.position;
            state = Vector3.Dot(transform.forward, side) < 0f ? -1 : 1;
        }
        zdo.Set(ZDOVars.s_state, state);
        UpdateState();
        return true;
    }

    void UpdateState()
    {
        bool open = m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0;
        if (m_openEnable != null) m_openEnable.SetActive(open);
        if (m_closedEnable != null) m_closedEnable.SetActive(!open);
    }
}

// A piece's health in its ZDO: rain wears a piece without a roof, repair restores it.
public partial class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public ZNetView m_nview;
    public float m_health = 100f;
    public float m_rainWearPerSecond = 0.005f;
    public float m_support = 100f;
    public float m_maxSupport = 100f;
    public bool m_underWater;
    public GameObject m_roof;
    public float m_roofCheckOffset = 0.5f;
    public bool m_noRoofWear = true;
    public MaterialType m_materialType;
    float m_wearTimer;
    static readonly RaycastHit[] s_hits = new RaycastHit[32];

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Update()
    {
        m_wearTimer += Time.deltaTime;
        if (m_wearTimer < 1f) return;
        UpdateWear(m_wearTimer);
        m_wearTimer = 0f;
    }

    bool Valid => m_nview != null && m_nview.IsValid();
    public float GetHealth() => Valid ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public float GetHealthPercentage() => m_health <= 0f ? 0f : Mathf.Clamp01(GetHealth() / m_health);
    public float GetSupport() => m_support;
    public float GetMaxSupport() => m_maxSupport;
    public bool IsUnderWater() => m_underWater;

    public bool Repair()
    {
        if (!Valid || GetHealth() >= m_health) return false;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }

    public void ApplyDamage(float damage)
    {
        if (Valid && damage > 0f) m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, GetHealth() - damage));
    }

    // A solid collider straight above, not a leaky one and not part of this piece, is the roof.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRoof()
    {
        if (m_roof != null && m_roof.activeInHierarchy) return true;
        m_roof = null;
        int hitCount = Physics.SphereCastNonAlloc(transform.position + new Vector3(0f, m_roofCheckOffset, 0f), 0.1f, Vector3.up, s_hits, 100f, -1);
        for (int i = 0; i < hitCount; i++)
        {
            Collider roof = s_hits[i].collider;
            if (roof == null || roof.isTrigger || roof.gameObject.CompareTag("leaky") || Utils.IsAncestor(roof.transform, transform)) continue;
            m_roof = roof.gameObject;
            return true;
        }
        return false;
    }

    // Wear over time seconds: a piece with m_noRoofWear wears when wet without a roof or under water.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear(float time)
    {
        if (!Valid || !m_nview.IsOwner() || !m_noRoofWear) return;
        if (IsUnderWater() || (EnvMan.IsWet() && !HaveRoof()))
            ApplyDamage(m_health * m_rainWearPerSecond * time);
    }
}

// Effects to play at a point; nothing is shown, so none are made.
public partial class EffectList
{
    public GameObject[] Create(Vector3 position, Quaternion rotation, Transform parent = null, float scale = 1f, int variant = -1, ZDOID owner = default(ZDOID))
        => new GameObject[0];
}

// The cheat mark the game keeps on objects a cheating player made.
public static partial class CheatUtils
{
    public static readonly int s_cheated = "cheated".GetStableHashCode();

    public static bool IsCheated(ZDO zdo) => zdo != null && zdo.GetBool(s_cheated);
}
