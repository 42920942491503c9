// Stand-in for the game's ZNetScene: the prefabs by name and hash, and the networked objects in
// the world by their ZDO.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; set; }

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    public void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.GetValueOrDefault(hash);

    public void AddInstance(ZNetView view) => m_instances[view.GetZDO().m_uid] = view;
    public void RemoveInstance(ZNetView view) => m_instances.Remove(view.GetZDO().m_uid);

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = m_instances.GetValueOrDefault(id);
        return view ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo) => m_instances.GetValueOrDefault(zdo.m_uid);

    // Removes the object from the world for good: its ZDO goes with it.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            RemoveInstance(view);
            ZDOMan.instance.DestroyZDO(view.GetZDO());
        }
        Object.Destroy(go);
    }
}
