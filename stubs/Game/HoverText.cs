// Stand-in for the game's HoverText: a fixed hover text on something that has no other.
using UnityEngine;

public class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";

    public string GetHoverText() => Localization.instance.Localize(m_text);
    public string GetHoverName() => Localization.instance.Localize(m_text);
}
