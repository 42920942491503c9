// Stand-in for the game's IDestructible: something that can be hit.
public interface IDestructible { }
