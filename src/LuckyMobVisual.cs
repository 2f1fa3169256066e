/*
 * Builds and animates a mob's on-screen body from a tree of model parts, and hands every call to a
 * Lucky127Visual instead when the kind is one of Lucky127MobRules' extra kinds. The constructor
 * creates a poseRoot, with a scaled root under it, and adds one or more textured model layers for
 * the kind. Each layer is walked recursively and every part's rest pose is recorded. Tick then
 * rebuilds each part's transform from that rest pose plus procedural motion. The setters only
 * store state that Tick and ApplyRootPose read, so their effect appears on the next Tick; SetDeath
 * is the exception.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    /// <summary>
    /// Instances come only from Create. When extra is set, root, poseRoot and parts stay empty and
    /// each public method forwards to extra.
    /// </summary>
    internal sealed class LuckyMobVisual : IDisposable
    {
        /// <summary>
        /// poseRoot carries whole-body tilts (death, a beached squid) while root carries scale and
        /// the foot offset, so the two never overwrite each other.
        /// </summary>
        private readonly GameObject root; private readonly GameObject poseRoot; private GameObject drinkBottle; private Lucky127Visual extra;
        /// <summary>
        /// A negative deathAge means alive; fuse holds the creeper's fuse progress after
        /// LuckyMobVisualMotion.Unit.
        /// </summary>
        private readonly List<Part> parts = new List<Part>(); private readonly LuckyMobKind kind; private bool sitting, flashing, drinking; private bool panicking, onLand, lastAirborne; private float deathAge = -1f, fuse;
        /// <summary>
        /// The last Tick inputs are cached so SetDeath can re-apply the root pose between ticks.
        /// </summary>
        private float lastAge, lastMove; private readonly float baseScale, feetPixels, worldScale;
        private LuckyMobVisual(Transform parent, LuckyMobKind kind, float scale, int variant, int collar)
        {
            // Per-kind size factor times caller scale; a Slime at scale 1 gets baseScale 2.
            // feetPixels is the model-space height of the feet in 1/16 units, so a cow at scale 1
            // is lifted by 24/16 = 1.5.
            this.kind = kind; worldScale = scale; float a = kind == LuckyMobKind.Slime || kind == LuckyMobKind.MagmaCube ? 2f : kind == LuckyMobKind.Bat ? .65f : kind == LuckyMobKind.Rabbit || kind == LuckyMobKind.KillerRabbit ? .6f : kind == LuckyMobKind.Cat ? .8f : kind == LuckyMobKind.Squid ? .65f : 1f; baseScale = scale * a; feetPixels = kind == LuckyMobKind.Ghast ? 25.6f : kind == LuckyMobKind.Squid ? 33f : 24f;
            // Returning here leaves root and poseRoot null, which ApplyRootPose and Tick check
            // for.
            if (Lucky127MobRules.IsExtra(kind)) { extra = new Lucky127Visual(parent, kind, scale, variant); return; }
            poseRoot = new GameObject("Minecraft " + kind + " pose"); poseRoot.layer = parent.gameObject.layer; poseRoot.transform.SetParent(parent, false);
            root = new GameObject("Minecraft " + kind + " visual"); root.layer = parent.gameObject.layer; root.transform.SetParent(poseRoot.transform, false);
            // Model parts hang downward from the root origin, so lifting root by feetPixels/16
            // puts the feet at the parent's origin.
            root.transform.localScale = Vector3.one * baseScale; root.transform.localPosition = Vector3.up * (feetPixels / 16f * baseScale);
            try {
                switch (kind)
                {
                    case LuckyMobKind.Cow: Add("cow", "mob_cow"); break; case LuckyMobKind.Pig: Add("pig", "mob_pig"); break;
                    // The fur is a second layer over the same skeleton, tinted with dye variant %
                    // 16.
                    case LuckyMobKind.Sheep: Add("sheep", "mob_sheep"); Add("sheep_fur", "mob_sheep_fur", variant % 16); break;
                    case LuckyMobKind.Chicken: Add("chicken", "mob_chicken"); break;
                    case LuckyMobKind.Rabbit: case LuckyMobKind.KillerRabbit:
                        // Adding 6 before the second modulo keeps the index in 0..5 for negative
                        // variants: variant -1 gives (-1 + 6) % 6 = 5, "salt".
                        string[] rabbits = { "brown", "white", "black", "white_splotched", "gold", "salt" }; Add("rabbit", "mob_rabbit_" + (kind == LuckyMobKind.KillerRabbit ? "caerbannog" : rabbits[(variant % 6 + 6) % 6])); break;
                    case LuckyMobKind.Squid: Add("squid", "mob_squid"); break;
                    // The translucent charge overlay is added for any non-negative variant,
                    // including Create's default of 0, so only a negative variant yields a creeper
                    // without it.
                    case LuckyMobKind.Creeper: Add("creeper", "mob_creeper"); if (variant >= 0) Add("creeper_charge", "mob_creeper_charge", -1, false, true); break;
                    case LuckyMobKind.GiantZombie: Add("zombie", "mob_zombie"); break;
                    case LuckyMobKind.Bob: Add("zombie", "mob_zombie"); Add("armor", "mob_diamond_armor_1", -1, true); Add("armor_legs", "mob_diamond_armor_2", -1, true);
                        // The sword is parented to the zombie-layer right arm, so it follows that
                        // arm's swing in Tick.
                        if (parts.Find(p => p.Layer == "zombie" && p.Name == "right_arm") is Part arm)
                        {
                            GameObject sword = ToolAssets.PickaxeVisual(arm.Transform, root.layer, ToolKind.Sword);
                            sword.transform.localPosition = new Vector3(0f, -.55f, 0f); sword.transform.localScale = Vector3.one * .8f;
                            sword.transform.localRotation = Quaternion.Euler(0f, 90f, -45f);
                        }
                        break;
                    case LuckyMobKind.Witch: Add("witch", "mob_witch");
                        // The bottle hangs from root rather than a part and stays hidden until
                        // SetDrinking shows it.
                        drinkBottle = LuckyMobAssets.DrinkingBottle(root.transform, root.layer);
                        drinkBottle.transform.localPosition = new Vector3(0f, -.05f, .52f); drinkBottle.transform.localRotation = Quaternion.Euler(0f, 0f, -20f);
                        drinkBottle.transform.localScale = Vector3.one * .45f; drinkBottle.SetActive(false); break;
                    case LuckyMobKind.Bat: Add("bat", "mob_bat"); break;
                    // Both layers use mob_slime; only the second is translucent, and SetFlash
                    // leaves translucent parts alone.
                    case LuckyMobKind.Slime: Add("slime_outer", "mob_slime"); Add("slime", "mob_slime", -1, false, true); break;
                    case LuckyMobKind.MagmaCube: Add("magma", "mob_magma"); break;
                    // An explicit collar colour wins, otherwise variant % 16 is used. The collar
                    // is a second copy of the wolf skeleton, animated by the same part names.
                    case LuckyMobKind.Wolf: Add("wolf", "mob_wolf"); Add("wolf", "mob_wolf_collar", collar >= 0 ? collar % 16 : variant % 16); break;
                    case LuckyMobKind.Ghast: Add("ghast", "mob_ghast"); break;
                    case LuckyMobKind.Villager: Add("villager", "mob_villager_complete"); break;
                    case LuckyMobKind.Horse: case LuckyMobKind.SkeletonHorse: case LuckyMobKind.ZombieHorse:
                        string[] colors = { "white", "creamy", "chestnut", "brown", "black", "gray", "darkbrown" };
                        Add("horse", "mob_horse_" + (kind == LuckyMobKind.ZombieHorse ? "zombie" : kind == LuckyMobKind.SkeletonHorse ? "skeleton" : colors[(variant % 7 + 7) % 7])); break;
                    case LuckyMobKind.Llama: string[] llamas = { "creamy", "white", "brown", "gray" }; Add("llama", "mob_llama_" + llamas[(variant % 4 + 4) % 4]); break;
                    case LuckyMobKind.Cat: string[] cats = { "tabby", "black", "red", "siamese", "british_shorthair", "calico", "persian", "ragdoll", "white", "jellie", "all_black" };
                        // With no collar given, the cat collar uses dye 14.
                        Add("cat", "mob_cat_" + cats[(variant % 11 + 11) % 11]); Add("cat", "mob_cat_collar", collar >= 0 ? collar % 16 : 14); break;
                    // The catch below destroys whatever was already built before rethrowing, so a
                    // failed build leaves no objects under the parent.
                    default: throw new ArgumentOutOfRangeException("kind");
                }
                // An initial Tick with zero movement places every part in its rest pose.
                Tick(0f, 0f, 0f, false, false);
            } catch { Dispose(); throw; }
        }
        /// <summary>
        /// Rejects a null parent and any scale that is NaN, infinite, zero or negative before any
        /// object is created.
        /// </summary>
        internal static LuckyMobVisual Create(Transform parent, LuckyMobKind kind, float scale, int variant = 0, int collar = -1)
        { if (parent == null || float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0f) throw new ArgumentException("Invalid mob visual parent/scale."); return new LuckyMobVisual(parent, kind, scale, variant, collar); }
        /// <summary>
        /// Position, Rotation and Pose hold the rest pose that Tick restarts from each frame;
        /// Texture, Dye, Enchanted and Translucent are kept so materials can be rebuilt for
        /// flashing or the ghast's texture swap.
        /// </summary>
        private sealed class Part { internal string Name, Layer, Texture; internal Transform Transform; internal float[] Pose; internal Vector3 Position; internal Quaternion Rotation; internal MeshRenderer Renderer; internal int Dye; internal bool Enchanted, Translucent; }
        /// <summary>
        /// The model name serves as the layer tag that Tick and Build filter on and as the start of
        /// each part's mesh key.
        /// </summary>
        private void Add(string model, string texture, int dye = -1, bool enchanted = false, bool translucent = false)
        { LuckyMobModel visual = LuckyMobVisualData.Get(model); foreach (LuckyMobPart part in visual.Root.Children) Build(part, root.transform, visual, model, texture, model, dye, enchanted, translucent); }
        /// <summary>
        /// Builds one part and, after it, all its children under its transform. A filtered-out part
        /// returns early, so its whole subtree is skipped.
        /// </summary>
        private void Build(LuckyMobPart definition, Transform parent, LuckyMobModel model, string layer, string texture, string path, int dye, bool enchanted, bool translucent)
        {
            string name = definition.Name;
            if (layer == "horse" && (name.IndexOf("baby", StringComparison.Ordinal) >= 0 || name.IndexOf("saddle", StringComparison.Ordinal) >= 0)) return;
            if (layer == "llama" && (name == "left_chest" || name == "right_chest")) return;
            if (layer == "armor" && name == "hat") return;
            if (layer == "armor_legs" && name != "body" && name != "left_leg" && name != "right_leg") return;
            GameObject obj = new GameObject(name); obj.layer = root.layer; obj.transform.SetParent(parent, false);
            // Pose holds three pixel offsets and three radian angles; y and z are negated and
            // divided by 16, so (0, 12, -2) becomes (0, -0.75, 0.125).
            float[] p = definition.Pose; Vector3 local = new Vector3(p[0], -p[1], -p[2]) / 16f; Quaternion rotation = Pose(p[3], p[4], p[5]); obj.transform.localPosition = local; obj.transform.localRotation = rotation;
            Part part = new Part { Name = name, Layer = layer, Texture = texture, Transform = obj.transform, Pose = p, Position = local, Rotation = rotation, Dye = dye, Enchanted = enchanted, Translucent = translucent }; parts.Add(part);
            // The mesh key joins path, name and texture, so the same part with another texture
            // gets its own mesh. Parts with no boxes or an empty mesh stay as plain pivots with a
            // null Renderer, which SetFlash and Tick skip.
            if (definition.Boxes.Length > 0) { Mesh mesh = LuckyMobAssets.Mesh(path + "/" + name + "/" + texture, definition, model.Width, model.Height, texture); if (mesh.vertexCount > 0) { obj.AddComponent<MeshFilter>().sharedMesh = mesh; part.Renderer = obj.AddComponent<MeshRenderer>(); part.Renderer.sharedMaterial = LuckyMobAssets.Material(texture, dye, enchanted, translucent); part.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; part.Renderer.receiveShadows = false; } }
            foreach (LuckyMobPart child in definition.Children) Build(child, obj.transform, model, layer, texture, path + "/" + name, dye, enchanted, translucent);
        }
        /// <summary>
        /// The product applies the X rotation first, then Y, then Z; y and z are negated to match
        /// the axis flips in Build.
        /// </summary>
        private static Quaternion Pose(float x, float y, float z) { return Quaternion.AngleAxis(-z * Mathf.Rad2Deg, Vector3.forward) * Quaternion.AngleAxis(-y * Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(x * Mathf.Rad2Deg, Vector3.right); }
        internal void SetSitting(bool value) { if (extra != null) { extra.SetRiding(value); return; } sitting = value; }
        /// <summary>
        /// The bottle is shown only while alive (deathAge negative).
        /// </summary>
        internal void SetDrinking(bool value) { drinking = value; if (drinkBottle != null) drinkBottle.SetActive(value && deathAge < 0f); }
        internal void SetPanicking(bool value) { panicking = value; } internal void SetOnLand(bool value) { onLand = value; } internal void SetFuse(float progress) { fuse = LuckyMobVisualMotion.Unit(progress); }
        /// <summary>
        /// Re-applies the root pose at once with the cached Tick values, so the death tilt starts
        /// without waiting for the next Tick.
        /// </summary>
        internal void SetDeath(float age) { if (extra != null) { extra.SetDeath(age); return; } deathAge = age; if (drinkBottle != null && age >= 0f) drinkBottle.SetActive(false); ApplyRootPose(lastAge, lastMove, lastAirborne); }
        internal void SetExtraState(float health, float pitch) { if (extra != null) extra.SetState(health, pitch); }
        private void ApplyRootPose(float age, float move, bool airborne)
        {
            if (root == null || poseRoot == null) return;
            // A creeper stands 8% taller by default; CreeperScale then supplies the fuse-driven
            // width and an extra height swell.
            float sx = 1f, sy = kind == LuckyMobKind.Creeper ? 1.08f : 1f;
            if (kind == LuckyMobKind.Creeper) { float swell; LuckyMobVisualMotion.CreeperScale(fuse, out sx, out swell); sy *= swell; }
            // Slime squash keeps volume roughly constant, since sx·sx·sy = 1: sy 0.88 gives sx ≈
            // 1.066, and the airborne stretch of 1.1 gives sx ≈ 0.953.
            if (kind == LuckyMobKind.Slime) { sy = airborne ? 1.1f : 1f - .12f * Mathf.Abs(Mathf.Sin(age * 6f)) * move; sx = 1f / Mathf.Sqrt(sy); }
            root.transform.localScale = new Vector3(sx, sy, sx) * baseScale;
            // The lift scales with sy, so the feet stay on the ground while the body squashes.
            root.transform.localPosition = Vector3.up * (feetPixels / 16f * baseScale * sy);
            // Resetting first stops earlier tilts from lingering once their condition ends.
            poseRoot.transform.localRotation = Quaternion.identity; poseRoot.transform.localPosition = Vector3.zero;
            // A beached or dead squid lies on its side at 90° about z, wobbling ±5° while alive.
            // The offset moves the rotated point (feetPixels - 8)/16·baseScale above the origin to
            // .29·worldScale. Any other dying mob tips over by DeathAngle and rises by half its
            // width times the sine of the angle, so at 90° it rests on its side.
            if (kind == LuckyMobKind.Squid && (onLand || deathAge >= 0f))
            {
                Quaternion pose = Quaternion.AngleAxis(90f + (deathAge >= 0f ? 0f : Mathf.Sin(age * 6f) * 5f), Vector3.forward);
                poseRoot.transform.localRotation = pose;
                poseRoot.transform.localPosition = Vector3.up * (.29f * worldScale) - pose * (Vector3.up * ((feetPixels - 8f) / 16f * baseScale));
            }
            else if (deathAge >= 0f) { float angle = LuckyMobVisualMotion.DeathAngle(deathAge); poseRoot.transform.localRotation = Quaternion.AngleAxis(-angle, Vector3.forward); poseRoot.transform.localPosition = Vector3.up * (LuckyMobRules.Width(kind) * worldScale * .5f * Mathf.Sin(angle * Mathf.Deg2Rad)); }
        }
        /// <summary>
        /// Amounts above .05 count as flashing. Materials are swapped only when that state changes,
        /// and translucent parts are skipped.
        /// </summary>
        internal void SetFlash(float amount)
        {
            if (extra != null) { extra.SetFlash(amount); return; } bool value = amount > .05f; if (value == flashing) return; flashing = value;
            foreach (Part part in parts) if (part.Renderer != null && !part.Translucent) part.Renderer.sharedMaterial = LuckyMobAssets.Material(part.Texture, part.Dye, part.Enchanted, part.Translucent, value);
        }
        internal void Tick(float age, float movement, float phase, bool attacking, bool airborne)
        {
            // Movement is clamped to 0..1 before anything uses it.
            if (extra != null) { extra.Tick(age, movement, phase, attacking, airborne); return; } if (root == null) return; LuckyMobAssets.Tick(); lastAge = age; lastMove = Mathf.Clamp01(movement); lastAirborne = airborne;
            // s is the leg swing in radians, up to 0.9 at full movement (phase 0, move 1 gives
            // 0.9); panic speeds the cycle by 1.5. burn keeps only the positive half of a sine
            // wave and drives the rabbit hop.
            float move = lastMove, s = Mathf.Cos(phase * (panicking ? 1.5f : 1f)) * move * .9f, other = -s; float burn = Mathf.Max(0f, Mathf.Sin(age * 7f)) * move;
            ApplyRootPose(age, move, airborne);
            // While the fuse burns, the flash toggles by CreeperFlash through SetFlash's change
            // check.
            if (kind == LuckyMobKind.Creeper && fuse > 0f) SetFlash(LuckyMobVisualMotion.CreeperFlash(fuse) ? 1 : 0);
            foreach (Part part in parts)
            {
                // Each frame starts from the stored rest pose, so every offset below is absolute
                // and never builds up across frames.
                if (part.Transform == null) continue; float rx = part.Pose[3], ry = part.Pose[4], rz = part.Pose[5]; Vector3 position = part.Position; string n = part.Name;
                // Diagonal legs swing together: right hind with left front, and their opposites
                // get -s. Bipeds use right_leg and left_leg.
                if (n == "right_hind_leg" || n == "left_front_leg" || n == "right_leg") rx += s;
                if (n == "left_hind_leg" || n == "right_front_leg" || n == "left_leg") rx += other;
                switch (kind)
                {
                    // Zombie arms are held straight out at -π/2, swinging fast while attacking and
                    // barely moving otherwise.
                    case LuckyMobKind.GiantZombie: case LuckyMobKind.Bob: if (n == "right_arm" || n == "left_arm") { rx = -Mathf.PI / 2f + (attacking ? Mathf.Sin(age * 13f) * .6f : Mathf.Sin(age * 1.5f) * .05f); rz += (n == "right_arm" ? 1 : -1) * .08f; } break;
                    // Chicken wings flap only while airborne; on the ground they rest at 0.1 rad.
                    case LuckyMobKind.Chicken: if (n == "right_wing" || n == "left_wing") rz = (n == "right_wing" ? -1 : 1) * (airborne ? .35f + Mathf.Abs(Mathf.Sin(age * 14f)) * 1.2f : .1f); break;
                    case LuckyMobKind.Rabbit: case LuckyMobKind.KillerRabbit: if (n.EndsWith("hind_foot", StringComparison.Ordinal)) rx = burn * .85f; else if (n.EndsWith("haunch", StringComparison.Ordinal)) rx += burn * .5f; else if (n.EndsWith("front_leg", StringComparison.Ordinal)) rx = part.Pose[3] - burn * .65f; break;
                    case LuckyMobKind.Squid: if (n.StartsWith("tentacle", StringComparison.Ordinal)) rx = .35f + (.5f + .5f * Mathf.Sin(age * 2f + phase)) * .65f; break;
                    case LuckyMobKind.Bat: if (n == "right_wing") ry = -.45f - Mathf.Cos(age * 18f + phase) * .75f; if (n == "left_wing") ry = .45f + Mathf.Cos(age * 18f + phase) * .75f; if (n == "right_wing_tip") ry = -.6f - Mathf.Cos(age * 18f + phase) * .4f; if (n == "left_wing_tip") ry = .6f + Mathf.Cos(age * 18f + phase) * .4f; if (n == "body") rx = .3f; break;
                    case LuckyMobKind.Witch: if (n == "nose") { rx += Mathf.Sin(age * 2f) * .04f; rz += Mathf.Sin(age * 1.7f) * .04f; } if (n == "arms") { if (attacking || drinking) rx = -1.3f; } if (drinking && n == "nose") { rx = -.9f; position.y = -.0625f; position.z = .09375f; } break;
                    // A wolf sits when sitting is set or phase is negative; fixed positions and
                    // angles then replace the rest pose for the body, upper body, tail and legs.
                    case LuckyMobKind.Wolf: if (n == "tail") ry = Mathf.Sin(age * 5f + phase) * .18f; if (sitting || phase < 0f) { if (n == "body") { position = new Vector3(0f, -1.125f, 0f); rx = .7853982f; } else if (n == "upper_body") { position = new Vector3(-.0625f, -1f, .1875f); rx = 1.256637f; } else if (n == "tail") position = new Vector3(-.0625f, -1.3125f, -.375f); else if (n == "right_hind_leg" || n == "left_hind_leg") { position.y = -1.41875f; position.z = -.125f; rx = -1.5707964f; } else if (n == "right_front_leg" || n == "left_front_leg") { position.y = -1.0625f; position.z = .25f; rx = -.15f; } } break;
                    // The tentacle index comes from the text after "tentacle" and offsets each
                    // wave. The material is rebuilt every tick so the shooting texture follows
                    // attacking while flashing is kept.
                    case LuckyMobKind.Ghast: if (n.StartsWith("tentacle", StringComparison.Ordinal) && int.TryParse(n.Substring(8), out int tentacle)) rx = .4f + .2f * Mathf.Sin(age * 6f + tentacle); if (part.Renderer != null) part.Renderer.sharedMaterial = LuckyMobAssets.Material(attacking ? "mob_ghast_shooting" : "mob_ghast", part.Dye, part.Enchanted, part.Translucent, flashing); break;
                    case LuckyMobKind.Horse: case LuckyMobKind.SkeletonHorse: case LuckyMobKind.ZombieHorse: if (n == "head_parts") rx += Mathf.Sin(age * 1.3f) * .035f; if (n == "tail") ry = Mathf.Sin(age * 2f) * .12f; break;
                    case LuckyMobKind.Cat: if (n == "tail1") rx = .9f + Mathf.Sin(age * 1.7f) * .08f; if (n == "tail2") rx = 1.7278761f + Mathf.Sin(age * 1.7f + .4f) * .1f; if (sitting) { if (n == "body") { rx = .7853982f; position.y += .25f; position.z -= .3125f; } if (n == "head") { position.y += .20625f; position.z -= .0625f; } if (n == "tail1") { rx = 1.7278761f; position.y -= .5f; position.z += .125f; } if (n == "tail2") { rx = 2.670354f; position.y -= .125f; position.z += .05f; } if (n.EndsWith("front_leg", StringComparison.Ordinal)) { rx = -.15707964f; position.y = -1.00625f; position.z = .4375f; } if (n.EndsWith("hind_leg", StringComparison.Ordinal)) { rx = -1.5707964f; position.y = -1.3125f; position.z = -.0625f; } } break;
                    // Slices named cubeN spread apart only when airborne, with lower N spreading
                    // more: slice 0 can rise by 7 · 0.065 · 1 = 0.455.
                    case LuckyMobKind.MagmaCube: if (n.StartsWith("cube", StringComparison.Ordinal) && int.TryParse(n.Substring(4), out int slice)) position.y += (7 - slice) * .065f * (airborne ? .7f + Mathf.Abs(Mathf.Sin(age * 6f)) * .3f : 0f); break;
                }
                part.Transform.localPosition = position; part.Transform.localRotation = Pose(rx, ry, rz);
            }
        }
        /// <summary>
        /// Destroying poseRoot also removes root, every part, the bottle and the sword. It is
        /// deactivated first so it disappears at once even though Unity destroys objects later in
        /// the frame.
        /// </summary>
        public void Dispose()
        { if (extra != null) { extra.Dispose(); extra = null; } if (poseRoot != null) { poseRoot.SetActive(false); UnityEngine.Object.Destroy(poseRoot); } parts.Clear(); drinkBottle = null; }
    }
    /// <summary>
    /// Immutable box data (integer U and V, Shape and Deform arrays, a mirror flag) that
    /// LuckyMobAssets.Mesh receives with its part.
    /// </summary>
    internal sealed class LuckyMobBox { internal readonly int U, V; internal readonly float[] Shape, Deform; internal readonly bool Mirror; internal LuckyMobBox(int u, int v, float[] shape, float[] deform, bool mirror = false) { U = u; V = v; Shape = shape; Deform = deform; Mirror = mirror; } }
    /// <summary>
    /// One node of a model tree; Build reads Pose as three pixel offsets followed by three radian
    /// angles.
    /// </summary>
    internal sealed class LuckyMobPart { internal readonly string Name; internal readonly float[] Pose; internal readonly LuckyMobBox[] Boxes; internal readonly LuckyMobPart[] Children; internal LuckyMobPart(string name, float[] pose, LuckyMobBox[] boxes, params LuckyMobPart[] children) { Name = name; Pose = pose; Boxes = boxes; Children = children; } }
    /// <summary>
    /// Width and Height go to LuckyMobAssets.Mesh with the texture, and only Root's children are
    /// built, never Root itself.
    /// </summary>
    internal sealed class LuckyMobModel { internal readonly int Width, Height; internal readonly LuckyMobPart Root; internal LuckyMobModel(int width, int height, LuckyMobPart root) { Width = width; Height = height; Root = root; } }
}
