// Stand-in for the game's Skills: only the skill kinds items are tagged with.
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Axes, Pickaxes
    }
}
