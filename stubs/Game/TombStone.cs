// Stand-in for the game's TombStone: a grave chest that remembers whose things it holds.
using UnityEngine;

public class TombStone : MonoBehaviour
{
    private static readonly int OwnerKey = "owner".GetStableHashCode();
    private static readonly int OwnerNameKey = "ownerName".GetStableHashCode();

    public void Setup(string ownerName, long ownerUID)
    {
        ZDO zdo = GetComponent<ZNetView>().GetZDO();
        zdo.Set(OwnerKey, ownerUID);
        zdo.Set(OwnerNameKey, ownerName);
    }

    public string GetOwnerName() => GetComponent<ZNetView>().GetZDO().GetString(OwnerNameKey, "");
}
