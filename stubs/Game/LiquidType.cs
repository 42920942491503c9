// Stand-in for the game's LiquidType: the kinds of liquid a level is asked for.
public enum LiquidType
{
    Water, Tar, All = 10
}
