// Stand-in for the game's TimedDestruction: removes its object m_timeout seconds after it wakes.
using UnityEngine;

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public float m_wakeTime;

    public void Awake()
    {
        m_wakeTime = Time.time;
    }

    public void Update()
    {
        if (Time.time - m_wakeTime >= m_timeout) ZNetScene.instance.Destroy(gameObject);
    }
}
