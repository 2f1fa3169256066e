/*
 * Keeps a grid of player-placed blocks under one root object and owns the cell-to-block dictionary
 * that placing, mining, fire, torches, chests, anvils and the lucky-event spawners all read and
 * write. World positions become cells through the root transform and Size, so every spawner goes
 * through Center and LuckyCell. Placement runs GetAim, then Show, then Place; mining runs GetAim,
 * then Mine, then Remove, the common teardown that spills chests, drops mounted torches, unpairs
 * chests and reconnects nearby iron bars. Begin must run first, since most entry points return
 * early while Ready is false, and Dispose undoes it. Frame work is split between Tick (drops,
 * torch supports and death-floor cleanup every 0.2 s), TickAnvils (falling blocks) and TickEffects
 * (charges, fire and particles). The cage and structure spawners wrap their work in a
 * LuckyReplacement, so blocks they displace come back if creation throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MineKnuckle {
    /// <summary>Placed cubes use the game's normal item, object, physics and audio objects.</summary>
    internal sealed class BlockWorld : IDisposable, IFireEnvironment {
        /// <summary>
        /// Created on first use by the Fire property and set back to null by ClearFire. Code that
        /// must not start a simulation checks this field rather than the property, so null here
        /// just means there are no fires.
        /// </summary>
        FireSimulation fire;
        /// <summary>
        /// Time.time after which flames next call BlastCombat.Burn. TickFire moves it 0.5 s ahead
        /// each time it fires, and ClearFire resets it to 0 so the next tick burns at once.
        /// </summary>
        float burnAt;
        /// <summary>
        /// Next time flame visuals are re-synced and ground TNT contacts re-checked, every 0.1 s.
        /// </summary>
        float fireVisualAt;
        /// <summary>
        /// Next time the fire crackle may play; set 2.5 s ahead each time the sound check runs.
        /// </summary>
        float fireSoundAt;
        /// <summary>
        /// Next item-burn pass, run every 0.05 s between itemFire.Begin and itemFire.End.
        /// </summary>
        float itemsBurnAt;
        /// <summary>
        /// Parent transform of the grid: cells are measured in its local space, Ready is simply
        /// root != null, and Offset moves it to shift the grid.
        /// </summary>
        GameObject root;
        GameObject preview;
        /// <summary>
        /// Crack overlay built lazily by ShowDamage. It is a single object reused for whichever
        /// block is being mined.
        /// </summary>
        GameObject damage;
        MeshFilter damageMesh;
        MeshRenderer damageRenderer;
        /// <summary>
        /// Compared by reference in Remove, StartAnvilFall, RemoveAnvil, the egg teleport and the
        /// lucky paths, so the cracks are hidden whenever their block is removed or moved.
        /// </summary>
        MineBlock damageTarget;
        /// <summary>
        /// Renderers of the outline; Show swaps their material only when previewState changes.
        /// </summary>
        Renderer[] previewLines;
        /// <summary>
        /// Layer picked by FindLayer and given to every object this class spawns.
        /// </summary>
        int layer;
        /// <summary>
        /// Time.time at which Tick next runs its slower checks; after the drops update, Tick only
        /// continues every 0.2 s.
        /// </summary>
        float nextMassCheck;
        /// <summary>
        /// Holds every block with an AnvilBlockState, resting or in flight, not only falling ones:
        /// TickAnvils walks it to test support and advance falls. LuckySpawnFallingBlock refuses at
        /// 128 entries, and the cage refuses above 126 because it adds two.
        /// </summary>
        readonly List<AnvilBlockState> fallingBlocks = new List<AnvilBlockState>();
        readonly ChestConnections chests = new ChestConnections();
        /// <summary>
        /// Live primed TNT. Each entry owns its GameObject and leaves the list when that object
        /// detonates, falls below the death floor or is cleared.
        /// </summary>
        readonly List<Charge> charges = new List<Charge>();
        /// <summary>
        /// Visual objects mirroring fire.Fires, one per burning cell; SyncFlames adds, moves and
        /// deletes them to match the simulation.
        /// </summary>
        readonly List<Flame> flames = new List<Flame>();
        /// <summary>
        /// Fires burning on something that is not a grid block. The key is the cell the simulation
        /// tracks, while Support and Local pin the visual to a point on that collider so it follows
        /// the collider when it moves.
        /// </summary>
        readonly Dictionary<Cell, GroundFlame> groundFlames = new Dictionary<Cell, GroundFlame>();
        readonly MinecraftParticles particles = new MinecraftParticles();
        readonly ItemFireDamage itemFire = new ItemFireDamage();
        /// <summary>
        /// Maps the cell of each placed torch, ordinary or redstone, to the collider it stands on.
        /// When that collider is removed, disabled or deactivated, TickRedstone or
        /// RemoveRedstoneSupport drops the torch.
        /// </summary>
        readonly Dictionary<Cell, Collider> redstoneSupports = new Dictionary<Cell, Collider>();
        /// <summary>
        /// The grid itself, at most one block per cell. A block in flight is taken out while it
        /// falls and put back by LandAnvil, and suspended lucky blocks stay out until restored.
        /// </summary>
        readonly Dictionary<Cell, MineBlock> blocks = new Dictionary<Cell, MineBlock>();
        /// <summary>
        /// Reused scratch list, so Tick can gather cells to remove without changing blocks while
        /// enumerating it.
        /// </summary>
        readonly List<Cell> expired = new List<Cell>();
        /// <summary>
        /// Shared query buffers of 128 entries. A result count equal to the buffer length may be
        /// truncated, so no caller trusts it: anvils count as supported, fire cells as neither
        /// empty nor supported, and aims and placements are refused.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[128];
        readonly Collider[] overlaps = new Collider[128];
        readonly BlockDrops drops = new BlockDrops();
        /// <summary>
        /// -1 matches no real state (0 place, 1 invalid, 2 mining), so the first Show always
        /// assigns the outline material.
        /// </summary>
        int previewState = -1;
        readonly PortalParticles eggParticles = new PortalParticles();
        /// <summary>
        /// Horizontal side order used by every iron-bar mask: bit 0 is -Z, bit 1 is +X, bit 2 is +Z
        /// and bit 3 is -X. The roof mask 0b1010 therefore sets bits 1 and 3, the two X arms.
        /// </summary>
        static readonly Cell[] barDirections = { new Cell(0, 0, -1), new Cell(1, 0, 0), new Cell(0, 0, 1), new Cell(-1, 0, 0) };

        /// <summary>
        /// Fits colliders to blocks that are not full cubes. Sizes are in the block's local units,
        /// where the cube spans -0.5 to 0.5 and the object is scaled by Size. Anvil and iron-bar
        /// states are reused when present, so calling this again on the same object reshapes the
        /// existing boxes instead of adding more.
        /// </summary>
        internal void ConfigureSpecialBlockShape(GameObject obj, BlockKind kind, BoxCollider defaultBox, Cell cell) {
            if (BlockPalette.IsChest(kind)) {
                // A 14/16 chest box lowered by 1/16: a half-height of 7/16 around -1/16 spans -0.5
                // to 0.375, so the box rests on the cell floor and stops 2/16 below the top.
                defaultBox.center = new Vector3(0, -1f / 16, 0);
                defaultBox.size = new Vector3(7f / 8, 7f / 8, 7f / 8);
            } else if (kind == BlockKind.DragonEgg) {
                defaultBox.center = Vector3.zero;
                // The dragon egg keeps full height but is 14/16 wide and deep.
                defaultBox.size = new Vector3(7f / 8, 1, 7f / 8);
            } else if (kind == BlockKind.Cake) {
                ConfigureCake(obj, defaultBox);
            } else if (kind == BlockKind.QuartzSlab) {
                // Bottom-half slab: centre -0.25 with height 0.5 covers -0.5 to 0.
                defaultBox.center = new Vector3(0, -0.25f, 0);
                defaultBox.size = new Vector3(1, 0.5f, 1);
            } else if (BlockPalette.IsStairs(kind)) {
                SandstoneStairsAssets.Configure(obj, defaultBox);
            } else if (kind == BlockKind.Anvil) {
                // The default box becomes shape 0 and three more are added only once; later calls
                // only rewrite their centres and sizes.
                AnvilBlockState anvil = obj.GetComponent<AnvilBlockState>() ?? obj.AddComponent<AnvilBlockState>();
                if (anvil.Shapes == null) {
                    anvil.Shapes = new BoxCollider[4];
                    anvil.Shapes[0] = defaultBox;
                    for (int shape = 1; shape < 4; shape++) anvil.Shapes[shape] = obj.AddComponent<BoxCollider>();
                }
                for (int shape = 0; shape < 4; shape++) {
                    float[] p = AnvilGeometry.Boxes[shape];
                    // Each AnvilGeometry box holds pixel bounds (min x, y, z, then max x, y, z) on
                    // a 16-pixel block. Centre is (min + max) / 32 - 0.5 and size is (max - min) /
                    // 16, so pixels 2 to 14 give centre 0 and size 0.75.
                    anvil.Shapes[shape].center = new Vector3((p[0] + p[3]) / 32 - 0.5f, (p[1] + p[4]) / 32 - 0.5f, (p[2] + p[5]) / 32 - 0.5f);
                    anvil.Shapes[shape].size = new Vector3((p[3] - p[0]) / 16, (p[4] - p[1]) / 16, (p[5] - p[2]) / 16);
                    anvil.Shapes[shape].isTrigger = false;
                }
            } else if (kind == BlockKind.IronBars) {
                // Five boxes: index 0 is the central post and 1 to 4 are the arms in barDirections
                // order. The first mask counts every current neighbour.
                IronBarsState bars = obj.GetComponent<IronBarsState>() ?? obj.AddComponent<IronBarsState>();
                if (bars.Shapes == null) {
                    bars.Shapes = new BoxCollider[5];
                    bars.Shapes[0] = defaultBox;
                    for (int shape = 1; shape < 5; shape++)
                        bars.Shapes[shape] = obj.AddComponent<BoxCollider>();
                }
                SetIronBarsShape(obj, bars, IronBarsMask(cell, null));
            }
        }

        /// <summary>
        /// Applies a 4-bit connection mask. It swaps the mesh, keeps the post 2/16 square and full
        /// height, and enables arm i only when bit i is set. Disabled arms keep their geometry, so
        /// a later mask change only toggles them.
        /// </summary>
        static void SetIronBarsShape(GameObject obj, IronBarsState state, int mask) {
            state.Mask = mask & 0b1111;
            obj.GetComponent<MeshFilter>().sharedMesh = IronBarsAssets.Mesh(state.Mask);
            BoxCollider post = state.Shapes[0];
            post.center = Vector3.zero;
            post.size = new Vector3(2f / 16, 1, 2f / 16);
            post.isTrigger = false;
            post.enabled = true;
            for (int side = 0; side < barDirections.Length; side++) {
                Cell direction = barDirections[side];
                BoxCollider bar = state.Shapes[side + 1];
                // Each arm runs half a block from the centre to the edge: centre 0.25 along its
                // direction with length 0.5 covers 0 to 0.5, and it is 2/16 thick across.
                bar.center = new Vector3(direction.X * 0.25f, 0, direction.Z * 0.25f);
                bar.size = direction.X == 0 ? new Vector3(2f / 16, 1, 0.5f) : new Vector3(0.5f, 1, 2f / 16);
                bar.isTrigger = false;
                bar.enabled = (state.Mask & 1 << side) != 0;
            }
        }

        /// <summary>
        /// Sets bit i when the neighbour in barDirections[i] holds any block other than excluded or
        /// a torch. With blocks only at +X and -Z, bits 1 and 0 are set, giving 0b0011. Passing
        /// excluded lets a block still in the dictionary be treated as already gone.
        /// </summary>
        int IronBarsMask(Cell cell, MineBlock excluded) {
            int mask = 0;
            for (int side = 0; side < barDirections.Length; side++)
                if (blocks.TryGetValue(cell.Next(barDirections[side]), out MineBlock neighbour) &&
                    neighbour != null && neighbour != excluded && !BlockPalette.IsTorch(neighbour.Kind))
                    mask |= 1 << side;
            return mask;
        }

        /// <summary>
        /// Offset -1 stands for the cell itself, followed by its four horizontal neighbours, so a
        /// bar placed here and the bars beside it all get new masks. Bars with FixedMask, such as
        /// cage roof panes, keep their shape.
        /// </summary>
        void RefreshIronBarsAround(Cell cell, MineBlock excluded) {
            for (int offset = -1; offset < barDirections.Length; offset++) {
                Cell target = offset < 0 ? cell : cell.Next(barDirections[offset]);
                if (blocks.TryGetValue(target, out MineBlock neighbour) && neighbour != null && neighbour != excluded &&
                    neighbour.Kind == BlockKind.IronBars) {
                    IronBarsState state = neighbour.GetComponent<IronBarsState>();
                    if (state != null && !state.FixedMask)
                        SetIronBarsShape(neighbour.gameObject, state, IronBarsMask(target, excluded));
                }
            }
        }

        /// <summary>
        /// Hooks that run after a block is in the dictionary. PumpkinLight and LootChestContents
        /// attach to it, any anvil state is registered with TickAnvils, and neighbouring bars are
        /// reconnected so they now see this block.
        /// </summary>
        internal void SpecialBlockAdded(MineBlock block) {
            if (block == null) return;
            PumpkinLight.Attach(block);
            LootChestContents.Attach(block);
            AnvilBlockState anvil = block.GetComponent<AnvilBlockState>();
            if (anvil != null) {
                anvil.Block = block;
                // Registration is keyed by state, so calling this twice for the same block keeps
                // one entry.
                if (!fallingBlocks.Contains(anvil)) fallingBlocks.Add(anvil);
            }
            RefreshIronBarsAround(block.Cell, null);
        }

        /// <summary>
        /// Counterpart called before a block leaves while it may still be in the dictionary, which
        /// is why it passes itself as excluded when reconnecting bars. An anvil is stopped, its
        /// player pairs restored and it is unregistered.
        /// </summary>
        internal void SpecialBlockRemoving(MineBlock block) {
            if (block == null) return;
            AnvilBlockState anvil = block.GetComponent<AnvilBlockState>();
            if (anvil != null) {
                SetAnvilColliders(anvil, false);
                RestorePlayerPairs(anvil);
                anvil.Flight.Land();
                fallingBlocks.Remove(anvil);
            }
            RefreshIronBarsAround(block.Cell, block);
        }

        static void SetAnvilColliders(AnvilBlockState state, bool enabled) {
            if (state.Shapes == null) return;
            foreach (BoxCollider shape in state.Shapes) if (shape != null) shape.enabled = enabled;
        }

        /// <summary>
        /// Returns the world-space axis-aligned box around a local box, even when rotated or
        /// scaled, by encapsulating its eight transformed corners.
        /// </summary>
        static Bounds ShapeBounds(Transform transform, Vector3 center, Vector3 size) {
            Bounds result = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                        result.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size, new Vector3(x, y, z)) * 0.5f));
            return result;
        }

        /// <summary>
        /// Tests every anvil shape against the player's controller and capsule bounds. downTravel
        /// stretches each box downward over the path of a step: a shape spanning y 1 to 2 with
        /// downTravel 0.3 is tested over 0.7 to 2.
        /// </summary>
        static bool PlayerOverlaps(AnvilBlockState state, ENT_Player player, float downTravel = 0f) {
            if (player == null || state == null || state.Shapes == null) return false;
            foreach (BoxCollider shape in state.Shapes) {
                if (shape == null) continue;
                Bounds bounds = ShapeBounds(state.transform, shape.center, shape.size);
                bounds.Encapsulate(new Bounds(bounds.center + Vector3.down * downTravel, bounds.size));
                if ((player.cCon != null && bounds.Intersects(player.cCon.bounds)) ||
                    (player.capsuleCollider != null && bounds.Intersects(player.capsuleCollider.bounds)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Turns collision back on only for pairs this code switched off (WasIgnored false), so
        /// pairs ignored beforehand stay ignored. It then forgets the pairs and resets the release
        /// tracker.
        /// </summary>
        static void RestorePlayerPairs(AnvilBlockState state) {
            foreach (AnvilIgnoredPair ignored in state.Ignored)
                if (!ignored.WasIgnored && ignored.Anvil != null && ignored.Player != null)
                    Physics.IgnoreCollision(ignored.Anvil, ignored.Player, false);
            state.Ignored.Clear();
            state.Release.Clear();
        }

        /// <summary>
        /// Re-applies the ignore flag to any recorded pair that no longer reports it. This keeps a
        /// block that landed on the player passable for them until Release says they have
        /// separated.
        /// </summary>
        static void MaintainPlayerPairs(AnvilBlockState state) {
            foreach (AnvilIgnoredPair ignored in state.Ignored)
                if (ignored.Anvil != null && ignored.Player != null && !Physics.GetIgnoreCollision(ignored.Anvil, ignored.Player))
                    Physics.IgnoreCollision(ignored.Anvil, ignored.Player, true);
        }

        /// <summary>
        /// Called on landing. Release.Land records whether the player is inside the block. If so,
        /// every player collider is set to ignore every shape, with each pair's prior state saved
        /// for RestorePlayerPairs, so the player is not shoved by a block that appeared around
        /// them.
        /// </summary>
        static void IgnoreOverlappingPlayer(AnvilBlockState state, ENT_Player player) {
            state.Release.Land(PlayerOverlaps(state, player));
            if (!state.Release.Ignoring || player == null) return;
            HashSet<UnityEngine.Collider> playerColliders = new HashSet<UnityEngine.Collider>(player.GetComponentsInChildren<UnityEngine.Collider>(true));
            if (player.cCon != null) playerColliders.Add(player.cCon);
            if (player.capsuleCollider != null) playerColliders.Add(player.capsuleCollider);
            foreach (BoxCollider shape in state.Shapes)
                foreach (UnityEngine.Collider colliderItem in playerColliders) {
                    if (shape == null || colliderItem == null || shape == colliderItem) continue;
                    bool already = Physics.GetIgnoreCollision(shape, colliderItem);
                    state.Ignored.Add(new AnvilIgnoredPair { Anvil = shape, Player = colliderItem, WasIgnored = already });
                    if (!already) Physics.IgnoreCollision(shape, colliderItem, true);
                }
        }

        /// <summary>
        /// Turns a resting block into a falling one. Colliders go off and player pairs are restored
        /// first, hands are forced off before the handhold is deactivated, and the block leaves the
        /// dictionary only if it still owns its cell. Bars beside the old cell are reconnected
        /// without it, then Flight begins and transforms are synced.
        /// </summary>
        void StartAnvilFall(AnvilBlockState state) {
            if (state == null || state.Block == null || state.Flight.Falling) return;
            SetAnvilColliders(state, false);
            RestorePlayerPairs(state);
            if (damageTarget == state.Block) HideDamage();
            if (state.Block.Hold != null) {
                try {
                    state.Block.Hold.ForceDropHands();
                } catch (Exception exception) {
                    MineKnucklePlugin.Instance.Error("falling anvil hand release", exception);
                }
                state.Block.Hold.active = false;
            }
            MineBlock removed;
            if (blocks.TryGetValue(state.Block.Cell, out removed) && removed == state.Block)
                blocks.Remove(state.Block.Cell);
            RefreshIronBarsAround(state.Block.Cell, state.Block);
            state.Flight.Begin();
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Decides what a falling block can land on: any solid collider except its own colliders,
        /// the player's colliders, held or stored items, and anything BlastCombat maps to the
        /// player entity.
        /// </summary>
        bool AnvilObstacle(Collider collider, AnvilBlockState state, ENT_Player player) {
            if (collider == null || collider.isTrigger) return false;
            if (collider.transform == state.transform || collider.transform.IsChildOf(state.transform)) return false;
            if (player != null && IsPlayerCollider(collider, player)) return false;
            if (collider.GetComponentInParent<HandItem>() != null || StoredItems.ColliderIsStored(collider)) return false;
            return player == null || BlastCombat.Entity(collider) != player;
        }

        /// <summary>
        /// Box-casts each shape straight down over distance plus a 0.003 skin and reports the
        /// closest valid upward contact. With distance 0.1 and a hit at 0.05, best becomes 0.05 and
        /// travel 0.047, so the block stops just short of touching. With no contact, travel is the
        /// full distance and the result is false.
        /// </summary>
        bool AnvilSupport(AnvilBlockState state, ENT_Player player, float distance, out float travel) {
            float skin = 0.003f;
            float best = distance + skin;
            bool contact = false;
            foreach (BoxCollider shape in state.Shapes) {
                if (shape == null) continue;
                Vector3 center = state.transform.TransformPoint(shape.center);
                Vector3 half = Vector3.Scale(shape.size * 0.5f, state.transform.lossyScale);
                // The cast uses a box shrunk by 0.001 per side, never below 0.0005, so colliders
                // the block only touches at its sides do not count as support.
                half = Vector3.Max(Vector3.one * 0.0005f, half - Vector3.one * 0.001f);
                int count = Physics.BoxCastNonAlloc(center, half, Vector3.down, hits, state.transform.rotation,
                    distance + skin, ~0, QueryTriggerInteraction.Ignore);
                // A full buffer may have dropped hits, so the block counts as supported and does
                // not move.
                if (count == hits.Length) {
                    travel = 0f;
                    return true;
                }
                for (int i = 0; i < count; i++) {
                    RaycastHit hit = hits[i];
                    // Walls and steep faces (normal.y below 0.2) are skipped, and so are hits
                    // further than the best so far.
                    if (!AnvilObstacle(hit.collider, state, player) || hit.normal.y < 0.2f || hit.distance > best)
                        continue;
                    // Contacts with non-grid colliders that AnvilCageRules.IgnoreNativeContact
                    // accepts for this IgnoreNativeAboveY do not stop the fall; grid blocks always
                    // do.
                    bool nativeArea =
                        hit.collider.GetComponentInParent<MineBlock>() == null &&
                        AnvilCageRules.IgnoreNativeContact(hit.point.y, hit.distance, center.y - half.y, state.IgnoreNativeAboveY);
                    if (!nativeArea) {
                        contact = true;
                        best = hit.distance;
                    }
                }
            }
            travel = contact ? Mathf.Max(0f, best - skin) : distance;
            return contact;
        }

        /// <summary>
        /// Ends a flight. It resets the lucky fall tuning so later falls are ordinary, derives the
        /// cell from the current position, re-enters the dictionary if that cell is free, and turns
        /// colliders and the handhold back on. IgnoreOverlappingPlayer runs after the colliders
        /// return, so a block landing inside the player stays passable. Anvils get the anvil
        /// landing sound and other kinds their place sound.
        /// </summary>
        void LandAnvil(AnvilBlockState state, ENT_Player player) {
            state.Flight.Land();
            state.GravityScale = state.FallRate = 1f;
            state.IgnoreNativeAboveY = float.PositiveInfinity;
            state.Block.Cell = LuckyCell(state.transform.position);
            if (!blocks.ContainsKey(state.Block.Cell)) blocks.Add(state.Block.Cell, state.Block);
            SetAnvilColliders(state, true);
            IgnoreOverlappingPlayer(state, player);
            if (state.Block.Hold != null) state.Block.Hold.active = state.Block.Hold.secure = true;
            RefreshIronBarsAround(state.Block.Cell, null);
            Physics.SyncTransforms();
            if (state.Block.Kind == BlockKind.Anvil)
                MinecraftAudio.AnvilLand(state.transform.position);
            else
                MinecraftAudio.Place(state.Block.Kind, state.transform.position);
        }

        /// <summary>
        /// Per-frame update for every registered anvil-state block. A resting block first updates
        /// its player-release state, then probes 0.015 below; unless SettlesPermanently is set, a
        /// block with nothing under it starts falling in the same tick. Falls advance in small
        /// sub-steps, with an obstacle check before each move.
        /// </summary>
        internal void TickAnvils(ENT_Player player, ToolRegistry registry, float delta) {
            if (!Ready || player == null || player.dead || delta <= 0f ||
                float.IsNaN(delta) || float.IsInfinity(delta)) return;
            // Walks backward so RemoveAt and RemoveAnvil do not skip entries. The bounds check
            // covers a list that shrank by more than one during an earlier iteration.
            for (int index = fallingBlocks.Count - 1; index >= 0; index--) {
                if (index >= fallingBlocks.Count) continue;
                AnvilBlockState state = fallingBlocks[index];
                if (state == null || state.Block == null) {
                    if (state != null) RestorePlayerPairs(state);
                    fallingBlocks.RemoveAt(index);
                    continue;
                }
                // A block whose top is below the death floor is destroyed rather than left falling
                // forever.
                if (state.transform.position.y + Size < DEN_DeathFloor.GetHeight()) {
                    RemoveAnvil(state);
                    continue;
                }
                if (!state.Flight.Falling) {
                    if (state.Release.Check(PlayerOverlaps(state, player))) RestorePlayerPairs(state);
                    else if (state.Release.Ignoring) MaintainPlayerPairs(state);
                    if (state.SettlesPermanently || AnvilSupport(state, player, 0.015f, out _)) continue;
                    StartAnvilFall(state);
                }
                // At most 0.5 s is simulated per frame. Each slice is 0.02 / rate seconds and
                // Flight.Step receives slice × rate, so a higher FallRate speeds the flight clock
                // while each step stays at most 0.02. FallRate 2.7 with delta 0.016 gives slices
                // of about 0.0074, 0.0074 and 0.0012.
                float remaining = Mathf.Min(delta, 0.5f);
                while (remaining > 0f && state != null && state.Flight.Falling) {
                    float rate = Mathf.Max(1f, state.FallRate);
                    float slice = Mathf.Min(0.02f / rate, remaining);
                    remaining -= slice;
                    float step = state.Flight.Step(slice * rate, Size * state.GravityScale);
                    // safeTravel is clamped to the step, so a cast reporting its full range never
                    // moves the block further than the flight asked.
                    bool landed = AnvilSupport(state, player, step, out float safeTravel);
                    safeTravel = Mathf.Min(step, safeTravel);
                    // The overlap test covers the path of this step, and TryHit decides whether
                    // this flight may still deal its hit.
                    if (state.DamageOnFall && state.Flight.TryHit(PlayerOverlaps(state, player, safeTravel))) {
                        try {
                            AnvilDamage.Apply(player, state.transform.position);
                        } catch (Exception exception) {
                            MineKnucklePlugin.Instance.Error("anvil impact", exception);
                        }
                        // Damage can kill the player or tear the world down, so the tick stops
                        // rather than use state that may be gone.
                        if (player == null || player.dead || !Ready || state == null) return;
                    }
                    state.transform.position += Vector3.down * safeTravel;
                    if (landed) LandAnvil(state, player);
                }
            }
        }

        /// <summary>
        /// Full teardown for an anvil-state block, resting or falling. Dictionary, torch and chest
        /// entries are cleared only if the block still owns its cell, which a falling block does
        /// not. Torches mounted on its shapes are dropped, and each cleanup step logs its own
        /// exception so the GameObject is always destroyed.
        /// </summary>
        void RemoveAnvil(AnvilBlockState state) {
            if (state == null) return;
            GameObject gameObject = state.gameObject;
            MineBlock block = state.Block;
            SetAnvilColliders(state, false);
            RestorePlayerPairs(state);
            state.Flight.Land();
            fallingBlocks.Remove(state);
            if (block != null) {
                if (damageTarget == block) HideDamage();
                MineBlock current;
                if (blocks.TryGetValue(block.Cell, out current) && current == block) {
                    blocks.Remove(block.Cell);
                    redstoneSupports.Remove(block.Cell);
                    DisconnectChest(block.Cell);
                }
                foreach (BoxCollider shape in state.Shapes)
                    if (shape != null) {
                        try {
                            RemoveRedstoneSupport(shape);
                        } catch (Exception exception) {
                            MineKnucklePlugin.Instance.Error("anvil support cleanup", exception);
                        }
                    }
                if (block.Hold != null) {
                    try {
                        block.Hold.ForceDropHands();
                    } catch (Exception exception) {
                        MineKnucklePlugin.Instance.Error("anvil hand release", exception);
                    }
                }
                try {
                    RefreshIronBarsAround(block.Cell, block);
                } catch (Exception exception) {
                    MineKnucklePlugin.Instance.Error("anvil neighbour cleanup", exception);
                }
            }
            // Deactivated before Destroy so its colliders leave physics queries at once, since
            // Destroy takes effect only at the end of the frame.
            gameObject.SetActive(false);
            UnityEngine.Object.Destroy(gameObject);
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Mining path for anvil-state blocks: only a resting one that TickAnvils still tracks can
        /// be mined. The drop is spawned, and kind and position are saved, before RemoveAnvil
        /// destroys the block.
        /// </summary>
        internal bool MineAnvil(MineBlock block) {
            if (!Ready || block == null) return false;
            AnvilBlockState state = block.GetComponent<AnvilBlockState>();
            if (state == null || state.Flight.Falling || !fallingBlocks.Contains(state)) return false;
            Vector3 position = block.transform.position;
            drops.Spawn(root.transform, position, block.Kind, layer, Size);
            BlockKind kind = block.Kind;
            RemoveAnvil(state);
            Survival.ExhaustAction(0.005f);
            MinecraftAudio.Break(kind, position);
            return true;
        }

        /// <summary>
        /// Iterates a copy because RemoveAnvil removes from fallingBlocks.
        /// </summary>
        internal void ClearLuckyAnvils() {
            foreach (AnvilBlockState state in fallingBlocks.ToArray())
                if (state != null && state.LuckyOwned) RemoveAnvil(state);
        }

        internal void ClearAnvils() {
            foreach (AnvilBlockState state in fallingBlocks.ToArray()) if (state != null) RemoveAnvil(state);
            fallingBlocks.Clear();
        }

        /// <summary>
        /// Works like IronBarsMask but against planned cells, so cage panes connect before any of
        /// them exist.
        /// </summary>
        static int CageMask(HashSet<Cell> cells, Cell cell) {
            int mask = 0;
            for (int side = 0; side < barDirections.Length; side++)
                if (cells.Contains(cell.Next(barDirections[side]))) mask |= 1 << side;
            return mask;
        }

        /// <summary>
        /// Builds a cage of iron bars around the player on a stone floor with a partial roof, then
        /// drops two anvils from 32 and 36 blocks above the wall top. Every needed volume is
        /// cleared through LuckyBeginReplacement first. On any exception the new objects are
        /// removed and the displaced blocks are restored by Dispose.
        /// </summary>
        internal bool LuckySpawnAnvilCage(ENT_Player player, out List<MineBlock> made, out string reason) {
            made = new List<MineBlock>();
            reason = null;
            if (!Ready || player == null || player.cCon == null) {
                reason = LuckyEventRunner.Text("Контроллер игрока не готов.", "The player controller is not ready.");
                return false;
            }
            Bounds bounds = player.cCon.bounds;
            // The floor point sits 0.015 below the controller's feet. The centre cell is taken
            // half a block above it, so it lands in the player's own cell.
            Vector3 floor = new Vector3(bounds.center.x, bounds.min.y - 0.015f, bounds.center.z);
            // Ring radius in cells: with controller extents 0.3 and Size 1, ceil((0.3 + 0.65) / 1)
            // = 1, a 3×3 footprint with the player in the middle. interior is the wall height in
            // cells: a 1.8 tall controller gives ceil((1.8 + 2 + 0.6) / 1) = 5.
            int radius = Mathf.Max(1, Mathf.CeilToInt((Mathf.Max(bounds.extents.x, bounds.extents.z) + 0.65f) / Size));
            int interior = Mathf.CeilToInt((bounds.size.y + 2f * Size + 0.6f) / Size);
            Cell center = LuckyCell(floor + Vector3.up * (Size * 0.5f));
            List<CageBlockPlan> plans = new List<CageBlockPlan>();
            HashSet<Cell> cells = new HashSet<Cell>();
            for (int y = 0; y < interior; y++)
                for (int x = -radius; x <= radius; x++)
                    for (int z = -radius; z <= radius; z++) {
                        // Keeps only the outer ring; with radius 1 each layer has 8 panes, so 5
                        // layers make 40.
                        if (Math.Abs(x) != radius && Math.Abs(z) != radius) continue;
                        Cell cell = new Cell(center.X + x, center.Y + y, center.Z + z);
                        cells.Add(cell);
                        plans.Add(new CageBlockPlan { Cell = cell, Position = floor + new Vector3(x, y + 0.5f, z) * Size });
                    }
            // Masks are computed once every wall cell is known, so each pane connects to its wall
            // neighbours on both sides. Vertical neighbours are not part of the mask.
            foreach (CageBlockPlan plan in plans) plan.Mask = CageMask(cells, plan.Cell);
            for (int x = -radius; x <= radius; x++)
                for (int z = -radius; z <= radius; z++) {
                    // Roof panes lie flat, rotated 90° about X, 1/16 above the wall top, with a
                    // fixed mask of the two X arms. AnvilCageRules.RoofAt decides which positions
                    // get one.
                    if (!AnvilCageRules.RoofAt(x, z)) continue;
                    Cell cell = new Cell(center.X + x, center.Y + interior, center.Z + z);
                    cells.Add(cell);
                    plans.Add(new CageBlockPlan {
                        Cell = cell,
                        Position = floor + new Vector3(x, interior + 0.0625f, z) * Size,
                        Rotation = Quaternion.Euler(90, 0, 0),
                        Mask = 0b1010,
                        Roof = true
                    });
                }
            // A full (2r+1)² layer of stone one cell below the floor replaces whatever was there;
            // with radius 1 that is 9 blocks.
            for (int x = -radius; x <= radius; x++)
                for (int z = -radius; z <= radius; z++) {
                    Cell cell = new Cell(center.X + x, center.Y - 1, center.Z + z);
                    cells.Add(cell);
                    plans.Add(new CageBlockPlan {
                        Cell = cell,
                        Position = floor + new Vector3(x, -0.5f, z) * Size,
                        Kind = BlockKind.Stone
                    });
                }
            // Caps the plan at 256 objects including the two anvils, and keeps fallingBlocks
            // within 128 once both anvils are added.
            if (plans.Count + 2 > 256 || fallingBlocks.Count > 126) {
                reason = LuckyEventRunner.Text("Для такой клетки слишком мелкий масштаб блоков или слишком много наковален.",
                    "This block scale needs too many cage parts, or too many anvils are active.");
                return false;
            }
            // Clearance covers the collider-sized volumes of the panes and stone, plus a 3/4 × 1 ×
            // 1 block box at each anvil spawn point.
            List<Bounds> volumes = new List<Bounds>();
            foreach (CageBlockPlan plan in plans) volumes.AddRange(CagePaneVolumes(plan));
            Vector3[] spawns = {
                floor + Vector3.up * ((interior + 32f) * Size),
                floor + Vector3.up * ((interior + 36f) * Size)
            };
            foreach (Vector3 spawn in spawns) volumes.Add(new Bounds(spawn, new Vector3(3f / 4, 1, 1) * Size));
            LuckyReplacement replacement;
            if (!LuckyBeginReplacement(volumes, cells, player, out replacement, out reason)) return false;
            GameObject partial = null;
            try {
                // Walls, roof and floor are created inactive and entered in the dictionary one by
                // one. partial holds the object not yet registered, so the catch can destroy it.
                foreach (CageBlockPlan plan in plans) {
                    partial = CreateCageBlock(plan.Kind, plan.Cell, plan.Position, plan.Rotation);
                    MineBlock block = partial.GetComponent<MineBlock>();
                    IronBarsState bars = partial.GetComponent<IronBarsState>();
                    if (bars != null) {
                        bars.FixedMask = plan.Roof;
                        SetIronBarsShape(partial, bars, plan.Mask);
                    }
                    blocks.Add(plan.Cell, block);
                    made.Add(block);
                    SpecialBlockAdded(block);
                    partial = null;
                }
                // The anvils are not put in the dictionary: SpecialBlockAdded registers them with
                // TickAnvils. They fall with GravityScale 0.4 on a faster clock (FallRate 2.7) and
                // ignore native contacts above a tenth of a block over the floor.
                foreach (Vector3 spawn in spawns) {
                    Cell cell = LuckyCell(spawn);
                    partial = CreateCageBlock(BlockKind.Anvil, cell, spawn, Quaternion.identity);
                    MineBlock block = partial.GetComponent<MineBlock>();
                    AnvilBlockState state = partial.GetComponent<AnvilBlockState>();
                    state.LuckyOwned = true;
                    state.GravityScale = 0.4f;
                    state.FallRate = 2.7f;
                    state.IgnoreNativeAboveY = floor.y + Size * 0.1f;
                    made.Add(block);
                    SpecialBlockAdded(block);
                    partial = null;
                }
                // Activation waits until everything exists, so bars and anvils enter physics
                // together; StartAnvilFall then takes each anvil into flight.
                foreach (MineBlock block in made) {
                    block.gameObject.SetActive(true);
                    block.Hold.Initialize();
                    AnvilBlockState state = block.GetComponent<AnvilBlockState>();
                    if (state != null) StartAnvilFall(state);
                }
                Physics.SyncTransforms();
                // Commit destroys the displaced blocks, after which the Dispose in finally does
                // nothing. If anything threw, LuckyRemoveBatch runs first, because Dispose refuses
                // to restore into a cell still held by a new block.
                replacement.Commit();
                CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = true;
                reason = LuckyEventRunner.Text(
                    "Две наковальни падают сверху: есть время раскопать прутья или выбраться через отверстие в крыше. Удар — 4,5 сердца.",
                    "Two anvils fall from above: mine the bars or escape through the roof opening. Each hit costs 4.5 hearts.");
                return true;
            } catch (Exception exception) {
                if (partial != null) {
                    partial.SetActive(false);
                    UnityEngine.Object.Destroy(partial);
                }
                LuckyRemoveBatch(made);
                made.Clear();
                MineKnucklePlugin.Instance.Error("anvil cage creation", exception);
                reason = LuckyEventRunner.Text("Клетка не создана; частичные объекты убраны.",
                    "The cage failed to spawn; partial objects were removed.");
                return false;
            } finally {
                replacement.Dispose();
            }
        }

        /// <summary>
        /// Yields the world boxes a planned block will occupy, so clearance matches the real
        /// colliders. Stone gets a full block shrunk by 0.002; bars get the post plus each arm set
        /// in the mask. Rotation is applied and sizes are made positive again, so a flat roof pane
        /// becomes a thin horizontal box.
        /// </summary>
        IEnumerable<Bounds> CagePaneVolumes(CageBlockPlan plan) {
            if (plan.Kind != BlockKind.IronBars) yield return new Bounds(plan.Position, Vector3.one * (Size - 0.002f));
            else {
                List<Bounds> shapes = new List<Bounds> { new Bounds(Vector3.zero, new Vector3(2f / 16, 1, 2f / 16)) };
                for (int side = 0; side < barDirections.Length; side++)
                    if ((plan.Mask & 1 << side) != 0) {
                        Cell direction = barDirections[side];
                        shapes.Add(new Bounds(new Vector3(direction.X * 0.25f, 0, direction.Z * 0.25f),
                            direction.X == 0 ? new Vector3(2f / 16, 1, 0.5f) : new Vector3(0.5f, 1, 2f / 16)));
                    }
                foreach (Bounds local in shapes) {
                    Vector3 center = plan.Position + plan.Rotation * (local.center * Size);
                    Vector3 size = plan.Rotation * (local.size * Size);
                    size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
                    yield return new Bounds(center, size - Vector3.one * 0.002f);
                }
            }
        }

        /// <summary>
        /// Builds an inactive grid block with a grabbable handhold, the same setup Place gives
        /// ordinary blocks, but does not register it. If shape setup throws, the object is
        /// destroyed and the exception continues.
        /// </summary>
        GameObject CreateCageBlock(BlockKind kind, Cell cell, Vector3 position, Quaternion rotation) {
            GameObject obj = BlockAssets.Visual(root.transform, "Lucky cage " + kind, kind, layer);
            obj.SetActive(false);
            obj.transform.position = position;
            obj.transform.rotation = rotation;
            obj.transform.localScale = Vector3.one * Size;
            try {
                ConfigureSpecialBlockShape(obj, kind, obj.AddComponent<BoxCollider>(), cell);
                obj.AddComponent<ObjectTagger>().tags = new System.Collections.Generic.List<string> { "Handhold" };
                CL_Handhold hold = obj.AddComponent<CL_Handhold>();
                hold.active = hold.secure = true;
                hold.canHammer = false;
                hold.useSharedHandholdMaterial = false;
                hold.handholdRenderer = obj.GetComponent<Renderer>();
                hold.modules = new System.Collections.Generic.List<HandholdModule>();
                hold.activeEvent = new UnityEngine.Events.UnityEvent();
                hold.stopEvent = new UnityEngine.Events.UnityEvent();
                hold.hammerEvent = new UnityEngine.Events.UnityEvent();
                MineBlock block = obj.AddComponent<MineBlock>();
                block.Cell = cell;
                block.Kind = kind;
                block.Hold = hold;
                return obj;
            } catch {
                UnityEngine.Object.Destroy(obj);
                throw;
            }
        }

        /// <summary>
        /// Facing is the yaw in quarter turns, so 270° gives 3. RefreshChest runs for this chest
        /// and, if it paired, for its partner, since both halves change shape.
        /// </summary>
        void ConnectChest(MineBlock block) {
            int facing = Mathf.RoundToInt(block.transform.eulerAngles.y / 90f);
            Cell? partner = chests.Add(block.Cell, facing);
            RefreshChest(block.Cell);
            if (partner.HasValue) RefreshChest(partner.Value);
        }

        void DisconnectChest(Cell cell) {
            Cell? partner = chests.Remove(cell);
            if (partner != null) RefreshChest(partner.Value);
        }

        /// <summary>
        /// Applies the stored pairing to the block: rotation from Facing, the mesh and material for
        /// its half, and the collider. A single chest is 14/16 wide. A half is 15/16 wide and
        /// shifted 1/32 so it reaches its partner; Right covers -7/16 to 1/2 in local X.
        /// </summary>
        void RefreshChest(Cell cell) {
            MineBlock block;
            ChestState state;
            if (!blocks.TryGetValue(cell, out block) || block == null || !chests.TryGet(cell, out state)) return;
            block.transform.rotation = Quaternion.Euler(0, state.Facing * 90, 0);
            block.GetComponent<MeshFilter>().sharedMesh = UtilityBlockAssets.ChestMesh(state.Half);
            block.GetComponent<MeshRenderer>().sharedMaterial = UtilityBlockAssets.ChestMaterial(state.Half);
            BoxCollider collider = block.GetComponent<BoxCollider>();
            float shift = state.Half == ChestHalf.Single ? 0 : state.Half == ChestHalf.Right ? 0.5f / 16 : -0.5f / 16;
            collider.center = new Vector3(shift, -1f / 16, 0);
            collider.size = new Vector3(state.Half == ChestHalf.Single ? 7f / 8 : 15f / 16, 7f / 8, 7f / 8);
        }

        /// <summary>
        /// Reuses the placement raycast, then replaces its rules. Aiming is valid on TNT, on
        /// flammable grid blocks, or on any surface facing up (normal.y above 0.5), but never on a
        /// primed charge. For a block target the cell is the one in front of the hit face.
        /// </summary>
        internal Aim GetFireAim(ENT_Player player, float reach) {
            Aim aim = GetAim(player, reach, false, 1, BlockKind.Grass);
            aim.HasSurface = aim.Surface != null;
            aim.Valid = aim.HasSurface && aim.Surface.GetComponentInParent<PrimedExplosive>() == null &&
                        ((aim.Target != null && (aim.Target.Kind == BlockKind.Tnt ||
                          ExplosiveRules.Flammable(aim.Target.Kind))) ||
                         aim.Normal.y > 0.5f);
            aim.Reason = !aim.Valid ? "AIM AT TNT, PLANKS OR THE GROUND" :
                aim.Target != null && aim.Target.Kind == BlockKind.Tnt ? "USE TO LIGHT TNT" : "USE TO LIGHT A FIRE";
            if (aim.Target != null) {
                aim.Center = aim.Target.transform.position;
                aim.Cell = aim.Target.Cell.Next(Grid.Face(aim.Normal.x, aim.Normal.y, aim.Normal.z));
            }
            return aim;
        }

        /// <summary>
        /// TNT is primed with a 4 s fuse. Another block lights the cell on the hit face, after any
        /// ground-fire entry there is cleared so the fire is tracked as a normal cell. A non-block
        /// surface gets a ground fire at the hit point, raised 0.015.
        /// </summary>
        internal bool Ignite(Aim aim) {
            if (!Ready || !aim.Valid || aim.Surface == null) return false;
            bool lit;
            if (aim.Target != null && aim.Target.Kind == BlockKind.Tnt) lit = Prime(aim.Target, 4f);
            else if (aim.Target != null) {
                Cell cell = aim.Target.Cell.Next(Grid.Face(aim.Normal.x, aim.Normal.y, aim.Normal.z));
                groundFlames.Remove(cell);
                lit = LightCell(cell);
                SyncFlames();
            } else lit = LightGround(aim.HitPoint + Vector3.up * 0.015f, aim.Surface);
            if (lit) MinecraftAudio.Ignite(aim.HitPoint);
            return lit;
        }

        /// <summary>
        /// Replaces a registered TNT block with a physics charge at the same spot. The block is
        /// removed before the charge is switched on, so the two colliders never exist together. The
        /// charge hops up at 4 × Size with 0.4 × Size sideways in a random direction.
        /// </summary>
        bool Prime(MineBlock block, float seconds) {
            if (block == null || block.Kind != BlockKind.Tnt || !blocks.ContainsKey(block.Cell)) return false;
            Vector3 position = block.transform.position;
            GameObject obj = new GameObject("Primed TNT");
            obj.layer = layer;
            obj.transform.SetParent(root.transform, false);
            obj.SetActive(false);
            GameObject visual = BlockAssets.Visual(obj.transform, "TNT fuse visual", BlockKind.Tnt, layer);
            // The body is lowered by 1% of a block and the visual raised by the same amount, so
            // the visual stays where the block was.
            obj.transform.position = position - Vector3.up * (Size * 0.01f);
            obj.transform.localScale = Vector3.one * Size;
            visual.transform.localPosition = Vector3.up * 0.01f;
            obj.AddComponent<PrimedExplosive>();
            BoxCollider collider = obj.AddComponent<BoxCollider>();
            collider.size = Vector3.one * 0.98f;
            Rigidbody body = obj.AddComponent<Rigidbody>();
            body.mass = 1f;
            body.useGravity = true;
            // A live charge may tumble over terrain, but it must never spin on
            // its body axes like a glitched barrel.
            body.constraints = RigidbodyConstraints.FreezeRotation;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            float angle = UnityEngine.Random.value * Mathf.PI * 2f;
            body.linearVelocity = new Vector3(-Mathf.Sin(angle) * 0.4f, 4f, -Mathf.Cos(angle) * 0.4f) * Size;
            Remove(block.Cell);
            charges.Add(new Charge { Object = obj, Renderer = visual.GetComponent<MeshRenderer>(),
                Clock = new FuseClock(seconds), Body = body, Visual = visual.transform,
                Collider = collider });
            obj.SetActive(true);
            ChargeCollision.Configure(collider, ENT_Player.GetPlayer(), layer);
            Physics.SyncTransforms();
            MinecraftAudio.Fuse(position);
            return true;
        }

        FireSimulation Fire {
            // Built on first access, with this world as the environment and UnityEngine.Random as
            // its source of integers below max.
            get { return fire ?? (fire = new FireSimulation(this, max => UnityEngine.Random.Range(0, max))); }
        }

        /// <summary>
        /// Any successful ignition refreshes the visuals and disables leaderboards.
        /// </summary>
        bool LightCell(Cell cell) {
            if (!Fire.Ignite(cell, 0)) return false;
            SyncFlames();
            CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = true;
            return true;
        }

        /// <summary>
        /// Lights a fire on a non-block collider. Empty and Supported consult groundFlames for this
        /// cell, so the entry is recorded before LightCell asks the simulation to ignite, and
        /// removed again if ignition fails. A cell that already burns, or a missing support, is
        /// refused.
        /// </summary>
        bool LightGround(Vector3 point, Collider support) {
            Vector3 local = root.transform.InverseTransformPoint(point);
            Cell cell = Grid.At(local.x, local.y, local.z, Size);
            if (Fire.Fires.ContainsKey(cell) || support == null) return false;
            groundFlames[cell] = new GroundFlame {
                Support = support,
                Local = support.transform.InverseTransformPoint(point)
            };
            if (LightCell(cell)) {
                // A new ground fire at once primes the TNT blocks it touches.
                PrimeGroundContacts();
                return true;
            }
            groundFlames.Remove(cell);
            return false;
        }

        /// <summary>
        /// A cell can hold fire when no grid block is there and a box 0.94 blocks wide around it
        /// contains only ignorable colliders: its own support, the player, held items, primed
        /// charges and stored items. For ground fires the box sits half a block above the anchored
        /// point rather than on the cell.
        /// </summary>
        bool IFireEnvironment.Empty(Cell cell) {
            if (blocks.ContainsKey(cell)) return false;
            GroundFlame ground;
            groundFlames.TryGetValue(cell, out ground);
            if (ground != null && ground.Support == null) return false;
            int count = Physics.OverlapBoxNonAlloc(
                ground != null
                    ? ground.Support.transform.TransformPoint(ground.Local) + Vector3.up * (Size * 0.5f)
                    : Center(cell),
                Vector3.one * (Size * 0.47f), overlaps, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            if (count == overlaps.Length) return false;
            ENT_Player player = ENT_Player.GetPlayer();
            for (int index = 0; index < count; index++) {
                Collider collider = overlaps[index];
                if (collider == null || (ground != null && collider == ground.Support)) continue;
                if (player != null && IsPlayerCollider(collider, player)) continue;
                if (collider.GetComponentInParent<HandItem>() != null ||
                    collider.GetComponentInParent<PrimedExplosive>() != null ||
                    StoredItems.ColliderIsStored(collider)) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// A ground fire stays supported while its collider exists. Any other cell needs a
        /// non-torch block below, or a surface facing up (normal.y above 0.5) within a 0.05 ray
        /// that starts 0.025 above the cell's bottom face.
        /// </summary>
        bool IFireEnvironment.Supported(Cell cell) {
            GroundFlame ground;
            if (groundFlames.TryGetValue(cell, out ground)) return ground.Support != null;
            MineBlock below;
            if (blocks.TryGetValue(cell.Next(FireSimulation.Down), out below) && below != null &&
                !BlockPalette.IsTorch(below.Kind)) return true;
            int count = Physics.RaycastNonAlloc(
                Center(cell) - Vector3.up * (Size * 0.5f) + Vector3.up * 0.025f,
                Vector3.down, hits, 0.05f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            if (count == hits.Length) return false;
            ENT_Player player = ENT_Player.GetPlayer();
            for (int index = 0; index < count; index++) {
                Collider collider = hits[index].collider;
                if (collider == null || hits[index].normal.y <= 0.5f) continue;
                if (player != null && IsPlayerCollider(collider, player)) continue;
                if (collider.GetComponentInParent<HandItem>() != null ||
                    collider.GetComponentInParent<PrimedExplosive>() != null ||
                    StoredItems.ColliderIsStored(collider)) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Cells without a grid block report odds of 0.
        /// </summary>
        int IFireEnvironment.IgniteOdds(Cell cell) {
            MineBlock block;
            return blocks.TryGetValue(cell, out block) && block != null
                ? ExplosiveRules.IgniteOdds(block.Kind) : 0;
        }

        int IFireEnvironment.BurnOdds(Cell cell) {
            MineBlock block;
            return blocks.TryGetValue(cell, out block) && block != null
                ? ExplosiveRules.BurnOdds(block.Kind) : 0;
        }

        bool IFireEnvironment.Prime(Cell cell) {
            MineBlock block;
            return blocks.TryGetValue(cell, out block) && Prime(block, 4f);
        }

        /// <summary>
        /// For each live ground fire, finds TNT blocks overlapping a box 1.01 blocks wide above the
        /// flame, collects them, and then primes them.
        /// </summary>
        void PrimeGroundContacts() {
            foreach (KeyValuePair<Cell, GroundFlame> ground in groundFlames) {
                if (ground.Value.Support == null || fire == null || !fire.Fires.ContainsKey(ground.Key)) continue;
                int count = Physics.OverlapBoxNonAlloc(
                    FlamePosition(ground.Key) + Vector3.up * (Size * 0.5f),
                    Vector3.one * (Size * 0.505f), overlaps, Quaternion.identity, ~0,
                    QueryTriggerInteraction.Ignore);
                List<MineBlock> primed = new List<MineBlock>();
                for (int index = 0; index < count; index++) {
                    MineBlock block = overlaps[index] != null
                        ? overlaps[index].GetComponent<MineBlock>() : null;
                    if (block != null && block.Kind == BlockKind.Tnt) primed.Add(block);
                }
                foreach (MineBlock block in primed) Prime(block, 4f);
            }
        }

        /// <summary>
        /// Burning out removes a block without a drop; TNT is primed instead.
        /// </summary>
        void IFireEnvironment.Consume(Cell cell) {
            MineBlock block;
            if (!blocks.TryGetValue(cell, out block) || block == null) return;
            if (block.Kind == BlockKind.Tnt) Prime(block, 4f);
            else Remove(cell);
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Ground fires sit at their anchored point on the support; others sit on the cell's bottom
        /// face.
        /// </summary>
        Vector3 FlamePosition(Cell cell) {
            GroundFlame ground;
            return groundFlames.TryGetValue(cell, out ground) && ground.Support != null
                ? ground.Support.transform.TransformPoint(ground.Local)
                : Center(cell) - Vector3.up * (Size * 0.5f);
        }

        /// <summary>
        /// Reconciles visuals with fire.Fires. It removes flames whose fire is gone, creates
        /// missing ones, moves each to FlamePosition, and rebuilds the mesh only when its FireShape
        /// changed. Finding the visual for each fire is a linear search over flames.
        /// </summary>
        void SyncFlames() {
            if (fire == null) return;
            foreach (Flame flame in flames.ToArray())
                if (!fire.Fires.ContainsKey(flame.Cell)) RemoveFlame(flame, false);
            foreach (FireState state in fire.Fires.Values) {
                Flame flame = flames.Find(item => item.Cell.Equals(state.Cell));
                if (flame == null) {
                    GameObject obj = FireAssets.Flame(root.transform, layer);
                    obj.transform.localScale = Vector3.one * Size;
                    flame = new Flame { Object = obj, Cell = state.Cell };
                    flames.Add(flame);
                }
                flame.Object.transform.position = FlamePosition(state.Cell);
                FireShape shape = fire.Shape(state.Cell);
                if (flame.Shape != shape) {
                    flame.Shape = shape;
                    FireAssets.SetShape(flame.Object, shape);
                }
            }
        }

        /// <summary>
        /// Hitting a grid block puts out the cell in front of the hit face. Otherwise the nearest
        /// ground fire anchored on that collider is chosen, within a squared distance of
        /// 0.75·Size², about 0.87 blocks.
        /// </summary>
        internal bool ExtinguishHit(Collider collider, Vector3 point, Vector3 normal) {
            if (!Ready || fire == null || collider == null) return false;
            MineBlock block = collider.GetComponent<MineBlock>();
            if (block != null) return ExtinguishCell(block.Cell.Next(Grid.Face(normal.x, normal.y, normal.z)));
            Flame best = null;
            float bestDistance = Size * Size * 0.75f;
            foreach (Flame flame in flames) {
                GroundFlame ground;
                if (!groundFlames.TryGetValue(flame.Cell, out ground) || ground.Support != collider) continue;
                float distance = (flame.Object.transform.position - point).sqrMagnitude;
                if (distance < bestDistance) {
                    bestDistance = distance;
                    best = flame;
                }
            }
            return best != null && ExtinguishCell(best.Cell);
        }

        bool ExtinguishCell(Cell cell) {
            if (fire == null || !fire.Extinguish(cell)) return false;
            MinecraftAudio.Extinguish(FlamePosition(cell));
            SyncFlames();
            return true;
        }

        /// <summary>
        /// Tries the surface the player looks at first. If that misses, it casts the view ray
        /// against each flame's boxes, limited to just past that surface (or to reach when nothing
        /// was hit) so flames behind it are skipped; each closer hit tightens the limit.
        /// </summary>
        internal bool TryExtinguish(ENT_Player player, float reach) {
            if (fire == null || flames.Count == 0) return false;
            Aim aim = GetAim(player, reach, true, 1, BlockKind.Grass);
            if (ExtinguishHit(aim.Surface, aim.HitPoint, aim.Normal)) return true;
            float allowed = aim.Surface != null ? Vector3.Distance(player.cam.transform.position, aim.HitPoint) + 0.02f : reach;
            Ray ray = new Ray(player.cam.transform.position, player.cam.transform.forward);
            Flame best = null;
            foreach (Flame flame in flames) {
                float distance;
                if (!FireRay(flame, ray, out distance) || distance > allowed) continue;
                allowed = distance;
                best = flame;
            }
            return best != null && ExtinguishCell(best.Cell);
        }

        /// <summary>
        /// Tests the ray against one box for each FireShape part present, in block units above the
        /// flame origin. Floor fire is a full cube, each wall fire a 0.08-thick slab 0.46 from the
        /// centre, and ceiling fire a 0.4 slab centred at 0.8. distance is the nearest non-negative
        /// hit.
        /// </summary>
        bool FireRay(Flame flame, Ray ray, out float distance) {
            distance = float.MaxValue;
            Vector3 origin = flame.Object.transform.position;
            FireShape shape = flame.Shape;
            for (int part = 0; part < 6; part++) {
                FireShape bit = part == 0 ? FireShape.Floor : part == 1 ? FireShape.North :
                    part == 2 ? FireShape.South : part == 3 ? FireShape.East :
                    part == 4 ? FireShape.West : FireShape.Ceiling;
                if ((shape & bit) == 0) continue;
                Vector3 localOffset = part == 0 ? new Vector3(0, 0.5f, 0) :
                    part == 1 ? new Vector3(0, 0.5f, -0.46f) : part == 2 ? new Vector3(0, 0.5f, 0.46f) :
                    part == 3 ? new Vector3(0.46f, 0.5f, 0) : part == 4 ? new Vector3(-0.46f, 0.5f, 0) :
                    new Vector3(0, 0.8f, 0);
                Vector3 localSize = part == 0 ? Vector3.one :
                    part < 3 ? new Vector3(1, 1, 0.08f) : part < 5 ? new Vector3(0.08f, 1, 1) : new Vector3(1, 0.4f, 1);
                Bounds bounds = new Bounds(origin + localOffset * Size, localSize * Size);
                float hit;
                if (bounds.IntersectRay(ray, out hit) && hit >= 0f)
                    distance = Mathf.Min(distance, hit);
            }
            return distance < float.MaxValue;
        }

        /// <summary>
        /// Per-frame effects. Each charge is destroyed below the death floor, detonated when its
        /// fuse runs out, or else flashed, swelled and given smoke every 0.05 s. Then the
        /// simulation advances, and flames are animated, burn things on their timers and play a
        /// sound. Loops run over copies because detonations prime and remove charges and flames.
        /// </summary>
        void TickFire(ENT_Player player, ToolRegistry registry) {
            float seconds = Time.deltaTime;
            foreach (Charge charge in charges.ToArray()) {
                if (charge.Object == null) { charges.Remove(charge); continue; }
                ChargeCollision.Refresh(charge.Collider, player);
                if (charge.Object.transform.position.y + Size < DEN_DeathFloor.GetHeight()) {
                    charge.Object.SetActive(false);
                    UnityEngine.Object.Destroy(charge.Object);
                    charges.Remove(charge);
                    continue;
                }
                if (charge.Clock.Tick(seconds)) {
                    // The blast origin is 0.42875 blocks below the charge centre.
                    Vector3 blastOrigin = charge.Object.transform.position - Vector3.up * (Size * 0.42875f);
                    try {
                        LuckyDamageAtDetonation(charge.Object, blastOrigin, player);
                    } catch (Exception exception) {
                        MineKnucklePlugin.Instance.Error("Lucky TNT damage callback", exception);
                    }
                    // The charge leaves the list before Detonate, so the blast does not push its
                    // own body.
                    charge.Object.SetActive(false);
                    UnityEngine.Object.Destroy(charge.Object);
                    charges.Remove(charge);
                    Detonate(blastOrigin, player, registry);
                    continue;
                }
                float remaining = charge.Clock.Remaining;
                charge.Renderer.sharedMaterial = ExplosiveRules.Flash(remaining)
                    ? FireAssets.TntFlash() : BlockAssets.Material(BlockKind.Tnt);
                charge.Visual.localScale = Vector3.one * ExplosiveRules.Swell(remaining);
                charge.Smoke += seconds;
                if (charge.Smoke >= 0.05f) {
                    // Keeps the remainder, so 0.06 s of smoke time leaves 0.01 toward the next
                    // puff.
                    charge.Smoke %= 0.05f;
                    particles.Smoke(root.transform, charge.Object.transform.position, layer, Size);
                }
            }
            if (fire != null) fire.Advance(seconds);
            if (Time.time >= fireVisualAt) {
                PrimeGroundContacts();
                SyncFlames();
                fireVisualAt = Time.time + 0.1f;
            }
            bool burn = Time.time >= burnAt;
            if (burn) burnAt = Time.time + 0.5f;
            bool burnItems = Time.time >= itemsBurnAt;
            if (burnItems) {
                itemsBurnAt = Time.time + 0.05f;
                itemFire.Begin();
            }
            foreach (Flame flame in flames.ToArray()) {
                if (flame.Object == null || flame.Object.transform.position.y < DEN_DeathFloor.GetHeight()) {
                    RemoveFlame(flame, false);
                    continue;
                }
                flame.Smoke += seconds;
                if (flame.Smoke >= 0.12f) {
                    flame.Smoke %= 0.12f;
                    particles.Smoke(root.transform, flame.Object.transform.position + new Vector3(
                        UnityEngine.Random.Range(-0.3f, 0.3f), UnityEngine.Random.Range(0.7f, 1.3f),
                        UnityEngine.Random.Range(-0.3f, 0.3f)) * Size, layer, Size);
                }
                // Runs 20 frames a second over a 32-frame loop, so at Time.time 3.3 the frame is
                // 66 % 32 = 2. Animate runs only when the frame changes.
                int frame = (int)(Time.time * 20) % 32;
                if (frame != flame.Frame) {
                    FireAssets.Animate(flame.Object, frame);
                    flame.Frame = frame;
                }
                // Burn is centred 0.35 blocks above the flame base, with a size argument of 0.6
                // blocks.
                if (burn) BlastCombat.Burn(flame.Object.transform.position + Vector3.up * (Size * 0.35f), Size * 0.6f);
                if (burnItems) {
                    Vector3 fireCenter = flame.Object.transform.position + Vector3.up * (Size * 0.4f);
                    // Items are tested against a box 0.98 × 0.8 × 0.98 blocks, centred 0.4 blocks
                    // above the flame base.
                    Vector3 fireHalf = new Vector3(0.49f, 0.4f, 0.49f) * Size;
                    itemFire.Touch(fireCenter, fireHalf);
                    drops.Burn(new Bounds(fireCenter, fireHalf * 2f));
                }
            }
            if (burnItems) itemFire.End();
            if (flames.Count > 0 && Time.time >= fireSoundAt) {
                fireSoundAt = Time.time + 2.5f;
                Flame nearest = null;
                // Only flames within 12 m of the camera (144 is 12 squared) can play the sound.
                float distance = 144f;
                foreach (Flame flame in flames) {
                    float value = (flame.Object.transform.position - player.cam.transform.position).sqrMagnitude;
                    if (value < distance) { distance = value; nearest = flame; }
                }
                if (nearest != null) MinecraftAudio.Fire(nearest.Object.transform.position);
            }
            particles.Tick(root.transform, player.cam, layer, seconds);
        }

        /// <summary>
        /// Deletes a flame visual together with its simulation and ground entries; sound controls
        /// whether the extinguish effect plays.
        /// </summary>
        void RemoveFlame(Flame flame, bool sound) {
            if (flame.Object != null) {
                if (sound) MinecraftAudio.Extinguish(flame.Object.transform.position);
                flame.Object.SetActive(false);
                UnityEngine.Object.Destroy(flame.Object);
            }
            flames.Remove(flame);
            if (fire != null) fire.Extinguish(flame.Cell);
            groundFlames.Remove(flame.Cell);
        }

        /// <summary>
        /// Explosion at origin, scaled by blastScale. Each grid block is tested from its closest
        /// collider point against ExplosiveRules.BlockRadius times the blast radius and a
        /// line-of-sight check. TNT is chain-primed with a random fuse, and other blocks are
        /// removed and queued as drops. Charges are pushed and nearby flames put out, then combat
        /// damage, the drop blast, loot and particles follow.
        /// </summary>
        void Detonate(Vector3 origin, ENT_Player player, ToolRegistry registry, float blastScale = 1f) {
            float blastRadius = Size * blastScale;
            MinecraftAudio.Explosion(origin);
            CL_CameraControl.ShakeAtPosition?.Invoke(origin, 0.22f * blastScale, 20f * blastScale);
            List<KeyValuePair<Vector3, BlockKind>> loot = new List<KeyValuePair<Vector3, BlockKind>>();
            // Iterates a copy because Remove and Prime change the dictionary. The ContainsKey
            // check skips blocks an earlier removal already took, such as torches mounted on a
            // removed block.
            foreach (MineBlock block in new List<MineBlock>(blocks.Values)) {
                if (block == null || block.Kind == BlockKind.LuckyBlock || !blocks.ContainsKey(block.Cell)) continue;
                Collider collision = block.GetComponent<Collider>();
                Vector3 surface = collision.ClosestPoint(origin);
                if (Vector3.Distance(origin, surface) > ExplosiveRules.BlockRadius(block.Kind) * blastRadius ||
                    !BlastCombat.Visible(origin, surface, collision, null, true)) continue;
                if (block.Kind == BlockKind.Tnt) Prime(block, ExplosiveRules.ChainFuse(UnityEngine.Random.Range(0, 20)));
                else {
                    loot.Add(new KeyValuePair<Vector3, BlockKind>(block.transform.position, block.Kind));
                    Remove(block.Cell);
                }
            }
            foreach (Charge charge in charges)
                if (charge.Object != null && charge.Body != null &&
                    Vector3.Distance(charge.Object.transform.position, origin) < 8f * blastRadius &&
                    BlastCombat.Visible(origin, charge.Object.transform.position, charge.Object.GetComponent<Collider>(), null, false)) {
                    // The velocity change falls off linearly to zero at 8 blast radii, giving a
                    // magnitude of 8r − d. With r = 1, a charge 2 m away gets 6 m/s.
                    Vector3 away = charge.Object.transform.position - origin;
                    charge.Body.AddForce(away.normalized * (1f - away.magnitude / (8f * blastRadius)) *
                        8f * blastRadius, ForceMode.VelocityChange);
                }
            foreach (Flame flame in flames.ToArray())
                if (flame.Object != null && Vector3.Distance(flame.Object.transform.position, origin) < 4.2f * blastRadius)
                    RemoveFlame(flame, false);
            Physics.SyncTransforms();
            BlastCombat.Explode(origin, player, 8f * blastRadius, registry.MeleeDamage * blastScale);
            drops.Blast(origin, blastRadius);
            // Loot spawns after drops.Blast, so the new drops are not part of that call.
            foreach (KeyValuePair<Vector3, BlockKind> item in loot)
                drops.Spawn(root.transform, item.Key, item.Value, layer, Size);
            particles.Burst(root.transform, origin, layer, blastRadius);
        }

        /// <summary>
        /// Forgets charges, flames and the simulation, and zeroes the timers so every timed effect
        /// runs on the next tick.
        /// </summary>
        void ClearFire() {
            charges.Clear();
            flames.Clear();
            groundFlames.Clear();
            fire = null;
            particles.Clear();
            itemFire.Clear();
            fireSoundAt = burnAt = fireVisualAt = itemsBurnAt = 0;
        }

        /// <summary>
        /// Torch placement rules. The support must be an enabled, active, solid collider facing up
        /// that is not the player, a held item, a world item or a primed charge. A downward ray
        /// against that collider alone checks that its surface is the floor of aim.Cell. The centre
        /// is then snapped to half a block above that surface, and the space a torch needs is
        /// tested.
        /// </summary>
        bool CanPlaceRedstone(Aim aim, ENT_Player player, float reach, int available,
            out Vector3 center, out string reason) {
            center = Center(aim.Cell);
            reason = "AIM AT THE GROUND OR A BLOCK TOP";
            Collider support = aim.Surface;
            if (support == null || !support.enabled || !support.gameObject.activeInHierarchy || support.isTrigger ||
                aim.Normal.y < 0.5f || IsPlayerCollider(support, player) ||
                support.GetComponentInParent<HandItem>() != null || support.GetComponentInParent<Item_Object>() != null ||
                support.GetComponentInParent<PrimedExplosive>() != null) return false;
            if (available <= 0) { reason = "NO TORCHES LEFT"; return false; }
            if (blocks.ContainsKey(aim.Cell)) { reason = "CELL OCCUPIED"; return false; }
            RaycastHit hit;
            Ray ray = new Ray(new Vector3(center.x, center.y + Size * 0.5f, center.z), Vector3.down);
            // The ray starts at the top of the cell and reaches 2.01 blocks, far enough to meet a
            // support surface at or just below the cell floor.
            if (!support.Raycast(ray, out hit, Size * 2.01f) || hit.normal.y < 0.5f) return false;
            Vector3 localSurface = root.transform.InverseTransformPoint(hit.point);
            // Grid.Outside with the up face must give back aim.Cell, or the surface belongs to
            // another cell and the torch would float or sink.
            if (!Grid.Outside(localSurface.x, localSurface.y, localSurface.z, Size, new Cell(0, 1, 0)).Equals(aim.Cell))
                return false;
            center.y = hit.point.y + Size * 0.5f;
            if (Vector3.Distance(player.cam.transform.position, hit.point) > reach) {
                reason = "OUT OF REACH";
                return false;
            }
            // Torch clearance: half extents 0.1 × 5/16 × 0.1 blocks centred 3/16 below the cell
            // centre, matching the height and centre of the torch's trigger. It is lifted 0.005 so
            // the support's own top is not reached.
            Vector3 halo = new Vector3(0.1f, 5f / 16, 0.1f) * Size;
            int count = Physics.OverlapBoxNonAlloc(center - Vector3.up * (Size * 0.1875f) + Vector3.up * 0.005f,
                halo, overlaps, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            if (count == overlaps.Length) { reason = "NOT ENOUGH SPACE"; return false; }
            for (int i = 0; i < count; i++) {
                Collider item = overlaps[i];
                if (item == null || item == support || IsPlayerCollider(item, player) ||
                    item.GetComponentInParent<HandItem>() != null || StoredItems.ColliderIsStored(item))
                    continue;
                reason = "NOT ENOUGH SPACE";
                return false;
            }
            reason = "USE TO PLACE REDSTONE TORCH";
            return true;
        }

        /// <summary>
        /// The torch collider is a trigger so players pass through it: centre -3/16 and height
        /// 10/16 span -8/16 to 2/16, from the cell floor up. The torch is tied to its support, and
        /// a red lamp is placed at 2/16, the top of that box.
        /// </summary>
        void MountRedstone(GameObject obj, BoxCollider collider, Aim aim) {
            collider.isTrigger = true;
            collider.center = new Vector3(0, -3f / 16, 0);
            collider.size = new Vector3(4f / 16, 10f / 16, 4f / 16);
            redstoneSupports.Add(aim.Cell, aim.Surface);
            GameObject light = new GameObject("Redstone glow");
            light.transform.SetParent(obj.transform, false);
            light.transform.localPosition = new Vector3(0, 2f / 16, 0);
            CL_Lamp glow = light.AddComponent<CL_Lamp>();
            glow.SetRange(2.5f);
            glow.SetColor(new Color(1, 0.12f, 0.045f, 1));
            glow.angle = 0; glow.attentuation = 1; glow.bypassLightmap = 1;
            glow.prioritizeOnEnable = true; glow.isEffector = false; glow.intensity = 0.25f; glow.lampActive = true;
        }

        /// <summary>
        /// Same trigger and support link as the redstone torch, with a PlacedTorchLight instead of
        /// a lamp.
        /// </summary>
        void MountOrdinaryTorch(GameObject obj, BoxCollider collider, Aim aim) {
            collider.isTrigger = true;
            collider.center = new Vector3(0, -3f / 16, 0);
            collider.size = new Vector3(4f / 16, 10f / 16, 4f / 16);
            redstoneSupports.Add(aim.Cell, aim.Surface);
            obj.AddComponent<PlacedTorchLight>();
        }

        /// <summary>
        /// Links a lucky-spawned torch to the block under it, replacing any earlier link, and sets
        /// its light: range 7 at full strength, 3.5 when strength is below 1.
        /// </summary>
        internal void LuckyMountTorch(MineBlock torch, MineBlock support, float strength = 1f) {
            if (torch == null || torch.Kind != BlockKind.Torch || support == null)
                throw new InvalidOperationException("A placed torch requires its support.");
            redstoneSupports[torch.Cell] = support.GetComponent<Collider>();
            PlacedTorchLight glow = torch.GetComponent<PlacedTorchLight>() ?? torch.gameObject.AddComponent<PlacedTorchLight>();
            glow.Strength = strength;
            glow.Range = strength < 1f ? 3.5f : 7f;
        }

        /// <summary>
        /// RedstoneRules reads the dictionary around the changed cell. Null blocks count as grass,
        /// and any TNT it powers is primed with the fuse it gives.
        /// </summary>
        void PowerRedstone(Cell changed) {
            RedstoneRules.Power(changed, blocks,
                block => block != null ? block.Kind : BlockKind.Grass,
                (block, seconds) => Prime(block, seconds));
        }

        /// <summary>
        /// Only torches give an item; any other block in this cell is removed without a drop.
        /// </summary>
        void DropRedstone(Cell cell) {
            MineBlock block;
            if (blocks.TryGetValue(cell, out block) && block != null && BlockPalette.IsTorch(block.Kind))
                drops.Spawn(root.transform, block.transform.position, block.Kind, layer, Size);
            Remove(cell);
        }

        /// <summary>
        /// Drops every torch standing on support. A copy is iterated because DropRedstone, through
        /// Remove, edits redstoneSupports, and Remove can call back here for a removed torch's own
        /// collider.
        /// </summary>
        void RemoveRedstoneSupport(Collider support) {
            if (support == null) return;
            foreach (KeyValuePair<Cell, Collider> mounted in new List<KeyValuePair<Cell, Collider>>(redstoneSupports))
                if (mounted.Value == support) DropRedstone(mounted.Key);
        }

        /// <summary>
        /// Drops torches whose support was destroyed, disabled or deactivated; Tick calls it every
        /// 0.2 s.
        /// </summary>
        void TickRedstone() {
            foreach (KeyValuePair<Cell, Collider> mounted in new List<KeyValuePair<Cell, Collider>>(redstoneSupports))
                if (mounted.Value == null || !mounted.Value.enabled || !mounted.Value.gameObject.activeInHierarchy)
                    DropRedstone(mounted.Key);
        }

        internal float Size { get; private set; }
        internal int Layer { get { return layer; } }
        internal bool Ready { get { return root != null; } }

        /// <summary>
        /// Starts a fresh grid. Dispose clears any previous one, Size and layer are set, and the
        /// root is placed at the negated corrected origin. The outline is built hidden.
        /// </summary>
        internal void Begin(ENT_Player player, float size) {
            Dispose();
            Size = size;
            layer = FindLayer(player);
            root = new GameObject("MineKnuckle placed blocks");
            root.transform.position = -CL_GameManager.gMan.GetCorrectedPosition(Vector3.zero);
            preview = BlockAssets.Outline(root.transform);
            previewLines = preview.GetComponentsInChildren<Renderer>();
            preview.SetActive(false);
            MineKnucklePlugin.Instance.Log("Grid started: " + size + " m; layer " + layer + " (" +
                LayerMask.LayerToName(layer) + ").");
        }

        /// <summary>
        /// Chooses a layer the player can grab, stand on and collide with. It first reuses the
        /// layer of an existing native handhold with a collider, if that layer is in the interact,
        /// jump and step masks and collides with the player. Otherwise pass 0 looks for a layer in
        /// all three masks and pass 1 for one in the interact mask alone; either must collide with
        /// the player and be drawn by the camera.
        /// </summary>
        static int FindLayer(ENT_Player player) {
            int interactable = player.interactMask.value;
            int playerLayer = player.cCon != null ? player.cCon.gameObject.layer : player.gameObject.layer;
            int placeable = interactable & player.jumpMask.value & player.stepMask.value;
            foreach (CL_Handhold hold in UnityEngine.Object.FindObjectsByType<CL_Handhold>(FindObjectsSortMode.None)) {
                if (hold.GetComponent<MineBlock>() != null || hold.GetComponent<Collider>() == null) continue;
                int heldLayer = hold.gameObject.layer;
                if ((placeable & 1 << heldLayer) != 0 && !Physics.GetIgnoreLayerCollision(playerLayer, heldLayer))
                    return heldLayer;
            }
            for (int pass = 0; pass < 2; pass++)
                for (int candidate = 0; candidate < 32; candidate++) {
                    // Layer 2 is Unity's built-in Ignore Raycast layer; the player's own layer is
                    // skipped too.
                    if (candidate == 2 || candidate == playerLayer) continue;
                    int bit = 1 << candidate;
                    if (((pass == 0 ? placeable : interactable) & bit) == 0) continue;
                    if (Physics.GetIgnoreLayerCollision(playerLayer, candidate)) continue;
                    if ((player.cam.cullingMask & bit) != 0) return candidate;
                }
            throw new InvalidOperationException("No layer supports both native grabbing and player collision.");
        }

        /// <summary>
        /// Raycasts from the camera and picks the nearest usable hit. Triggers are hit only so
        /// torches can be mined; other triggers, the player and held items are skipped. Mining
        /// needs a grid block. Placing targets the cell in front of the hit face, which is then
        /// checked by the torch rules or the block rules.
        /// </summary>
        internal Aim GetAim(ENT_Player player, float reach, bool mining, int available, BlockKind selected = BlockKind.Grass) {
            Aim aim = new Aim { Reason = mining ? "AIM AT YOUR BLOCK" : "AIM AT A SURFACE" };
            if (!Ready || player == null || player.cam == null) return aim;
            Vector3 eye = player.cam.transform.position;
            int count = Physics.RaycastNonAlloc(eye, player.cam.transform.forward, hits, reach, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
            if (count == hits.Length) { aim.Reason = "AIM AT A CLEAR SURFACE"; return aim; }
            int index = -1;
            float nearest = float.MaxValue;
            for (int i = 0; i < count; i++) {
                Collider collider = hits[i].collider;
                if (collider == null || IsPlayerCollider(collider, player) || collider.GetComponentInParent<HandItem>() != null)
                    continue;
                if (collider.isTrigger) {
                    MineBlock torch = collider.GetComponent<MineBlock>();
                    if (torch == null || !BlockPalette.IsTorch(torch.Kind) || !mining) continue;
                }
                if (hits[i].distance < nearest) { nearest = hits[i].distance; index = i; }
            }
            if (index < 0) return aim;

            var hit = hits[index];
            MineBlock target = hit.collider.GetComponent<MineBlock>();
            aim.Surface = hit.collider;
            aim.HitPoint = hit.point;
            aim.Normal = hit.normal;
            aim.Target = target;
            if (mining) {
                if (target == null) return aim;
                aim.HasSurface = aim.Valid = true;
                aim.Cell = target.Cell;
                aim.Target = target;
                aim.Center = target.transform.position;
                aim.Reason = "HOLD USE TO MINE";
                return aim;
            }
            Cell face = Grid.Face(hit.normal.x, hit.normal.y, hit.normal.z);
            Vector3 local = root.transform.InverseTransformPoint(hit.point);
            // Anvils have irregular shapes, so for them, and for non-grid surfaces, the cell comes
            // from the hit point stepped out along the face by Grid.Outside.
            Cell cell = target != null && target.Kind != BlockKind.Anvil ? target.Cell.Next(face) : Grid.Outside(local.x, local.y, local.z, Size, face);
            aim.HasSurface = true; aim.Cell = cell; aim.Center = Center(cell);
            if (BlockPalette.IsTorch(selected)) {
                Vector3 torchCenter;
                aim.Valid = CanPlaceRedstone(aim, player, reach, available, out torchCenter, out aim.Reason);
                aim.Center = torchCenter;
            } else {
                aim.Valid = CanPlace(cell, aim.Center, player, eye, reach, available, out aim.Reason);
            }
            return aim;
        }

        /// <summary>
        /// Block placement rules, checked in order so the reason names the first problem: stock,
        /// free cell, reach to the nearest point of the block, the player's own bounds, then any
        /// solid collider in the space. The box is 0.02 smaller than a block, so touching faces do
        /// not count as overlaps.
        /// </summary>
        bool CanPlace(Cell cell, Vector3 center, ENT_Player player, Vector3 eye, float reach, int available, out string reason) {
            reason = "USE TO PLACE";
            if (available <= 0) { reason = "NO BLOCKS LEFT"; return false; }
            if (blocks.ContainsKey(cell)) { reason = "CELL OCCUPIED"; return false; }
            Bounds bounds = new Bounds(center, Vector3.one * (Size - 0.02f));
            if ((bounds.ClosestPoint(eye) - eye).sqrMagnitude > reach * reach) { reason = "OUT OF REACH"; return false; }
            if ((player.cCon != null && bounds.Intersects(player.cCon.bounds)) ||
                (player.capsuleCollider != null && bounds.Intersects(player.capsuleCollider.bounds))) { reason = "TOO CLOSE TO YOU"; return false; }
            int count = Physics.OverlapBoxNonAlloc(center, bounds.extents, overlaps, Quaternion.identity, ~0,
                QueryTriggerInteraction.Ignore);
            if (count == overlaps.Length) { reason = "NOT ENOUGH SPACE"; return false; }
            for (int i = 0; i < count; i++)
                if (overlaps[i] != null) { reason = IsPlayerCollider(overlaps[i], player) ? "TOO CLOSE TO YOU" : "NOT ENOUGH SPACE"; return false; }
            return true;
        }

        static bool IsPlayerCollider(Collider collider, ENT_Player player) {
            return collider == player.cCon || collider == player.capsuleCollider ||
                   collider.transform == player.transform || collider.transform.IsChildOf(player.transform);
        }

        /// <summary>
        /// Cell (x, y, z) maps to ((x + 0.5)·Size, …) in root space, then to world space. With Size
        /// 0.5, cell (2, 0, -1) gives local (1.25, 0.25, -0.25).
        /// </summary>
        Vector3 Center(Cell cell) {
            return root.transform.TransformPoint(new Vector3((cell.X + 0.5f) * Size, (cell.Y + 0.5f) * Size, (cell.Z + 0.5f) * Size));
        }

        /// <summary>
        /// Places the held stack's block at aim.Cell. The rules are checked again with the real
        /// stack count, the object is built inactive and oriented, and the item is spent before the
        /// block is registered. If spending fails, the object is destroyed. On an exception every
        /// registration is undone and a spent item is given back before rethrowing.
        /// </summary>
        internal bool Place(Aim aim, Item stack, ENT_Player player, float reach) {
            string reason; BlockKind kind;
            if (stack == null || !ItemCatalog.TryKind(stack.prefabName, out kind) ||
                !Ready || !aim.HasSurface || player == null || player.cam == null) return false;
            // For torches, CanPlaceRedstone replaces this centre with the snapped one.
            var center = Center(aim.Cell);
            if (BlockPalette.IsTorch(kind)) {
                if (!CanPlaceRedstone(aim, player, reach, StackData.Count(stack), out center, out reason)) return false;
            } else if (!CanPlace(aim.Cell, center, player, player.cam.transform.position, reach, StackData.Count(stack), out reason)) {
                return false;
            }
            GameObject obj = null; bool consumed = false;
            try {
                obj = BlockAssets.Visual(root.transform, "MineKnuckle " + kind + " [" + aim.Cell + "]", kind, layer);
                obj.SetActive(false);
                obj.transform.position = center;
                obj.transform.localScale = Vector3.one * Size;
                var visualCollider = obj.AddComponent<BoxCollider>();
                ConfigureSpecialBlockShape(obj, kind, visualCollider, aim.Cell);
                if (BlockPalette.IsStairs(kind)) {
                    // Camera yaw in quarter turns, minus one, picks the stair pose: yaw 185°
                    // rounds to 2 and gives pose 1.
                    int playerYaw = Mathf.RoundToInt(player.cam.transform.eulerAngles.y / 90f);
                    SandstoneStairsAssets.SetPose(obj, playerYaw - 1, false);
                }
                if (BlockPalette.IsLog(kind) || kind == BlockKind.QuartzPillar) {
                    // Pillars preserve their long axis: the face clicked on a
                    // horizontal surface is the axis of the placed log/pillar.
                    Cell axis = Grid.Face(aim.Normal.x, aim.Normal.y, aim.Normal.z);
                    // Clicking a face along Z tilts the block 90° about X, and a face along X
                    // tilts it 90° about Z; a Y face leaves it upright.
                    obj.transform.rotation = Quaternion.Euler(axis.Z != 0 ? 90 : 0, 0,
                        axis.X != 0 ? 90 : 0);
                }
                if (BlockPalette.IsChest(kind)) {
                    visualCollider.center = new Vector3(0, -1f / 16, 0);
                    visualCollider.size = new Vector3(7f / 8, 7f / 8, 7f / 8);
                }
                if (BlockPalette.IsChest(kind) || kind == BlockKind.Furnace ||
                    kind == BlockKind.Pumpkin || kind == BlockKind.JackOLantern) {
                    // Snaps the direction from block to player to a quarter turn; with the player
                    // straight along +X, atan2 gives 90°. Chests face that way, while furnaces and
                    // pumpkins turn 180° further.
                    Vector3 viewFromBlock = player.transform.position - obj.transform.position;
                    float yaw = Mathf.Round(Mathf.Atan2(viewFromBlock.x, viewFromBlock.z) *
                        Mathf.Rad2Deg / 90) * 90;
                    obj.transform.rotation = Quaternion.Euler(0,
                        yaw + (!BlockPalette.IsChest(kind) ? 180 : 0), 0);
                }
                CL_Handhold hold = null;
                // Torches get no handhold, so they cannot be grabbed; every other block gets one.
                if (kind == BlockKind.RedstoneTorch) MountRedstone(obj, visualCollider, aim);
                else if (kind == BlockKind.Torch) MountOrdinaryTorch(obj, visualCollider, aim);
                else {
                    obj.AddComponent<ObjectTagger>().tags = new System.Collections.Generic.List<string> { "Handhold" };
                    hold = obj.AddComponent<CL_Handhold>();
                    hold.secure = hold.active = true; hold.canHammer = false;
                    hold.useSharedHandholdMaterial = false;
                    hold.handholdRenderer = obj.GetComponent<Renderer>();
                    hold.modules = new System.Collections.Generic.List<HandholdModule>();
                    hold.activeEvent = new UnityEngine.Events.UnityEvent();
                    hold.stopEvent = new UnityEngine.Events.UnityEvent();
                    hold.hammerEvent = new UnityEngine.Events.UnityEvent();
                }
                var block = obj.AddComponent<MineBlock>();
                block.Cell = aim.Cell;
                block.Kind = kind;
                block.Hold = hold;
                // Spending is the last step that can refuse. Nothing is registered yet, so only
                // the torch link and the object need undoing.
                if (!StackData.Spend(stack)) {
                    redstoneSupports.Remove(aim.Cell);
                    UnityEngine.Object.Destroy(obj);
                    return false;
                }
                consumed = true;
                blocks.Add(aim.Cell, block);
                SpecialBlockAdded(block);
                if (kind == BlockKind.Chest) ConnectChest(block);
                obj.SetActive(true);
                if (hold != null) hold.Initialize();
                Physics.SyncTransforms();
                // A new block may feed fire to neighbours, and it puts out any fire in its own
                // cell.
                if (fire != null) fire.FuelPlaced(aim.Cell);
                ExtinguishCell(aim.Cell);
                MinecraftAudio.Place(kind, Center(aim.Cell));
                CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = true;
            } catch {
                if (obj != null) { obj.SetActive(false); UnityEngine.Object.Destroy(obj); }
                blocks.Remove(aim.Cell);
                redstoneSupports.Remove(aim.Cell);
                DisconnectChest(aim.Cell);
                if (consumed) StackData.Set(stack, StackData.Count(stack) + 1);
                throw;
            }
            // Power runs after the block is committed, so its errors are logged instead of undoing
            // a finished placement.
            try {
                PowerRedstone(aim.Cell);
            } catch (Exception exception) {
                MineKnucklePlugin.Instance.Error("redstone ignition", exception);
            }
            return true;
        }

        /// <summary>
        /// The checks run in order. Bedrock cannot be mined, cakes break without a drop, and
        /// anvil-state blocks go to MineAnvil before the dictionary check, since they are tracked
        /// separately. Lucky blocks open their event instead of dropping.
        /// </summary>
        internal bool Mine(MineBlock block) {
            if (!Ready || block == null) return false;
            if (block.Kind == BlockKind.Bedrock) return false;
            if (block.Kind == BlockKind.Cake) return BreakCake(block);
            if (block.GetComponent<AnvilBlockState>() != null) return MineAnvil(block);
            if (!blocks.ContainsKey(block.Cell)) return false;
            if (block.Kind == BlockKind.LuckyBlock)
                return MineKnucklePlugin.Instance.OpenLuckyBlock(block);
            Vector3 position = block.transform.position;
            drops.Spawn(root.transform, position, block.Kind, layer, Size);
            BlockKind kind = block.Kind;
            Remove(block.Cell);
            Survival.ExhaustAction(0.005f);
            MinecraftAudio.Break(kind, position);
            return true;
        }

        /// <summary>
        /// Common removal. Chest contents spill and the special hooks run while the block is still
        /// registered, and cracks are hidden. Then the dictionary, torch and chest entries go,
        /// torches on this block fall, hands are released and the object is destroyed.
        /// </summary>
        void Remove(Cell cell) {
            MineBlock block;
            if (!blocks.TryGetValue(cell, out block)) return;
            LootChestContents.Spill(block);
            SpecialBlockRemoving(block);
            if (damageTarget == block) HideDamage();
            blocks.Remove(cell);
            redstoneSupports.Remove(cell);
            DisconnectChest(cell);
            if (block != null) {
                RemoveRedstoneSupport(block.GetComponent<Collider>());
                if (block.Hold != null) block.Hold.ForceDropHands();
                block.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(block.gameObject);
            }
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Places the outline on aim.Center, shrunk to torch size for a torch being mined or
        /// placed. The material shows place (0), invalid (1) or mining (2), and it is reassigned
        /// only when that changes.
        /// </summary>
        internal void Show(Aim aim, bool mining = false, BlockKind selected = BlockKind.Grass) {
            if (preview == null) return;
            preview.SetActive(aim.HasSurface);
            if (!aim.HasSurface) return;
            preview.transform.position = aim.Center;
            preview.transform.localScale = Vector3.one * Size;
            // While mining, a target torch keeps its torch-sized cue instead of
            // being shown as a full block.
            if (mining && aim.Target != null && BlockPalette.IsTorch(aim.Target.Kind) ||
                !mining && BlockPalette.IsTorch(selected)) {
                // Torch outline: 0.25 × 0.625 blocks, lowered by 3/16 to match the torch trigger.
                preview.transform.position = aim.Center - Vector3.up * (Size * 0.1875f);
                preview.transform.localScale = new Vector3(0.25f, 0.625f, 0.25f) * Size;
            }
            int state = !aim.Valid ? 1 : mining ? 2 : 0;
            if (state == previewState) return;
            previewState = state;
            foreach (Renderer line in previewLines) line.sharedMaterial = BlockAssets.OutlineMaterial(state);
        }

        /// <summary>
        /// Draws crack stage 0 to 9 on a block; torches, negative stages and a world that is not
        /// Ready hide it instead. Shaped blocks use a ShapeCracks mesh at scale 1, while full cubes
        /// use a cube mesh scaled 1.004 so it sits just outside the faces.
        /// </summary>
        internal void ShowDamage(MineBlock target, int stage) {
            if (target == null || BlockPalette.IsTorch(target.Kind) || stage < 0 || !Ready) { HideDamage(); return; }
            stage = Mathf.Clamp(stage, 0, 9);
            if (damage == null) {
                damage = new GameObject("MineKnuckle breaking cracks");
                damage.layer = layer;
                damage.transform.SetParent(root.transform, false);
                damageMesh = damage.AddComponent<MeshFilter>();
                damageRenderer = damage.AddComponent<MeshRenderer>();
                damageRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                damageRenderer.receiveShadows = false;
            }

            damageTarget = target;
            damage.transform.position = target.transform.position;
            damage.transform.rotation = target.transform.rotation;
            bool specialShape = target.Kind == BlockKind.DragonEgg || target.Kind == BlockKind.Cake ||
                                target.Kind == BlockKind.Anvil || target.Kind == BlockKind.IronBars ||
                                target.Kind == BlockKind.QuartzSlab || BlockPalette.IsStairs(target.Kind);
            damage.transform.localScale = Vector3.one * (Size * (specialShape ? 1f : 1.004f));
            damageMesh.sharedMesh = specialShape
                ? ShapeCracks.Mesh(target, stage)
                : ToolAssets.CrackMesh(stage);
            damageRenderer.sharedMaterial = ToolAssets.CrackMaterial(stage);
            damage.SetActive(true);
        }

        internal void HideDamage() {
            if (damage != null) damage.SetActive(false);
            damageTarget = null;
        }

        internal void HidePreview() {
            if (preview != null) preview.SetActive(false);
            HideDamage();
        }

        /// <summary>
        /// Moves the whole grid vertically; LootChestDrops is shifted even before Begin. Anvil
        /// native-contact thresholds are world heights, so the finite ones move with the grid.
        /// </summary>
        internal void Offset(float amount) {
            LootChestDrops.Offset(amount);
            if (root == null) return;
            root.transform.position += Vector3.up * amount;
            foreach (AnvilBlockState state in fallingBlocks)
                if (state != null && !float.IsInfinity(state.IgnoreNativeAboveY))
                    state.IgnoreNativeAboveY += amount;
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Drops update every frame. Torch supports, and blocks whose top has fallen below the
        /// death floor, are checked every 0.2 s. Cells are collected first because Remove edits the
        /// dictionary.
        /// </summary>
        internal void Tick(ENT_Player player, ToolRegistry registry) {
            if (!Ready) return;
            drops.Tick(player, registry);
            if (Time.time < nextMassCheck) return;
            nextMassCheck = Time.time + 0.2f;
            TickRedstone();
            float floor = DEN_DeathFloor.GetHeight();
            expired.Clear();
            // A null entry covers a block destroyed from outside; y + Size/2 below the floor means
            // the block's top is below it.
            foreach (KeyValuePair<Cell, MineBlock> entry in blocks)
                if (entry.Value == null || entry.Value.transform.position.y + Size * 0.5f < floor)
                    expired.Add(entry.Key);
            foreach (Cell cell in expired) Remove(cell);
        }

        internal void TickEffects(ENT_Player player, ToolRegistry registry) {
            if (Ready) {
                TickFire(player, registry);
                eggParticles.Tick(player == null ? null : player.cam, Time.deltaTime);
            }
        }

        /// <summary>
        /// Tears down everything Begin and gameplay created, leaving a state Begin can start from.
        /// Begin calls it first, so it must work on an already empty world. Anvils go first because
        /// RemoveAnvil reads the dictionary.
        /// </summary>
        public void Dispose() {
            eggParticles.Clear();
            ClearAnvils();
            foreach (MineBlock block in blocks.Values)
                if (block != null && block.Hold != null) block.Hold.ForceDropHands();
            blocks.Clear(); chests.Clear(); redstoneSupports.Clear(); drops.Dispose(); ClearFire();
            if (root != null) {
                root.SetActive(false);
                UnityEngine.Object.Destroy(root);
            }
            root = preview = damage = null; damageMesh = null; damageRenderer = null; damageTarget = null; previewLines = null;
            previewState = -1; nextMassCheck = 0;
        }

        /// <summary>Converts a normal full block into a cake with the requested bite count.</summary>
        internal static void ConfigureCake(GameObject obj, BoxCollider box, int bites = 0) {
            // Reuses an existing CakeState so configuring again keeps one component, then applies
            // the bite count.
            CakeState state = obj.GetComponent<CakeState>() ?? obj.AddComponent<CakeState>();
            state.Shape = box;
            SetCakeBites(obj, state, bites);
        }

        /// <summary>
        /// Clamps the bites, picks the mesh, and fits the box from the left edge pixel to pixel 15,
        /// half a block high on the floor and 14/16 deep. For a left pixel of 1 the box is centred
        /// at x 0 with width 14/16.
        /// </summary>
        static void SetCakeBites(GameObject obj, CakeState state, int bites) {
            state.Bites = CakeGeometry.ClampBites(bites);
            float left = CakeGeometry.LeftPixel(state.Bites);
            obj.GetComponent<MeshFilter>().sharedMesh = CakeAssets.Mesh(state.Bites);
            state.Shape.center = new Vector3((left + 15f) / 32 - 0.5f, -0.25f, 0);
            state.Shape.size = new Vector3((15f - left) / 16, 0.5f, 7f / 8);
            state.Shape.isTrigger = false;
            state.Shape.enabled = true;
        }

        /// <summary>
        /// Eats from whatever grid block the mining aim finds.
        /// </summary>
        internal bool TryEatCake(ENT_Player player, float reach) {
            return player != null &&
                TryEatCake(GetAim(player, reach, true, 0).Target, player);
        }

        /// <summary>
        /// Only the live player can eat, and only from a registered cake while hunger allows it.
        /// Each bite adds one, and the seventh removes the cake.
        /// </summary>
        internal bool TryEatCake(MineBlock block, ENT_Player player) {
            MineBlock current;
            if (!Ready || block == null || block.Kind != BlockKind.Cake || player == null ||
                player.dead || player != ENT_Player.GetPlayer() || !MineKnucklePlugin.GameplayReady() ||
                !blocks.TryGetValue(block.Cell, out current) || current != block) return false;
            CakeState state = block.GetComponent<CakeState>();
            if (state == null || state.Shape == null) return false;
            Survival survival = MineKnucklePlugin.Instance.Survival;
            survival.Bind(player);
            if (!survival.Hunger.CanEat) return false;
            int nextBites = state.Bites + 1;
            if (nextBites < 7) CakeAssets.Mesh(nextBites); // build before mutating
            if (!survival.Hunger.EatCake()) return false;
            // Hands are forced off before the shape shrinks or the cake is removed.
            if (block.Hold != null) block.Hold.ForceDropHands();
            if (nextBites >= 7) Remove(block.Cell);
            else {
                SetCakeBites(block.gameObject, state, nextBites);
                Physics.SyncTransforms();
            }
            HideDamage();
            MinecraftAudio.Eat(player.transform.position);
            player.OnEat("food");
            return true;
        }

        /// <summary>
        /// Breaking a cake gives no drop.
        /// </summary>
        internal bool BreakCake(MineBlock block) {
            MineBlock current;
            if (!Ready || block == null || block.Kind != BlockKind.Cake ||
                !blocks.TryGetValue(block.Cell, out current) || current != block) return false;
            Vector3 position = block.transform.position;
            Remove(block.Cell);
            Survival.ExhaustAction(0.005f);
            MinecraftAudio.Break(BlockKind.Cake, position);
            return true;
        }

        /// <summary>
        /// Triggered by the chest key (E by default) on a dragon egg within 4 m. Returns true
        /// whenever the egg was targeted, even when no spot was found, so the key press is used up.
        /// </summary>
        internal bool TryUseDragonEgg(ENT_Player player, float reach) {
            if (!Ready || player == null || player.dead || !MineKnucklePlugin.GameplayReady() ||
                !ModKeybinds.DownOrDefault("chest", KeyCode.E)) return false;
            Aim aim = GetAim(player, Mathf.Min(reach, 4f), true, 0);
            if (aim.Target == null || aim.Target.Kind != BlockKind.DragonEgg) return false;
            if (!TeleportDragonEgg(aim.Target, player))
                MineKnucklePlugin.Instance.Status(ModText.Russian
                    ? "Рядом нет свободного места для яйца."
                    : "No free landing spot nearby for the egg.");
            return true;
        }

        /// <summary>
        /// Tries up to 64 random cells within 8 horizontally and 4 vertically. For each free one, a
        /// ray from one block above its centre, 3 blocks long, finds the nearest surface, ignoring
        /// held items, the player and the egg. That surface must face up (normal.y at least 0.7),
        /// lie within 5 blocks vertically and at least one block away, and leave room for the egg.
        /// The first success moves the egg.
        /// </summary>
        bool TeleportDragonEgg(MineBlock egg, ENT_Player player) {
            MineBlock current;
            if (egg == null || !blocks.TryGetValue(egg.Cell, out current) || current != egg) return false;
            for (int attempt = 0; attempt < 64; attempt++) {
                Vector3 source = egg.transform.position;
                Cell target = egg.Cell.Next(new Cell(
                    UnityEngine.Random.Range(-8, 9), UnityEngine.Random.Range(-4, 5), UnityEngine.Random.Range(-8, 9)));
                if (target.Equals(egg.Cell) || blocks.ContainsKey(target)) continue;
                int count = Physics.RaycastNonAlloc(Center(target) + Vector3.up * Size, Vector3.down,
                    hits, 3f * Size, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                if (count == hits.Length) continue;
                int hit = -1; float nearest = float.MaxValue;
                for (int i = 0; i < count; i++) {
                    Collider collider = hits[i].collider;
                    if (collider == null || collider.GetComponentInParent<HandItem>() != null ||
                        IsPlayerCollider(collider, player) || collider.GetComponent<MineBlock>() == egg) continue;
                    if (hits[i].distance < nearest) { hit = i; nearest = hits[i].distance; }
                }
                if (hit < 0 || hits[hit].normal.y < 0.7f) continue;
                Vector3 point = hits[hit].point + Vector3.up * (Size * 0.5f + 0.004f);
                // Remain near the terrain being inspected; never seek an extreme destination.
                if (Mathf.Abs(point.y - source.y) > Size * 5f || (point - source).sqrMagnitude < Size * Size) continue;
                Vector3 local = root.transform.InverseTransformPoint(point);
                Cell landing = Grid.At(local.x, local.y, local.z, Size);
                if (landing.Equals(egg.Cell) || blocks.ContainsKey(landing)) continue;
                count = Physics.OverlapBoxNonAlloc(point, new Vector3(Size * 0.435f, Size * 0.495f, Size * 0.435f),
                    overlaps, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
                if (count != 0) continue;
                // The egg keeps its object. Only the dictionary entry moves, and bars at both
                // cells are reconnected.
                Cell old = egg.Cell;
                if (egg.Hold != null) egg.Hold.ForceDropHands();
                blocks.Remove(old);
                blocks.Add(landing, egg);
                egg.Cell = landing;
                egg.transform.position = point;
                if (damageTarget == egg) HideDamage();
                RefreshIronBarsAround(old, null);
                RefreshIronBarsAround(landing, null);
                Physics.SyncTransforms();
                eggParticles.Emit(root.transform, source, layer, Size);
                eggParticles.Emit(root.transform, point, layer, Size);
                MinecraftAudio.Pearl(source, true);
                MinecraftAudio.Pearl(point, true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Kind and position are read before Mine destroys the block; a fortune roll may then spawn
        /// one extra drop.
        /// </summary>
        internal bool MineWithHero(MineBlock block, Item weapon) {
            if (block == null) return false;
            HeroProfile profile = HeroItems.Read(weapon);
            BlockKind mined = block.Kind;
            Vector3 origin = block.transform.position;
            if (!Mine(block)) return false;
            if (HeroItems.FortuneMaterial(mined) && HeroRules.ExtraDrop(profile, UnityEngine.Random.value))
                drops.Spawn(root.transform, origin, mined, layer, Size);
            return true;
        }

        /// <summary>
        /// Ender chests give only their own store. Other chests also add their partner's store when
        /// paired, so a double chest shows both halves.
        /// </summary>
        internal List<LootChestContents> ChestStores(MineBlock block) {
            List<LootChestContents> stores = new List<LootChestContents>();
            if (block == null || !BlockPalette.IsChest(block.Kind)) return stores;
            stores.Add(LootChestContents.Attach(block));
            if (block.Kind == BlockKind.EnderChest) return stores;
            ChestState state;
            MineBlock partner;
            if (chests.TryGet(block.Cell, out state) && state.Partner.HasValue &&
                blocks.TryGetValue(state.Partner.Value, out partner) && partner != null)
                stores.Add(LootChestContents.Attach(partner));
            return stores;
        }

        /// <summary>
        /// Removes with drops every block whose centre lies within 1.6 blocks of origin, except
        /// bedrock, lucky blocks and, unless blue, obsidian. TNT is chain-primed instead.
        /// </summary>
        internal void Lucky127Blast(Vector3 origin, bool blue) {
            foreach (MineBlock block in new List<MineBlock>(blocks.Values)) {
                if (block == null || block.Kind == BlockKind.Bedrock || block.Kind == BlockKind.LuckyBlock ||
                    (!blue && block.Kind == BlockKind.Obsidian)) continue;
                if (Vector3.Distance(block.transform.position, origin) > Size * 1.6f) continue;
                if (block.Kind == BlockKind.Tnt) Prime(block, ExplosiveRules.ChainFuse(
                    UnityEngine.Random.Range(0, 20)));
                else {
                    Vector3 position = block.transform.position;
                    BlockKind kind = block.Kind;
                    Remove(block.Cell);
                    drops.Spawn(root.transform, position, kind, layer, Size);
                }
            }
            particles.Burst(root.transform, origin, layer, Size * 0.5f);
        }

        internal void LuckyEquipmentExplosion(Vector3 point, ENT_Player owner, ToolRegistry registry) {
            LuckyPlayerBlast(point, owner, 0.3f);
            Detonate(point, owner, registry);
        }

        /// <summary>Spawns a native Handhold block. Intended only for supported non-container kinds.</summary>
        internal bool LuckySpawnFallingBlock(BlockKind kind, Vector3 origin, float fallHeight,
            ENT_Player player, out MineBlock block, out string reason) {
            // Drops a grid block from fallHeight above origin using the anvil fall code. It has
            // one shape, deals no player damage and, once landed, never falls again. Native
            // contacts more than half a block above origin do not stop it.
            block = null;
            reason = null;
            if (!Ready || player == null || fallingBlocks.Count >= 128 || fallHeight <= 0f ||
                float.IsNaN(fallHeight) || float.IsInfinity(fallHeight)) {
                reason = LuckyEventRunner.Text("Слишком много активных падающих блоков или мир ещё не готов.",
                    "Too many falling blocks are active, or the world is not ready.");
                return false;
            }
            GameObject partial = null;
            try {
                Vector3 position = origin + Vector3.up * fallHeight;
                partial = CreateCageBlock(kind, LuckyCell(position), position, Quaternion.identity);
                MineBlock spawned = partial.GetComponent<MineBlock>();
                AnvilBlockState state = partial.AddComponent<AnvilBlockState>();
                // The single BoxCollider created by CreateCageBlock becomes the only shape.
                state.Shapes = new[] { partial.GetComponent<BoxCollider>() };
                state.LuckyOwned = true;
                state.DamageOnFall = false;
                state.SettlesPermanently = true;
                state.IgnoreNativeAboveY = origin.y + Size * 0.5f;
                SpecialBlockAdded(spawned);
                partial.SetActive(true);
                spawned.Hold.Initialize();
                StartAnvilFall(state);
                block = spawned;
                CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = true;
                return true;
            } catch (Exception exception) {
                // If the state is already registered, RemoveAnvil undoes that too; otherwise the
                // object is just destroyed.
                if (partial != null) {
                    AnvilBlockState state = partial.GetComponent<AnvilBlockState>();
                    if (state != null && fallingBlocks.Contains(state)) RemoveAnvil(state);
                    else {
                        partial.SetActive(false);
                        UnityEngine.Object.Destroy(partial);
                    }
                }
                MineKnucklePlugin.Instance.Error("Lucky falling block", exception);
                reason = LuckyEventRunner.Text("Падающий блок не создан.", "The falling block could not be created.");
                return false;
            }
        }

        /// <summary>
        /// Small fireball explosion. It burns away flammable blocks and torches within 1.25 blocks
        /// that it can see, half of them dropping an item, chain-primes TNT, and lights a fire on
        /// an upward surface it hit.
        /// </summary>
        internal void LuckyFireballImpact(Vector3 origin, Collider surface, Vector3 normal) {
            MinecraftAudio.Creature("random_explode1", origin, 0.7f, 1f);
            CL_CameraControl.ShakeAtPosition?.Invoke(origin, 0.007f, 8f * Size);
            foreach (MineBlock block in new List<MineBlock>(blocks.Values)) {
                if (block == null || block.Kind == BlockKind.LuckyBlock ||
                    (!ExplosiveRules.Flammable(block.Kind) && !BlockPalette.IsTorch(block.Kind) &&
                     block.Kind != BlockKind.Tnt)) continue;
                Collider collider = block.GetComponent<Collider>();
                if (collider == null) continue;
                Vector3 nearest = collider.ClosestPoint(origin);
                if (Vector3.Distance(origin, nearest) > Size * 1.25f ||
                    !BlastCombat.Visible(origin, nearest, collider, null, true)) continue;
                if (block.Kind == BlockKind.Tnt) Prime(block, ExplosiveRules.ChainFuse(UnityEngine.Random.Range(0, 20)));
                else {
                    Vector3 position = block.transform.position;
                    BlockKind kind = block.Kind;
                    Remove(block.Cell);
                    if (UnityEngine.Random.value < 0.5f)
                        drops.Spawn(root.transform, position, kind, layer, Size);
                }
            }
            particles.Burst(root.transform, origin, layer, Size * 0.25f);
            if (surface != null && surface.enabled && surface.gameObject.activeInHierarchy && normal.y > 0.5f) {
                MineBlock target = surface.GetComponentInParent<MineBlock>();
                GameEntity entity = BlastCombat.Entity(surface);
                // On a grid block the fire goes in the cell above. On other surfaces it is lit
                // only when no entity is there or the entity is a prop.
                if (target != null) {
                    Cell cell = target.Cell.Next(new Cell(0, 1, 0));
                    groundFlames.Remove(cell);
                    LightCell(cell);
                }
                else if (entity == null || entity is CL_Prop) LightGround(origin, surface);
            }
        }

        /// <summary>
        /// True when the block is the one registered at its cell.
        /// </summary>
        bool ReplaceableBlock(MineBlock block) {
            MineBlock current;
            return block != null && blocks.TryGetValue(block.Cell, out current) && current == block;
        }

        /// <summary>
        /// Begins a lucky replacement. Every volume must pass LuckyClearance, then grid blocks
        /// whose enabled colliders meet a volume, plus blocks in the listed cells, are suspended.
        /// The caller must Commit to destroy them or Dispose to restore them.
        /// </summary>
        internal bool LuckyBeginReplacement(IList<Bounds> volumes, IEnumerable<Cell> cells, ENT_Player player,
                out LuckyReplacement transaction, out string reason) {
            transaction = null;
            reason = null;
            HashSet<MineBlock> candidates = new HashSet<MineBlock>();
            foreach (Bounds volume in volumes) {
                if (!LuckyClearance(volume, player, false, null, out reason, true)) return false;
                foreach (MineBlock block in blocks.Values) {
                    if (!ReplaceableBlock(block)) continue;
                    foreach (Collider collider in block.GetComponents<Collider>())
                        if (collider != null && collider.enabled && volume.Intersects(collider.bounds)) {
                            candidates.Add(block);
                            break;
                        }
                }
            }
            if (cells != null)
                foreach (Cell cell in cells) {
                    MineBlock block;
                    if (blocks.TryGetValue(cell, out block) && ReplaceableBlock(block)) candidates.Add(block);
                }
            LuckyReplacement replacement = new LuckyReplacement(this);
            try {
                replacement.Suspend(candidates);
                transaction = replacement;
                return true;
            } catch {
                replacement.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Grid cell containing a world point, found through the root's local space.
        /// </summary>
        internal Cell LuckyCell(Vector3 point) {
            Vector3 local = root.transform.InverseTransformPoint(point);
            return Grid.At(local.x, local.y, local.z, Size);
        }

        internal Vector3 LuckyCenter(Cell cell) {
            return Center(cell);
        }

        /// <summary>
        /// Hides a lucky block and takes it out of the dictionary while its event runs, keeping the
        /// object for LuckyResumeSource or LuckyCommitSource.
        /// </summary>
        internal bool LuckySuspendSource(MineBlock source) {
            MineBlock current;
            if (!Ready || source == null || source.Kind != BlockKind.LuckyBlock ||
                !blocks.TryGetValue(source.Cell, out current) || current != source) return false;
            if (damageTarget == source) HideDamage();
            if (source.Hold != null) source.Hold.ForceDropHands();
            blocks.Remove(source.Cell);
            source.gameObject.SetActive(false);
            Physics.SyncTransforms();
            return true;
        }

        /// <summary>
        /// Puts a suspended lucky block back. If another block took its cell in the meantime, it
        /// throws instead of overwriting that block.
        /// </summary>
        internal void LuckyResumeSource(MineBlock source) {
            if (!Ready || source == null) return;
            MineBlock current;
            if (blocks.TryGetValue(source.Cell, out current)) {
                if (current != source) throw new InvalidOperationException("Cannot restore a suspended Lucky Block into an occupied cell.");
            } else {
                blocks.Add(source.Cell, source);
            }
            source.gameObject.SetActive(true);
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Destroys a lucky block for good. The finally block releases hands and destroys the
        /// object even if torch cleanup throws.
        /// </summary>
        internal void LuckyCommitSource(MineBlock source) {
            if (source == null) return;
            MineBlock current;
            if (blocks.TryGetValue(source.Cell, out current) && current == source) blocks.Remove(source.Cell);
            try {
                RemoveRedstoneSupport(source.GetComponent<Collider>());
            } finally {
                if (source.Hold != null) source.Hold.ForceDropHands();
                source.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(source.gameObject);
                Physics.SyncTransforms();
            }
        }

        /// <summary>
        /// Returns true whenever the world is ready and the volume's numbers are finite. Summing
        /// centre and extents lets one test catch NaN or infinity in any component.
        /// </summary>
        internal bool LuckyClearance(Bounds volume, ENT_Player player, bool allowPlayer, Transform ignore,
                out string reason, bool replaceModBlocks = false) {
            reason = null;
            if (!Ready) { reason = LuckyEventRunner.Text("Мир блоков ещё не готов.", "The block world is not ready."); return false; }
            Vector3 center = volume.center, extents = volume.extents;
            if (float.IsNaN(center.x + center.y + center.z + extents.x + extents.y + extents.z) ||
                float.IsInfinity(center.x + center.y + center.z + extents.x + extents.y + extents.z)) {
                reason = LuckyEventRunner.Text("Некорректные координаты события.", "Invalid event coordinates.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a structure of up to 256 blocks. Redstone torches and repeated cells are refused,
        /// and volumes slightly smaller than a block are cleared. Blocks are registered in a first
        /// pass and activated in a second, where chests pair and torches link to the block below.
        /// complete runs before Commit, so a throw there rolls back everything.
        /// </summary>
        internal bool LuckySpawnBatch(IList<LuckyBlockSpec> plan, ENT_Player player, out List<MineBlock> created,
                out string reason, Action<List<MineBlock>> complete = null) {
            created = new List<MineBlock>(); reason = null;
            if (!Ready || plan == null || plan.Count == 0 || plan.Count > 256) {
                reason = LuckyEventRunner.Text("Недопустимый размер постройки.", "Invalid structure size.");
                return false;
            }
            HashSet<Cell> cells = new HashSet<Cell>();
            List<Bounds> volumes = new List<Bounds>();
            foreach (var spec in plan) {
                if (spec.Kind == BlockKind.RedstoneTorch || !cells.Add(spec.Cell)) { reason = LuckyEventRunner.Text("Повторная или недопустимая клетка постройки.", "Duplicate or invalid structure cell."); return false; }
                volumes.Add(new Bounds(Center(spec.Cell), Vector3.one * (Size - 0.025f)));
            }
            LuckyReplacement replacement;
            if (!LuckyBeginReplacement(volumes, cells, player, out replacement, out reason)) return false;
            GameObject partial = null;
            try {
                foreach (var spec in plan) {
                    partial = BlockAssets.Visual(root.transform, "Lucky event " + spec.Kind, spec.Kind, layer);
                    partial.SetActive(false);
                    partial.transform.position = Center(spec.Cell);
                    partial.transform.localScale = Vector3.one * Size;
                    var collider = partial.AddComponent<BoxCollider>();
                    ConfigureSpecialBlockShape(partial, spec.Kind, collider, spec.Cell);
                    if (spec.Kind == BlockKind.Chest) {
                        collider.center = new Vector3(0, -1f / 16, 0);
                        collider.size = Vector3.one * (7f / 8);
                    }
                    CL_Handhold hold = null;
                    if (spec.Kind == BlockKind.Torch) {
                        // A placed torch has no mining hold, only a reach trigger.
                        collider.isTrigger = true;
                        collider.center = new Vector3(0, -3f / 16, 0);
                        collider.size = new Vector3(4f / 16, 10f / 16, 4f / 16);
                    } else {
                        partial.AddComponent<ObjectTagger>().tags = new List<string> { "Handhold" };
                        hold = partial.AddComponent<CL_Handhold>();
                        hold.active = hold.secure = true;
                        hold.canHammer = false;
                        hold.useSharedHandholdMaterial = false;
                        hold.handholdRenderer = partial.GetComponent<Renderer>();
                        hold.modules = new List<HandholdModule>();
                        hold.activeEvent = new UnityEngine.Events.UnityEvent();
                        hold.stopEvent = new UnityEngine.Events.UnityEvent();
                        hold.hammerEvent = new UnityEngine.Events.UnityEvent();
                    }
                    var block = partial.AddComponent<MineBlock>();
                    block.Cell = spec.Cell; block.Kind = spec.Kind; block.Hold = hold;
                    if (spec.Kind == BlockKind.LuckyBlock) partial.AddComponent<LuckyBlockState>().Luck = Mathf.Clamp(spec.Luck, -100, 100);
                    blocks.Add(spec.Cell, block); created.Add(block); SpecialBlockAdded(block); partial = null;
                }
                foreach (MineBlock block in created) {
                    if (block.Kind == BlockKind.Chest) ConnectChest(block);
                    block.gameObject.SetActive(true);
                    if (block.Hold != null) block.Hold.Initialize();
                    if (block.Kind == BlockKind.Torch) {
                        MineBlock mountedOn;
                        // The block below must already be registered, which the first pass ensures
                        // when it is part of the plan.
                        if (!blocks.TryGetValue(block.Cell.Next(new Cell(0, -1, 0)), out mountedOn))
                            throw new InvalidOperationException("Torch has no supporting block.");
                        LuckyMountTorch(block, mountedOn);
                    }
                    if (fire != null) fire.FuelPlaced(block.Cell);
                    ExtinguishCell(block.Cell);
                } Physics.SyncTransforms();
                if (complete != null) complete(created);
                replacement.Commit();
                CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = true;
                return true;
            } catch (Exception exception) {
                if (partial != null) { partial.SetActive(false); UnityEngine.Object.Destroy(partial); }
                LuckyRemoveBatch(created); created.Clear();
                MineKnucklePlugin.Instance.Error("Lucky structure placement", exception);
                reason = LuckyEventRunner.Text("Не удалось создать постройку; частичные блоки убраны.", "Structure creation failed; partial blocks were removed.");
                return false;
            } finally { replacement.Dispose(); }
        }

        /// <summary>
        /// Undoes a batch. Torch links of owned cells go first, then LuckyCleanup.Batch runs a
        /// detach step (dictionary, chest, cracks, hooks, mounted torches, hands) and a destroy
        /// step for each block, logging errors.
        /// </summary>
        internal void LuckyRemoveBatch(IList<MineBlock> created) {
            foreach (MineBlock block in created)
                if (block != null && blocks.TryGetValue(block.Cell, out MineBlock current) && block == current)
                    redstoneSupports.Remove(block.Cell);
            LuckyCleanup.Batch(created,
                block => {
                    if (block == null) return;
                    MineBlock current;
                    if (blocks.TryGetValue(block.Cell, out current) && block == current) {
                        blocks.Remove(block.Cell);
                        redstoneSupports.Remove(block.Cell);
                        DisconnectChest(block.Cell);
                    }
                    if (damageTarget == block) HideDamage();
                    SpecialBlockRemoving(block);
                    foreach (Collider support in block.GetComponents<Collider>())
                        RemoveRedstoneSupport(support);
                    if (block.Hold != null) block.Hold.ForceDropHands();
                },
                block => {
                    if (block == null) return;
                    GameObject obj = block.gameObject;
                    try {
                        obj.SetActive(false);
                    } finally {
                        UnityEngine.Object.Destroy(obj);
                    }
                },
                exception => MineKnucklePlugin.Instance.Error("Lucky batch cleanup", exception));
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Spawns 1 to 24 primed charges at the given positions and velocities, with at most 96
        /// live in total. Fuses are staggered, so fuse 3 with step 0.25 gives 3, 3.25 and 3.5.
        /// Objects are built inactive and switched on together, and on failure each built charge is
        /// removed and destroyed.
        /// </summary>
        internal bool LuckySpawnCharges(IList<Vector3> positions, IList<Vector3> velocities, float fuse,
                float fuseStep, ENT_Player player, out string reason) {
            reason = null;
            if (!Ready || positions == null || velocities == null || positions.Count != velocities.Count ||
                positions.Count == 0 || positions.Count > 24 || charges.Count + positions.Count > 96) {
                reason = LuckyEventRunner.Text("Достигнут лимит активного TNT.", "The active TNT limit has been reached."); return false;
            }
            foreach (Vector3 position in positions)
                if (!LuckyClearance(new Bounds(position, Vector3.one * (Size * .98f)), player, false, null, out reason)) return false;
            List<Charge> partial = new List<Charge>();
            GameObject pending = null;
            try {
                for (int index = 0; index < positions.Count; index++) {
                    pending = new GameObject("Lucky primed TNT");
                    pending.SetActive(false);
                    pending.layer = layer;
                    pending.transform.SetParent(root.transform, false);
                    pending.transform.position = positions[index];
                    pending.transform.localScale = Vector3.one * Size;
                    GameObject visual = BlockAssets.Visual(pending.transform, "Lucky TNT fuse visual", BlockKind.Tnt, layer);
                    visual.transform.localPosition = Vector3.up * .01f;
                    pending.AddComponent<PrimedExplosive>();
                    pending.AddComponent<LuckyChargeTag>();
                    BoxCollider collider = pending.AddComponent<BoxCollider>();
                    collider.size = Vector3.one * 0.98f;
                    Rigidbody body = pending.AddComponent<Rigidbody>();
                    body.mass = 1; body.useGravity = true;
                    body.constraints = RigidbodyConstraints.FreezeRotation;
                    body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                    body.linearVelocity = velocities[index];
                    Charge item = new Charge { Object = pending, Renderer = visual.GetComponent<MeshRenderer>(),
                        Clock = new FuseClock(fuse + fuseStep * index), Body = body, Visual = visual.transform,
                        Collider = collider };
                    charges.Add(item); partial.Add(item); pending = null;
                }
                foreach (Charge item in partial) {
                    item.Object.SetActive(true);
                    ChargeCollision.Configure(item.Collider, player, layer);
                }
                Physics.SyncTransforms(); MinecraftAudio.Fuse(positions[0]);
                CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = true;
                return true;
            } catch (Exception exception) {
                if (pending != null) UnityEngine.Object.Destroy(pending);
                foreach (Charge item in partial) {
                    charges.Remove(item);
                    if (item.Object != null) { item.Object.SetActive(false); UnityEngine.Object.Destroy(item.Object); }
                }
                MineKnucklePlugin.Instance.Error("Lucky TNT spawn", exception);
                reason = LuckyEventRunner.Text("Не удалось создать TNT; заряды отменены.", "TNT creation failed; charges were cancelled.");
                return false;
            }
        }

        /// <summary>
        /// Only charges tagged by LuckySpawnCharges deal this extra player damage.
        /// </summary>
        internal void LuckyDamageAtDetonation(GameObject charge, Vector3 position, ENT_Player player) {
            if (charge != null && charge.GetComponent<LuckyChargeTag>() != null)
                LuckyPlayerBlast(position, player, 0.65f);
        }

        /// <summary>
        /// Damage is maxHealth × fraction × exposure, with exposure taken from distance over a
        /// range of 8 blocks × blastScale; 100 health, fraction 0.85 and exposure 0.5 give 42.5.
        /// Dead or god-mode players take none, and neither do players the blast cannot see.
        /// </summary>
        void LuckyPlayerBlast(Vector3 origin, ENT_Player player, float healthFraction, float blastScale = 1f) {
            if (player == null || player.dead || player.GetGodmode()) return;
            Vector3 target = player.cCon != null ? player.cCon.bounds.center : player.transform.position;
            float exposure = ExplosiveRules.Exposure(Vector3.Distance(origin, target), 8f * Size * blastScale);
            if (exposure <= 0f || !BlastCombat.Visible(origin, target, player.cCon, player)) return;
            float amount = player.maxHealth * healthFraction * exposure;
            Damageable.DamageInfo info = Damageable.DamageInfo.CreateDamageInfo(amount,
                "mineknuckle_lucky_explosion", new System.Collections.Generic.List<string>(new[] { "explosion", "explosive" }), null);
            info.position = target;
            info.direction = (target - origin).normalized;
            player.Damage(info);
        }

        internal void LuckyExplode(Vector3 origin, ENT_Player player, ToolRegistry registry) {
            LuckyPlayerBlast(origin, player, 0.85f);
            Detonate(origin, player, registry);
        }

        /// <summary>
        /// A creeper uses scale 0.75 for both the player damage range and the blast.
        /// </summary>
        internal void OrdinaryCreeperBlast(Vector3 origin, ENT_Player player, ToolRegistry registry) {
            LuckyPlayerBlast(origin, player, 0.425f, 0.75f);
            Detonate(origin, player, registry, 0.75f);
        }

        /// <summary>
        /// Removes only charges tagged as lucky and leaves player-lit TNT alone.
        /// </summary>
        internal void LuckyClearCharges() {
            foreach (Charge charge in charges.ToArray())
                if (charge.Object != null && charge.Object.GetComponent<LuckyChargeTag>() != null) {
                    charges.Remove(charge);
                    charge.Object.SetActive(false);
                    UnityEngine.Object.Destroy(charge.Object);
                }
        }

        internal Transform TrialFxParent { get { return root == null ? null : root.transform; } }

        /// <summary>
        /// One planned cage part; the defaults describe an upright iron bar.
        /// </summary>
        sealed class CageBlockPlan {
            internal Cell Cell;
            internal Vector3 Position;
            internal int Mask;
            internal bool Roof;
            internal Quaternion Rotation = Quaternion.identity;
            internal BlockKind Kind = BlockKind.IronBars;
        }

        /// <summary>
        /// Smoke accumulates seconds toward the next puff.
        /// </summary>
        sealed class Charge {
            internal GameObject Object;
            internal MeshRenderer Renderer;
            internal FuseClock Clock;
            internal Rigidbody Body;
            internal float Smoke;
            internal Transform Visual;
            internal Collider Collider;
        }

        sealed class Flame {
            internal GameObject Object;
            internal Cell Cell;
            internal float Smoke;
            internal FireShape Shape;
            /// <summary>
            /// -1 matches no animation frame, so the first tick always sets one.
            /// </summary>
            internal int Frame = -1;
        }

        /// <summary>
        /// Local is the flame point in the support's local space.
        /// </summary>
        sealed class GroundFlame {
            internal Collider Support;
            internal Vector3 Local;
        }

        /// <summary>
        /// Transaction over the blocks displaced by a lucky event. Suspend takes them out of the
        /// world, and then only one of Commit or Dispose takes effect, guarded by finished.
        /// </summary>
        internal sealed class LuckyReplacement : IDisposable {
            readonly BlockWorld world;
            bool finished;
            readonly List<MineBlock> displaced = new List<MineBlock>();
            readonly Dictionary<Cell, Collider> supports = new Dictionary<Cell, Collider>();
            readonly HashSet<MineBlock> disconnectedChests = new HashSet<MineBlock>();

            internal LuckyReplacement(BlockWorld world) {
                this.world = world;
            }

            /// <summary>
            /// For each block still registered: cracks are hidden, hands dropped, the torch link
            /// saved and removed, and chest pairing broken (chests are remembered). The dictionary
            /// entry is then removed and the object hidden.
            /// </summary>
            internal void Suspend(IEnumerable<MineBlock> candidates) {
                foreach (MineBlock block in candidates) {
                    if (!world.ReplaceableBlock(block)) continue;
                    displaced.Add(block);
                    if (world.damageTarget == block) world.HideDamage();
                    if (block.Hold != null) block.Hold.ForceDropHands();
                    Collider support;
                    if (world.redstoneSupports.TryGetValue(block.Cell, out support)) {
                        supports.Add(block.Cell, support);
                        world.redstoneSupports.Remove(block.Cell);
                    }
                    if (block.Kind == BlockKind.Chest) disconnectedChests.Add(block);
                    world.DisconnectChest(block.Cell);
                    world.blocks.Remove(block.Cell);
                    block.gameObject.SetActive(false);
                }
                Physics.SyncTransforms();
            }

            /// <summary>
            /// Destroys the displaced blocks after running spill and removal hooks; a failing hook
            /// is logged and the object is still destroyed.
            /// </summary>
            internal void Commit() {
                if (finished) return;
                finished = true;
                foreach (MineBlock block in displaced) {
                    if (block == null) continue;
                    try {
                        LootChestContents.Spill(block);
                        world.SpecialBlockRemoving(block);
                        foreach (Collider collider in block.GetComponents<Collider>())
                            world.RemoveRedstoneSupport(collider);
                    } catch (Exception exception) {
                        MineKnucklePlugin.Instance.Error("Lucky replaced block cleanup", exception);
                    } finally {
                        block.gameObject.SetActive(false);
                        UnityEngine.Object.Destroy(block.gameObject);
                    }
                }
                Physics.SyncTransforms();
            }

            /// <summary>
            /// Restores the displaced blocks; new blocks must be gone first, or this throws. The
            /// second loop runs after all are back, so chests re-pair and bars reconnect against
            /// the full neighbourhood. Chests are disconnected first to clear stale pairing.
            /// </summary>
            public void Dispose() {
                if (finished) return;
                finished = true;
                foreach (MineBlock block in displaced) {
                    if (block == null) continue;
                    MineBlock current;
                    if (world.blocks.TryGetValue(block.Cell, out current) && current != block)
                        throw new InvalidOperationException("New Lucky blocks must be rolled back before displaced blocks are restored.");
                    world.blocks[block.Cell] = block;
                    Collider support;
                    if (supports.TryGetValue(block.Cell, out support)) world.redstoneSupports[block.Cell] = support;
                    block.gameObject.SetActive(true);
                    AnvilBlockState anvil = block.GetComponent<AnvilBlockState>();
                    // Reapplies the player ignore flags for an anvil still in its release phase.
                    if (anvil != null && anvil.Release.Ignoring) MaintainPlayerPairs(anvil);
                }
                foreach (MineBlock block in displaced) {
                    if (block == null) continue;
                    if (disconnectedChests.Contains(block)) {
                        world.DisconnectChest(block.Cell);
                        world.ConnectChest(block);
                    }
                    world.RefreshIronBarsAround(block.Cell, null);
                }
                Physics.SyncTransforms();
            }
        }
    }
}
