/*
 * Recolours saddle and handle textures by postfixing two material getters that are located by type
 * name. The main texture of each material is read, every pixel is remapped by PaletteMath, and the
 * result is written to a new mipmapped RGBA32 texture that replaces the material's main texture. A
 * material is recorded in a static set after either success or an exception, so it is converted at
 * most once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Zenberen.RideableTames.Controls
{
    internal static class PaletteMath
    {
        internal static Color32 Saddle(Color32 p, bool cloth)
        {
            // Fully transparent pixels are returned unchanged.
            if (p.a == 0) return p;
            var r = (float)p.r; var g = (float)p.g; var b = (float)p.b;
            // Cloth-area pixels that are strongly red (red over 1.65 times both green and blue)
            // become a blue scaled from red alone: (200,50,40) gives (40,68,112).
            if (cloth && r > g * 1.65f && r > b * 1.65f) return Pixel(r * 0.20f, r * 0.34f, r * 0.56f, p.a);
            // Yellow-brown pixels lose more green and blue; every other pixel is darkened by about
            // half.
            if (r > g && g > b * 1.35f && g > 85f && r < g * 1.65f) return Pixel(r * 0.56f, g * 0.44f, b * 0.36f, p.a);
            return Pixel(r * 0.55f, g * 0.50f, b * 0.45f, p.a);
        }
        internal static Color32 Handle(Color32 p, bool metal)
        {
            if (p.a == 0) return p;
            // Handles keep only the brightest channel, so hue is discarded: kind 1 gives grey at
            // 28%, and kind 2 turns a maximum of 200 into (116,70,38).
            var brightness = (float)Math.Max(p.r, Math.Max(p.g, p.b));
            return metal ? Pixel(brightness * 0.28f, brightness * 0.28f, brightness * 0.28f, p.a)
                : Pixel(brightness * 0.58f, brightness * 0.35f, brightness * 0.19f, p.a);
        }
        private static Color32 Pixel(float r, float g, float b, byte a) { return new Color32(Byte(r), Byte(g), Byte(b), a); }
        /// <summary>
        /// Rounds, then clamps to 0..255 before the byte cast, so a value can't wrap.
        /// </summary>
        private static byte Byte(float n) { return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(n))); }
    }

    internal static class Palette
    {
        private static readonly HashSet<Material> done = new HashSet<Material>();
        internal static void Saddle(Material material) { Apply(material, 0); }
        internal static void Handles(Material[] materials)
        {
            if (materials == null) return;
            // The first two handle materials get the kind 2 tint and the third gets kind 1 grey;
            // any extras are left alone.
            if (materials.Length > 0) Apply(materials[0], 2); if (materials.Length > 1) Apply(materials[1], 2); if (materials.Length > 2) Apply(materials[2], 1);
        }
        private static void Apply(Material material, int kind)
        {
            if (material == null || done.Contains(material)) return;
            // A material without a Texture2D main texture isn't recorded, so it is checked again
            // on the next call.
            var source = material.mainTexture as Texture2D; if (source == null) return;
            try
            {
                // Unity's GetPixels32 throws on textures that aren't readable; the catch then
                // records the material so it isn't retried.
                var pixels = source.GetPixels32();
                for (var y = 0; y < source.height; y++) for (var x = 0; x < source.width; x++)
                {
                    // Unity's pixel arrays are row-major from the bottom row, so the cloth flag (x
                    // and y both at least half the size) marks the image's top-right quadrant.
                    var index = y * source.width + x;
                    pixels[index] = kind == 0 ? PaletteMath.Saddle(pixels[index], x >= source.width / 2 && y >= source.height / 2)
                        : PaletteMath.Handle(pixels[index], kind == 1);
                }
                var texture = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true);
                texture.name = "zenberen_navy_brown_" + source.name; texture.filterMode = source.filterMode; texture.wrapMode = source.wrapMode;
                texture.anisoLevel = source.anisoLevel;
                // Keeps the replacement texture from being freed by unused-asset cleanup.
                texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                // Regenerates the mipmaps and leaves the copy readable on the CPU.
                texture.SetPixels32(pixels); texture.Apply(true, false);
                material.mainTexture = texture; done.Add(material);
            }
            catch (Exception ex) { done.Add(material); Plugin.Log.LogWarning("Could not recolour saddle/handle material: " + ex.Message); }
        }
    }

    [HarmonyPatch]
    internal static class SaddleColours
    {
        /// <summary>
        /// The getter's result is recoloured on each call, and the done set turns every call after
        /// the first into a no-op.
        /// </summary>
        private static MethodBase TargetMethod() { return AccessTools.PropertyGetter(AccessTools.TypeByName("RideableTames.SaddleLook"), "Material"); }
        private static void Postfix(Material __result) { Palette.Saddle(__result); }
    }

    [HarmonyPatch]
    internal static class HandleColours
    {
        private static MethodBase TargetMethod() { return AccessTools.Method(AccessTools.TypeByName("Zenberen.RideableTames.HandleVisuals"), "MaterialsFor"); }
        private static void Postfix(Material[] __result) { Palette.Handles(__result); }
    }
}
