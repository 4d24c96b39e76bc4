using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ixnenex.Plugin.Modules;
using Microsoft.Win32;
using Newtonsoft.Json;
using SimHub;
using SimHub.Logging;

namespace Ixnenex.Plugin.UI
{
    public partial class SettingsControl : UserControl, INotifyPropertyChanged
    {
        // Canonical short game keys and the names the dropdown shows for them.
        // Any other key is shown verbatim.
        private static readonly string[,] KnownSims = new string[,]
        {
            { "AssettoCorsa",            "Assetto Corsa" },
            { "AssettoCorsaCompetizione","Assetto Corsa Competizione" },
            { "AssettoCorsaEVO",         "Assetto Corsa EVO" },
            { "IRacing",                 "iRacing" },
            { "LMU",                     "Le Mans Ultimate" },
            { "Automobilista2",          "Automobilista 2" },
            { "RFactor2",                "rFactor 2" },
            { "F12025",                  "F1 25 / 26" },
            { "RRRE",                    "RaceRoom Racing Experience" },
            { "ProjectMotorRacing",      "Project Motor Racing" },
            { "CodemastersDirtRally2",   "DiRT Rally 2.0" },
            { "EAWRC23",                 "EA SPORTS WRC" },
            { "WRCGenerations",          "WRC Generations" },
            { "FH5",                     "Forza Horizon 5" },
            { "FM8",                     "Forza Motorsport" },
        };

        // Number of modules the toggles, quick views and clamps work with.
        private const int ModuleCount = 23;

        private readonly IxnenexPlugin plugin;
        private const string AllOtherSims = "All Other Sims";
        private string selectedSimKey;

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<string> SimCarNames { get; } = new ObservableCollection<string> { DefaultVehicle };

        public string[] AvailableFonts { get; } = new[] { "Roboto", "Lato", "Open Sans", "Cousine", "Sui Generis" };

        public string[] DeltaSources { get; } = new[] { "SimHub (recommended)", "Game default" };

        public string[] LapReviewModes { get; } = new[] { "Only Practice & Quali", "Always" };

        public SettingsControl()
        {
            InitializeComponent();
        }

        public SettingsControl(IxnenexPlugin plugin) : this()
        {
            this.plugin = plugin;
            // Follow the running sim by default, so an open SimHub header shows the car
            // being driven. The dropdown is still there to browse other profiles.
            selectedSimKey = string.IsNullOrEmpty(plugin?.CurrentGameName) ? null : plugin.CurrentGameName;
            // This must follow the plugin assignment, since CurrentCarFor reads it. A null plugin
            // or no running game leaves both keys null.
            selectedCarKey = CurrentCarFor(selectedSimKey);
            RebuildSimCarNames();

            SimModuleToggles = BuildSimModuleToggles();

            // Whenever the car combo's selection changes, check it again once the binding has settled.
            CarCombo.SelectionChanged += (sender, e) =>
                Dispatcher.BeginInvoke((Action)HealCarComboSelection, System.Windows.Threading.DispatcherPriority.Background);

            this.DataContext = this;

            // Settings changed elsewhere: re-notify everything this view shows from them.
            Action refresh = () => Dispatcher.BeginInvoke((Action)delegate
            {
                // These names go through Changed, which also saves the settings on each call; the
                // later group only notifies.
                foreach (string prop in new[] { "SetupTile1", "SetupTile2", "SetupTile3", "SetupTile4", "SetupTile5", "Slot1Module", "Slot2Module", "Slot3Module", "MxlTyreMode", "UxlSide1", "UxlSide2" })
                    Changed(prop);
                RebuildSimCarNames();
                foreach (string prop in new[] { "SimCarTile1", "SimCarTile2", "SimCarTile3", "SimCarTile4", "SimCarTile5", "SimCarHasLayout", "SimConfigInfo" })
                    Notify(prop);
            });
            Loaded += delegate
            {
                // Removing before adding keeps repeated Loaded events from subscribing the handler
                // twice. The event is static, so Unloaded has to remove the handler, or the event
                // keeps this control reachable.
                IxnenexPlugin.SettingsExternallyChanged -= refresh;
                IxnenexPlugin.SettingsExternallyChanged += refresh;
                // The control can outlive the sim that was running when it was built, so
                // re-sync the selection with the live game and car every time it is shown.
                string live = plugin?.CurrentGameName;
                // A live game that differs from the selection wins. SimSelectionChanged resets the
                // car as well, so only the else branch re-syncs the car on its own.
                if (!string.IsNullOrEmpty(live) && live != selectedSimKey)
                {
                    selectedSimKey = live;
                    SimSelectionChanged();
                }
                else
                {
                    // A sim that isn't running gives null here, which leaves a manually chosen car
                    // alone.
                    string liveCar = CurrentCarFor(selectedSimKey);
                    if (liveCar != null && liveCar != selectedCarKey)
                    {
                        selectedCarKey = liveCar;
                        CarSelectionChanged();
                    }
                }
                // The refresh runs even when nothing changed, so values edited while the control
                // was hidden are shown.
                refresh.Invoke();
            };
            Unloaded += delegate { IxnenexPlugin.SettingsExternallyChanged -= refresh; };
        }

        private static string DisplayFor(string key)
        {
            if (string.IsNullOrEmpty(key))
                return AllOtherSims;
            for (int i = 0; i < KnownSims.GetLength(0); i++)
                if (KnownSims[i, 0] == key)
                    return KnownSims[i, 1];
            // Unknown game: show its key verbatim instead of inventing a name.
            return key;
        }

        // Reverse of DisplayFor. null ("All Other Sims") is the fallback key.
        // Unknown display strings fall back to themselves.
        private static string KeyFor(string display)
        {
            if (string.IsNullOrEmpty(display) || display == AllOtherSims)
                return null;
            for (int i = 0; i < KnownSims.GetLength(0); i++)
                if (KnownSims[i, 1] == display)
                    return KnownSims[i, 0];
            return display;
        }

