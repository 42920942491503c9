// Stand-in for the game's ZNetPeer: a connected peer, its id and where its player is.
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
}
