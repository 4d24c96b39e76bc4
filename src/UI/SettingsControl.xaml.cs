/*
 * Serves as the SimHub settings view for the plugin and binds to itself: every public property
 * reads a value from plugin.Settings, falling back to a default when no plugin is present, and
 * writes the value back through Changed, which calls plugin.SaveSettings and raises
 * PropertyChanged. A sim dropdown (selectedSimKey, where null is the "All Other Sims" entry) and a
 * car dropdown (selectedCarKey, where null is "Default Settings") drive the per-sim sections.
 * These sections are the module cycle toggles, start modules, quick view, tile profiles and
 * per-car tile layouts, which are stored in CarTileMemory under "sim|car" keys. A sim change runs
 * SimSelectionChanged, which calls CarSelectionChanged, which rebuilds the car list and queues a
 * repair of the combo box. Hint texts are swapped between English and German by walking the
 * logical tree. While the view is loaded, it re-reads live values whenever the static
 * IxnenexPlugin.SettingsExternallyChanged event fires.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Reflection;
using Microsoft.Win32;
using Newtonsoft.Json;
using Ixnenex.Plugin.Modules;

namespace Ixnenex.Plugin.UI
{
    /// <summary>
    /// SimHub-settings view. IxnenexSettings is only an in-memory view model;
    /// every change is saved right away (plugin.SaveSettings()).
    /// </summary>
    public partial class SettingsControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Null when the parameterless constructor is used. Getters guard it with ?. and return
        /// their fallback, but setters and click handlers dereference it directly and need it set.
        /// </summary>
        private readonly IxnenexPlugin plugin;

        /// <summary>
        /// German translations of the settings-window hint texts. Keyed by the
        /// EXACT English text, which remains the source in the XAML resources.
        /// «Hints auf Deutsch / hints in German» switches to them. A text
        /// without an entry simply stays English.
        /// </summary>
        private static readonly Dictionary<string, string> GermanText = new Dictionary<string, string> {
            ["Show driver on idle screen"] = "Fahrer auf dem Idle-Screen zeigen",
            ["Enter your number and pick its colour"] = "Startnummer eingeben und Farbe wählen",
            ["Enter your name and pick its colour"] = "Namen eingeben und Farbe wählen",
            ["Used for accents on the idle screen and dashboards"] = "Akzentfarbe für den Idle-Screen und die Dashboards",
            ["Font used for number and name on the idle screen"] = "Schriftart für Nummer und Name auf dem Idle-Screen",
            ["Fullscreen image on the idle screen — recommended size 854x480px"] = "Vollbild auf dem Idle-Screen — empfohlene Größe 854x480 px",
            ["Note: approximation — the dashboard renders the final layout"] = "Hinweis: Die Vorschau ist eine Annäherung — das Dashboard zeigt das endgültige Layout",
            ["SimHub uses its local timing — works great in multi-driver events"] = "SimHub nutzt seine eigene Zeitmessung — funktioniert gut bei Events mit Fahrerwechsel",
            ["Lap review overlay (time and delta after each lap)"] = "Lap-Review-Einblendung (Zeit und Delta nach jeder Runde)",
            ["Night mode — slightly dim the dashboard when lights are on"] = "Night mode — Dashboard leicht abdunkeln, wenn das Licht an ist",
            ["Pit lane alert — blue frame while in the pit lane"] = "Pit lane alert — blauer Rahmen in der Boxengasse",
            ["Ignition off screen — immersive screen while the engine is off"] = "Ignition off screen — eigener Bildschirm, solange der Motor aus ist",
            ["Alert view — popup when TC / ABS / brake bias change"] = "Alert view — Einblendung, wenn sich TC / ABS / Bremsbalance ändern",
            ["Fuel margin (litres added to refuel suggestions)"] = "Fuel margin (Liter, die auf Tank-Vorschläge aufgeschlagen werden)",
            ["Your current sim is selected automatically, but you can select any sim and make changes — they are saved instantly."] = "Dein aktueller Sim ist automatisch ausgewählt. Du kannst aber jeden Sim auswählen und ändern — alles wird sofort gespeichert.",
            ["Tick the modules each slot cycles through with its wheel buttons. Give the slots different modules, so left and right never show the same."] = "Hake an, welche Module jeder Slot mit seinen Lenkradtasten durchschaltet. Gib den Slots unterschiedliche Module, dann zeigen links und rechts nie dasselbe.",
            ["Pick a sim above to set start modules and quick view for it. The global quick view is on the Buttons tab."] = "Wähle oben einen Sim, um Start-Module und Quick View dafür festzulegen. Die globale Quick View steht im Tab „Buttons“.",
            ["START MODULES — slot layout applied when this sim starts"] = "START MODULES — Slot-Belegung, die beim Start dieses Sims gesetzt wird",
            ["Use last known module state instead (global — off = apply the start modules below when a sim starts)"] = "Stattdessen den zuletzt benutzten Modul-Stand verwenden (global — aus = beim Sim-Start die Start-Module unten setzen)",
            ["Set start modules for this sim (slot 1 / 2 / 3)"] = "Start-Module für diesen Sim festlegen (Slot 1 / 2 / 3)",
            ["QUICK VIEW — module shown while the mapped button is held (buttons are mapped on the Buttons tab)"] = "QUICK VIEW — Modul, das angezeigt wird, solange die zugewiesene Taste gehalten wird (Tasten im Tab „Buttons“ zuweisen)",
            ["Set quick view modules for this sim (slot 1 / 2 / 3)"] = "Quick-View-Module für diesen Sim festlegen (Slot 1 / 2 / 3)",
            ["SETUP TILES (RACE) — choose what each of the 5 tiles shows"] = "SETUP TILES (RACE) — wähle, was jede der 5 Kacheln zeigt",
            ["Remember tile layout per car (set once per car — applied automatically when the car changes)"] = "Kachel-Belegung je Auto merken (einmal je Auto einstellen — wird beim Autowechsel automatisch gesetzt)",
            ["Smart defaults for new cars (first time in a car: tiles get pre-assigned from what it actually reports — e.g. ERS/SOC for hybrids instead of TC/ABS)"] = "Kluge Vorbelegung für neue Autos (beim ersten Mal in einem Auto werden die Kacheln nach den tatsächlich gelieferten Daten belegt — z. B. ERS/SOC bei Hybriden statt TC/ABS)",
            ["CENTER MODULE (RACE) — gear panel style"] = "CENTER MODULE (RACE) — Stil des Gang-Bereichs",
            ["SETUP TILES — tile layout for this sim (applied on car change; per-car memory still overrides)"] = "SETUP TILES — Kachel-Belegung für diesen Sim (wird beim Autowechsel gesetzt; die Belegung je Auto hat Vorrang)",
            ["Set a tile profile for this sim (tile 1-5)"] = "Kachel-Profil für diesen Sim festlegen (Kachel 1–5)",
            ["VEHICLES — tile layouts stored per car (created automatically while driving; the car you are currently in is preselected)"] = "VEHICLES — gespeicherte Kachel-Belegungen je Auto (entstehen automatisch beim Fahren; dein aktuelles Auto ist vorausgewählt)",
            ["This car's own tile layout — overrides the sim tile profile. Deleting it falls back to the sim profile (or smart defaults)."] = "Eigene Kachel-Belegung dieses Autos — hat Vorrang vor dem Sim-Profil. Löschen fällt auf das Sim-Profil (oder die Vorbelegung) zurück.",
            ["Changes for the sim you are currently driving apply immediately."] = "Änderungen für den Sim, den du gerade fährst, wirken sofort.",
            ["Choose the active module per slot; map wheel buttons to cycle them while driving. Which modules are in each slot's cycle is set on the Modules tab."] = "Wähle das aktive Modul je Slot und weise Lenkradtasten zu, um während der Fahrt umzuschalten. Welche Module jeder Slot durchschaltet, legst du im Tab „Modules“ fest.",
            ["Quick view (module shown while the button is held)"] = "Quick View (Modul, das angezeigt wird, solange die Taste gehalten wird)",
            ["RALLY DASH (own short cycle: rally-relevant modules only)"] = "RALLY DASH (eigener kurzer Zyklus: nur Rally-relevante Module)",
            ["Handbrake (map your handbrake axis/button — shows the HANDBRAKE badge)"] = "Handbremse (Achse oder Taste deiner Handbremse zuweisen — zeigt das HANDBRAKE-Abzeichen)",
            ["Corner fields (top left / top right / bottom left / bottom right)"] = "Eckfelder (oben links / oben rechts / unten links / unten rechts)",
            ["Temperature row below the speed"] = "Temperaturzeile unter der Geschwindigkeit",
            ["Temperature quad below module slot 2 (tap the quad on the dash to cycle)"] = "Temperatur-Quad unter Modul-Slot 2 (auf dem Dash antippen zum Umschalten)",
            ["Side panels (left / right) — tap a panel on the dash to cycle its view"] = "Seitenbereiche (links / rechts) — auf dem Dash antippen, um die Ansicht umzuschalten",
            ["Rating module data sources — leave empty to disable a platform."] = "Datenquellen für das Rating-Modul — leer lassen, um eine Plattform abzuschalten.",
            ["Master switch — off stops all SimGrid polling and hides the next-race line and rating card. Sources below stay saved."] = "Hauptschalter — aus stoppt alle SimGrid-Abfragen und blendet Nächstes-Rennen-Zeile und Rating-Karte aus. Die Quellen unten bleiben gespeichert.",
            ["SimGrid auto mode: game filter (free — crawls the public race calendar hourly)"] = "SimGrid-Automatik: Spiel-Filter (kostenlos — liest stündlich den öffentlichen Rennkalender)",
            ["e.g. 'AC Evo' = next AC EVO race on SimGrid; 'AC Evo @ assettocorsa' = official acevo.gg daily races only. No IDs needed."] = "z. B. 'AC Evo' = nächstes AC-EVO-Rennen auf SimGrid; 'AC Evo @ assettocorsa' = nur offizielle acevo.gg-Daily-Races. Keine IDs nötig.",
            ["SimGrid championship URLs or IDs, comma separated (free — for specific events)"] = "SimGrid-Meisterschafts-URLs oder -IDs, durch Komma getrennt (kostenlos — für bestimmte Events)",
            ["e.g. thesimgrid.com/championships/26058 — also works for AC EVO daily races from acevo.gg (open the event on thesimgrid.com to get its ID)."] = "z. B. thesimgrid.com/championships/26058 — geht auch für AC-EVO-Daily-Races von acevo.gg (Event auf thesimgrid.com öffnen, um die ID zu sehen).",
            ["SimGrid driver profile URL or ID (free — open your own profile, URL contains /drivers/<ID>)"] = "SimGrid-Fahrerprofil als URL oder ID (kostenlos — eigenes Profil öffnen, die URL enthält /drivers/<ID>)",
            ["Shows your Grid Rating (e.g. AC EVO ranked) in the rating module."] = "Zeigt dein Grid Rating (z. B. AC EVO Ranked) im Rating-Modul.",
            ["SimGrid calendar feed URL (Grid Pass only: thesimgrid.com → Edit Profile → Connections → Calendar Feed)"] = "SimGrid-Kalender-Feed-URL (nur mit Grid Pass: thesimgrid.com → Edit Profile → Connections → Calendar Feed)",
            ["Shows your next SimGrid session as a countdown on the idle screens (merged with LFM — the earlier start wins)."] = "Zeigt deine nächste SimGrid-Session als Countdown auf den Idle-Screens (zusammen mit LFM — der frühere Start gewinnt).",
            ["Ratings refresh every 10 minutes (elo, license, safety rating, reputation)."] = "Ratings werden alle 10 Minuten aktualisiert (Elo, Lizenz, Safety Rating, Reputation).",
        };

        /// <summary>
        /// Only loads the XAML. DataContext is not assigned here, so nothing is bound until the
        /// plugin constructor runs.
        /// </summary>
        public SettingsControl()
        {
            // Builds the element tree that ApplyHintLanguage later walks and that the named
            // CarCombo comes from.
            InitializeComponent();
        }

        /// <summary>
        /// Order matters here. Both selection keys are set before RebuildSimCarNames and
        /// BuildSimModuleToggles read them, and DataContext is assigned only afterwards, so the
        /// first binding pass sees a filled car list and the toggle rows.
        /// </summary>
        public SettingsControl(IxnenexPlugin plugin) : this()
        {
            this.plugin = plugin;
            // An empty or missing game name becomes null, which selects the "All Other Sims"
            // fallback entry.
            selectedSimKey = string.IsNullOrEmpty(plugin?.CurrentGameName) ? null : plugin.CurrentGameName;
            // Gives a car only when the selected sim is the one running, so a fresh window opens
            // on the car being driven, or on "Default Settings" otherwise.
            selectedCarKey = CurrentCarFor(selectedSimKey);
            RebuildSimCarNames();
            SimModuleToggles = BuildSimModuleToggles();
            // The repair is queued at Background priority, so it runs after the ComboBox has
            // finished handling the selection change that raised this event.
            CarCombo.SelectionChanged += (s, e) =>
                Dispatcher.BeginInvoke(new Action(HealCarComboSelection),
                    System.Windows.Threading.DispatcherPriority.Background);
            // Bindings resolve against this control's own properties from here on.
            DataContext = this;
            // Applies the saved language to the texts that InitializeComponent put in the tree.
            ApplyHintLanguage();

            // settings changed elsewhere (dashboard, car change): re-read the live values
            Action refresh = () => Dispatcher.BeginInvoke(new Action(() =>
            {
                // These live values are re-read through Changed, which also calls SaveSettings
                // before notifying.
                foreach (var name in new[] {
                    nameof(SetupTile1), nameof(SetupTile2), nameof(SetupTile3), nameof(SetupTile4), nameof(SetupTile5),
                    nameof(Slot1Module), nameof(Slot2Module), nameof(Slot3Module),
                    nameof(MxlTyreMode), nameof(UxlSide1), nameof(UxlSide2) })
                    Changed(name);
                // The car list is rebuilt before the per-car values are notified, so a car added
                // or dropped elsewhere is already in the list when the tiles re-read.
                RebuildSimCarNames();
                // These values are only notified, with no save.
                foreach (var name in new[] {
                    nameof(SimCarTile1), nameof(SimCarTile2), nameof(SimCarTile3), nameof(SimCarTile4), nameof(SimCarTile5),
                    nameof(SimCarHasLayout), nameof(SimConfigInfo) })
                    Notify(name);
            }));

            // Loaded can fire again each time the view is put back into the tree. Removing the
            // handler before adding it keeps exactly one subscription of this refresh delegate.
            Loaded += (s, e) =>
            {
                IxnenexPlugin.SettingsExternallyChanged -= refresh;
                IxnenexPlugin.SettingsExternallyChanged += refresh;
                // The sim running now may differ from the one selected when the window was built.
                string running = this.plugin?.CurrentGameName;
                // Example: the window was built with nothing running (selectedSimKey null), and
                // "LMU" is running now, so the dropdown switches to LMU.
                if (!string.IsNullOrEmpty(running) && running != selectedSimKey)
                {
                    // The list gains a sim missing from KnownSims before it is selected.
                    Notify(nameof(SimNames));
                    // Set only after SimNames is notified, so an unknown running sim is already a
                    // dropdown entry when SelectedSim is notified.
                    selectedSimKey = running;
                    // Also selects the driven car, because SimSelectionChanged sets selectedCarKey
                    // through CurrentCarFor.
                    SimSelectionChanged();
                }
                else
                {
                    // Same sim as before, but the driver may have changed car while the view was
                    // away.
                    string car = CurrentCarFor(selectedSimKey);
                    // A null car, meaning this sim is not running or has no model, keeps the
                    // user's current car choice.
                    if (car != null && car != selectedCarKey)
                    {
                        selectedCarKey = car;
                        CarSelectionChanged();
                    }
                }
                // Runs once on every load, because changes made while the view was unloaded raised
                // no refresh here.
                refresh();
            };
            // Dropping the subscription on unload stops the static event from calling into a view
            // that is not shown.
            Unloaded += (s, e) => IxnenexPlugin.SettingsExternallyChanged -= refresh;
        }

        /// <summary>
        /// Switching the language saves it and re-walks the whole tree right away.
        /// </summary>
        public bool GermanHints
        {
            // Defaults to English when there is no plugin.
            get => plugin?.Settings.GermanHints ?? false;
            set
            {
                plugin.Settings.GermanHints = value;
                plugin.SaveSettings();
                Changed(nameof(GermanHints));
                // Runs after the save, so the walk reads the new value from the settings.
                ApplyHintLanguage();
            }
        }

        /// <summary>Applies the hint language — walks the settings tree and
        /// exchanges hint texts (content strings, text blocks, titles) between
        /// English (source) and German. Re-runs on the language switch only.</summary>
        private void ApplyHintLanguage()
        {
            // Reads the stored flag, not a field, so every caller gets the saved language.
            bool german = plugin?.Settings.GermanHints ?? false;
            // Starts at this control and reaches every logical descendant.
            Walk(this, german);
        }

        /// <summary>
        /// Each node is handled by at most one case, and its children are walked afterwards in
        /// every case. Elements that exist only in templates are not logical children, so they are
        /// never reached.
        /// </summary>
        private void Walk(object node, bool german)
        {
            // Logical children can be plain strings or other objects. Only DependencyObjects can
            // be remembered and changed, so anything else ends the branch.
            if (!(node is DependencyObject d)) return;
            switch (d)
            {
                // String content, such as a CheckBox or Label caption, is swapped. Content that is
                // itself an element is left to the recursion, which visits it as a logical child.
                case ContentControl cc when cc.Content is string s:
                    if (Original(d, s) is string enCc) cc.Content = Pick(enCc, german);
                    break;
                // TextBlocks have their Text swapped when the text is, or once was, a known
                // English key.
                case TextBlock tb when tb.Text != null:
                    if (Original(d, tb.Text) is string enTb) tb.Text = Pick(enTb, german);
                    break;
                // Any other element whose type exposes a Title property is found by reflection.
                default:
                    // any writable string .Title property (tab items excluded)
                    var titleProp = d.GetType().GetProperty("Title");
                    // The property must be a writable string and must hold a known or remembered
                    // English text. TabItem is excluded explicitly even when its type has such a
                    // property.
                    if (titleProp != null && titleProp.PropertyType == typeof(string)
                        && titleProp.CanWrite && !(d is TabItem)
                        && Original(d, titleProp.GetValue(d) as string) is string enT)
                        titleProp.SetValue(d, Pick(enT, german));
                    break;
            }
            // The recursion is depth-first over LogicalTreeHelper children.
            foreach (object child in LogicalTreeHelper.GetChildren(d))
                Walk(child, german);
        }

        /// <summary>original English text: remembered, else the current text if
        /// it is a known English key (i.e. still untranslated)</summary>
        private string Original(DependencyObject d, string current)
        {
            // Once an element is remembered, its English text is returned even while it shows
            // German. This is what lets a switch back to English work, because German strings are
            // not keys of GermanText.
            if (englishOriginal.TryGetValue(d, out string en)) return en;
            // Text that is neither remembered nor a key returns null, so bound values, user data
            // and untranslated texts are never touched.
            if (current == null || !GermanText.ContainsKey(current)) return null;
            // The English source is recorded per element the first time it is seen, before any
            // German replaces it.
            englishOriginal[d] = current;
            return current;
        }

        /// <summary>
        /// Example: "Temperature row below the speed" with german true gives "Temperaturzeile unter
        /// der Geschwindigkeit". With german false, or for a text with no entry, the English text
        /// is returned.
        /// </summary>
        private static string Pick(string en, bool german)
            => german && GermanText.TryGetValue(en, out string de) ? de : en;

        // ---- per-sim module configuration (window only, not the grid menu) ----

        private readonly Dictionary<DependencyObject, string> englishOriginal
            = new Dictionary<DependencyObject, string>();

        /// <summary>
        /// The label of the fallback entry. KeyFor maps it to the null key, and DisplayFor maps
        /// null back to it.
        /// </summary>
        private const string AllOtherSims = "All Other Sims";

        /// <summary>SimHub game name → display name of the sims offered in the dropdown.</summary>
        private static readonly string[,] KnownSims = new string[,] {
            { "AssettoCorsa", "Assetto Corsa" },
            { "AssettoCorsaCompetizione", "Assetto Corsa Competizione" },
            { "AssettoCorsaEVO", "Assetto Corsa EVO" },
            { "IRacing", "iRacing" },
            { "LMU", "Le Mans Ultimate" },
            { "Automobilista2", "Automobilista 2" },
            { "RFactor2", "rFactor 2" },
            { "F12025", "F1 25 / 26" },
            { "RRRE", "RaceRoom Racing Experience" },
            { "ProjectMotorRacing", "Project Motor Racing" },
            { "CodemastersDirtRally2", "DiRT Rally 2.0" },
            { "EAWRC23", "EA SPORTS WRC" },
            { "WRCGenerations", "WRC Generations" },
            { "FH5", "Forza Horizon 5" },
            { "FM8", "Forza Motorsport" },
        };

        /// <summary>Which sim the dropdown is editing. null = the "All Other
        /// Sims" fallback entry; otherwise the exact SimHub game name
        /// (plugin.CurrentGameName format).</summary>
        private string selectedSimKey;

        /// <summary>
        /// A known key maps to its display name, and an unknown key is returned unchanged. Example:
        /// "LMU" gives "Le Mans Ultimate", and "SomeSim" gives "SomeSim". Callers use DisplayFor(k)
        /// == k to detect sims that are not in KnownSims.
        /// </summary>
        private static string DisplayFor(string key)
        {
            // Null or empty means the fallback entry.
            if (string.IsNullOrEmpty(key)) return AllOtherSims;
            for (int i = 0; i < KnownSims.GetLength(0); i++)
                if (KnownSims[i, 0] == key) return KnownSims[i, 1];
            // An unknown game name is shown as its raw SimHub name.
            return key;
        }

        /// <summary>
        /// The inverse of DisplayFor: a linear scan of the display column.
        /// </summary>
        private static string KeyFor(string display)
        {
            // The fallback label, or an empty or null value, gives the null key.
            if (string.IsNullOrEmpty(display) || display == AllOtherSims) return null;
            for (int i = 0; i < KnownSims.GetLength(0); i++)
                if (KnownSims[i, 1] == display) return KnownSims[i, 0];
            // Unknown display names come from raw game names, so they round-trip back to the same
            // key.
            return display;
        }

        /// <summary>Dropdown entries: the known sims, then any other sim that
        /// has settings stored or is running, then "All Other Sims".</summary>
        public string[] SimNames
        {
            // Builds a new array on every read, so a Notify on SimNames is enough to pick up newly
            // seen sims.
            get
            {
                var names = new List<string>();
                // Known sims come first, in table order.
                for (int i = 0; i < KnownSims.GetLength(0); i++)
                    names.Add(KnownSims[i, 1]);

                // The set removes duplicates between the sources and sorts the extra sims with the
                // default string comparer.
                var extra = new SortedSet<string>();
                // Adds only keys that are not known sims, so a known sim is never listed twice.
                void AddUnknown(IEnumerable<string> keys)
                {
                    if (keys == null) return;
                    foreach (var k in keys)
                        if (!string.IsNullOrEmpty(k) && DisplayFor(k) == k) extra.Add(k);
                }

                // Every per-sim dictionary is keyed by SimHub game name. Any sim with stored
                // settings stays selectable after it stops running.
                var s = plugin?.Settings;
                AddUnknown(s?.GameModuleActive?.Keys);
                AddUnknown(s?.GameSlotModuleActive?.Keys);
                AddUnknown(s?.GameSlotDefaults?.Keys);
                AddUnknown(s?.GameQuickView?.Keys);
                AddUnknown(s?.GameTileProfiles?.Keys);
                // CarTileMemory keys have the form "sim|car", and only the part before the first
                // '|' names the sim.
                if (s?.CarTileMemory != null)
                    foreach (var k in s.CarTileMemory.Keys)
                    {
                        // A missing key gives -1 through the null-conditional, and that value
                        // fails the check below.
                        int bar = k?.IndexOf('|') ?? -1;
                        // bar > 0 skips keys with no bar or with a bar in first place. Example:
                        // "Foo|Car A" adds "Foo", while "RFactor2|BMW" is skipped because RFactor2
                        // is a known sim.
                        if (bar > 0 && DisplayFor(k.Substring(0, bar)) == k.Substring(0, bar))
                            extra.Add(k.Substring(0, bar));
                    }
                // The running sim is offered even when nothing is stored for it yet, so the Loaded
                // handler can select it.
                string running = plugin?.CurrentGameName;
                if (!string.IsNullOrEmpty(running) && DisplayFor(running) == running)
                    extra.Add(running);

                // Extra sims follow the known ones.
                names.AddRange(extra);
                // The fallback entry is always last.
                names.Add(AllOtherSims);
                return names.ToArray();
            }
        }

        /// <summary>
        /// Exposes the selection as a display name and stores it as a key.
        /// </summary>
        public string SelectedSim
        {
            // The null key displays as "All Other Sims".
            get => DisplayFor(selectedSimKey);
            set
            {
                // The display name is turned back into a game name, or null for the fallback.
                string key = KeyFor(value);
                // An unchanged selection is skipped. A null value is never treated as unchanged,
                // so it always selects the fallback entry and refreshes the view.
                if (key == selectedSimKey && value != null) return;
                selectedSimKey = key;
                SimSelectionChanged();
            }
        }

        /// <summary>
        /// Refreshes every per-sim value after selectedSimKey changes. The toggle rows are rebuilt
        /// before their property is notified, so the grid receives the new list. The car selection
        /// is reset to the sim's driven car, or to Default, before CarSelectionChanged rebuilds the
        /// car list.
        /// </summary>
        private void SimSelectionChanged()
        {
            SimModuleToggles = BuildSimModuleToggles();
            // Switching sims never keeps a car from the previous sim.
            selectedCarKey = CurrentCarFor(selectedSimKey);
            foreach (var name in new[] {
                nameof(SelectedSim), nameof(SimModuleToggles), nameof(SimHasOwnModules), nameof(IsRealSimSelected),
                nameof(SimDefaultsEnabled), nameof(SimDefault1), nameof(SimDefault2), nameof(SimDefault3),
                nameof(SimQuickEnabled), nameof(SimQuick1), nameof(SimQuick2), nameof(SimQuick3),
                nameof(SimTilesEnabled), nameof(SimTile1), nameof(SimTile2), nameof(SimTile3), nameof(SimTile4), nameof(SimTile5),
                nameof(SimConfigInfo) })
                Notify(name);
            // Always runs, even when the car key did not change, because the car list depends on
            // the sim.
            CarSelectionChanged();
        }

        /// <summary>
        /// False only for the "All Other Sims" entry. This is what enables the per-sim sections in
        /// the view.
        /// </summary>
        public bool IsRealSimSelected => selectedSimKey != null;

        /// <summary>
        /// Only GameSlotModuleActive is checked. An entry in GameModuleActive alone does not count.
        /// </summary>
        public bool SimHasOwnModules
            => selectedSimKey != null
               && plugin?.Settings.GameSlotModuleActive != null
               && plugin.Settings.GameSlotModuleActive.ContainsKey(selectedSimKey);

        /// <summary>Info line: running sim and what the selected sim has configured.</summary>
        public string SimConfigInfo
        {
            // Example: LMU is selected with its own modules and two stored cars while iRacing
            // runs. The result is "Current sim: iRacing  |  modules: custom  |  start modules: not
            // set  |  quick view: global  |  tile profile: not set  |  cars stored: 2".
            get
            {
                var s = plugin?.Settings;
                // With no plugin the line is empty.
                if (s == null) return "";
                string running = plugin.CurrentGameName;
                string current = string.IsNullOrEmpty(running) ? "no sim running" : DisplayFor(running);
                var parts = new List<string>();
                if (selectedSimKey == null)
                {
                    parts.Add("fallback used by every sim without its own configuration");
                }
                else
                {
                    parts.Add(SimHasOwnModules ? "modules: custom" : "modules: like 'All Other Sims'");
                    parts.Add(s.GameSlotDefaults?.ContainsKey(selectedSimKey) == true ? "start modules: set" : "start modules: not set");
                    parts.Add(s.GameQuickView?.ContainsKey(selectedSimKey) == true ? "quick view: set" : "quick view: global");
                    parts.Add(s.GameTileProfiles?.ContainsKey(selectedSimKey) == true ? "tile profile: set" : "tile profile: not set");
                    // Counts the keys with the prefix "sim|", which is the same test
                    // RebuildSimCarNames uses to list the cars.
                    int cars = 0;
                    if (s.CarTileMemory != null)
                        foreach (var k in s.CarTileMemory.Keys)
                            if (k != null && k.StartsWith(selectedSimKey + "|")) cars++;
                    parts.Add($"cars stored: {cars}");
                }
                return "Current sim: " + current + "  |  " + string.Join("  |  ", parts);
            }
        }

        /// <summary>One row of the Modules tab: per-slot "include in the cycle"
        /// flags for one module, operating on the sim currently selected in the
        /// dropdown (baseline slot bools for "All Other Sims", the sim's override
        /// otherwise). Saves and refreshes the sim-configuration info line.</summary>
        public class SimModuleToggle
        {
            /// <summary>
            /// The owner gives the row access to the plugin and to the sim selected at the moment
            /// of each read or write, not to one captured when the row was built.
            /// </summary>
            private readonly SettingsControl owner;
            /// <summary>
            /// Indexes into ModuleNames and into each slot's bool array.
            /// </summary>
            private readonly int index;

            public SimModuleToggle(SettingsControl owner, int index)
            {
                this.owner = owner;
                this.index = index;
            }

            /// <summary>
            /// The label of the row, taken from the shared module name table.
            /// </summary>
            public string Name => ModuleSlotsModule.ModuleNames[index];

            /// <summary>
            /// Slots are numbered 1 to 3 here and stored at index slot - 1.
            /// </summary>
            public bool Slot1 { get => Get(1); set => Set(1, value); }
            public bool Slot2 { get => Get(2); set => Set(2, value); }
            public bool Slot3 { get => Get(3); set => Set(3, value); }

            /// <summary>
            /// Reads the flag from the array that ModuleSlotsModule.ActiveFor returns for the
            /// selected sim and slot.
            /// </summary>
            private bool Get(int slot)
                => ModuleSlotsModule.ActiveFor(owner.plugin.Settings, owner.selectedSimKey, slot)[index];

            /// <summary>
            /// Called by a checkbox binding, so each click saves at once.
            /// </summary>
            private void Set(int slot, bool value) => Set(slot, value, save: true);

            /// <summary>
            /// The save flag lets SlotAll_Click change many rows and save only once.
            /// </summary>
            internal void Set(int slot, bool value, bool save)
            {
                var s = owner.plugin.Settings;
                string key = owner.selectedSimKey;
                // The fallback entry writes the baseline per-slot arrays directly.
                if (key == null)
                {
                    s.SlotModuleActive[slot - 1][index] = value;
                }
                else
                {
                    // The first change for a sim forks a full three-slot copy of what ActiveFor
                    // currently returns. Each array is cloned, so writes to the sim's copy cannot
                    // change the arrays it was taken from.
                    if (!s.GameSlotModuleActive.TryGetValue(key, out var per) || per == null)
                    {
                        per = new bool[3][];
                        for (int i = 0; i < 3; i++)
                            per[i] = (bool[])ModuleSlotsModule.ActiveFor(s, key, i + 1).Clone();
                        s.GameSlotModuleActive[key] = per;
                    }
                    // After the fork, only this one flag differs from the copied state.
                    per[slot - 1][index] = value;
                }
                // Batch callers save and notify on their own.
                if (!save) return;
                owner.plugin.SaveSettings();
                // The first per-sim change turns the "custom" state on, so the sections bound to
                // it re-read.
                owner.Notify(nameof(SimHasOwnModules));
                owner.Notify(nameof(SimConfigInfo));
            }
        }

        /// <summary>The 23 module toggle rows of the selected sim (one per
        /// ModuleNames entry), rebuilt on sim switch and on a "turn all on /
        /// off" press.</summary>
        public List<SimModuleToggle> SimModuleToggles { get; private set; }

        /// <summary>
        /// Creates one row per index from 0 to AvailableModules - 1. The rows hold no state of
        /// their own and read the settings on demand.
        /// </summary>
        private List<SimModuleToggle> BuildSimModuleToggles()
        {
            var list = new List<SimModuleToggle>();
            for (int i = 0; i < ModuleSlotsModule.AvailableModules; i++)
                list.Add(new SimModuleToggle(this, i));
            return list;
        }

        /// <summary>Turn every module of one slot on or off for the selected
        /// sim — one click instead of 23 toggles. The Tag holds the slot number
        /// (1 / 2 / 3) followed by '+' (all on) or '-' (all off).</summary>
        private void SlotAll_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must be exactly two characters, such as "2+". Any other sender or Tag does
            // nothing.
            if (!(sender is FrameworkElement fe) || !(fe.Tag is string code) || code.Length != 2) return;
            // The digit character is turned into a number, so '2' - '0' gives 2.
            int group = code[0] - '0';
            // Any second character other than '+' means turn everything off.
            bool value = code[1] == '+';
            // With no own configuration, the first row forks the sim's copy and the later rows
            // write into it.
            foreach (var t in SimModuleToggles) t.Set(group, value, save: false);

            // One save for the whole batch.
            plugin.SaveSettings();
            // The rows do not raise change notifications themselves, so new row objects are handed
            // to the grid to make it re-read every checkbox.
            SimModuleToggles = BuildSimModuleToggles();
            Notify(nameof(SimModuleToggles));
            Notify(nameof(SimHasOwnModules));
            Notify(nameof(SimConfigInfo));
        }

        /// <summary>Drop the selected sim's own module configuration so it runs
        /// on the shared config again.</summary>
        private void ResetSimModules_Click(object sender, RoutedEventArgs e)
        {
            // The fallback entry has no per-sim entry to drop.
            if (selectedSimKey == null) return;
            // Both per-sim module dictionaries are cleared. ?. tolerates a dictionary that was
            // never created.
            plugin.Settings.GameSlotModuleActive?.Remove(selectedSimKey);
            plugin.Settings.GameModuleActive?.Remove(selectedSimKey);
            plugin.SaveSettings();
            // A full reselect refreshes the toggles, the info line and every dependent section.
            SimSelectionChanged();
        }

        // ---- per-sim start modules (GameSlotDefaults) ----

        /// <summary>Whether the selected sim has its own start-module defaults
        /// (gets applied when that sim starts). Checkbox toggle.</summary>
        public bool SimDefaultsEnabled
        {
            // True only for a real sim with an entry in GameSlotDefaults.
            get => selectedSimKey != null
                   && plugin?.Settings.GameSlotDefaults?.ContainsKey(selectedSimKey) == true;
            set
            {
                // The fallback entry cannot hold start modules, so setting this does nothing.
                if (selectedSimKey == null) return;
                var s = plugin.Settings;
                // The dictionary is created on first use, because settings loaded from older files
                // may lack it.
                if (s.GameSlotDefaults == null) s.GameSlotDefaults = new Dictionary<string, int[]>();
                if (value)
                {
                    // Turning this on seeds the entry from the live slot indexes, and an existing
                    // entry is kept. Example: live slots 4, 0 and 7 give the entry [4, 0, 7].
                    if (!s.GameSlotDefaults.ContainsKey(selectedSimKey))
                        s.GameSlotDefaults[selectedSimKey] = new int[] {
                            s.Slot1Index, s.Slot2Index, s.Slot3Index };
                }
                else
                {
                    // Turning this off deletes the sim's start modules.
                    s.GameSlotDefaults.Remove(selectedSimKey);
                }
                plugin.SaveSettings();
                Notify(nameof(SimDefaultsEnabled));
                // The three combos switch between showing the entry and showing the live slots, so
                // all of them are notified.
                Notify(nameof(SimDefault1));
                Notify(nameof(SimDefault2));
                Notify(nameof(SimDefault3));
                Notify(nameof(SimConfigInfo));
            }
        }

        /// <summary>
        /// Returns the stored array only when it is present, not null and has at least three
        /// entries. Callers treat null as "no start modules".
        /// </summary>
        private int[] SimDefaultsEntry()
        {
            if (selectedSimKey != null
                && plugin?.Settings.GameSlotDefaults != null
                && plugin.Settings.GameSlotDefaults.TryGetValue(selectedSimKey, out var d)
                && d != null && d.Length >= 3)
                return d;
            return null;
        }

        /// <summary>
        /// Without an entry this shows the live slot indexes, or 0, 1 and 2 when there is no
        /// plugin. Clamp turns out-of-range values into module 0.
        /// </summary>
        private string GetSimDefault(int i)
        {
            var d = SimDefaultsEntry();
            int idx = d == null
                ? (i == 0 ? plugin?.Settings.Slot1Index ?? 0
                   : i == 1 ? plugin?.Settings.Slot2Index ?? 1
                   : plugin?.Settings.Slot3Index ?? 2)
                : d[i];
            return ModuleNames[Clamp(idx)];
        }

        /// <summary>
        /// The combos write only while an entry exists. An unknown module name is ignored.
        /// </summary>
        private void SetSimDefault(int i, string value, string prop)
        {
            var d = SimDefaultsEntry();
            int idx = Array.IndexOf(ModuleNames, value);
            if (d == null || idx < 0) return;
            // The array is held by the dictionary, so writing into it updates the settings
            // directly.
            d[i] = idx;
            plugin.SaveSettings();
            Notify(prop);
        }

        /// <summary>
        /// Index 0 to 2 of the start-module entry, one per slot.
        /// </summary>
        public string SimDefault1 { get => GetSimDefault(0); set => SetSimDefault(0, value, nameof(SimDefault1)); }
        public string SimDefault2 { get => GetSimDefault(1); set => SetSimDefault(1, value, nameof(SimDefault2)); }
        public string SimDefault3 { get => GetSimDefault(2); set => SetSimDefault(2, value, nameof(SimDefault3)); }

        // ---- per-sim quick view (GameQuickView) ----

        /// <summary>Whether the selected sim has its own quick view (the quick
        /// view modules shown while a button is held). Checkbox toggle — off
        /// falls back to the global quick view on the Buttons tab.</summary>
        public bool SimQuickEnabled
        {
            // True only for a real sim with an entry in GameQuickView.
            get => selectedSimKey != null
                   && plugin?.Settings.GameQuickView?.ContainsKey(selectedSimKey) == true;
            set
            {
                if (selectedSimKey == null) return;
                var s = plugin.Settings;
                if (s.GameQuickView == null) s.GameQuickView = new Dictionary<string, int[]>();
                if (value)
                {
                    // Enabling seeds the entry from the three global quick view modules. An
                    // existing entry is kept.
                    if (!s.GameQuickView.ContainsKey(selectedSimKey))
                        s.GameQuickView[selectedSimKey] = new int[] {
                            s.QuickViewModule1, s.QuickViewModule2, s.QuickViewModule3 };
                }
                else
                {
                    // Disabling drops the entry, so the global quick view applies again.
                    s.GameQuickView.Remove(selectedSimKey);
                }
                plugin.SaveSettings();
                Notify(nameof(SimQuickEnabled));
                Notify(nameof(SimQuick1));
                Notify(nameof(SimQuick2));
                Notify(nameof(SimQuick3));
                Notify(nameof(SimConfigInfo));
            }
        }

        /// <summary>
        /// Needs at least three entries, one per quick view slot.
        /// </summary>
        private int[] SimQuickEntry()
        {
            if (selectedSimKey != null
                && plugin?.Settings.GameQuickView != null
                && plugin.Settings.GameQuickView.TryGetValue(selectedSimKey, out var q)
                && q != null && q.Length >= 3)
                return q;
            return null;
        }

        // combo items: 0 = (off), 1..23 = module; stored -1 = off
        private int GetSimQuick(int i)
        {
            // With no entry, the global quick view values are shown.
            var q = SimQuickEntry();
            var s = plugin?.Settings;
            // The fallbacks -1, -1 and 5 are the same ones QuickView1 to QuickView3 use when there
            // is no plugin.
            int idx = q == null
                ? (i == 0 ? s?.QuickViewModule1 ?? -1
                   : i == 1 ? s?.QuickViewModule2 ?? -1
                   : s?.QuickViewModule3 ?? 5)
                : q[i];
            // Stored values outside -1 to AvailableModules - 1 are shown as off.
            if (idx < -1 || idx >= ModuleSlotsModule.AvailableModules) idx = -1;
            // Shifts by one for the combo, so stored -1 becomes item 0 "(off)" and stored 5
            // becomes item 6.
            return idx + 1;
        }

        /// <summary>
        /// A value below 0 is what a ComboBox with no selection reports, and it is ignored. Writes
        /// only happen while an entry exists.
        /// </summary>
        private void SetSimQuick(int i, int value, string prop)
        {
            var q = SimQuickEntry();
            if (q == null || value < 0) return;
            // Combo item 3 is stored as module index 2. Item 0 is stored as -1, meaning off.
            q[i] = value - 1;
            plugin.SaveSettings();
            Notify(prop);
        }

        /// <summary>
        /// SimQuick1 to SimQuick3 hold combo indexes, not module indexes.
        /// </summary>
        public int SimQuick1 { get => GetSimQuick(0); set => SetSimQuick(0, value, nameof(SimQuick1)); }
        public int SimQuick2 { get => GetSimQuick(1); set => SetSimQuick(1, value, nameof(SimQuick2)); }
        public int SimQuick3 { get => GetSimQuick(2); set => SetSimQuick(2, value, nameof(SimQuick3)); }

        // ---- per-sim tile layout (GameTileProfiles) ----

        /// <summary>Whether the selected sim has its own tile layout. Checkbox
        /// toggle — turning it on copies the current tile layout into the sim
        /// profile (applied live when that sim is running).</summary>
        public bool SimTilesEnabled
        {
            // True only for a real sim with an entry in GameTileProfiles.
            get => selectedSimKey != null
                   && plugin?.Settings.GameTileProfiles?.ContainsKey(selectedSimKey) == true;
            set
            {
                if (selectedSimKey == null) return;
                var s = plugin.Settings;
                if (s.GameTileProfiles == null) s.GameTileProfiles = new Dictionary<string, int[]>();
                if (value)
                {
                    // An existing profile is left as it is when the box is ticked again.
                    if (!s.GameTileProfiles.ContainsKey(selectedSimKey))
                    {
                        // Seeds the five-tile profile from the live tile indexes.
                        s.GameTileProfiles[selectedSimKey] = new int[] {
                            s.SetupTile1Index, s.SetupTile2Index, s.SetupTile3Index,
                            s.SetupTile4Index, s.SetupTile5Index };
                        // The seeded values equal the live tiles, so this mainly drops the running
                        // sim's per-car layouts and signals the change. It only acts when the sim
                        // is running.
                        ApplySimTilesLive();
                    }
                }
                else
                {
                    // Removing the profile leaves the live tiles as they are.
                    s.GameTileProfiles.Remove(selectedSimKey);
                }
                plugin.SaveSettings();
                Notify(nameof(SimTilesEnabled));
                Notify(nameof(SimTile1));
                Notify(nameof(SimTile2));
                Notify(nameof(SimTile3));
                Notify(nameof(SimTile4));
                Notify(nameof(SimTile5));
                Notify(nameof(SimConfigInfo));
            }
        }

        /// <summary>
        /// Needs at least five entries, one per tile.
        /// </summary>
        private int[] SimTilesEntry()
        {
            if (selectedSimKey != null
                && plugin?.Settings.GameTileProfiles != null
                && plugin.Settings.GameTileProfiles.TryGetValue(selectedSimKey, out var t)
                && t != null && t.Length >= 5)
                return t;
            return null;
        }

        /// <summary>
        /// Without a profile this shows the live tiles, or 0 to 4 when there is no plugin.
        /// ClampTile turns out-of-range values into tile 0.
        /// </summary>
        private string GetSimTile(int i)
        {
            var t = SimTilesEntry();
            var s = plugin?.Settings;
            int idx = t == null
                ? (i == 0 ? s?.SetupTile1Index ?? 0
                   : i == 1 ? s?.SetupTile2Index ?? 1
                   : i == 2 ? s?.SetupTile3Index ?? 2
                   : i == 3 ? s?.SetupTile4Index ?? 3
                   : s?.SetupTile5Index ?? 4)
                : t[i];
            return SetupTileNames[ClampTile(idx)];
        }

        /// <summary>
        /// Ignored while no profile exists or when the name is not in SetupTileNames.
        /// </summary>
        private void SetSimTile(int i, string value, string prop)
        {
            var t = SimTilesEntry();
            int idx = Array.IndexOf(SetupTileNames, value);
            if (t == null || idx < 0) return;
            t[i] = idx;
            // Applied before the save, so the saved settings already hold the new live tile
            // indexes when the sim is running.
            ApplySimTilesLive();
            plugin.SaveSettings();
            Notify(prop);
        }

        /// <summary>Apply the selected sim's tile profile to the live tiles when
        /// that sim is the one currently running (otherwise the next car change
        /// picks it up). Any per-car sets of the running sim are dropped so the
        /// fresh profile applies instead of the old per-car layout. Also signals
        /// other views that the settings changed.</summary>
        private void ApplySimTilesLive()
        {
            var t = SimTilesEntry();
            var s = plugin?.Settings;
            // Acts only while the selected sim is the one running. Otherwise the profile waits in
            // the settings.
            if (t == null || s == null || selectedSimKey != plugin.CurrentGameName) return;
            s.SetupTile1Index = ClampTile(t[0]);
            s.SetupTile2Index = ClampTile(t[1]);
            s.SetupTile3Index = ClampTile(t[2]);
            s.SetupTile4Index = ClampTile(t[3]);
            s.SetupTile5Index = ClampTile(t[4]);
            if (s.CarTileMemory != null)
            {
                // Keys are collected first and removed afterwards, because a Dictionary cannot be
                // changed while its Keys are being enumerated.
                var remove = new List<string>();
                foreach (var k in s.CarTileMemory.Keys)
                    if (k.StartsWith(selectedSimKey + "|")) remove.Add(k);
                foreach (var k in remove) s.CarTileMemory.Remove(k);
            }
            // Pushes the new tile indexes to the dashboard widgets when a CoreModule instance
            // exists.
            CoreModule.Instance?.UiTilesChanged();
            // This event also reaches this view's own refresh, which rebuilds the car list so the
            // dropped cars disappear, except the car being driven.
            IxnenexPlugin.RaiseSettingsExternallyChanged();
        }

        /// <summary>
        /// SimTile1 to SimTile5 edit tile 0 to 4 of the selected sim's profile.
        /// </summary>
        public string SimTile1 { get => GetSimTile(0); set => SetSimTile(0, value, nameof(SimTile1)); }
        public string SimTile2 { get => GetSimTile(1); set => SetSimTile(1, value, nameof(SimTile2)); }
        public string SimTile3 { get => GetSimTile(2); set => SetSimTile(2, value, nameof(SimTile3)); }
        public string SimTile4 { get => GetSimTile(3); set => SetSimTile(3, value, nameof(SimTile4)); }
        public string SimTile5 { get => GetSimTile(4); set => SetSimTile(4, value, nameof(SimTile5)); }

        // The editable car combo's selection box can go empty when the selected
        // entry moves to a new list position; a later keystroke would then search
        // from nothing and match the first item. Re-applying the selection
        // refreshes the box.
        private void HealCarComboSelection()
        {
            // Guards against a call before the named combo exists.
            if (CarCombo == null) return;
            var sel = CarCombo.SelectedItem;
            // A selected item with visible text in the box needs no repair.
            if (sel != null && !string.IsNullOrEmpty(CarCombo.SelectionBoxItem as string)) return;
            SimHub.Logging.Current.Info("IXNENEX CarCombo: healing empty selection box");
            // When SelectedSimCar is not in the list, IndexOf returns -1, and Max turns that into
            // 0, the "Default Settings" entry.
            int desired = Math.Max(0, SimCarNames.IndexOf(SelectedSimCar));
            // Setting -1 first forces a real selection change, so the box repaints even when the
            // wanted index equals the current one.
            CarCombo.SelectedIndex = -1;
            CarCombo.SelectedIndex = desired;
        }

        // ---- per-sim-car tile layout ----

        /// <summary>Car whose tile layout is edited for the selected sim;
        /// null = "Default Settings".</summary>
        private string selectedCarKey;
        /// <summary>
        /// The first car entry. SelectedSimCar maps it to the null key.
        /// </summary>
        private const string DefaultVehicle = "Default Settings";

        /// <summary>Car dropdown: "Default Settings" first (the sim-profile
        /// entry), then the sim's known cars.</summary>
        public ObservableCollection<string> SimCarNames { get; }
            = new ObservableCollection<string> { DefaultVehicle };

        /// <summary>
        /// Example: with "LMU" selected and running in "Porsche 963", this returns "Porsche 963".
        /// With "IRacing" selected, a null key, or an empty car model, it returns null.
        /// </summary>
        private string CurrentCarFor(string simKey)
            => simKey != null && simKey == plugin?.CurrentGameName
               && !string.IsNullOrEmpty(plugin?.CurrentCarModel)
               ? plugin.CurrentCarModel : null;

        /// <summary>
        /// Rebuilds the car list before notifying SelectedSimCar, so the selected name is already
        /// an item when the combo re-reads it.
        /// </summary>
        private void CarSelectionChanged()
        {
            // Also ensures the driven car of the running sim is listed before it becomes the
            // selection.
            RebuildSimCarNames();
            Notify(nameof(SelectedSimCar));
            Notify(nameof(IsCarSelected));
            Notify(nameof(SimCarHasLayout));
            Notify(nameof(SimCarTile1));
            Notify(nameof(SimCarTile2));
            Notify(nameof(SimCarTile3));
            Notify(nameof(SimCarTile4));
            Notify(nameof(SimCarTile5));
            // The info line counts stored cars, so it is refreshed here too.
            Notify(nameof(SimConfigInfo));
            // heal once the rebuilt list and bindings have settled
            Dispatcher.BeginInvoke(new Action(HealCarComboSelection),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Builds the wanted list: "Default Settings", then, for a real sim, the sorted and
        /// de-duplicated car names from its "sim|car" keys plus the car being driven. The
        /// collection is then edited in place rather than cleared, so entries that stay are never
        /// removed from the combo.
        /// </summary>
        private void RebuildSimCarNames()
        {
            var names = new List<string> { DefaultVehicle };
            if (selectedSimKey != null)
            {
                var cars = new SortedSet<string>();
                var mem = plugin?.Settings.CarTileMemory;
                if (mem != null)
                    foreach (var k in mem.Keys)
                        if (k != null && k.StartsWith(selectedSimKey + "|")
                            && k.Length > selectedSimKey.Length + 1)
                            cars.Add(k.Substring(selectedSimKey.Length + 1));
                string current = CurrentCarFor(selectedSimKey);
                // The driven car is listed even before it has a stored layout.
                if (current != null) cars.Add(current);
                names.AddRange(cars);
            }
            // Walks backwards from the end so removals do not shift the indexes still to be
            // checked. Index 0, the Default entry, is never removed.
            for (int i = SimCarNames.Count - 1; i >= 1; i--)
                if (!names.Contains(SimCarNames[i])) SimCarNames.RemoveAt(i);
            // Inserts each missing name at its target position. Example: [Default, A, C] with
            // target [Default, A, B, C] inserts B at 2. Both lists are sorted, so the result
            // matches the target.
            for (int i = 1; i < names.Count; i++)
                if (i >= SimCarNames.Count || SimCarNames[i] != names[i]) SimCarNames.Insert(i, names[i]);
        }

        public string SelectedSimCar
        {
            // The null key shows as "Default Settings".
            get => selectedCarKey ?? DefaultVehicle;
            set
            {
                // A null from the binding is ignored and the current car is kept.
                if (value == null) return;
                // "Default Settings" is stored as the null key.
                string key = value == DefaultVehicle ? null : value;
                // Selecting the same car again does nothing.
                if (key == selectedCarKey) return;
                selectedCarKey = key;
                CarSelectionChanged();
            }
        }

        /// <summary>Tile grid editable only when a concrete seen/known car is
        /// selected. Default is a profile-memory selection, not a car memory.</summary>
        public bool IsCarSelected => selectedCarKey != null;

        /// <summary>
        /// False for "Default Settings" and for a car without a stored five-tile array.
        /// </summary>
        public bool SimCarHasLayout => CarTilesEntry() != null;

        /// <summary>
        /// Example: "LMU" with "Porsche 963" gives "LMU|Porsche 963". The fallback sim or the
        /// Default car gives null.
        /// </summary>
        private string SelectedCarMemoryKey()
        {
            if (selectedSimKey == null || selectedCarKey == null) return null;
            return selectedSimKey + "|" + selectedCarKey;
        }

        /// <summary>
        /// Returns the stored array only when it exists and has at least five entries.
        /// </summary>
        private int[] CarTilesEntry()
        {
            var memKey = SelectedCarMemoryKey();
            if (memKey != null
                && plugin?.Settings.CarTileMemory != null
                && plugin.Settings.CarTileMemory.TryGetValue(memKey, out var t)
                && t != null && t.Length >= 5)
                return t;
            return null;
        }

        /// <summary>
        /// The lookup goes from the car's own layout, to the sim profile, to the live tiles, so a
        /// car without a layout shows what it would inherit.
        /// </summary>
        private string GetCarTile(int i)
        {
            var t = CarTilesEntry() ?? SimTilesEntry();
            var s = plugin?.Settings;
            int idx = t == null
                ? (i == 0 ? s?.SetupTile1Index ?? 0
                   : i == 1 ? s?.SetupTile2Index ?? 1
                   : i == 2 ? s?.SetupTile3Index ?? 2
                   : i == 3 ? s?.SetupTile4Index ?? 3
                   : s?.SetupTile5Index ?? 4)
                : t[i];
            return SetupTileNames[ClampTile(idx)];
        }

        private void SetCarTile(int i, string value, string prop)
        {
            int idx = Array.IndexOf(SetupTileNames, value);
            var memKey = SelectedCarMemoryKey();
            // Ignored for "Default Settings", the fallback sim or an unknown tile name.
            if (idx < 0 || memKey == null) return;
            var s = plugin.Settings;
            // The dictionary is created on first use, as in the per-sim sections.
            if (s.CarTileMemory == null) s.CarTileMemory = new Dictionary<string, int[]>();
            // A missing, null or short entry is replaced by a new five-tile array.
            if (!s.CarTileMemory.TryGetValue(memKey, out var t) || t == null || t.Length < 5)
            {
                // first edit of this car's layout: fork the currently shown tiles
                t = new int[5];
                for (int k = 0; k < 5; k++)
                    t[k] = ClampTile(Array.IndexOf(SetupTileNames, GetCarTile(k)));
                s.CarTileMemory[memKey] = t;
            }
            // Example: with the sim profile [3, 1, 0, 2, 4], picking tile index 6 for the second
            // tile stores [3, 6, 0, 2, 4].
            t[i] = idx;
            // The edit reaches the dashboard at once only for the car being driven.
            ApplyCarTilesLive();
            plugin.SaveSettings();
            Notify(prop);
            // The first edit creates the layout, so the delete button and the info line re-read.
            Notify(nameof(SimCarHasLayout));
            Notify(nameof(SimConfigInfo));
        }

        private void ApplyCarTilesLive()
        {
            var t = CarTilesEntry();
            // Returns unless the selected car is the one being driven in the selected, running
            // sim. CurrentCarFor returns null in every other case.
            if (t == null || selectedCarKey != CurrentCarFor(selectedSimKey)) return;
            var s = plugin.Settings;
            s.SetupTile1Index = ClampTile(t[0]);
            s.SetupTile2Index = ClampTile(t[1]);
            s.SetupTile3Index = ClampTile(t[2]);
            s.SetupTile4Index = ClampTile(t[3]);
            s.SetupTile5Index = ClampTile(t[4]);
            // Pushes the new tiles to the widgets, then lets other views re-read.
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
            var memKey = SelectedCarMemoryKey();
            // Does nothing for the Default entry or when no car memory exists.
            if (memKey == null || plugin.Settings.CarTileMemory == null) return;
            // After the removal, the car inherits the sim profile or the live tiles again. The
            // live tiles themselves are not changed here.
            plugin.Settings.CarTileMemory.Remove(memKey);
            plugin.SaveSettings();
            // A car that is not being driven would vanish from the rebuilt list, so the selection
            // falls back to Default. The driven car stays selected.
            if (selectedCarKey != CurrentCarFor(selectedSimKey)) selectedCarKey = null;
            CarSelectionChanged();
        }

        /// <summary>Quick view module choices (items: 0 = off, 1..23 = module).</summary>
        public string[] QuickViewChoices
        {
            // Builds a new array of AvailableModules + 1 entries on each read. Index 0 is "(off)".
            get
            {
                var c = new string[1 + ModuleSlotsModule.AvailableModules];
                c[0] = "(off)";
                for (int i = 0; i < ModuleSlotsModule.AvailableModules; i++)
                    c[i + 1] = ModuleSlotsModule.ModuleNames[i];
                return c;
            }
        }

        /// <summary>
        /// The global quick view. Combo item equals the stored module + 1, so stored -1 shows as
        /// "(off)".
        /// </summary>
        public int QuickView1
        {
            get => (plugin?.Settings.QuickViewModule1 ?? -1) + 1;
            // -1 from a combo with no selection is ignored. Other items are stored shifted down by
            // one.
            set { if (value >= 0) { plugin.Settings.QuickViewModule1 = value - 1; Changed(nameof(QuickView1)); } }
        }

        public int QuickView2
        {
            get => (plugin?.Settings.QuickViewModule2 ?? -1) + 1;
            set { if (value >= 0) { plugin.Settings.QuickViewModule2 = value - 1; Changed(nameof(QuickView2)); } }
        }

        public int QuickView3
        {
            // The no-plugin fallback 5 shows as item 6, the same as GetSimQuick's third fallback.
            get => (plugin?.Settings.QuickViewModule3 ?? 5) + 1;
            set { if (value >= 0) { plugin.Settings.QuickViewModule3 = value - 1; Changed(nameof(QuickView3)); } }
        }

        // ---- settings export / import ----

        private void ExportSettings_Click(object sender, RoutedEventArgs e)
        {
            // The file name is only a default suggestion in the dialog.
            var dlg = new SaveFileDialog
            {
                Title = "Export IXNENEX settings",
                Filter = "IXNENEX settings (*.json)|*.json",
                FileName = "ixnenex-settings.json"
            };
            // A cancelled dialog writes nothing.
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // Serialises the live settings object with Json.NET and overwrites an existing
                    // file.
                    File.WriteAllText(dlg.FileName,
                        JsonConvert.SerializeObject(plugin.Settings, Formatting.Indented));
                }
                catch (Exception ex)
                {
                    // Write errors are shown to the user instead of being thrown out of the click
                    // handler.
                    MessageBox.Show("Export failed: " + ex.Message, "IXNENEX Plugin");
                }
            }
        }

        private void ImportSettings_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Import IXNENEX settings",
                Filter = "IXNENEX settings (*.json)|*.json"
            };
            // A cancelled dialog leaves the settings as they are.
            if (dlg.ShowDialog() != true) return;

            try
            {
                // Read or parse errors go to the message box below. In that case ReplaceSettings
                // is not called.
                var incoming = JsonConvert.DeserializeObject<IxnenexSettings>(File.ReadAllText(dlg.FileName));
                plugin.ReplaceSettings(incoming);
                // The toggle rows and every binding re-read from the replaced settings object.
                RefreshAll();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Import failed: " + ex.Message, "IXNENEX Plugin");
            }
        }

        private void ResetSettings_Click(object sender, RoutedEventArgs e)
        {
            // Nothing changes unless the user answers Yes.
            if (MessageBox.Show("Reset all IXNENEX settings to defaults?", "IXNENEX Plugin",
                    MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;

            // A fresh IxnenexSettings carries the class defaults.
            plugin.ReplaceSettings(new IxnenexSettings());
            // Same refresh as after an import.
            RefreshAll();
        }

        private void RefreshAll()
        {
            // Rebuild toggle rows (they read live settings) and push each to
            // the grid (empty name = all properties).
            SimModuleToggles = BuildSimModuleToggles();
            // The selected sim and car keys are kept, so the per-sim sections show the new
            // settings for the same selection.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        /// <summary>
        /// Shown in the view as a fixed string.
        /// </summary>
        public string VersionText => "IXNENEX Plugin 0.47.0";

        /// <summary>
        /// Shows the plugin's ContractVersion and the property prefix.
        /// </summary>
        public string ContractText
            => $"Property contract version {IxnenexPlugin.ContractVersion} (prefix IxnenexPlugin.*)";

        // ---- driver settings ----

        /// <summary>Bundled dash fonts.</summary>
        public string[] AvailableFonts { get; } =
            new[] { "Roboto", "Lato", "Open Sans", "Cousine", "Sui Generis" };

        /// <summary>Font-preview: the selected font from the DashFonts folder
        /// beside the plugin; Segoe UI if it can't be loaded.</summary>
        public FontFamily DashFontFamily
        {
            get
            {
                try
                {
                    // The DashFonts folder is looked up next to the plugin assembly file.
                    string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // Uses a WPF font reference of the form base URI plus "./#Family". Example:
                    // DriverFont "Lato" looks for a font family named Lato in the DashFonts
                    // folder.
                    return new FontFamily(
                        new Uri("file:///" + dir.Replace('\\', '/') + "/DashFonts/"),
                        "./#" + DriverFont);
                }
                catch
                {
                    // Only an exception while building the FontFamily leads here.
                    return new FontFamily("Segoe UI");
                }
            }
        }

        public string DriverFont
        {
            // Falls back to Roboto when there is no plugin or the setting is null.
            get => plugin?.Settings.DriverFont ?? "Roboto";
            set
            {
                // A blank or whitespace value is stored as Roboto, so the preview always names a
                // family.
                plugin.Settings.DriverFont = string.IsNullOrWhiteSpace(value) ? "Roboto" : value;
                Changed(nameof(DriverFont));
                // The preview depends on the font name, so it is notified after the name is saved.
                Notify(nameof(DashFontFamily));
            }
        }

        public bool IdleShowDriver
        {
            // Shown by default when there is no plugin.
            get => plugin?.Settings.IdleShowDriver ?? true;
            set { plugin.Settings.IdleShowDriver = value; Changed(nameof(IdleShowDriver)); }
        }

        /// <summary>
        /// The number and name are stored exactly as typed, without trimming.
        /// </summary>
        public string DriverNumber
        {
            get => plugin?.Settings.DriverNumber ?? "";
            set { plugin.Settings.DriverNumber = value; Changed(nameof(DriverNumber)); }
        }

        public string DriverName
        {
            get => plugin?.Settings.DriverName ?? "";
            set { plugin.Settings.DriverName = value; Changed(nameof(DriverName)); }
        }

        /// <summary>
        /// The hex strings are read-only here. They change through the *ColorValue properties below
        /// and are notified from there.
        /// </summary>
        public string NumberColor => plugin?.Settings.NumberColor ?? "#FFA71A";
        public string NameColor => plugin?.Settings.NameColor ?? "#FFFFFF";
        public string AccentColor => plugin?.Settings.AccentColor ?? "#FFA71A";

        public bool IdleShowBackground
        {
            get => plugin?.Settings.IdleShowBackground ?? false;
            set { plugin.Settings.IdleShowBackground = value; Changed(nameof(IdleShowBackground)); }
        }

        public string IdleBackgroundPath
        {
            // Stores whatever path is given. Nothing here checks that the file exists.
            get => plugin?.Settings.IdleBackgroundPath ?? "";
            set { plugin.Settings.IdleBackgroundPath = value; Changed(nameof(IdleBackgroundPath)); }
        }

        private void BrowseBackground_Click(object sender, RoutedEventArgs e)
        {
            // The filter only limits what the dialog lists.
            var dlg = new OpenFileDialog
            {
                Title = "Select idle screen background image",
                Filter = "Images (*.png;*.jpg;*.jpeg;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.gif;*.webp"
            };
            if (dlg.ShowDialog() != true) return;

            // Goes through the property, so the path is saved and notified.
            IdleBackgroundPath = dlg.FileName;
            // Picking an image also turns the background on, and leaves it alone if it is already
            // on.
            if (!IdleShowBackground) IdleShowBackground = true;
        }

        // ---- lap review ----

        public string[] DeltaSources { get; } = new[] { "SimHub (recommended)", "Game default" };

        /// <summary>
        /// Order matches LapReviewMode: 0 means practice and qualifying only, 1 means always.
        /// </summary>
        public string[] LapReviewModes { get; } = new[] { "Only Practice & Quali", "Always" };

        /// <summary>0 = SimHub timing, 1 = game default.</summary>
        public int DeltaSource
        {
            get => plugin?.Settings.DeltaSource ?? 0;
            // -1 from a combo with no selection is ignored.
            set { if (value >= 0) { plugin.Settings.DeltaSource = value; Changed(nameof(DeltaSource)); } }
        }

        public bool LapReviewEnabled
        {
            get => plugin?.Settings.LapReviewEnabled ?? true;
            set { plugin.Settings.LapReviewEnabled = value; Changed(nameof(LapReviewEnabled)); }
        }

        public int LapReviewDurationS
        {
            // No range check. The fallback is 8 when there is no plugin.
            get => plugin?.Settings.LapReviewDurationS ?? 8;
            set { plugin.Settings.LapReviewDurationS = value; Changed(nameof(LapReviewDurationS)); }
        }

        /// <summary>0 = only in Practice / Qualify, 1 = always.</summary>
        public int LapReviewMode
        {
            get => plugin?.Settings.LapReviewMode ?? 0;
            // -1 from a combo with no selection is ignored, as for DeltaSource.
            set { if (value >= 0) { plugin.Settings.LapReviewMode = value; Changed(nameof(LapReviewMode)); } }
        }

        // ---- overlays ----

        public bool NightModeEnabled
        {
            get => plugin?.Settings.NightModeEnabled ?? true;
            set { plugin.Settings.NightModeEnabled = value; Changed(nameof(NightModeEnabled)); }
        }

        public bool PitLaneAlertEnabled
        {
            get => plugin?.Settings.PitLaneAlertEnabled ?? true;
            set { plugin.Settings.PitLaneAlertEnabled = value; Changed(nameof(PitLaneAlertEnabled)); }
        }

        public bool IgnitionOffScreenEnabled
        {
            get => plugin?.Settings.IgnitionOffScreenEnabled ?? false;
            // The only overlay here that defaults to off.
            set { plugin.Settings.IgnitionOffScreenEnabled = value; Changed(nameof(IgnitionOffScreenEnabled)); }
        }

        public bool AlertViewEnabled
        {
            get => plugin?.Settings.AlertViewEnabled ?? true;
            set { plugin.Settings.AlertViewEnabled = value; Changed(nameof(AlertViewEnabled)); }
        }

        public int AlertDurationMs
        {
            // Stored without a range check. The fallback is 1000 when there is no plugin.
            get => plugin?.Settings.AlertDurationMs ?? 1000;
            set { plugin.Settings.AlertDurationMs = value; Changed(nameof(AlertDurationMs)); }
        }

        public double FuelMarginL
        {
            get => plugin?.Settings.FuelMarginL ?? 0.0;
            // Rounded to one decimal with Math.Round's default half-to-even rule, so 2.37 becomes
            // 2.4 and 2.25 becomes 2.2.
            set { plugin.Settings.FuelMarginL = Math.Round(value, 1); Changed(nameof(FuelMarginL)); }
        }

        public int TyreAvgLaps
        {
            get => plugin?.Settings.TyreAvgLaps ?? 2;
            // Stored without a range check.
            set { plugin.Settings.TyreAvgLaps = value; Changed(nameof(TyreAvgLaps)); }
        }

        // ---- raceroom (rounded) modules ----

        public string[] RoundFieldNames => CoreModule.RoundFieldNames;
        public string[] RoundTyreModes => CoreModule.RoundTyreModes;

        /// <summary>
        /// Any index outside CoreModule.RoundFieldNames becomes field 0.
        /// </summary>
        private static int ClampRf(int i) => i >= 0 && i < CoreModule.RoundFieldNames.Length ? i : 0;

        private string GetRf(int idx) => RoundFieldNames[ClampRf(idx)];
        /// <summary>
        /// An unknown name returns -1 from IndexOf, and Max turns it into field 0, so no negative
        /// index is stored.
        /// </summary>
        private int SetRf(string v) => Math.Max(0, Array.IndexOf(RoundFieldNames, v));

        /// <summary>
        /// The four round fields fall back to 0, 1, 3 and 5 when there is no plugin. The setters
        /// save directly and again through Changed.
        /// </summary>
        public string RoundField1 { get => GetRf(plugin?.Settings.RoundField1 ?? 0); set { plugin.Settings.RoundField1 = SetRf(value); plugin.SaveSettings(); Changed(nameof(RoundField1)); } }
        public string RoundField2 { get => GetRf(plugin?.Settings.RoundField2 ?? 1); set { plugin.Settings.RoundField2 = SetRf(value); plugin.SaveSettings(); Changed(nameof(RoundField2)); } }
        public string RoundField3 { get => GetRf(plugin?.Settings.RoundField3 ?? 3); set { plugin.Settings.RoundField3 = SetRf(value); plugin.SaveSettings(); Changed(nameof(RoundField3)); } }
        public string RoundField4 { get => GetRf(plugin?.Settings.RoundField4 ?? 5); set { plugin.Settings.RoundField4 = SetRf(value); plugin.SaveSettings(); Changed(nameof(RoundField4)); } }

        public string RoundTyreMode
        {
            // An out-of-range stored index is shown as mode 0.
            get { int i = plugin?.Settings.RoundTyreMode ?? 0; return RoundTyreModes[i < 0 || i >= RoundTyreModes.Length ? 0 : i]; }
            // An unknown name is stored as mode 0.
            set { plugin.Settings.RoundTyreMode = Math.Max(0, Array.IndexOf(RoundTyreModes, value)); plugin.SaveSettings(); Changed(nameof(RoundTyreMode)); }
        }

        // ---- ultrawide tile ----

        public string[] UxlSideNames => CoreModule.UxlSideNames;

        /// <summary>
        /// An out-of-range index shows side 0.
        /// </summary>
        private string GetUxlSide(int i) => UxlSideNames[i < 0 || i >= UxlSideNames.Length ? 0 : i];

        /// <summary>
        /// Unknown names are stored as 0, and every change saves. Both sides fall back to entry 0.
        /// </summary>
        public string UxlSide1 { get => GetUxlSide(plugin?.Settings.UxlSide1Index ?? 0); set { plugin.Settings.UxlSide1Index = Math.Max(0, Array.IndexOf(UxlSideNames, value)); plugin.SaveSettings(); Changed(nameof(UxlSide1)); } }
        public string UxlSide2 { get => GetUxlSide(plugin?.Settings.UxlSide2Index ?? 0); set { plugin.Settings.UxlSide2Index = Math.Max(0, Array.IndexOf(UxlSideNames, value)); plugin.SaveSettings(); Changed(nameof(UxlSide2)); } }

        public string MxlTyreMode
        {
            // Uses the same mode names as the round modules, with its own stored index.
            get { int i = plugin?.Settings.MxlTyreMode ?? 0; return RoundTyreModes[i < 0 || i >= RoundTyreModes.Length ? 0 : i]; }
            set { plugin.Settings.MxlTyreMode = Math.Max(0, Array.IndexOf(RoundTyreModes, value)); plugin.SaveSettings(); Changed(nameof(MxlTyreMode)); }
        }

        // ---- SimGrid CALENDAR (upcoming sessions; Grid Pass only) ----

        public string SimGridCalendarUrl
        {
            get => plugin?.Settings.SimGridCalendarUrl ?? "";
            // Trimmed before saving. Null is stored as an empty string.
            set { plugin.Settings.SimGridCalendarUrl = (value ?? "").Trim(); Changed(nameof(SimGridCalendarUrl)); }
        }

        // ---- rating module sources (leave empty to disable) ----

        public string LfmUserId
        {
            get => plugin?.Settings.LfmUserId ?? "";
            // All rating source fields are trimmed and store null as an empty string.
            set { plugin.Settings.LfmUserId = (value ?? "").Trim(); Changed(nameof(LfmUserId)); }
        }

        public string R3eUserId
        {
            get => plugin?.Settings.R3eUserId ?? "";
            set { plugin.Settings.R3eUserId = (value ?? "").Trim(); Changed(nameof(R3eUserId)); }
        }

        public string SimGridChampionships
        {
            get => plugin?.Settings.SimGridChampionships ?? "";
            set { plugin.Settings.SimGridChampionships = (value ?? "").Trim(); Changed(nameof(SimGridChampionships)); }
        }

        public string SimGridGameFilter
        {
            get => plugin?.Settings.SimGridGameFilter ?? "";
            set { plugin.Settings.SimGridGameFilter = (value ?? "").Trim(); Changed(nameof(SimGridGameFilter)); }
        }

        public string SimGridDriverId
        {
            get => plugin?.Settings.SimGridDriverId ?? "";
            set { plugin.Settings.SimGridDriverId = (value ?? "").Trim(); Changed(nameof(SimGridDriverId)); }
        }

        public bool SimGridEnabled
        {
            get => plugin?.Settings.SimGridEnabled ?? true;
            // Saved directly and again through Changed.
            set { plugin.Settings.SimGridEnabled = value; plugin.SaveSettings(); Changed(nameof(SimGridEnabled)); }
        }

        // ---- module slots ----

        public string[] ModuleNames => ModuleSlotsModule.ModuleNames;

        public string Slot1Module
        {
            // The fallbacks 0, 1 and 2 give each slot a different module when there is no plugin.
            get => ModuleNames[Clamp(plugin?.Settings.Slot1Index ?? 0)];
            // Unlike the round fields, an unknown name stores -1 here. The getter's Clamp shows it
            // as module 0.
            set { plugin.Settings.Slot1Index = Array.IndexOf(ModuleNames, value); Changed(nameof(Slot1Module)); }
        }

        public string Slot2Module
        {
            get => ModuleNames[Clamp(plugin?.Settings.Slot2Index ?? 1)];
            // As with slot 1, an unknown name stores -1, which the getter shows as module 0.
            set { plugin.Settings.Slot2Index = Array.IndexOf(ModuleNames, value); Changed(nameof(Slot2Module)); }
        }

        public string Slot3Module
        {
            get => ModuleNames[Clamp(plugin?.Settings.Slot3Index ?? 2)];
            set { plugin.Settings.Slot3Index = Array.IndexOf(ModuleNames, value); Changed(nameof(Slot3Module)); }
        }

        public string[] RallyModuleNames => ModuleSlotsModule.RallyModuleNames;

        public string RallySlot1Module
        {
            // Rally slots use their own shorter name list and their own clamp.
            get => RallyModuleNames[ClampRally(plugin?.Settings.RallySlot1Index ?? 0)];
            // An unknown name stores -1, which ClampRally shows as rally entry 0.
            set { plugin.Settings.RallySlot1Index = Array.IndexOf(RallyModuleNames, value); Changed(nameof(RallySlot1Module)); }
        }

        public string RallySlot2Module
        {
            get => RallyModuleNames[ClampRally(plugin?.Settings.RallySlot2Index ?? 1)];
            set { plugin.Settings.RallySlot2Index = Array.IndexOf(RallyModuleNames, value); Changed(nameof(RallySlot2Module)); }
        }

        /// <summary>
        /// Any index outside RallyModuleNames becomes 0.
        /// </summary>
        private static int ClampRally(int i) =>
            i >= 0 && i < ModuleSlotsModule.RallyModuleNames.Length ? i : 0;

        // ---- setup tiles (race profile) ----

        public string[] SetupTileNames => CoreModule.SetupTileNames;

        /// <summary>
        /// Any index outside CoreModule.SetupTileNames becomes tile 0. Every tile getter here uses
        /// it.
        /// </summary>
        private static int ClampTile(int i) =>
            i >= 0 && i < CoreModule.SetupTileNames.Length ? i : 0;

        /// <summary>An edit made in THIS view pushes the widgets instantly.</summary>
        private void TileChangedByUi(string prop)
        {
            // Unlike most setters, tile edits also push to the widgets. Changed then saves once
            // more and notifies.
            plugin.SaveSettings();
            CoreModule.Instance?.UiTilesChanged();
            Changed(prop);
        }

        /// <summary>
        /// An unknown name stores -1, which the getter shows as tile 0. The fallbacks are 0 to 4 in
        /// tile order.
        /// </summary>
        public string SetupTile1 { get => SetupTileNames[ClampTile(plugin?.Settings.SetupTile1Index ?? 0)]; set { plugin.Settings.SetupTile1Index = Array.IndexOf(SetupTileNames, value); TileChangedByUi(nameof(SetupTile1)); } }
        public string SetupTile2 { get => SetupTileNames[ClampTile(plugin?.Settings.SetupTile2Index ?? 1)]; set { plugin.Settings.SetupTile2Index = Array.IndexOf(SetupTileNames, value); TileChangedByUi(nameof(SetupTile2)); } }
        public string SetupTile3 { get => SetupTileNames[ClampTile(plugin?.Settings.SetupTile3Index ?? 2)]; set { plugin.Settings.SetupTile3Index = Array.IndexOf(SetupTileNames, value); TileChangedByUi(nameof(SetupTile3)); } }
        public string SetupTile4 { get => SetupTileNames[ClampTile(plugin?.Settings.SetupTile4Index ?? 3)]; set { plugin.Settings.SetupTile4Index = Array.IndexOf(SetupTileNames, value); TileChangedByUi(nameof(SetupTile4)); } }
        public string SetupTile5 { get => SetupTileNames[ClampTile(plugin?.Settings.SetupTile5Index ?? 4)]; set { plugin.Settings.SetupTile5Index = Array.IndexOf(SetupTileNames, value); TileChangedByUi(nameof(SetupTile5)); } }

        // ---- center module ----

        public string[] CenterStyleNames => CoreModule.CenterStyleNames;

        /// <summary>
        /// Any index outside CenterStyleNames becomes style 0.
        /// </summary>
        private static int ClampCenterStyle(int i) =>
            i >= 0 && i < CoreModule.CenterStyleNames.Length ? i : 0;

        public string CenterStyle
        {
            get => CenterStyleNames[ClampCenterStyle(plugin?.Settings.CenterStyleIndex ?? 0)];
            // An unknown name stores -1, which the getter shows as style 0.
            set { plugin.Settings.CenterStyleIndex = Array.IndexOf(CenterStyleNames, value); Changed(nameof(CenterStyle)); }
        }

        /// <summary>On = slots start on the module last used. Off = every sim
        /// start applies the start modules. Global — not per sim.</summary>
        public bool UseLastKnownModuleState
        {
            get => plugin?.Settings.UseLastKnownModuleState ?? true;
            // Global switch, saved at once. The start-module section describes it.
            set { plugin.Settings.UseLastKnownModuleState = value; plugin.SaveSettings(); Changed(nameof(UseLastKnownModuleState)); }
        }

        public bool PerCarTileMemory
        {
            get => plugin?.Settings.PerCarTileMemory ?? true;
            // Controls whether layouts are remembered per car. The layouts already stored in
            // CarTileMemory are not touched here.
            set { plugin.Settings.PerCarTileMemory = value; plugin.SaveSettings(); Changed(nameof(PerCarTileMemory)); }
        }

        public bool SmartTileDefaults
        {
            // Saved at once, like the other global tile switches.
            get => plugin?.Settings.SmartTileDefaults ?? true;
            set { plugin.Settings.SmartTileDefaults = value; plugin.SaveSettings(); Changed(nameof(SmartTileDefaults)); }
        }

        /// <summary>
        /// ModuleNames must hold at least AvailableModules entries for these indexes to be valid.
        /// </summary>
        private static int Clamp(int i)
            => i >= 0 && i < ModuleSlotsModule.AvailableModules ? i : 0;

        // ---- colour pickers (bound to the hex strings) ----

        public Color? NumberColorValue
        {
            // A null or unreadable hex falls back to the orange from ParseColor.
            get => ParseColor(NumberColor);
            // Only a real colour is written. A null still calls SaveSettings and notifies, and the
            // hex string is notified so bound swatches repaint.
            set { if (value.HasValue) plugin.Settings.NumberColor = ToHex(value.Value); Changed(nameof(NumberColorValue)); Notify(nameof(NumberColor)); }
        }

        public Color? NameColorValue
        {
            get => ParseColor(NameColor);
            // Same pattern as the number colour.
            set { if (value.HasValue) plugin.Settings.NameColor = ToHex(value.Value); Changed(nameof(NameColorValue)); Notify(nameof(NameColor)); }
        }

        public Color? AccentColorValue
        {
            get => ParseColor(AccentColor);
            // Same pattern as the number colour.
            set { if (value.HasValue) plugin.Settings.AccentColor = ToHex(value.Value); Changed(nameof(AccentColorValue)); Notify(nameof(AccentColor)); }
        }

        private static Color? ParseColor(string hex)
        {
            // Parses any colour string ColorConverter accepts, including names and #RRGGBB.
            try { return (Color)ColorConverter.ConvertFromString(hex?.Trim()); }
            catch { return Color.FromRgb(255, 167, 26); }
        }

        /// <summary>
        /// Writes #RRGGBB and drops alpha. Example: Color 255, 167, 26 gives "#FFA71A".
        /// </summary>
        private static string ToHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        // ---- plumbing ----

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The common setter tail: save first, then notify. With no plugin it only notifies.
        /// </summary>
        private void Changed(string name)
        {
            plugin?.SaveSettings();
            Notify(name);
        }

        /// <summary>
        /// Notifies without saving. Used for derived values and for values another step has already
        /// saved.
        /// </summary>
        private void Notify(string name)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