        public string[] SimNames
        {
            get
            {
                var names = new List<string>();
                for (int i = 0; i < KnownSims.GetLength(0); i++)
                    names.Add(KnownSims[i, 1]);
                // Keys that are stored in settings but unknown to the canonical list
                // still need to be reachable for overrides or deletion — append them
                // verbatim so the user sees what their settings actually contain.
                var extra = new SortedSet<string>();
                void AddUnknown(IEnumerable<string> keys)
                {
                    if (keys == null) return;
                    foreach (var k in keys)
                        if (!string.IsNullOrEmpty(k) && DisplayFor(k) == k) extra.Add(k);
                }
                var s = plugin?.Settings;
                AddUnknown(s?.GameModuleActive?.Keys);
                AddUnknown(s?.GameSlotDefaults?.Keys);
                AddUnknown(s?.GameQuickView?.Keys);
                AddUnknown(s?.GameTileProfiles?.Keys);
                if (s?.CarTileMemory != null)
                    foreach (var k in s.CarTileMemory.Keys)
                    {
                        // Only the sim part before the first '|' matters. cut > 0 skips keys with
                        // no '|' and keys with an empty sim part.
                        int cut = k?.IndexOf('|') ?? -1;
                        if (cut > 0 && DisplayFor(k.Substring(0, cut)) == k.Substring(0, cut))
                            extra.Add(k.Substring(0, cut));
                    }
                var current = plugin?.CurrentGameName;
                if (!string.IsNullOrEmpty(current) && DisplayFor(current) == current) extra.Add(current);
                names.AddRange(extra);
                // "All Other Sims" always comes last, after the known names and the sorted unknown
                // keys.
                names.Add(AllOtherSims);
                return names.ToArray();
            }
        }

        public string SelectedSim
        {
            get { return DisplayFor(selectedSimKey); }
            set
            {
                string key = KeyFor(value);
                // Setting the same sim again changes nothing.
                if (key == selectedSimKey && value != null) return;
                selectedSimKey = key;
                SimSelectionChanged();
            }
        }

        private void SimSelectionChanged()
        {
            // Re-read this game's toggles (or clear the overrides when there are none).
            SimModuleToggles = BuildSimModuleToggles();
            // Switching sims drops the chosen car. It becomes the running car when this sim is
            // live, and "Default Settings" otherwise.
            selectedCarKey = CurrentCarFor(selectedSimKey);
            // The toggle list is rebuilt and the car reset before any of these notifications, so
            // the bindings read the new game's state.
            foreach (string prop in new[] { "SelectedSim", "SimModuleToggles", "SimHasOwnModules",
                "IsRealSimSelected", "SimDefaultsEnabled", "SimDefault1", "SimDefault2", "SimDefault3",
                "SimQuickEnabled", "SimQuick1", "SimQuick2", "SimQuick3",
                "SimTilesEnabled", "SimTile1", "SimTile2", "SimTile3", "SimTile4", "SimTile5", "SimConfigInfo" })
                Notify(prop);
            CarSelectionChanged();
        }

        // "All Other Sims" has no key of its own, so the per-game override toggles don't apply to it.
        public bool IsRealSimSelected => selectedSimKey != null;

        // ---- Per-game module overrides ------------------------------------------------
        public bool SimHasOwnModules => selectedSimKey != null
            && plugin?.Settings.GameModuleActive != null
            && plugin.Settings.GameModuleActive.ContainsKey(selectedSimKey);

        // One line under the dropdown so "which settings apply right now" is never a guess.
        public string SimConfigInfo
        {
            get
            {
                var s = plugin?.Settings;
                if (s == null) return "";
                string running = plugin.CurrentGameName;
                string live = string.IsNullOrEmpty(running) ? "no sim running" : DisplayFor(running);
                var parts = new List<string>();
                if (selectedSimKey == null)
                {
                    parts.Add("fallback used by every sim without its own configuration");
                }
                else
                {
                    parts.Add(SimHasOwnModules ? "modules: custom" : "modules: like 'All Other Sims'");
                    parts.Add((s.GameSlotDefaults?.ContainsKey(selectedSimKey) ?? false)
                        ? "start modules: set" : "start modules: not set");
                    parts.Add((s.GameQuickView?.ContainsKey(selectedSimKey) ?? false)
                        ? "quick view: set" : "quick view: global");
                    parts.Add((s.GameTileProfiles?.ContainsKey(selectedSimKey) ?? false)
                        ? "tile profile: set" : "tile profile: not set");
                    int cars = 0;
                    if (s.CarTileMemory != null)
                        foreach (string key in s.CarTileMemory.Keys)
                            if (key != null && key.StartsWith(selectedSimKey + "|")) cars++;
                    parts.Add($"cars stored: {cars}");
                }
                // For example, with iRacing running and selected, its own module list and two
                // stored cars, this gives "Current sim: iRacing  |  modules: custom  |  start
                // modules: not set  |  quick view: global  |  tile profile: not set  |  cars
                // stored: 2".
                return "Current sim: " + live + "  |  " + string.Join("  |  ", parts);
            }
        }

        public List<SimModuleToggle> SimModuleToggles { get; private set; }

        // Fresh entries re-read the per-game list, so callers needing fresh state
        // reassign SimModuleToggles.
        private List<SimModuleToggle> BuildSimModuleToggles()
        {
            var list = new List<SimModuleToggle>();
            for (int i = 0; i < ModuleCount; i++) list.Add(new SimModuleToggle(this, i));
            return list;
        }

        public class SimModuleToggle
        {
            private readonly SettingsControl owner;
            private readonly int index;
            public SimModuleToggle(SettingsControl owner, int index) { this.owner = owner; this.index = index; }
            /// <summary>
            /// Name and Active both index by position, so index must stay below ModuleCount and
            /// below the length of ModuleNames.
            /// </summary>
            public string Name => ModuleSlotsModule.ModuleNames[index];
            public bool Active
            {
                // Read from the effective list for the selected sim.
                get { return ModuleSlotsModule.ActiveFor(owner.plugin.Settings, owner.selectedSimKey)[index]; }
                set
                {
                    // A sim without its own list gets a copy of the effective one first.
                    var s = owner.plugin.Settings;
                    string sim = owner.selectedSimKey;
                    if (sim == null)
                    {
                        s.ModuleActive[index] = value;
                    }
                    else
                    {
                        bool[] v;
                        // An entry that is null or of the wrong length is replaced by a fresh copy
                        // rather than edited.
                        if (s.GameModuleActive.TryGetValue(sim, out v) && v != null && v.Length == ModuleCount)
                            v[index] = value;
                        else
                        {
                            // The clone means changing one entry leaves the array ActiveFor
                            // returned untouched; only the copy is stored under this game.
                            var copy = (bool[])ModuleSlotsModule.ActiveFor(s, sim).Clone();
                            copy[index] = value;
                            s.GameModuleActive[sim] = copy;
                        }
                    }
                    owner.plugin.SaveSettings();
                    owner.Notify("SimHasOwnModules");
                    owner.Notify("SimConfigInfo");
                }
            }
        }

        private void ResetSimModules_Click(object sender, RoutedEventArgs e)
        {
            // Removing a key that isn't there is a no-op, so resetting a game without its own list
            // only saves and refreshes.
            if (selectedSimKey == null || plugin.Settings.GameModuleActive == null) return;
            plugin.Settings.GameModuleActive.Remove(selectedSimKey);
            plugin.SaveSettings();
            // Rebuild, don't just notify: fresh instances read the right list.
            SimSelectionChanged();
        }

