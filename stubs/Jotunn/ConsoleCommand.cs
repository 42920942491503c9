// Stand-in for Jotunn's ConsoleCommand: a console command a mod writes, added with CommandManager.
namespace Jotunn.Entities;

public abstract class ConsoleCommand
{
    public abstract string Name { get; }
    public abstract string Help { get; }

    /// <summary>A cheat runs only with the game's dev commands on.</summary>
    public virtual bool IsCheat => false;

    /// <summary>Gets the words typed after the command's name.</summary>
    public abstract void Run(string[] args);
}
