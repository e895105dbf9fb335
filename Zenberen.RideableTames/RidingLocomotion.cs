/*
 * Lets the rider of one of these saddles make the mount jump across the network. The SetControls
 * prefix takes the local player's input: crouch dismounts, and jump calls MountJump.Request.
 * Request checks stamina and sends an RPC through the creature's ZNetView. Receive, on the owner,
 * checks the sender, cooldown, creature state and stamina again. It then raises the jump force for
 * one Character.Jump call with AllowJump set. The Character.Jump prefix blocks any other jump by a
 * ridden mount, and a Sadle.Awake postfix attaches the jump component and the seat rig.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Zenberen.RideableTames
{
    internal sealed class MountJump : MonoBehaviour
    {
        /// <summary>
        /// Register and InvokeRPC must use the same name.
        /// </summary>
        internal const string RpcName = "zenberen_rt_jump_v1";
        /// <summary>
        /// Delegates to Sadle methods resolved through AccessTools. GetUser gives the rider's user
        /// id, which is compared with the player's ZDOID and with the RPC sender.
        /// </summary>
        private static readonly Func<Sadle, long> GetUser = AccessTools.MethodDelegate<Func<Sadle, long>>(
            AccessTools.Method(typeof(Sadle), "GetUser"));
        private static readonly Action<Sadle, float> UseStamina = AccessTools.MethodDelegate<Action<Sadle, float>>(
            AccessTools.Method(typeof(Sadle), "UseStamina"));
        private Sadle saddle;
        private ZNetView view;
        /// <summary>
        /// The view may not be valid yet at Awake, so LateUpdate keeps calling Attach until this is
        /// true.
        /// </summary>
        private bool registered;
        /// <summary>
        /// True only while Receive runs its own jump; NoAutomaticHopsPatch reads it.
        /// </summary>
        internal bool AllowJump;
        /// <summary>
        /// Starting far in the past keeps the 0.25 s cooldown from blocking the first jump.
        /// </summary>
        private float lastJump = -1000f;

        internal static MountJump Attach(Sadle target)
        {
            if (!Runtime.IsOurs(target)) return null;
            MountJump component = target.GetComponent<MountJump>();
            if (component == null) component = target.gameObject.AddComponent<MountJump>();
            component.saddle = target;
            Character creature = target.GetCharacter();
            if (creature == null) return component;
            component.view = creature.GetComponent<ZNetView>();
            if (!component.registered && component.view != null && component.view.IsValid())
            {
                component.view.Register(RpcName, component.Receive);
                component.registered = true;
            }
            return component;
        }

        internal void Request(Player player)
        {
            // Only the saddle's current user may ask.
            if (!registered || player == null || GetUser(saddle) != player.GetZDOID().UserID) return;
            // This check uses the player's Ride skill factor. Receive recomputes the cost with
            // saddle.GetRiderSkill, so the owner's check is the one that decides.
            float cost = RidingMath.JumpCost(Runtime.JumpStamina.Value,
                saddle.GetMaxStamina(), player.GetSkillFactor(Skills.SkillType.Ride));
            if (!RidingMath.CanPay(saddle.GetStamina(), cost))
            {
                // Shows a centred message and sends no RPC.
                player.Message(MessageHud.MessageType.Center, "坐騎耐力不足");
                return;
            }
            view.InvokeRPC(RpcName);
        }

        private void Receive(long sender)
        {
            // Receive acts only on the view's owner.
            if (!registered || view == null || !view.IsValid() || !view.IsOwner() ||
                saddle == null || !Runtime.JumpEnabled.Value || !saddle.HaveValidUser()) return;
            long user = GetUser(saddle);
            // User 0 means no rider. The sender must be the current rider, and jumps less than
            // 0.25 s apart are dropped.
            if (user == 0 || sender != user || Time.time - lastJump < 0.25f) return;
            Character creature = saddle.GetCharacter();
            if (creature == null || creature.IsDead() || !creature.IsTamed() ||
                !creature.IsOnGround() || creature.InAttack() || creature.IsEncumbered() ||
                creature.InDodge() || creature.IsKnockedBack() || creature.IsStaggering()) return;
            float cost = RidingMath.JumpCost(Runtime.JumpStamina.Value,
                saddle.GetMaxStamina(), saddle.GetRiderSkill());
            if (!RidingMath.CanPay(saddle.GetStamina(), cost)) return;
            float original = creature.m_jumpForce;
            try
            {
                AllowJump = true;
                // Only ever raises the force: original 8 with minimum 10 gives 10, and original 12
                // stays 12.
                creature.m_jumpForce = Math.Max(original, Runtime.MinimumJumpForce.Value);
                creature.Jump(false);
                // Stamina is charged and the cooldown started only if the creature actually left
                // the ground.
                if (!creature.IsOnGround())
                {
                    lastJump = Time.time;
                    if (cost > 0f) UseStamina(saddle, cost);
                }
            }
            finally
            {
                creature.m_jumpForce = original;
                AllowJump = false;
            }
        }

        private void LateUpdate()
        {
            if (!registered) Attach(GetComponent<Sadle>());
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Sadle), "Awake")]
    internal static class RegisterMountJumpPatch
    {
        private static void Postfix(Sadle __instance)
        {
            MountJump.Attach(__instance);
            MountedRig.Ensure(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "SetControls")]
    internal static class RidingJumpInputPatch
    {
        /// <summary>
        /// Runs before other prefixes, so they see the jump and crouch inputs already cleared.
        /// </summary>
        [HarmonyLib.HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance, ref bool jump, ref bool crouch)
        {
            if (__instance != Player.m_localPlayer || Runtime.JumpEnabled == null ||
                !Runtime.JumpEnabled.Value) return;
            Sadle saddle = __instance.GetDoodadController() as Sadle;
            if (!Runtime.IsOurs(saddle)) return;
            if (crouch) { crouch = false; jump = false; __instance.StopDoodadControl(); return; }
            if (!jump) return;
            // Cleared so the game does not also act on the input.
            jump = false;
            MountJump mount = MountJump.Attach(saddle);
            if (mount != null) mount.Request(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), "Jump")]
    internal static class NoAutomaticHopsPatch
    {
        /// <summary>
        /// Returning false skips the game's Jump. This happens only for a non-player creature with
        /// one of these saddles and a rider, and then only outside AllowJump. Players, unridden
        /// mounts and disabled jumping are left unchanged.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            if (Runtime.JumpEnabled == null || !Runtime.JumpEnabled.Value || __instance is Player) return true;
            Tameable tameable = __instance.GetComponent<Tameable>();
            if (tameable == null || tameable.m_saddle == null) return true;
            Sadle saddle = tameable.m_saddle.GetComponent<Sadle>();
            if (!Runtime.IsOurs(saddle) || !saddle.HaveValidUser()) return true;
            MountJump mount = saddle.GetComponent<MountJump>();
            return mount != null && mount.AllowJump;
        }
    }
}
