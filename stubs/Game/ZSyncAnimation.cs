// Stand-in for the game's ZSyncAnimation: animation triggers, which show nothing here.
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    public void SetTrigger(string name) { }
}
