// Stand-in for the game's SpawnSystem: only how many of a creature (or laid egg) are around.
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
    }

    // procreationOnly counts only those ready to breed; event creatures are not modelled, so eventCreaturesOnly is not read.
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        int count = 0;
        if (prefab.GetComponent<ItemDrop>())
        {
            foreach (ItemDrop item in ItemDrop.s_instances)
                if (item && Utils.GetPrefabName(item.gameObject) == prefab.name && InRange(item.transform.position, center, maxRange)) count++;
            return count;
        }
        foreach (Character character in Character.GetAllCharacters())
        {
            if (!character || character.IsDead() || Utils.GetPrefabName(character.gameObject) != prefab.name) continue;
            if (!InRange(character.transform.position, center, maxRange)) continue;
            Procreation procreation = character.GetComponent<Procreation>();
            if (procreationOnly && procreation && !procreation.ReadyForProcreation()) continue;
            count++;
        }
        return count;
    }

    // A range of 0 means anywhere.
    private static bool InRange(Vector3 position, Vector3 center, float maxRange) => maxRange <= 0f || Vector3.Distance(position, center) <= maxRange;
}
