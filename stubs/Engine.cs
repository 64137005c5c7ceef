// Stand-in for the Unity player loop: the host calls Step once a frame. It advances Time, calls
// Start once and then Update on every live behaviour, and resumes coroutines whose yield
// (null or WaitForSeconds) is over. An exception in any of them is thrown to the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn;

public static class Engine
{
    internal static readonly List<Coroutine> s_coroutines = new();
    private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new();

    // Forgets every object, coroutine and peer of the last scene, without calling OnDestroy.
    public static void Reset()
    {
        foreach (Object obj in Object.s_all) obj._destroyed = true;
        Object.s_all.Clear();
        s_coroutines.Clear();
        NetworkManager.s_peers.Clear();
        NetworkManager.Singleton = null;
        Time.time = Time.realtimeSinceStartup = Time.deltaTime = 0;
        Time.frameCount = 0;
    }

    public static void Step(float deltaTime = 0.02f)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        Time.realtimeSinceStartup += deltaTime;
        Time.frameCount++;
        MonoBehaviour[] live = Object.s_all.OfType<MonoBehaviour>().Where(b => !b.gameObject._prefab).ToArray();
        foreach (MonoBehaviour b in live)
            if (!b._started && !b._destroyed) { b._started = true; Call(b, "Start"); }
        foreach (MonoBehaviour b in live)
            if (!b._destroyed) Call(b, "Update");
        foreach (Coroutine c in s_coroutines.ToArray())
            if (s_coroutines.Contains(c) && Time.frameCount >= c._frame && Time.time >= c._time) Resume(c);
    }

    internal static void Resume(Coroutine c)
    {
        bool more;
        try { more = c._routine.MoveNext(); }
        catch { s_coroutines.Remove(c); throw; }
        if (!more) { s_coroutines.Remove(c); return; }
        c._frame = Time.frameCount + 1;
        c._time = c._routine.Current is WaitForSeconds wait ? Time.time + wait._seconds : 0;
    }

    // Calls a message method (Awake, Start, Update, OnDestroy) by name, whatever its access.
    internal static void Call(MonoBehaviour b, string name)
    {
        Type type = b.GetType();
        if (!s_methods.TryGetValue((type, name), out MethodInfo method))
        {
            for (Type t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            s_methods[(type, name)] = method;
        }
        try { method?.Invoke(b, null); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }
}
