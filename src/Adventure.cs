/*
 * Builds the first-person view and the item prefabs for the held Minecraft-style adventure items,
 * and holds their gameplay rules and hand poses. Each frame, AdventureHeldView.Pose moves the
 * copied source mesh by a HandPose from AdventureMotion, clips it at a near plane with
 * AdventureMeshClip, projects it through the camera's ToolProjection, and rewrites one dynamic
 * Mesh. AdventurePrefab clones a template item and its hand asset, strips their original visuals
 * and behaviours, and registers both objects in the caller's owned list. AdventureRules holds the
 * bow, drag and shield formulas that the poses and callers share.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    /// <summary>
    /// Cuts posed triangles against the plane Z = Near so that no vertex sits at or behind the near
    /// depth. It does this one plane at a time, in the Sutherland–Hodgman manner: each triangle
    /// becomes a polygon of 0, 3 or 4 vertices, which is then fanned back into triangles.
    /// </summary>
    internal sealed class AdventureMeshClip
    {
        internal readonly List<PixelVertex> Vertices = new List<PixelVertex>();
        internal readonly List<int> Triangles = new List<int>();
        internal const float Near = .05f;
        /// <summary>
        /// Four slots are enough because cutting a triangle with one plane adds at most one vertex.
        /// </summary>
        readonly PixelVertex[] polygon = new PixelVertex[4];
        /// <summary>
        /// Scratch buffer that only grows and is reused across calls, so a steady mesh does not
        /// allocate every frame.
        /// </summary>
        PixelVertex[] transformed = new PixelVertex[0];
        /// <summary>
        /// Overwrites Vertices and Triangles on each call, and the output indices point into the
        /// new Vertices list. Output vertices are not shared between triangles, so a triangle kept
        /// whole still adds three fresh vertices.
        /// </summary>
        internal void Build(IList<PixelVertex> source, IList<int> triangles, HandPose pose)
        {
            Vertices.Clear(); Triangles.Clear();
            if (transformed.Length < source.Count) transformed = new PixelVertex[source.Count];
            for (int i = 0; i < source.Count; i++) { var v = source[i]; var t = pose.Transform(new ToolPoint(v.X,v.Y,v.Z)); transformed[i]=new PixelVertex(t.X,t.Y,t.Z,v.U,v.V); }
            for (int first = 0; first < triangles.Count; first += 3)
            {
                // Starting with prev as the third corner makes the loop walk the closing edge 2→0
                // first, so every edge is tested once.
                int count=0; var prev=transformed[triangles[first+2]];
                for (int offset=0; offset<3; offset++)
                {
                    var current=transformed[triangles[first+offset]];
                    // An edge that crosses the plane gets a new vertex at Z = Near. Position and
                    // UV are lerped by u. For example, prev.Z = 0 and current.Z = .1 give u = .5,
                    // which is the midpoint. The test makes sure the denominator is never zero.
                    if ((prev.Z>=Near)!=(current.Z>=Near))
                    {
                        float u=(Near-prev.Z)/(current.Z-prev.Z);
                        polygon[count++]=new PixelVertex(prev.X+(current.X-prev.X)*u,prev.Y+(current.Y-prev.Y)*u,Near,prev.U+(current.U-prev.U)*u,prev.V+(current.V-prev.V)*u);
                    }
                    // Corners in front are kept in walk order after any crossing point, which
                    // keeps the polygon's winding.
                    if (current.Z>=Near) polygon[count++]=current; prev=current;
                }
                int start=Vertices.Count; for (int i=0;i<count;i++) Vertices.Add(polygon[i]);
                // Fan from the first vertex: 3 vertices give one triangle and 4 give two. A
                // triangle lying fully behind the plane adds nothing.
                for (int i=1;i+1<count;i++)
                {
                    Triangles.Add(start); Triangles.Add(start+i); Triangles.Add(start+i+1);
                }
            }
        }
    }

    /// <summary>
    /// Owns the clipped runtime mesh for one held item and, only after the first call with a
    /// positive charge, a MaceChargeView. Dispose releases both.
    /// </summary>
    internal sealed class AdventureHeldView : IDisposable
    {
        readonly Mesh mesh;
        readonly int[] triangles;
        readonly List<PixelVertex> source = new List<PixelVertex>();
        readonly AdventureMeshClip clip = new AdventureMeshClip();
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<Vector2> uv = new List<Vector2>();
        MaceChargeView chargeView;
        /// <summary>
        /// Copies positions and UVs out of the original mesh once. The original mesh is only read,
        /// and the filter is switched to a new dynamic mesh that Pose rewrites.
        /// </summary>
        internal AdventureHeldView(MeshFilter filter, Mesh original)
        {
            var p=original.vertices; var uv=original.uv;
            for (int i=0;i<p.Length;i++) source.Add(new PixelVertex(p[i].x,p[i].y,p[i].z,uv[i].x,uv[i].y));
            triangles=original.triangles;
            mesh=new Mesh { name="Clipped Minecraft adventure item", hideFlags=HideFlags.DontSave };
            mesh.MarkDynamic();
            filter.sharedMesh=mesh;
            var renderer=filter.GetComponent<MeshRenderer>();
            // Keeps only the first material, matching the single submesh 0 that Pose fills.
            renderer.sharedMaterials=new[]{renderer.sharedMaterial};
        }
        /// <summary>
        /// Runs the whole per-frame chain: clip in pose space, project, then upload. The vertices
        /// and uv lists are cleared and refilled, so their order stays matched to clip.Triangles.
        /// </summary>
        internal void Pose(Camera camera, Transform root, HandPose pose, float charge = 0f, int side = 1, float clock = 0f)
        {
            clip.Build(source,triangles,pose);
            ToolProjection p=HeldToolView.Projection(camera);
            // Floors DepthScale so that AdventureMeshClip.Near × DepthScale ≥ nearClipPlane + .01.
            // With a near plane of .3 the floor is 6.2.
            p.DepthScale=Mathf.Max(p.DepthScale,(camera.nearClipPlane+.01f)/AdventureMeshClip.Near);
            vertices.Clear(); uv.Clear();
            foreach (var v in clip.Vertices)
            {
                var q=p.Project(new ToolPoint(v.X,v.Y,v.Z));
                vertices.Add(new Vector3(q.X,q.Y,q.Z)); uv.Add(new Vector2(v.U,v.V));
            }
            // Clearing before setting vertices stops the old triangle indices from pointing past a
            // shorter new vertex list.
            mesh.Clear(); mesh.SetVertices(vertices); mesh.SetUVs(0,uv); mesh.SetTriangles(clip.Triangles,0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            // Places the root exactly on the camera at unit scale, so the projected coordinates
            // are used as they stand.
            root.SetPositionAndRotation(camera.transform.position,camera.transform.rotation);
            root.localScale=Vector3.one;
            // The charge overlay appears only while charge is positive. Zero or a negative value
            // hides it through HideCharge.
            if (charge>0f)
            {
                if(chargeView==null) chargeView=new MaceChargeView(root);
                chargeView.Pose(p,pose,charge,side,clock);
            }
            else HideCharge();
        }
        internal void HideCharge() { if (chargeView != null) chargeView.Hide(); }
        public void Dispose()
        {
            if (chargeView != null) { chargeView.Dispose(); chargeView=null; }
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
        }
    }

    internal static class AdventurePrefab
    {
        /// <summary>
        /// Turns a template item into a new item called id, made of a hidden hand object and a
        /// hidden world object. Both are added to owned, the caller's cleanup list, then unparented
        /// from staging and kept across scene loads.
        /// </summary>
        internal static Item_Object Build(Item_Object template, string id, Transform staging, List<GameObject> owned)
        {
            AdventureKind kind=AdventureAssets.Kind(id);
            var handGo=UnityEngine.Object.Instantiate(template.itemData.handItemAsset.gameObject,staging);owned.Add(handGo);handGo.SetActive(false);handGo.name=id+"_Hand";
            foreach (var handItem in handGo.GetComponents<HandItem>()) UnityEngine.Object.DestroyImmediate(handItem);
            foreach (var controller in handGo.GetComponentsInChildren<Hand_SpriteController>(true)) UnityEngine.Object.DestroyImmediate(controller);
            foreach (var sprite in handGo.GetComponentsInChildren<SpriteRenderer>(true)) UnityEngine.Object.DestroyImmediate(sprite);
            foreach (var renderer in handGo.GetComponentsInChildren<Renderer>(true)) renderer.enabled=false;
            // Switches off every Behaviour except a ViewSway on the hand root itself, so the
            // template's sway still runs while its other logic stays idle.
            foreach (var behaviour in handGo.GetComponentsInChildren<Behaviour>(true)) if (!(behaviour is ViewSway && behaviour.gameObject==handGo)) behaviour.enabled=false;
            var hand=handGo.AddComponent<AdventureHand>();
            hand.kind=(int)kind; hand.canUseWhileHanging=true; hand.useSprintViewSway=true;
            hand.useStats=new List<string>(); hand.interactionModules=new List<Item_InteractionModule>(); hand.itemCosmetics=new List<Cosmetic_Item>(); hand.simpleUseModules=new List<SimpleModule>();
            hand.itemUseEvent=new UnityEngine.Events.UnityEvent(); hand.firstGrabFlag=""; hand.firstGrabEvent=new UnityEngine.Events.UnityEvent();

            var go=UnityEngine.Object.Instantiate(template.gameObject,staging);owned.Add(go);go.SetActive(false);go.name=id;
            // Clones itemData so that edits below do not change the template's shared data.
            var item=go.GetComponent<Item_Object>(); var data=InventoryWeight.Clone(template.itemData); item.itemData=data; data.prefabName=id;
            data.itemName=kind==AdventureKind.WindCharge?"WIND CHARGE":kind==AdventureKind.Pearl?"ENDER PEARL":kind.ToString().ToUpperInvariant(); data.itemTag="mineknuckle"; data.itemTags=new List<string>{"mineknuckle","tool"};
            data.itemWeight=0f; data.worth=0; data.used=false; data.allowCosmetics=false; data.inventoryScale=data.lockboxScale=1f; data.pocketable=data.pouchable=true;
            // Stackable ids start with a stored count of 0.
            data.interactType=Item.InteractType.Grab; data.data=new List<string>(); if (ItemCatalog.IsStack(id)) StackData.Set(data,0);
            data.dataModules=new List<Item_Data>(); data.dataModuleSaves=new List<Item.DataModuleSave>(); data.executionModules=new List<ItemExecutionModule>();
            data.useFlags=false; data.pickupStat=""; data.unlockType=Item.UnlockType.Coin; data.upDirection=Vector3.forward; data.itemAsset=item; data.handItemAsset=hand; data.normalSprite=AdventureAssets.Icon(kind);
            item.pickupEvent=new UnityEngine.Events.UnityEvent(); item.onPlaceInInventory=new UnityEngine.Events.UnityEvent(); item.onPlaceInWorld=new UnityEngine.Events.UnityEvent(); item.onDrop=new UnityEngine.Events.UnityEvent();
            // The template's renderers, animators, lamps and lights are turned off so that only
            // the visual added below can be seen.
            foreach(var renderer in go.GetComponentsInChildren<Renderer>(true)){renderer.forceRenderingOff=true;renderer.enabled=false;}
            foreach(var animator in go.GetComponentsInChildren<Animator>(true))animator.enabled=false;
            foreach(var lamp in go.GetComponentsInChildren<CL_Lamp>(true))lamp.gameObject.SetActive(false);
            foreach(var light in go.GetComponentsInChildren<Light>(true))light.enabled=false;
            var visual=kind==AdventureKind.Torch?BlockAssets.Visual(go.transform,"Minecraft torch",BlockKind.Torch,go.layer):AdventureAssets.Visual(go.transform,go.layer,kind,0);visual.transform.localScale=Vector3.one*.4f;
            // Centres the new visual on the collider and resizes the box to fit the smaller item
            // model.
            var box=go.GetComponent<BoxCollider>();if(box!=null){visual.transform.localPosition=box.center;box.size=new Vector3(.4f,.5f,.15f);}
            DroppedItemVisuals.Attach(item,visual.transform);
            if(kind==AdventureKind.Torch){var light=go.AddComponent<NativeTorchLight>();light.owner=item;light.tip=visual.transform;}
            var prop=go.GetComponent<CL_Prop>();if(prop!=null)prop.entityPrefabID=id;
            // Parents to null only after setup, so staging is used purely for building.
            handGo.transform.SetParent(null,false);go.transform.SetParent(null,false);
            UnityEngine.Object.DontDestroyOnLoad(handGo);UnityEngine.Object.DontDestroyOnLoad(go);
            return item;
        }
    }

    internal static class AdventureRules
    {
        internal const float ShieldDelay=.25f,PearlCooldown=1f,ArrowLife=60f;
        internal const int ShieldDurability=336;

        /// <summary>
        /// Bow draw power from hold time. The value is (t² + 2t) / 3, capped at 1, and negative
        /// times count as 0. For example, 0.5 s gives 1.25 / 3 ≈ 0.42, and 1 s or more gives full
        /// power.
        /// </summary>
        internal static float BowPower(float seconds)
        {
            float t=Math.Max(0,seconds);
            return Math.Min(1,(t*t+2*t)/3);
        }

        /// <summary>
        /// Draw stage from hold time: 0 when the item is not in use, 1 below .65 s, 2 from .65 s up
        /// to .9 s, and 3 from .9 s on.
        /// </summary>
        internal static int BowStage(float seconds, bool usingItem)
        {
            if(!usingItem)return 0;
            if(seconds>=.9f)return 3;
            return seconds>=.65f?2:1;
        }

        /// <summary>
        /// Per-tick drag of .99, applied across seconds × 20 ticks. One second gives .99²⁰ ≈ .82.
        /// </summary>
        internal static float Drag(float seconds) { return (float)Math.Pow(.99,seconds*20); }

        /// <summary>
        /// Blocks only a non-environmental hit that arrives after the raise delay and from in
        /// front, meaning forwardDot &gt; 0. The type is lowercased and null counts as empty. Any
        /// type not in the list, including an empty one, is blocked.
        /// </summary>
        internal static bool ShieldBlocks(string type,bool environmental,float elapsed,float forwardDot)
        {
            if(environmental||elapsed<ShieldDelay||forwardDot<=0)return false;
            type=(type??"").ToLowerInvariant();
            return type!="falling"&&type!="fall"&&type!="fire"&&type!="heat"&&type!="steam"&&type!="on_fire"&&type!="starve"&&type!="drown"&&type!="poison"&&type!="starvation"&&type!="drowning"&&type!="enderpearl"&&type!="void";
        }
    }

    internal static class AdventureMotion
    {
        /// <summary>
        /// Each pose is built inside Z-flipping scales at its start and end. Side is ±1, and it
        /// mirrors the X offsets and the rotations for the left or right hand.
        /// </summary>
        internal static HandPose Torch(int side)
        {
            var p=HandPose.Identity.Scale(1,1,-1).Translate(side*.56f,-.52f,-.72f).Rotate(side*45,1).Translate(side*1.13f/16,.2f,.070625f).Rotate(-side*90,1).Rotate(side*25,2).Scale(68/100f,68/100f,68/100f);
            return p.Scale(1,1,-1);
        }

        internal static HandPose Bow(float seconds, bool drawing, int side)
        {
            float power=AdventureRules.BowPower(seconds),animation=seconds*20;
            var p=HandPose.Identity.Scale(1,1,-1).Translate(side*.56f,-.52f,-.72f);
            if(drawing)
            {
                // Bob starts only once power passes .1 and grows with power. It uses the draw time
                // in ticks.
                float bob=power>.1f?(float)Math.Sin((animation-.1f)*1.3f)*(power-.1f)*.004f:0;
                // While the bow is drawn, it moves toward the view, sinks back by up to .04 and
                // stretches along Z by up to 20%, scaling with power.
                p=p.Translate(side*-.2785682f,.18344387f,.15731531f).Rotate(-13.935f,0).Rotate(side*35.3f,1).Rotate(-side*9.785f,2).Translate(0,bob,power*.04f).Scale(1,1,1+power*.2f).Rotate(-side*45,1);
            }
            return p.Translate(side*1.13f/16,.2f,.070625f).Rotate(-side*90,1).Rotate(side*25,2).Scale(68/100f,68/100f,68/100f).Scale(1,1,-1);
        }

        internal static HandPose Small(int side,float throwProgress)
        {
            // throwProgress moves the item inward by up to .2 and up by up to .2 from its rest
            // spot.
            return HandPose.Identity.Translate(side*(.52f-.2f*throwProgress),-.48f+.2f*throwProgress,.8f).Rotate(side*-25,2).Scale(.55f,.55f,.55f);
        }

        internal static HandPose Shield(int side,bool blocking,float inverseHeight=0)
        {
            // The h and v offsets are in sixteenths of a unit and differ by hand and by whether
            // the shield is blocking.
            float h=side>0?(blocking?-15:-10):-(blocking?5:10),v=side>0?(blocking?3.25f:1.75f):(blocking?5:0);
            // inverseHeight is clamped to [0, 1] and lowers the shield by up to .6.
            return HandPose.Identity.Scale(1,1,-1).Translate(side*.56f,-.52f-.6f*Math.Max(0,Math.Min(1,inverseHeight)),-.72f).Translate(h/16,v/16,(blocking?-11:-10)/16f).Rotate(side*180,1).Rotate(side*(blocking?-5:5),2).Scale(1.25f,1.25f,1.25f).Translate(-.5f,-.5f,-.5f).Scale(1,1,-1);
        }
    }
}
