// Stand-in for the game's SpawnArea (a creature spawner): how far out it spawns and its effects (the spawning is not modelled).
using UnityEngine;

public class SpawnArea : MonoBehaviour
{
    public float m_spawnRadius = 2f;
    public EffectList m_spawnEffects = new EffectList();
}
