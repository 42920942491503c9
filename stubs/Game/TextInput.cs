// Stand-in for the game's TextInput: the box that asks the player for a line of text for a
// receiver. Submit is what the player's typing and Enter do.
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance { get; set; }

    // What asked, and for what; null when the box is closed.
    public TextReceiver m_queuedSign;
    public string m_topic;
    public int m_charLimit;

    public void Awake()
    {
        instance = this;
    }

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
    }

    // Stand-in only: the player typed this and pressed Enter.
    public void Submit(string text)
    {
        TextReceiver receiver = m_queuedSign;
        m_queuedSign = null;
        if (text.Length > m_charLimit) text = text.Substring(0, m_charLimit);
        receiver?.SetText(text);
    }
}
