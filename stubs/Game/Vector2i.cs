// Stand-in for the game's Vector2i: a whole-number grid position.
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int _x, int _y)
    {
        x = _x;
        y = _y;
    }
}
