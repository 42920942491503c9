// Stand-in for the game's RandomEvent: a raid, with the world keys it needs and what it spawns.
using System.Collections.Generic;

public class RandomEvent
{
    public string m_name = "";
    public string m_startMessage = "";
    public List<string> m_requiredGlobalKeys = new List<string>();
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();

    public string GetHudText() => m_startMessage;
}
