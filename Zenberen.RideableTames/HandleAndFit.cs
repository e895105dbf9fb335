/*
 * Builds and animates a small procedural carrying handle on a tame's saddle, and works out where
 * the rider's seat and that handle sit on the creature. HandleGeometry describes the handle's
 * eight parts and generates rounded-box meshes. HandleVisuals turns those into cached meshes,
 * generated textures and materials under a child of the saddle. HandleGrip then reads that child
 * hierarchy and either bends the bar and straps toward the rider's two hands or puts them back in
 * their built pose. MountFit picks seat and grip bones per creature kind, smooths the creature's
 * turning once per frame, and places the seat and handle transforms from that.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Zenberen.RideableTames
{
    /// <summary>
    /// One box of the handle. Size is its full extent and Position its centre relative to the
    /// handle's parts transform. Radius is the edge rounding passed to RoundedBox, and Material
    /// indexes the replacement array built by HandleVisuals.
    /// </summary>
    internal struct HandlePart
    {
        internal string Name;
        internal Vector3 Size;
        internal Vector3 Position;
        internal float Radius;
        internal HandleMaterial Material;

        internal HandlePart(string name, Vector3 size, float radius, Vector3 position, HandleMaterial material)
        {
            Name = name;
            Size = size;
            Radius = radius;
            Position = position;
            Material = material;
        }
    }

    /// <summary>
    /// Parallel lists for one mesh: Vertices, Normals and UV share an index, and Triangles holds
    /// indices into them in groups of three.
    /// </summary>
    internal sealed class MeshData
    {
        internal readonly List<Vector3> Vertices = new List<Vector3>();
        internal readonly List<Vector3> Normals = new List<Vector3>();
        internal readonly List<Vector2> UV = new List<Vector2>();
        internal readonly List<int> Triangles = new List<int>();
    }

    internal static class HandleGeometry
    {
        /// <summary>
        /// Height is clamped to 0.06–0.4 and sets both the strap length and the grip's raise. Each
        /// strap's centre is at half height plus 0.012, so its lower end sits at y 0.012 and its
        /// upper end meets the grip centre at height + 0.012. For height 0.25 the straps span 0.012
        /// to 0.262 and the grip sits at 0.262.
        /// </summary>
        internal static HandlePart[] Parts(float height)
        {
            height = RidingMath.Clamp(height, 0.06f, 0.4f);
            return new HandlePart[]
            {
                new HandlePart("pad", new Vector3(0.17f, 0.025f, 0.11f), 0.011f, new Vector3(0f, 0.0125f, 0f), HandleMaterial.Dark),
                new HandlePart("strapL", new Vector3(0.03f, height, 0.026f), 0.008f, new Vector3(-0.085f, height * 0.5f + 0.012f, 0f), HandleMaterial.Leather),
                new HandlePart("rivetL", new Vector3(0.018f, 0.018f, 0.03f), 0.008f, new Vector3(-0.085f, 0.04f, 0f), HandleMaterial.Brass),
                new HandlePart("strapR", new Vector3(0.03f, height, 0.026f), 0.008f, new Vector3(0.085f, height * 0.5f + 0.012f, 0f), HandleMaterial.Leather),
                new HandlePart("rivetR", new Vector3(0.018f, 0.018f, 0.03f), 0.008f, new Vector3(0.085f, 0.04f, 0f), HandleMaterial.Brass),
                new HandlePart("grip", new Vector3(0.23f, 0.036f, 0.04f), 0.016f, new Vector3(0f, height + 0.012f, 0f), HandleMaterial.Leather),
                new HandlePart("capL", new Vector3(0.016f, 0.04f, 0.044f), 0.007f, new Vector3(-0.112f, height + 0.012f, 0f), HandleMaterial.Brass),
                new HandlePart("capR", new Vector3(0.016f, 0.04f, 0.044f), 0.007f, new Vector3(0.112f, height + 0.012f, 0f), HandleMaterial.Brass)
            };
        }

        /// <summary>
        /// Builds each of the six faces as a (segments+1)² vertex grid over the flat face, then
        /// pulls every grid point onto a core box shrunk by radius plus a shell of that radius, so
        /// face middles stay flat while edges and corners round off. Faces share no vertices,
        /// giving 6·(segments+1)² vertices and 12·segments² triangles; the default 6 gives 294
        /// vertices and 432 triangles.
        /// </summary>
        internal static MeshData RoundedBox(Vector3 size, float radius, int segments = 6)
        {
            // Zero or negative segments would divide by zero in the grid coordinates below, so
            // they are rejected.
            if (segments < 1)
            {
                throw new ArgumentOutOfRangeException("segments");
            }
            Vector3 half = size * 0.5f;
            // Radius is capped at 95% of the smallest half extent so the core box never shrinks to
            // zero or below. For the pad (0.17, 0.025, 0.11) the cap is 0.0125 × 0.95 ≈ 0.0119, so
            // its 0.011 passes unchanged.
            radius = RidingMath.Clamp(radius, 0f, Math.Min(half.x, Math.Min(half.y, half.z)) * 0.95f);
            // Half extents of the core box; a rounded shell of thickness radius around it
            // reproduces the full size.
            Vector3 inner = half - Vector3.one * radius;
            MeshData data = new MeshData();
            Vector3[] directions = new Vector3[]
            {
                Vector3.right,
                Vector3.left,
                Vector3.up,
                Vector3.down,
                Vector3.forward,
                Vector3.back
            };
            foreach (Vector3 direction in directions)
            {
                // Any axis not parallel to the face direction works as a tangent: the side faces
                // use up, the top and bottom use right, and the binormal completes the face's
                // in-plane axes.
                Vector3 tangent = Math.Abs(direction.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 binormal = Vector3.Cross(direction, tangent);
                int faceStart = data.Vertices.Count;
                for (int row = 0; row <= segments; row++)
                {
                    for (int column = 0; column <= segments; column++)
                    {
                        // Grid coordinates run from -1 to 1 across the face, so raw below lands on
                        // the box's outer surface.
                        float tangentCoordinate = ((float)column / segments) * 2f - 1f;
                        float binormalCoordinate = ((float)row / segments) * 2f - 1f;
                        Vector3 raw = Vector3.Scale(direction + tangent * tangentCoordinate + binormal * binormalCoordinate, half);
                        // Clamping raw into the core box finds the nearest core point. On a face's
                        // flat middle only the face axis is clamped, while near an edge or corner
                        // two or three axes are, so the offset points diagonally and rounds the
                        // shape.
                        Vector3 coreRaw = new Vector3(
                            RidingMath.Clamp(raw.x, -inner.x, inner.x),
                            RidingMath.Clamp(raw.y, -inner.y, inner.y),
                            RidingMath.Clamp(raw.z, -inner.z, inner.z));
                        Vector3 outward = raw - coreRaw;
                        // When radius is zero the offset vanishes, so the face direction is used
                        // as the normal instead of normalizing a zero vector.
                        Vector3 normal = outward.sqrMagnitude > 1e-10f ? outward.normalized : direction;
                        data.Vertices.Add(coreRaw + normal * radius);
                        data.Normals.Add(normal.normalized);
                        // UVs map each face's grid to the full 0–1 square, so every face shows the
                        // whole texture.
                        data.UV.Add(new Vector2((tangentCoordinate + 1f) * 0.5f, (binormalCoordinate + 1f) * 0.5f));
                    }
                }
                for (int row = 0; row < segments; row++)
                {
                    for (int column = 0; column < segments; column++)
                    {
                        // Corners of one grid cell, with rows of segments + 1 vertices: second is
                        // next along the row, fourth is directly above first in the next row, and
                        // third is diagonal to first.
                        int first = faceStart + row * (segments + 1) + column;
                        int second = first + 1;
                        int third = first + segments + 2;
                        int fourth = first + segments + 1;
                        AddTriangle(data, first, second, third);
                        AddTriangle(data, first, third, fourth);
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Orders the three indices so the triangle's cross-product normal agrees with the summed
        /// vertex normals, swapping the last two when they disagree. This keeps winding consistent
        /// whichever way each face's tangent and binormal turn. A triangle whose cross product is
        /// zero scores 0 and is kept as given.
        /// </summary>
        private static void AddTriangle(MeshData data, int a, int b, int c)
        {
            Vector3 faceNormal = Vector3.Cross(data.Vertices[b] - data.Vertices[a], data.Vertices[c] - data.Vertices[a]);
            if (Vector3.Dot(faceNormal, data.Normals[a] + data.Normals[b] + data.Normals[c]) < 0f)
            {
                int swap = b;
                b = c;
                c = swap;
            }
            data.Triangles.Add(a);
            data.Triangles.Add(b);
            data.Triangles.Add(c);
        }

        /// <summary>
        /// Returns the highest y at which any triangle covers the point x = 0 at the given z, using
        /// barycentric weights in the XZ plane; the -c.x terms are x - c.x with x fixed at 0.
        /// Returns 0 when no triangle covers the point, and reads only whole triples of indices.
        /// </summary>
        internal static float SurfaceHeight(Vector3[] vertices, int[] triangles, float z)
        {
            float best = float.NegativeInfinity;
            for (int index = 0; index + 2 < triangles.Length; index += 3)
            {
                Vector3 a = vertices[triangles[index]];
                Vector3 b = vertices[triangles[index + 1]];
                Vector3 c = vertices[triangles[index + 2]];
                float denominator = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                // Triangles seen edge-on from above have no XZ area and cannot be interpolated, so
                // they are skipped.
                if (Math.Abs(denominator) < 1e-9f)
                {
                    continue;
                }
                float wa = ((b.z - c.z) * -c.x + (c.x - b.x) * (z - c.z)) / denominator;
                float wb = ((c.z - a.z) * -c.x + (a.x - c.x) * (z - c.z)) / denominator;
                float wc = 1f - wa - wb;
                // The small negative tolerance lets points lying on shared edges count despite
                // rounding, so a seam between two triangles does not leave a gap.
                if (wa >= -0.0001f && wb >= -0.0001f && wc >= -0.0001f)
                {
                    best = Math.Max(best, wa * a.y + wb * b.y + wc * c.y);
                }
            }
            return float.IsNegativeInfinity(best) ? 0f : best;
        }
    }

    /// <summary>
    /// Drives the built handle toward the rider's hands. The constructor caches each moving
    /// transform and its built local pose, Follow rewrites those poses in world space, and Rest
    /// restores the cached values. It expects the child names that HandleVisuals.Build creates.
    /// </summary>
    internal sealed class HandleGrip
    {
        private readonly Transform parts;
        private readonly Transform bar;
        private readonly Transform grip;
        private readonly Transform capL;
        private readonly Transform capR;
        private readonly Transform strapL;
        private readonly Transform strapR;
        private readonly Vector3 barPos;
        private readonly Vector3 gripScale;
        private readonly Vector3 capLPos;
        private readonly Vector3 capRPos;
        private readonly Vector3 strapLPos;
        private readonly Vector3 strapRPos;
        private readonly Vector3 strapScale;
        private readonly Quaternion barRot;
        private readonly Quaternion strapRot;
        /// <summary>
        /// Built strap length, clamped the same way as HandleGeometry.Parts. It is used to turn a
        /// wanted strap length into a scale factor.
        /// </summary>
        private readonly float strapRest;

        internal HandleGrip(Transform root, float height)
        {
            parts = root.Find("parts");
            bar = parts.Find("bar");
            grip = bar.Find("grip");
            capL = bar.Find("capL");
            capR = bar.Find("capR");
            strapL = parts.Find("strapL");
            strapR = parts.Find("strapR");
            barPos = bar.localPosition;
            barRot = bar.localRotation;
            gripScale = grip.localScale;
            capLPos = capL.localPosition;
            capRPos = capR.localPosition;
            strapLPos = strapL.localPosition;
            strapRPos = strapR.localPosition;
            // Build gives both straps the same local rotation, so the left strap's cached value
            // serves for both.
            strapRot = strapL.localRotation;
            strapScale = strapL.localScale;
            strapRest = RidingMath.Clamp(height, 0.06f, 0.4f);
        }

        /// <summary>
        /// True after a successful Follow and until Rest. Rest does nothing while this is false, so
        /// the restore runs once per hold.
        /// </summary>
        internal bool Held { get; private set; }

        /// <summary>
        /// Reads the rider's hand bones from VisEquipment. A missing rider, component or hand puts
        /// the handle back at rest and returns false.
        /// </summary>
        internal bool Follow(Player rider)
        {
            VisEquipment equipment = rider == null ? null : rider.GetComponent<VisEquipment>();
            if (equipment == null || equipment.m_leftHand == null || equipment.m_rightHand == null)
            {
                Rest();
                return false;
            }
            return Follow(equipment.m_leftHand.position, equipment.m_rightHand.position);
        }

        /// <summary>
        /// Places the bar between two world hand positions and stretches grip, caps and straps to
        /// match, resting and returning false whenever no pose can be built. Distances are checked
        /// in world units, while lengths written to transforms are divided by scale, the handle's
        /// world x scale.
        /// </summary>
        internal bool Follow(Vector3 left, Vector3 right)
        {
            float scale = Math.Abs(parts.lossyScale.x);
            if (scale < 1e-4f)
            {
                Rest();
                return false;
            }
            Vector3 centre = (left + right) * 0.5f;
            float span = Vector3.Distance(left, right);
            // World point at the straps' lower ends, used as the anchor the bar rises from.
            Vector3 origin = parts.TransformPoint(new Vector3(0f, 0.012f, 0f));
            // Hands more than 0.9 apart, or with their midpoint more than 1.0 from the anchor, are
            // treated as not holding the handle.
            if (span > 0.9f || Vector3.Distance(centre, origin) > 1.0f)
            {
                Rest();
                return false;
            }
            // Hands closer than 0.02 give no usable direction, so the handle's own right axis
            // stands in.
            Vector3 along = span <= 0.02f ? parts.right : (right - left) / span;
            Vector3 up = centre - origin;
            up = up.sqrMagnitude <= 1e-4f ? parts.up : up.normalized;
            // outward is perpendicular to both the hand line and the rise from the anchor. If
            // those two are parallel the handle's up axis is tried, and if that is parallel too no
            // valid pose exists.
            Vector3 outward = Vector3.Cross(along, up);
            if (outward.sqrMagnitude < 1e-4f)
            {
                outward = Vector3.Cross(along, parts.up);
            }
            if (outward.sqrMagnitude < 1e-4f)
            {
                Rest();
                return false;
            }
            outward.Normalize();
            // Recomputing up from outward and along makes the three axes orthonormal.
            // LookRotation(outward, up) then gives the bar a right axis of up × outward, which
            // equals along, so the bar's length runs from the left hand to the right hand.
            up = Vector3.Cross(outward, along);
            bar.SetPositionAndRotation(centre, Quaternion.LookRotation(outward, up));
            // Bar length in local units is the hand span plus 0.09, at least the built grip length
            // 0.23 and at most 0.99 in world units. At scale 1 with span 0.5 it is 0.59, so the
            // grip's x scale grows by 0.59 / 0.23 ≈ 2.57 and the caps move to ±0.292.
            float barLength = RidingMath.Clamp(span + 0.09f, 0.23f * scale, 0.99f) / scale;
            grip.localScale = new Vector3(gripScale.x * barLength / 0.23f, gripScale.y, gripScale.z);
            // Caps sit 0.003 inside each end, matching the built caps at ±0.112 against the 0.23
            // grip.
            capL.localPosition = new Vector3(-(barLength * 0.5f - 0.003f), 0f, 0f);
            capR.localPosition = new Vector3(barLength * 0.5f - 0.003f, 0f, 0f);
            // Where the straps meet the bar: half the local span less 0.06, kept within
            // 0.04–0.085. A span of 0.2 gives 0.04, and any span of 0.29 or more gives 0.085, the
            // straps' built spacing.
            float inset = RidingMath.Clamp(span / scale * 0.5f - 0.06f, 0.04f, 0.085f);
            Strap(strapL, parts.TransformPoint(new Vector3(-0.085f, 0.012f, 0f)), bar.TransformPoint(new Vector3(-inset, 0f, 0f)), scale);
            Strap(strapR, parts.TransformPoint(new Vector3(0.085f, 0.012f, 0f)), bar.TransformPoint(new Vector3(inset, 0f, 0f)), scale);
            Held = true;
            return true;
        }

        /// <summary>
        /// Centres the strap between its base and bar point, turns it so its local y runs along the
        /// gap, and scales y so the built length strapRest covers the distance. With strapRest
        /// 0.25, scale 1 and a 0.4 gap, the y scale becomes 1.6 times the built value. Gaps under
        /// 0.005 leave the strap unchanged, avoiding a zero-length axis.
        /// </summary>
        private void Strap(Transform strap, Vector3 from, Vector3 to, float scale)
        {
            Vector3 delta = to - from;
            float length = delta.magnitude;
            if (length < 0.005f)
            {
                return;
            }
            Vector3 axis = delta / length;
            // The strap's face stays toward the handle's forward axis, or toward its right axis
            // when forward lies along the strap.
            Vector3 normal = Vector3.ProjectOnPlane(parts.forward, axis);
            if (normal.sqrMagnitude < 1e-4f)
            {
                normal = Vector3.ProjectOnPlane(parts.right, axis);
            }
            strap.SetPositionAndRotation((from + to) * 0.5f, Quaternion.LookRotation(normal.normalized, axis));
            strap.localScale = new Vector3(strapScale.x, strapScale.y * length / scale / strapRest, strapScale.z);
        }

        /// <summary>
        /// Puts every moved transform back to its cached built local pose.
        /// </summary>
        internal void Rest()
        {
            if (!Held)
            {
                return;
            }
            Held = false;
            bar.localPosition = barPos;
            bar.localRotation = barRot;
            grip.localScale = gripScale;
            capL.localPosition = capLPos;
            capR.localPosition = capRPos;
            strapL.localPosition = strapLPos;
            strapR.localPosition = strapRPos;
            strapL.localRotation = strapRot;
            strapR.localRotation = strapRot;
            strapL.localScale = strapScale;
            strapR.localScale = strapScale;
        }
    }

    /// <summary>
    /// Creates the handle's GameObjects under a saddle and shares meshes and materials across all
    /// handles through two static caches. Repeated builds therefore add no new assets for
    /// dimensions and source materials already seen.
    /// </summary>
    internal static class HandleVisuals
    {
        private const string RootName = "zenberen_packbeasts_handle";
        private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        private static readonly Dictionary<Material, Material[]> materials = new Dictionary<Material, Material[]>();

        /// <summary>
        /// Looks up the saddle component on the given transform and passes it to MountedRig.Ensure
        /// only when Runtime.IsOurs accepts it.
        /// </summary>
        internal static void Ensure(Transform saddleTransform)
        {
            Sadle saddle = saddleTransform.GetComponent<Sadle>();
            if (!Runtime.IsOurs(saddle))
            {
                return;
            }
            MountedRig.Ensure(saddle);
        }

        /// <summary>
        /// Returns null when the saddle has no model child with a MeshRenderer, and returns the
        /// existing root if one was already built, so calling it again adds nothing. Otherwise it
        /// builds root → parts → bar, with the grip and caps under bar and the pad, straps and
        /// rivets under parts, all on the model's layer. HandleGrip relies on these names.
        /// </summary>
        internal static Transform Build(Sadle saddle, float height)
        {
            Transform owner = saddle.transform;
            Transform model = owner.Find("model");
            if (model == null)
            {
                return null;
            }
            MeshRenderer original = model.GetComponent<MeshRenderer>();
            if (original == null)
            {
                return null;
            }
            Transform root = owner.Find(RootName);
            if (root != null)
            {
                return root;
            }
            root = new GameObject(RootName).transform;
            root.gameObject.layer = model.gameObject.layer;
            root.SetParent(owner, false);
            // The root's active state follows the ShowHandle config value at build time.
            root.gameObject.SetActive(Runtime.ShowHandle.Value);

            Transform parts = new GameObject("parts").transform;
            parts.gameObject.layer = model.gameObject.layer;
            parts.SetParent(root, false);
            Transform bar = new GameObject("bar").transform;
            bar.gameObject.layer = model.gameObject.layer;
            bar.SetParent(parts, false);
            // bar starts at the grip centre, so the grip and caps, converted below to bar-relative
            // offsets, can be moved by moving bar alone.
            bar.localPosition = new Vector3(0f, height + 0.012f, 0f);
            Material[] replacements = MaterialsFor(original.sharedMaterial);
            Character creature = saddle.GetComponentInParent<Character>();
            foreach (HandlePart spec in HandleGeometry.Parts(height))
            {
                GameObject visual = new GameObject(spec.Name);
                visual.layer = model.gameObject.layer;
                bool moved = spec.Name == "grip" || spec.Name == "capL" || spec.Name == "capR";
                visual.transform.SetParent(moved ? bar : parts, false);
                // Subtracting bar's position turns the part's parts-relative position into one
                // relative to bar.
                visual.transform.localPosition = moved ? spec.Position - bar.localPosition : spec.Position;
                MeshFilter filter = visual.AddComponent<MeshFilter>();
                filter.sharedMesh = MeshFor(spec);
                MeshRenderer renderer = visual.AddComponent<MeshRenderer>();
                // The enum's integer value indexes the replacement array, so HandleMaterial's
                // order must match the order MaterialsFor builds in.
                renderer.sharedMaterial = replacements[(int)spec.Material];
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                // When both the creature and AddToLods are available, each renderer is registered
                // with the creature through that static method, called with a null target.
                if (creature != null && Runtime.AddToLods != null)
                {
                    Runtime.AddToLods.Invoke(null, new object[] { creature.gameObject, renderer });
                }
            }
            return root;
        }

        /// <summary>
        /// Meshes are cached by size and radius, written in round-trip format with invariant
        /// culture. Parts with identical dimensions, such as the two straps, rivets or caps, share
        /// one mesh, and a new handle height yields new strap meshes. The null test skips cached
        /// meshes that Unity has already destroyed.
        /// </summary>
        private static Mesh MeshFor(HandlePart part)
        {
            string key = string.Format(
                CultureInfo.InvariantCulture,
                "{0:R}/{1:R}/{2:R}/{3:R}",
                part.Size.x, part.Size.y, part.Size.z, part.Radius);
            Mesh mesh;
            if (meshes.TryGetValue(key, out mesh) && mesh != null)
            {
                return mesh;
            }
            MeshData data = HandleGeometry.RoundedBox(part.Size, part.Radius);
            mesh = new Mesh
            {
                name = "zenberen_packbeasts_" + part.Name,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            mesh.SetVertices(data.Vertices);
            mesh.SetNormals(data.Normals);
            mesh.SetUVs(0, data.UV);
            mesh.SetTriangles(data.Triangles, 0);
            mesh.RecalculateBounds();
            meshes[key] = mesh;
            return mesh;
        }

        /// <summary>
        /// Builds three replacement materials from the model's material: light leather, dark
        /// leather and a flat brass colour, cached per source material. A null source is never
        /// cached, so each such call creates a new set on the Standard shader.
        /// </summary>
        private static Material[] MaterialsFor(Material original)
        {
            Material[] replacements;
            if (original != null && materials.TryGetValue(original, out replacements))
            {
                return replacements;
            }
            replacements = new Material[]
            {
                Make(original, Leather(new Color(0.46f, 0.27f, 0.14f), new Color(0.78f, 0.60f, 0.38f))),
                Make(original, Leather(new Color(0.30f, 0.17f, 0.08f), new Color(0.55f, 0.40f, 0.22f))),
                Make(original, Solid(new Color(0.82f, 0.64f, 0.26f)))
            };
            if (original != null)
            {
                materials[original] = replacements;
            }
            return replacements;
        }

        /// <summary>
        /// Copying the source keeps its shader and settings. The texture is then swapped, the tint
        /// set to white so the generated colours show as drawn, and normal, detail and emission
        /// inputs cleared so the source's maps do not appear on the handle.
        /// </summary>
        private static Material Make(Material original, Texture2D texture)
        {
            Material replacement = original != null ? new Material(original) : new Material(Shader.Find("Standard"));
            replacement.name = "zenberen_packbeasts_" + texture.name;
            replacement.hideFlags = HideFlags.DontUnloadUnusedAsset;
            replacement.mainTexture = texture;
            replacement.mainTextureScale = Vector2.one;
            replacement.mainTextureOffset = Vector2.zero;
            if (replacement.HasProperty("_Color"))
            {
                replacement.color = Color.white;
            }
            string[] extraMaps = new string[]
            {
                "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_OcclusionMap",
                "_DetailAlbedoMap", "_DetailNormalMap", "_SpecGlossMap"
            };
            foreach (string map in extraMaps)
            {
                if (replacement.HasProperty(map))
                {
                    replacement.SetTexture(map, null);
                }
            }
            if (replacement.HasProperty("_EmissionColor"))
            {
                replacement.SetColor("_EmissionColor", Color.black);
            }
            // Turning off these keywords stops shaders that use them from sampling the normal and
            // emission maps just cleared.
            replacement.DisableKeyword("_NORMALMAP");
            replacement.DisableKeyword("_EMISSION");
            return replacement;
        }

        /// <summary>
        /// Draws a 64×64 mipmapped leather texture. Each pixel is the base colour times a factor
        /// between 0.9 and 1.06, a two-pixel border is darkened to 70%, and a ring four pixels in
        /// carries dashed stitching. The fixed seed makes every call produce the same pattern.
        /// </summary>
        private static Texture2D Leather(Color colour, Color stitch)
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, true)
            {
                name = "leather",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            System.Random random = new System.Random(5);
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    Color value = colour * (0.9f + (float)random.NextDouble() * 0.16f);
                    // edge is the distance to the nearest border. On the ring edge == 4, (x + y) /
                    // 3 alternates every three steps, giving three-pixel dashes: at (4, 10) it is
                    // 4, even, so stitch; at (4, 5) it is 3, odd, so plain leather.
                    int edge = Math.Min(Math.Min(x, y), Math.Min(63 - x, 63 - y));
                    if (edge < 2)
                    {
                        value *= 0.7f;
                    }
                    else if (edge == 4 && (x + y) / 3 % 2 == 0)
                    {
                        value = stitch;
                    }
                    // Multiplying a Color scales its alpha too, so alpha is reset to fully opaque.
                    value.a = 1f;
                    pixels[y * 64 + x] = value;
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(true);
            return texture;
        }

        /// <summary>
        /// A 4×4 single-colour texture without mipmaps, used for the brass parts.
        /// </summary>
        private static Texture2D Solid(Color colour)
        {
            Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, false)
            {
                name = "brass",
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            Color[] pixels = new Color[16];
            for (int index = 0; index < pixels.Length; index++)
            {
                pixels[index] = colour;
            }
            texture.SetPixels(pixels);
            texture.Apply(false);
            return texture;
        }
    }

    /// <summary>
    /// Holds where a rider's seat and the handle attach on one creature: a bone and local offset
    /// for each, plus a grip rotation. Find fills these per creature kind, and Place runs each
    /// frame to smooth turning and move the seat and handle. SaddleSeatAlignment gets a say in
    /// both.
    /// </summary>
    internal sealed class MountFit
    {
        internal Transform Root;
        internal Transform SeatBone;
        internal Transform GripBone;
        internal Vector3 SeatLocal;
        internal Vector3 GripLocal;
        internal Quaternion GripRotation;
        internal float GripHeight = 0.25f;
        /// <summary>
        /// True when both hard-coded bones were found for the creature kind; seat placement then
        /// uses the bone offsets.
        /// </summary>
        internal bool Exact;
        internal string Pose;
        internal bool SaddleSeat;
        /// <summary>
        /// Smoothed copy of the creature's rotation, updated at most once per frame; haveFacing
        /// marks whether it has been set yet.
        /// </summary>
        private Quaternion facing;
        private bool haveFacing;
        /// <summary>
        /// Saddle attach point, used directly as the seat when neither an exact fit nor a saddle
        /// seat applies.
        /// </summary>
        private Transform fallbackSeat;
        /// <summary>
        /// Frame number of the last facing update, so several Place calls in one frame smooth only
        /// once.
        /// </summary>
        private int turnFrame = -1;

        /// <summary>
        /// Wolf and Boar get hard-coded seat and grip bones, offsets and rotations. Any other kind,
        /// or a kind whose bones are missing, falls back to the saddle's attach point for the seat
        /// and a point on the saddle for the grip. SaddleSeatAlignment.Configure then receives the
        /// finished fit with the saddle and kind.
        /// </summary>
        internal static MountFit Find(Character creature, Sadle saddle, string kind)
        {
            Transform root = creature.transform;
            MountFit fit = new MountFit { Root = root };
            if (kind == "Wolf")
            {
                // The Wolf seat reuses the saddle's attach point, moved 0.06 along its parent's
                // local z.
                fit.SeatBone = saddle.m_attachPoint.parent;
                fit.SeatLocal = saddle.m_attachPoint.localPosition;
                fit.SeatLocal = fit.SeatLocal + new Vector3(0f, 0f, 0.06f);
                fit.GripBone = root.Find("Visual/WolfSmooth/CG/Pelvis/Spine/Spine1/Spine2/Neck");
                fit.GripLocal = new Vector3(0.02184f, -0.11636f, 0.0f);
                fit.GripRotation = new Quaternion(-0.69684f, 0.12003f, 0.69684f, 0.12004f).normalized;
            }
            else if (kind == "Boar")
            {
                fit.SeatBone = root.Find("Visual/CG/Pelvis/Spine/Spine1");
                fit.SeatLocal = new Vector3(0.0131f, -0.22318f, 0.00003f);
                fit.GripBone = root.Find("Visual/CG/Pelvis/Spine/Spine1/Spine2");
                fit.GripLocal = new Vector3(-0.20848f, -0.21987f, 0.00005f);
                fit.GripRotation = new Quaternion(-0.70700f, 0.01252f, 0.70700f, 0.01236f).normalized;
            }
            // Exact needs both bones. A missing one sends the fit to the fallback below, which
            // overwrites every bone and offset chosen above.
            fit.Exact = fit.SeatBone != null && fit.GripBone != null;
            if (fit.Exact)
            {
                fit.Pose = "attach_asksvin";
            }
            else
            {
                fit.fallbackSeat = saddle.m_attachPoint;
                fit.SeatBone = saddle.m_attachPoint.parent;
                fit.SeatLocal = saddle.m_attachPoint.localPosition;
                fit.GripBone = saddle.transform;
                fit.GripLocal = new Vector3(0f, 0.12f, 0.20f);
                fit.GripRotation = Quaternion.identity;
            }
            SaddleSeatAlignment.Configure(fit, saddle, kind);
            return fit;
        }

        internal Vector3 Spot
        {
            // World seat point: bone plus local offset when the fit is exact or SaddleSeat is set,
            // otherwise the fallback attach point's current position.
            get { return SaddleSeat || Exact ? SeatBone.TransformPoint(SeatLocal) : fallbackSeat.position; }
        }

        /// <summary>
        /// Eases facing toward the creature's rotation by exponential smoothing whose time constant
        /// falls from 0.12 s to 0.03 s as the gap grows to 15 degrees, so small wobbles are damped
        /// while real turns are followed quickly. The first call snaps to the current rotation, and
        /// a zero delta leaves facing unchanged. A 7.5 degree gap gives 0.075 s, and a 0.02 s frame
        /// then moves 1 − e^(−0.267) ≈ 23% of the way.
        /// </summary>
        internal void Place(Transform seat, Transform handle, float delta)
        {
            if (turnFrame != Time.frameCount)
            {
                Quaternion actual = Root.rotation;
                if (!haveFacing)
                {
                    facing = actual;
                    haveFacing = true;
                }
                else if (delta > 0f)
                {
                    float seconds = 0.12f + (0.03f - 0.12f) * RidingMath.Clamp(Quaternion.Angle(facing, actual) / 15f, 0f, 1f);
                    facing = Quaternion.Slerp(facing, actual, 1f - (float)Math.Exp(-delta / seconds));
                }
                turnFrame = Time.frameCount;
            }
            // SaddleSeatAlignment gets the first chance to place the seat. Only if it declines and
            // the fit is exact is the seat put at Spot, shifted by a fixed offset in the smoothed
            // frame and turned to facing; otherwise the seat stays where it is.
            if (!SaddleSeatAlignment.Place(this, seat, facing) && Exact)
            {
                seat.SetPositionAndRotation(Spot + facing * new Vector3(0f, -0.071f, -0.103f), facing);
            }
            PlaceHandle(handle);
        }

        /// <summary>
        /// Puts the handle on the grip bone at GripLocal, turned by GripRotation. Its local scale
        /// is set so its world scale matches the creature root's; with root and parent both at 1.2,
        /// the local scale is 1.
        /// </summary>
        internal void PlaceHandle(Transform handle)
        {
            if (handle == null || GripBone == null)
            {
                return;
            }
            handle.SetPositionAndRotation(GripBone.TransformPoint(GripLocal), GripBone.rotation * GripRotation);
            handle.localScale = Vector3.one * Scale(Root) / Scale(handle.parent);
        }

        /// <summary>
        /// Absolute world x scale, with near-zero values replaced by 1 so the division in
        /// PlaceHandle cannot blow up.
        /// </summary>
        private static float Scale(Transform value)
        {
            float scale = Math.Abs(value.lossyScale.x);
            return scale > 1e-6f ? scale : 1f;
        }
    }
}
