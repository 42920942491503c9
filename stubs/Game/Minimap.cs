// Stand-in for the game's Minimap: the pins on the map.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps map pins in a list; AddPin stores only position, type and name.
/// </summary>
public class Minimap : MonoBehaviour
{
    public static Minimap instance { get; set; }

    public List<PinData> m_pins = new List<PinData>();

    public void Awake()
    {
        instance = this;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0, string author = "")
    {
        PinData pin = new PinData { m_pos = pos, m_type = type, m_name = name };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    public class PinData
    {
        public string m_name;
        public Vector3 m_pos;
        public PinType m_type;
    }

    public enum PinType
    {
        Icon3
    }
}
