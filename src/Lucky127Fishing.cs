/*
 * Runs fishing-rod casts for the local player. Using a rod spawns a bobber with a line, and using
 * it again reels the bobber in and may yank a hooked entity toward the player. Tick moves every
 * cast through flight, attachment to a creature or a surface, and retrieval, and removes casts
 * that time out, go out of range, lose their anchor, or are blocked from view. All casts share one
 * lazily created root object and shared bobber and line assets. Sizes scale by the world's block
 * size.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MineKnuckle;

internal static class Lucky127Fishing {
    /// <summary>
    /// Mutable per-cast record. Position is the bobber's world position, LocalAttachment is that
    /// position in the anchor's local space, Age counts time since casting, and Reel counts time
    /// since retrieval began.
    /// </summary>
    private sealed class Cast {
        internal Item Rod;internal MineTool Tool;internal ENT_Player Owner;internal GameObject Object;internal LineRenderer Line;
        internal Vector3 Position,Velocity,LocalAttachment;internal GameEntity Hooked;internal Collider Surface;
        internal float Age,Size,Reel;internal bool Attached,Retrieving;
    }

    private static readonly List<Cast> casts=new();
    private static GameObject root;
    private static Material bobberMaterial,lineMaterial;
    private static Mesh bobberMesh;
    /// <summary>
    /// Created on demand, so calling Clear and then casting again recreates it.
    /// </summary>
    private static Transform Root {get {if(root==null)root=new GameObject("MineKnuckle fishing lines");return root.transform;}}

    internal static bool IsCast(Item rod)=>rod!=null&&casts.Exists(c=>c.Rod==rod);

    /// <summary>
    /// Returns a line only for a cast by the current player's held rod, and only while that line is
    /// visible and has at least two world-space points.
    /// </summary>
    internal static bool TryGetPortraitLine(MineTool tool,out LineRenderer line){
        line=null;
        if(tool==null||!tool.StillHolding||tool.item==null)return false;
        for(int i=0;i<casts.Count;i++){
            var cast=casts[i];
            if(cast.Tool==tool&&cast.Rod==tool.item&&cast.Owner==ENT_Player.GetPlayer()&&
               cast.Object!=null&&cast.Object.activeInHierarchy&&cast.Line!=null&&cast.Line.enabled&&
               cast.Line.useWorldSpace&&cast.Line.positionCount>=2){
                line=cast.Line;return true;
            }
        }
        return false;
    }

    internal static HandPose Pose(Item rod,int side){
        // The swing sample uses a fixed 0.30 with no cast, the reel time while retrieving, and the
        // age otherwise, so the hand animates through the cast and the reel. The order of
        // translations and rotations is significant.
        var cast=casts.Find(c=>c.Rod==rod);SwingPose sample=ToolSwing.Sample(cast==null?.30f:cast.Retrieving?cast.Reel:cast.Age,side);
        var pose=HandPose.Identity;
        pose=pose.Translate(sample.X,sample.Y,sample.Z);pose=pose.Rotate(sample.YawBefore,1);pose=pose.Rotate(sample.Roll,2);
        pose=pose.Rotate(sample.Pitch,0);pose=pose.Rotate(sample.YawAfter,1);pose=pose.Translate(0f,.10f,-.05f);
        return pose.Rotate(-90f,1).Rotate(25f,2).Scale(.68f,.68f,.68f);
    }

    internal static void Use(MineTool tool){
        if(tool==null||!tool.Available||tool.item==null||tool.item.prefabName!="WK_MineKnuckleFishingRod")return;
        var player=tool.hand.GetPlayer();var plugin=MineKnucklePlugin.Instance;
        if(player==null||player.dead||player.cam==null||plugin==null||!plugin.World.Ready)return;
        var existing=casts.Find(c=>c.Rod==tool.item);
        // A second use on a rod that is already cast retrieves it instead of casting again.
        if(existing!=null){Retrieve(existing);tool.Swing();return;}
        // No more than two casts can exist at once.
        if(casts.Count>=2)return;
        GameObject go=null;
        try{
            EnsureAssets();
            go=new GameObject("Minecraft fishing bobber"){layer=plugin.World.Layer};go.transform.SetParent(Root,false);
            // Launches from just below the camera at 22 blocks/s forward plus 2 blocks/s upward.
            float size=plugin.World.Size;Vector3 origin=player.cam.transform.position-player.cam.transform.up*(.05f*size);
            go.transform.position=origin;go.transform.localScale=Vector3.one*(size*.3f);
            go.AddComponent<MeshFilter>().sharedMesh=bobberMesh;var renderer=go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial=bobberMaterial;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
            var lineObject=new GameObject("Fishing line"){layer=plugin.World.Layer};lineObject.transform.SetParent(go.transform,false);
            // 17 points give 16 segments for the sagging curve drawn in Draw.
            var line=lineObject.AddComponent<LineRenderer>();line.sharedMaterial=lineMaterial;line.positionCount=17;line.useWorldSpace=true;
            line.startWidth=line.endWidth=.012f*size;line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;line.receiveShadows=false;
            line.numCornerVertices=0;line.numCapVertices=0;
            var cast=new Cast{Rod=tool.item,Tool=tool,Owner=player,Object=go,Line=line,Size=size,Position=origin,
                Velocity=(player.cam.transform.forward*(22f*size))+(Vector3.up*(size*2f))};
            casts.Add(cast);Draw(cast);tool.Swing();MinecraftAudio.Creature("entity_bobber_castfast",origin,.5f,Random.Range(.9f,1.1f));
        }catch{
            if(go!=null)Object.Destroy(go);
            throw;
        }
    }

    private static void EnsureAssets(){
        if(bobberMaterial==null)bobberMaterial=BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(),
            MinecraftAssets.Texture("fishing_hook"),Vector2.one,"Minecraft fishing hook");
        if(lineMaterial==null){
            // Falls back to Unlit/Color and throws if neither shader can be found.
            var shader=Shader.Find("Sprites/Default")??Shader.Find("Unlit/Color");
            if(shader==null)throw new System.InvalidOperationException("Fishing line shader unavailable.");
            lineMaterial=new Material(shader){name="Minecraft black fishing line",color=new Color(.08f,.065f,.05f,1f)};
        }
        if(bobberMesh==null){Texture2D texture=MinecraftAssets.Texture("fishing_hook");
            bobberMesh=ToolAssets.MakeMesh(PixelGeometry.Flat(ToolAssets.Mask(texture),texture.width,texture.height),
                "Minecraft fishing hook billboard");}
    }

    /// <summary>
    /// Iterates over a copy because Remove changes the list during the loop.
    /// </summary>
    internal static void Tick(float dt){
        if(!MineKnucklePlugin.GameplayReady()){Clear();return;}
        dt=Lucky127ItemRules.Delta(dt);if(dt<=0f)return;
        foreach(var cast in casts.ToArray()){
            if(cast.Object==null||cast.Owner==null||cast.Owner.cam==null||cast.Owner.dead||
               cast.Owner!=ENT_Player.GetPlayer()||cast.Tool==null||!cast.Tool.StillHolding||cast.Rod==null||cast.Rod.hasBeenDestroyed){Remove(cast);continue;}
            cast.Age+=dt;
            // Casts expire after 30 seconds, or when the bobber is more than 24 blocks from the
            // camera.
            if(cast.Age>30f||Vector3.Distance(cast.Owner.cam.transform.position,cast.Position)>24f*cast.Size){Remove(cast);continue;}
            if(cast.Retrieving){
                cast.Reel+=dt;Vector3 tip=RodTip(cast);
                // Reels in at 70 blocks/s and ends after 0.35 seconds, or once the bobber is
                // within 0.25 blocks of the tip.
                cast.Position=Vector3.MoveTowards(cast.Position,tip,70f*cast.Size*dt);
                if(cast.Reel>=.35f||Vector3.Distance(cast.Position,tip)<.25f*cast.Size){Remove(cast);continue;}
            }else if(cast.Attached){
                // Attached bobbers follow their anchor through the stored local point, and are
                // dropped when the anchor dies, is disabled, or is hidden.
                if(cast.Hooked!=null){if(cast.Hooked.dead||!cast.Hooked.gameObject.activeInHierarchy){Remove(cast);continue;}
                    cast.Position=cast.Hooked.transform.TransformPoint(cast.LocalAttachment);}
                else if(cast.Surface!=null){if(!cast.Surface.enabled||!cast.Surface.gameObject.activeInHierarchy){Remove(cast);continue;}
                    cast.Position=cast.Surface.transform.TransformPoint(cast.LocalAttachment);}
                else{Remove(cast);continue;}
                if(Occluded(cast)){Remove(cast);continue;}
            }else{
                // Flight uses substeps of at most 0.02 seconds, so a fast bobber cannot skip
                // through thin colliders; a dt of 0.05 runs as 0.02, 0.02 and 0.01. Gravity adds
                // 12 blocks/s² after each step that hits nothing.
                float remaining=dt;
                while(remaining>0f&&!cast.Attached){
                    float step=Mathf.Min(remaining,.02f);remaining-=step;Vector3 move=cast.Velocity*step;
                    if(Trace(cast.Owner,cast.Position,move,.07f*cast.Size,out var hit)){
                        // The bobber is pushed 0.025 blocks off the hit surface along the normal.
                        cast.Position=hit.point+hit.normal*(.025f*cast.Size);cast.Attached=true;cast.Velocity=Vector3.zero;
                        var g=BlastCombat.Entity(hit.collider);
                        // Only damageable, living non-player entities that are not props get
                        // hooked; any other hit fastens the bobber to the collider.
                        if(g!=null&&g!=cast.Owner&&!(g is ENT_Player)&&!(g is CL_Prop)&&g.damageable&&!g.dead){
                            cast.Hooked=g;cast.LocalAttachment=g.transform.InverseTransformPoint(cast.Position);
                            MinecraftAudio.Pickup(cast.Position);
                        }else{cast.Surface=hit.collider;cast.LocalAttachment=hit.collider.transform.InverseTransformPoint(cast.Position);}
                    }else{
                        cast.Position+=move;cast.Velocity+=Vector3.down*(12f*cast.Size*step);
                    }
                }
            }
            Draw(cast);
        }
    }

    private static void Retrieve(Cast cast){
        if(cast.Retrieving)return;
        // A pull applies only if the hooked entity is alive, visible, within 24 blocks, and the
        // pull magnitude is above zero. The impulse is capped by the distance-based limit before
        // being scaled by 10 into AddForce.
        if(cast.Hooked!=null&&!cast.Hooked.dead&&!Occluded(cast)){
            Vector3 toPlayer=cast.Owner.transform.position-cast.Hooked.transform.position;
            float blocks=toPlayer.magnitude/cast.Size;
            float magnitude=Lucky127ItemRules.PullMagnitude(blocks);
            if(magnitude>0f&&blocks<=24f){
                Vector3 velocity=toPlayer.normalized*(magnitude*cast.Size)+Vector3.up*(Lucky127ItemRules.PullLift(blocks)*cast.Size);
                cast.Hooked.AddForce(Vector3.ClampMagnitude(velocity,Lucky127ItemRules.PullImpulseLimit(blocks)*cast.Size)*10f);
            }
        }
        // Clears the anchor and starts the reel timer, so Tick moves the bobber back from this
        // point on.
        cast.Hooked=null;cast.Surface=null;cast.Attached=false;cast.Retrieving=true;cast.Reel=0f;
        // Random.Range with ints excludes the maximum, so this plays retrieve1 or retrieve2.
        MinecraftAudio.Creature("entity_bobber_retrieve"+Random.Range(1,3),cast.Owner.transform.position,.35f,2.4f);
    }

    /// <summary>
    /// Projects the rod-model point (0.375, 0.4375, 0) through the hand pose and the held-tool
    /// camera, then re-places it 0.55 blocks in front of the player camera at the same viewport
    /// position. Without that camera it uses a fixed offset of 0.3 blocks sideways and 0.2 blocks
    /// down.
    /// </summary>
    private static Vector3 RodTip(Cast cast){
        if(cast.Tool!=null&&cast.Tool.foodModel!=null){
            var camera=HeldToolView.RenderingCamera(cast.Owner,cast.Tool.foodModel.layer);
            if(camera!=null){
                var projection=HeldToolView.Projection(camera);
                var tip=projection.Project(Pose(cast.Rod,cast.Tool.hand.id==0?-1:1).Transform(new ToolPoint(.375f,.4375f,0f)));
                Vector3 viewport=camera.WorldToViewportPoint(camera.transform.TransformPoint(new Vector3(tip.X,tip.Y,tip.Z)));
                viewport.z=.55f*cast.Size;return cast.Owner.cam.ViewportToWorldPoint(viewport);
            }
        }
        return cast.Owner.cam.transform.position+cast.Owner.cam.transform.right*(cast.Tool!=null&&cast.Tool.hand.id==0?-.3f:.3f)*cast.Size
            -cast.Owner.cam.transform.up*.2f*cast.Size;
    }

    private static void Draw(Cast cast){
        cast.Object.transform.position=cast.Position;cast.Object.transform.rotation=cast.Owner.cam.transform.rotation;
        // The sag is 5% of the line length, capped at 2 blocks, so a 10-block line sags 0.5
        // blocks. 4t(1-t) reaches 1 at the midpoint and 0 at both ends, and the line runs straight
        // while reeling in.
        Vector3 start=RodTip(cast);float sag=cast.Retrieving?0f:Mathf.Min(2f*cast.Size,Vector3.Distance(start,cast.Position)*.05f);
        for(int i=0;i<=16;i++){float t=i/16f;cast.Line.SetPosition(i,Vector3.Lerp(start,cast.Position,t)+
            (Vector3.down*(4f*t*(1f-t)*sag)));}
    }

    /// <summary>
    /// Traces from the camera to the bobber. Hitting the bobber's own anchor does not count, and
    /// any other hit counts only if it is at least 0.08 blocks short of the bobber.
    /// </summary>
    private static bool Occluded(Cast cast){
        Vector3 start=cast.Owner.cam.transform.position,move=cast.Position-start;
        if(!Trace(cast.Owner,start,move,.015f*cast.Size,out var hit))return false;
        if(cast.Hooked!=null&&BlastCombat.Entity(hit.collider)==cast.Hooked)return false;
        if(cast.Surface!=null&&hit.collider==cast.Surface)return false;
        return hit.distance<move.magnitude-.08f*cast.Size;
    }

    /// <summary>
    /// Returns the nearest valid hit along the sphere sweep. The ~4 mask excludes layer 2, and the
    /// sweep ignores the player's own colliders, held items, stored items, and triggers that are
    /// not part of an entity. A move shorter than about 0.0003 never hits anything.
    /// </summary>
    internal static bool Trace(ENT_Player player,Vector3 start,Vector3 move,float radius,out RaycastHit nearest){
        nearest=default;float nearestDistance=float.MaxValue;bool found=false;
        if(move.sqrMagnitude<1e-7f)return false;
        foreach(var hit in Physics.SphereCastAll(start,radius,move.normalized,move.magnitude,~4,QueryTriggerInteraction.Collide)){
            var collider=hit.collider;if(collider==null||collider==player.cCon||collider==player.capsuleCollider||
               collider.transform.IsChildOf(player.transform)||collider.GetComponentInParent<HandItem>()!=null||StoredItems.ColliderIsStored(collider))continue;
            var entity=BlastCombat.Entity(collider);
            if(entity==player||(collider.isTrigger&&entity==null))continue;
            if(hit.distance<nearestDistance){nearest=hit;nearestDistance=hit.distance;found=true;}
        }
        return found;
    }

    /// <summary>
    /// Shifts every cast vertically by the same amount and ignores non-finite input. Stored
    /// positions are moved too, so the next Tick does not pull the bobbers back.
    /// </summary>
    internal static void Offset(float amount){
        if(!Lucky127ItemRules.Finite(amount))return;
        Vector3 delta=Vector3.up*amount;
        if(root!=null)root.transform.position+=delta;
        foreach(var cast in casts){cast.Position+=delta;if(cast.Object!=null&&cast.Owner!=null)Draw(cast);}
    }

    private static void Remove(Cast cast){
        casts.Remove(cast);
        // Deactivating first hides the bobber at once, since Destroy takes effect only later.
        if(cast.Object!=null){cast.Object.SetActive(false);Object.Destroy(cast.Object);}
    }

    internal static void Clear(){foreach(var cast in casts.ToArray())Remove(cast);if(root!=null)Object.Destroy(root);root=null;}

    /// <summary>
    /// Destroys the materials this class created; the mesh is only dereferenced.
    /// </summary>
    internal static void Dispose(){
        Clear();if(bobberMaterial!=null)Object.Destroy(bobberMaterial);if(lineMaterial!=null)Object.Destroy(lineMaterial);
        lineMaterial=null;bobberMaterial=null;bobberMesh=null;
    }
}
