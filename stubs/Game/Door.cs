// Stand-in for the game's Door: open one way or the other, or shut, kept in its ZDO's state.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    // The leaf, which swings round its hinge.
    public GameObject m_doorObject;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null) return;
        m_nview.Register<bool>("UseDoor", RPC_UseDoor);
        Swing();
    }

    // 0 shut, 1 open forwards, -1 open backwards.
    private int State => m_nview.GetZDO().GetInt(ZDOVars.s_state);

    public void RPC_UseDoor(long sender, bool forward)
    {
        if (!m_nview.IsOwner() || State != 0 && m_canNotBeClosed) return;
        m_nview.GetZDO().Set(ZDOVars.s_state, State != 0 ? 0 : forward ? 1 : -1);
        Swing();
    }

    private void Swing()
    {
        if (m_doorObject) m_doorObject.transform.localRotation = Quaternion.Euler(0f, State * 90f, 0f);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        // Opening here checks only the key; the game also refuses a door inside a warded area that
        // the user has no access to.
        if (m_keyItem && !user.GetInventory().GetAllItems().Exists(i => i.m_dropPrefab == m_keyItem.gameObject))
        {
            user.Message(MessageHud.MessageType.Center, "It's locked");
            return false;
        }
        m_nview.InvokeRPC("UseDoor", Vector3.Dot(transform.forward, user.transform.position - transform.position) < 0f);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => Localization.instance.Localize(m_name + (State == 0 ? "\n[E] Open" : "\n[E] Close"));
    public string GetHoverName() => m_name;
}
