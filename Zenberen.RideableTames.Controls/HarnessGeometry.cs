/*
 * Builds a thin, flat strap mesh for a harness. ChestLoop samples an open, tilted loop of points
 * with sideways normals. AddRibbon sweeps a rectangular band along those samples and appends to
 * vertex, UV and triangle lists the caller owns. IsCompact checks that the produced vertices are
 * finite and lie within a radius of an origin.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zenberen.RideableTames.Controls
{
    internal struct HarnessSample { internal Vector3 Point; internal Vector3 Normal; internal HarnessSample(Vector3 point, Vector3 normal) { Point = point; Normal = normal; } }

    internal static class HarnessGeometry
    {
        internal const float RestHeight = 0.035f;
        internal const float Width = 0.036f;
        internal const float Thickness = 0.004f;
        internal const float ForwardTiltDegrees = 35f;

        internal static HarnessSample[] ChestLoop(int segments = 48)
        {
            // The loop leaves a gap at the top: t runs from -throat, where sin is -0.34, through
            // the full circle less 2*throat; subtracting lowered (about 0.94) puts both ends at y
            // = height.
            var throat = (float)Math.Asin(0.34f); var lowered = (float)Math.Cos(throat);
            // z is 0 at the ends and sag * (lowered + 1) = 0.020 at the bottom, where y = -1.
            var sag = 0.020f / (1f + lowered); var radiusZ = 0.0625f + sag * sag;
            var height = 0.012f;
            // 0.08726647 rad is 5 degrees, the tip about the X axis applied below.
            var angle = 0.08726647f; var cos = (float)Math.Cos(angle); var sin = (float)Math.Sin(angle);
            var result = new HarnessSample[segments + 1];
            for (var i = 0; i <= segments; i++)
            {
                var t = -throat - (float)(Math.PI * 2 - 2f * throat) * i / segments;
                var x = (float)Math.Sin(t); var y = (float)Math.Cos(t);
                var point = new Vector3(0.225f * x, height + 0.25f * (y - lowered), sag * (lowered - y));
                var sideNormal = new Vector3(x / 0.225f, 0.25f * y / radiusZ, -sag * y / radiusZ).normalized;
                // The ends are pinned at x = ±0.085 instead of the loop's own ±0.225 * 0.34 ≈
                // ±0.0765.
                if (i == 0) point = new Vector3(-0.085f, height, 0f);
                if (i == segments) point = new Vector3(0.085f, height, 0f);
                // Rotates the point and the normal 5 degrees about the X axis through (0, height,
                // 0), so the pinned ends, at z = 0, stay put.
                point = new Vector3(point.x, height + (point.y - height) * cos + point.z * sin, -(point.y - height) * sin + point.z * cos);
                sideNormal = new Vector3(sideNormal.x, sideNormal.y * cos + sideNormal.z * sin, -sideNormal.y * sin + sideNormal.z * cos);
                result[i] = new HarnessSample(point, sideNormal);
            }
            return result;
        }

        internal static void AddRibbon(HarnessSample[] points, List<Vector3> vertices, List<Vector2> uv, List<int> triangles)
        {
            // Cumulative arc length gives each sample's 0..1 position along the strap for U.
            var start = vertices.Count; var length = 0f; var cumulative = new float[points.Length];
            for (var i = 1; i < points.Length; i++) { length += Vector3.Distance(points[i - 1].Point, points[i].Point); cumulative[i] = length; }
            var previousTwist = Vector3.zero;
            for (var i = 0; i < points.Length; i++)
            {
                // Central-difference tangent, one-sided at the two ends.
                var tangent = points[Math.Min(i + 1, points.Length - 1)].Point - points[Math.Max(i - 1, 0)].Point;
                var side = points[i].Normal.normalized;
                // Twist is the width direction, perpendicular to the path and the normal; the
                // fallbacks cover a normal parallel to the tangent, and the flip keeps
                // neighbouring twists on one side so the band doesn't turn inside out.
                var twist = Vector3.Cross(tangent, side).normalized;
                if (twist.sqrMagnitude < 0.01f) twist = Vector3.Cross(side, Vector3.forward).normalized;
                if (twist.sqrMagnitude < 0.01f) twist = Vector3.right;
                if (previousTwist.sqrMagnitude > 0f && Vector3.Dot(previousTwist, twist) < 0f) twist *= -1f;
                previousTwist = twist;
                var v = length > 0.001f ? cumulative[i] / length : 0f;
                // Four corners per sample, (-w,+t), (+w,+t), (+w,-t), (-w,-t), form a rectangular
                // cross-section; U runs along the strap with a one-texel inset on a 1024 texture,
                // and V picks a row 126 texels apart by side.
                for (var p = 0; p < 4; p++)
                {
                    var lateral = p == 0 || p == 3 ? -1f : 1f; var normalSign = p < 2 ? 1f : -1f;
                    vertices.Add(points[i].Point + twist * (Width * 0.5f * lateral) + side * (Thickness * 0.5f * normalSign));
                    uv.Add(new Vector2(1f / 1024f + v * (1f - 2f / 1024f), 385f / 1024f + (lateral < 0f ? 0f : 126f / 1024f)));
                }
                if (i == 0) continue;
                for (var p = 0; p < 4; p++)
                {
                    // Links each edge of the previous ring to the same edge of this ring; (p+1)%4
                    // wraps the fourth side back to corner 0.
                    var a = start + (i - 1) * 4 + p; var b = start + (i - 1) * 4 + (p + 1) % 4;
                    var c = b + 4;
                    var d = a + 4;
                    Quad(triangles, a, b, c, d);
                }
            }
            // End caps close the first ring, with reversed winding, and the last ring.
            Quad(triangles, start + 3, start + 2, start + 1, start);
            var end = start + (points.Length - 1) * 4;
            Quad(triangles, end, end + 1, end + 2, end + 3);
        }

        /// <summary>
        /// Returns false at the first non-finite or out-of-radius vertex; an empty list counts as
        /// compact.
        /// </summary>
        internal static bool IsCompact(IList<Vector3> vertices, Vector3 origin, float radius)
        {
            foreach (var v in vertices)
            {
                if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) || float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z)) return false;
                if ((v - origin).sqrMagnitude > radius * radius) return false;
            }
            return true;
        }

        /// <summary>
        /// Two triangles, a-b-c and a-c-d; the corner order sets which way the face points.
        /// </summary>
        private static void Quad(List<int> t, int a, int b, int c, int d) { t.Add(a); t.Add(b); t.Add(c); t.Add(a); t.Add(c); t.Add(d); }
    }
}
