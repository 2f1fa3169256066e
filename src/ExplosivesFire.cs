/*
 * Times TNT fuses, computes explosion falloff and damage, simulates spreading fire, and builds the
 * Unity meshes and materials for fire, flint and steel and food. ExplosiveRules holds the timing,
 * damage and flammability formulas, and FuseClock and ExplosionEmitterClock are per-explosive
 * timers. FireSimulation keeps a dictionary of burning cells that Advance ticks. It reads and
 * changes the world only through IFireEnvironment and primes neighbouring explosives as it goes.
 * FireAssets and FoodAssets build Unity objects lazily and cache them, and their Dispose methods
 * empty the caches so later calls rebuild. A Harmony postfix lets the local player's melee hits
 * put out fire.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace MineKnuckle
{
    internal static class ExplosiveRules
    {
        internal const float FuseSeconds = 4f, EntityRadius = 8f, PlayerVelocity = 16f;
        /// <summary>
        /// Ignite refuses new fires once this many are burning.
        /// </summary>
        internal const int MaximumFires = 128;

        /// <summary>
        /// Clamps the roll to 0..19 ticks and adds 10, so a chained TNT waits between 0.5 s and
        /// 1.45 s.
        /// </summary>
        internal static float ChainFuse(int randomTick) { return (10 + Math.Max(0, Math.Min(19, randomTick))) / 20f; }
        /// <summary>
        /// Counts remaining time in 20 Hz ticks rounded up and toggles every 5 ticks: 1.0 s is tick
        /// 20, block 4, lit; 0.9 s is tick 18, block 3, unlit.
        /// </summary>
        internal static bool Flash(float remaining) { return (int)Math.Ceiling(remaining * 20) / 5 % 2 == 0; }
        /// <summary>
        /// Stays at 1 until the last half second, then grows with the fourth power of charge to 1.3
        /// at zero; with 0.25 s left, charge 0.5 gives 1.01875.
        /// </summary>
        internal static float Swell(float remaining)
        {
            float charge = Math.Max(0f, Math.Min(1f, 1f - remaining / 0.5f));
            return 1f + charge * charge * charge * charge * 0.3f;
        }
        /// <summary>
        /// Maps age over lifetime + 1 onto 16 explosion frames played forward or 8 smoke frames
        /// played backward. Age 5 of lifetime 9 gives frame 5*16/10 = 8 for an explosion and 7 -
        /// 5*8/10 = 3 otherwise.
        /// </summary>
        internal static int ParticleFrame(int ageTick, int lifetimeTicks, bool explosion)
        {
            int maximum = explosion ? 15 : 7;
            int frame = Math.Max(0, Math.Min(maximum, ageTick * (explosion ? 16 : 8) / (Math.Max(1, lifetimeTicks) + 1)));
            return explosion ? frame : maximum - frame;
        }
        /// <summary>
        /// Scales entity falloff by exposure, then applies a quadratic over the 8 radius. At
        /// distance 4 with full exposure, amount 0.5 gives floor(0.75*56 + 1) = 43.
        /// </summary>
        internal static float DroppedItemDamage(float distance, float exposure)
        {
            float amount = Exposure(distance, EntityRadius) * exposure;
            return (float)Math.Floor((amount * amount + amount) * 7f * EntityRadius + 1f);
        }
        /// <summary>
        /// A negative radius marks bedrock, obsidian and ender chests, which Exposure turns into
        /// zero. Iron bars get 3, stone 2.25, TNT 4.8 and the rest 4.2.
        /// </summary>
        internal static float BlockRadius(BlockKind kind) { return kind == BlockKind.Bedrock || kind == BlockKind.Obsidian || kind == BlockKind.EnderChest ? -1f : kind == BlockKind.IronBars ? 3f : BlockPalette.IsStone(kind) ? 2.25f : kind == BlockKind.Tnt ? 4.8f : 4.2f; }
        /// <summary>
        /// Linear falloff clamped to 0..1; a radius of zero or less always gives 0.
        /// </summary>
        internal static float Exposure(float distance, float radius) { return radius <= 0f ? 0f : Math.Max(0f, Math.Min(1f, 1f - distance / radius)); }
        /// <summary>
        /// Full exposure multiplies strike damage by 8 and half exposure by 0.75*4 = 3; negative
        /// strike damage counts as 0.
        /// </summary>
        internal static float Damage(float exposure, float strikeDamage) { return Math.Max(0f, strikeDamage) * 4f * (exposure * exposure + exposure); }
        internal static bool Flammable(BlockKind kind) { return BlockPalette.IsWool(kind) || kind == BlockKind.HayBale || BlockPalette.IsWood(kind); }
        /// <summary>
        /// Wool and bookshelves are checked first (30), then other flammables (5) and TNT (15); 0
        /// means FireSimulation sees no fuel.
        /// </summary>
        internal static int IgniteOdds(BlockKind kind) { return BlockPalette.IsWool(kind) || kind == BlockKind.Bookshelf ? 30 : Flammable(kind) ? 5 : kind == BlockKind.Tnt ? 15 : 0; }
        /// <summary>
        /// Chance of a neighbour being consumed on each fire tick. Logs are checked before the
        /// general flammable case so they burn slowly, and TNT gets 100.
        /// </summary>
        internal static int BurnOdds(BlockKind kind) { return BlockPalette.IsWool(kind) ? 60 : BlockPalette.IsLog(kind) ? 5 : Flammable(kind) ? 20 : kind == BlockKind.Tnt ? 100 : 0; }
    }

    internal sealed class ExplosionEmitterClock
    {
        /// <summary>
        /// Time accumulated since the clock started; negative deltas add nothing.
        /// </summary>
        float age;
        internal int Emitted { get; private set; }
        internal bool Finished { get { return Emitted >= 8; } }
        /// <summary>
        /// Releases one emission at each 1/20 s mark starting at zero, eight at most; the epsilon
        /// stops float drift from delaying a mark. Advance(0) on a new clock emits 1, and
        /// Advance(0.1) emits 3 for the marks 0, 0.05 and 0.1.
        /// </summary>
        internal int Advance(float delta)
        {
            age += Math.Max(0f, delta);
            int before = Emitted;
            while (Emitted < 8 && age + 0.000001f >= Emitted / 20f) Emitted++;
            return Emitted - before;
        }
    }

    internal sealed class FuseClock
    {
        internal float Remaining { get; private set; }
        internal bool Spent { get; private set; }
        /// <summary>
        /// Fuses shorter than 0.05 s are raised to it, so even a zero fuse needs one positive tick.
        /// </summary>
        internal FuseClock(float seconds) { Remaining = Math.Max(0.05f, seconds); }
        /// <summary>
        /// Returns true only on the tick that reaches zero; later calls and non-positive deltas
        /// return false, so detonation is reported once.
        /// </summary>
        internal bool Tick(float delta)
        {
            if (Spent || delta <= 0f) return false;
            Remaining = Math.Max(0f, Remaining - delta);
            if (Remaining > 0f) return false;
            Spent = true;
            return true;
        }
    }

    internal static class FireAssets
    {
        /// <summary>
        /// Objects registered through Keep, which Dispose destroys.
        /// </summary>
        static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        /// <summary>
        /// Indexed by variant (0 or 1), frame (0..31) and surface: 0 and 1 are the two floor
        /// layers, 2 the wall and 3 the ceiling mesh.
        /// </summary>
        static readonly Mesh[,,] frames = new Mesh[2, 32, 4];
        static readonly Material[,] fireMaterials = new Material[2, 32];
        static Mesh flint; static Sprite icon; static Material flintMaterial, flash;

        /// <summary>
        /// Marks the object DontSave so scenes do not save it, and records it for Dispose.
        /// </summary>
        static T Keep<T>(T obj) where T : UnityEngine.Object { obj.hideFlags = HideFlags.DontSave; owned.Add(obj); return obj; }

        internal static Sprite FlintIcon()
        {
            if (icon != null) return icon;
            icon = Keep(Sprite.Create(MinecraftAssets.Texture("flint_and_steel"), new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 16f));
            return icon;
        }
        /// <summary>
        /// The mesh and material are built once and shared, but each call creates a new GameObject
        /// that belongs to the caller.
        /// </summary>
        internal static GameObject FlintVisual(Transform parent, int layer)
        {
            var texture = MinecraftAssets.Texture("flint_and_steel");
            if (flint == null) flint = ToolAssets.MakeMesh(PixelGeometry.Extrude(ToolAssets.Mask(texture), 16, 16, 0.0625f), "Flint and steel", true);
            if (flintMaterial == null) flintMaterial = Keep(BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), texture, Vector2.one, "Flint and steel"));
            var visual = new GameObject("Flint and steel"); visual.layer = layer; visual.transform.SetParent(parent, false);
            visual.AddComponent<MeshFilter>().sharedMesh = flint;
            var renderer = visual.AddComponent<MeshRenderer>(); renderer.sharedMaterials = new[] { flintMaterial, flintMaterial };
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            return visual;
        }
        /// <summary>
        /// Builds one frame on first use, with the first mesh slot standing for the whole entry.
        /// </summary>
        static void Frame(int variant, int frame)
        {
            if (frames[variant, frame, 0] != null) return;
            var layout = MinecraftAssets.Texture("fire_" + variant);
            var texture = Keep(new Texture2D(16, 16, TextureFormat.RGBA32, false));
            texture.name = "Minecraft fire " + variant + " frame " + frame;
            texture.filterMode = FilterMode.Point; texture.wrapMode = TextureWrapMode.Clamp;
            // Frames are 16-pixel rows counted from the top of the texture, and variant 0 starts
            // 16 frames in, wrapping at 32. Variant 0 frame 0 reads row 16, at y = height - 272.
            texture.SetPixels(layout.GetPixels(0, layout.height - 16 * ((frame + (variant == 0 ? 16 : 0)) % 32 + 1), 16, 16));
            texture.Apply();
            var mask = ToolAssets.Mask(texture);
            // Both floor layers use the same mask, with the flag set only for layer 1.
            for (int side = 0; side < 2; side++) frames[variant, frame, side] = ToolAssets.MakeMesh(PixelGeometry.Fire(mask, 16, 16, side == 1), texture.name + " layer " + side, false);
            frames[variant, frame, 2] = ToolAssets.MakeMesh(PixelGeometry.FireWall(mask, 16, 16), texture.name + " wall", false);
            frames[variant, frame, 3] = ToolAssets.MakeMesh(PixelGeometry.FireCeiling(mask, 16, 16), texture.name + " ceiling", false);
            fireMaterials[variant, frame] = Keep(BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), texture, Vector2.one, texture.name));
        }
        /// <summary>
        /// Creates seven surfaces in a fixed order: 0 and 1 floor, 2 to 5 walls turned 0, 180, -90
        /// and 90 degrees, 6 ceiling. SetShape and Animate rely on these indices.
        /// </summary>
        internal static GameObject Flame(Transform parent, int layer)
        {
            var root = new GameObject("MineKnuckle fire"); root.layer = layer; root.transform.SetParent(parent, false);
            for (int i = 0; i < 7; i++)
            {
                var surface = new GameObject("Fire surface " + i); surface.layer = layer; surface.transform.SetParent(root.transform, false);
                if (i >= 2 && i <= 5) surface.transform.localRotation = Quaternion.Euler(0f, i == 4 ? -90f : i == 3 ? 180f : i == 2 ? 0f : 90f, 0f);
                surface.AddComponent<MeshFilter>();
                var renderer = surface.AddComponent<MeshRenderer>(); renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            }
            // Starts as a floor fire on frame 0, so meshes and materials are assigned before the
            // caller gets the object.
            SetShape(root, FireShape.Floor); Animate(root, 0);
            return root;
        }
        internal static void SetShape(GameObject obj, FireShape shape)
        {
            // Entry i is the shape flag that shows child i, matching Flame's child order; a shape
            // of 0 hides every surface.
            FireShape[] shapes = { FireShape.Floor, FireShape.Floor, FireShape.North, FireShape.South, FireShape.East, FireShape.West, FireShape.Ceiling };
            for (int i = 0; i < shapes.Length; i++) obj.transform.GetChild(i).gameObject.SetActive((shape & shapes[i]) != 0);
        }
        internal static void Animate(GameObject obj, int frame)
        {
            frame %= 32;
            for (int i = 0; i < obj.transform.childCount; i++)
            {
                // Children alternate variant by index, and Frame runs before the arrays are read,
                // so the first request for a frame fills the cache.
                int variant = i % 2; Frame(variant, frame);
                var surface = obj.transform.GetChild(i);
                // Children 0 and 1 take their own floor layer, 2 to 5 share the wall mesh rotated
                // by their transforms, and 6 uses the ceiling mesh.
                surface.GetComponent<MeshFilter>().sharedMesh = frames[variant, frame, i < 2 ? i : i < 6 ? 2 : 3];
                surface.GetComponent<MeshRenderer>().sharedMaterial = fireMaterials[variant, frame];
            }
        }
        /// <summary>
        /// Both the atlas texture and the material are kept, so Dispose releases them and the next
        /// call rebuilds.
        /// </summary>
        internal static Material TntFlash()
        {
            if (flash != null) return flash;
            var texture = Keep(MinecraftAssets.BlockAtlas(BlockKind.Tnt, true));
            flash = Keep(BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), texture, Vector2.one, "TNT flash overlay"));
            return flash;
        }
        internal static void Dispose()
        {
            // Clearing the arrays and fields makes every lazy builder rebuild on its next use.
            foreach (var obj in owned) if (obj != null) UnityEngine.Object.Destroy(obj);
            owned.Clear(); Array.Clear(frames, 0, frames.Length); Array.Clear(fireMaterials, 0, fireMaterials.Length);
            flint = null; icon = null; flash = null; flintMaterial = null;
        }
    }

    internal sealed class FireItemHealth
    {
        internal int Health = 5;
        float next;
        /// <summary>
        /// Counts down only when half a second has passed since the last accepted touch. It returns
        /// true on the fifth accepted touch and on every accepted touch after that.
        /// </summary>
        internal bool Touch(float now) { if (now < next) return false; next = now + 0.5f; return --Health <= 0; }
    }

    [HarmonyPatch(typeof(HandItem_Melee), "Hit")]
    internal static class FireMeleePatch
    {
        /// <summary>
        /// Acts only when the world and gameplay are ready and the hit came from the local player;
        /// errors are reported instead of escaping into the game's hit code.
        /// </summary>
        static void Postfix(HandItem_Melee __instance)
        {
            var plugin = MineKnucklePlugin.Instance;
            if (plugin == null || plugin.World == null || !plugin.World.Ready || !MineKnucklePlugin.GameplayReady()
                || __instance.hand == null || __instance.hand.GetPlayer() != ENT_Player.GetPlayer()) return;
            try { plugin.World.TryExtinguish(__instance.hand.GetPlayer(), __instance.range); }
            catch (Exception error) { plugin.Error("melee fire extinguish", error); }
        }
    }

    internal sealed class FireState
    {
        /// <summary>
        /// Age runs 0 to 15 and weakens spreading as it grows; UntilTick is the seconds left before
        /// the next Tick.
        /// </summary>
        internal Cell Cell; internal int Age; internal float UntilTick;
    }

    internal sealed class FireSimulation
    {
        /// <summary>
        /// The six face neighbours, used for fuel checks, priming and burning.
        /// </summary>
        internal static readonly Cell[] Directions = { new Cell(1,0,0), new Cell(-1,0,0), new Cell(0,1,0), new Cell(0,-1,0), new Cell(0,0,1), new Cell(0,0,-1) };
        internal static readonly Cell Down = new Cell(0, -1, 0);
        readonly IFireEnvironment world; readonly Func<int, int> random;
        internal readonly Dictionary<Cell, FireState> Fires = new Dictionary<Cell, FireState>();
        /// <summary>
        /// Every roll comes from random, called with the bound for that roll.
        /// </summary>
        internal FireSimulation(IFireEnvironment world, Func<int, int> random) { this.world = world; this.random = random; }
        /// <summary>
        /// Clamps the roll to 0..9 and adds 30 ticks, giving 1.5 s to 1.95 s between ticks.
        /// </summary>
        internal static float Delay(int roll) { return (30 + Math.Max(0, Math.Min(9, roll))) / 20f; }
        /// <summary>
        /// Targets up to one level above use bound 100, and each higher level adds 100, so a cell
        /// four above uses 400.
        /// </summary>
        internal static int SpreadBound(int height) { return 100 + Math.Max(0, height - 1) * 100; }
        /// <summary>
        /// Integer division: odds 30 at age 0 gives 84/30 = 2, and odds 5 at age 15 gives 59/45 =
        /// 1, so older fires spread less.
        /// </summary>
        internal static int SpreadStrength(int odds, int age) { return (odds + 40 + 14) / (age + 30); }
        /// <summary>
        /// Highest IgniteOdds among the six neighbours; zero means nothing flammable touches the
        /// cell.
        /// </summary>
        int Fuel(Cell cell) { int result = 0; foreach (var direction in Directions) result = Math.Max(result, world.IgniteOdds(cell.Next(direction))); return result; }
        internal bool Ignite(Cell cell, int age = 0)
        {
            // Rejects the cell when the cap is reached, when it already burns, when it is not
            // empty, or when it has neither support nor a flammable neighbour. A new fire primes
            // adjacent explosives at once.
            if (Fires.Count >= ExplosiveRules.MaximumFires || Fires.ContainsKey(cell) || !world.Empty(cell) || (!world.Supported(cell) && Fuel(cell) == 0)) return false;
            Fires.Add(cell, new FireState { Cell = cell, Age = Math.Max(0, Math.Min(15, age)), UntilTick = Delay(random(10)) });
            TouchExplosives(cell);
            return true;
        }
        void TouchExplosives(Cell cell) { foreach (var direction in Directions) world.Prime(cell.Next(direction)); }
        /// <summary>
        /// Primes the placed block if it is in a burning cell or next to one, so TNT placed beside
        /// fire is lit.
        /// </summary>
        internal void FuelPlaced(Cell cell)
        {
            if (Fires.ContainsKey(cell)) { world.Prime(cell); return; }
            foreach (var direction in Directions) if (Fires.ContainsKey(cell.Next(direction))) { world.Prime(cell); return; }
        }
        internal bool Extinguish(Cell cell) { return Fires.Remove(cell); }
        internal FireShape Shape(Cell cell)
        {
            // Support or fuel below gives a floor fire. Otherwise one flag is set per flammable
            // side, with north at -z and east at +x; flags can combine or all be absent.
            if (world.Supported(cell) || world.IgniteOdds(cell.Next(Down)) > 0) return FireShape.Floor;
            FireShape shape = 0;
            if (world.IgniteOdds(cell.Next(new Cell(0, 0, -1))) > 0) shape |= FireShape.North;
            if (world.IgniteOdds(cell.Next(new Cell(0, 0, 1))) > 0) shape |= FireShape.South;
            if (world.IgniteOdds(cell.Next(new Cell(1, 0, 0))) > 0) shape |= FireShape.East;
            if (world.IgniteOdds(cell.Next(new Cell(-1, 0, 0))) > 0) shape |= FireShape.West;
            if (world.IgniteOdds(cell.Next(new Cell(0, 1, 0))) > 0) shape |= FireShape.Ceiling;
            return shape;
        }
        internal void Advance(float delta)
        {
            if (delta <= 0f) return;
            // Iterates over a copy because Tick adds and removes fires; fires removed earlier in
            // the same pass are skipped.
            foreach (var fire in new List<FireState>(Fires.Values))
            {
                if (!Fires.ContainsKey(fire.Cell)) continue; TouchExplosives(fire.Cell);
                // A fire with neither support nor fuel goes out at once, without waiting for its
                // tick.
                if (Fuel(fire.Cell) == 0 && !world.Supported(fire.Cell)) { Extinguish(fire.Cell); continue; }
                fire.UntilTick -= delta; if (fire.UntilTick > 0f) continue;
                // A block placed into the burning cell puts the fire out at its next tick.
                if (!world.Empty(fire.Cell)) { Extinguish(fire.Cell); continue; }
                fire.UntilTick = Delay(random(10)); Tick(fire);
            }
        }
        void Tick(FireState fire)
        {
            // The rules below use the age from before this tick; the stored age rises by
            // random(3)/2, capped at 15.
            var cell = fire.Cell; int age = fire.Age;
            fire.Age = Math.Min(15, age + random(3) / 2);
            // Without fuel, a supported fire survives only while its age is 3 or less.
            if (Fuel(cell) == 0) { if (!world.Supported(cell) || age > 3) Extinguish(cell); return; }
            // A fully aged fire may die on a roll of 0 from random(4) unless fuel lies below it.
            if (age == 15 && random(4) == 0 && world.IgniteOdds(cell.Next(Down)) == 0) { Extinguish(cell); return; }
            foreach (var direction in Directions)
            {
                var block = cell.Next(direction); int odds = world.BurnOdds(block);
                // A neighbour burns when its BurnOdds exceed a roll bounded by 300 for horizontal
                // neighbours or 250 for vertical ones.
                if (odds <= 0 || random(direction.Y == 0 ? 300 : 250) >= odds) continue;
                // The consumed block may be replaced by fire; the roll bound is age + 10, so young
                // fires spark more often, and the spark's age is raised by random(5)/4.
                bool spark = random(age + 10) < 5;
                int sparkAge = spark ? Math.Min(15, age + random(5) / 4) : age;
                world.Consume(block); if (spark) Ignite(block, sparkAge);
            }
            // Spreads through the 3 by 6 by 3 box from one below to four above. Targets must have
            // a flammable neighbour and be empty, and higher targets face a larger SpreadBound.
            for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++) for (int dy = -1; dy <= 4; dy++)
            {
                if (dx == 0 && dy == 0 && dz == 0) continue;
                var target = cell.Next(new Cell(dx, dy, dz));
                if (Fires.ContainsKey(target)) continue;
                int odds = Fuel(target); if (odds <= 0) continue;
                int strength = SpreadStrength(odds, age);
                if (strength > 0 && world.Empty(target) && random(SpreadBound(dy)) <= strength) Ignite(target, Math.Min(15, age + random(5) / 4));
            }
        }
    }

    internal static class FoodAssets
    {
        /// <summary>
        /// Caches keyed by resource id, filled on first request and shared by every visual.
        /// </summary>
        static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
        static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        /// <summary>
        /// A null or unknown id falls back to cooked beef, so a definition is always found while
        /// that id is registered.
        /// </summary>
        static ResourceDefinition Definition(string id) { return ResourceItems.Find(id ?? "WK_MineKnuckleCookedBeef") ?? ResourceItems.Find("WK_MineKnuckleCookedBeef"); }
        internal static Sprite Icon(string id = null)
        {
            var item = Definition(id);
            Sprite icon;
            if (icons.TryGetValue(item.Id, out icon)) return icon;
            icon = Sprite.Create(MinecraftAssets.Texture(item.Texture), new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f), 16f);
            icon.hideFlags = HideFlags.DontSave;
            icons.Add(item.Id, icon);
            return icon;
        }
        /// <summary>
        /// The mesh and material are shared per id, while each call creates a new GameObject that
        /// belongs to the caller.
        /// </summary>
        internal static GameObject Visual(Transform parent, int layer, string id = null)
        {
            var item = Definition(id); var texture = MinecraftAssets.Texture(item.Texture);
            Mesh mesh;
            if (!meshes.TryGetValue(item.Id, out mesh))
            {
                mesh = ToolAssets.MakeMesh(PixelGeometry.Extrude(ToolAssets.Mask(texture), 16, 16, 0.0625f), item.En, true);
                meshes.Add(item.Id, mesh);
            }
            Material material;
            if (!materials.TryGetValue(item.Id, out material))
            {
                material = BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), texture, Vector2.one, item.En);
                material.hideFlags = HideFlags.DontSave;
                materials.Add(item.Id, material);
            }
            var visual = new GameObject(item.En); visual.layer = layer; visual.transform.SetParent(parent, false);
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = visual.AddComponent<MeshRenderer>(); renderer.sharedMaterials = new[] { material, material };
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            return visual;
        }
        /// <summary>
        /// Destroys icons and materials, then clears all three caches so the next request rebuilds.
        /// </summary>
        internal static void Dispose()
        {
            foreach (var icon in icons.Values) if (icon != null) UnityEngine.Object.Destroy(icon);
            foreach (var material in materials.Values) if (material != null) UnityEngine.Object.Destroy(material);
            icons.Clear(); materials.Clear(); meshes.Clear();
        }
    }
}
