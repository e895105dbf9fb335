/*
 * Places a collar on a creature's neck bone. BaseRotation tilts an original rotation 30 degrees
 * about its local X axis. LocalOffset returns, in neck-local space, a point 0.10 units from the
 * neck toward its Head child, scaled by the root's X scale.
 */
using System;
using UnityEngine;

namespace Zenberen.RideableTames.Controls
{
    internal static class CollarPlacement
    {
        internal const float ForwardDistance = 0.10f;
        internal const float BaseForwardTiltDegrees = 30f;

        internal static Quaternion BaseRotation(Quaternion original)
        {
            return (original * Quaternion.AngleAxis(-BaseForwardTiltDegrees, Vector3.right)).normalized;
        }

        internal static Vector3 LocalOffset(Transform neck, Transform root, Quaternion gripRotation)
        {
            var head = neck.Find("Head");
            var forward = head == null ? neck.rotation * gripRotation * Vector3.forward : head.position - neck.position;
            // Falls back to the grip's forward direction when Head sits on the neck position and
            // the direction would normalise to nothing.
            if (forward.sqrMagnitude < 0.000001f)
                forward = neck.rotation * gripRotation * Vector3.forward;
            var scale = Math.Max(0.000001f, Math.Abs(root.lossyScale.x));
            var world = neck.position + forward.normalized * (ForwardDistance * scale);
            return neck.InverseTransformPoint(world);
        }
    }
}
