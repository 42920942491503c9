// Stand-in for the game's Game: the running session, which the player may leave.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance { get; set; }

    public void Awake()
    {
        instance = this;
    }

    // Logging out: the stand-in keeps no save, so there is nothing else to do.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true) { }
}
