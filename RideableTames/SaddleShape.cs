using System;
using System.Collections.Generic;
using UnityEngine;

namespace RideableTames
{
    /// <summary>The shape of one animal: where its seat is, how the saddle fits the body,
    /// and how high the rider sits above the back.</summary>
    internal sealed class SaddleFit
    {
        /// <summary>Half width and half height of the back's elliptic cross section, and
        /// the height of its top.</summary>
        public float BackA, BackB, Lift;

        /// <summary>Extra height of the back, sampled every 0.05 m from z = -0.3 and
        /// interpolated linearly.</summary>
        public float[] BackLine;

        /// <summary>Half length of the bearing blanket.</summary>
        public float BlanketHalfLength;

        /// <summary>How far the blanket reaches down the sides.</summary>
        public float BlanketDrape;

        /// <summary>Half length and side reach of the seat panel.</summary>
        public float SeatHalfLength, SeatDrape;

        /// <summary>Position along the body, half width, half height and centre height of
        /// the girth's cross section, all in meters.</summary>
        public float GirthZ, GirthA, GirthB, GirthCenterY;

        /// <summary>Extra back height at the given point along the length of the animal.</summary>
        public float BackLineAt(float z)
        {
            // Index of the sample at z; for example, z = 0 gives index 6, which is the seventh
            // entry.
            float index = (z + 0.3f) / 0.05f;
            int last = BackLine.Length - 1;
            // Outside the sampled range the end values are held, so a long saddle on a short back
            // line stays level.
            if (index <= 0f)
            {
                return BackLine[0];
            }
            if (index >= last)
            {
                return BackLine[last];
            }
            int low = (int)index;
            return Mathf.Lerp(BackLine[low], BackLine[low + 1], index - low);
        }
    }

    /// <summary>Vertex, normal, uv and index lists of a generated mesh.</summary>
    internal sealed class MeshData
    {
        public readonly List<Vector3> Vertices = new List<Vector3>();
        public readonly List<Vector3> Normals = new List<Vector3>();
        public readonly List<Vector2> Uv = new List<Vector2>();
        public readonly List<int> Triangles = new List<int>();

        /// <summary>Adds a grid from position(i, k) and uv(i, k). The winding is chosen so
        /// that the face at the grid's middle points along outward.</summary>
        public void AddGrid(int nu, int nv, Func<int, int, Vector3> position, Func<int, int, Vector2> uv, Vector3 outward)
        {
            int first = Vertices.Count;
            for (int k = 0; k <= nv; k++)
            {
                for (int i = 0; i <= nu; i++)
                {
                    Vertices.Add(position(i, k));
                    Uv.Add(uv(i, k));
                    Normals.Add(Vector3.zero);
                }
            }
            // The winding is tested at the grid's middle cell, so nu and nv must be at least 1 or
            // the neighbouring vertices would not exist.
            int i0 = nu / 2, k0 = nv / 2;
            Vector3 p0 = Vertices[first + k0 * (nu + 1) + i0];
            Vector3 dk = Vertices[first + (k0 + 1) * (nu + 1) + i0];
            Vector3 di = Vertices[first + k0 * (nu + 1) + i0 + 1];
            // If the cross product faces against outward, every triangle of the grid is flipped.
            bool invert = Vector3.Dot(Vector3.Cross(dk - p0, di - p0), outward) < 0f;
            for (int k = 0; k < nv; k++)
            {
                for (int i = 0; i < nu; i++)
                {
                    int a = first + k * (nu + 1) + i;
                    int b = a + 1;
                    int c = a + nu + 1;
                    int d = c + 1;
                    AddTriangle(a, c, b, invert);
                    AddTriangle(b, c, d, invert);
                }
            }
            // The normals are normalized once all triangles are added, which gives each vertex an
            // area-weighted average; normals are not shared between grids, so edges stay sharp.
            for (int v = first; v < Vertices.Count; v++)
            {
                Normals[v] = Normals[v].normalized;
            }
        }

        /// <summary>Triangle normals are accumulated, the caller normalizes afterwards.</summary>
        private void AddTriangle(int a, int b, int c, bool flip)
        {
            if (flip)
            {
                int t = b;
                b = c;
                c = t;
            }
            Triangles.Add(a);
            Triangles.Add(b);
            Triangles.Add(c);
            // The cross product is left unnormalized, so larger triangles weigh more in the sum.
            Vector3 n = Vector3.Cross(Vertices[b] - Vertices[a], Vertices[c] - Vertices[a]);
            Normals[a] += n;
            Normals[b] += n;
            Normals[c] += n;
        }
    }

