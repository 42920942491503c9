// Stand-in for the game's LootSpawner: the loot it puts out.
using UnityEngine;

public class LootSpawner : MonoBehaviour
{
    public DropTable m_items = new DropTable();
}
