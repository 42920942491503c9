// Stand-in for the game's ZDOExtraData: only the kinds of link one ZDO keeps to another.
public static class ZDOExtraData
{
    public enum ConnectionType
    {
        None, Spawned
    }
}
