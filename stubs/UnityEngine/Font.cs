// Stand-in for the engine's Font: a named holder.
namespace UnityEngine;

public class Font : Object
{
}
