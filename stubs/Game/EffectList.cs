// Stand-in for the game's EffectList: sounds and particles played at a spot, which show nothing
// here, so nothing is spawned.
using UnityEngine;

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1, int variant = -1, ZDOID spawnerId = default(ZDOID)) =>
        new GameObject[0];

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}
