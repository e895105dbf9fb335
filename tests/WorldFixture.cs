/*
 * Starts one shared world in a fresh temporary folder for every test in the "World" collection,
 * with parallel runs turned off, and gives those tests helpers to spawn, saddle and mount tamed
 * creatures, step frames with input, dismount and reset input, count log lines and compare
 * positions.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

[CollectionDefinition("World")]
public sealed class WorldCollection : ICollectionFixture<WorldFixture> { }

public sealed class WorldFixture
{
    /// <summary>
    /// The GUID keeps each run's folder apart from earlier runs.
    /// </summary>
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "rt-tests-" + Guid.NewGuid().ToString("N"));

    public WorldFixture()
    {
        World.Start(Folder);
        // An IOException during cleanup is swallowed so that a leftover or locked file does not
        // fail process exit.
        AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(Folder, true); } catch (IOException) { } };
    }
}

internal static class TestWorld
{
    public const string Handle = "zenberen_packbeasts_handle";

    public static ConfigEntry<T> Setting<T>(string section, string key, T value) => World.BasePlugin.Config.Bind(section, key, value, "");

    public static Sadle SaddleOf(Character c) => c.GetComponent<Tameable>().m_saddle;

    /// <summary>A tamed creature at x and its player beside it (spawned last, so local).</summary>
    public static (Player, Humanoid) Spawn(string kind, float x)
    {
        Humanoid creature = World.SpawnTamed(kind, new Vector3(x, 0f, 0f));
        return (World.SpawnPlayer(new Vector3(x - 1f, 0f, 0f)), creature);
    }

    public static (Player, Humanoid) Mount(string kind, float x)
    {
        var (p, c) = Spawn(kind, x);
        Assert.True(World.Saddle(p, c));
        Assert.True(World.Ride(p, c));
        World.Frame(p, Vector3.zero);
        return (p, c);
    }

    public static void Off(Player p)
    {
        // A crouch frame dismounts, so it is sent only while riding.
        if (p.IsRiding()) World.Frame(p, Vector3.zero, crouch: true);
        // Clearing all input state stops held buttons, stick or scroll from leaking into the next
        // test.
        ZInput.Buttons.Clear();
        ZInput.LeftStick = Vector2.zero;
        ZInput.ScrollWheel = 0f;
    }

    public static void Frames(Player p, int n, Vector3 move = default, bool run = false)
    {
        for (int i = 0; i < n; i++) World.Frame(p, move, run: run);
    }

    public static int Logged(string text) => BepInEx.Logging.Logger.Lines.FindAll(l => l.Contains(text)).Count;

    public static Vector3 Hands(Player p)
    {
        VisEquipment hands = p.GetComponent<VisEquipment>();
        // The midpoint of both hands, e.g. (0,1,0) and (2,1,0) give (1,1,0).
        return (hands.m_leftHand.position + hands.m_rightHand.position) * 0.5f;
    }

    public static void Near(Vector3 expected, Vector3 actual, float tolerance = 0.002f) =>
        Assert.True(Vector3.Distance(expected, actual) <= tolerance, "expected " + expected + ", got " + actual);
}