        public bool SimDefaultsEnabled
        {
            get { return selectedSimKey != null && plugin?.Settings.GameSlotDefaults?.ContainsKey(selectedSimKey) == true; }
            set
            {
                if (selectedSimKey == null) return;
                var s = plugin.Settings;
                if (s.GameSlotDefaults == null) s.GameSlotDefaults = new Dictionary<string, int[]>();
                if (value)
                {
                    // Seed from the current effective mapping, so switching this on
                    // changes nothing until an individual slot is actually edited.
                    if (!s.GameSlotDefaults.ContainsKey(selectedSimKey))
                        s.GameSlotDefaults[selectedSimKey] = new[] { s.Slot1Index, s.Slot2Index, s.Slot3Index };
                }
                else
                {
                    s.GameSlotDefaults.Remove(selectedSimKey);
                }
                plugin.SaveSettings();
                foreach (string prop in new[] { "SimDefaultsEnabled", "SimDefault1", "SimDefault2", "SimDefault3", "SimConfigInfo" })
                    Notify(prop);
            }
        }

        // Null while the game has no configuration of its own; reading then shows the
        // effective values, which is what a switch-on would start from.
        private int[] SimDefaultsEntry()
        {
            if (selectedSimKey != null && plugin?.Settings.GameSlotDefaults != null
                && plugin.Settings.GameSlotDefaults.TryGetValue(selectedSimKey, out var v)
                && v != null && v.Length >= 3)
                return v;
            return null;
        }

        private string GetSimDefault(int i)
        {
            var v = SimDefaultsEntry();
            int x = v != null ? v[i] : (i == 0 ? plugin?.Settings.Slot1Index ?? 0 : i == 1 ? plugin?.Settings.Slot2Index ?? 1 : plugin?.Settings.Slot3Index ?? 2);
            return ModuleSlotsModule.ModuleNames[Clamp(x)];
        }

        // The stored form is an index into ModuleNames; nothing is written while the
        // game has no entry of its own or the name is unknown.
        private void SetSimDefault(int i, string value, string prop)
        {
            var v = SimDefaultsEntry();
            int idx = Array.IndexOf(ModuleSlotsModule.ModuleNames, value);
            // v is the array held in GameSlotDefaults, so the write lands in the settings in
            // place.
            if (v == null || idx < 0) return;
            v[i] = idx;
            plugin.SaveSettings();
            Notify(prop);
        }

        public string SimDefault1 { get => GetSimDefault(0); set => SetSimDefault(0, value, nameof(SimDefault1)); }
        public string SimDefault2 { get => GetSimDefault(1); set => SetSimDefault(1, value, nameof(SimDefault2)); }
        public string SimDefault3 { get => GetSimDefault(2); set => SetSimDefault(2, value, nameof(SimDefault3)); }

        public bool SimQuickEnabled
        {
            get { return selectedSimKey != null && plugin?.Settings.GameQuickView?.ContainsKey(selectedSimKey) == true; }
            set
            {
                if (selectedSimKey == null) return;
                var s = plugin.Settings;
                if (s.GameQuickView == null) s.GameQuickView = new Dictionary<string, int[]>();
                if (value)
                {
                    if (!s.GameQuickView.ContainsKey(selectedSimKey))
                        s.GameQuickView[selectedSimKey] = new[] { s.QuickViewModule1, s.QuickViewModule2, s.QuickViewModule3 };
                }
                else
                {
                    s.GameQuickView.Remove(selectedSimKey);
                }
                plugin.SaveSettings();
                foreach (string prop in new[] { "SimQuickEnabled", "SimQuick1", "SimQuick2", "SimQuick3", "SimConfigInfo" })
                    Notify(prop);
            }
        }

        // Null while the game has no configuration of its own; reading then shows the
        // effective values, which is what a switch-on would start from.
        private int[] SimQuickEntry()
        {
            if (selectedSimKey != null && plugin?.Settings.GameQuickView != null
                && plugin.Settings.GameQuickView.TryGetValue(selectedSimKey, out var v)
                && v != null && v.Length >= 3)
                return v;
            return null;
        }

        // (off) is 0 here and -1 in settings — one encoding per place it's stored.
        private int GetSimQuick(int i)
        {
            var v = SimQuickEntry();
            int x = v != null ? v[i] : (i == 0 ? plugin?.Settings.QuickViewModule1 ?? -1
                                      : i == 1 ? plugin?.Settings.QuickViewModule2 ?? -1
                                      : plugin?.Settings.QuickViewModule3 ?? 5);
            // Valid stored values run from -1 (off) to ModuleCount-1, and anything else reads as
            // (off). For example, stored 4 is returned as 5, which is ModuleNames[4] in
            // QuickViewChoices.
            if (x < -1 || x >= ModuleCount) x = -1;
            return x + 1;
        }

        // Negative entries are skipped outright.
        private void SetSimQuick(int i, int value, string prop)
        {
            var v = SimQuickEntry();
            // A ComboBox with nothing selected reports -1; it is skipped so it is never stored as
            // -2. Choice 0 stores -1, which is (off).
            if (v == null || value < 0) return;
            // v is the array held in GameQuickView, so this write edits the stored settings in
            // place.
            v[i] = value - 1;
            plugin.SaveSettings();
            Notify(prop);
        }

        public int SimQuick1 { get => GetSimQuick(0); set => SetSimQuick(0, value, nameof(SimQuick1)); }
        public int SimQuick2 { get => GetSimQuick(1); set => SetSimQuick(1, value, nameof(SimQuick2)); }
        public int SimQuick3 { get => GetSimQuick(2); set => SetSimQuick(2, value, nameof(SimQuick3)); }

        public bool SimTilesEnabled
        {
            get { return selectedSimKey != null && plugin?.Settings.GameTileProfiles?.ContainsKey(selectedSimKey) == true; }
            set
            {
                if (selectedSimKey == null) return;
                var s = plugin.Settings;
                if (s.GameTileProfiles == null) s.GameTileProfiles = new Dictionary<string, int[]>();
                if (value)
                {
                    // Seeded from the current effective tiles, so switching on changes nothing visibly.
                    if (!s.GameTileProfiles.ContainsKey(selectedSimKey))
                    {
                        s.GameTileProfiles[selectedSimKey] = new[] { s.SetupTile1Index, s.SetupTile2Index, s.SetupTile3Index, s.SetupTile4Index, s.SetupTile5Index };
                        // This runs only when the profile is newly created. If this game is the
                        // one running, it rewrites the global tiles and removes every stored car
                        // layout of this game.
                        ApplySimTilesLive();
                    }
                }
                else
                {
                    s.GameTileProfiles.Remove(selectedSimKey);
                }
                plugin.SaveSettings();
                foreach (string prop in new[] { "SimTilesEnabled", "SimTile1", "SimTile2", "SimTile3", "SimTile4", "SimTile5", "SimConfigInfo" })
                    Notify(prop);
            }
        }

