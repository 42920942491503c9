// Stand-in for the game's SnowDestruction: a pile of snow, shovelled away a little at a time.
using UnityEngine;

public class SnowDestruction : MonoBehaviour
{
    public float m_health = 4f;

    public void Damage(float amount)
    {
        m_health -= amount;
        if (m_health <= 0f) ZNetScene.instance.Destroy(gameObject);
    }
}
