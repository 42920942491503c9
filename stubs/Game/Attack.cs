// Stand-in for the game's Attack: how a weapon swings, and what a swing leaves where it hits the ground.
using UnityEngine;

public class Attack
{
    public string m_attackAnimation = "";
    public GameObject m_spawnOnTrigger;

    // The ground hit's prefab (a dig, say) is placed where the swing landed.
    public static void SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character, float attackHitNoise, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, bool randomRotation)
    {
        Quaternion rotation = randomRotation ? Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) : Quaternion.identity;
        Object.Instantiate(prefab, hitPoint, rotation);
    }
}
