namespace Ixnenex.Plugin.Modules
{
    using System;
    using System.Collections.Generic;
    using GameReaderCommon;
    using SimHub.Plugins;
    using static SimHub.Logging;

    // Slot manager: 3 slot yang masing-masing isinya bisa di-cycle. Index slot
    // di-expose lewat delegate property (Modules.SlotN.Index) biar layer tinggal baca.

    // Controller-agnostik: keypad (dash action) DAN controller button (plugin action)
    // dua-duanya jalan; aksi cuma naikin indeks di settings.
    public class ModuleSlotsModule : IPluginModule
    {
        // Jumlah total modul yang tersedia di slot. Sinkron sama ModuleNames.
        public const int AvailableModules = 23;
        public static readonly string[] ModuleNames = { "Times", "Tyres", "Fuel", "Track Map", "Relative", "Radar", "Weather", "Sector Times", "Standings", "Lap History", "Distance", "Brake Temps", "Engine", "Fuel Time", "Refuel", "Damage", "Energy", "Telemetry", "Tyre History", "Tyres Average", "Rating", "Duel Track", "Duel Class" };
        public static readonly string[] RallyModuleNames = { "Distance", "Track Map", "Brake Temps", "Engine" };

        private IxnenexPlugin plugin;
        private PluginManager pm;
        private PluginManager.EventTriggeredDelegate dashActionHandler;
        private readonly bool[] quickHeld = new bool[3];
        private string lastGame;

        public void Init(IxnenexPlugin plugin, PluginManager pluginManager)
        {
            this.plugin = plugin;
            var s = plugin.Settings;
            pm = pluginManager;

            // Dash action (keypad/dash) langsung nyetir slot lewat OnDashEvent.
            dashActionHandler = OnDashEvent;
            pluginManager.EventTriggered += dashActionHandler;

            // Jaga index valid & panjang array sesuai jumlah modul
            // (config lama bisa punya array lebih pendek atau null).
            s.Slot1Index = Clamp(s.Slot1Index);
            s.Slot2Index = Clamp(s.Slot2Index);
            s.Slot3Index = Clamp(s.Slot3Index);
            s.ModuleActive = Resize(s.ModuleActive);
            if (s.GameModuleActive == null) s.GameModuleActive = new Dictionary<string, bool[]> { };
            // Iterate over a copy of the keys, because assigning into the dictionary while
            // enumerating its Keys throws.
            foreach (var k in new List<string>(s.GameModuleActive.Keys))
                s.GameModuleActive[k] = Resize(s.GameModuleActive[k]);
            // Per-slot filter: pecah per-slot dulu. Kosong (config lama) = copy
            // per-modul lama ke ketiga slot.
            s.SlotModuleActive = ResizeSlots(s.SlotModuleActive, s.ModuleActive);
            if (s.GameSlotModuleActive == null) s.GameSlotModuleActive = new Dictionary<string, bool[][]> { };
            // Games that already have a per-slot entry keep it. Only games without one are seeded
            // from their old per-module array.
            foreach (var kv in s.GameModuleActive) // per-modul lama jadi seed per-slot per-game
                if (!s.GameSlotModuleActive.ContainsKey(kv.Key))
                    s.GameSlotModuleActive[kv.Key] = ResizeSlots(null, kv.Value);
            // Entries of the wrong length are rebuilt, using global slot 1 as the seed.
            foreach (var k in new List<string>(s.GameSlotModuleActive.Keys))
                s.GameSlotModuleActive[k] = ResizeSlots(s.GameSlotModuleActive[k], s.SlotModuleActive[0]);

            if (s.GameQuickView == null)
                s.GameQuickView = new Dictionary<string, int[]> { };

            plugin.AttachDelegate("Modules.Slot1.Index", () => Effective(1));
            plugin.AttachDelegate("Modules.Slot2.Index", () => Effective(2));
            plugin.AttachDelegate("Modules.Slot3.Index", () => Effective(3));
            plugin.AttachDelegate("Modules.Count", () => AvailableModules);

            // Mode rally: daftar modul sendiri (4) dengan dua slot.
            s.RallySlot1Index = ClampRally(s.RallySlot1Index);
            s.RallySlot2Index = ClampRally(s.RallySlot2Index);
            plugin.AttachDelegate("Modules.RallySlot1.Index", () => plugin.Settings.RallySlot1Index);
            plugin.AttachDelegate("Modules.RallySlot2.Index", () => plugin.Settings.RallySlot2Index);

            plugin.AddAction("NextRallyModuleSlot1", (a, b) => StepRally(1, +1));
            plugin.AddAction("PrevRallyModuleSlot1", (a, b) => StepRally(1, -1));
            plugin.AddAction("NextRallyModuleSlot2", (a, b) => StepRally(2, +1));
            plugin.AddAction("PrevRallyModuleSlot2", (a, b) => StepRally(2, -1));

            // Slot 3 juga nge-cycle mode ban bareng modulnya.
            plugin.AddAction("NextModuleSlot1", (a, b) => Step(1, +1));
            plugin.AddAction("PrevModuleSlot1", (a, b) => Step(1, -1));
            plugin.AddAction("NextModuleSlot2", (a, b) => Step(2, +1));
            plugin.AddAction("PrevModuleSlot2", (a, b) => Step(2, -1));
            // Tyre mode is stepped before the slot and changes even when Step finds no active
            // module.
            plugin.AddAction("NextModuleSlot3", (a, b) => { StepTyreMode(+1); Step(3, +1); });
            plugin.AddAction("PrevModuleSlot3", (a, b) => { StepTyreMode(-1); Step(3, -1); });

            // 3 slot, 3 shortcut hold-to-preview: hold -> slot nampilin modul
            // Quick View-nya; lepas -> balik ke index normal (lihat Effective).
            plugin.AddInputMapping("QuickViewSlot1", (a, b) => quickHeld[0] = true, (a, b) => quickHeld[0] = false);
            plugin.AddInputMapping("QuickViewSlot2", (a, b) => quickHeld[1] = true, (a, b) => quickHeld[1] = false);
            plugin.AddInputMapping("QuickViewSlot3", (a, b) => quickHeld[2] = true, (a, b) => quickHeld[2] = false);
        }

