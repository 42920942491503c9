// Stand-in for the engine's Sprite: a named holder.
namespace UnityEngine;

public class Sprite : Object
{
}
