// Stand-in for the game's EnvMan: the length of a day.
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; set; }

    public long m_dayLengthSec = 1800;

    public void Awake() => instance = this;

    public int GetDay(double time) => (int)(time / m_dayLengthSec);
}
