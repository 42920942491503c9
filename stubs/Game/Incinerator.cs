// Stand-in for the game's Incinerator: only its type is looked for.
using UnityEngine;

public class Incinerator : MonoBehaviour
{
}