        // Null while the game has no profile of its own; reading then shows the effective
        // tiles, which is what a switch-on would start from.
        private int[] SimTilesEntry()
        {
            if (selectedSimKey != null && plugin?.Settings.GameTileProfiles != null
                && plugin.Settings.GameTileProfiles.TryGetValue(selectedSimKey, out var v)
                && v != null && v.Length >= 5)
                return v;
            return null;
        }

        private string GetSimTile(int i)
        {
            var v = SimTilesEntry();
            int x = v != null ? v[i] : (i == 0 ? plugin?.Settings.SetupTile1Index ?? 0 : i == 1 ? plugin?.Settings.SetupTile2Index ?? 1 : i == 2 ? plugin?.Settings.SetupTile3Index ?? 2 : i == 3 ? plugin?.Settings.SetupTile4Index ?? 3 : plugin?.Settings.SetupTile5Index ?? 4);
            return CoreModule.SetupTileNames[ClampTile(x)];
        }

        // Edits the game's own profile; nothing is written while it has none.
        private void SetSimTile(int i, string value, string prop)
        {
            var v = SimTilesEntry();
            int idx = Array.IndexOf(CoreModule.SetupTileNames, value);
            if (v == null || idx < 0) return;
            v[i] = idx;
            ApplySimTilesLive();
            plugin.SaveSettings();
            Notify(prop);
        }

        // The global tiles are the one place a running game reads its tiles from, so apply
        // the profile there too while its game is actually the one on screen.
        private void ApplySimTilesLive()
        {
            var v = SimTilesEntry();
            var s = plugin?.Settings;
            // Only the running game's profile reaches the global tiles. A null selectedSimKey
            // never gets past this check, because SimTilesEntry is then null.
            if (v == null || s == null || selectedSimKey != plugin.CurrentGameName)
                return;
            s.SetupTile1Index = ClampTile(v[0]);
            s.SetupTile2Index = ClampTile(v[1]);
            s.SetupTile3Index = ClampTile(v[2]);
            s.SetupTile4Index = ClampTile(v[3]);
            s.SetupTile5Index = ClampTile(v[4]);
            // A remembered layout for a car of this sim would win over the profile, so drop them.
            if (s.CarTileMemory != null)
            {
                var drop = new List<string>();
                foreach (string key in s.CarTileMemory.Keys)
                    if (key.StartsWith(selectedSimKey + "|")) drop.Add(key);
                foreach (string key in drop) s.CarTileMemory.Remove(key);
            }
            CoreModule.Instance?.UiTilesChanged();
            IxnenexPlugin.RaiseSettingsExternallyChanged();
        }

        public string SimTile1 { get => GetSimTile(0); set => SetSimTile(0, value, nameof(SimTile1)); }
        public string SimTile2 { get => GetSimTile(1); set => SetSimTile(1, value, nameof(SimTile2)); }
        public string SimTile3 { get => GetSimTile(2); set => SetSimTile(2, value, nameof(SimTile3)); }
        public string SimTile4 { get => GetSimTile(3); set => SetSimTile(3, value, nameof(SimTile4)); }
        public string SimTile5 { get => GetSimTile(4); set => SetSimTile(4, value, nameof(SimTile5)); }

        // When the car combo shows no selection, pick the selected car again.
        private void HealCarComboSelection()
        {
            if (CarCombo == null)
                return;
            // Nothing is done only when an item is selected and the box shows non-empty text; if
            // either is missing, the selection is reset.
            if (CarCombo.SelectedItem != null && !string.IsNullOrEmpty(CarCombo.SelectionBoxItem as string))
                return;
            Current.Info("IXNENEX CarCombo: healing empty selection box");
            // IndexOf gives -1 when the selected car is no longer in the list, and Math.Max turns
            // that into index 0, "Default Settings".
            int idx = Math.Max(0, SimCarNames.IndexOf(SelectedSimCar));
            // Going through -1 forces a real change, because assigning the index the combo already
            // holds raises nothing and leaves the empty box as it is. The new selection raises
            // SelectionChanged again, which schedules one more check; that check returns early
            // once the box shows text.
            CarCombo.SelectedIndex = -1;
            CarCombo.SelectedIndex = idx;
        }

        // The car the given sim is running right now, or null when that sim isn't running.
        private string CurrentCarFor(string simKey)
            => simKey != null && simKey == plugin?.CurrentGameName && !string.IsNullOrEmpty(plugin?.CurrentCarModel)
                ? plugin.CurrentCarModel
                : null;

