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

    // Reads its character, so it throws when that character is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLevelVisualization(int level)
    {
        if (!m_character.m_nview.IsValid()) return;
        transform.localScale = Vector3.one * (1f + 0.1f * (level - 1));
    }
}
