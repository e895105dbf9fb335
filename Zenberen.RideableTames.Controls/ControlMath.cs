/*
 * Holds the pure rules that mount control shares: choosing a gait from input, checking who sent a
 * control message, and working out an attack slot's stamina cost.
 */
using System;

namespace Zenberen.RideableTames.Controls
{
    internal static class ControlMath
    {
        internal const int Stop = 0; internal const int Walk = 1; internal const int Jog = 2; internal const int Run = 3;
        internal static int Mode(float ahead, float stickMagnitude, bool analog, bool sprint, int previous, float threshold)
        {
            if (!Finite(ahead) || !Finite(stickMagnitude) || ahead <= 0.05f) return Stop;
            if (sprint) return Run; if (!analog) return Walk;
            // Hysteresis: once in Walk, the stick must pass threshold + 0.06 (capped at 0.98) to
            // reach Jog, so threshold 0.5 needs 0.56, and jitter near the cut doesn't flip the
            // gait.
            var cut = previous == Walk ? Math.Min(0.98f, threshold + 0.06f) : threshold;
            return stickMagnitude <= cut ? Walk : Jog;
        }
        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        internal static bool SenderAllowed(long sender, long rider, bool owner, bool validUser) { return owner && validUser && rider != 0 && sender == rider; }
        /// <summary>
        /// Max 100, slot 1, skill 1 gives 100 * 0.08 * 0.5 = 4; skill is clamped to 0..1.
        /// </summary>
        internal static float Cost(int slot, float maximum, float skill)
        { return Math.Max(0f, maximum) * (slot == 0 ? 0.04f : 0.08f) * (1f - 0.5f * Math.Max(0f, Math.Min(1f, skill))); }
    }
}
