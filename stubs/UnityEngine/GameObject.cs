// Stand-in for the Unity engine API: GameObject, Component, Behaviour, MonoBehaviour and the script messages.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal readonly List<Component> comps = new List<Component>();
    internal bool active = true;
    readonly Transform tr;

    public GameObject(string name) { objName = name; tr = new Transform(); Attach(tr); }

    public Transform transform => tr;
    /// <summary>
    /// This stub stores any value, while Unity accepts only layers 0 to 31 and logs an error for
    /// any other value.
    /// </summary>
    public int layer { get; set; }
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (tr.p is null || tr.p.go.activeInHierarchy);
    public void SetActive(bool value) { if (active == value) return; active = value; SyncTree(this); }

    internal void Attach(Component c) { c.go = this; comps.Add(c); Register(c); }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type componentType)
    {
        if (componentType == null || componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType) || componentType == typeof(Transform))
            throw new ArgumentException("Cannot add a component of type " + componentType);
        var c = (Component)Activator.CreateInstance(componentType, true);
        Attach(c);
        if (c is Behaviour b) b.Sync();
        return c;
    }

    public Component GetComponent(Type type) { foreach (var c in comps) if (type.IsInstanceOfType(c)) return c; return null; }
    public T GetComponent<T>() { foreach (var c in comps) if (c is T t) return t; return default; }
    public Component GetComponent(string type) { foreach (var c in comps) if (c.GetType().Name == type || c.GetType().FullName == type) return c; return null; }
    public Component GetComponentInChildren(Type type, bool includeInactive = false) => First(Collect(type, true, includeInactive, true));
    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
    public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Collect(type, true, includeInactive, false).ToArray();
    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => Cast<T>(Collect(typeof(T), true, includeInactive, false));
    public Component GetComponentInParent(Type type, bool includeInactive = false)
    {
        for (var t = tr; t is not null; t = t.p)
        {
            var c = includeInactive || t.go.activeInHierarchy ? t.go.GetComponent(type) : null;
            if (c is not null) return c;
        }
        return null;
    }
    public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);

    static Component First(List<Component> l) => l.Count > 0 ? l[0] : null;
    static T[] Cast<T>(List<Component> l) { var a = new T[l.Count]; for (int i = 0; i < a.Length; i++) a[i] = (T)(object)l[i]; return a; }
    List<Component> Collect(Type type, bool children, bool inactive, bool first)
    {
        var r = new List<Component>();
        if (inactive || !children || activeInHierarchy) Walk(this, type, children, inactive, first, r);
        return r;
    }
    static void Walk(GameObject g, Type type, bool children, bool inactive, bool first, List<Component> r)
    {
        foreach (var c in g.comps) if (type.IsInstanceOfType(c)) { r.Add(c); if (first) return; }
        if (!children) return;
        foreach (var k in g.tr.kids)
        {
            if (!inactive && !k.go.active) continue;
            Walk(k.go, type, true, inactive, first, r);
            if (first && r.Count > 0) return;
        }
    }

    // Brings every behaviour of the subtree in line with its active/enabled state (Awake, OnEnable, OnDisable).
    internal static void SyncTree(GameObject g)
    {
        if (g.destroyed || g.dying) return;
        foreach (var c in g.comps.ToArray()) if (c is Behaviour b) b.Sync();
        foreach (var k in g.tr.kids.ToArray()) SyncTree(k.go);
    }

    static void Gather(GameObject g, List<GameObject> all) { all.Add(g); foreach (var k in g.tr.kids) Gather(k.go, all); }
    internal override void Kill()
    {
        var all = new List<GameObject>();
        Gather(this, all);
        foreach (var g in all) { g.dying = true; foreach (var c in g.comps) c.dying = true; }
        foreach (var g in all)
            foreach (var c in g.comps.ToArray())
                if (c is Behaviour b && b.enabledCalled) { b.enabledCalled = false; b.Send(Behaviour.MsgOnDisable); }
        foreach (var g in all)
            foreach (var c in g.comps.ToArray())
                if (c is Behaviour b && b.awoken) b.Send(Behaviour.MsgOnDestroy);
        if (tr.p is not null) { tr.p.kids.Remove(tr); tr.p = null; }
        foreach (var g in all)
        {
            foreach (var c in g.comps) c.MarkDestroyed();
            g.comps.Clear();
            g.MarkDestroyed();
        }
    }
}

public class Component : Object
{
    internal GameObject go;
    public GameObject gameObject => go;
    public Transform transform => go?.transform;

    public Component GetComponent(Type type) => go.GetComponent(type);
    public T GetComponent<T>() => go.GetComponent<T>();
    public Component GetComponent(string type) => go.GetComponent(type);
    public Component GetComponentInChildren(Type t, bool includeInactive = false) => go.GetComponentInChildren(t, includeInactive);
    public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
    public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => go.GetComponentsInChildren(t, includeInactive);
    public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
    public Component GetComponentInParent(Type t, bool includeInactive = false) => go.GetComponentInParent(t, includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);

    internal override void Kill()
    {
        if (this is Transform) { Console.Error.WriteLine("Destroying the Transform component is not permitted; destroy the GameObject instead."); return; }
        dying = true;
        if (this is Behaviour b)
        {
            if (b.enabledCalled) { b.enabledCalled = false; b.Send(Behaviour.MsgOnDisable); }
            if (b.awoken) b.Send(Behaviour.MsgOnDestroy);
        }
        go?.comps.Remove(this);
        MarkDestroyed();
    }
}

public class Behaviour : Component
{
    internal const int MsgAwake = 0, MsgOnEnable = 1, MsgOnDisable = 2, MsgOnDestroy = 3, MsgUpdate = 4, MsgLateUpdate = 5;
    /// <summary>
    /// Send can call only these six messages; Start is not among them, while Unity also calls Start
    /// once on an enabled script before its first Update.
    /// </summary>
    static readonly string[] messageNames = { "Awake", "OnEnable", "OnDisable", "OnDestroy", "Update", "LateUpdate" };
    static readonly Dictionary<Type, MethodInfo[]> messages = new Dictionary<Type, MethodInfo[]>();

    [SerializeField] bool m_Enabled = true;
    internal bool awoken, enabledCalled;

    public bool enabled { get => m_Enabled; set { if (m_Enabled == value) return; m_Enabled = value; Sync(); } }
    public bool isActiveAndEnabled => !destroyed && m_Enabled && go != null && go.activeInHierarchy;

    internal void Sync()
    {
        if (destroyed || dying) return;
        bool act = go.activeInHierarchy;
        if (act && !awoken)
        {
            awoken = true;
            Send(MsgAwake);
            if (destroyed || dying) return;
            act = go.activeInHierarchy;
        }
        bool want = act && m_Enabled;
        if (want != enabledCalled) { enabledCalled = want; Send(want ? MsgOnEnable : MsgOnDisable); }
    }

    // Calls a parameterless message by name (any visibility, most derived first); exceptions are logged like the engine does.
    internal void Send(int message)
    {
        var t = GetType();
        if (!messages.TryGetValue(t, out var table))
        {
            table = new MethodInfo[messageNames.Length];
            for (int i = 0; i < table.Length; i++)
                for (var k = t; k != null && table[i] == null && k != typeof(Behaviour); k = k.BaseType)
                    table[i] = k.GetMethod(messageNames[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[t] = table;
        }
        var m = table[message];
        if (m == null) return;
        try { m.Invoke(this, null); }
        catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException ?? e); }
    }
}

public class MonoBehaviour : Behaviour { }