        public void DataUpdate(ref GameData data)
        {
            // Pas game ganti, terapkan default slot per-game (kalo ada).
            var s = plugin.Settings;
            var name = data.GameName;
            if (string.IsNullOrEmpty(name) || name == lastGame) return;
            // lastGame is recorded before the checks below, so defaults are tried only once per
            // change of game. Returning to the same game without another game in between does not
            // reapply them. An empty name leaves lastGame as it was.
            lastGame = name;
            // Mode `Use last known layout`: pilihan manual user jadi patokan,
            // Game Defaults diabaikan.
            if (s.UseLastKnownModuleState || s.GameSlotDefaults == null) return;
            // A defaults array shorter than 3 is ignored, and entries past the third are unused.
            // Out-of-range values clamp to 0.
            if (s.GameSlotDefaults.TryGetValue(name, out int[] d) && d != null && d.Length >= 3)
            {
                s.Slot1Index = Clamp(d[0]);
                s.Slot2Index = Clamp(d[1]);
                s.Slot3Index = Clamp(d[2]);
                plugin.SaveSettings();
                IxnenexPlugin.RaiseSettingsExternallyChanged();
                Current.Info("IXNENEX ModuleSlots: applied defaults for " + name
                    + " (" + d[0] + "/" + d[1] + "/" + d[2] + ")");
            }
        }

        public void End()
        {
            // Unsubscribe the same delegate instance that Init added. Nulling it makes a second
            // End a no-op.
            if (pm != null && dashActionHandler != null)
            {
                pm.EventTriggered -= dashActionHandler;
                dashActionHandler = null;
            }
        }

        // Event dash action: ActionA/B/C maju satu modul di slot 1/2/3.
        // Event lain diabaikan.
        private void OnDashEvent(PluginManager source, string eventname)
        {
            if (eventname == "GraphicalDashPlugin.ActionA") Step(1, +1);
            else if (eventname == "GraphicalDashPlugin.ActionB") Step(2, +1);
            else if (eventname == "GraphicalDashPlugin.ActionC") Step(3, +1);
            else return;
            // Only the three handled events reach the log.
            Current.Info("IXNENEX ModuleSlots: dash action " + eventname);
        }

        // Modul yang lagi render di slot: modul quick-view kalo tombol quick-view
        // slot itu lagi ditahan, selain itu indeks slot biasa. Isi quick-view-nya
        // per-game, fallback ke setelan global.
        private int Effective(int slot)
        {
            var s = plugin.Settings;
            int q = QuickViewFor(s, plugin.CurrentGameName, slot);
            // A quick-view value outside 0..22, such as -1, means none is set, so holding the
            // button shows the normal index.
            if (quickHeld[slot - 1] && q >= 0 && q < AvailableModules) return q;
            return slot == 1 ? s.Slot1Index : (slot == 2 ? s.Slot2Index : s.Slot3Index);
        }

        internal static int QuickViewFor(IxnenexSettings s, string game, int slot)
        {
            // A per-game array shorter than 3 is skipped in favour of the global values. The value
            // is not range-checked here; callers check it.
            if (!string.IsNullOrEmpty(game) &&
                s.GameQuickView != null &&
                s.GameQuickView.TryGetValue(game, out int[] qv) && qv != null && qv.Length >= 3)
                return qv[slot - 1];
            return slot == 1 ? s.QuickViewModule1 : (slot == 2 ? s.QuickViewModule2 : s.QuickViewModule3);
        }

