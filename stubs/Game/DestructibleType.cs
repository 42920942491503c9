// Stand-in for the game's DestructibleType: what kind of thing a destructible is.
[System.Flags]
public enum DestructibleType
{
    Default = 1, Tree = 2
}
