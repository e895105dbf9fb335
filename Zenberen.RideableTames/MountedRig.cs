/*
 * Keeps a rig component on each saddle that Runtime.IsOurs accepts. The rig places the seat
 * through a MountFit and, unless the game is headless, builds a handle visual whose HandleGrip
 * moves the rider's hands to it. Ensure creates or reuses the component and calls Configure, and
 * LateUpdate calls Configure again until a Fit exists, then places the seat and updates the hands.
 * A static set of enabled rigs lets one Camera.onPreCull handler, subscribed once, update the
 * hands again before rendering, at most once per frame. Harmony patches place the seat before the
 * player's attach update and hide the local rider's hand items while riding.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zenberen.RideableTames
{
    internal sealed class MountedRig : MonoBehaviour
    {
        /// <summary>
        /// Rigs that are enabled or were configured while active. Being a set, repeated adds from
        /// Configure and OnEnable leave one entry.
        /// </summary>
        private static readonly HashSet<MountedRig> active = new HashSet<MountedRig>();
        private static bool hooked;
        /// <summary>
        /// onPreCull fires once per camera, so this frame stamp limits the hand pass to once per
        /// frame; -1 means no pass yet.
        /// </summary>
        private static int drawnFrame = -1;
        private Sadle saddle;
        private Character creature;
        private Transform visual;
        private HandleGrip hands;
        /// <summary>
        /// Set once the hand-follow line is logged for the current ride. It is cleared when no
        /// rider is found or the rig is disabled.
        /// </summary>
        private bool reported;
        /// <summary>
        /// Only the first exception of this rig is logged; later ones are swallowed.
        /// </summary>
        private bool failed;

        internal MountFit Fit { get; private set; }

        /// <summary>
        /// Configure runs on every call, so it must be repeatable: it only builds Fit and the
        /// visual while they are missing.
        /// </summary>
        internal static MountedRig Ensure(Sadle target)
        {
            if (!Runtime.IsOurs(target)) return null;
            MountedRig r = target.GetComponent<MountedRig>();
            if (r == null) r = target.gameObject.AddComponent<MountedRig>();
            r.Configure(target);
            return r;
        }

        private void Configure(Sadle target)
        {
            saddle = target;
            if (creature == null) creature = target.GetComponentInParent<Character>();
            // Without a parent Character or an attach point this returns with Fit still null, and
            // LateUpdate retries.
            if (creature == null || saddle.m_attachPoint == null) return;
            if (Fit == null)
            {
                Fit = MountFit.Find(creature, saddle, Runtime.Kind(saddle));
                if (!Fit.Exact && Runtime.Kind(saddle) != "Deer")
                    Runtime.Log.LogWarning("PackBeasts fit bones are absent on " +
                        Runtime.Kind(saddle) + "; using the existing saddle seat with animated hand-follow.");
            }
            // Only an exact fit replaces the saddle's attach animation; otherwise the saddle keeps
            // its own.
            if (Fit.Exact) saddle.m_attachAnimation = Fit.Pose;
            // Headless runs build no visual and no HandleGrip, so Hold returns at once there.
            if (!Runtime.Headless && visual == null)
            {
                visual = HandleVisuals.Build(saddle, Fit.GripHeight);
                if (visual != null) hands = new HandleGrip(visual, Fit.GripHeight);
            }
            if (visual != null) visual.gameObject.SetActive(Runtime.ShowHandle.Value);
            Place();
            // An inactive object is left out here and is added later by OnEnable.
            if (gameObject.activeInHierarchy) active.Add(this);
            if (!hooked && !Runtime.Headless)
            {
                Camera.onPreCull += BeforeDrawing;
                hooked = true;
            }
        }

        internal void Place()
        {
            if (Fit != null && saddle != null && saddle.m_attachPoint != null)
                Fit.Place(saddle.m_attachPoint, visual, Time.deltaTime);
        }

        /// <summary>
        /// The local player wins if it controls this saddle. Next comes any other living player
        /// that controls it or is attached at its attach point. Last comes the nearest living
        /// player within 1.2 units: players at 1.0 and 0.8 give the 0.8 one, and one at 1.3 gives
        /// null.
        /// </summary>
        private Player Rider()
        {
            if (saddle == null || !saddle.HaveValidUser()) return null;
            Player local = Player.m_localPlayer;
            if (local != null && local.GetDoodadController() as Sadle == saddle) return local;
            Player found = null;
            float best = 1.2f;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == local || p.IsDead()) continue;
                if (p.GetDoodadController() as Sadle == saddle || p.GetAttachPoint() == saddle.m_attachPoint) return p;
                float d = Vector3.Distance(p.transform.position, saddle.m_attachPoint.position);
                if (d < best) { found = p; best = d; }
            }
            return found;
        }

        private void Hold()
        {
            if (hands == null) return;
            // With the handle hidden or inactive, the hands rest instead of following.
            if (!Runtime.ShowHandle.Value || visual == null || !visual.gameObject.activeInHierarchy)
            {
                hands.Rest();
                return;
            }
            Fit.PlaceHandle(visual);
            Player rider = Rider();
            bool moving = hands.Follow(rider);
            if (moving && !reported && rider == Player.m_localPlayer)
            {
                reported = true;
                Runtime.Log.LogInfo("PackBeasts hand-follow active on " + Runtime.Kind(saddle) +
                    "; pose=" + saddle.m_attachAnimation + "; fit=" + (Fit.Exact ? "PackBeasts Back" : "existing saddle") + ".");
            }
            // Clearing the flag with no rider lets the next ride log again.
            if (rider == null) reported = false;
        }

        private void LateUpdate()
        {
            // Errors are caught so a broken rig does not throw every frame.
            try
            {
                if (Fit == null)
                    Configure(GetComponent<Sadle>());
                Place();
                Hold();
            }
            catch (Exception e)
            {
                if (!failed)
                {
                    failed = true;
                    Runtime.Log.LogWarning("PackBeasts riding rig: " + e);
                }
            }
        }

        private void OnEnable()
        {
            active.Add(this);
        }

        private void OnDisable()
        {
            active.Remove(this);
            if (hands != null) hands.Rest();
            reported = false;
        }

        private void OnDestroy()
        {
            active.Remove(this);
        }

        private static void BeforeDrawing(Camera camera)
        {
            if (drawnFrame == Time.frameCount) return;
            drawnFrame = Time.frameCount;
            foreach (MountedRig rig in new List<MountedRig>(active))
            {
                // The list is a copy, so a destroyed rig, which compares equal to null, can be
                // removed from the set while the loop runs.
                if (rig == null) { active.Remove(rig); continue; }
                try { rig.Hold(); }
                catch (Exception e) { if (!rig.failed) { rig.failed = true; Runtime.Log.LogWarning("PackBeasts hand update: " + e); } }
            }
        }

        internal static void Shutdown()
        {
            if (hooked) Camera.onPreCull -= BeforeDrawing;
            hooked = false;
            foreach (MountedRig rig in active)
                if (rig != null && rig.hands != null) rig.hands.Rest();
            active.Clear();
            drawnFrame = -1;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "UpdateAttach")]
    internal static class PlaceRidingSeatPatch
    {
        private static void Prefix(Player __instance)
        {
            Sadle saddle = __instance.GetDoodadController() as Sadle;
            if (!Runtime.IsOurs(saddle)) return;
            MountedRig rig = MountedRig.Ensure(saddle);
            if (rig != null) rig.Place();
        }
    }

    internal static class RidingHands
    {
        /// <summary>
        /// Resolved by reflection and may be null, in which case Restore only clears the flag.
        /// </summary>
        private static readonly System.Reflection.MethodInfo ShowHands = HarmonyLib.AccessTools.Method(
            typeof(Humanoid), "ShowHandItems", new[] { typeof(bool), typeof(bool) });
        /// <summary>
        /// Set only when HideHandItems reports that it hid something. One static flag is enough
        /// because only the local player is handled.
        /// </summary>
        private static bool putAway;

        internal static void Hide(Player player)
        {
            if (player != Player.m_localPlayer || !Runtime.ShowHandle.Value ||
                !Runtime.IsOurs(player.GetDoodadController() as Sadle)) return;
            if (player.HideHandItems(false, false)) putAway = true;
        }

        internal static void Restore(Player player)
        {
            if (player != Player.m_localPlayer || !putAway) return;
            putAway = false;
            if (ShowHands != null) ShowHands.Invoke(player, new object[] { false, false });
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "StartDoodadControl")]
    internal static class PutAwayRidingItemsPatch
    {
        private static void Postfix(Player __instance) { RidingHands.Hide(__instance); }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "StopDoodadControl")]
    internal static class RestoreRidingItemsPatch
    {
        private static void Postfix(Player __instance) { RidingHands.Restore(__instance); }
    }
}
