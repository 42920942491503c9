// Stand-in only: the game's base content as plain data. Each area adds its part in its own file
// (BaseContent.World.cs, .Items.cs, .Pieces.cs, .Creatures.cs); the helpers here make prefabs.
using UnityEngine;

public static partial class BaseContent
{
    // Prefabs live under an inactive parent, as in the game: they never wake, their copies do.
    public static GameObject m_prefabRoot;

    public static void Create()
    {
        m_prefabRoot = new GameObject("Prefabs");
        m_prefabRoot.SetActive(false);
        CreateWorld();
        CreateItems();
        CreatePieces();
        CreateRecipes();
        CreateCreatures();
    }

    static partial void CreateWorld();
    static partial void CreateItems();
    static partial void CreatePieces();
    static partial void CreateCreatures();

    // A networked prefab, known to ZNetScene by its name.
    public static GameObject Prefab(string name)
    {
        GameObject prefab = new GameObject(name);
        prefab.transform.SetParent(m_prefabRoot.transform, false);
        prefab.AddComponent<ZNetView>();
        ZNetScene.instance.m_prefabs.Add(prefab);
        ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = prefab;
        return prefab;
    }

    // An item prefab, named "$item_<name in lower case>", known to ObjectDB.
    public static GameObject Item(string name, ItemDrop.ItemData.ItemType type, int maxStack = 50, float weight = 1f)
    {
        GameObject prefab = Prefab(name);
        prefab.layer = LayerMask.NameToLayer("item");
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + name.ToLowerInvariant();
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        shared.m_weight = weight;
        shared.m_icons = new[] { new Sprite { name = name } };
        drop.m_itemData.m_dropPrefab = prefab;
        ObjectDB.instance.m_items.Add(prefab);
        ObjectDB.instance.m_itemByHash[name.GetStableHashCode()] = prefab;
        return prefab;
    }

    public static Piece.Requirement Req(string item, int amount) =>
        new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>(), m_amount = amount };
}
