// Stand-in for the engine's MonoBehaviour: a script component whose message methods (Awake, Start,
// Update...) FrameLoop calls, with name-based Invoke timers and coroutines.
using System;
using System.Collections;

namespace UnityEngine;

public class MonoBehaviour : Behaviour
{
    [NonSerialized] internal readonly Messages m_callbacks;
    [NonSerialized] internal bool m_awoken;
    [NonSerialized] internal bool m_started;
    // Between OnEnable and OnDisable.
    [NonSerialized] private bool m_enabledState;

    public MonoBehaviour() => m_callbacks = Messages.For(GetType());

    internal void Wake()
    {
        if (m_destroyed || !gameObject.activeInHierarchy) return;
        if (!m_awoken)
        {
            m_awoken = true;
            FrameLoop.s_live.Add(this);
            FrameLoop.Call(this, m_callbacks.Awake);
        }
        EnabledChanged();
    }

    internal void Sleep()
    {
        if (m_enabledState)
        {
            m_enabledState = false;
            FrameLoop.Call(this, m_callbacks.OnDisable);
        }
        FrameLoop.Cancel(this, timer => timer.routine != null);
    }

    internal void EnabledChanged()
    {
        if (!m_awoken || m_destroyed || !gameObject.activeInHierarchy || enabled == m_enabledState) return;
        m_enabledState = enabled;
        FrameLoop.Call(this, enabled ? m_callbacks.OnEnable : m_callbacks.OnDisable);
    }

    // OnDestroy only for a script that woke.
    internal override void DestroyNow()
    {
        if (m_destroyed) return;
        Sleep();
        FrameLoop.Cancel(this, timer => true);
        if (m_awoken) FrameLoop.Call(this, m_callbacks.OnDestroy);
        base.DestroyNow();
    }

    public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, 0f);

    public void InvokeRepeating(string methodName, float time, float repeatRate)
    {
        var method = Messages.Find(GetType(), methodName);
        if (method == null)
        {
            FrameLoop.Report($"Trying to Invoke method: {GetType().Name}.{methodName} couldn't be called.");
            return;
        }
        FrameLoop.Schedule(new FrameLoop.Timer
        {
            owner = this, method = method, due = Time.s_time + time, repeat = repeatRate
        });
    }

    // Runs at once to the first yield; then from the frame loop: after `yield return null` on the
    // next step, after a WaitForSeconds once that much time has passed.
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (!gameObject.activeInHierarchy)
        {
            FrameLoop.Report($"Coroutine couldn't be started because the game object '{name}' is inactive!");
            return null;
        }
        var timer = new FrameLoop.Timer { owner = this, routine = routine };
        FrameLoop.Resume(timer);
        if (!timer.done) FrameLoop.Schedule(timer);
        return new Coroutine();
    }
}
