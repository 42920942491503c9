// Stand-in for the game's Ship: marks a vessel, whose deck players stand on.
using UnityEngine;

public class Ship : MonoBehaviour
{
}
