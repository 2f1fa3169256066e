/*
 * Registers the mod's keyboard shortcuts in a BepInEx config file, answers key queries from
 * gameplay code and draws an in-game panel for rebinding them. Each binding keeps a default key
 * and a ConfigEntry. Developer-only actions get an internal-visibility config description and
 * resolve to None unless DeveloperAccess is enabled. The constructor publishes the instance as
 * Current and hooks HotbarControls and DeveloperAccess.Changed, and Dispose removes those hooks.
 * Draw runs on every GUI event: CaptureEvent takes the next key press for the binding being
 * captured, and a conflict, including a numpad alias of a default digit, blocks the new key and is
 * reported in the panel.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    internal sealed class ModKeybinds : System.IDisposable
    {
        /// <summary>
        /// Ru and En are the two label languages. Developer marks an action that works only with
        /// developer access.
        /// </summary>
        sealed class Binding { internal string Id, Ru, En; internal bool Developer; internal KeyCode Default; internal BepInEx.Configuration.ConfigEntry<KeyCode> Entry; }
        internal static ModKeybinds Current { get; private set; }
        internal bool CaptureActive => capturing!=null;
        /// <summary>
        /// Input stays suppressed during capture and for the frame in which a capture ended, so the
        /// key that finished the capture is not also read as a gameplay press.
        /// </summary>
        internal bool InputSuppressed => CaptureActive || UnityEngine.Time.frameCount<=suppressedFrame;
        internal bool WheelEnabled => wheel.Value;
        readonly BepInEx.Configuration.ConfigEntry<bool> wheel;
        readonly List<Binding> bindings = new List<Binding>();
        string capturing, noticeRu = "", noticeEn = "";
        /// <summary>
        /// Both frame markers start at -1, meaning no frame has been recorded yet.
        /// </summary>
        int captureFrame = -1, suppressedFrame = -1;

        internal ModKeybinds(BepInEx.Configuration.ConfigFile config)
        {
            Bind(config, "give", "GiveKit", KeyCode.F8, "Вернуть снаряжение", "Restore equipment");
            Bind(config, "refill", "RefillResources", KeyCode.F9, "Пополнить ресурсы", "Refill resources");
            Bind(config, "loadout", "LoadoutMenu", KeyCode.F7, "Наборы / меню мода", "Kits / mod menu");
            Bind(config, "lucky", "LuckyMenu", KeyCode.Insert, "Тесты Lucky Block", "Lucky Block tests");
            Bind(config, "luckyPrevious", "LuckyPrevious", KeyCode.PageUp, "Предыдущее событие", "Previous event");
            Bind(config, "luckyNext", "LuckyNext", KeyCode.PageDown, "Следующее событие", "Next event");
            Bind(config, "recordings", "ExportAnnouncements", KeyCode.F10, "Экспорт записей WK", "Export WK recordings");
            Bind(config, "chest", "OpenChest", KeyCode.E, "Открыть сундук", "Open chest");
            Bind(config, "swap", "SwapHands", KeyCode.F, "Поменять руки", "Swap hands");
            Bind(config, "empty", "EmptyHands", KeyCode.Alpha0, "Пустые руки", "Empty hands");
            // Slot keys default to Alpha1 through Alpha9, because those KeyCode values are
            // consecutive.
            for (int i = 1; i <= 9; i++) Bind(config, "slot" + i, "HotbarSlot" + i, KeyCode.Alpha1 + i - 1, "Слот " + i, "Slot " + i);
            wheel = config.Bind("Controls", "HotbarMouseWheel", true, "Use the mouse wheel for the hotbar. / Листать хотбар колесом мыши.");
            // A later instance replaces Current and the hotbar hooks.
            Current = this;
            HotbarControls.KeyLookup = Get;
            HotbarControls.WheelAllowed = () => wheel.Value;
            DeveloperAccess.Changed += AccessChanged;
        }

        void Bind(BepInEx.Configuration.ConfigFile file, string id, string configKey, KeyCode key, string ru, string en)
        {
            bool d = IsDeveloperAction(id);
            bindings.Add(new Binding { Id=id, Ru=ru, En=en, Default=key, Developer=d,
                Entry=d ? file.Bind("Controls", configKey, key, new BepInEx.Configuration.ConfigDescription("Reserved internal binding.", null, new InternalConfigVisibility())) :
                    file.Bind("Controls", configKey, key, en + " / " + ru + ". None disables this shortcut. / None отключает клавишу.") });
        }

        Binding Find(string id)
        {
            foreach (Binding binding in bindings) if (binding.Id == id) return binding;
            return null;
        }

        internal BepInEx.Configuration.ConfigEntry<KeyCode> GetEntry(string id) => Find(id)?.Entry;
        /// <summary>
        /// A developer binding also returns None while its key matches a non-developer binding, so
        /// a clashing hidden key fires nothing.
        /// </summary>
        internal KeyCode Get(string id) { var b=Find(id); if(b==null||b.Developer&&!DeveloperAccess.Enabled)return KeyCode.None; if(b.Developer&&Conflict(b.Entry.Value,b.Id,false)!=null)return KeyCode.None; return b.Entry.Value; }
        internal static bool IsDeveloperAction(string id) { return id=="give" || id=="refill" || id=="loadout" || id=="lucky" || id=="luckyPrevious" || id=="luckyNext" || id=="recordings"; }
        internal bool Visible(string id, bool includeDeveloper = false) { var b=Find(id); return b!=null && (!b.Developer||includeDeveloper&&DeveloperAccess.Enabled); }
        internal bool Down(string id) { KeyCode key=Get(id); return !InputSuppressed && key!=KeyCode.None && Input.GetKeyDown(key); }
        /// <summary>
        /// With no Current instance, these fall back to the caller's default key, but developer
        /// actions still require access.
        /// </summary>
        internal static bool DownOrDefault(string id, KeyCode fallback) { if(IsDeveloperAction(id)&&!DeveloperAccess.Enabled) return false; return Current!=null ? Current.Down(id) : fallback!=KeyCode.None && Input.GetKeyDown(fallback); }
        internal static KeyCode GetOrDefault(string id, KeyCode fallback) { if(IsDeveloperAction(id)&&!DeveloperAccess.Enabled) return KeyCode.None; return Current!=null ? Current.Get(id) : fallback; }
        void AccessChanged(){CancelCapture();noticeRu=noticeEn="";}
        /// <summary>
        /// This frame is marked suppressed only if a capture was actually running.
        /// </summary>
        internal void CancelCapture() { if (capturing!=null) suppressedFrame=UnityEngine.Time.frameCount; capturing=null; }
        internal void ResetDefaults(bool includeDeveloper = false)
        {
            CancelCapture();
            foreach (Binding binding in bindings) if(Visible(binding.Id,includeDeveloper)) binding.Entry.Value = binding.Default;
            wheel.Value = true;
            noticeRu = "Клавиши сброшены."; noticeEn = "Bindings reset.";
        }

        static string T(string ru, string en) { return ModText.Russian ? ru : en; }
        static string Label(Binding b) { return T(b.Ru, b.En); }
        static string KeyLabel(KeyCode key) { int i=(int)key; return key==KeyCode.None?T("Нет","None"):i>=48&&i<=57?(i-48).ToString():key.ToString(); }
        /// <summary>
        /// A slot or empty binding still on its default also answers to its numpad twin, for
        /// example slot3 to Keypad3 and empty to Keypad0. Once it is rebound, the alias is dropped.
        /// </summary>
        static KeyCode Alias(Binding b) { return b.Entry.Value!=b.Default?KeyCode.None:b.Id=="empty"?KeyCode.Keypad0:b.Id.StartsWith("slot", System.StringComparison.Ordinal)?KeyCode.Keypad1+int.Parse(b.Id.Substring(4))-1:KeyCode.None; }
        Binding Conflict(KeyCode key, string except, bool includeDeveloper)
        {
            if (key==KeyCode.None) return null;
            // Matches either the other binding's key or its numpad alias, and returns the first
            // match in registration order.
            foreach(Binding other in bindings) if(other.Id!=except&&Visible(other.Id,includeDeveloper)&&(other.Entry.Value==key||Alias(other)==key)) return other;
            return null;
        }

        string Conflicts(bool includeDeveloper)
        {
            foreach(Binding binding in bindings) if(Visible(binding.Id,includeDeveloper))
            {
                Binding other=Conflict(binding.Entry.Value,binding.Id,includeDeveloper);
                // Only the first clash found is reported, in the form "label / label: key".
                if(other!=null) return Label(binding)+" / "+Label(other)+": "+KeyLabel(binding.Entry.Value);
            }
            return "";
        }

        void CaptureEvent(bool includeDeveloper)
        {
            // Capture is abandoned if the captured binding stops being visible, for example when
            // developer access turns off.
            if(capturing!=null && !Visible(capturing,includeDeveloper)) CancelCapture();
            Event e = UnityEngine.Event.current;
            // Key events from the frame in which the capture button was clicked are skipped.
            if (!CaptureActive || e == null || UnityEngine.Time.frameCount <= captureFrame || e.type != EventType.KeyDown) return;
            KeyCode value=e.keyCode;
            if (value == KeyCode.None) return;
            // The event is consumed and gameplay input is suppressed before Escape and Delete are
            // handled, so none of these keys reach the game.
            e.Use(); suppressedFrame = UnityEngine.Time.frameCount;
            if (value == KeyCode.Escape) { CancelCapture(); return; }
            // Delete or Backspace clears the binding to None, which never conflicts.
            if (value == KeyCode.Delete || value == KeyCode.Backspace) value = KeyCode.None;
            Binding conflict=Conflict(value,capturing,includeDeveloper);
            // On a conflict, capture stays open so the user can press a different key.
            if (conflict!=null) {noticeRu = "Клавиша уже занята: " + conflict.Ru + ". Выбери другую."; noticeEn = "Already assigned: " + conflict.En + ". Choose another key."; return;}
            Find(capturing).Entry.Value = value; noticeRu = "Назначение сохранено."; noticeEn = "Binding saved."; capturing = null;
        }

        internal void Draw(Rect area, bool includeDeveloper = false)
        {
            CaptureEvent(includeDeveloper);
            List<Binding> visible = new List<Binding>();
            foreach(Binding binding in bindings) if(Visible(binding.Id,includeDeveloper)) visible.Add(binding);
            // Bindings fill two columns, the left one first. Row height is at most 26 and shrinks
            // to fit the height left after 104 units are set aside. With 19 visible bindings, rows
            // is 10: items 0 to 9 go on the left and 10 to 18 on the right.
            int rows=(visible.Count+1)/2; float width=(area.width-18)/2, rowHeight=UnityEngine.Mathf.Min(26f,(area.height-104)/rows);
            for(int i=0;i<visible.Count;i++){
                Binding binding=visible[i]; int column=i>=rows?1:0, row=i<rows?i:i-rows;
                float x=area.x+column*(width+18), y=area.y+25+row*rowHeight; bool conflict=Conflict(binding.Entry.Value,binding.Id,includeDeveloper)!=null;
                MinecraftUi.Text(new Rect(x,y,width-88,20),Label(binding),1f,false,conflict?new Color(1,.65f,.4f):Color.white);
                bool selected=capturing==binding.Id;
                string keyLabel = selected ? T("Нажми...", "Press...") : KeyLabel(binding.Entry.Value);
                Rect keyArea=new Rect(x+width-84,y,84,20);
                // Clicking a key button starts capture, records the frame and clears the last
                // notice.
                if(MinecraftUi.Button(keyArea,keyLabel,selected,false)){capturing=binding.Id;captureFrame=UnityEngine.Time.frameCount;noticeRu=noticeEn="";}
            }
            float buttonTop=area.y+area.height-69;
            if(MinecraftUi.Button(new Rect(area.x,buttonTop,width,20),T("Колесо мыши: ","Mouse wheel: ")+(wheel.Value?T("Вкл","On"):T("Выкл","Off")),false,false)){wheel.Value=!wheel.Value;}
            if(MinecraftUi.Button(new Rect(area.x+width+18,buttonTop,width,20),T("Сбросить клавиши","Reset bindings"),false,false)){ResetDefaults(includeDeveloper);}
            MinecraftUi.Text(new Rect(area.x,buttonTop+25,area.width,12),CaptureActive?T("Нажми клавишу. Esc — отмена; Delete — убрать назначение.","Press a key. Esc cancels; Delete removes the binding."):T("Нажми назначение для изменения. Цифры по умолчанию также работают на NumPad.","Click a binding to change it. Default digits also work on the numpad."),1f,true);
            string conflicts = Conflicts(includeDeveloper);
            // A live conflict takes priority over the last notice, and an empty notice falls back
            // to a hint about WK settings.
            string notice = conflicts.Length > 0 ? T("Конфликт: ", "Conflict: ") + conflicts : T(noticeRu, noticeEn);
            if (notice.Length == 0) notice = T("Клавиши захвата и использования предметов — в настройках WK.", "Grab and item-use bindings are in WK settings.");
            MinecraftUi.Text(new Rect(area.x, buttonTop + 43, area.width, 14), notice, 1f, true, conflicts.Length>0 ? new Color(1,.65f,.4f) : new Color(.75f,.75f,.75f));
        }

        public void Dispose()
        {
            DeveloperAccess.Changed -= AccessChanged;
            CancelCapture();
            // Only the instance that is still Current clears the shared hooks, so disposing a
            // replaced instance leaves the newer one working.
            if (Current != this) return;
            Current = null;
            HotbarControls.KeyLookup = null;
            HotbarControls.WheelAllowed = null;
        }
    }
}
