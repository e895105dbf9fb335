/*
 * Builds and caches the saddle's look: one material, one icon sprite, one item mesh and one mesh
 * per mount shape, each made on first access. The meshes come from SaddleShape.Build through
 * ToMesh. The material and icon take their pixels from embedded PNG resources through LoadTexture.
 * Every created asset is flagged DontUnloadUnusedAsset so unloading unused assets does not free it
 * while a static field still points at it. Headless lets callers skip all of this where nothing is
 * drawn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace RideableTames
{
    /// <summary>Shapes and texture of the saddle, shared by the item and the mounts.</summary>
    internal static class SaddleLook
    {
        /// <summary>
        /// These caches are filled lazily. The null checks use Unity's equality, so an asset that
        /// has been destroyed is also rebuilt on its next access.
        /// </summary>
        private static Material material;
        private static Sprite icon;
        private static Mesh itemMesh;
        private static readonly Dictionary<MountShape, Mesh> mountMeshes = new Dictionary<MountShape, Mesh>();

        /// <summary>True where no graphics device renders anything, as on a dedicated server.</summary>
        public static bool Headless => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        public static Material Material
        {
            get
            {
                if (material == null)
                {
                    material = CreateMaterial();
                }
                return material;
            }
        }

        public static Sprite Icon
        {
            get
            {
                if (icon == null)
                {
                    Texture2D texture = LoadTexture("icon.png");
                    // The sprite spans the whole texture with a centred pivot; if the PNG failed
                    // to load, this is the 2x2 leather square from LoadTexture.
                    icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f), 100f);
                    icon.name = "q8rt_saddle_icon";
                }
                return icon;
            }
        }

        public static Mesh MountMesh(MountShape shape)
        {
            Mesh mesh;
            // A cached mesh that has since been destroyed compares equal to null and is rebuilt
            // under the same key.
            if (!mountMeshes.TryGetValue(shape, out mesh) || mesh == null)
            {
                mesh = ToMesh(SaddleShape.Build(shape.Fit, withGirth: true), "q8rt_saddle_" + shape.Prefab);
                mountMeshes[shape] = mesh;
            }
            return mesh;
        }

        /// <summary>The dropped item keeps the boar saddle silhouette without the girth.</summary>
        public static Mesh ItemMesh
        {
            get
            {
                if (itemMesh == null)
                {
                    itemMesh = ToMesh(SaddleShape.Build(MountShapes.Boar.Fit, withGirth: false), "q8rt_saddle_item");
                }
                return itemMesh;
            }
        }

        private static Mesh ToMesh(MeshData data, string name)
        {
            Mesh mesh = new Mesh();
            mesh.name = name;
            mesh.SetVertices(data.Vertices);
            mesh.SetNormals(data.Normals);
            mesh.SetUVs(0, data.Uv);
            // Triangles are set after the vertices because their indices must refer to vertices
            // already in the mesh; with the default 16-bit index format a mesh holds at most 65535
            // vertices.
            mesh.SetTriangles(data.Triangles, 0);
            // SaddleItem.BuildVisuals reads these bounds to place the model and size its collider.
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return mesh;
        }

        private static Material CreateMaterial()
        {
            // A copy of the lox saddle material; only the texture and the maps change.
            GameObject lox = PrefabManager.Instance.GetPrefab("SaddleLox");
            MeshRenderer loxRenderer = lox != null ? lox.GetComponentInChildren<MeshRenderer>(true) : null;
            Material source = loxRenderer != null ? loxRenderer.sharedMaterial : null;
            Material result;
            if (source != null)
            {
                // Copying keeps the lox saddle's shader and settings while the shared original
                // stays unchanged.
                result = new Material(source);
            }
            else
            {
                RideableTamesPlugin.Log.LogWarning("The lox saddle material was not found, " +
                    "the saddle uses a plain one.");
                result = new Material(Shader.Find("Standard"));
            }
            result.name = "q8rt_saddle";
            result.mainTexture = LoadTexture("saddle.png");
            result.color = Color.white;
            // Normal, metal and emission maps would tint the cloth and the strap.
            string[] maps = new string[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap" };
            foreach (string map in maps)
            {
                if (result.HasProperty(map))
                {
                    result.SetTexture(map, null);
                }
            }
            // Clearing the textures is not enough on its own, because these keywords select the
            // shader variants that sample the maps, so they are switched off as well.
            string[] keywords = new string[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_EMISSION" };
            foreach (string keyword in keywords)
            {
                result.DisableKeyword(keyword);
            }
            if (result.HasProperty("_Metallic"))
            {
                result.SetFloat("_Metallic", 0f);
            }
            if (result.HasProperty("_Glossiness"))
            {
                // A metallic value of 0 with low smoothness gives the leather a matte look.
                result.SetFloat("_Glossiness", 0.15f);
            }
            result.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return result;
        }

        /// <summary>Decodes an embedded PNG with LoadImage, looked up by reflection. A plain
        /// leather colour stands in when that fails.</summary>
        private static Texture2D LoadTexture(string resourceName)
        {
            // The texture is created with mip maps so the trilinear filter set below has levels to
            // blend; LoadImage replaces its size and contents.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            try
            {
                byte[] bytes;
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        throw new FileNotFoundException("embedded resource is missing");
                    }
                    bytes = new byte[stream.Length];
                    int offset = 0;
                    // Stream.Read may return fewer bytes than asked, so reading loops until the
                    // buffer is full; a read of 0 ends the loop early instead of spinning.
                    while (offset < bytes.Length)
                    {
                        int read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read <= 0)
                        {
                            break;
                        }
                        offset += read;
                    }
                }
                // ImageConversion.LoadImage is found by reflection, so the assembly needs no
                // compile-time reference to that module. A missing type or method ends in the same
                // fallback as an image that cannot be decoded.
                Type conversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                MethodInfo loadImage = conversion != null
                    ? conversion.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) })
                    : null;
                if (loadImage == null || !(bool)loadImage.Invoke(null, new object[] { texture, bytes }))
                {
                    throw new InvalidDataException("the image could not be decoded");
                }
            }
            catch (Exception ex)
            {
                RideableTamesPlugin.Log.LogWarning("Could not load " + resourceName + ": " + ex.Message);
                // The fallback is a fresh 2x2 texture without mip maps, filled with one leather
                // colour; the four pixels match its 2x2 size.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                Color32 leather = new Color32(110, 70, 38, 255);
                texture.SetPixels32(new Color32[] { leather, leather, leather, leather });
                texture.Apply();
            }
            texture.name = "q8rt_" + Path.GetFileNameWithoutExtension(resourceName);
            // Clamp stops samples at the image borders from wrapping around to the opposite edge.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 4;
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return texture;
        }
    }
}
