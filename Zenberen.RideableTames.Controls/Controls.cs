/*
 * Replaces riding input for saddles that Plugin.Ours accepts with a networked scheme of its own.
 * On the rider's client, the patched ApplyControlls and SetControls turn movement and attack
 * buttons into two RPCs on the creature's ZNetView. On the owner, MountControl checks that the
 * sender is the saddle's user, drives the native RPC_Controls with a walk, jog or run mode, and
 * fires the chosen AttackChoice slot at a stamina cost. The UpdateRiding patch holds the creature
 * still on Stop or once move messages are 0.9 s stale. Each component saves the creature's walk
 * flag and restores it when control lapses or the component is disabled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Zenberen.RideableTames.Controls
{
    internal sealed class MountControl : MonoBehaviour
    {
        /// <summary>
        /// Delegates are bound once to Sadle's private methods, so each call skips the reflection
        /// lookup.
        /// </summary>
        private static readonly Func<Sadle, long> User = AccessTools.MethodDelegate<Func<Sadle, long>>(AccessTools.Method(typeof(Sadle), "GetUser"));
        private static readonly Action<Sadle, long, Vector3, int, float> NativeControls = AccessTools.MethodDelegate<Action<Sadle, long, Vector3, int, float>>(AccessTools.Method(typeof(Sadle), "RPC_Controls"));
        private static readonly Action<Sadle, float> Spend = AccessTools.MethodDelegate<Action<Sadle, float>>(AccessTools.Method(typeof(Sadle), "UseStamina"));
        private static readonly FieldInfo WalkField = AccessTools.Field(typeof(Character), "m_walk");
        private const string MoveRpc = "zenberen_rt_move_v130"; private const string AttackRpc = "zenberen_rt_attack_v130";
        internal Sadle Saddle; internal Character Creature; internal MonsterAI AI;
        private ZNetView view; private bool registered; private bool changedWalk; private bool oldWalk;
        /// <summary>
        /// sentMode starts at -1, which never equals a real mode, so the first SendMove is never
        /// throttled.
        /// </summary>
        internal int Mode; private Vector3 sentDirection; private int localMode; private int sentMode = -1;
        /// <summary>
        /// Timestamps start far in the past so no time check blocks the first send or attack; until
        /// a move arrives, receivedAt keeps the owner in Stop.
        /// </summary>
        private float sentAt = -1000f, receivedAt = -1000f, lastAttack = -1000f;
        /// <summary>
        /// Tracks live components so RestoreAll can reset every creature's walk flag at once.
        /// </summary>
        private static readonly HashSet<MountControl> Active = new HashSet<MountControl>();

        /// <summary>
        /// Reuses an existing component and registers the RPCs once, retrying on later calls until
        /// the view is valid; a saddle with no character returns a component that is left out of
        /// Active.
        /// </summary>
        internal static MountControl Attach(Sadle saddle)
        {
            if (!Plugin.Ours(saddle)) return null;
            var control = saddle.GetComponent<MountControl>();
            if (control == null) control = saddle.gameObject.AddComponent<MountControl>();
            control.Saddle = saddle; control.Creature = saddle.GetCharacter(); if (control.Creature == null) return control;
            control.AI = control.Creature.GetComponent<MonsterAI>(); control.view = control.Creature.GetComponent<ZNetView>();
            if (!control.registered && control.view != null && control.view.IsValid())
            {
                control.view.Register<Vector3, int, float>(MoveRpc, control.ReceiveMove);
                control.view.Register<int, Vector3>(AttackRpc, control.ReceiveAttack); control.registered = true;
            }
            Active.Add(control); return control;
        }

        /// <summary>
        /// Accepts a message only on the view's owner, only from the saddle's current user, and
        /// only while the creature is tamed and alive.
        /// </summary>
        private bool Accept(long sender) { return registered && Saddle != null && Creature != null && view != null && view.IsValid() && ControlMath.SenderAllowed(sender, User(Saddle), view.IsOwner(), Saddle.HaveValidUser()) && Creature.IsTamed() && !Creature.IsDead(); }

        internal void SendMove(Vector3 move, Vector3 look, bool sprint)
        {
            if (!registered) return;
            // Keys override the stick: the stick counts as analog only when no movement key is
            // held and its magnitude passes 0.05, so keyboard input yields Walk or Run, never Jog.
            var analog = ZInput.GetJoyLeftStick(); var keys = ZInput.GetButton("Forward") || ZInput.GetButton("Backward") || ZInput.GetButton("Left") || ZInput.GetButton("Right");
            var analogDirection = !keys && analog.sqrMagnitude > 0.0025f;
            localMode = ControlMath.Mode(move.z, analog.magnitude, analogDirection, sprint, localMode, Plugin.WalkThreshold.Value);
            var horizontal = new Vector3(look.x, 0f, look.z); if (horizontal.sqrMagnitude < 0.0001f) horizontal = Creature.transform.forward; horizontal.Normalize();
            // Skips the send when the mode is unchanged, the direction moved under 0.02 and the
            // last send is under 0.15 s old; steady input is still resent about every 0.15 s,
            // inside the owner's 0.9 s timeout.
            if (localMode == sentMode && (horizontal - sentDirection).sqrMagnitude < 0.0004f && Time.time - sentAt < 0.15f) return;
            // Only the player currently riding this saddle sends.
            var player = Player.m_localPlayer; if (player == null || player.GetDoodadController() as Sadle != Saddle) return;
            view.InvokeRPC(MoveRpc, horizontal, localMode, player.GetSkillFactor(Skills.SkillType.Ride)); sentMode = localMode; sentDirection = horizontal; sentAt = Time.time;
        }

        private void ReceiveMove(long sender, Vector3 direction, int mode, float skill)
        {
            // Out-of-range modes and non-finite values are dropped before anything reaches the
            // native controls.
            if (!Accept(sender) || mode < ControlMath.Stop || mode > ControlMath.Run || !Finite(direction) || !ControlMath.Finite(skill)) return;
            direction.y = 0f; if (direction.sqrMagnitude < 0.0001f) direction = Creature.transform.forward; direction.Normalize();
            // Native speed index: Stop 0, Walk and Jog 1, Run 2; OverrideIdle's walk flag tells
            // Walk apart from Jog.
            Mode = mode; receivedAt = Time.time; var gait = mode == ControlMath.Stop ? 0 : mode == ControlMath.Run ? 2 : 1;
            NativeControls(Saddle, sender, direction, gait, Math.Max(0f, Math.Min(1f, skill)));
        }

        /// <summary>
        /// Returns true when it has set UpdateRiding's result itself, and false to let the native
        /// method run.
        /// </summary>
        internal bool OverrideIdle(ref bool result)
        {
            // Once ownership, the rider or the creature stops being valid, the walk flag is put
            // back and native riding takes over.
            if (view == null || !view.IsValid() || !view.IsOwner() || Saddle == null || !Saddle.HaveValidUser() || Creature == null || Creature.IsDead() || !Creature.IsTamed()) { RestoreWalk(); return false; }
            // Saves the creature's own walk flag once, before the first SetWalk, so RestoreWalk
            // can put it back.
            if (!changedWalk) { oldWalk = WalkField != null && (bool)WalkField.GetValue(Creature); changedWalk = true; }
            // After 0.9 s with no move message, the mode drops to Stop.
            if (Time.time - receivedAt > 0.9f) Mode = ControlMath.Stop;
            Creature.SetWalk(Mode == ControlMath.Walk);
            if (Mode != ControlMath.Stop || AI == null) return false;
            // Stop halts AI movement and random wandering and skips the native update by returning
            // result true.
            AI.StopMoving(); Creature.SetRun(false); AI.ResetRandomMovement(); result = true; return true;
        }

        internal void RequestAttack(int slot, Vector3 look)
        {
            var player = Player.m_localPlayer;
            // The slot must be 0 to 2, and the local player must be riding this saddle.
            if (registered && slot >= 0 && slot < 3 && player != null && player.GetDoodadController() as Sadle == Saddle) view.InvokeRPC(AttackRpc, slot, look);
        }

        private void ReceiveAttack(long sender, int slot, Vector3 look)
        {
            // Ignores requests within 0.12 s of the last attack and while the creature is
            // attacking, dodging, knocked back or staggering.
            if (!Accept(sender) || slot < 0 || slot > 2 || !Finite(look) || Time.time - lastAttack < 0.12f || Creature.InAttack() || Creature.InDodge() || Creature.IsKnockedBack() || Creature.IsStaggering()) return;
            var humanoid = Creature as Humanoid; if (humanoid == null || humanoid.GetInventory() == null) return;
            // The slot index is resolved against the owner's inventory at receive time; a slot
            // past the end of the list is ignored.
            var choices = AttackChoice.For(humanoid); if (slot >= choices.Count) return;
            var choice = choices[slot]; var cost = ControlMath.Cost(slot, Saddle.GetMaxStamina(), Saddle.GetRiderSkill());
            // Allows up to 0.01 shortfall: stamina 3.995 against a cost of 4 still passes.
            if (Saddle.GetStamina() + 0.01f < cost) return;
            // Equips the chosen item when needed; the next check stops the attack unless the equip
            // left it as the current weapon.
            if (humanoid.GetCurrentWeapon() != choice.Item && !humanoid.EquipItem(choice.Item, false)) return;
            if (humanoid.GetCurrentWeapon() != choice.Item) return;
            // Only the horizontal look turns the body, while the full vector, pitch included, sets
            // the look direction; a near-vertical look changes neither.
            var horizontal = new Vector3(look.x, 0f, look.z); if (horizontal.sqrMagnitude > 0.0001f) { horizontal.Normalize(); humanoid.SetLookDir(look.normalized); humanoid.transform.rotation = Quaternion.LookRotation(horizontal, Vector3.up); }
            if (!humanoid.StartAttack(null, choice.Secondary)) return;
            // Stamina is spent and the cooldown started only after StartAttack succeeds.
            lastAttack = Time.time; if (cost > 0f) Spend(Saddle, cost);
        }

        private static bool Finite(Vector3 value) { return ControlMath.Finite(value.x) && ControlMath.Finite(value.y) && ControlMath.Finite(value.z); }

        private void RestoreWalk()
        {
            if (changedWalk && Creature != null) Creature.SetWalk(oldWalk);
            // Resets the modes and sentMode so the next ride starts from Stop and sends at once.
            changedWalk = false; Mode = localMode = ControlMath.Stop; sentMode = -1;
        }
        private void OnDisable() { RestoreWalk(); Active.Remove(this); }
        private void OnDestroy() { RestoreWalk(); Active.Remove(this); }
        /// <summary>
        /// Clears Active after resetting, so no component stays tracked.
        /// </summary>
        internal static void RestoreAll() { foreach (var c in Active) if (c != null) c.RestoreWalk(); Active.Clear(); }
    }

    [HarmonyPatch(typeof(Sadle), "Awake")]
    internal static class RegisterControls { private static void Postfix(Sadle __instance) { MountControl.Attach(__instance); } }

    [HarmonyPatch(typeof(Sadle), "ApplyControlls")]
    internal static class HoldToMove
    {
        private static bool Prefix(Sadle __instance, Vector3 moveDir, Vector3 lookDir, bool run)
        {
            if (!Plugin.Ours(__instance)) return true;
            // The native ApplyControlls is skipped for these saddles; input goes through SendMove
            // instead.
            var c = MountControl.Attach(__instance); if (c != null) c.SendMove(moveDir, lookDir, run); return false;
        }
    }

    [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
    internal static class TrueWalkAndIdle
    {
        private static bool Prefix(Sadle __instance, ref bool __result)
        {
            if (!Plugin.Ours(__instance)) return true;
            // Native UpdateRiding runs unless OverrideIdle handled the frame.
            var c = MountControl.Attach(__instance); return c == null || !c.OverrideIdle(ref __result);
        }
    }

    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class AttackInputs
    {
        /// <summary>
        /// Runs ahead of other prefixes so they see the attack and block inputs already cleared
        /// while riding.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold)
        {
            if (__instance != Player.m_localPlayer) return;
            var saddle = __instance.GetDoodadController() as Sadle; if (!Plugin.Ours(saddle)) return;
            // Attack maps to slot 0, block to slot 1 and secondary attack to slot 2; when several
            // are pressed, the first in that order wins, and hold states never request a slot.
            var slot = attack ? 0 : block ? 1 : secondaryAttack ? 2 : -1;
            if (slot >= 0) { var c = MountControl.Attach(saddle); if (c != null) c.RequestAttack(slot, __instance.GetLookDir()); }
            // Clears every input so the rider doesn't attack or block with their own weapon.
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
        }
    }
}
