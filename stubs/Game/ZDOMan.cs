// Stand-in for the game's ZDOMan: every ZDO of the world, by id. One process is the server and
// the only client, so everything is here and nothing is sent anywhere.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance { get; set; }

    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public uint m_nextUid = 1;

    public ZDOMan()
    {
        instance = this;
    }

    // The id of this peer, which owns everything it makes.
    public static long GetSessionID() => 1;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO
        {
            m_uid = new ZDOID(GetSessionID(), m_nextUid++),
            m_owner = GetSessionID(),
            m_position = position,
            m_prefab = prefabHash
        };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.GetValueOrDefault(id);

    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);

    // There is no other peer to send to.
    public void ForceSendZDO(ZDOID id) { }
    public void ForceSendZDO(long peerID, ZDOID id) { }

    // The game walks the world a batch per call; here the first call walks it all and is done.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(m_objectsByID.Values.Where(zdo => zdo.m_prefab == hash));
        index = m_objectsByID.Count;
        return true;
    }
}
