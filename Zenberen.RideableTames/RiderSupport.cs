using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zenberen.RideableTames;

/// <summary>
/// Holds the state shared by the patches below: types and a method looked up by name in the host
/// plugin's assembly, the bound config entries, the headless flag and the Harmony instance.
/// Initialize must run before any patch fires, because the patch targets read Host and MountsType.
/// </summary>
public static class Runtime
{
    internal const string HarmonyId = "zenberen.rideabletames.transplants";
    internal static BaseUnityPlugin Host;
    internal static ManualLogSource Log;
    /// <summary>
    /// GetType is called with throwOnError true, so a missing type throws inside Initialize before
    /// anything is patched.
    /// </summary>
    internal static Type MarkerType;
    internal static Type MountsType;
    internal static System.Reflection.MethodInfo AddToLods;
    internal static ConfigEntry<bool> JumpEnabled, ShowHandle, SmoothRiding;
    internal static ConfigEntry<float> JumpStamina, MinimumJumpForce, SteadyCamera;
    internal static ConfigEntry<string> CameraDistance;
    /// <summary>
    /// True when Unity reports a Null graphics device, as on a dedicated server; the look patches
    /// then skip visual work.
    /// </summary>
    internal static bool Headless;
    /// <summary>
    /// Set from the settings-change handler and at the end of Initialize, and consumed on the next
    /// host Update through Tick.
    /// </summary>
    static volatile bool refreshVisuals;
    static Harmony harmony;

    public static void Initialize(BaseUnityPlugin host)
    {
        // A non-null harmony means a finished Initialize, so a second call does nothing; a failed
        // patch resets it to null so a later call can try again.
        if (harmony != null) return;
        Host = host; Log = Logger.CreateLogSource("RideableTames Zenberen");
        var hostType = host.GetType();
        MarkerType = hostType.Assembly.GetType("RideableTames.MountMarker", true);
        MountsType = hostType.Assembly.GetType("RideableTames.Mounts", true);
        AddToLods = AccessTools.Method(MountsType, "AddToLods");
        Headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        JumpEnabled = Rule("Riding", "JumpEnabled", true, "Jump makes the ridden RideableTames animal jump instead of dismounting. E or Crouch gets you off. Only affects RideableTames saddles.");
        JumpStamina = Rule("Riding", "JumpStaminaPercent", 3f, "Base jump cost as a percent of maximum mount stamina. Riding skill halves it at skill 100.", new AcceptableValueRange<float>(0f, 100f));
        MinimumJumpForce = Rule("Riding", "MinimumJumpForce", 8f, "PackBeasts minimum jump impulse. A creature with a stronger own jump keeps it. Only changed during the jump call.", new AcceptableValueRange<float>(1f, 20f));
        ShowHandle = Local("Handle", "ShowHandle", true, "Add the PackBeasts handle on top of the original saddle. The original saddle remains visible.");
        ShowHandle.SettingChanged += LookChanged;
        SmoothRiding = Local("Camera", "SmoothRiding", true, "PackBeasts smooth riding: interpolate the ridden animal and place you on its animated saddle every render frame; preserve your mouse view.");
        SteadyCamera = Local("Camera", "SteadyCamera", 1.5f, "PackBeasts camera smoothing time in seconds. Removes animated seat bobbing while following the creature's actual movement and jumps. 0 follows exactly.", new AcceptableValueRange<float>(0f, 3f));
        CameraDistance = Local("Camera", "CameraDistanceWhileRiding", "Auto", "PackBeasts zoom limit: Auto = 2.5 times creature height, at least normal maximum, capped by ship maximum (or 30m). A number = 1-100 metres; 0 = normal. Scroll to zoom. Dismount eases back to the normal limit.");

        // On first run the stored value is 0, which is below 120: every riding and camera value is
        // reset once, then 120 is saved so the reset never repeats.
        var revision = Local("PackBeasts Port", "PresetRevision", 0, "Automatic preset migration marker. No user setup is required.");
        if (revision.Value < 120)
        {
            JumpEnabled.Value = true;
            JumpStamina.Value = 3f;
            MinimumJumpForce.Value = 8f;
            ShowHandle.Value = true;
            SmoothRiding.Value = true;
            SteadyCamera.Value = 1.5f;
            CameraDistance.Value = "Auto";
            revision.Value = 120;
            Host.Config.Save();
            Log.LogInfo("Applied PackBeasts 1.7.6 defaults automatically; old static handle offsets are no longer used.");
        }
        MigrateRiderJumpDefaults();

        harmony = new Harmony(HarmonyId);
        // If PatchAll throws part-way, the patches already applied are removed before the
        // exception is rethrown.
        try { harmony.PatchAll(typeof(Runtime).Assembly); }
        catch { harmony.UnpatchSelf(); harmony = null; throw; }
        // Makes the first Tick attach jump and handle visuals to saddles that already exist.
        refreshVisuals = true;
        Log.LogInfo("RideableTames Zenberen 1.2.0 loaded: PackBeasts fitted seat, animated hand-follow, original saddle, jumping and riding camera.");
    }

    /// <summary>
    /// Rule entries carry IsAdminOnly for the configuration manager; Local entries below are plain
    /// per-client settings.
    /// </summary>
    static ConfigEntry<T> Rule<T>(string section, string key, T value, string description, AcceptableValueBase range = null) => Host.Config.Bind(section, key, value, new ConfigDescription(description, range, new ConfigurationManagerAttributes { IsAdminOnly = true }));
    static ConfigEntry<T> Local<T>(string section, string key, T value, string description, AcceptableValueBase range = null) => Host.Config.Bind(section, key, value, new ConfigDescription(description, range));
    static void LookChanged(object sender, EventArgs args) => refreshVisuals = true;

