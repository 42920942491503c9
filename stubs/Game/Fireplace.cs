// Stand-in for the game's Fireplace: a fire that burns its fuel over time, refilled one unit at a
// time, and switched on and off where it can be.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 60f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public bool m_canTurnOff;
    public ItemDrop m_fuelItem;
    // Shown only while it burns: the flames and their heat.
    public GameObject m_enabledObject;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) == -1f)
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register("RPC_ToggleOn", RPC_ToggleOn);
    }

    public bool IsOn() => m_nview.GetZDO().GetInt(ZDOVars.s_state, 1) == 1;
    public bool IsBurning() => IsOn() && (m_infiniteFuel || m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f);

    public void Update()
    {
        if (!m_nview.IsValid()) return;
        // Fuel burns here only by frame time on the owner, so a fire that runs no Update keeps its
        // fuel. The game works out the time passed since the last update from the ZDO and burns
        // that much fuel off at once.
        if (m_nview.IsOwner() && !m_infiniteFuel && IsBurning())
            m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) - Time.deltaTime / m_secPerFuel));
        if (m_enabledObject && m_enabledObject.activeSelf != IsBurning()) m_enabledObject.SetActive(IsBurning());
    }

    public void RPC_AddFuel(long sender)
    {
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        if (m_nview.IsOwner() && fuel <= m_maxFuel - 1f) m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel + 1f);
    }

    public void RPC_ToggleOn(long sender)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_state, IsOn() ? 0 : 1);
    }

    // E adds a unit of fuel from the inventory; Alt+E switches it on or off where it can be.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (alt && m_canTurnOff)
        {
            m_nview.InvokeRPC("RPC_ToggleOn");
            return true;
        }
        return UseItem(user, user.GetInventory().GetAllItems().Find(i => m_fuelItem && i.m_dropPrefab == m_fuelItem.gameObject));
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_fuelItem || m_infiniteFuel || !m_canRefill || item == null || item.m_dropPrefab != m_fuelItem.gameObject) return false;
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > m_maxFuel - 1f)
        {
            user.Message(MessageHud.MessageType.Center, "It can't take more");
            return false;
        }
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_infiniteFuel || !m_fuelItem ? m_name
            : $"{m_name} ({m_nview.GetZDO().GetFloat(ZDOVars.s_fuel):0}/{m_maxFuel:0})";
        if (m_fuelItem && m_canRefill && !m_infiniteFuel) text += "\n[E] Add " + m_fuelItem.m_itemData.m_shared.m_name;
        if (m_canTurnOff) text += IsOn() ? "\n[Alt+E] Turn off" : "\n[Alt+E] Turn on";
        return Localization.instance.Localize(text);
    }

    public string GetHoverName() => m_name;
}
