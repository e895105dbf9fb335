// Stand-in for the Unity engine API: Transform (hierarchy and local/world space).
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Keeps local position, rotation and scale on each node and rebuilds world values by recursing up
/// the parent chain on every read, so world getters cost one step per ancestor. Reparenting ignores
/// a parent that would create a cycle. With worldPositionStays it re-solves the local values so the
/// world pose is kept; the world scale is divided per axis by the parent's, and an axis with
/// near-zero scale gives 0.
/// </summary>
public class Transform : Component
{
    internal Vector3 lp;
    internal Quaternion lr = Quaternion.identity;
    internal Vector3 ls = Vector3.one;
    internal Transform p;
    internal readonly List<Transform> kids = new List<Transform>();

    internal Transform() { }

    public Transform parent { get => p; set => SetParent(value, true); }
    public void SetParent(Transform parent) => SetParent(parent, true);
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (ReferenceEquals(parent, p)) return;
        for (var t = parent; t is not null; t = t.p) if (ReferenceEquals(t, this)) return;
        World(out var wp, out var wr, out var ws);
        if (p is not null) p.kids.Remove(this);
        p = parent;
        if (parent is not null) parent.kids.Add(this);
        if (worldPositionStays)
        {
            position = wp; rotation = wr;
            ls = parent is null ? ws : Div(ws, parent.lossyScale);
        }
        GameObject.SyncTree(go);
    }
    public int childCount => kids.Count;
    public Transform GetChild(int index) => kids[index];
    public Transform Find(string n)
    {
        var t = this;
        foreach (var part in n.Split('/'))
        {
            if (part.Length == 0) continue;
            Transform next = null;
            foreach (var k in t.kids) if (k.go.objName == part) { next = k; break; }
            if (next is null) return null;
            t = next;
        }
        return t;
    }

    public Vector3 localPosition { get => lp; set => lp = value; }
    public Quaternion localRotation { get => lr; set => lr = value; }
    public Vector3 localScale { get => ls; set => ls = value; }

    internal void World(out Vector3 pos, out Quaternion rot, out Vector3 scale)
    {
        if (p is null) { pos = lp; rot = lr; scale = ls; return; }
        p.World(out var pp, out var pr, out var ps);
        pos = pp + pr * Vector3.Scale(ps, lp);
        rot = pr * lr;
        scale = Vector3.Scale(ps, ls);
    }
    public Vector3 position
    {
        get { World(out var pos, out _, out _); return pos; }
        set => lp = p is null ? value : p.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get { World(out _, out var rot, out _); return rot; }
        set => lr = p is null ? value : Quaternion.Inverse(p.rotation) * value;
    }
    public Vector3 lossyScale { get { World(out _, out _, out var s); return s; } }
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 forward => rotation * Vector3.forward;
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

    public Vector3 TransformPoint(Vector3 point) { World(out var pos, out var rot, out var s); return pos + rot * Vector3.Scale(s, point); }
    public Vector3 InverseTransformPoint(Vector3 point) { World(out var pos, out var rot, out var s); return Div(Quaternion.Inverse(rot) * (point - pos), s); }

    static float Div(float a, float b) => Mathf.Abs(b) < 1e-12f ? 0f : a / b;
    static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(Div(a.x, b.x), Div(a.y, b.y), Div(a.z, b.z));
}