    /// <summary>
    /// A saddle counts as this mod's only if it carries a component of MarkerType, and never while
    /// that type is unresolved.
    /// </summary>
    internal static bool IsOurs(Sadle saddle) => saddle != null && MarkerType != null && saddle.GetComponent(MarkerType) != null;
    /// <summary>
    /// Returns the creature's prefab name only for Wolf, Boar or Deer; any other name, or no
    /// Character parent, gives "Wolf", so a Lox saddle is treated as Wolf.
    /// </summary>
    internal static string Kind(Sadle saddle)
    {
        var creature = saddle.GetComponentInParent<Character>();
        string prefab = creature == null ? "Wolf" : Utils.GetPrefabName(creature.gameObject);
        return prefab == "Wolf" || prefab == "Boar" || prefab == "Deer" ? prefab : "Wolf";
    }

    internal static void Tick()
    {
        if (!refreshVisuals) return;
        // The flag is cleared before the scan, so a setting changed during the scan causes one
        // more pass.
        refreshVisuals = false;
        // FindObjectsOfTypeAll also returns inactive objects and loaded prefabs, not only saddles
        // in the scene.
        foreach (var saddle in Resources.FindObjectsOfTypeAll<Sadle>())
            if (IsOurs(saddle))
            {
                MountJump.Attach(saddle);
                HandleVisuals.Ensure(saddle.transform);
            }
    }

    /// <summary>
    /// Restores camera, rig and hands before unpatching; harmony is set to null so Initialize can
    /// run again.
    /// </summary>
    public static void Shutdown()
    {
        RideCamera.Reset();
        MountedRig.Shutdown();
        RidingHands.Restore(Player.m_localPlayer);
        if (harmony != null) harmony.UnpatchSelf();
        harmony = null;
    }

    /// <summary>
    /// Two staged steps share one marker. Below 101, the three jump values are reset. Below 106,
    /// only a stamina value of exactly 4 becomes 3, and other user values are kept. On a fresh
    /// config both steps run, and the stamina value is already 3.
    /// </summary>
    static void MigrateRiderJumpDefaults()
    {
        var rider = Local("Riding", "RiderJumpPresetRevision", 0, "One-time Rider mounted-jump defaults migration.");
        if (rider.Value < 101)
        {
            JumpEnabled.Value = true;
            JumpStamina.Value = 3f;
            MinimumJumpForce.Value = 8f;
            rider.Value = 101;
            Host.Config.Save();
            Log.LogInfo("Rider 1.0.1 mounted jumping enabled with PackBeasts defaults.");
        }
        if (rider.Value < 106)
        {
            if (JumpStamina.Value == 4f) JumpStamina.Value = 3f;
            rider.Value = 106;
            Host.Config.Save();
        }
    }
}

[HarmonyPatch]
static class AddSaddleLookPatch
{
    static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(Runtime.MountsType, "AddSaddle");
    /// <summary>
    /// Passing true to GetComponentsInChildren also finds saddles on inactive children of the
    /// prefab.
    /// </summary>
    static void Postfix(GameObject prefab)
    {
        if (Runtime.Headless) return;
        foreach (var saddle in prefab.GetComponentsInChildren<Sadle>(true))
            if (Runtime.IsOurs(saddle)) HandleVisuals.Ensure(saddle.transform);
    }
}

[HarmonyPatch]
static class ApplySaddleLookPatch
{
    static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(Runtime.MountsType, "ApplyLookTo");
    static void Postfix(Transform saddle) { if (!Runtime.Headless) HandleVisuals.Ensure(saddle); }
}

[HarmonyPatch]
static class BaseUpdatePatch
{
    /// <summary>
    /// Reads Runtime.Host at patch time, so it only resolves because PatchAll runs after Host is
    /// set.
    /// </summary>
    static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(Runtime.Host.GetType(), "Update");
    static void Postfix() => Runtime.Tick();
}

[HarmonyPatch(typeof(Character), nameof(Character.GetSlideAngle))]
static class MountedSlideAnglePatch
{
    [HarmonyPostfix]
    internal static void Postfix(Character __instance, ref float __result)
    {
        // Players, creatures without a rider and creatures carrying another mod's saddle keep the
        // original slide angle; only ridden mounts with this mod's saddle get 60.
        if (__instance == null || __instance is Player || !__instance.HaveRider()) return;
        var tameable = __instance.GetComponent<Tameable>();
        if (tameable == null || !Runtime.IsOurs(tameable.m_saddle)) return;
        __result = 60f;
    }
}

internal static class SaddleSeatAlignment
{
    /// <summary>
    /// Only Boar and Deer get a saddle seat. The seat follows the attach point's parent bone,
    /// offset 0.04 back along that bone's local z from the attach point.
    /// </summary>
    internal static void Configure(MountFit fit, Sadle saddle, string kind)
    {
        if (kind != "Boar" && kind != "Deer") return;
        var attach = saddle.m_attachPoint;
        if (attach == null || attach.parent == null) return;
        fit.SeatBone = attach.parent;
        fit.SeatLocal = attach.localPosition + new Vector3(0f, 0f, -0.04f);
        fit.SaddleSeat = true;
    }

    /// <summary>
    /// Returns false when Configure did not mark the fit, so the caller must place the seat another
    /// way. The position is recomputed from the bone each call, so it follows the animation, while
    /// the rotation is the given facing and not the bone's.
    /// </summary>
    internal static bool Place(MountFit fit, Transform seat, Quaternion facing)
    {
        if (!fit.SaddleSeat) return false;
        seat.SetPositionAndRotation(fit.SeatBone.TransformPoint(fit.SeatLocal), facing);
        return true;
    }
}

internal enum HandleMaterial { Leather, Dark, Brass }
