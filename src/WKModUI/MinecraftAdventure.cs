/*
 * Keeps one language setting shared by several independent clients, and builds and drives
 * Minecraft-style adventure items. SharedLanguage stores its whole state in AppDomain data under a
 * fixed key, using only framework types, so any code in the process that uses the same key and
 * layout sees the same clients and choice. SharedLanguageConfig supplies the BepInEx-backed read
 * and write delegates for that state. AdventureAssets and AdventureGeometry build and cache
 * meshes, materials and sprites from textures. AdventureHand reads input each LateUpdate, runs the
 * kind-specific action, and poses the held model. AdventureItemState keeps shield durability as a
 * tagged string in the item's data list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace WKModUI {
    /// <summary>
    /// The shared dictionary has these entries: "clients", a map sorted by ordinal id, each holding
    /// [apply, visible, automatic language, error handler]; "read" and "write", the config
    /// delegates; "choice", which is auto, ru or en; "allowLegacy"; and "resolved", the language
    /// last pushed to clients.
    /// </summary>
    internal static class SharedLanguage {
        /// <summary>
        /// Used as the AppDomain data name, so every participant must use this exact string to join
        /// the same state.
        /// </summary>
        internal const string Protocol = "melrator.whiteknuckle.shared-language.v1";
        /// <summary>
        /// This is null until the first Connect, and also null if the slot holds an object of
        /// another type.
        /// </summary>
        static Dictionary<string, object> State { get { return AppDomain.CurrentDomain.GetData(Protocol) as Dictionary<string, object>; } }
        /// <summary>
        /// The cast throws if the stored entry does not have the layout Connect creates.
        /// </summary>
        static SortedDictionary<string, object[]> Clients(Dictionary<string, object> state) { return (SortedDictionary<string, object[]>)state["clients"]; }
        /// <summary>
        /// Collapses every input to "ru" or "en": " RU_ru " becomes "ru-ru" and then "ru", "de"
        /// becomes "en", and null becomes "" and then "en".
        /// </summary>
        internal static string Normalize(string language) {
            language = (language ?? "").Trim().ToLowerInvariant().Replace('_', '-');
            return language == "ru" || language == "russian" || language == "русский" || language.StartsWith("ru-", StringComparison.Ordinal) ? "ru" : "en";
        }
        /// <summary>
        /// Only the exact lowercase "ru" or "en" survive, so "RU", "" or null all become "auto".
        /// </summary>
        static string Choice(string value) { return value == "ru" || value == "en" ? value : "auto"; }
        /// <summary>
        /// settings is called only when no shared state exists yet, so the first client to connect
        /// provides the read and write delegates. Its array must be [bool existed,
        /// Func&lt;string&gt; read, Action&lt;string&gt; write], the shape
        /// SharedLanguageConfig.Open returns.
        /// </summary>
        internal static void Connect(string id, Action<string> apply, Func<bool> visible, string automatic, string legacy, Func<object[]> settings, Action<Exception> error) {
            var state = State;
            if (state == null) {
                var items = settings();
                // allowLegacy is true only when the config file did not exist before, so a
                // client's old per-client value can seed a fresh shared file once.
                state = new Dictionary<string, object> {
                    { "clients", new SortedDictionary<string, object[]>(StringComparer.Ordinal) },
                    { "read", items[1] },
                    { "write", items[2] },
                    { "choice", Choice(((Func<string>)items[1])()) },
                    { "allowLegacy", !(bool)items[0] },
                    { "resolved", "en" }
                };
                AppDomain.CurrentDomain.SetData(Protocol, state);
            }
            // Connecting again with the same id replaces the earlier entry rather than adding a
            // second one.
            Clients(state)[id] = new object[] { apply, visible, Normalize(automatic), error };
            // SetChoice clears allowLegacy, so only the first valid legacy value is migrated and
            // later clients' legacy values are ignored.
            if ((bool)state["allowLegacy"] && (legacy == "ru" || legacy == "en")) SetChoice(legacy);
            Refresh(state);
            // Refresh pushes only when the resolved language changes, so this call makes sure the
            // new client gets the current language. When Refresh did change it, this client
            // receives apply twice.
            Apply(Clients(state)[id], (string)state["resolved"]);
        }
        /// <summary>
        /// Removing the client whose id sorts first can change the auto language, because Refresh
        /// takes the automatic value from the first client.
        /// </summary>
        internal static void Disconnect(string id) {
            var state = State;
            if (state == null) return;
            Clients(state).Remove(id);
            Refresh(state);
        }
        /// <summary>
        /// Records the game language reported by one client and rereads the choice from config, so
        /// edits made to the config outside this code are picked up here.
        /// </summary>
        internal static void Automatic(string id, string language) {
            var state = State;
            object[] client;
            if (state == null || !Clients(state).TryGetValue(id, out client)) return;
            client[2] = Normalize(language);
            state["choice"] = Choice(((Func<string>)state["read"])());
            Refresh(state);
        }
        /// <summary>
        /// Gives "en" when no client has ever connected.
        /// </summary>
        internal static string Current { get { var state = State; return state == null ? "en" : (string)state["resolved"]; } }
        internal static string Label { get { return Current == "ru" ? "RU" : "ENG"; } }
        /// <summary>
        /// Flips relative to the resolved language, so from auto with a resolved "ru" it stores
        /// "en". It never goes back to auto.
        /// </summary>
        internal static void Toggle() { SetChoice(Current == "ru" ? "en" : "ru"); }
        /// <summary>
        /// Bad arguments throw even when no state exists. With no state, the call does nothing and
        /// nothing is written.
        /// </summary>
        internal static void SetChoice(string choice) {
            if (choice != "auto" && choice != "ru" && choice != "en") throw new ArgumentException("Expected auto, ru or en.", "choice");
            var state = State;
            if (state == null) return;
            // Any explicit choice ends legacy migration.
            state["allowLegacy"] = false;
            state["choice"] = choice;
            try {
                ((Action<string>)state["write"])(choice);
            } catch (Exception exception) {
                // If saving fails, every client's error handler is told, but the in-memory choice
                // has already changed and Refresh still applies it.
                foreach (var client in Clients(state).Values) Report(client, exception);
            }
            Refresh(state);
        }
        /// <summary>
        /// Ownership goes to the first client in ordinal id order whose visible callback returns
        /// true. For clients "a" (hidden) and "b" (visible), only "b" gets true. A callback that
        /// throws counts as not visible.
        /// </summary>
        internal static bool OwnsButton(string id) {
            var state = State;
            if (state == null) return false;
            foreach (var pair in Clients(state)) {
                bool visible = false;
                try { visible = ((Func<bool>)pair.Value[1])(); } catch (Exception exception) { Report(pair.Value, exception); }
                if (visible) return pair.Key == id;
            }
            return false;
        }
        /// <summary>
        /// With auto, the language comes from the first client's automatic value, or "en" when
        /// there are no clients. An explicit choice overrides it.
        /// </summary>
        static void Refresh(Dictionary<string, object> state) {
            var choice = (string)state["choice"]; var configured = choice;
            if (choice == "auto") {
                configured = "en";
                foreach (var client in Clients(state).Values) { configured = (string)client[2]; break; }
            }
            if ((string)state["resolved"] == configured) return;
            state["resolved"] = configured;
            // Iterates over a copy so apply callbacks that connect or disconnect do not modify the
            // dictionary during enumeration.
            foreach (var client in new List<object[]>(Clients(state).Values)) Apply(client, configured);
        }
        static void Apply(object[] client, string language) {
            try { ((Action<string>)client[0])(language); } catch (Exception exception) { Report(client, exception); }
        }
        /// <summary>
        /// Exceptions thrown by the error handler itself are swallowed, so one client cannot break
        /// notification of the others.
        /// </summary>
        static void Report(object[] client, Exception exception) {
            var handler = client[3] as Action<Exception>;
            if (handler != null) { try { handler(exception); } catch (Exception) { } }
        }
    }
    /// <summary>
    /// Opens the shared config file and returns [existed, read, write] in the order
    /// SharedLanguage.Connect indexes.
    /// </summary>
    internal static class SharedLanguageConfig {
        internal const string Filename = "melrator.whiteknuckle.shared-language.cfg";
        internal static object[] Open(string directory) {
            var path = System.IO.Path.Combine(directory, Filename);
            // Checked before the ConfigFile is created, so it reflects whether the file was there
            // before this call.
            bool exists = System.IO.File.Exists(path);
            // With auto-save off, assigning Value does not write the file. The write delegate
            // saves explicitly.
            var file = new BepInEx.Configuration.ConfigFile(path, false) { SaveOnConfigSet = false };
            var choice = file.Bind("General", "Language", "auto", new BepInEx.Configuration.ConfigDescription("Language for all compatible Zalteren WK mods. RU/ENG switches every connected mod. auto follows the game; ru = Russian; en = English. / Язык всех совместимых WK-модов Quadebexа. RU/ENG переключает все подключённые моды. auto = язык игры; ru = русский; en = английский.", new BepInEx.Configuration.AcceptableValueList<string>("auto", "ru", "en")));
            // Writes the default file only on first creation.
            if (!exists) file.Save();
            // The read delegate returns the bound entry's Value at call time, not a snapshot taken
            // here.
            return new object[] { exists, (Func<string>)(() => choice.Value), (Action<string>)(value => { choice.Value = value; file.Save(); }) };
        }
    }
}

namespace MineKnuckle {
    /// <summary>
    /// Caches hold one object per texture key for the process lifetime, until Dispose.
    /// </summary>
    internal static class AdventureAssets {
        /// <summary>
        /// The bow maps stage 0 to "bow" and stage n to "bow_pulling_" plus (n-1), so stage 2 gives
        /// "bow_pulling_1". Shield and any unlisted kind use the shield texture.
        /// </summary>
        internal static string Key(AdventureKind kind, int stage = 0) {
            switch (kind) {
                case AdventureKind.WindCharge: return "wind_charge";
                case AdventureKind.Mace: return "mace";
                case AdventureKind.Torch: return "torch";
                case AdventureKind.Pearl: return "ender_pearl";
                case AdventureKind.Arrow: return "arrow";
                case AdventureKind.Bow: return stage == 0 ? "bow" : "bow_pulling_" + (stage - 1);
                default: return "shield_base_nopattern";
            }
        }
        internal static AdventureKind Kind(string id) {
            // Any id not listed here becomes Pearl.
            return id == "WK_MineKnuckleMace" ? AdventureKind.Mace : id == "WK_MineKnuckleWindCharge" ? AdventureKind.WindCharge : id == "WK_MineKnuckleTorch" ? AdventureKind.Torch : id == "WK_MineKnuckleBow" ? AdventureKind.Bow : id == "WK_MineKnuckleArrow" ? AdventureKind.Arrow : id == "WK_MineKnuckleShield" ? AdventureKind.Shield : AdventureKind.Pearl;
        }
        /// <summary>
        /// Besides item keys, meshes also holds "trial_wind_shell", "trial_wind_core" and
        /// "arrow_entity", and materials holds "wind_charge_projectile".
        /// </summary>
        static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
        static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        static readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Icons are cached by Key(kind) at stage 0, so the bow icon always uses the plain bow
        /// texture.
        /// </summary>
        internal static Sprite Icon(AdventureKind kind) {
            string key = Key(kind);
            Sprite sprite;
            if (icons.TryGetValue(key, out sprite)) return sprite;
            Texture2D texture = MinecraftAssets.Texture(key);
            // The shield icon crops a 12 by 22 pixel region at (1, 41) in texture pixel
            // coordinates. Every other kind uses the whole texture. Sprites are 16 pixels per
            // unit.
            Rect rect = kind == AdventureKind.Shield ? new Rect(1f, 41f, 12f, 22f) : new Rect(0f, 0f, texture.width, texture.height);
            sprite = Sprite.Create(texture, rect, new Vector2(.5f, .5f), 16f);
            // Keeps the sprite from being removed by unused-asset unloading. Dispose destroys it
            // explicitly.
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            icons.Add(key, sprite);
            return sprite;
        }
        internal static Mesh Mesh(AdventureKind kind, int stage = 0) {
            string key = Key(kind, stage); Mesh mesh;
            if (meshes.TryGetValue(key, out mesh)) return mesh;
            Texture2D texture = MinecraftAssets.Texture(key);
            // The shield uses the box model from AdventureGeometry. Every other item is its
            // texture's opaque mask extruded to one sixteenth of a unit deep.
            var geometry = kind == AdventureKind.Shield ? AdventureGeometry.Shield() : PixelGeometry.Extrude(ToolAssets.Mask(texture), texture.width, texture.height, 1f / 16f);
            mesh = ToolAssets.MakeMesh(geometry, key, kind != AdventureKind.Shield);
            meshes.Add(key, mesh);
            return mesh;
        }
        internal static Material Material(string key) {
            Material material;
            if (materials.TryGetValue(key, out material)) return material;
            // One material per texture key, shared by every renderer that uses that key.
            material = BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), MinecraftAssets.Texture(key), Vector2.one, "Minecraft " + key);
            material.hideFlags = HideFlags.DontUnloadUnusedAsset;
            materials.Add(key, material);
            return material;
        }
        /// <summary>
        /// Builds a child object that uses the cached mesh and material. Shadows are off for both
        /// casting and receiving.
        /// </summary>
        internal static GameObject Visual(Transform parent, int layer, AdventureKind kind, int stage = 0) {
            var visual = new GameObject("Minecraft " + kind);
            visual.layer = layer;
            visual.transform.SetParent(parent, false);
            visual.AddComponent<MeshFilter>().sharedMesh = Mesh(kind, stage);
            var renderer = visual.AddComponent<MeshRenderer>();
            var material = Material(Key(kind, stage));
            // Extruded items get two material slots that both use the same material. The shield
            // gets one.
            renderer.sharedMaterials = kind == AdventureKind.Shield ? new[] { material } : new[] { material, material };
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return visual;
        }
        /// <summary>
        /// wind true builds the outer shell from two boxes; false builds the single inner core box.
        /// Both use a 64 by 32 atlas.
        /// </summary>
        internal static Renderer WindPart(Transform root, int layer, bool wind) {
            string key = wind ? "trial_wind_shell" : "trial_wind_core";
            Mesh mesh;
            if (!meshes.TryGetValue(key, out mesh)) {
                var rotation = new float[3];
                var boxes = wind
                    ? new[] { new LuckyMobBox(15, 20, new[] { -4f, -1f, -4f, 8, 2, 8 }, rotation, false), new LuckyMobBox(0, 9, new[] { -3f, -2f, -3f, 6, 4, 6 }, rotation, false) }
                    : new[] { new LuckyMobBox(0, 0, new[] { -2f, -2f, -2f, 4, 4, 4 }, rotation, false) };
                mesh = ToolAssets.MakeMesh(LuckyMobGeometry.Build(new LuckyMobPart(key, new float[6], boxes, new LuckyMobPart[0]), 64, 32, null, 0f), key, false);
                meshes.Add(key, mesh);
            }
            Material material;
            if (!materials.TryGetValue("wind_charge_projectile", out material)) {
                var texture = MinecraftAssets.Texture("wind_charge_projectile");
                // This changes the wrap mode on the texture returned by MinecraftAssets, so it
                // affects every other user of that texture.
                texture.wrapModeU = TextureWrapMode.Repeat;
                material = SlimeMaterial.Create(texture);
                material.name = "Minecraft wind charge atlas";
                materials.Add("wind_charge_projectile", material);
            }
            var part = new GameObject(key) { layer = layer };
            part.transform.SetParent(root, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }
        internal static GameObject Arrow(Transform parent, int layer) {
            Mesh mesh;
            if (!meshes.TryGetValue("arrow_entity", out mesh)) {
                // The arrow projectile mesh is built once from the "arrow_entity" texture's mask.
                mesh = ToolAssets.MakeMesh(AdventureGeometry.Arrow(ToolAssets.Mask(MinecraftAssets.Texture("arrow_entity"))), "Minecraft arrow projectile", false);
                meshes.Add("arrow_entity", mesh);
            }
            var arrow = new GameObject("Minecraft arrow") { layer = layer };
            arrow.transform.SetParent(parent, false);
            arrow.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = arrow.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = Material("arrow_entity");
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return arrow;
        }
        /// <summary>
        /// Materials and sprites are destroyed. Meshes are only dropped from the cache, without
        /// Destroy.
        /// </summary>
        internal static void Dispose() {
            foreach (var material in materials.Values) if (material != null) UnityEngine.Object.Destroy(material);
            foreach (var sprite in icons.Values) if (sprite != null) UnityEngine.Object.Destroy(sprite);
            meshes.Clear(); materials.Clear(); icons.Clear();
        }
    }
    internal static class AdventureGeometry {
        /// <summary>
        /// Builds the shield from two cuboids in 16-pixel model units on a 64 by 64 texture. The
        /// board is 12 by 22 by 1 with UV origin (0,0). The handle is 2 by 6 by 6 with UV origin
        /// (26,0).
        /// </summary>
        internal static PixelGeometry Shield() {
            var geometry = new PixelGeometry();
            Box(geometry, 0, 0, -6, -11, -2, 12, 22, 1);
            Box(geometry, 26, 0, -1, -3, -1, 2, 6, 6);
            return geometry;
        }
        /// <summary>
        /// Lays out the six faces in a cross-shaped UV unwrap starting at (u, v). For the board
        /// (d=1, w=12, h=22), the front face spans u 1 to 13 and v 1 to 23.
        /// </summary>
        static void Box(PixelGeometry g, float u, float v, float x, float y, float z, float w, float h, float d) {
            var a = new Vector3(x, y, z); var b = new Vector3(x + w, y, z); var c = new Vector3(x + w, y + h, z); var e = new Vector3(x, y + h, z);
            var f = new Vector3(x, y, z + d); var i = new Vector3(x + w, y, z + d); var k = new Vector3(x + w, y + h, z + d); var m = new Vector3(x, y + h, z + d);
            Face(g, i, f, a, b, u + d, v, u + d + w, v + d);
            Face(g, c, e, m, k, u + d + w, v + d, u + d + w + w, v);
            Face(g, a, f, m, e, u, v + d, u + d, v + d + h);
            Face(g, b, a, e, c, u + d, v + d, u + d + w, v + d + h);
            Face(g, i, b, c, k, u + d + w, v + d, u + d + w + d, v + d + h);
            Face(g, f, i, k, m, u + d + w + d, v + d, u + d + w + d + w, v + d + h);
        }
        static void Face(PixelGeometry g, Vector3 a, Vector3 b, Vector3 c, Vector3 d, float u0, float v0, float u1, float v1) {
            int i = g.Vertices.Count;
            var p = new[] { a, b, c, d }; var u = new[] { u1, u0, u0, u1 }; var v = new[] { v0, v0, v1, v1 };
            // Divides by 16 to turn pixels into units and negates y. v is flipped with 1 - v/64 so
            // texture row 0 maps to the top of UV space.
            for (int n = 0; n < 4; n++) g.Vertices.Add(new PixelVertex(p[n].x / 16f, -p[n].y / 16f, p[n].z / 16f, u[n] / 64f, 1f - v[n] / 64f));
            // Two triangles per quad, indexed 0,2,1 and 0,3,2.
            foreach (int n in new[] { 0, 2, 1, 0, 3, 2 }) g.Front.Add(i + n);
        }
        /// <summary>
        /// Builds four crossed planes at 45, 135, 225 and 315 degrees around the z axis. Each plane
        /// emits one quad per opaque pixel from the top five rows and the left 16 columns of a
        /// 32-wide mask.
        /// </summary>
        internal static PixelGeometry Arrow(bool[] mask) {
            var geometry = new PixelGeometry();
            for (int rotation = 0; rotation < 4; rotation++) {
                float angle = (45f + rotation * 90f) * Mathf.Deg2Rad, c = Mathf.Cos(angle), s = Mathf.Sin(angle);
                for (int line = 0; line < 5; line++) for (int column = 0; column < 16; column++) {
                    if (!mask[(31 - line) * 32 + column]) continue;
                    float radius = -.1125f + line * (.450f / (5 * 2)), y0 = radius, y1 = radius + .225f / 5f, x0 = -.9f + column * (.9f / 16f), x1 = x0 + .9f / 16f;
                    int i = geometry.Vertices.Count;
                    float u0 = column / 32f, u1 = (column + 1) / 32f, v0 = 1f - line / 32f, v1 = 1f - (line + 1) / 32f;
                    geometry.Vertices.Add(new PixelVertex(c * y0, s * y0, x0, u0, v0));
                    geometry.Vertices.Add(new PixelVertex(c * y0, s * y0, x1, u1, v0));
                    geometry.Vertices.Add(new PixelVertex(c * y1, s * y1, x1, u1, v1));
                    geometry.Vertices.Add(new PixelVertex(c * y1, s * y1, x0, u0, v1));
                    foreach (int n in new[] { 0, 1, 2, 0, 2, 3 }) geometry.Front.Add(i + n);
                }
            }
            return geometry;
        }
    }
    /// <summary>
    /// Execution order 1050 makes its Update and LateUpdate run after components with a lower
    /// order. kind holds the AdventureKind as an int.
    /// </summary>
    [DefaultExecutionOrder(1050)] public sealed class AdventureHand : HandItem {
        public int kind;
        readonly UseGate gate = new UseGate();
        readonly ChargingHandMask mask = new ChargingHandMask();
        readonly ShieldUseMotion shieldUse = new ShieldUseMotion();
        readonly TorchLight torchLight = new TorchLight();
        /// <summary>
        /// stage -1 means no visual is built yet. throwAt and maceSwingAt start at -10 so throw and
        /// swing animations begin already finished. seenMaceStrike holds the last TrialFx strike
        /// number this hand has seen.
        /// </summary>
        Transform model; GameObject visual; AdventureHeldView view; int stage = -1; float elapsed, throwAt = -10f, maceSwingAt = -10f; int seenMaceStrike; float maceClock, maceCharge, maceRaise;
        internal float PortraitBowCharge01 { get { return Kind != AdventureKind.Bow ? 0f : AdventureRules.BowPower(elapsed); } }
        internal Transform PortraitRoot { get { return model; } }
        internal Transform PortraitPrimary { get { return visual == null ? null : visual.transform; } }
        internal AdventureKind Kind { get { return (AdventureKind)kind; } }
        internal bool StillHolding { get { return isActiveAndEnabled && item != null && !item.hasBeenDestroyed && hand != null && hand.inventoryHand != null && hand.inventoryHand.currentItem == item; } }
        internal bool Available { get { return StillHolding && MineKnucklePlugin.GameplayReady() && !hand.IsLocked() && !IsCurrentlyInteracting() && !item.HasTag("unpurchased"); } }
        /// <summary>
        /// Reports how long the shield has been raised, and 0 when it is not raised.
        /// </summary>
        internal float BlockingTime { get { return Kind == AdventureKind.Shield && Available && gate.Held ? elapsed : 0f; } }
        internal bool SlowsMovement { get { return Available && gate.Held && (Kind == AdventureKind.Shield || (Kind == AdventureKind.Bow && elapsed > 0f)); } }
        /// <summary>
        /// Destroys any earlier view root and builds a new one. NameToLayer returns -1 when the
        /// layer is missing, in which case the component's own layer is used. Resetting stage to -1
        /// makes SetVisual(0) rebuild.
        /// </summary>
        public override void Initialize(Item i, ENT_Player.Hand h) { base.Initialize(i, h); Cancel(); if (model != null) { model.gameObject.SetActive(false); Destroy(model.gameObject); }
            var go = new GameObject("MineKnuckle adventure hand view"); go.layer = LayerMask.NameToLayer("Player"); if (go.layer < 0) go.layer = gameObject.layer; model = go.transform; stage = -1; SetVisual(0); }
        public override void Use() { if (Available) base.Use(); }
        public override void StopUse() { base.StopUse(); }
        public override void Update() { if (item != null && hand != null) base.Update(); }
        /// <summary>
        /// When Rewired is ready, it polls player 0 directly, counting both positive and negative
        /// input on the action and on the alternate action. Otherwise it falls back to the
        /// InputManager button's Pressed.
        /// </summary>
        bool Held() { if (hand == null || InputManager.instance == null) return false; var button = InputManager.GetButton(hand.fireButton); if (button == null) return false; if (!Rewired.ReInput.isReady || button.action == null) return button.Pressed; var player = Rewired.ReInput.players.GetPlayer(0); bool held = player.GetButton(button.action.id) || player.GetNegativeButton(button.action.id); if (button.altAction != null) held |= player.GetButton(button.altAction.id) || player.GetNegativeButton(button.altAction.id); return held; }
        public override void LateUpdate() {
            if (item == null || hand == null) { ResetCharge(); torchLight.Set(Vector3.zero, false); return; }
            // wasHeld is read before Tick so a bow release shows up on the frame the button goes
            // up.
            base.LateUpdate(); bool available = Available, held = Held(), wasHeld = gate.Held; gate.Tick(held, available);
            shieldUse.Advance(Time.deltaTime, Kind == AdventureKind.Shield && available && gate.Held);
            if (model == null) return;
            model.gameObject.SetActive(StillHolding);
            var plugin = MineKnucklePlugin.Instance;
            if (!available) { elapsed = 0f; mask.Restore(); } else if (Kind == AdventureKind.Bow) {
                // Draw time only builds up while ammo exists. The same FindAmmo result is then
                // passed to FireArrow on release.
                if (gate.Held && plugin.Registry.FindAmmo() != null) elapsed += Time.deltaTime;
                // Power comes from the draw time accumulated up to release.
                if (wasHeld && !held && elapsed > 0f) { plugin.Adventure.FireArrow(hand.GetPlayer(), AdventureRules.BowPower(elapsed), plugin.Registry.FindAmmo(), item); elapsed = 0f; }
                // Clears the draw if the gate dropped without a release, for example after Cancel.
                if (!gate.Held) elapsed = 0f;
            } else if (Kind == AdventureKind.Mace && gate.Held && plugin.Adventure.TryMace(hand.GetPlayer())) maceSwingAt = Time.time;
            else if (Kind == AdventureKind.WindCharge && gate.Held && plugin.Adventure.ThrowWind(hand.GetPlayer(), item)) throwAt = Time.time;
            else if (Kind == AdventureKind.Shield) elapsed = gate.Held ? elapsed + Time.deltaTime : 0f;
            else if (Kind == AdventureKind.Torch && gate.Pressed && plugin.World != null) {
                var player = hand.GetPlayer(); var aim = plugin.World.GetAim(player, plugin.BuildReach, false, StackData.Count(item), BlockKind.Torch);
                if (plugin.World.Place(aim, item, player, plugin.BuildReach)) StackData.DestroyIfEmpty(item);
            } else if (Kind == AdventureKind.Pearl && gate.Pressed && plugin.Adventure.ThrowPearl(hand.GetPlayer(), item)) throwAt = Time.time;
            // Checked again after the actions because placing a torch can destroy an emptied
            // stack.
            if (!StillHolding) { model.gameObject.SetActive(false); ResetCharge(); mask.Restore(); torchLight.Set(Vector3.zero, false); return; }
            // The hand mask is hidden while the bow is drawn or the shield is raised, and restored
            // otherwise.
            bool drawing = Kind == AdventureKind.Bow && elapsed > 0f; if (drawing || shieldUse.Using) mask.Hide(hand); else mask.Restore();
            // Only the bow changes stage. Every other kind stays on stage 0.
            SetVisual(Kind == AdventureKind.Bow ? AdventureRules.BowStage(elapsed, drawing) : 0);
            var camera = HeldToolView.RenderingCamera(hand.GetPlayer(), model.gameObject.layer);
            if (camera == null || view == null) { ResetCharge(); torchLight.Set(Vector3.zero, false); return; }
            int side = hand.id == ENT_Player.Hand.Left ? -1 : 1;
            if (Kind == AdventureKind.Mace) {
                // A new strike number restarts the swing animation, but only while the item is
                // usable.
                if (seenMaceStrike != TrialFx.MaceStrikeSequence) { seenMaceStrike = TrialFx.MaceStrikeSequence; if (available) maceSwingAt = Time.time; }
                float charge = available && plugin != null ? plugin.Adventure.MaceCharge01(hand.GetPlayer()) : 0f;
                if (charge > 0f) {
                    // The charge display approaches the target at 12 per second. The raise reaches
                    // 1 in about 0.09 s. The loop speed is 1.25 + 0.85 × charge cycles per second,
                    // which is 2.1 at full charge.
                    maceCharge = Mathf.MoveTowards(maceCharge, charge, Time.deltaTime * 12f); maceRaise = Mathf.Min(1f, maceRaise + Time.deltaTime * 11f);
                    maceClock = Mathf.Repeat(maceClock + Time.deltaTime * (1.25f + .85f * charge), 1f);
                } else maceCharge = maceClock = maceRaise = 0f;
            }
            // The mace swing runs over 0.3 s. The small-item throw recoil fades over 0.2 s, so it
            // is 0.5 at 0.1 s after a throw.
            var pose = Kind == AdventureKind.Mace ? MacePresentation.Pose(side, Mathf.Clamp01((Time.time - maceSwingAt) / .3f), maceCharge, camera.aspect, maceRaise) : Kind == AdventureKind.Torch ? AdventureMotion.Torch(side) : Kind == AdventureKind.Bow ? AdventureMotion.Bow(elapsed, drawing, side) : Kind == AdventureKind.Shield ? AdventureMotion.Shield(side, shieldUse.Using, shieldUse.InverseHeight) : AdventureMotion.Small(side, Mathf.Clamp01(1f - (Time.time - throwAt) / .2f));
            view.Pose(camera, model, pose, maceCharge, side, maceClock);
            if (Kind == AdventureKind.Torch) torchLight.Held(hand.GetPlayer(), pose, TorchLight.Enabled && StillHolding);
        }
        /// <summary>
        /// Syncing seenMaceStrike means a strike that happened while the charge was reset does not
        /// start a swing later.
        /// </summary>
        void ResetCharge() { if (view != null) view.HideCharge(); maceCharge = maceClock = maceRaise = 0f; seenMaceStrike = TrialFx.MaceStrikeSequence; }
        /// <summary>
        /// The visual and view are rebuilt only when the stage changes, which happens as the bow
        /// draw progresses.
        /// </summary>
        void SetVisual(int next) {
            if (stage == next) return;
            if (view != null) view.Dispose();
            if (visual != null) { visual.SetActive(false); Destroy(visual); }
            visual = AdventureAssets.Visual(model, model.gameObject.layer, Kind, next);
            view = new AdventureHeldView(visual.GetComponent<MeshFilter>(), AdventureAssets.Mesh(Kind, next));
            stage = next;
        }
        internal void Cancel() { gate.Cancel(); elapsed = 0; maceSwingAt = -10f; ResetCharge(); shieldUse.Reset(); mask.Restore(); }
        void OnDisable() { Cancel(); torchLight.Dispose(); if (model != null) model.gameObject.SetActive(false); }
        void OnDestroy() { Cancel(); torchLight.Dispose(); if (view != null) view.Dispose(); if (model != null) { model.gameObject.SetActive(false); Destroy(model.gameObject); } }
        public override void OnDrop() { Cancel(); torchLight.Dispose(); if (model != null) model.gameObject.SetActive(false); base.OnDrop(); }
        public override bool CanDrop(bool pocket = false) { return true; }
        /// <summary>
        /// Durability loss is max(1, ceil(1 + damage / maxHealth × 20)). For damage 10 and
        /// maxHealth 100, that is 1 + 2 = 3. Zero damage still costs 1. maxHealth is floored at
        /// 0.001 to avoid dividing by zero.
        /// </summary>
        internal void Blocked(float damage, ENT_Player player) {
            int next = AdventureItemState.Durability(item) - Mathf.Max(1, Mathf.CeilToInt(1f + damage / Mathf.Max(.001f, player.maxHealth) * 20f));
            AdventureItemState.SetDurability(item, next);
            MinecraftAudio.Shield(player.cam.transform.position, next <= 0);
            // Breaking cancels the hand state before the item is destroyed.
            if (next <= 0) { Cancel(); item.Destroy(true); }
        }
    }
    internal static class AdventureItemState {
        /// <summary>
        /// Durability is stored in item.data as "mineknuckle-shield=" followed by a number.
        /// </summary>
        const string key = "mineknuckle-shield=";
        /// <summary>
        /// The first entry that parses wins, and negative values become 0. With no valid entry, the
        /// default from AdventureRules is used.
        /// </summary>
        internal static int Durability(Item item) {
            if (item.data != null) foreach (var entry in item.data) {
                int value;
                if (entry != null && entry.StartsWith(key, StringComparison.Ordinal) && int.TryParse(entry.Substring(key.Length), out value)) return Math.Max(0, value);
            }
            return AdventureRules.ShieldDurability;
        }
        internal static void SetDurability(Item item, int value) {
            // Copies the list, removes every earlier durability entry, appends one entry clamped
            // to at least 0, and assigns the new list back.
            var data = item.data == null ? new List<string>() : new List<string>(item.data);
            data.RemoveAll(s => s != null && s.StartsWith(key, StringComparison.Ordinal));
            data.Add(key + Math.Max(0, value).ToString()); item.data = data;
        }
    }
}
