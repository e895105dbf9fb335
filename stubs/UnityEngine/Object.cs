// Stand-in for the Unity engine API: Object (live registry, null semantics, Destroy, Instantiate), HideFlags, SerializeField, Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
#pragma warning disable SYSLIB0050 // the NotSerialized and Serializable flags are what the engine's serializer reads

namespace UnityEngine;

[Flags]
public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }

public class Object
{
    internal static readonly List<Object> live = new List<Object>();
    static int dead;
    internal string objName = "";
    internal bool destroyed, dying;

    public Object() { if (!(this is Component)) live.Add(this); }

    public string name
    {
        get => this is Component c ? c.go?.objName : objName;
        set { if (this is Component c) { if (c.go is not null) c.go.objName = value; } else objName = value; }
    }
    public HideFlags hideFlags { get; set; }

    public static bool operator ==(Object a, Object b)
    {
        bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
        return an || bn ? an && bn : ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !(o is null || o.destroyed);
    /// <summary>
    /// Equals compares references only in this stub, so a destroyed object is never Equal to null.
    /// Unity's Equals applies the same destroyed-counts-as-null rule as ==.
    /// </summary>
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
    public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

    internal static void Register(Object o) => live.Add(o);
    internal void MarkDestroyed()
    {
        if (destroyed) return;
        destroyed = true;
        if (++dead > 256 && dead > live.Count / 2) { live.RemoveAll(o => o.destroyed); dead = 0; }
    }
    internal virtual void Kill() => MarkDestroyed();

    /// <summary>
    /// Destroy removes the object at once in this stub, so it reads as null on the very next line.
    /// Unity instead defers the destruction until the end of the current frame.
    /// </summary>
    public static void Destroy(Object obj) => DestroyImmediate(obj);
    public static void DestroyImmediate(Object obj) { if (!(obj is null || obj.destroyed || obj.dying)) obj.Kill(); }

    /// <summary>Every live object of the type, active or not, prefabs included.</summary>
    internal static T[] All<T>() where T : Object
    {
        var r = new List<T>();
        foreach (var o in live.ToArray())
            if (!o.destroyed && o is T t) r.Add(t);
        return r.ToArray();
    }

    public static Object Instantiate(Object original) => Clone(original, null);
    public static Object Instantiate(Object original, Transform parent) => Clone(original, parent);
    public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);

    static Object Clone(Object original, Transform parent)
    {
        if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
        GameObject src = original as GameObject ?? (original as Component)?.go;
        // Only a GameObject or a Component can be cloned in this stub; anything else throws.
        // Unity's Instantiate also copies other objects such as materials and meshes.
        if (src is null) throw new NotSupportedException("Cannot instantiate " + original.GetType().Name);
        var map = new Dictionary<Object, Object>();
        GameObject root = CloneTree(src, map);
        root.objName = src.objName + "(Clone)";
        Transform t = root.transform, st = src.transform;
        if (parent is null) { t.position = st.position; t.rotation = st.rotation; }
        else { t.p = parent; parent.kids.Add(t); }
        foreach (var pair in map)
            if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map, 0);
        GameObject.SyncTree(root);
        return map[original];
    }

    static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
    {
        var g = new GameObject(src.objName) { layer = src.layer, active = src.active };
        map[src] = g; map[src.transform] = g.transform;
        Transform s = src.transform, t = g.transform;
        t.lp = s.lp; t.lr = s.lr; t.ls = s.ls;
        foreach (var c in src.comps)
        {
            if (c is Transform) continue;
            var n = (Component)Activator.CreateInstance(c.GetType(), true);
            g.Attach(n);
            map[c] = n;
        }
        foreach (var k in s.kids)
        {
            var kid = CloneTree(k.go, map);
            kid.transform.p = t; t.kids.Add(kid.transform);
        }
        return g;
    }

    // Serialized fields: public or [SerializeField], not [NonSerialized], not readonly, of a type the serializer handles.
    static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
    const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    static FieldInfo[] Serialized(Type t)
    {
        if (fieldCache.TryGetValue(t, out var cached)) return cached;
        var list = new List<FieldInfo>();
        for (var k = t; k != null && k != typeof(Object) && k != typeof(object) && k != typeof(ValueType); k = k.BaseType)
            foreach (var f in k.GetFields(Declared))
                if (!f.IsInitOnly && (f.Attributes & FieldAttributes.NotSerialized) == 0 && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && CanSerialize(f.FieldType))
                    list.Add(f);
        return fieldCache[t] = list.ToArray();
    }

    static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
    static bool CanSerialize(Type t)
    {
        if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
        if (t.IsArray) return t.GetArrayRank() == 1 && CanSerialize(t.GetElementType());
        if (IsList(t)) return CanSerialize(t.GetGenericArguments()[0]);
        // Any non-pointer struct counts as serializable here. Unity serializes a custom struct
        // only when it is marked [Serializable].
        if (t.IsValueType) return !t.IsPointer;
        return t.IsClass && !t.IsAbstract && (t.Attributes & TypeAttributes.Serializable) != 0 && !typeof(Delegate).IsAssignableFrom(t)
            && !(t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal);
    }

    static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
    {
        foreach (var f in Serialized(src.GetType())) f.SetValue(dst, Copy(f.GetValue(src), map, depth + 1));
    }

    static object Copy(object v, Dictionary<Object, Object> map, int depth)
    {
        if (v == null) return null;
        if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
        var t = v.GetType();
        if (t.IsPrimitive || t.IsEnum || v is string) return v;
        if (v is Array a)
        {
            var e = t.GetElementType();
            if (e.IsPrimitive || e.IsEnum || e == typeof(string)) return a.Clone();
            var r = Array.CreateInstance(e, a.Length);
            for (int i = 0; i < a.Length; i++) r.SetValue(Copy(a.GetValue(i), map, depth), i);
            return r;
        }
        if (IsList(t))
        {
            var r = (IList)Activator.CreateInstance(t);
            foreach (var e in (IList)v) r.Add(Copy(e, map, depth));
            return r;
        }
        if (t.IsValueType) { CopyFields(v, v, map, depth); return v; } // v is already a fresh box
        if (depth > 10) return null;
        var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        object c = ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        CopyFields(v, c, map, depth);
        return c;
    }
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>();
}
