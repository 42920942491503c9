// Stand-in for the game's Hoverable: what the crosshair shows for the thing looked at.
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}