        private void CarSelectionChanged()
        {
            RebuildSimCarNames();
            foreach (string prop in new[] { "SelectedSimCar", "IsCarSelected", "SimCarHasLayout",
                "SimCarTile1", "SimCarTile2", "SimCarTile3", "SimCarTile4", "SimCarTile5", "SimConfigInfo" })
                Notify(prop);
            // Check the combo's selection once the bindings have settled.
            Dispatcher.BeginInvoke((Action)HealCarComboSelection, System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        // Every car this sim has saved a layout for (CarTileMemory is keyed sim|car), plus
        // the running one whether or not it has saved yet.
        private void RebuildSimCarNames()
        {
            // Mutate the existing collection instead of replacing it.
            var names = new List<string> { DefaultVehicle };
            if (selectedSimKey != null)
            {
                var cars = new SortedSet<string>();
                var memory = plugin?.Settings.CarTileMemory;
                if (memory != null)
                    foreach (string key in memory.Keys)
                        if (key != null && key.StartsWith(selectedSimKey + "|") && key.Length > selectedSimKey.Length + 1)
                            cars.Add(key.Substring(selectedSimKey.Length + 1));
                string live = CurrentCarFor(selectedSimKey);
                // The running car is listed even before it has a stored layout, and the SortedSet
                // keeps it from appearing twice.
                if (live != null) cars.Add(live);
                names.AddRange(cars);
            }

            // Index 0 is always DefaultVehicle and is never removed. Walking backwards keeps
            // RemoveAt from shifting entries that have not been checked yet.
            for (int i = SimCarNames.Count - 1; i >= 1; i--)
                if (!names.Contains(SimCarNames[i])) SimCarNames.RemoveAt(i);
            // This works because the removal pass leaves the surviving entries in the same sorted
            // order as names, so only the gaps need inserting. For example, [Default, A, C]
            // against [Default, A, B, C] inserts B at index 2 and then finds C already at index 3.
            for (int i = 1; i < names.Count; i++)
                if (i >= SimCarNames.Count || SimCarNames[i] != names[i]) SimCarNames.Insert(i, names[i]);
        }

        // ---- Per-car override ---------------------------------------------------------
        // "Default Settings" selects null, which every helper below reads as the sim's own
        // profile.
        private string selectedCarKey;
        private const string DefaultVehicle = "Default Settings";

        // Never returns null, and ignores a null value so a transient empty selection
        // never reads as a request to change the chosen car.
        public string SelectedSimCar
        {
            get { return selectedCarKey ?? DefaultVehicle; }
            set
            {
                if (value == null) return;
                string key = value == DefaultVehicle ? null : value;
                if (key == selectedCarKey) return;
                selectedCarKey = key;
                CarSelectionChanged();
            }
        }

        public bool IsCarSelected => selectedCarKey != null;
        public bool SimCarHasLayout => CarTilesEntry() != null;

        private string SelectedCarMemoryKey()
            => selectedSimKey != null && selectedCarKey != null ? selectedSimKey + "|" + selectedCarKey : null;

        // Null while the selected car has no layout of its own; reading then shows the
        // sim's game profile, which is what choosing this car would start from.
        private int[] CarTilesEntry()
        {
            string key = SelectedCarMemoryKey();
            if (key != null && plugin?.Settings.CarTileMemory != null
                && plugin.Settings.CarTileMemory.TryGetValue(key, out var v)
                && v != null && v.Length >= 5)
                return v;
            return null;
        }

        private string GetCarTile(int i)
        {
            // A car without its own layout shows the game profile, and a game without one shows
            // the global tiles, in that order.
            var v = CarTilesEntry() ?? SimTilesEntry();
            int x = v != null ? v[i] : (i == 0 ? plugin?.Settings.SetupTile1Index ?? 0 : i == 1 ? plugin?.Settings.SetupTile2Index ?? 1 : i == 2 ? plugin?.Settings.SetupTile3Index ?? 2 : i == 3 ? plugin?.Settings.SetupTile4Index ?? 3 : plugin?.Settings.SetupTile5Index ?? 4);
            return CoreModule.SetupTileNames[ClampTile(x)];
        }

        // Editing a car that has no layout yet clones the sim's tiles first, so changing one
        // slot never silently rearranges the rest.
        private void SetCarTile(int i, string value, string prop)
        {
            int idx = Array.IndexOf(CoreModule.SetupTileNames, value);
            string key = SelectedCarMemoryKey();
            if (idx < 0 || key == null) return;
            var s = plugin.Settings;
            if (s.CarTileMemory == null) s.CarTileMemory = new Dictionary<string, int[]>();
            if (!s.CarTileMemory.TryGetValue(key, out var v) || v == null || v.Length < 5)
            {
                // The seed is read while the car still has no entry, so GetCarTile falls through
                // to the game profile, or to the global tiles when there is none. Each name is
                // mapped back to its index, and the array is stored only after all five are read.
                v = new[] { ClampTile(Array.IndexOf(CoreModule.SetupTileNames, GetCarTile(0))),
                            ClampTile(Array.IndexOf(CoreModule.SetupTileNames, GetCarTile(1))),
                            ClampTile(Array.IndexOf(CoreModule.SetupTileNames, GetCarTile(2))),
                            ClampTile(Array.IndexOf(CoreModule.SetupTileNames, GetCarTile(3))),
                            ClampTile(Array.IndexOf(CoreModule.SetupTileNames, GetCarTile(4))) };
                s.CarTileMemory[key] = v;
            }
            v[i] = idx;
            ApplyCarTilesLive();
            plugin.SaveSettings();
            Notify(prop);
            Notify("SimCarHasLayout");
            Notify("SimConfigInfo");
        }

        // Edits only reach the overlay when the selected car is the one running;
        // editing another car leaves the current layout alone.
        private void ApplyCarTilesLive()
        {
            var v = CarTilesEntry();
            // CurrentCarFor is null unless the selected sim is running, so edits for a sim that
            // isn't running never touch the global tiles.
            if (v == null || selectedCarKey != CurrentCarFor(selectedSimKey))
                return;
            var s = plugin.Settings;
            s.SetupTile1Index = ClampTile(v[0]);
            s.SetupTile2Index = ClampTile(v[1]);
            s.SetupTile3Index = ClampTile(v[2]);
            s.SetupTile4Index = ClampTile(v[3]);
            s.SetupTile5Index = ClampTile(v[4]);
            CoreModule.Instance?.UiTilesChanged();
            IxnenexPlugin.RaiseSettingsExternallyChanged();
        }

        public string SimCarTile1 { get => GetCarTile(0); set => SetCarTile(0, value, nameof(SimCarTile1)); }
        public string SimCarTile2 { get => GetCarTile(1); set => SetCarTile(1, value, nameof(SimCarTile2)); }
        public string SimCarTile3 { get => GetCarTile(2); set => SetCarTile(2, value, nameof(SimCarTile3)); }
        public string SimCarTile4 { get => GetCarTile(3); set => SetCarTile(3, value, nameof(SimCarTile4)); }
        public string SimCarTile5 { get => GetCarTile(4); set => SetCarTile(4, value, nameof(SimCarTile5)); }

        private void DeleteCarLayout_Click(object sender, RoutedEventArgs e)
        {
            string key = SelectedCarMemoryKey();
            if (key == null || plugin.Settings.CarTileMemory == null) return;
            plugin.Settings.CarTileMemory.Remove(key);
            plugin.SaveSettings();
            // The running car stays selected; any other car steps back to "Default Settings".
            if (selectedCarKey != CurrentCarFor(selectedSimKey))
                selectedCarKey = null;
            CarSelectionChanged();
        }

        // Quick view choices: (off) at 0, then every module shifted by one.
        public string[] QuickViewChoices
        {
            get
            {
                // There are ModuleCount + 1 entries: (off), then every module.
                var choices = new string[ModuleCount + 1];
                choices[0] = "(off)";
                for (int i = 0; i < ModuleCount; i++)
                    choices[i + 1] = ModuleSlotsModule.ModuleNames[i];
                return choices;
            }
        }

        public int QuickView1
        {
            get { return (plugin?.Settings.QuickViewModule1 ?? -1) + 1; }
            // This uses the same shift as QuickViewChoices: choice 0 stores -1 for (off), and
            // choice 3 stores module index 2. The -1 of an empty selection is ignored.
            set { if (value >= 0) { plugin.Settings.QuickViewModule1 = value - 1; Changed(nameof(QuickView1)); } }
        }

        public int QuickView2
        {
            get { return (plugin?.Settings.QuickViewModule2 ?? -1) + 1; }
            set { if (value >= 0) { plugin.Settings.QuickViewModule2 = value - 1; Changed(nameof(QuickView2)); } }
        }

        public int QuickView3
        {
            get { return (plugin?.Settings.QuickViewModule3 ?? 5) + 1; }
            set { if (value >= 0) { plugin.Settings.QuickViewModule3 = value - 1; Changed(nameof(QuickView3)); } }
        }

        private void ExportSettings_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Title = "Export IXNENEX settings",
                Filter = "IXNENEX settings (*.json)|*.json",
                FileName = "ixnenex-settings.json"
            };
            if (dlg.ShowDialog() == true)
                File.WriteAllText(dlg.FileName, JsonConvert.SerializeObject(plugin.Settings, Formatting.Indented));
        }

