// Stand-in for the game's ZSyncTransform: keeps the ZDO's position with the object it moves.
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void LateUpdate()
    {
        if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().SetPosition(transform.position);
    }
}
