// Stand-in-only: the one frame loop the host and the tests drive. A step advances Time and calls,
// in order: pending Start, FixedUpdate, Update, due timers and coroutines, LateUpdate, OnGUI, then
// destroys what was Destroy()ed during the step.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public static class FrameLoop
{
    internal sealed class Timer
    {
        public MonoBehaviour owner;
        public double due;
        // An Invoke: the method, repeating when repeat > 0.
        public Action<MonoBehaviour> method;
        public float repeat;
        // A coroutine.
        public IEnumerator routine;
        // A Destroy(obj, t).
        public Object destroy;
        public bool done;
    }

    internal static bool InStep;
    // Scripts that have woken, in waking order.
    internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
    internal static readonly List<Object> s_pendingDestroy = new List<Object>();
    private static readonly List<Timer> s_timers = new List<Timer>();

    public static void Step(float dt = 0.05f)
    {
        Time.deltaTime = dt;
        Time.fixedDeltaTime = dt;
        Time.s_time += dt;
        Time.frameCount++;
        InStep = true;
        Input.BeginStep();
        s_live.RemoveAll(behaviour => behaviour.m_destroyed);
        // Scripts woken during this step wait for the next one.
        var behaviours = s_live.ToArray();

        foreach (var behaviour in behaviours)
        {
            if (behaviour.m_started || !Runs(behaviour)) continue;
            behaviour.m_started = true;
            Call(behaviour, behaviour.m_callbacks.Start);
        }
        foreach (var behaviour in behaviours) Send(behaviour, behaviour.m_callbacks.FixedUpdate);
        foreach (var behaviour in behaviours) Send(behaviour, behaviour.m_callbacks.Update);
        RunTimers();
        foreach (var behaviour in behaviours) Send(behaviour, behaviour.m_callbacks.LateUpdate);
        GUI.Drawn.Clear();
        foreach (var behaviour in behaviours) Send(behaviour, behaviour.m_callbacks.OnGUI);

        // OnDestroy may destroy more.
        while (s_pendingDestroy.Count > 0)
        {
            var dying = s_pendingDestroy.ToArray();
            s_pendingDestroy.Clear();
            foreach (var obj in dying) obj.DestroyNow();
        }
        InStep = false;
        Input.EndStep();
    }

    // Steps until that much time has passed.
    public static void Run(float seconds, float dt = 0.05f)
    {
        for (var i = StepsIn(seconds, dt); i > 0; i--) Step(dt);
    }

    // Steps until done() (asked before each step) or maxSeconds have passed; says whether done.
    public static bool RunUntil(Func<bool> done, float maxSeconds, float dt = 0.05f)
    {
        for (var i = StepsIn(maxSeconds, dt); i > 0; i--)
        {
            if (done()) return true;
            Step(dt);
        }
        return done();
    }

    private static int StepsIn(float seconds, float dt) => Math.Max(0, (int)Math.Ceiling(seconds / dt - 1e-4));

    private static bool Runs(MonoBehaviour behaviour) =>
        !behaviour.m_destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy;

    private static void Send(MonoBehaviour behaviour, Action<MonoBehaviour> message)
    {
        if (message != null && behaviour.m_started && Runs(behaviour)) Call(behaviour, message);
    }

    // An exception in a script is logged and the loop goes on, as in the engine.
    internal static void Call(MonoBehaviour behaviour, Action<MonoBehaviour> message)
    {
        if (message == null) return;
        try
        {
            message(behaviour);
        }
        catch (Exception exception)
        {
            Report(exception.ToString());
        }
    }

    internal static void Report(string error) => System.Console.WriteLine("[Error  : Unity Log] " + error);

    internal static void Schedule(Timer timer) => s_timers.Add(timer);

    internal static void Cancel(MonoBehaviour owner, Predicate<Timer> which)
    {
        foreach (var timer in s_timers)
        {
            if (ReferenceEquals(timer.owner, owner) && which(timer)) timer.done = true;
        }
    }

    // A small allowance so a timer due at 1.05 runs at the step whose time adds up to 1.0499999.
    private static void RunTimers()
    {
        foreach (var timer in s_timers.ToArray())
        {
            if (timer.done || timer.due > Time.s_time + 1e-6) continue;
            if (timer.destroy is not null)
            {
                timer.done = true;
                Object.Destroy(timer.destroy);
            }
            else if (timer.owner.m_destroyed) timer.done = true;
            else if (timer.routine != null) Resume(timer);
            else
            {
                if (timer.repeat > 0f) timer.due += timer.repeat;
                else timer.done = true;
                Call(timer.owner, timer.method);
            }
        }
        s_timers.RemoveAll(timer => timer.done);
    }

    internal static void Resume(Timer timer)
    {
        bool more;
        try
        {
            more = timer.routine.MoveNext();
        }
        catch (Exception exception)
        {
            Report(exception.ToString());
            more = false;
        }
        if (!more) timer.done = true;
        else timer.due = Time.s_time + (timer.routine.Current is WaitForSeconds wait ? wait.m_seconds : 0f);
    }
}
