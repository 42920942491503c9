// Stand-in for Jotunn's GUIManager: builds windows as trees of GameObjects holding the engine's UI
// components (panels, texts, buttons, input fields), with the game's fonts and colours.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers;

public class GUIManager
{
    public static GUIManager Instance { get; } = new GUIManager();

    private static GameObject _customGUIFront;

    /// <summary>The parent of every mod window; made on first use, as the game's GUI is up.</summary>
    public static GameObject CustomGUIFront
    {
        get
        {
            if (!_customGUIFront) _customGUIFront = new GameObject("CustomGUIFront");
            return _customGUIFront;
        }
    }

    /// <summary>Stand-in-only: whether a window has blocked the game's input.</summary>
    public static bool InputBlocked { get; private set; }

    public static void BlockInput(bool state) => InputBlocked = state;

    public Font AveriaSerif { get; private set; } = new Font { name = "AveriaSerifLibre-Regular" };
    public Font AveriaSerifBold { get; private set; } = new Font { name = "AveriaSerifLibre-Bold" };

    public Color ValheimBeige = new Color(0.996f, 0.953f, 0.827f);
    public Color ValheimOrange = new Color(1f, 0.631f, 0.235f);
    public Color ValheimYellow = new Color(1f, 0.82f, 0.25f);

    // Layout (anchors, position, size, dragging) has no effect here, so only the tree is built.
    public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0, float height = 0, bool draggable = true)
    {
        GameObject panel = Element("Woodpanel", parent);
        panel.AddComponent<Image>();
        return panel;
    }

    public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height)
    {
        return CreateText(text, parent, anchorMin, anchorMax, position, font, fontSize, color, outline, outlineColor, width, height, false);
    }

    public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
    {
        GameObject go = Element("Text", parent);
        AddText(go, text, font, fontSize, color);
        return go;
    }

    /// <summary>A Button and its Image, with the label as a child Text.</summary>
    public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0, float height = 0)
    {
        GameObject button = Element("Button", parent);
        button.AddComponent<Image>();
        button.AddComponent<Button>();
        Text label = AddText(Element("Text", button.transform), text, AveriaSerifBold, 16, ValheimBeige);
        label.alignment = TextAnchor.MiddleCenter;
        return button;
    }

    /// <summary>
    /// An InputField showing what is typed in its child Text, and the placeholder in a second
    /// child while it is empty.
    /// </summary>
    public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = null, int fontSize = 16, float width = 0, float height = 0)
    {
        GameObject go = Element("InputField", parent);
        go.AddComponent<Image>();
        InputField field = go.AddComponent<InputField>();
        field.contentType = contentType;
        field.textComponent = AddText(Element("Text", go.transform), "", AveriaSerif, fontSize, ValheimBeige);
        field.placeholder = AddText(Element("Placeholder", go.transform), placeholderText ?? "", AveriaSerif, fontSize, new Color(0.5f, 0.5f, 0.5f));
        return go;
    }

    private static GameObject Element(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    private static Text AddText(GameObject go, string text, Font font, int fontSize, Color color)
    {
        Text component = go.AddComponent<Text>();
        component.text = text;
        component.font = font;
        component.fontSize = fontSize;
        component.color = color;
        return component;
    }
}
