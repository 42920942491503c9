// Stand-in for Jotunn's CustomStatusEffect: a mod's status effect, given to ItemManager.
namespace Jotunn.Entities;

public class CustomStatusEffect
{
    public StatusEffect StatusEffect { get; }

    // fixReference asks Jotunn to swap placeholder references for the game's; no placeholders
    // are made here, so there is nothing to fix.
    public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
    {
        StatusEffect = statusEffect;
    }
}
