using System;
using System.Collections.Generic;
using GameReaderCommon;
using SimHub;
using SimHub.Plugins;

namespace Ixnenex.Plugin.Modules
{
    public class ModuleSlotsModule : IPluginModule
    {
        public static readonly string[] ModuleNames = new string[]
        {
            "Times", "Tyres", "Fuel", "Track Map", "Relative", "Radar", "Weather", "Sector Times",
            "Standings", "Lap History", "Distance", "Brake Temps", "Engine", "Fuel Time",
            "Refuel", "Damage", "Energy", "Telemetry", "Tyre History", "Tyres Average", "Rating", "Duel Track", "Duel Class"
        };
        /// <summary>
        /// Must equal ModuleNames.Length (23); indices 0..22 are used as positions in the active
        /// bool arrays.
        /// </summary>
        public const int AvailableModules = 23;

        // Rally view carries its own small module list + its own pair of
        // slots (tracked separately from the wide view's slots — both persist).
        public static readonly string[] RallyModuleNames = new string[] { "Distance", "Track Map", "Brake Temps", "Engine" };

        private IxnenexPlugin plugin;
        private PluginManager pm;
        private PluginManager.EventTriggeredDelegate dashActionHandler;
        private string lastGame;
        /// <summary>
        /// One flag per wide slot, indexed slot - 1; it is kept only in memory, so a held quick
        /// view is never persisted.
        /// </summary>
        private readonly bool[] quickHeld = new bool[3];

        public void Init(IxnenexPlugin plugin, PluginManager pluginManager)
        {
            this.plugin = plugin;
            var cfg = plugin.Settings;
            this.pm = pluginManager;

            // Keyboard input from the dash itself: the dash bridges its own
            // key events back as GraphicalDashPlugin.Action* events which we
            // step slot 1/2/3 on.
            this.dashActionHandler = OnDashEvent;
            pluginManager.EventTriggered += this.dashActionHandler;

            // Sanitise persisted values.
            cfg.Slot1Index = Clamp(cfg.Slot1Index);
            cfg.Slot2Index = Clamp(cfg.Slot2Index);
            cfg.Slot3Index = Clamp(cfg.Slot3Index);
            cfg.ModuleActive = Resize(cfg.ModuleActive);
            if (cfg.GameModuleActive == null) cfg.GameModuleActive = new Dictionary<string, bool[]>();
            // Keys are copied first because assigning through the indexer while enumerating Keys
            // would invalidate the enumerator.
            foreach (var key in new List<string>(cfg.GameModuleActive.Keys)) cfg.GameModuleActive[key] = Resize(cfg.GameModuleActive[key]);
            if (cfg.GameQuickView == null) cfg.GameQuickView = new Dictionary<string, int[]>();

            // Expose the current slot selections for the dash.
            plugin.AttachDelegate("Modules.Slot1.Index", () => Effective(1));
            plugin.AttachDelegate("Modules.Slot2.Index", () => Effective(2));
            plugin.AttachDelegate("Modules.Slot3.Index", () => Effective(3));
            plugin.AttachDelegate("Modules.Count", () => AvailableModules);

            // Rally view's own slots (0 = Distance, 1 = Track Map). Exposed
            // as their own keys, so a per-game default (which writes
            // Slot1/2/3) never moves a rally slot. Read from the live
            // setting each evaluation, not a value captured here.
            cfg.RallySlot1Index = ClampRally(cfg.RallySlot1Index);
            cfg.RallySlot2Index = ClampRally(cfg.RallySlot2Index);
            plugin.AttachDelegate("Modules.RallySlot1.Index", () => plugin.Settings.RallySlot1Index);
            plugin.AttachDelegate("Modules.RallySlot2.Index", () => plugin.Settings.RallySlot2Index);

            // Rally-view module switching — a separate pair of bindable
            // actions that cycle only the rally module list, never the wide
            // list; the cycle runs 0..RallyModuleNames.Length-1.
            plugin.AddAction("NextRallyModuleSlot1", (a, b) => StepRally(1, 1));
            plugin.AddAction("PrevRallyModuleSlot1", (a, b) => StepRally(1, -1));
            plugin.AddAction("NextRallyModuleSlot2", (a, b) => StepRally(2, 1));
            plugin.AddAction("PrevRallyModuleSlot2", (a, b) => StepRally(2, -1));

            // Wide-view actions, bindable to a key or paddle in SimHub.
            plugin.AddAction("NextModuleSlot1", (a, b) => Step(1, 1));
            plugin.AddAction("PrevModuleSlot1", (a, b) => Step(1, -1));
            plugin.AddAction("NextModuleSlot2", (a, b) => Step(2, 1));
            plugin.AddAction("PrevModuleSlot2", (a, b) => Step(2, -1));
            // Slot 3 also steps the tyre quick-pick mode, before the slot itself moves; the tyre
            // mode changes even when no module is active and Step returns early.
            plugin.AddAction("NextModuleSlot3", (a, b) => { StepTyreMode(1); Step(3, 1); });
            plugin.AddAction("PrevModuleSlot3", (a, b) => { StepTyreMode(-1); Step(3, -1); });

            // Momentary quick-view: holding shows the slot's quick-view
            // module without touching the persisted choice; releasing
            // returns to it.
            plugin.AddInputMapping("QuickViewSlot1", (a, b) => quickHeld[0] = true, (a, b) => quickHeld[0] = false);
            plugin.AddInputMapping("QuickViewSlot2", (a, b) => quickHeld[1] = true, (a, b) => quickHeld[1] = false);
            plugin.AddInputMapping("QuickViewSlot3", (a, b) => quickHeld[2] = true, (a, b) => quickHeld[2] = false);
        }

