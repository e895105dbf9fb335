// Stand-in for the host game's network view, input, messages and small helpers: one process, one
// local peer, no connection to other machines.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }
}

/// <summary>The network identity of a spawned object. The local peer owns what it spawned; an RPC is
/// handed to the handler registered under its name on this object, with the caller's id as
/// sender.</summary>
public class ZNetView : MonoBehaviour
{
    /// <summary>The id of this process's peer; a test may change it to act as another peer.</summary>
    public static long LocalPeer = 1001;
    private static uint s_nextId = 1;

    private readonly Dictionary<string, Delegate> m_rpcs = new Dictionary<string, Delegate>();
    private long m_owner;
    private uint m_id;

    private void Awake()
    {
        m_owner = LocalPeer;
        m_id = s_nextId++;
    }

    public bool IsValid() => m_id != 0 && this != null;
    public bool IsOwner() => IsValid() && m_owner == LocalPeer;
    public ZDOID GetZDOID() => new ZDOID(m_owner, m_id);

    public void Register(string name, Action<long> f) => m_rpcs[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_rpcs[name] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_rpcs[name] = f;

    public void InvokeRPC(string method, params object[] parameters)
    {
        Delegate handler;
        if (!IsValid() || !m_rpcs.TryGetValue(method, out handler))
        {
            return;
        }
        object[] args = new object[parameters.Length + 1];
        args[0] = LocalPeer;
        parameters.CopyTo(args, 1);
        handler.DynamicInvoke(args);
    }
}

/// <summary>The game's input: the host program sets what is held.</summary>
public static class ZInput
{
    public static readonly HashSet<string> Buttons = new HashSet<string>();
    public static Vector2 LeftStick;
    public static float ScrollWheel;

    public static bool GetButton(string name) => Buttons.Contains(name);
    public static Vector2 GetJoyLeftStick() => LeftStick;
    public static float GetMouseScrollWheel() => ScrollWheel;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    /// <summary>Messages shown to the local player, oldest first.</summary>
    public static readonly List<string> Shown = new List<string>();
}

public class Skills
{
    public enum SkillType { None = 0, Ride = 110 }

    /// <summary>Skill levels from 0 to 100.</summary>
    public readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillFactor(SkillType skill)
    {
        float level;
        return m_levels.TryGetValue(skill, out level) ? Mathf.Clamp01(level / 100f) : 0f;
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs and machines, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text)
            {
                hash = hash * 33 ^ c;
            }
            return hash;
        }
    }
}
