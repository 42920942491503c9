// Stand-in for the engine's UnityEventBase: the listeners added at run time.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events;

public abstract class UnityEventBase
{
    private protected readonly List<Delegate> m_listeners = new List<Delegate>();
}
