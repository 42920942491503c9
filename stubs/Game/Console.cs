// Stand-in for the game's Console: the console window, whose lines go to standard output and are
// kept for reading.
using System.Collections.Generic;

public class Console : Terminal
{
    public static Console instance { get; set; }

    // Newest last.
    public List<string> m_lines = new List<string>();

    public void Awake()
    {
        instance = this;
    }

    public void Print(string text)
    {
        System.Console.WriteLine(text);
        m_lines.Add(text);
    }
}
