// Stand-in for the game's SE_Shield: a status effect that shields from damage.
public class SE_Shield : StatusEffect { }
