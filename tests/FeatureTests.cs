/*
 * Runs whole features against the shared test world: saddle item and recipe registration, settings
 * that reach the live recipe and camera, fitted saddles and handles on tamed wolves, boars and
 * deer, and mounted jumping, gaits, attacks and texture recolouring. Each test spawns at a
 * different x. Any setting a test changes is put back in a finally block, because every class in
 * the World collection uses the same world.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Example;
using RideableTames;
using UnityEngine;
using Xunit;
using Zenberen.RideableTames;

namespace Tests;

[Collection("World")]
public sealed class FeatureTests
{
    /// <summary>
    /// Looked up again on each read by item name, so an assertion made after a setting change sees
    /// the recipe as it is now.
    /// </summary>
    private static Recipe SaddleRecipe => ObjectDB.instance.m_recipes.Find(r => r.m_item.name == World.SaddleItemName);

    /// <summary>
    /// True only when the renderer is listed in every LOD level of the character, so the part draws
    /// at every distance.
    /// </summary>
    private static bool InLods(Character c, Renderer r) => c.GetComponent<LODGroup>().GetLODs().All(l => l.renderers.Contains(r));

    [Fact]
    public void SaddleItemRegisteredFromLoxWithOwnLookAndRecipe()
    {
        Recipe recipe = SaddleRecipe;
        ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
        Assert.Equal("$item_q8rt_saddle", shared.m_name);
        Assert.Equal("q8rt_saddle_icon", shared.m_icons.Single().name);
        MeshFilter model = recipe.m_item.GetComponentInChildren<MeshFilter>(true);
        Assert.Equal("q8rt_saddle_item", model.sharedMesh.name);
        Assert.Same(SaddleLook.Material, model.GetComponent<MeshRenderer>().sharedMaterial);
        Assert.Equal("$piece_workbench", recipe.m_craftingStation.m_name);
        Assert.Equal(1, recipe.m_minStationLevel);
        Assert.True(recipe.m_enabled);
        // The resources are formatted as "amount name" pairs so the whole list is compared in one
        // string.
        Assert.Equal("5 LeatherScraps", string.Join(",", recipe.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name)));
    }

    [Fact]
    public void RecipeSettingsReachLiveRecipe()
    {
        var recipeSetting = TestWorld.Setting("Recipe", "Recipe", "");
        var level = TestWorld.Setting("Recipe", "StationLevel", 1);
        var station = TestWorld.Setting("Recipe", "Station", "");
        var mounts = new[] { "Wolf", "Boar", "Deer" }.Select(k => TestWorld.Setting("Mounts", k, true)).ToArray();
        try
        {
            // A known entry applies even when a later entry names an unknown item; that entry is
            // dropped and logged once.
            recipeSetting.Value = "LeatherScraps:3,Nothing:1";
            Assert.Equal(3, SaddleRecipe.m_resources.Single().m_amount);
            Assert.Equal(1, TestWorld.Logged("Recipe item 'Nothing' does not exist"));
            // This entry is well formed but names no real item, so the recipe keeps the 3 scraps
            // from the previous value and is not replaced.
            recipeSetting.Value = "Nothing:2";
            Assert.Equal(3, SaddleRecipe.m_resources.Single().m_amount);
            level.Value = 3;
            Assert.Equal(3, SaddleRecipe.m_minStationLevel);
            // An unknown station leaves the current one and logs a warning. "None" removes the
            // station requirement altogether.
            station.Value = "Forge";
            Assert.Equal("$piece_workbench", SaddleRecipe.m_craftingStation.m_name);
            Assert.Equal(1, TestWorld.Logged("Crafting station 'Forge' does not exist"));
            station.Value = "None";
            Assert.Null(SaddleRecipe.m_craftingStation);
            // The recipe stays enabled while any mount kind is still allowed, and is disabled only
            // once all three are off.
            mounts[0].Value = mounts[1].Value = false;
            Assert.True(SaddleRecipe.m_enabled);
            mounts[2].Value = false;
            Assert.False(SaddleRecipe.m_enabled);
        }
        finally
        {
            // Defaults are restored in the reverse order they were changed. The checks after the
            // block confirm that restoring also brings back the workbench and the amount of 5.
            foreach (var m in mounts) m.Value = true;
            station.Value = "Workbench";
            level.Value = 1;
            recipeSetting.Value = "LeatherScraps:5";
        }
        Assert.Equal("$piece_workbench", SaddleRecipe.m_craftingStation.m_name);
        Assert.Equal(5, SaddleRecipe.m_resources.Single().m_amount);
    }

    [Fact]
    public void TamedMountsGetMarkedFittedSaddleAndCanBeRidden()
    {
        // x is raised by 10 before each spawn, so the three animals stand at 40, 50 and 60.
        float x = 30f;
        foreach (string kind in new[] { "Wolf", "Boar", "Deer" })
        {
            var (p, c) = TestWorld.Spawn(kind, x += 10f);
            Sadle saddle = TestWorld.SaddleOf(c);
            Assert.NotNull(saddle.GetComponent<MountMarker>());
            Transform model = saddle.transform.Find("model");
            // The fitted mesh name ends in the mount kind, so each animal gets its own saddle
            // shape.
            Assert.Equal("q8rt_saddle_" + kind, model.GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Same(SaddleLook.Material, model.GetComponent<MeshRenderer>().sharedMaterial);
            Assert.True(InLods(c, model.GetComponent<MeshRenderer>()));
            Assert.True(World.Saddle(p, c));
            Assert.True(World.Ride(p, c));
            Assert.True(p.IsRiding());
            TestWorld.Off(p);
        }
    }

    [Fact]
    public void SaddleOnHighBackReachesDownOnlyItsDrape()
    {
        var fit = new SaddleFit
        {
            BackA = 0.15f, BackB = 0.2f, Lift = 0.5f, BackLine = new[] { 0f },
            BlanketHalfLength = 0.24f, BlanketDrape = 0.05f, SeatHalfLength = 0.16f, SeatDrape = 0.02f
        };
        // Lift is 0.5 and the larger drape is 0.05, so the lowest vertex may sit at most 0.05
        // under the lifted back, between 0.45 and 0.5.
        Assert.InRange(SaddleShape.Build(fit, false).Vertices.Min(v => v.y), 0.45f, 0.5f);
    }

    [Fact]
    public void SettingsBoundAdminOrLocalAndMigrationsRunOnce()
    {
        var jump = TestWorld.Setting("Riding", "JumpEnabled", true);
        var stamina = TestWorld.Setting("Riding", "JumpStaminaPercent", 3f);
        // Riding settings carry an admin-only tag. The handle setting has no
        // ConfigurationManagerAttributes at all, so it stays a local choice.
        Assert.Contains(jump.Description.Tags, t => t is ConfigurationManagerAttributes a && a.IsAdminOnly == true);
        Assert.DoesNotContain(TestWorld.Setting("Handle", "ShowHandle", true).Description.Tags, t => t is ConfigurationManagerAttributes);
        try
        {
            stamina.Value = 7f;
            // Opens the saved file directly. SaveOnConfigSet is false so that these Bind calls
            // cannot write defaults back into it.
            var saved = new ConfigFile(Path.Combine(WorldFixture.Folder, RideableTamesPlugin.Guid + ".cfg"), false) { SaveOnConfigSet = false };
            // These revision numbers record the migrations that have been applied. The 7 read on
            // the next line shows the changed value was saved at once.
            Assert.Equal(120, saved.Bind("PackBeasts Port", "PresetRevision", 0, "").Value);
            Assert.Equal(106, saved.Bind("Riding", "RiderJumpPresetRevision", 0, "").Value);
            Assert.Equal(7f, saved.Bind("Riding", "JumpStaminaPercent", 0f, "").Value);
            // After a restart the saved 7 survives, and each migration message still appears
            // exactly once, so migrations do not run a second time.
            Runtime.Shutdown();
            Runtime.Initialize(World.BasePlugin);
            Assert.Equal(7f, stamina.Value);
            Assert.Equal(1, TestWorld.Logged("Applied PackBeasts 1.7.6 defaults"));
            Assert.Equal(1, TestWorld.Logged("Rider 1.0.1 mounted jumping enabled"));
        }
        finally { stamina.Value = 3f; }
    }

    [Fact]
    public void JumpWhileRidingLiftsMountAndCostsStaminaCrouchGetsOff()
    {
        var (p, c) = TestWorld.Mount("Wolf", 50f);
        Sadle saddle = TestWorld.SaddleOf(c);
        try
        {
            // A direct Jump on the ridden mount leaves it grounded one frame later; only the
            // rider's jump input lifts it.
            c.Jump();
            TestWorld.Frames(p, 1);
            Assert.True(c.IsOnGround());
            // Ride skill 50 and force 2 set the conditions behind the expected stamina cost of
            // 2.25 and a peak height of 1.5 to 1.65. The ten frames let the mount settle first.
            p.m_skills.m_levels[Skills.SkillType.Ride] = 50f;
            c.m_jumpForce = 2f;
            TestWorld.Frames(p, 10);
            float before = saddle.GetStamina(), top = 0f;
            World.Frame(p, Vector3.zero, jump: true);
            Assert.Equal(2.25f, before - saddle.GetStamina(), 3);
            // The loop records the highest y over 60 frames of no input, which covers the whole
            // arc of the jump.
            for (int i = 0; i < 60; i++, World.Frame(p, Vector3.zero)) top = Mathf.Max(top, c.transform.position.y);
            Assert.InRange(top, 1.5f, 1.65f);
            // The jump leaves the mount's own jump force unchanged.
            Assert.Equal(2f, c.m_jumpForce);
            Assert.True(p.IsRiding());
            // Crouch input on its own dismounts the rider.
            World.Frame(p, Vector3.zero, crouch: true);
            Assert.False(p.IsRiding());
        }
        finally { TestWorld.Off(p); }
    }

    [Fact]
    public void HandleBuiltGripFollowsHandsAndHandItemsPutAway()
    {
        var (p, c) = TestWorld.Spawn("Boar", 60f);
        var show = TestWorld.Setting("Handle", "ShowHandle", true);
        try
        {
            World.Saddle(p, c);
            FrameDriver.Run(2);
            // Waits two frames before looking up the handle, which the test expects to exist by
            // then.
            Transform saddle = TestWorld.SaddleOf(c).transform, root = saddle.Find(TestWorld.Handle), bar = root.Find("parts/bar");
            MeshRenderer[] parts = root.GetComponentsInChildren<MeshRenderer>(true);
            // Names are sorted ordinally so the comparison string does not depend on child order
            // or culture.
            Assert.Equal("capL,capR,grip,pad,rivetL,rivetR,strapL,strapR", string.Join(",", parts.Select(r => r.name).OrderBy(n => n, System.StringComparer.Ordinal)));
            Assert.All(parts, r => Assert.True(r.sharedMaterial.name.StartsWith("zenberen_packbeasts_") && InLods(c, r), r.name));
            Assert.Equal("zenberen_packbeasts_grip", bar.Find("grip").GetComponent<MeshFilter>().sharedMesh.name);
            Vector3 rest = bar.localPosition;
            // The club in hand before mounting is put away while riding, so the rider is unarmed,
            // and it comes back after getting off.
            Assert.Equal("$item_club", p.GetCurrentWeapon().m_shared.m_name);
            World.Ride(p, c);
            TestWorld.Frames(p, 1);
            Assert.Equal("$item_playerunarmed", p.GetCurrentWeapon().m_shared.m_name);
            Assert.Equal("attach_asksvin", TestWorld.SaddleOf(c).m_attachAnimation);
            // The rider sits at the fitted seat height, 0.04 behind the saddle centre, with the
            // hands on the bar.
            TestWorld.Near(saddle.TransformPoint(new Vector3(0f, SaddleShape.SeatHeight(MountShapes.Boar.Fit), -0.04f)), p.transform.position);
            TestWorld.Near(TestWorld.Hands(p), bar.position);
            // Turning the setting off hides the handle root within one frame, and turning it on
            // shows it again.
            show.Value = false;
            TestWorld.Frames(p, 1);
            Assert.False(root.gameObject.activeSelf);
            show.Value = true;
            TestWorld.Frames(p, 1);
            Assert.True(root.gameObject.activeSelf);
            TestWorld.Off(p);
            TestWorld.Frames(p, 1);
            // After getting off, the bar returns to the local position it had before anyone rode.
            TestWorld.Near(rest, bar.localPosition);
            Assert.Equal("$item_club", p.GetCurrentWeapon().m_shared.m_name);
        }
        finally { show.Value = true; TestWorld.Off(p); }
    }

    [Fact]
    public void RidingZoomLimitFromSettingEasedBackAfterGettingOff()
    {
        var distance = TestWorld.Setting("Camera", "CameraDistanceWhileRiding", "Auto");
        var (p, c) = TestWorld.Mount("Wolf", 70f);
        try
        {
            const string warning = "CameraDistanceWhileRiding must be Auto, 0, or a number";
            // Counted before the change, so the check below proves that one bad value logs exactly
            // one warning over three frames, not one per frame.
            int warned = TestWorld.Logged(warning);
            distance.Value = "abc";
            TestWorld.Frames(p, 3);
            Assert.Equal(warned + 1, TestWorld.Logged(warning));
            distance.Value = "12";
            // Scrolling out for two frames reaches the 12 from the setting while the camera's own
            // maximum stays 6.
            ZInput.ScrollWheel = -1f;
            TestWorld.Frames(p, 2);
            Assert.Equal(12f, World.Camera.GetDistance(), 3);
            Assert.Equal(6f, World.Camera.m_maxDistance);
            ZInput.ScrollWheel = 0f;
            TestWorld.Off(p);
            TestWorld.Frames(p, 1);
            // One frame after getting off the distance has only started to ease down from 12.
            // After 120 frames it has nearly reached 6.
            Assert.InRange(World.Camera.GetDistance(), 10f, 11.9f);
            TestWorld.Frames(p, 120);
            Assert.InRange(World.Camera.GetDistance(), 6f, 6.1f);
        }
        finally { distance.Value = "Auto"; TestWorld.Off(p); }
    }

    [Fact]
    public void RiddenMountClimbsSixtyDegrees()
    {
        var (p, c) = TestWorld.Mount("Deer", 80f);
        // While ridden, the mount slides only above 60 degrees; the rider keeps 45, and the mount
        // goes back to 45 once it is free.
        Assert.Equal(60f, c.GetSlideAngle());
        Assert.Equal(45f, p.GetSlideAngle());
        TestWorld.Off(p);
        Assert.Equal(45f, c.GetSlideAngle());
    }

    [Fact]
    public void GaitsFromInputAndStopWithoutInput()
    {
        var (p, c) = TestWorld.Mount("Wolf", 90f);
        Vector3 ahead = new Vector3(0f, 0f, 1f);
        // 20 frames to reach steady speed, then distance over 60 frames. The asserts expect that
        // distance to equal the speed value, so 60 frames span one second here.
        float Speed(Vector3 move, bool run = false)
        {
            TestWorld.Frames(p, 20, move, run);
            Vector3 start = c.transform.position;
            TestWorld.Frames(p, 60, move, run);
            return Vector3.Distance(start, c.transform.position);
        }
        bool Moves() { Vector3 a = c.transform.position; FrameDriver.Step(); return a != c.transform.position; }
        try
        {
            ZInput.LeftStick = new Vector2(0f, 0.5f);
            Assert.Equal(c.m_walkSpeed, Speed(ahead * 0.5f), 2);
            ZInput.LeftStick = new Vector2(0f, 1f);
            Assert.Equal(c.m_speed, Speed(ahead), 2);
            Assert.Equal(c.m_runSpeed, Speed(ahead, true), 2);
            // One frame of forward input: the mount is still moving 50 frames later and has
            // stopped within 10 more.
            World.Frame(p, ahead);
            FrameDriver.Run(50);
            Assert.True(Moves());
            FrameDriver.Run(10);
            Assert.False(Moves());
            ZInput.LeftStick = Vector2.zero;
            // The keyboard Forward button alone gives walk speed, not the full speed that a full
            // stick gives.
            ZInput.Buttons.Add("Forward");
            Assert.Equal(c.m_walkSpeed, Speed(ahead), 2);
            TestWorld.Off(p);
            TestWorld.Frames(p, 1);
            // Reads the private m_walk flag by reflection to confirm that getting off clears the
            // walk state left on the mount.
            Assert.False((bool)typeof(Character).GetField("m_walk", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(c));
        }
        finally { TestWorld.Off(p); }
    }

    [Fact]
    public void MountAttacksBySlotCostStaminaAndClearRiderAttack()
    {
        var (p, c) = TestWorld.Mount("Wolf", 100f);
        Sadle saddle = TestWorld.SaddleOf(c);
        void Attack(string animation, bool attack, bool block, bool secondary, float cost)
        {
            float before = saddle.GetStamina();
            // The same flag is passed to both of each pair of control arguments, so attack,
            // secondary and block each come from a single value.
            p.SetControls(Vector3.zero, attack, attack, secondary, secondary, block, block, false, false, false, false, false);
            FrameDriver.Step();
            Assert.Equal(animation, c.GetCurrentAttack()?.m_attackAnimation);
            Assert.Equal(cost, before - saddle.GetStamina(), 3);
            Assert.False(p.InAttack());
            // Forty frames let the current attack finish before the next one is tried.
            TestWorld.Frames(p, 40);
        }
        try
        {
            // Attack, block and secondary input map to the wolf's three attacks; the first costs 4
            // stamina and the other two 8, as ControlMath.Cost gives for slots 0 and 2.
            Attack("bite", true, false, false, 4f);
            Attack("pounce", false, true, false, 8f);
            Attack("lunge", false, false, true, 8f);
        }
        finally { TestWorld.Off(p); }
    }

    [Fact]
    public void SaddleAndHandleTexturesRecolouredOnce()
    {
        Material material = SaddleLook.Material;
        Texture2D texture = (Texture2D)material.mainTexture;
        Assert.Equal("zenberen_navy_brown_q8rt_saddle", texture.name);
        // A cloth pixel must come out with blue above green above red. The texture must be the
        // same instance on a second read, so recolouring happens once.
        Color cloth = texture.GetPixel(60, 60);
        Assert.True(cloth.b > cloth.g && cloth.g > cloth.r, "cloth " + cloth);
        Assert.Same(texture, SaddleLook.Material.mainTexture);
        var (p, c) = TestWorld.Spawn("Boar", 110f);
        World.Saddle(p, c);
        FrameDriver.Run(2);
        Transform bar = TestWorld.SaddleOf(c).transform.Find(TestWorld.Handle + "/parts/bar");
        Assert.Equal("zenberen_navy_brown_leather", bar.Find("grip").GetComponent<MeshRenderer>().sharedMaterial.mainTexture.name);
        Texture2D brass = (Texture2D)bar.Find("capL").GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
        Assert.Equal("zenberen_navy_brown_brass", brass.name);
        Color metal = brass.GetPixel(1, 1);
        // The brass texture is recoloured to equal channels, a plain grey.
        Assert.True(metal.r == metal.g && metal.g == metal.b, "brass " + metal);
    }

    [Fact]
    public void WolfCollarBuiltGripAtNeckHandleRestsLow()
    {
        var (p, c) = TestWorld.Spawn("Wolf", 120f);
        World.Saddle(p, c);
        FrameDriver.Run(3);
        Transform root = TestWorld.SaddleOf(c).transform.Find(TestWorld.Handle), bar = root.Find("parts/bar");
        Transform collar = root.Find("parts/zenberen_wolf_neck_collar");
        Assert.True(collar.gameObject.activeInHierarchy);
        Assert.Equal("zenberen_wolf_neck_collar", collar.GetComponent<MeshFilter>().sharedMesh.name);
        Assert.True(InLods(c, collar.GetComponent<MeshRenderer>()));
        Transform neck = c.transform.Find("Visual/WolfSmooth/CG/Pelvis/Spine/Spine1/Spine2/Neck");
        // The grip point is given in the neck's local space. The handle root must sit 0.1 from it,
        // on the side toward the head.
        Vector3 grip = neck.TransformPoint(new Vector3(0.02184f, -0.11636f, 0f));
        Assert.Equal(0.1f, Vector3.Distance(grip, root.position), 3);
        Assert.True(Vector3.Dot(root.position - grip, neck.Find("Head").position - neck.position) > 0f);
        // The bar rests 0.047 above its root, and returns there after the rider gets off.
        TestWorld.Near(new Vector3(0f, 0.047f, 0f), bar.localPosition, 1e-4f);
        World.Ride(p, c);
        TestWorld.Frames(p, 1);
        TestWorld.Near(TestWorld.Hands(p), bar.position);
        TestWorld.Off(p);
        TestWorld.Frames(p, 1);
        TestWorld.Near(new Vector3(0f, 0.047f, 0f), bar.localPosition, 1e-4f);
    }
}
