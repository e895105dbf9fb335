using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace RideableTames
{
    /// <summary>Marks the saddles of this plugin, so the other parts can tell them apart.</summary>
    internal sealed class MountMarker : MonoBehaviour
    {
    }

    /// <summary>A mount: the name of its creature prefab and how the saddle fits its back.</summary>
    internal sealed class MountShape
    {
        public string Prefab;
        public SaddleFit Fit;
    }

    /// <summary>The animals that can wear the saddle. The saddle's origin sits at the centre of the
    /// creature's body collider, 0.1 m under the top of the back.</summary>
    internal static class MountShapes
    {
        public static readonly MountShape Wolf = new MountShape
        {
            Prefab = "Wolf",
            Fit = new SaddleFit
            {
                BackA = 0.15f, BackB = 0.2f, Lift = 0.1f,
                BackLine = new float[] { 0.02f, 0.015f, 0.01f, 0.005f, 0f, 0f, 0f, 0f, 0.005f, 0.01f, 0.02f, 0.03f, 0.04f },
                BlanketHalfLength = 0.24f, BlanketDrape = 0.15f, SeatHalfLength = 0.16f, SeatDrape = 0.1f,
                GirthZ = 0.1f, GirthA = 0.15f, GirthB = 0.2f, GirthCenterY = -0.1f
            }
        };

        public static readonly MountShape Boar = new MountShape
        {
            Prefab = "Boar",
            Fit = new SaddleFit
            {
                BackA = 0.2f, BackB = 0.22f, Lift = 0.1f,
                BackLine = new float[] { 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0.01f, 0.02f, 0.035f, 0.05f, 0.065f, 0.08f },
                BlanketHalfLength = 0.26f, BlanketDrape = 0.17f, SeatHalfLength = 0.17f, SeatDrape = 0.11f,
                GirthZ = 0.08f, GirthA = 0.2f, GirthB = 0.22f, GirthCenterY = -0.12f
            }
        };

        public static readonly MountShape Deer = new MountShape
        {
            Prefab = "Deer",
            Fit = new SaddleFit
            {
                BackA = 0.13f, BackB = 0.19f, Lift = 0.1f,
                BackLine = new float[] { 0.03f, 0.02f, 0.01f, 0f, 0f, 0f, 0f, 0f, 0.01f, 0.02f, 0.03f, 0.045f, 0.06f },
                BlanketHalfLength = 0.25f, BlanketDrape = 0.14f, SeatHalfLength = 0.16f, SeatDrape = 0.1f,
                GirthZ = 0.12f, GirthA = 0.13f, GirthB = 0.19f, GirthCenterY = -0.09f
            }
        };

        public static readonly MountShape[] All = new MountShape[] { Wolf, Boar, Deer };

        public static MountShape Of(GameObject creature) =>
            All.FirstOrDefault(shape => shape.Prefab == Utils.GetPrefabName(creature));
    }

    /// <summary>Puts the saddles on the creature prefabs of the enabled mounts.</summary>
    internal static class Mounts
    {
        /// <summary>True while at least one mount is enabled.</summary>
        public static bool AnyEnabled => RideableTamesPlugin.MountEnabled.Values.Any(enabled => enabled.Value);

        /// <summary>Runs once the game's prefabs exist.</summary>
        public static void AddSaddles()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddSaddles;
            foreach (MountShape shape in MountShapes.All)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(shape.Prefab);
                if (prefab == null)
                {
                    RideableTamesPlugin.Log.LogWarning("Creature " + shape.Prefab + " not found, it gets no saddle.");
                    continue;
                }
                AddSaddle(prefab);
            }
        }

        /// <summary>Adds the saddle, inactive until the creature is saddled, with its seat and model,
        /// and lets the creature take the saddle item.</summary>
        public static void AddSaddle(GameObject prefab)
        {
            MountShape shape = MountShapes.Of(prefab);
            Tameable tameable = prefab.GetComponent<Tameable>();
            if (shape == null || tameable == null || !RideableTamesPlugin.MountEnabled[shape].Value)
            {
                return;
            }
            GameObject saddle = new GameObject("q8rt_saddle");
            saddle.SetActive(false);
            saddle.layer = prefab.layer;
            saddle.transform.SetParent(prefab.transform, false);
            CapsuleCollider body = prefab.GetComponent<CapsuleCollider>();
            saddle.transform.localPosition = body != null ? body.center : Vector3.zero;

            Transform attach = new GameObject("attach").transform;
            attach.SetParent(saddle.transform, false);
            attach.localPosition = new Vector3(0f, SaddleShape.SeatHeight(shape.Fit), 0f);
            GameObject model = new GameObject("model");
            model.layer = prefab.layer;
            model.transform.SetParent(saddle.transform, false);
            model.AddComponent<MeshFilter>();
            MeshRenderer renderer = model.AddComponent<MeshRenderer>();

            saddle.AddComponent<MountMarker>();
            Sadle sadle = saddle.AddComponent<Sadle>();
            sadle.m_attachPoint = attach;
            tameable.m_saddleItem = SaddleItem.Drop;
            tameable.m_saddle = sadle;
            ApplyLookTo(saddle.transform);
            AddToLods(prefab, renderer);
        }

        /// <summary>Gives the saddle's model the mesh of its mount and the shared material.</summary>
        public static void ApplyLookTo(Transform saddle)
        {
            Transform model = saddle.Find("model");
            Character creature = saddle.GetComponentInParent<Character>(true);
            MountShape shape = creature != null ? MountShapes.Of(creature.gameObject) : null;
            if (model == null || shape == null)
            {
                return;
            }
            model.GetComponent<MeshFilter>().sharedMesh = SaddleLook.MountMesh(shape);
            model.GetComponent<MeshRenderer>().sharedMaterial = SaddleLook.Material;
        }

        /// <summary>Adds the renderer to every level of the creature's LOD group, so it shows and hides
        /// with the creature.</summary>
        public static void AddToLods(GameObject creature, Renderer renderer)
        {
            LODGroup group = creature.GetComponent<LODGroup>();
            if (group == null)
            {
                return;
            }
            LOD[] lods = group.GetLODs();
            for (int i = 0; i < lods.Length; i++)
            {
                if (!lods[i].renderers.Contains(renderer))
                {
                    lods[i].renderers = lods[i].renderers.Concat(new Renderer[] { renderer }).ToArray();
                }
            }
            group.SetLODs(lods);
        }
    }
}
