// Stand-in for Jotunn's RenderManager: nothing is drawn here, so an icon is a blank sprite.
using UnityEngine;

namespace Jotunn.Managers;

public class RenderManager
{
    public static RenderManager Instance { get; } = new RenderManager();

    public Sprite Render(GameObject target) => new Sprite { name = target.name };
}
