// Stand-in for Jotunn's CommandManager: puts a mod's console commands into the game's console.
using Jotunn.Entities;

namespace Jotunn.Managers;

public class CommandManager
{
    public static CommandManager Instance { get; } = new CommandManager();

    public void AddConsoleCommand(ConsoleCommand cmd)
    {
        // The game's command registers itself with the console as it is made.
        new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args), cmd.IsCheat);
    }
}
