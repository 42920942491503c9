// Stand-in for the game's LevelEffects: a starred creature's look, grown a little per star.
using System.Runtime.CompilerServices;
using UnityEngine;

public class LevelEffects : MonoBehaviour
{
    public Character m_character;

    private void Start()
    {
        SetupLevelVisualization(m_character.GetLevel());
    }

    // A character that is gone reads as null here, as the engine's do, so this throws a
    // NullReferenceException for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLevelVisualization(int level)
    {
        Character character = m_character ? m_character : null;
        if (!character.m_nview.IsValid()) return;
        transform.localScale = Vector3.one * (1f + 0.1f * (level - 1));
    }
}