        private void ImportSettings_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Import IXNENEX settings",
                Filter = "IXNENEX settings (*.json)|*.json"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                var imported = JsonConvert.DeserializeObject<IxnenexSettings>(File.ReadAllText(dlg.FileName));
                // If reading or parsing throws, ReplaceSettings is never reached and the current
                // settings stay as they are. The message shows the exception text.
                plugin.ReplaceSettings(imported);
                RefreshAll();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Import failed: " + ex.Message, "IXNENEX Plugin");
            }
        }

        private void ResetSettings_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Reset all IXNENEX settings to defaults?", "IXNENEX Plugin",
                    MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            plugin.ReplaceSettings(new IxnenexSettings());
            RefreshAll();
        }

        // Rebuild the toggle list from the (possibly replaced) settings object, then refresh
        // every bound property.
        private void RefreshAll()
        {
            SimModuleToggles = BuildSimModuleToggles();
            // An empty property name makes WPF re-read every binding on this object, including the
            // freshly built SimModuleToggles list.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        // Shown on the About tab: the installed build and the property contract version.
        public string VersionText => "IXNENEX Plugin 0.46.2";
        public string ContractText => $"Property contract version {1} (prefix IxnenexPlugin.*)";

        // Font used for the driver identity; an empty value falls back to Roboto.
        public string DriverFont
        {
            get { return plugin?.Settings.DriverFont ?? "Roboto"; }
            set
            {
                // The getter falls back only on null. Blank and whitespace values are replaced
                // here, so this setter never stores a blank name.
                plugin.Settings.DriverFont = string.IsNullOrWhiteSpace(value) ? "Roboto" : value;
                Changed(nameof(DriverFont));
                Notify(nameof(DashFontFamily));
            }
        }

        // Preview family loaded from the DashFonts folder next to the assembly.
        // file:/// plus the backslash replace because the assembly path uses Windows
        // separators and the URI requires forward slashes.
        public FontFamily DashFontFamily
        {
            get
            {
                try
                {
                    string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // "./#" plus the name selects that family among the font files in the folder.
                    // Any exception while building the path or the family falls back to Segoe UI.
                    return new FontFamily(new Uri("file:///" + dir.Replace('\\', '/') + "/DashFonts/"), "./#" + DriverFont);
                }
                catch { return new FontFamily("Segoe UI"); }
            }
        }

        public bool IdleShowDriver
        {
            get { return plugin?.Settings.IdleShowDriver ?? true; }
            set { plugin.Settings.IdleShowDriver = value; Changed(nameof(IdleShowDriver)); }
        }

        // Driver identity. Empty by default.
        public string DriverNumber
        {
            get { return plugin?.Settings.DriverNumber ?? ""; }
            set { plugin.Settings.DriverNumber = value; Changed(nameof(DriverNumber)); }
        }

        public string DriverName
        {
            get { return plugin?.Settings.DriverName ?? ""; }
            set { plugin.Settings.DriverName = value; Changed(nameof(DriverName)); }
        }

        public string NumberColor => plugin?.Settings.NumberColor ?? "#FFA71A";
        public string NameColor => plugin?.Settings.NameColor ?? "#FFFFFF";

        public string AccentColor => plugin?.Settings.AccentColor ?? "#FFA71A";

        public bool IdleShowBackground
        {
            get { return plugin?.Settings.IdleShowBackground ?? false; }
            set { plugin.Settings.IdleShowBackground = value; Changed(nameof(IdleShowBackground)); }
        }

        public string IdleBackgroundPath
        {
            get { return plugin?.Settings.IdleBackgroundPath ?? ""; }
            set { plugin.Settings.IdleBackgroundPath = value; Changed(nameof(IdleBackgroundPath)); }
        }

        private void BrowseBackground_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Select idle screen background image",
                Filter = "Images (*.png;*.jpg;*.jpeg;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.gif;*.webp"
            };
            if (dlg.ShowDialog() != true) return;
            IdleBackgroundPath = dlg.FileName;
            if (!IdleShowBackground)
                IdleShowBackground = true; // picking a file is the intent to use it
        }

        // Index into DeltaSources: 0 = SimHub, 1 = the game's default.
        public int DeltaSource
        {
            get { return plugin?.Settings.DeltaSource ?? 0; }
            // The -1 of an empty ComboBox selection is ignored.
            set { if (value >= 0) { plugin.Settings.DeltaSource = value; Changed(nameof(DeltaSource)); } }
        }

        public bool LapReviewEnabled
        {
            get { return plugin?.Settings.LapReviewEnabled ?? true; }
            set { plugin.Settings.LapReviewEnabled = value; Changed(nameof(LapReviewEnabled)); }
        }

        public int LapReviewDurationS
        {
            get { return plugin?.Settings.LapReviewDurationS ?? 8; }
            set { plugin.Settings.LapReviewDurationS = value; Changed(nameof(LapReviewDurationS)); }
        }

        public int LapReviewMode
        {
            get { return plugin?.Settings.LapReviewMode ?? 0; }
            // The -1 of an empty ComboBox selection is ignored.
            set { if (value >= 0) { plugin.Settings.LapReviewMode = value; Changed(nameof(LapReviewMode)); } }
        }

        public bool NightModeEnabled
        {
            get { return plugin?.Settings.NightModeEnabled ?? true; }
            set { plugin.Settings.NightModeEnabled = value; Changed(nameof(NightModeEnabled)); }
        }

        public bool PitLaneAlertEnabled
        {
            get { return plugin?.Settings.PitLaneAlertEnabled ?? true; }
            set { plugin.Settings.PitLaneAlertEnabled = value; Changed(nameof(PitLaneAlertEnabled)); }
        }

        public bool IgnitionOffScreenEnabled
        {
            get { return plugin?.Settings.IgnitionOffScreenEnabled ?? false; }
            set { plugin.Settings.IgnitionOffScreenEnabled = value; Changed(nameof(IgnitionOffScreenEnabled)); }
        }

        public bool AlertViewEnabled
        {
            get { return plugin?.Settings.AlertViewEnabled ?? true; }
            set { plugin.Settings.AlertViewEnabled = value; Changed(nameof(AlertViewEnabled)); }
        }

        public int AlertDurationMs
        {
            get { return plugin?.Settings.AlertDurationMs ?? 1000; }
            set { plugin.Settings.AlertDurationMs = value; Changed(nameof(AlertDurationMs)); }
        }

        public double FuelMarginL
        {
            get { return plugin?.Settings.FuelMarginL ?? 0.0; }
            // The value is rounded to one decimal before storing, so 3.14159 becomes 3.1.
            // Math.Round rounds midpoints to even by default, so 2.25 becomes 2.2.
            set { plugin.Settings.FuelMarginL = Math.Round(value, 1); Changed(nameof(FuelMarginL)); }
        }

        public int TyreAvgLaps
        {
            get { return plugin?.Settings.TyreAvgLaps ?? 2; }
            set { plugin.Settings.TyreAvgLaps = value; Changed(nameof(TyreAvgLaps)); }
        }

        public string[] RoundFieldNames => CoreModule.RoundFieldNames;
        public string[] RoundTyreModes => CoreModule.RoundTyreModes;

        private static int ClampRf(int i) => i >= 0 && i < CoreModule.RoundFieldNames.Length ? i : 0;

        private string GetRf(int idx) => RoundFieldNames[ClampRf(idx)];
        /// <summary>
        /// An unknown name maps to 0 through Math.Max instead of being stored as -1.
        /// </summary>
        private int SetRf(string v) => Math.Max(0, Array.IndexOf(RoundFieldNames, v));

        public string RoundField1 { get => GetRf(plugin?.Settings.RoundField1 ?? 0); set { plugin.Settings.RoundField1 = SetRf(value); plugin.SaveSettings(); Changed(nameof(RoundField1)); } }
        public string RoundField2 { get => GetRf(plugin?.Settings.RoundField2 ?? 1); set { plugin.Settings.RoundField2 = SetRf(value); plugin.SaveSettings(); Changed(nameof(RoundField2)); } }
        public string RoundField3 { get => GetRf(plugin?.Settings.RoundField3 ?? 3); set { plugin.Settings.RoundField3 = SetRf(value); plugin.SaveSettings(); Changed(nameof(RoundField3)); } }
        public string RoundField4 { get => GetRf(plugin?.Settings.RoundField4 ?? 5); set { plugin.Settings.RoundField4 = SetRf(value); plugin.SaveSettings(); Changed(nameof(RoundField4)); } }

        public string RoundTyreMode
        {
            get { int m = plugin?.Settings.RoundTyreMode ?? 0; return RoundTyreModes[m < 0 || m >= RoundTyreModes.Length ? 0 : m]; }
            set { plugin.Settings.RoundTyreMode = Math.Max(0, Array.IndexOf(RoundTyreModes, value)); plugin.SaveSettings(); Changed(nameof(RoundTyreMode)); }
        }

        public string[] UxlSideNames => CoreModule.UxlSideNames;

        // Index into UxlSideNames, guarded for a hand-edited settings file.
        private string GetUxlSide(int i) => UxlSideNames[i < 0 || i >= UxlSideNames.Length ? 0 : i];

        public string UxlSide1 { get => GetUxlSide(plugin?.Settings.UxlSide1Index ?? 0); set { plugin.Settings.UxlSide1Index = Math.Max(0, Array.IndexOf(UxlSideNames, value)); plugin.SaveSettings(); Changed(nameof(UxlSide1)); } }
        public string UxlSide2 { get => GetUxlSide(plugin?.Settings.UxlSide2Index ?? 0); set { plugin.Settings.UxlSide2Index = Math.Max(0, Array.IndexOf(UxlSideNames, value)); plugin.SaveSettings(); Changed(nameof(UxlSide2)); } }

        public string MxlTyreMode
        {
            get { int m = plugin?.Settings.MxlTyreMode ?? 0; return RoundTyreModes[m < 0 || m >= RoundTyreModes.Length ? 0 : m]; }
            set { plugin.Settings.MxlTyreMode = Math.Max(0, Array.IndexOf(RoundTyreModes, value)); plugin.SaveSettings(); Changed(nameof(MxlTyreMode)); }
        }

        // ---- Identity + online data ----
        // Values are stored trimmed.
        public string LfmUserId
        {
            get { return plugin?.Settings.LfmUserId ?? ""; }
            set { plugin.Settings.LfmUserId = (value ?? "").Trim(); Changed(nameof(LfmUserId)); }
        }

        public string R3eUserId
        {
            get { return plugin?.Settings.R3eUserId ?? ""; }
            set { plugin.Settings.R3eUserId = (value ?? "").Trim(); Changed(nameof(R3eUserId)); }
        }

        public string SimGridCalendarUrl
        {
            get { return plugin?.Settings.SimGridCalendarUrl ?? ""; }
            set { plugin.Settings.SimGridCalendarUrl = (value ?? "").Trim(); Changed(nameof(SimGridCalendarUrl)); }
        }

        public string SimGridChampionships
        {
            get { return plugin?.Settings.SimGridChampionships ?? ""; }
            set { plugin.Settings.SimGridChampionships = (value ?? "").Trim(); Changed(nameof(SimGridChampionships)); }
        }

        public string SimGridGameFilter
        {
            get { return plugin?.Settings.SimGridGameFilter ?? ""; }
            set { plugin.Settings.SimGridGameFilter = (value ?? "").Trim(); Changed(nameof(SimGridGameFilter)); }
        }

        public string SimGridDriverId
        {
            get { return plugin?.Settings.SimGridDriverId ?? ""; }
            set { plugin.Settings.SimGridDriverId = (value ?? "").Trim(); Changed(nameof(SimGridDriverId)); }
        }

        public bool SimGridEnabled
        {
            get { return plugin?.Settings.SimGridEnabled ?? true; }
            set { plugin.Settings.SimGridEnabled = value; plugin.SaveSettings(); Changed(nameof(SimGridEnabled)); }
        }

        public string[] ModuleNames => ModuleSlotsModule.ModuleNames;

        public string Slot1Module { get => ModuleNames[Clamp(plugin?.Settings.Slot1Index ?? 0)]; set { plugin.Settings.Slot1Index = Array.IndexOf(ModuleNames, value); Changed(nameof(Slot1Module)); } }
        public string Slot2Module { get => ModuleNames[Clamp(plugin?.Settings.Slot2Index ?? 1)]; set { plugin.Settings.Slot2Index = Array.IndexOf(ModuleNames, value); Changed(nameof(Slot2Module)); } }
        public string Slot3Module { get => ModuleNames[Clamp(plugin?.Settings.Slot3Index ?? 2)]; set { plugin.Settings.Slot3Index = Array.IndexOf(ModuleNames, value); Changed(nameof(Slot3Module)); } }

        public string[] RallyModuleNames => ModuleSlotsModule.RallyModuleNames;

        public string RallySlot1Module { get => RallyModuleNames[ClampRally(plugin?.Settings.RallySlot1Index ?? 0)]; set { plugin.Settings.RallySlot1Index = Array.IndexOf(RallyModuleNames, value); Changed(nameof(RallySlot1Module)); } }
        public string RallySlot2Module { get => RallyModuleNames[ClampRally(plugin?.Settings.RallySlot2Index ?? 1)]; set { plugin.Settings.RallySlot2Index = Array.IndexOf(RallyModuleNames, value); Changed(nameof(RallySlot2Module)); } }

        private static int ClampRally(int i) => i >= 0 && i < ModuleSlotsModule.RallyModuleNames.Length ? i : 0;

        public string[] SetupTileNames => CoreModule.SetupTileNames;

        /// <summary>
        /// The same rule applies to setup tiles: an out-of-range stored index reads back as tile 0.
        /// </summary>
        private static int ClampTile(int i) => i >= 0 && i < CoreModule.SetupTileNames.Length ? i : 0;

        // Save, tell the running overlay about the new tiles, then notify the binding.
        private void TileChangedByUi(string prop)
        {
            plugin.SaveSettings();
            CoreModule.Instance?.UiTilesChanged();
            Changed(prop);
        }

        public string SetupTile1 { get => SetupTileNames[ClampTile(plugin?.Settings.SetupTile1Index ?? 0)]; set { plugin.Settings.SetupTile1Index = Array.IndexOf(SetupTileNames, value); TileChangedByUi(nameof(SetupTile1)); } }
        public string SetupTile2 { get => SetupTileNames[ClampTile(plugin?.Settings.SetupTile2Index ?? 1)]; set { plugin.Settings.SetupTile2Index = Array.IndexOf(SetupTileNames, value); TileChangedByUi(nameof(SetupTile2)); } }
        public string SetupTile3 { get => SetupTileNames[ClampTile(plugin?.Settings.SetupTile3Index ?? 2)]; set { plugin.Settings.SetupTile3Index = Array.IndexOf(SetupTileNames, value); TileChangedByUi(nameof(SetupTile3)); } }
        public string SetupTile4 { get => SetupTileNames[ClampTile(plugin?.Settings.SetupTile4Index ?? 3)]; set { plugin.Settings.SetupTile4Index = Array.IndexOf(SetupTileNames, value); TileChangedByUi(nameof(SetupTile4)); } }
        public string SetupTile5 { get => SetupTileNames[ClampTile(plugin?.Settings.SetupTile5Index ?? 4)]; set { plugin.Settings.SetupTile5Index = Array.IndexOf(SetupTileNames, value); TileChangedByUi(nameof(SetupTile5)); } }

        public string[] CenterStyleNames => CoreModule.CenterStyleNames;

        private static int ClampCenterStyle(int i) => i >= 0 && i < CoreModule.CenterStyleNames.Length ? i : 0;

        public string CenterStyle
        {
            get { return CenterStyleNames[ClampCenterStyle(plugin?.Settings.CenterStyleIndex ?? 0)]; }
            set { plugin.Settings.CenterStyleIndex = Array.IndexOf(CenterStyleNames, value); Changed(nameof(CenterStyle)); }
        }

        public bool UseLastKnownModuleState
        {
            get { return plugin?.Settings.UseLastKnownModuleState ?? true; }
            set { plugin.Settings.UseLastKnownModuleState = value; plugin.SaveSettings(); Changed(nameof(UseLastKnownModuleState)); }
        }

        public bool PerCarTileMemory
        {
            get { return plugin?.Settings.PerCarTileMemory ?? true; }
            set { plugin.Settings.PerCarTileMemory = value; plugin.SaveSettings(); Changed(nameof(PerCarTileMemory)); }
        }

        public bool SmartTileDefaults
        {
            get { return plugin?.Settings.SmartTileDefaults ?? true; }
            set { plugin.Settings.SmartTileDefaults = value; plugin.SaveSettings(); Changed(nameof(SmartTileDefaults)); }
        }

        /// <summary>
        /// Any index outside 0..ModuleCount-1 reads back as module 0, including the -1 a slot
        /// setter stores for an unknown name.
        /// </summary>
        private static int Clamp(int i) => i >= 0 && i < ModuleCount ? i : 0;

        // Parse a "#RRGGBB" string, falling back to amber on a bad value.
        private static Color? ParseColor(string hex)
        {
            // The fallback is the same #FFA71A used as the default number and accent colour.
            try { return (Color)ColorConverter.ConvertFromString(hex?.Trim()); }
            catch { return Color.FromRgb(0xFF, 0xA7, 0x1A); }
        }

        /// <summary>
        /// Alpha is dropped, so a picked colour with alpha 0x80 and RGB FF0000 is stored as
        /// "#FF0000".
        /// </summary>
        private static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        // Color picker (Color?) <-> the "#RRGGBB" string stored in the settings.
        // A null value (picker cleared) leaves the stored colour alone.
        public Color? NumberColorValue
        {
            get { return ParseColor(NumberColor); }
            set { if (value.HasValue) plugin.Settings.NumberColor = ToHex(value.Value); Changed(nameof(NumberColorValue)); Notify(nameof(NumberColor)); }
        }

        public Color? NameColorValue
        {
            get { return ParseColor(NameColor); }
            set { if (value.HasValue) plugin.Settings.NameColor = ToHex(value.Value); Changed(nameof(NameColorValue)); Notify(nameof(NameColor)); }
        }

        public Color? AccentColorValue
        {
            get { return ParseColor(AccentColor); }
            set { if (value.HasValue) plugin.Settings.AccentColor = ToHex(value.Value); Changed(nameof(AccentColorValue)); Notify(nameof(AccentColor)); }
        }

        /// <summary>
        /// Every setter routed through Changed saves the settings at once; Notify alone does not
        /// save.
        /// </summary>
        private void Changed(string name) { plugin?.SaveSettings(); Notify(name); }

        private void Notify(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
