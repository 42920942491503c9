// Stand-in only: what Beehive and SapCollector share: a level kept in the ZDO that rises a unit
// every secPerUnit seconds up to its most, and is taken out all at once as a stack of the item.
using UnityEngine;

public static class Buildup
{
    private static readonly int s_level = "level".GetStableHashCode();
    private static readonly int s_product = "product".GetStableHashCode();

    public static int GetLevel(ZNetView nview) => nview.GetZDO().GetInt(s_level);

    public static void Grow(ZNetView nview, int maxLevel, float secPerUnit)
    {
        if (!nview.IsValid() || !nview.IsOwner() || GetLevel(nview) >= maxLevel) return;
        ZDO zdo = nview.GetZDO();
        float product = zdo.GetFloat(s_product) + Time.deltaTime;
        if (product >= secPerUnit)
        {
            product -= secPerUnit;
            zdo.Set(s_level, GetLevel(nview) + 1);
        }
        zdo.Set(s_product, product);
    }

    public static void Extract(ZNetView nview, ItemDrop item, Transform spawnPoint)
    {
        if (!nview.IsOwner() || GetLevel(nview) == 0) return;
        DropTable.Drop(item.gameObject, GetLevel(nview), spawnPoint ? spawnPoint.position : nview.transform.position);
        nview.GetZDO().Set(s_level, 0);
    }

    public static bool Interact(ZNetView nview, bool hold)
    {
        if (hold || GetLevel(nview) == 0) return false;
        nview.InvokeRPC("RPC_Extract");
        return true;
    }

    public static string GetHoverText(ZNetView nview, string name, int maxLevel) =>
        Localization.instance.Localize($"{name} ({GetLevel(nview)}/{maxLevel})" + (GetLevel(nview) > 0 ? "\n[E] Extract" : ""));
}
