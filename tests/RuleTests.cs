/*
 * Checks the pure rule helpers one case at a time: stamina cost and payment tolerance for jumps,
 * camera smoothing, parsing of the distance setting and the camera maximum, gait choice with
 * hysteresis, sender and attack-cost checks, recipe parsing, choice and order of attacks, colour
 * mapping, and the generated handle, harness and saddle geometry. It ends by driving mounted jumps
 * in the shared world to cover refusal for a foreign sender, short stamina and the wait between
 * jumps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Example;
using RideableTames;
using UnityEngine;
using Xunit;
using Zenberen.RideableTames;
using Zenberen.RideableTames.Controls;

namespace Tests;

[Collection("World")]
public sealed class RuleTests
{
    [Fact]
    public void RidingMath_JumpCostAndPaymentTolerance()
    {
        // With (10, 200, skill) the cost runs from 20 at skill 0 to 10 at skill 1. Skill is
        // clamped to 0..1, so 3 gives 10, -1 gives 20, and a negative first argument costs 0.
        Assert.Equal(20f, RidingMath.JumpCost(10f, 200f, 0f), 4);
        Assert.Equal(10f, RidingMath.JumpCost(10f, 200f, 1f), 4);
        Assert.Equal(10f, RidingMath.JumpCost(10f, 200f, 3f), 4);
        Assert.Equal(20f, RidingMath.JumpCost(10f, 200f, -1f), 4);
        Assert.Equal(0f, RidingMath.JumpCost(-10f, 200f, 0f));
        // Payment allows a small shortfall: 9.995 pays 10 but 9.98 does not. Any stamina can pay a
        // cost of 0, even a negative amount.
        Assert.True(RidingMath.CanPay(9.995f, 10f));
        Assert.False(RidingMath.CanPay(9.98f, 10f));
        Assert.True(RidingMath.CanPay(-5f, 0f));
    }

    [Fact]
    public void RidingMath_CameraStepSmoothsSnapsAndCaps()
    {
        Vector3 v = new Vector3(1f, 2f, 3f), seat = new Vector3(0f, 1f, 0f);
        // A step that is longer than zero with a last argument of 0 snaps straight to the seat and
        // clears the velocity.
        Assert.Equal(seat, RidingMath.CameraStep(new Vector3(5f, 5f, 5f), ref v, seat, 0.1f, 0f));
        Assert.Equal(Vector3.zero, v);
        v = Vector3.right;
        // A zero step returns the position unchanged and leaves the velocity untouched.
        Assert.Equal(Vector3.one, RidingMath.CameraStep(Vector3.one, ref v, seat, 0f, 1f));
        Assert.Equal(Vector3.right, v);
        v = Vector3.zero;
        // Starting 1 behind the seat, one frame of 1/60 with 1.5 closes only about 0.0002 of the
        // gap, leaving 0.99977.
        float lag = Vector3.Distance(seat, RidingMath.CameraStep(seat + Vector3.back, ref v, seat, 1f / 60f, 1.5f));
        Assert.Equal(0.99977f, lag, 4);
        v = new Vector3(0f, 100f, 0f);
        // A large upward velocity does not overshoot: the result lands on the seat and the
        // velocity is cleared.
        Assert.Equal(seat, RidingMath.CameraStep(seat + new Vector3(0f, -0.1f, 0f), ref v, seat, 0.1f, 1f));
        Assert.Equal(Vector3.zero, v);
        v = Vector3.zero;
        // A point 10 behind is pulled in to 1.5 behind, the value of the last argument, even with
        // a tiny step.
        TestWorld.Near(seat + new Vector3(0f, 0f, -1.5f), RidingMath.CameraStep(seat + new Vector3(0f, 0f, -10f), ref v, seat, 0.001f, 3f), 1e-4f);
    }

    /// <summary>
    /// A comma is accepted as the decimal mark. "Auto", empty and null mean automatic (NaN) and are
    /// not flagged. Values are clamped: negatives become 0, values between 0 and 1 become 1, and
    /// values over 100 become 100. Text that is not a finite number gives NaN and is flagged.
    /// </summary>
    [Theory]
    [InlineData("2,5", 2.5f, false)]
    [InlineData("Auto", float.NaN, false)]
    [InlineData("", float.NaN, false)]
    [InlineData(null, float.NaN, false)]
    [InlineData("0", 0f, false)]
    [InlineData("-4", 0f, false)]
    [InlineData("0.5", 1f, false)]
    [InlineData("500", 100f, false)]
    [InlineData("abc", float.NaN, true)]
    [InlineData("Infinity", float.NaN, true)]
    public void RidingMath_ParseCameraDistance(string text, float expected, bool invalid)
    {
        Assert.Equal(expected, RidingMath.ParseCameraDistance(text, out bool bad));
        Assert.Equal(invalid, bad);
    }

    [Fact]
    public void RidingMath_CameraMaximumAndEasing()
    {
        // An explicit value of 0 falls back to the second argument and a positive value is used as
        // it is. NaN (Auto) derives the maximum from the last two arguments, giving 12 and 30 in
        // these cases, and never less than 6 here.
        Assert.Equal(6f, RidingMath.CameraMaximum(0f, 6f, 12f, 8f));
        Assert.Equal(12f, RidingMath.CameraMaximum(12f, 6f, 6f, 1f));
        Assert.Equal(2f, RidingMath.CameraMaximum(2f, 6f, 6f, 1f));
        Assert.Equal(12f, RidingMath.CameraMaximum(float.NaN, 6f, 12f, 8f));
        Assert.Equal(30f, RidingMath.CameraMaximum(float.NaN, 6f, 6f, 20f));
        Assert.Equal(6f, RidingMath.CameraMaximum(float.NaN, 6f, 6f, 1f));
        // A maximum that is below the target rises to it at once. From 16 with a step of 0.4 the
        // gap of 10 shrinks to 10·e⁻¹, about 3.68, giving 9.68. A zero step leaves 16.
        Assert.Equal(6f, RidingMath.EaseCameraMaximum(6f, 4f, 0.1f));
        Assert.Equal(6f + 10f * (float)Math.Exp(-1), RidingMath.EaseCameraMaximum(6f, 16f, 0.4f), 4);
        Assert.Equal(16f, RidingMath.EaseCameraMaximum(6f, 16f, 0f));
    }

    [Fact]
    public void ControlMath_ModeWithHysteresisAndBadInput()
    {
        const int stop = ControlMath.Stop, walk = ControlMath.Walk, jog = ControlMath.Jog, run = ControlMath.Run;
        // The fourth flag picks run even at 0.3. With the third flag false the result is walk.
        // From stop, 0.83 is already jog past a threshold of 0.8; from walk it stays walk until
        // 0.87. With 0.95 the band holds walk at 0.97 and gives jog at 0.99.
        Assert.Equal(walk, ControlMath.Mode(1f, 1f, false, false, stop, 0.8f));
        Assert.Equal(run, ControlMath.Mode(1f, 0.3f, true, true, walk, 0.8f));
        Assert.Equal(walk, ControlMath.Mode(1f, 0.8f, true, false, stop, 0.8f));
        Assert.Equal(jog, ControlMath.Mode(1f, 0.83f, true, false, stop, 0.8f));
        Assert.Equal(walk, ControlMath.Mode(1f, 0.83f, true, false, walk, 0.8f));
        Assert.Equal(jog, ControlMath.Mode(1f, 0.87f, true, false, walk, 0.8f));
        Assert.Equal(walk, ControlMath.Mode(1f, 0.97f, true, false, walk, 0.95f));
        Assert.Equal(jog, ControlMath.Mode(1f, 0.99f, true, false, walk, 0.95f));
        // A magnitude of 0.05 or below, NaN, or an infinite second value all give stop, whatever
        // mode came before.
        Assert.Equal(stop, ControlMath.Mode(0.05f, 1f, true, true, run, 0.8f));
        Assert.Equal(stop, ControlMath.Mode(float.NaN, 1f, true, true, run, 0.8f));
        Assert.Equal(stop, ControlMath.Mode(1f, float.PositiveInfinity, true, true, run, 0.8f));
    }

    [Fact]
    public void ControlMath_SenderAndAttackCost()
    {
        // The two ids must match and both flags must be true. Id 0 is refused even when both ids
        // are 0.
        Assert.True(ControlMath.SenderAllowed(5, 5, true, true));
        Assert.False(ControlMath.SenderAllowed(6, 5, true, true));
        Assert.False(ControlMath.SenderAllowed(5, 5, false, true));
        Assert.False(ControlMath.SenderAllowed(5, 5, true, false));
        Assert.False(ControlMath.SenderAllowed(0, 0, true, true));
        // Slot 0 costs 4 and slot 2 costs 8 at skill 0. The last argument is clamped, so skill 5
        // costs the same as 1.
        Assert.Equal(4f, ControlMath.Cost(0, 100f, 0f), 4);
        Assert.Equal(8f, ControlMath.Cost(2, 100f, 0f), 4);
        Assert.Equal(4f, ControlMath.Cost(1, 100f, 1f), 4);
        Assert.Equal(4f, ControlMath.Cost(1, 100f, 5f), 4);
    }

    [Fact]
    public void SaddleItem_ParseRecipeSkipsMalformedAndFallsBack()
    {
        string Text(string setting) => string.Join(",", SaddleItem.ParseRecipe(setting).Select(r => r.Item + ":" + r.Amount));
        // Spaces around names and amounts are trimmed.
        Assert.Equal("Wood:3,Stone:2", Text(" Wood : 3 ,Stone:2"));
        // Entries with no amount, an extra field, a zero or negative amount, an empty name or a
        // non-numeric amount are skipped, and the valid entries are kept.
        Assert.Equal("Flint:2", Text("Wood,Wood:3:1,Wood:0,:2,Stone:x,,Flint:2"));
        // When no entry survives, the recipe falls back to 5 LeatherScraps.
        foreach (string bad in new[] { null, "", " , ", "Wood", "Wood:3:1", "Wood:0", ":2", "Wood:-1" })
            Assert.Equal("LeatherScraps:5", Text(bad));
        // Parsed entries are recoverable and do not scale with level.
        var first = SaddleItem.ParseRecipe("Wood:3")[0];
        Assert.True(first.Recover);
        Assert.Equal(0, first.AmountPerLevel);
        Assert.True(TestWorld.Logged("Recipe entry 'Wood:3:1' is ignored") > 0);
    }

    /// <summary>
    /// The name doubles as the primary attack animation; a secondary animation is optional.
    /// </summary>
    private static ItemDrop.ItemData Weapon(string name, float interval, float damage, string secondary = "")
    {
        var item = new ItemDrop.ItemData();
        item.m_shared.m_name = name;
        item.m_shared.m_attack.m_attackAnimation = name;
        item.m_shared.m_secondaryAttack.m_attackAnimation = secondary;
        item.m_shared.m_aiAttackInterval = interval;
        item.m_shared.m_damages.m_slash = damage;
        return item;
    }

    private static string Slots(params ItemDrop.ItemData[] items)
    {
        Humanoid mount = new GameObject("attack_mount").AddComponent<Humanoid>();
        foreach (var item in items) mount.GetInventory().AddItem(item);
        // A secondary attack is reported with a trailing asterisk.
        return string.Join(",", AttackChoice.For(mount).Select(c => c.Item.m_shared.m_name + (c.Secondary ? "*" : "")));
    }

    [Fact]
    public void AttackChoice_OrderAndSlots()
    {
        var friendly = Weapon("friendly", 0.1f, 10f);
        friendly.m_shared.m_aiTargetType = ItemDrop.ItemData.AiTarget.FriendHurt;
        // Attacks aimed at friends, attacks with no damage, unnamed attacks and the weak 5-damage
        // item are dropped. The rest are ordered by interval, and equal intervals are ordered by
        // name, so a comes before b.
        Assert.Equal("fast,a,b", Slots(Weapon("b", 2f, 10f), friendly, Weapon("harmless", 0.1f, 0f), Weapon("", 0.1f, 10f),
            Weapon("a", 2f, 10f), Weapon("weak", 2f, 5f), Weapon("fast", 1f, 50f)));
        var paw = Weapon("paw", 1f, 10f, "swipe");
        // The clone is dropped as a duplicate. Secondary attacks come after all primary ones.
        Assert.Equal("paw,tail,paw*", Slots(paw, paw.Clone(), Weapon("tail", 2f, 10f)));
        var air = Weapon("air", 1f, 10f);
        air.m_shared.m_aiWhenWalking = false;
        // An attack not allowed while walking is dropped when a ground attack exists, but is kept
        // when it is the only one.
        Assert.Equal("ground", Slots(air, Weapon("ground", 3f, 10f)));
        Assert.Equal("air", Slots(air));
    }

    [Fact]
    public void PaletteMath_NavyClothBrownTanAlphaKept()
    {
        Color32 C(byte r, byte g, byte b, byte a = 255) => new Color32(r, g, b, a);
        // The flag chooses the cloth or the leather mapping for the same input. Alpha is always
        // carried through, and a fully transparent pixel is returned unchanged.
        Assert.Equal(C(40, 68, 112), PaletteMath.Saddle(C(200, 40, 40), true));
        Assert.Equal(C(110, 20, 18), PaletteMath.Saddle(C(200, 40, 40), false));
        Assert.Equal(C(112, 66, 36), PaletteMath.Saddle(C(200, 150, 100), true));
        Assert.Equal(C(200, 40, 40, 0), PaletteMath.Saddle(C(200, 40, 40, 0), true));
        Assert.Equal(C(116, 70, 38, 128), PaletteMath.Handle(C(100, 200, 50, 128), false));
        // With the flag set, the handle mapping gives equal channels.
        Assert.Equal(C(71, 71, 71), PaletteMath.Handle(C(255, 0, 0), true));
    }

    [Fact]
    public void HandleGeometry_RoundedBoxCountsBoundsAndWinding()
    {
        Vector3 size = new Vector3(0.2f, 0.1f, 0.06f);
        var box = HandleGeometry.RoundedBox(size, 0.01f);
        // 294 vertices and 432 triangles at the default rounding segments.
        Assert.Equal(294, box.Vertices.Count);
        Assert.Equal(432 * 3, box.Triangles.Count);
        for (int i = 0; i < box.Triangles.Count; i += 3)
        {
            Vector3 a = box.Vertices[box.Triangles[i]], b = box.Vertices[box.Triangles[i + 1]], c = box.Vertices[box.Triangles[i + 2]];
            // The box is centred on the origin, so each face normal must point the same way as the
            // triangle's centroid; a negative dot product means the triangle faces inward.
            Assert.True(Vector3.Dot(Vector3.Cross(b - a, c - a), a + b + c) >= -1e-9f, "triangle " + i / 3 + " faces inward");
        }
        // With one segment the box has 24 vertices, 4 per face; 0 segments throws.
        Assert.Equal(24, HandleGeometry.RoundedBox(size, 0.01f, 1).Vertices.Count);
        Assert.Throws<ArgumentOutOfRangeException>(() => HandleGeometry.RoundedBox(size, 0.01f, 0));
        // A radius of 5 is far larger than the box, and every vertex still stays within the half
        // sizes 0.1, 0.05 and 0.03.
        Assert.All(HandleGeometry.RoundedBox(size, 5f).Vertices, v =>
            Assert.True(Mathf.Abs(v.x) <= 0.1f + 1e-5f && Mathf.Abs(v.y) <= 0.05f + 1e-5f && Mathf.Abs(v.z) <= 0.03f + 1e-5f, v.ToString()));
    }

    [Fact]
    public void HandleGeometry_SurfaceHeight()
    {
        var box = HandleGeometry.RoundedBox(new Vector3(0.2f, 0.1f, 0.06f), 0.01f);
        Vector3[] vertices = box.Vertices.ToArray();
        int[] triangles = box.Triangles.ToArray();
        // At 0 the top of the box is at half its height, 0.05. At 0.5 the position lies outside
        // the box, so the result is 0.
        Assert.Equal(0.05f, HandleGeometry.SurfaceHeight(vertices, triangles, 0f), 4);
        Assert.Equal(0f, HandleGeometry.SurfaceHeight(vertices, triangles, 0.5f));
        Vector3[] slope = { new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(0f, 1f, 1f),
            new Vector3(-1f, 9f, 0f), new Vector3(1f, 9f, 0f), new Vector3(0f, 9f, 1e-10f) };
        // The triangle lies in the plane y = (z + 1) / 2, so z = 0.5 gives 0.75.
        Assert.Equal(0.75f, HandleGeometry.SurfaceHeight(slope, new[] { 0, 1, 2 }, 0.5f), 4);
        // The second triangle at y 9 has a projected area of only about 1e-10 and is ignored, so
        // the height still comes from the first one, 0.5 at z = 0.
        Assert.Equal(0.5f, HandleGeometry.SurfaceHeight(slope, new[] { 0, 1, 2, 3, 4, 5 }, 0f), 4);
    }

    [Fact]
    public void HarnessGeometry_LoopRibbonAndCompactness()
    {
        var loop = HarnessGeometry.ChestLoop(48);
        // 48 segments give 49 points, running from x -0.085 to 0.085; the ends differ only by 0.17
        // in x.
        Assert.Equal(49, loop.Length);
        Assert.Equal(-0.085f, loop[0].Point.x, 5);
        Assert.Equal(0.085f, loop[48].Point.x, 5);
        TestWorld.Near(loop[0].Point + new Vector3(0.17f, 0f, 0f), loop[48].Point, 1e-5f);
        var vertices = new List<Vector3> { Vector3.zero };
        var uv = new List<Vector2> { Vector2.zero };
        var triangles = new List<int>();
        HarnessGeometry.AddRibbon(loop, vertices, uv, triangles);
        // The ribbon adds 4 vertices per point after the vertex already in the list, and its
        // indices run from 1 to 196, so existing entries are respected. There are 4 sides per
        // segment plus 2 end quads, each quad made of 2 triangles.
        Assert.Equal(1 + 49 * 4, vertices.Count);
        Assert.Equal((48 * 4 + 2) * 6, triangles.Count);
        Assert.Equal(1, triangles.Min());
        Assert.Equal(49 * 4, triangles.Max());
        Assert.True(HarnessGeometry.IsCompact(vertices, Vector3.zero, 1f));
        // A point exactly at the radius counts as compact; one beyond it, or a NaN point, does
        // not.
        Assert.True(HarnessGeometry.IsCompact(new[] { new Vector3(0f, 0f, 1f) }, Vector3.zero, 1f));
        Assert.False(HarnessGeometry.IsCompact(new[] { new Vector3(0f, 0f, 1.01f) }, Vector3.zero, 1f));
        Assert.False(HarnessGeometry.IsCompact(new[] { new Vector3(float.NaN, 0f, 0f) }, Vector3.zero, 1f));
    }

    [Fact]
    public void SaddleFit_BackLineHeldAtEndsInterpolatedBetween()
    {
        // The samples lie at -0.3, -0.25 and -0.2 and are held at the ends, so -0.275 gives 1.5
        // and -0.225 gives 3.
        var fit = new SaddleFit { BackLine = new[] { 1f, 2f, 4f } };
        Assert.Equal(1f, fit.BackLineAt(-0.5f));
        Assert.Equal(1f, fit.BackLineAt(-0.3f), 4);
        Assert.Equal(1.5f, fit.BackLineAt(-0.275f), 4);
        Assert.Equal(3f, fit.BackLineAt(-0.225f), 4);
        Assert.Equal(4f, fit.BackLineAt(-0.2f), 4);
        Assert.Equal(4f, fit.BackLineAt(2f));
    }

    [Fact]
    public void MountedJump_RefusedForOtherSenderShortStaminaAndThrottle()
    {
        var stamina = typeof(Sadle).GetField("m_stamina", BindingFlags.NonPublic | BindingFlags.Instance);
        var force = TestWorld.Setting("Riding", "MinimumJumpForce", 8f);
        var (p, c) = TestWorld.Mount("Wolf", 200f);
        Sadle saddle = TestWorld.SaddleOf(c);
        // Spawns a player owned by the given peer, then restores peer 1001 so that later spawns
        // belong to the local peer.
        Player Remote(long id, float x)
        {
            ZNetView.LocalPeer = id;
            try { return World.SpawnPlayer(new Vector3(x, 0f, 5f)); } finally { ZNetView.LocalPeer = 1001; }
        }
        try
        {
            // A jump request from a player of another peer is refused and leaves the mount on the
            // ground.
            saddle.GetComponent<MountJump>().Request(Remote(3003, 200f));
            p.SetLocalPlayer();
            Assert.True(c.IsOnGround());
            // With 1 stamina the jump is refused, a message is shown and no stamina is taken.
            stamina.SetValue(saddle, 1f);
            World.Frame(p, Vector3.zero, jump: true);
            Assert.True(c.IsOnGround());
            Assert.Equal("坐騎耐力不足", MessageHud.Shown.Last());
            Assert.Equal(1f, saddle.GetStamina());
            stamina.SetValue(saddle, 100f);
            force.Value = 1f;
            c.m_jumpForce = 1f;
            // With enough stamina the mount jumps. A request right after it lands, 7 frames later,
            // is refused, and one 8 frames after that goes through.
            World.Frame(p, Vector3.zero, jump: true);
            Assert.False(c.IsOnGround());
            TestWorld.Frames(p, 7);
            Assert.True(c.IsOnGround());
            World.Frame(p, Vector3.zero, jump: true);
            Assert.True(c.IsOnGround());
            TestWorld.Frames(p, 8);
            World.Frame(p, Vector3.zero, jump: true);
            Assert.False(c.IsOnGround());
        }
        finally { force.Value = 8f; TestWorld.Off(p); }

        Humanoid boar = World.SpawnTamed("Boar", new Vector3(220f, 0f, 0f));
        // This rider belongs to peer 2002 while the boar belongs to the local peer, so the rider's
        // jump is refused and the boar keeps its full 100 stamina.
        Player rider = Remote(2002, 219f);
        rider.SetLocalPlayer();
        World.Saddle(rider, boar);
        World.Ride(rider, boar);
        try
        {
            World.Frame(rider, Vector3.zero, jump: true);
            Assert.True(rider.IsRiding());
            Assert.True(boar.IsOnGround());
            Assert.Equal(100f, TestWorld.SaddleOf(boar).GetStamina());
        }
        finally { TestWorld.Off(rider); }
    }
}
