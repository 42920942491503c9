// Stand-in for the game's StaticTarget: a base for pieces that creatures may attack.
public class StaticTarget : UnityEngine.MonoBehaviour { }
