// Stand-in for the engine's Shader: a named holder; every name is found.
namespace UnityEngine;

public class Shader : Object
{
    public static Shader Find(string name) => new Shader { name = name };
}
