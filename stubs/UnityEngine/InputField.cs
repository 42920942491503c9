// Stand-in for the engine's UI InputField: setting text raises onValueChanged and shows it in the
// text component; SubmitText is the player typing and pressing Enter.
using UnityEngine.Events;

namespace UnityEngine.UI;

public class InputField : Selectable
{
    public enum ContentType
    {
        Standard, IntegerNumber, DecimalNumber, Alphanumeric, Name
    }

    public class SubmitEvent : UnityEvent<string>
    {
    }

    public class OnChangeEvent : UnityEvent<string>
    {
    }

    private string m_text = "";

    public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
    public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
    public ContentType contentType { get; set; }
    public Text textComponent { get; set; }
    public Graphic placeholder { get; set; }
    public bool isFocused { get; set; }

    public string text
    {
        get => m_text;
        set
        {
            value ??= "";
            if (value == m_text) return;
            m_text = value;
            if (textComponent) textComponent.text = value;
            onValueChanged.Invoke(value);
        }
    }

    // Stand-in-only.
    public void SubmitText(string text)
    {
        this.text = text;
        onEndEdit.Invoke(this.text);
    }
}