        // Per-game slot defaults: whenever the running game changes, apply
        // that game's saved default slots, unless UseLastKnownModuleState is
        // set. Saves and raises the settings-changed signal once all three
        // indices are written.
        public void DataUpdate(ref GameData data)
        {
            string game = data.GameName;
            // Runs only when the game name changes, so defaults are applied once per switch and
            // not on every update; an empty name leaves lastGame as it is.
            if (string.IsNullOrEmpty(game) || game == lastGame) return;
            lastGame = game;
            var s = plugin.Settings;
            if (s.UseLastKnownModuleState || s.GameSlotDefaults == null) return;
            // Fewer than three defaults means nothing is applied; no slot is partly overwritten.
            if (!s.GameSlotDefaults.TryGetValue(game, out int[] defaults) || defaults == null || defaults.Length < 3) return;
            // Saved defaults are clamped, so an out-of-range default falls back to module 0.
            s.Slot1Index = Clamp(defaults[0]);
            s.Slot2Index = Clamp(defaults[1]);
            s.Slot3Index = Clamp(defaults[2]);
            plugin.SaveSettings();
            IxnenexPlugin.RaiseSettingsExternallyChanged();
            Logging.Current.Info($"IXNENEX ModuleSlots: applied defaults for {game} ({defaults[0]}/{defaults[1]}/{defaults[2]})");
        }

        public void End()
        {
            if (pm != null && dashActionHandler != null)
            {
                // Unhooks the same delegate instance that was added in Init; a new lambda would
                // not match and the handler would stay attached.
                pm.EventTriggered -= dashActionHandler;
                dashActionHandler = null;
            }
        }

        // Dash action A/B/C steps slot 1/2/3 forward; other events are ignored.
        private void OnDashEvent(PluginManager source, string eventname)
        {
            if (eventname == "GraphicalDashPlugin.ActionA") Step(1, 1);
            else if (eventname == "GraphicalDashPlugin.ActionB") Step(2, 1);
            else if (eventname == "GraphicalDashPlugin.ActionC") Step(3, 1);
            else return;
            // Logged only for the three handled actions; the else return skips every other event.
            Logging.Current.Info($"IXNENEX ModuleSlots: dash action {eventname}");
        }

        // While a quick-view key is held the slot shows its quick-view
        // module (if valid); otherwise the slot's persisted module. Resolved
        // here so dash expressions just read Slot1/Slot2/Slot3.
        private int Effective(int slot)
        {
            var cfg = plugin.Settings;
            int quick = QuickViewFor(cfg, plugin.CurrentGameName, slot);
            // The quick-view value comes from a saved array and may be out of range; it is only
            // used when it lies in 0..22, otherwise the persisted slot is shown.
            if (quickHeld[slot - 1] && quick >= 0 && quick < AvailableModules) return quick;
            // Any slot other than 1 or 2 falls through to slot 3.
            return slot == 2 ? cfg.Slot2Index : (slot == 1 ? cfg.Slot1Index : cfg.Slot3Index);
        }

        // The wide view's quick-view module for this slot: the current
        // game's own entry when one exists, else the global default
        // (QuickViewModule1/2/3).
        internal static int QuickViewFor(IxnenexSettings s, string game, int slot)
        {
            if (!string.IsNullOrEmpty(game) && s.GameQuickView != null &&
                s.GameQuickView.TryGetValue(game, out int[] gq) && gq != null && gq.Length >= 3)
                return gq[slot - 1];
            return slot == 2 ? s.QuickViewModule2 : (slot == 1 ? s.QuickViewModule1 : s.QuickViewModule3);
        }

