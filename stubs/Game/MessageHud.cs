// Stand-in for the game's MessageHud: messages to the player, written to standard output as
// "[Center] text" or "[TopLeft] text" and kept for reading.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance { get; set; }

    // Newest last.
    public List<string> m_messages = new List<string>();

    public void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string line = "[" + type + "] " + Localization.instance.Localize(text);
        System.Console.WriteLine(line);
        m_messages.Add(line);
    }

    public enum MessageType
    {
        TopLeft, Center
    }
}
