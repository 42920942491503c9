// Stand-in for the engine's ParticleSystemRenderer: the renderer of a particle system.
namespace UnityEngine;

public class ParticleSystemRenderer : Renderer
{
}