    /// <summary>Builds the shell, the strap and the girth of an animal's saddle.</summary>
    internal static class SaddleShape
    {
        /// <summary>Gaps and thicknesses of the blanket and the seat panel, in meters.</summary>
        private const float Gap = 0.008f, BlanketThickness = 0.012f, SeatGap = 0.002f, SeatThickness = 0.028f;

        /// <summary>Cantle and pommel rise above the seat surface at the center.</summary>
        private const float CantleRise = 0.075f, PommelRise = 0.05f;

        /// <summary>Girth: 45 mm wide, 8 mm thick, 6 mm outside the body.</summary>
        private const float GirthWidth = 0.045f, GirthThickness = 0.008f;
        private const float GirthGap = 0.006f;

        /// <summary>Height of the seat surface in the animal's frame.</summary>
        public static float SeatHeight(SaddleFit fit) =>
            fit.Lift + Gap + BlanketThickness + SeatGap + SeatThickness;

        /// <summary>Texture regions of the cloth, the leather, the strap and the dark leather.</summary>
        private static readonly Rect Cloth = new Rect(0.5f, 0.5f, 0.5f, 0.5f);
        private static readonly Rect Leather = new Rect(0f, 0.5f, 0.5f, 0.5f);
        private static readonly Rect Strap = new Rect(0f, 0.375f, 1f, 0.125f);
        private static readonly Rect Dark = new Rect(0f, 0.25f, 1f, 0.125f);

        public static MeshData Build(SaddleFit fit, bool withGirth)
        {
            MeshData data = new MeshData();
            // The side angles are taken from how far each layer reaches down; a larger drape gives
            // a wider angle.
            float phiA = PhiForDepth(fit, fit.BlanketDrape);
            float phiS = PhiForDepth(fit, fit.SeatDrape);

            Shell(data, fit, 14, 10, phiA, fit.BlanketHalfLength,
                delegate { return Gap; },
                delegate { return Gap + BlanketThickness; }, Cloth, Cloth, Cloth);

            // The seat panel sits right on top of the blanket, 0.002 m above it.
            const float seatBase = Gap + BlanketThickness + SeatGap;
            Shell(data, fit, 10, 12, phiS, fit.SeatHalfLength,
                delegate { return seatBase; },
                delegate(float u, float w) { return seatBase + SeatThickness + SeatBump(u, w); },
                Leather, Dark, Leather);

            if (withGirth)
            {
                Girth(data, fit, phiA);
            }
            return data;
        }

        /// <summary>A point on the elliptic back at angle phi and position z, raised by h
        /// along the surface normal; +y is up.</summary>
        private static Vector3 Surface(SaddleFit fit, float phi, float z, float h)
        {
            float s = Mathf.Sin(phi), c = Mathf.Cos(phi);
            Vector3 normal = new Vector3(fit.BackB * s, fit.BackA * c, 0f).normalized;
            // At phi = 0 this gives Lift plus the back line: the ellipse top is placed at Lift,
            // and the back line raises it further along z.
            float top = fit.Lift - fit.BackB + fit.BackB * c + fit.BackLineAt(z);
            return new Vector3(fit.BackA * s, top, z) + normal * h;
        }

        /// <summary>phi from which the shell is depth under the sloping surface.</summary>
        private static float PhiForDepth(SaddleFit fit, float depth) =>
            Mathf.Acos(Mathf.Clamp((fit.BackB - depth) / fit.BackB, -1f, 1f));

        /// <summary>The cantle rises at the rear end (u negative), the pommel at the front;
        /// both fade toward the sides.</summary>
        private static float SeatBump(float u, float w)
        {
            // The cantle starts at u = -0.35 and reaches full height at the rear end; for example,
            // u = -1 gives 1 and a rise of 0.075 m.
            float cantle = Mathf.Clamp01((-u - 0.35f) / 0.65f);
            float pommel = Mathf.Clamp01((u - 0.5f) / 0.5f);
            // The squared cosine is 1 at the middle (w = 0) and 0 at the side edges (w = ±1), so
            // the bumps fade before the side walls.
            float edge = Mathf.Cos(w * Mathf.PI * 0.5f);
            edge *= edge;
            return (CantleRise * cantle * cantle + PommelRise * pommel * pommel) * edge;
        }

