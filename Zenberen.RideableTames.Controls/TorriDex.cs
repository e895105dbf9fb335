/*
 * Loads as a BepInEx plugin. It requires the RideableTames marker type, applies Harmony patches,
 * and refreshes the harness on every loaded saddle that carries the marker. For a wolf saddle with
 * the named handle child, WolfHarness uses reflection to move the rig's grip fit to the neck. It
 * also keeps the handle parts in a fixed rest pose while no rider is present and builds one
 * runtime collar mesh under the handle parts. A patch on MountedRig.Hold calls Prepare before each
 * Hold and Refresh after it. Unloading restores the fit and destroys created objects.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Zenberen.RideableTames.Controls
{
    /// <summary>
    /// Startup throws if the marker type is missing; a failed PatchAll is undone before rethrowing,
    /// so no partial patches remain.
    /// </summary>
    [BepInPlugin("zenberen.rideabletames.controls", "RideableTames TorriDex", "1.4.12")]
    [BepInDependency("ellezo.valheim.rideabletames", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Marker must be set before any Ours check, because saddles are matched by a component of
        /// this type.
        /// </summary>
        internal static Type Marker; internal static ConfigEntry<float> WalkThreshold; internal static ManualLogSource Log; Harmony harmony;
        void Awake()
        {
            Log = Logger; Marker = AccessTools.TypeByName("RideableTames.MountMarker"); if (Marker == null) throw new InvalidOperationException("RideableTames mount marker is unavailable.");
            // The stored value is kept within 0.25 to 0.95.
            WalkThreshold = Config.Bind("Movement","AnalogWalkThreshold",0.8f,new ConfigDescription("Up to this processed stick deflection uses true walking. A small hysteresis prevents animation flicker. Full push uses the original jog; the game's Run input sprints.",new AcceptableValueRange<float>(0.25f,0.95f)));
            harmony=new Harmony("zenberen.rideabletames.controls.v1412"); try{ harmony.PatchAll(typeof(Plugin).Assembly);}catch{harmony.UnpatchSelf();harmony=null;throw;}
            // Saddles that already exist are handled here once; otherwise the harness is reached
            // through the Hold patch.
            foreach(Sadle s in Resources.FindObjectsOfTypeAll<Sadle>()) if(Ours(s)){MountControl.Attach(s);WolfHarness.Refresh(s);}
            Logger.LogInfo("V4.1 riding retained. Controls, a forward wolf neck collar and a low resting handle loaded.");
        }
        /// <summary>
        /// Returns false for a null saddle or a null Marker.
        /// </summary>
        internal static bool Ours(Sadle saddle){return saddle!=null&&Marker!=null&&saddle.GetComponent(Marker)!=null;}
        void OnDestroy(){MountControl.RestoreAll();WolfHarness.Shutdown();if(harmony!=null)harmony.UnpatchSelf();harmony=null;}
    }

    /// <summary>
    /// Snaps the handle's bar, grip, caps and straps to one fixed pose while the saddle has no
    /// rider.
    /// </summary>
    internal sealed class RestingHandle
    {
        readonly Transform bar,grip,capL,capR,left,right; readonly float height; bool rested;
        internal RestingHandle(Transform parts,float originalHeight)
        {bar=parts.Find("bar");left=parts.Find("strapL");right=parts.Find("strapR");grip=bar.Find("grip");capL=bar.Find("capL");capR=bar.Find("capR");height=originalHeight;}
        /// <summary>
        /// The rest pose is written once per unoccupied stretch: an occupied call clears rested, so
        /// the next unoccupied call writes the pose again.
        /// </summary>
        internal void Apply(bool occupied)
        {if(occupied){rested=false;return;} if(rested)return;
         bar.localPosition=new Vector3(0,.047f,0);bar.localRotation=Quaternion.identity;grip.localScale=Vector3.one;
         capL.localPosition=new Vector3(-.112f,0,0);capR.localPosition=new Vector3(.112f,0,0);Upright(left,-.085f);Upright(right,.085f);rested=true;}
        /// <summary>
        /// The y scale maps the strap's original mesh height to RestHeight. Height is floored at
        /// 0.06, so a 0.03 tall mesh gives RestHeight/0.06 and the divisor is never zero.
        /// </summary>
        void Upright(Transform upright,float x)
        {upright.localPosition=new Vector3(x,.0295f,0);upright.localRotation=Quaternion.identity;upright.localScale=new Vector3(1,HarnessGeometry.RestHeight/height,1);}
    }

    /// <summary>
    /// One instance per handle child. Each is tracked in Active so that Shutdown can reach it.
    /// </summary>
    internal sealed class WolfHarness : MonoBehaviour
    {
        const string HandleName="zenberen_packbeasts_handle"; static readonly HashSet<WolfHarness> Active=new HashSet<WolfHarness>();
        Character creature; Transform parts,left; RestingHandle rest; Mesh mesh; GameObject display; bool configured, failed;
        /// <summary>
        /// Both the originals and the collar values are kept, so RestoreBase can tell whether
        /// another writer has changed the fit since the move.
        /// </summary>
        object movedFit; System.Reflection.FieldInfo gripLocalField,gripRotationField; Vector3 originalGripLocal,collarGripLocal;
        Quaternion originalGripRotation,collarGripRotation;

        /// <summary>
        /// Returns null unless the saddle is ours, belongs to a Wolf prefab and has the handle with
        /// all its parts. An unconfigured handle is retried on every call.
        /// </summary>
        internal static WolfHarness Prepare(Sadle saddle)
        {
            if(!Plugin.Ours(saddle))return null;
            Character c=saddle.GetComponentInParent<Character>();
            if(c==null||Utils.GetPrefabName(c.gameObject)!="Wolf")return null;
            Transform root=saddle.transform.Find(HandleName);
            if(root==null)return null;
            WolfHarness h=root.GetComponent<WolfHarness>();
            if(h==null)h=root.gameObject.AddComponent<WolfHarness>();
            if(!h.configured)h.Configure(saddle,c);
            if(!h.configured)return null;
            // Only the first call moves the fit; movedFit guards repeats.
            h.MoveBaseToNeck(saddle);
            return h;
        }
        internal static void Refresh(Sadle saddle)
        {
            WolfHarness h=Prepare(saddle);
            if(h==null)return;
            h.rest.Apply(saddle.HaveValidUser());
            if(h.display!=null)h.display.SetActive(h.gameObject.activeInHierarchy);
            // The mesh is built at most once. It is never built after a failure, and only while
            // the handle is active and the creature's ZNetView is valid.
            if(h.mesh!=null||h.failed||!h.gameObject.activeInHierarchy)return;
            ZNetView z=h.creature.GetComponent<ZNetView>();
            if(z==null||!z.IsValid())return;
            // On an exception, the partial objects are destroyed and failed stays set, so the
            // build is not retried.
            try{h.Build();}catch(Exception e){h.failed=true;h.ReleaseMesh();Plugin.Log.LogWarning("Wolf neck collar could not be created: "+e.Message);}
        }
        void Configure(Sadle target,Character owner)
        {
            parts=transform.Find("parts");if(parts==null)return;
            Transform bar=parts.Find("bar"),right=parts.Find("strapR");left=parts.Find("strapL");
            if(bar==null||left==null||right==null)return;
            Transform grip=bar.Find("grip"),capL=bar.Find("capL"),capR=bar.Find("capR");
            MeshFilter image=left.GetComponent<MeshFilter>();
            if(grip==null||capL==null||capR==null||image==null||image.sharedMesh==null)return;
            // Strap height comes from the left strap's mesh bounds.
            rest=new RestingHandle(parts,Math.Max(.06f,image.sharedMesh.bounds.size.y));creature=owner;configured=true;Active.Add(this);
        }
        /// <summary>
        /// Reads the rig's Fit by reflection and saves GripLocal and GripRotation. It then writes
        /// collar values computed from the grip bone and the creature transform. Nothing changes if
        /// the rig, the fit or the grip bone is missing.
        /// </summary>
        void MoveBaseToNeck(Sadle target)
        {
            if(movedFit!=null)return;
            Type rigType=AccessTools.TypeByName("Zenberen.RideableTames.MountedRig");
            Component rig=target.GetComponent(rigType);if(rig==null)return;
            object fit=AccessTools.PropertyGetter(rigType,"Fit").Invoke(rig,null);if(fit==null)return;
            Type fitType=fit.GetType();Transform grip=(Transform)AccessTools.Field(fitType,"GripBone").GetValue(fit);
            if(grip==null)return;
            gripRotationField=AccessTools.Field(fitType,"GripRotation");originalGripRotation=(Quaternion)gripRotationField.GetValue(fit);
            gripLocalField=AccessTools.Field(fitType,"GripLocal");originalGripLocal=(Vector3)gripLocalField.GetValue(fit);
            collarGripLocal=originalGripLocal+CollarPlacement.LocalOffset(grip,creature.transform,originalGripRotation);
            collarGripRotation=CollarPlacement.BaseRotation(originalGripRotation);
            gripLocalField.SetValue(fit,collarGripLocal);gripRotationField.SetValue(fit,collarGripRotation);movedFit=fit;
        }
        void RestoreBase()
        {
            if(movedFit==null||gripLocalField==null)return;
            Vector3 current=(Vector3)gripLocalField.GetValue(movedFit);
            // Each field is restored only while it still holds the collar value, within 1e-8
            // squared distance (0.0001 units) or 0.01 degrees. A value changed elsewhere is kept.
            if((current-collarGripLocal).sqrMagnitude<.00000001f)gripLocalField.SetValue(movedFit,originalGripLocal);
            Quaternion r=(Quaternion)gripRotationField.GetValue(movedFit);
            if(Quaternion.Angle(r,collarGripRotation)<.01f)gripRotationField.SetValue(movedFit,originalGripRotation);
            // Cleared in any case, so a later move captures fresh originals.
            movedFit=null;
        }
        /// <summary>
        /// Builds a 48-step ribbon and rejects it if any vertex lies beyond a unit extent. The
        /// collar is then parented under parts on the same layer.
        /// </summary>
        void Build()
        {
            var vertices=new System.Collections.Generic.List<Vector3>();
            var uvs=new System.Collections.Generic.List<Vector2>();
            var triangles=new System.Collections.Generic.List<int>();
            HarnessGeometry.AddRibbon(HarnessGeometry.ChestLoop(48),vertices,uvs,triangles);
            if(!HarnessGeometry.IsCompact(vertices,Vector3.zero,1f))throw new InvalidOperationException("Collar geometry exceeds its local extent limit.");
            display=new GameObject("zenberen_wolf_neck_collar");display.layer=parts.gameObject.layer;display.transform.SetParent(parts,false);
            // The flag keeps unused-asset unloading from freeing the mesh, so ReleaseMesh destroys
            // it explicitly.
            mesh=new Mesh{name="zenberen_wolf_neck_collar",hideFlags=HideFlags.DontUnloadUnusedAsset};
            mesh.SetVertices(vertices);mesh.SetUVs(0,uvs);mesh.SetTriangles(triangles,0);mesh.RecalculateNormals();mesh.RecalculateBounds();
            display.AddComponent<MeshFilter>().sharedMesh=mesh;MeshRenderer r=display.AddComponent<MeshRenderer>();
            Transform model=transform.parent.Find("model");MeshRenderer source=model==null?null:model.GetComponent<MeshRenderer>();
            Material m=source==null?null:source.sharedMaterial;
            // Falls back to the static SaddleLook material when the sibling model renderer has
            // none.
            if(m==null)m=(Material)AccessTools.PropertyGetter(AccessTools.TypeByName("RideableTames.SaddleLook"),"Material").Invoke(null,null);
            r.sharedMaterial=m;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.enabled=true;
            AccessTools.Method(AccessTools.TypeByName("RideableTames.Mounts"),"AddToLods").Invoke(null,new object[]{creature.gameObject,r});
            Plugin.Log.LogInfo("Wolf neck collar 1.4.12 created: "+vertices.Count+" vertices; 10 cm offset / 30 deg base / 35 deg collar.");
        }
        void ReleaseMesh()
        {if(display!=null)Destroy(display);display=null;if(mesh!=null)Destroy(mesh);mesh=null;}
        void OnEnable(){if(display!=null)display.SetActive(true);}
        void OnDisable(){if(display!=null)display.SetActive(false);}
        void OnDestroy(){RestoreBase();ReleaseMesh();Active.Remove(this);}
        /// <summary>
        /// Iterates over a copy because destroying instances removes them from Active. The Unity
        /// null check skips instances that are already destroyed.
        /// </summary>
        internal static void Shutdown(){foreach(WolfHarness h in new List<WolfHarness>(Active)){if(h!=null){h.RestoreBase();h.ReleaseMesh();Destroy(h);}}Active.Clear();}
    }

    [HarmonyPatch]
    internal static class WolfHarnessVisuals
    {
        static System.Reflection.MethodBase TargetMethod(){return AccessTools.Method(AccessTools.TypeByName("Zenberen.RideableTames.MountedRig"),"Hold");}
        /// <summary>
        /// Runs before Hold, so the fit already carries the collar grip values when Hold runs.
        /// </summary>
        static void Prefix(object __instance){WolfHarness.Prepare(((Component)__instance).GetComponent<Sadle>());}
        /// <summary>
        /// Runs after Hold to update the rest pose and visibility, and to build the collar if it is
        /// not built yet.
        /// </summary>
        static void Postfix(object __instance){WolfHarness.Refresh(((Component)__instance).GetComponent<Sadle>());}
    }
}
