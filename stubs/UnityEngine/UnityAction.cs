// Stand-in for the engine's UnityAction delegates: what a UnityEvent calls.
namespace UnityEngine.Events;

public delegate void UnityAction();

public delegate void UnityAction<T0>(T0 arg0);