        /// <summary>Top and bottom surfaces, and the end and side walls between them.</summary>
        private static void Shell(MeshData mesh, SaddleFit fit, int nPhi, int nZ, float maxPhi, float halfLength,
                                  Func<float, float, float> inner, Func<float, float, float> outer,
                                  Rect top, Rect bottom, Rect edge)
        {
            Func<int, float> w = delegate(int i) { return (float)i / nPhi * 2f - 1f; };
            Func<int, float> u = delegate(int j) { return (float)j / nZ * 2f - 1f; };
            Func<float, float, float, Vector3> at = delegate(float uu, float ww, float h)
                { return Surface(fit, ww * maxPhi, uu * halfLength, h); };
            mesh.AddGrid(nPhi, nZ, delegate(int i, int j) { return at(u(j), w(i), outer(u(j), w(i))); },
                delegate(int i, int j) { return Map(top, (float)i / nPhi, (float)j / nZ); }, Vector3.up);
            mesh.AddGrid(nPhi, nZ, delegate(int i, int j) { return at(u(j), w(i), inner(u(j), w(i))); },
                delegate(int i, int j) { return Map(bottom, (float)i / nPhi, (float)j / nZ); }, Vector3.down);

            // Each pass closes one end at u = ±1 and one side at w = ±1; the end and the side that
            // share a pass use the same sign.
            int[] ends = new int[] { -1, 1 };
            for (int e = 0; e < ends.Length; e++)
            {
                int side = ends[e];
                {
                    float uu = side;
                    mesh.AddGrid(nPhi, 1, delegate(int i, int k) { return at(uu, w(i), k == 0 ? inner(uu, w(i)) : outer(uu, w(i))); },
                        delegate(int i, int k) { return Map(edge, (float)i / nPhi, side > 0 ? 0.99f - k * 0.02f : 0.01f + k * 0.02f); },
                        new Vector3(0f, 0f, side));
                    float ww = side;
                    float acrossA = ww * maxPhi;
                    float cs = Mathf.Cos(acrossA);
                    float sn = Mathf.Sin(Mathf.Abs(acrossA));
                    // A rough outward direction for the side wall, used only for its sign in the
                    // winding test.
                    Vector3 outward = new Vector3(side * fit.BackA * cs, -fit.BackB * sn, 0f);
                    mesh.AddGrid(1, nZ, delegate(int k, int j) { return at(u(j), ww, k == 0 ? inner(u(j), ww) : outer(u(j), ww)); },
                        delegate(int k, int j) { return Map(edge, side > 0 ? 0.99f - k * 0.02f : 0.01f + k * 0.02f, (float)j / nZ); },
                        outward);
                }
            }
        }

        /// <summary>A band around the body below the blanket: outer and inner faces and
        /// both edges.</summary>
        private static void Girth(MeshData mesh, SaddleFit fit, float blanketPhi)
        {
            const int seg = 36;
            float A = fit.GirthA + GirthGap, B = fit.GirthB + GirthGap;
            // The girth starts 0.02 m above the blanket's lower edge at GirthZ, so the strap ends
            // are hidden under the blanket.
            float bottom = Surface(fit, blanketPhi, fit.GirthZ, Gap).y + 0.02f;
            float start = Mathf.Acos(Mathf.Clamp((bottom - fit.GirthCenterY) / B, -1f, 1f));
            // The band goes from start through the bottom (psi = π) and ends at the mirrored angle
            // on the other side.
            float end = 2f * Mathf.PI - start;
            Func<int, float> psi = delegate(int i) { return Mathf.Lerp(start, end, (float)i / seg); };
            Func<float, float, float, Vector3> at = delegate(float angle, float z, float h)
            {
                float s = Mathf.Sin(angle);
                float c = Mathf.Cos(angle);
                Vector3 normal = new Vector3(B * s, A * c, 0f).normalized;
                return new Vector3(A * s, fit.GirthCenterY + B * c, z) + normal * h;
            };
            float z0 = fit.GirthZ - GirthWidth * 0.5f;
            float z1 = fit.GirthZ + GirthWidth * 0.5f;
            mesh.AddGrid(seg, 1, delegate(int i, int k) { return at(psi(i), k == 0 ? z0 : z1, GirthThickness); },
                delegate(int i, int k) { return Map(Strap, (float)i / seg, k); }, Vector3.down);
            mesh.AddGrid(seg, 1, delegate(int i, int k) { return at(psi(i), k == 0 ? z0 : z1, 0f); },
                delegate(int i, int k) { return Map(Dark, (float)i / seg, k); }, Vector3.up);
            int[] ends = new int[] { -1, 1 };
            for (int e = 0; e < ends.Length; e++)
            {
                int side = ends[e];
                float z = side > 0 ? z1 : z0;
                mesh.AddGrid(seg, 1, delegate(int i, int k) { return at(psi(i), z, k * GirthThickness); },
                    delegate(int i, int k) { return Map(Dark, (float)i / seg, 0.5f); },
                    new Vector3(0f, 0f, side));
            }
        }

        private static Vector2 Map(Rect area, float u, float v)
        {
            return new Vector2(
                area.xMin + 0.0009765625f + Mathf.Clamp01(u) * (area.width - 0.001953125f),
                area.yMin + 0.0009765625f + Mathf.Clamp01(v) * (area.height - 0.001953125f));
        }
    }
}
