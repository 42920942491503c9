// Stand-in for the game's DestructibleType: what kind of thing a destructible is.
[System.Flags]
public enum DestructibleType
{
    None = 0, Default = 1, Tree = 2, Character = 4
}
