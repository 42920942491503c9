// Stand-in for the game's TextReceiver: something that asks the player for a line of text.
public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}