        // Cycle slot index ke modul aktif berikutnya searah dir; kalo gak ada
        // modul yang aktif, index gak berubah.
        public void Step(int slot, int dir)
        {
            var s = plugin.Settings;
            bool[] active = ActiveFor(s, plugin.CurrentGameName, slot);
            int cur = slot == 1 ? s.Slot1Index : (slot == 2 ? s.Slot2Index : s.Slot3Index);
            int next = cur;
            // This loop tries at most 23 candidates. If nothing is active, it ends back on cur,
            // and the check below leaves the index unchanged. If only cur is active, it lands on
            // cur again and still saves.
            for (int i = 0; i < AvailableModules; i++)
            {
                next = Wrap(next + dir);
                if (active[next]) break;
            }
            if (!active[next]) return;
            if (slot == 1) s.Slot1Index = next; else if (slot == 2) s.Slot2Index = next; else if (slot == 3) s.Slot3Index = next;
            plugin.SaveSettings();
            IxnenexPlugin.RaiseSettingsExternallyChanged();
        }

        private void StepTyreMode(int dir)
        {
            var s = plugin.Settings;
            int n = CoreModule.RoundTyreModes.Length;
            // For example, with 3 modes, 0 stepped by -1 gives (-1 % 3 + 3) % 3 = 2.
            s.MxlTyreMode = ((s.MxlTyreMode + dir) % n + n) % n;
            plugin.SaveSettings();
        }

        // Mode rally gak pake filter modul aktif; urutan = RallyModuleNames.
        private void StepRally(int slot, int dir)
        {
            var s = plugin.Settings;
            int n = RallyModuleNames.Length;
            int cur = slot == 1 ? s.RallySlot1Index : s.RallySlot2Index;
            // With 4 rally modules, index 0 stepped by -1 becomes 3.
            int next = ((cur + dir) % n + n) % n;
            if (slot == 1) s.RallySlot1Index = next;
            else s.RallySlot2Index = next;
            plugin.SaveSettings();
        }

        // Filter per-slot: per-game per-slot, jatuh ke global per-slot,
        // terakhir per-modul global (config lama).
        internal static bool[] ActiveFor(IxnenexSettings s, string game, int slot)
        {
            int i = slot - 1;
            if (!string.IsNullOrEmpty(game) && s.GameSlotModuleActive != null &&
                s.GameSlotModuleActive.TryGetValue(game, out bool[][] row) && Valid(row, i))
                return row[i];
            // The final fallback to ModuleActive relies on Init having resized it to 23 entries,
            // because Step indexes the result up to 22.
            return Valid(s.SlotModuleActive, i)
                ? s.SlotModuleActive[i]
                : s.ModuleActive;
        }

        /// <summary>
        /// An exact length is required, so a stale shorter row falls through to the next level.
        /// </summary>
        private static bool Valid(bool[][] a, int i) =>
            a != null && i >= 0 && i < a.Length && a[i] != null && a[i].Length == AvailableModules;

        internal static bool[][] ResizeSlots(bool[][] src, bool[] seed)
        {
            // The seed is cloned for each slot so the three slots never share one array, and
            // toggling one slot cannot change another.
            var r = new bool[3][];
            for (int i = 0; i < 3; i++)
                r[i] = Resize(src != null && i < src.Length && src[i] != null ? src[i] : (bool[])Resize(seed).Clone());
            return r;
        }

        /// <summary>
        /// Arrays already 23 long are returned as-is, not copied. Missing or null entries default
        /// to enabled. For example, a 20-entry array keeps its 20 values and adds 3 entries set to
        /// true.
        /// </summary>
        private static bool[] Resize(bool[] src)
        {
            if (src != null && src.Length == AvailableModules) return src;
            var r = new bool[AvailableModules];
            for (int i = 0; i < AvailableModules; i++)
                r[i] = src == null || i >= src.Length || src[i];
            return r;
        }

        /// <summary>
        /// An out-of-range rally index resets to the first rally module.
        /// </summary>
        private static int ClampRally(int i) => i >= 0 && i < RallyModuleNames.Length ? i : 0;

        /// <summary>
        /// The double modulo keeps negative steps in range. For example, -1 becomes 22, and 23
        /// becomes 0.
        /// </summary>
        private static int Wrap(int i) => ((i % AvailableModules) + AvailableModules) % AvailableModules;

        // Out-of-range balik ke modul pertama (Times).
        private static int Clamp(int i) => i >= 0 && i < AvailableModules ? i : 0;
    }
}
