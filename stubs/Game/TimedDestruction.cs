// Stand-in for the game's TimedDestruction: a timer that removes its object; no stand-in prefab
// carries one, so only the type is here.
using UnityEngine;

public class TimedDestruction : MonoBehaviour { }