        // Advance a slot to the next/previous module that is active for the
        // current game, wrapping around the 0..22 list. If no module is
        // active the slot stays put. Persists and signals the settings change.
        public void Step(int slot, int dir)
        {
            var cfg = plugin.Settings;
            int cur = slot == 2 ? cfg.Slot2Index : (slot == 1 ? cfg.Slot1Index : cfg.Slot3Index);
            bool[] act = ActiveFor(cfg, plugin.CurrentGameName);
            int idx = cur;
            // At most AvailableModules probes, so the search visits every index once, including
            // the current one last; an all-false active set cannot loop forever.
            for (int i = 0; i < AvailableModules; i++)
            {
                idx = Wrap(idx + dir);
                if (act[idx]) break;
            }
            // If the loop ran out without a hit, idx is back at cur and act[idx] is false, so the
            // slot is left unchanged and nothing is saved.
            if (!act[idx]) return; // nothing left active to cycle to

            if (slot == 1) cfg.Slot1Index = idx;
            else if (slot == 2) cfg.Slot2Index = idx;
            else if (slot == 3) cfg.Slot3Index = idx;
            plugin.SaveSettings();
            IxnenexPlugin.RaiseSettingsExternallyChanged();
        }

        // Tyre quick-pick mode, stepped together with slot 3 and wrapping
        // over CoreModule.RoundTyreModes.
        private void StepTyreMode(int dir)
        {
            var cfg = plugin.Settings;
            int n = CoreModule.RoundTyreModes.Length;
            // Same double modulo as the slot wrap, so stepping back from mode 0 lands on the last
            // tyre mode rather than a negative index.
            cfg.MxlTyreMode = ((cfg.MxlTyreMode + dir) % n + n) % n;
            plugin.SaveSettings();
        }

        private void StepRally(int slot, int dir)
        {
            var cfg = plugin.Settings;
            int n = RallyModuleNames.Length;
            int cur = slot == 1 ? cfg.RallySlot1Index : cfg.RallySlot2Index;
            // Double modulo keeps the result in 0..n-1 when dir is -1: with n = 4, cur = 0 gives
            // ((0 - 1) % 4 + 4) % 4 = 3, where a single % would give -1.
            int idx = ((cur + dir) % n + n) % n;
            if (slot == 1) cfg.RallySlot1Index = idx; else cfg.RallySlot2Index = idx;
            plugin.SaveSettings();
        }

        // ----- per-game "Module Choices" checkboxes -----

        // The active set for a game: the game's own 23-entry bool[] from
        // the settings dictionary, or the global ModuleActive when the game
        // isn't in the dictionary, the dictionary is absent, or its entry
        // isn't exactly AvailableModules long.
        internal static bool[] ActiveFor(IxnenexSettings s, string game)
        {
            if (!string.IsNullOrEmpty(game) && s.GameModuleActive != null &&
                s.GameModuleActive.TryGetValue(game, out bool[] gp) && gp != null && gp.Length == AvailableModules)
                return gp;
            // ModuleActive was resized to 23 entries in Init, so this fallback also covers indices
            // 0..22.
            return s.ModuleActive;
        }

        // Brings a stored array to AvailableModules entries; missing entries
        // default to active.
        private static bool[] Resize(bool[] src)
        {
            if (src != null && src.Length == AvailableModules) return src;
            var o = new bool[AvailableModules];
            // Entries past the end of a shorter saved array, or every entry when none was saved,
            // default to active, so a newly added module shows up in the cycle.
            for (int i = 0; i < AvailableModules; i++) o[i] = src == null || i >= src.Length || src[i];
            return o;
        }

        /// <summary>
        /// Any rally index outside 0..3 resets to 0, which is Distance.
        /// </summary>
        private static int ClampRally(int i) { return (i >= 0 && i < RallyModuleNames.Length) ? i : 0; }
        /// <summary>
        /// C# % keeps the sign of the dividend, so Wrap(-1) is (-1 + 23) % 23 = 22 and Wrap(23) is
        /// 0.
        /// </summary>
        private static int Wrap(int i) { return ((i % AvailableModules) + AvailableModules) % AvailableModules; }
        /// <summary>
        /// Out-of-range values reset to 0 rather than being wrapped.
        /// </summary>
        private static int Clamp(int i) { return (i >= 0 && i < AvailableModules) ? i : 0; }
    }
}
