// Stand-in for the game's Terminal: the console commands by name, and running a typed line.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    // Dev commands on: cheat commands may run.
    public static bool m_cheat;

    static Terminal()
    {
        new ConsoleCommand("devcommands", "toggles cheats", args =>
        {
            m_cheat = !m_cheat;
            Console.instance.Print("Dev commands: " + m_cheat);
        });
    }

    // The first word names the command; it gets the words after it.
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return false;
        if (!commands.TryGetValue(words[0], out ConsoleCommand command))
        {
            if (!silentFail) Console.instance.Print("Unknown command");
            return false;
        }
        if (command.IsCheat && !m_cheat && !skipAllowedCheck)
        {
            Console.instance.Print("'" + command.Command + "' is a cheat: turn on devcommands first");
            return false;
        }
        command.Action(words.Skip(1).ToArray());
        return true;
    }

    public class ConsoleCommand
    {
        public string Command;
        public Action<string[]> Action;
        public bool IsCheat;

        // A new command is known to the console at once.
        public ConsoleCommand(string command, string description, Action<string[]> action, bool isCheat = false)
        {
            Command = command;
            Action = action;
            IsCheat = isCheat;
            commands[command] = this;
        }
    }
}
