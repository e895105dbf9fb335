/*
 * Steadies the local player's third-person camera while riding, using RidingMath for the numbers
 * and RideCamera for the state. Before runs from the GameCamera.LateUpdate and UpdateCamera
 * prefixes and does its work at most once per frame. It can switch the mount's rigidbody to
 * interpolation and snap the player to the seat. It then tracks the seat in the creature's local
 * frame with a damped spring and keeps a world-space shift, which the GetOffsetedEyePos postfix
 * adds to the eye position. The UpdateCamera prefix swaps in a riding zoom limit, and its
 * finalizer puts the saved limit back after every call.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace Zenberen.RideableTames
{
    internal static class RidingMath
    {
        /// <summary>
        /// A percentage of maximum stamina, cut by up to half for skill. Percent 10, maximum 200
        /// and skill 0.5 give 0.1 × 200 × 0.75 = 15. A negative percent or maximum gives 0.
        /// </summary>
        internal static float JumpCost(float percent, float maximum, float skill)
        {
            return Math.Max(0f, percent) / 100f * Math.Max(0f, maximum) * (1f - 0.5f * Clamp(skill, 0f, 1f));
        }

        internal static float Clamp(float value, float minimum, float maximum)
        {
            return Math.Max(minimum, Math.Min(maximum, value));
        }

        internal static bool CanPay(float stamina, float cost)
        {
            // Zero or negative cost is always payable. The 0.01 slack lets stamina 14.995 pay a
            // cost of 15.
            return cost <= 0f || stamina + 0.01f >= cost;
        }

        /// <summary>
        /// A damped spring that pulls camera toward seat over roughly seconds. The factor is a
        /// polynomial approximation of exp(-omega). For seconds 0.2 and delta 0.02, frequency is
        /// 10, omega is 0.2 and factor is 1/1.221 ≈ 0.819.
        /// </summary>
        internal static Vector3 CameraStep(Vector3 camera, ref Vector3 velocity,
            Vector3 seat, float delta, float seconds)
        {
            // A smoothing time of zero or less snaps to the seat and stops all motion.
            if (seconds <= 0f)
            {
                velocity = Vector3.zero;
                return seat;
            }
            // A zero delta, such as a paused frame, leaves the camera where it is.
            if (delta <= 0f) return camera;
            float frequency = 2f / seconds;
            float omega = frequency * delta;
            float factor = 1f / (1f + omega + 0.48f * omega * omega +
                0.235f * omega * omega * omega);
            Vector3 change = camera - seat;
            Vector3 temp = (velocity + frequency * change) * delta;
            velocity = (velocity - frequency * temp) * factor;
            Vector3 result = seat + (change + temp) * factor;
            // If the step would overshoot past the seat, it stops at the seat instead.
            if (Vector3.Dot(seat - camera, result - seat) > 0f)
            {
                result = seat;
                velocity = Vector3.zero;
            }
            Vector3 offset = result - seat;
            float magnitude = offset.magnitude;
            // Lag is capped at 1.5 units: an offset of length 3 is scaled to 1.5.
            return magnitude > 1.5f ? seat + offset * (1.5f / magnitude) : result;
        }

        /// <summary>
        /// Empty or "Auto" returns NaN, which means automatic. Commas become dots, so "7,5" gives
        /// 7.5. Positive values are clamped to 1..100, so 0.5 gives 1 and 250 gives 100. Zero or
        /// negative gives 0, which means the game default. Unparsable text sets invalid and falls
        /// back to NaN.
        /// </summary>
        internal static float ParseCameraDistance(string text, out bool invalid)
        {
            invalid = false;
            text = (text ?? string.Empty).Trim();
            if (text.Length == 0 || text.Equals("Auto", StringComparison.OrdinalIgnoreCase))
                return float.NaN;
            float value;
            if (float.TryParse(text.Replace(',', '.'), NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value))
                return value > 0f ? Clamp(value, 1f, 100f) : 0f;
            invalid = true;
            return float.NaN;
        }

        /// <summary>
        /// Zero gives the game maximum, and a number is used as is. NaN picks an automatic limit of
        /// 2.5 × height, capped by the boat maximum if that is larger than the game maximum and by
        /// 30 otherwise, and never below the game maximum. Game 6, boat 12 and height 4 give
        /// min(10, 12) = 10.
        /// </summary>
        internal static float CameraMaximum(float setting, float gameMaximum,
            float boatMaximum, float height)
        {
            if (setting == 0f) return gameMaximum;
            if (!float.IsNaN(setting)) return setting;
            float target = boatMaximum > gameMaximum ? boatMaximum : 30f;
            return Math.Max(gameMaximum, Math.Min(2.5f * Math.Max(0f, height), target));
        }

        internal static float EaseCameraMaximum(float target, float distance, float delta)
        {
            if (distance <= target) return target;
            // Above the target, the limit decays toward it with a 0.4 s time constant. Target 6,
            // distance 10 and delta 0.1 give 6 + 4 × e^-0.25 ≈ 9.12.
            return delta <= 0f ? distance : target + (distance - target) * (float)Math.Exp(-delta / 0.4f);
        }
    }

    internal static class RideCamera
    {
        /// <summary>
        /// May be null; Before then restores the eye rotation it saved before moving the player.
        /// </summary>
        private static readonly Action<Player> UpdateEye = AccessTools.MethodDelegate<Action<Player>>(
            AccessTools.DeclaredMethod(typeof(Player), "UpdateEyeRotation"), null, true);
        private static Sadle current;
        private static Rigidbody body;
        /// <summary>
        /// changedBody is true only when this code switched the interpolation, so RestoreBody
        /// reverts nothing else.
        /// </summary>
        private static RigidbodyInterpolation oldInterpolation;
        private static bool changedBody, haveCamera;
        /// <summary>
        /// camera and velocity are in the creature's local space; shift is the world-space lag.
        /// </summary>
        private static Vector3 camera, velocity, shift;
        /// <summary>
        /// Frame of the last full Before pass. It also gates Shift.
        /// </summary>
        private static int frame = -1;
        private static bool invalidLogged;
        private static Sadle reported;

        internal static Sadle Current(Player player)
        {
            if (player == null || player.IsDead() || !player.IsRiding()) return null;
            Sadle saddle = player.GetDoodadController() as Sadle;
            return Runtime.IsOurs(saddle) ? saddle : null;
        }

        internal static void Before(float delta)
        {
            Player local = Player.m_localPlayer; Sadle saddle = Current(local);
            if (saddle == null) { Reset(); return; }
            if (current != saddle) { Reset(); current = saddle; }
            Character creature = saddle.GetCharacter();
            if (creature == null || saddle.m_attachPoint == null) { Reset(); return; }
            // Both camera prefixes call Before, so this guard keeps the spring from stepping twice
            // in one frame.
            if (frame == Time.frameCount) return;

            MountedRig rig = MountedRig.Ensure(saddle);
            if (Runtime.SmoothRiding.Value)
            {
                Rigidbody physicsBody = creature.GetComponent<Rigidbody>();
                if (physicsBody != body) { RestoreBody(); body = physicsBody; }
                // Kinematic bodies are left alone.
                if (body != null && !body.isKinematic && !changedBody)
                {
                    oldInterpolation = body.interpolation;
                    changedBody = oldInterpolation != RigidbodyInterpolation.Interpolate;
                    if (changedBody) body.interpolation = RigidbodyInterpolation.Interpolate;
                }
                if (rig != null) rig.Place();
                Quaternion head = local.m_eye != null ? local.m_eye.rotation : Quaternion.identity;
                Transform target = local.GetAttachPoint();
                if (target == null) target = saddle.m_attachPoint;
                // Moving the player onto the attach point now lets the camera read this frame's
                // seat. The eye rotation is then recomputed for the new position.
                local.transform.SetPositionAndRotation(target.position, target.rotation);
                if (UpdateEye != null) UpdateEye(local);
                else if (local.m_eye != null) local.m_eye.rotation = head;
            }
            else
            {
                RestoreBody();
                if (rig != null) rig.Place();
            }
            frame = Time.frameCount;

            Transform creatureTransform = creature.transform;
            // Working in the creature's local frame means only the seat's motion relative to the
            // creature, such as bobbing, is smoothed. The creature's own travel and turning still
            // pass straight through.
            Vector3 fittedSeat = rig != null && rig.Fit != null
                ? rig.Fit.Spot : saddle.m_attachPoint.position;
            Vector3 seat = Quaternion.Inverse(creatureTransform.rotation) *
                (fittedSeat - creatureTransform.position);
            float time = Runtime.SteadyCamera.Value;
            if (!haveCamera || time <= 0f)
            {
                // While SteadyCamera is off, haveCamera stays false, so shift stays zero.
                camera = seat; velocity = Vector3.zero; haveCamera = time > 0f;
            }
            else
            {
                camera = RidingMath.CameraStep(camera, ref velocity, seat, delta, time);
            }
            shift = haveCamera ? creatureTransform.rotation * (camera - seat) : Vector3.zero;
            if (reported != saddle)
            {
                reported = saddle;
                Runtime.Log.LogInfo("PackBeasts camera active: SmoothRiding=" +
                    Runtime.SmoothRiding.Value + ", SteadyCamera=" + Runtime.SteadyCamera.Value +
                    ", riding zoom=" + Runtime.CameraDistance.Value + ".");
            }
        }

        internal static Vector3 Shift
        {
            get
            {
                // Zero unless Before ran this frame for a saddle.
                return current != null && frame == Time.frameCount ? shift : Vector3.zero;
            }
        }

        internal static float Maximum(Sadle saddle, float gameMaximum, float boatMaximum)
        {
            bool invalid;
            float configured = RidingMath.ParseCameraDistance(Runtime.CameraDistance.Value, out invalid);
            if (invalid && !invalidLogged)
            {
                invalidLogged = true;
                Runtime.Log.LogWarning("CameraDistanceWhileRiding must be Auto, 0, or a number; Auto is used.");
            }
            // Clearing the flag lets a later invalid value warn again.
            if (!invalid) invalidLogged = false;
            Character creature = saddle.GetCharacter();
            if (creature == null) return gameMaximum;
            float height = saddle.m_attachPoint == null ? 0f :
                saddle.m_attachPoint.position.y - creature.transform.position.y;
            CapsuleCollider capsule = creature.GetComponent<CapsuleCollider>();
            if (capsule != null)
            {
                // Direction 1 is the capsule's Y axis, where its length counts. Height 3, radius 1
                // and Y scale 1.5 give 4.5, which wins if it is above the attach-point height.
                float actual = capsule.direction == 1 ? Math.Max(capsule.height, 2f * capsule.radius) : 2f * capsule.radius;
                height = Math.Max(height, actual * Math.Abs(creature.transform.lossyScale.y));
            }
            return RidingMath.CameraMaximum(configured, gameMaximum, boatMaximum, height);
        }

        private static void RestoreBody()
        {
            // Reverts only if the body is still interpolating, leaving any other value in place.
            if (changedBody && body != null && body.interpolation == RigidbodyInterpolation.Interpolate)
                body.interpolation = oldInterpolation;
            changedBody = false; body = null;
        }

        internal static void Reset()
        {
            RestoreBody();
            current = null; reported = null; haveCamera = false;
            shift = Vector3.zero; velocity = Vector3.zero; frame = -1;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    internal static class RidingCameraPreparePatch
    {
        private static void Prefix()
        {
            RideCamera.Before(Time.deltaTime);
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class RidingCameraPatch
    {
        private static GameCamera zoomCamera;
        /// <summary>
        /// Stays true after riding one of these saddles until the zoom is back within the normal
        /// maximum, so the limit eases down instead of snapping.
        /// </summary>
        private static bool returningFromOurMount;

        /// <summary>
        /// __state keeps the original limit for the finalizer. Calling Before again does nothing if
        /// it already ran this frame.
        /// </summary>
        private static void Prefix(GameCamera __instance, float dt, float ___m_distance, out float __state)
        {
            __state = __instance.m_maxDistance;
            RideCamera.Before(dt);
            if (zoomCamera != __instance)
            {
                zoomCamera = __instance;
                returningFromOurMount = false;
            }
            Player player = Player.m_localPlayer;
            if (player == null || player.IsAttachedToShip()) { returningFromOurMount = false; return; }

            Sadle ours = RideCamera.Current(player);
            float target = __state;
            if (ours != null)
            {
                returningFromOurMount = true;
                target = RideCamera.Maximum(ours, __state, __instance.m_maxDistanceBoat);
            }
            else if (!returningFromOurMount || player.GetDoodadController() is Sadle ||
                ___m_distance <= __state + 0.01f)
            {
                // Easing stops when there was no such ride, when another Sadle is in control, or
                // when the distance is back within the normal maximum.
                returningFromOurMount = false; return;
            }
            // After dismounting, target is the saved limit, so it eases down from the current
            // distance.
            __instance.m_maxDistance = RidingMath.EaseCameraMaximum(target, ___m_distance, dt);
        }

        private static void Finalizer(GameCamera __instance, float __state)
        {
            // Runs even if UpdateCamera throws, so the changed limit lasts only for that call.
            if (__instance != null) __instance.m_maxDistance = __state;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(GameCamera), "GetOffsetedEyePos")]
    internal static class RidingCameraBobbingPatch
    {
        private static void Postfix(GameCamera __instance, float ___m_distance, ref Vector3 __result)
        {
            // Skipped in first person, where the distance is zero or less.
            if (___m_distance <= 0f || RideCamera.Current(Player.m_localPlayer) == null) return;
            __result += RideCamera.Shift;
        }
    }
}
