// Stand-in for the game's LiquidType: the kinds of liquid a level is asked for.
public enum LiquidType
{
    All = 10
}
