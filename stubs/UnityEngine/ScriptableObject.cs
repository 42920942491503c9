// Stand-in for the engine's ScriptableObject: a data object not attached to a GameObject.
namespace UnityEngine;

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() => System.Activator.CreateInstance<T>();
}
