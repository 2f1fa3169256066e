/*
 * Builds a tree of child objects under a given parent from part-tree model data. Each part gets
 * its own object, plus a mesh and material when it has boxes, and is recorded with its rest pose.
 * Tick rebuilds every part's local position and rotation from that rest pose plus kind-specific
 * motion. That motion is driven by age, movement, walk phase and attacking, and by the pitch,
 * riding and health values stored through the setters. Armor overlay parts scroll their texture
 * and appear only at low health. Skeletons get a bow that follows the right arm, and Dispose
 * destroys the whole tree.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MineKnuckle {
/// <summary>Assembles a fitted original visual on a normal enemy model.</summary>
internal sealed class Lucky127Visual : System.IDisposable {
    private readonly GameObject root;
    private readonly GameObject model;
    private readonly LuckyMobKind kind;
    private readonly float scale;
    private readonly List<Part> parts = new List<Part>();
    /// <summary>
    /// Shared by all instances and built the first time a skeleton is created.
    /// </summary>
    private static Mesh skeletonBowMesh;
    private Transform skeletonBow,skeletonArm;
    /// <summary>
    /// A death value of -1 means not dying. Armor stays hidden once death is 0 or more.
    /// </summary>
    private float health=1,pitch,death=-1;
    private bool flash,riding;

    internal Lucky127Visual(Transform parent,LuckyMobKind kind,float scale,int variant) {
        this.kind=kind;this.scale=scale;
        root=new GameObject("Lucky original "+kind);root.layer=parent.gameObject.layer;
        root.transform.SetParent(parent,false);
        model=new GameObject("Original model parts");model.layer=root.layer;
        model.transform.SetParent(root.transform,false);
        // Cave spiders reuse the spider parts at 0.7 scale. The model is lifted 1.5 units times
        // its scale.
        float modelScale=scale*(kind==LuckyMobKind.CaveSpider ? .7f : 1f);
        model.transform.localScale=Vector3.one*modelScale;
        model.transform.localPosition=Vector3.up*(1.5f*modelScale);
        try {
            // For example, Guardian gives parts "guardian" and texture "lucky127_guardian", while
            // Zombie uses "mob_zombie".
            string part=kind==LuckyMobKind.CaveSpider ? "spider" : kind.ToString().ToLowerInvariant();
            string texture=kind==LuckyMobKind.Zombie ? "mob_zombie" : "lucky127_"+(kind==LuckyMobKind.CaveSpider ? "cave_spider" : part);
            Add(part,texture,false,false);
            if (kind==LuckyMobKind.Wither) Add("wither_armor","lucky127_wither_armor",true,false);
            if (kind==LuckyMobKind.Skeleton) {
                if (variant==1) {
                    Add("armor","lucky127_chainmail_1",false,true);
                    Add("armor_legs","lucky127_chainmail_2",false,true);
                }
                // Matching the base texture attaches the bow to the body's right arm and never to
                // an overlay arm.
                foreach (Part item in parts) if (item.Name=="right_arm" && item.Texture==texture) {
                    if (skeletonBowMesh == null) {
                        Texture2D mask=MinecraftAssets.Texture("bow_pulling_2");
                        skeletonBowMesh=ToolAssets.MakeMesh(Lucky128SkeletonBowGeometry.Build(ToolAssets.Mask(mask),mask.width,mask.height),"Original skeleton bow hand transform",true);
                    }
                    GameObject bow=AdventureAssets.Visual(model.transform,root.layer,AdventureKind.Bow,3);
                    bow.GetComponent<MeshFilter>().sharedMesh=skeletonBowMesh;
                    skeletonBow=bow.transform;skeletonArm=item.Transform;
                    // For variant 1, the same glint material fills both mesh slots.
                    if (variant==1) { Material material=HeroGlint.Material("bow_pulling_2",false);bow.GetComponent<MeshRenderer>().sharedMaterials=new[]{material,material}; }
                    break;
                }
            }
            // Running one Tick puts the parts into pose before the first frame.
            Tick(0,0,0,false,false);
        } catch { Dispose(); throw; }
    }
    private void Add(string name,string texture,bool armor,bool enchanted) {
        // Zombie and the armor layers come from LuckyMobVisualData; every other name comes from
        // Lucky127VisualData.
        LuckyMobModel data=name=="zombie" || name=="armor" || name=="armor_legs" ? LuckyMobVisualData.Get(name) : Lucky127VisualData.Get(name);
        foreach (LuckyMobPart child in data.Root.Children) {
            // The armor layer skips the hat, and the leg layer keeps only the body and the legs.
            if (name=="armor" && child.Name=="hat") continue;
            if (name=="armor_legs" && child.Name!="body" && child.Name!="left_leg" && child.Name!="right_leg") continue;
            Build(child,model.transform,data,name,texture,armor,enchanted);
        }
    }
    private void Build(LuckyMobPart p,Transform parent,LuckyMobModel data,string path,string texture,bool armor,bool enchanted) {
        GameObject go=new GameObject(p.Name);go.layer=root.layer;go.transform.SetParent(parent,false);
        // Pose values are in sixteenths with y and z negated, so (0, 24, 0) becomes (0, -1.5, 0).
        float[] pose=p.Pose;go.transform.localPosition=new Vector3(pose[0],-pose[1],-pose[2])/16f;
        go.transform.localRotation=Pose(pose[3],pose[4],pose[5]);
        Part part=new Part{Name=p.Name,Texture=texture,Transform=go.transform,Pose=pose,Armor=armor,Enchanted=enchanted};parts.Add(part);
        if (p.Boxes.Length != 0) {
            // Regular meshes are cached under a key that includes the texture; aura meshes use the
            // path alone.
            Mesh meshData=armor ? Lucky127Assets.AuraMesh(path+"/"+p.Name,p,data.Width,data.Height) :
                LuckyMobAssets.Mesh("127/"+path+"/"+p.Name+"/"+texture,p,data.Width,data.Height,texture);
            go.AddComponent<MeshFilter>().sharedMesh=meshData;
            part.Renderer=go.AddComponent<MeshRenderer>();
            part.Renderer.sharedMaterial=LuckyMobAssets.Material(texture,-1,enchanted,armor);
            part.Renderer.shadowCastingMode=ShadowCastingMode.Off;part.Renderer.receiveShadows=false;
        }
        foreach (LuckyMobPart child in p.Children) Build(child,go.transform,data,path+"/"+p.Name,texture,armor,enchanted);
    }
    /// <summary>
    /// Takes radians and applies X first, then Y, then Z, since the rightmost factor acts first. Y
    /// and Z are negated to match the flipped axes.
    /// </summary>
    private static Quaternion Pose(float x,float y,float z) {
        return Quaternion.AngleAxis(-z*Mathf.Rad2Deg,Vector3.forward)*Quaternion.AngleAxis(-y*Mathf.Rad2Deg,Vector3.up)*
            Quaternion.AngleAxis(x*Mathf.Rad2Deg,Vector3.right);
    }

    internal void SetState(float ratio,float targetPitch) { health=Mathf.Clamp01(ratio);pitch=Mathf.Clamp(targetPitch,-.7f,.7f); }
    internal void SetRiding(bool value) { riding=value; }
    internal void SetFlash(float value) {
        // Values above 0.05 turn flash on. Armor parts keep their own material.
        flash=value>.05f;
        foreach (Part p in parts) if (p.Renderer != null && !p.Armor) p.Renderer.sharedMaterial=LuckyMobAssets.Material(p.Texture,-1,p.Enchanted,false,flash);
    }
    internal void SetDeath(float value) {
        // The root tips over around Z and is raised by half the width times the sine of the angle,
        // so at 90 degrees it rises by half the width times the scale.
        death=value;float angle=LuckyMobVisualMotion.DeathAngle(value);root.transform.localRotation=Quaternion.Euler(0,0,-angle);
        root.transform.localPosition=Vector3.up*(Lucky127MobRules.Width(kind)*scale*.5f* Mathf.Sin(angle*Mathf.Deg2Rad));
    }
    internal void Tick(float age,float move,float phase,bool attacking,bool airborne) {
        LuckyMobAssets.Tick();HeroGlint.Tick();
        // The leg swing reaches 0.9 radians at full movement.
        float walk=Mathf.Cos(phase)*Mathf.Clamp01(move)*.9f;
        foreach (Part part in parts) {
            if (part.Transform == null) continue;
            float[] p=part.Pose;float rx=p[3],ry=p[4],rz=p[5];
            Vector3 pos=new Vector3(p[0],-p[1],-p[2])/16f;
            string name=part.Name;
            if (part.Armor && part.Renderer != null) {
                // Visible only at half health or less while not dying. The offset grows by 0.02
                // per unit of age on both axes and is written to the material being shared.
                part.Renderer.enabled=health<=.5f && death<0;
                var material=part.Renderer.sharedMaterial;material.mainTexture.wrapMode=TextureWrapMode.Repeat;
                Vector2 o=new Vector2(age*.02f,age*.02f);material.SetTextureOffset("_MainTex",o);if (BlockMaterialFactory.IsStandard(material.shader)) material.SetTextureOffset("_EmissionMap",o);
            }
            if (kind==LuckyMobKind.Zombie || kind==LuckyMobKind.Skeleton) {
                if (name=="right_leg") rx+=walk;
                if (name=="left_leg") rx-=walk;
                // Riding overrides the walk swing with a fixed seated leg pose.
                if (riding && (name=="right_leg" || name=="left_leg")) { rx=-1.4137167f;ry=name=="right_leg" ? .31415926f : -.31415926f;rz=name=="right_leg" ? .07853982f : -.07853982f; }
                if (name=="head") rx=pitch;
                if (name=="right_arm" || name=="left_arm") {
                    // Arms point forward at -π/2 plus the pitch; a zombie adds a swing while
                    // attacking.
                    rx=-1.5707964f+pitch+(kind==LuckyMobKind.Zombie && attacking ? Mathf.Sin(age*13)*.5f : 0);
                    ry=kind==LuckyMobKind.Skeleton ? (name=="right_arm" ? -.1f : .5f) : 0;
                }
            } else if (kind==LuckyMobKind.Wither) {
                if (name.EndsWith("head",System.StringComparison.Ordinal)) { rx=pitch;ry=name=="center_head" ? 0 : Mathf.Sin(age*.8f+(name=="right_head" ? 1 : 3))*.3f; }
                if (name=="ribcage") rx=(.065f+.05f*Mathf.Cos(age*.15f))*Mathf.PI;
                if (name=="tail") rx=(.265f+.1f*Mathf.Cos(age*.15f))*Mathf.PI;
            } else if (kind==LuckyMobKind.Spider || kind==LuckyMobKind.CaveSpider) {
                if (name=="head") rx=pitch;
                if (name.EndsWith("leg",System.StringComparison.Ordinal)) {
                    // Pairs run 0 hind, 1 middle_hind, 2 middle_front and 3 for any other leg.
                    // "middle_hind" is tested before "hind" because it contains it.
                    bool right=name.StartsWith("right",System.StringComparison.Ordinal);int pair=name.Contains("middle_hind") ? 1 : name.Contains("middle_front") ? 2 : name.Contains("hind") ? 0 : 3;
                    float side=right?-1:1;rz=side*(pair==0||pair==3?.7853982f:.5811946f);
                    ry=-side*(pair==2?-.3926991f:pair==1?.3926991f:pair==0?.7853982f:-.7853982f);
                    // Each pair is offset by a quarter cycle, so neighbouring legs move out of
                    // step.
                    ry+=Mathf.Cos(phase*2+pair*Mathf.PI*.5f)*.4f*move;rz+=side*Mathf.Abs(Mathf.Sin(phase+pair*Mathf.PI*.5f))*.35f*move;
                }
            } else if (kind==LuckyMobKind.Guardian) {
                if (name=="head") rx=pitch;
                if (name.StartsWith("tail",System.StringComparison.Ordinal)) ry=Mathf.Sin(age*5)*.2f;
                if (name=="eye") pos.x+=Mathf.Sin(age*.8f)*.03f;
            } else if (name.StartsWith("segment",System.StringComparison.Ordinal) || name.StartsWith("layer",System.StringComparison.Ordinal)) {
                // The number after the prefix sets a phase offset: "segment3" gives 3 × 0.8 = 2.4.
                if (int.TryParse(name.Substring(name.StartsWith("segment",System.StringComparison.Ordinal)?7:5),out int i)) { ry=Mathf.Cos(age*8+i*.8f)*.2f*move;pos.x+=Mathf.Sin(age*8+i*.8f)*.03f*move; }
            }
            part.Transform.localPosition=pos;part.Transform.localRotation=Pose(rx,ry,rz);
        }
        // The bow copies the arm's rotation and sits 1/16 unit to its right.
        if (skeletonBow != null && skeletonArm != null) { skeletonBow.localPosition=skeletonArm.localPosition+Vector3.right*.0625f;skeletonBow.localRotation=skeletonArm.localRotation; }
    }
    /// <summary>
    /// Deactivating first hides the tree right away, before Destroy removes it at the end of the
    /// frame.
    /// </summary>
    public void Dispose() { if (root!=null) { root.SetActive(false);Object.Destroy(root); } parts.Clear(); }
    private sealed class Part { internal string Name,Texture;internal Transform Transform;internal float[] Pose;internal MeshRenderer Renderer;internal bool Armor,Enchanted; }
}
}
