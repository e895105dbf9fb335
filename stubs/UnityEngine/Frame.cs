// Stand-in for the Unity engine API: Time, and the stand-in's own FrameDriver that plays the engine's player loop.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public static class Time
{
    public static float deltaTime { get; internal set; }
    public static float time { get; internal set; }
    public static int frameCount { get; internal set; }
}

public static class FrameDriver
{
    // One frame: advances Time, runs Update and LateUpdate on active and enabled behaviours in creation order,
    // then Camera.onPreCull once per active camera.
    public static void Step(float deltaTime = 1f / 60f)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        Time.frameCount++;
        var behaviours = new List<Behaviour>();
        foreach (var o in Object.live.ToArray()) if (o is MonoBehaviour b && !b.destroyed) behaviours.Add(b);
        foreach (var b in behaviours) if (Ready(b)) b.Send(Behaviour.MsgUpdate);
        foreach (var b in behaviours) if (Ready(b)) b.Send(Behaviour.MsgLateUpdate);
        foreach (var o in Object.live.ToArray())
        {
            if (!(o is Camera c) || !c.isActiveAndEnabled || Camera.onPreCull == null) continue;
            try { Camera.onPreCull(c); }
            catch (Exception e) { Console.Error.WriteLine(e); }
        }
    }

    public static void Run(int frames, float deltaTime = 1f / 60f) { for (int i = 0; i < frames; i++) Step(deltaTime); }

    static bool Ready(Behaviour b) => !b.destroyed && !b.dying && b.enabledCalled;
}
