// Stand-in for the game's Hud: the crosshair's text, naming what the local player looks at.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance { get; set; }

    public Text m_hoverName;

    public void Awake()
    {
        instance = this;
        GameObject hoverName = new GameObject("HoverName");
        hoverName.transform.SetParent(transform, false);
        m_hoverName = hoverName.AddComponent<Text>();
        m_hoverName.text = "";
    }

    public void Update()
    {
        UpdateCrosshair(Player.m_localPlayer, 0f);
    }

    // The hover text of the hovered thing, or nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hovering = player ? player.GetHoverObject() : null;
        Hoverable hoverable = hovering ? hovering.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : "";
    }
}
