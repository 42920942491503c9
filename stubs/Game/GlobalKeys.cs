// Stand-in for the game's GlobalKeys: world settings kept as global keys.
public enum GlobalKeys
{
    NormalDrops, TeleportAll
}
