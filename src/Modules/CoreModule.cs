/*
 * Manages the plugin's core dashboard state. At start-up it migrates and range-checks persisted
 * layout settings and publishes them as SimHub properties and actions. On each telemetry update it
 * chooses which five setup tiles show for the current game and car, and learns per-car capability
 * flags. A car's layout comes from per-car memory, then a per-game profile, and otherwise from
 * probing which data sources carry live values while the car moves. Any later change to the five
 * tile indices, detected against a snapshot, is written back to per-car memory. Init must run
 * first, since DataUpdate and the actions read the plugin reference it stores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Ixnenex.Plugin.Models;
using SimHub.Plugins;

namespace Ixnenex.Plugin.Modules
{
    public class CoreModule : IPluginModule
    {
        /// <summary>
        /// Position in this array is the tile index kept in settings and in every per-car and
        /// per-game layout, so inserting or reordering names shifts all saved layouts; the schema
        /// migrations handle such shifts. Its length also sizes probeSeen and bounds ClampTile.
        /// </summary>
        public static readonly string[] SetupTileNames = { "TC", "TC2", "ABS", "BB", "MAP", "BOOST", "MIX", "ERS", "SOC", "REGEN", "EBRK", "FARB", "RARB", "WING", "Diff Entry", "Diff Mid", "Diff Exit", "TCS", "PBB", "WATER", "OIL", "OIL P", "(off)" };
        /// <summary>
        /// Indices into this array are stored as CenterStyleIndex; ClampCenterStyle resets anything
        /// outside it to 0.
        /// </summary>
        public static readonly string[] CenterStyleNames = { "Gear + Speed", "Speed + Gear", "Gear + RPM" };
        /// <summary>
        /// Bounds the four RoundField indices through ClampRoundField; an out-of-range value falls
        /// back to 0 (Lap Time).
        /// </summary>
        public static readonly string[] RoundFieldNames = { "Lap Time", "Best Lap", "Last Lap", "Water", "Oil", "Fuel", "Fuel/Lap", "Fuel Laps" };
        /// <summary>
        /// Its length bounds both RoundTyreMode and MxlTyreMode, and the NextMxlTyreMode action
        /// cycles through its three entries.
        /// </summary>
        public static readonly string[] RoundTyreModes = { "Tyre temps", "Brake temps", "Off" };
        // UXL cells: which field the standings table shows in each position's right-side slot.
        public static readonly string[] UxlSideNames = { "Standings", "Relative", "Tyres + Brakes", "Duel track", "Duel class" };
        // Numeric tiles only show on the widget when the car + game actually expose a live source for them.
        // Entry: (tile index, data-core source, mode: 0 = present, 1 = value > 0, 2 = value >= 0, 3 = Assetto Corsa only, value > 0)
        private static readonly (int Tile, string Path, int Mode)[] TileProbes = {
            (0, "DataCorePlugin.GameData.TCLevel", 1),   // TC
            (1, "DataCorePlugin.GameData.TCCut", 0),   // RaceRoom tc_cut_level; rF2 uses Telemetry.dcTractionControl2, Graphics.TCCut in AC
            (1, "DataCorePlugin.GameRawData.Telemetry.dcTractionControl2", 0),
            (1, "DataCorePlugin.GameRawData.Graphics.TCCut", 0),
            (1, "DataCorePlugin.GameRawData.PlayerNativeTelemetry.mTCCut", 0),
            (1, "DataCorePlugin.GameRawData.Graphics.electronics.tc_cut_level", 0),
            (2, "DataCorePlugin.GameData.ABSLevel", 1),  // ABS
            (3, "DataCorePlugin.GameData.BrakeBias", 1),
            (4, "DataCorePlugin.GameData.EngineMap", 2),
            (4, "DataCorePlugin.GameRawData.SessionData.CarSetup.Chassis.InCarDials.EngineMapSetting", 0),
            (5, "DataCorePlugin.GameData.TurboLevel", 0),
            (5, "DataCorePlugin.GameRawData.Telemetry.dcBoostLevel", 0),
            (6, "DataCorePlugin.GameRawData.Telemetry.dcFuelMixture", 0),
            (6, "DataCorePlugin.GameRawData.PlayerCarStatusData.m_fuelMix", 0), // F1 fuelMix
            (7, "DataCorePlugin.GameRawData.Telemetry.dcMGUKDeployMode", 0),
            (7, "DataCorePlugin.GameRawData.PlayerCarStatusData.m_ersDeployMode", 0),
            (7, "DataCorePlugin.GameRawData.mErsDeploymentMode", 0),
            (7, "DataCorePlugin.GameRawData.Physics.ErsPowerLevel", 3),         // AC: kers_input 0..1; > 0 when present and charged
            (8, "DataCorePlugin.GameRawData.Telemetry.EnergyERSBatteryPct", 0),
            (8, "DataCorePlugin.GameRawData.PlayerCarStatusData.m_ersStoreEnergy", 0),
            (8, "DataCorePlugin.GameRawData.Physics.KersCharge", 3),            // AC: battery 0..1
            (9, "DataCorePlugin.GameRawData.Telemetry.dcMGUKRegenGain", 0),
            (10, "DataCorePlugin.GameRawData.Telemetry.dcEngineBraking", 0),
            (10, "DataCorePlugin.GameRawData.Physics.EngineBrake", 3),          // AC: 0..1
            (11, "DataCorePlugin.GameRawData.Telemetry.dcAntiRollFront", 0),
            (12, "DataCorePlugin.GameRawData.Telemetry.dcAntiRollRear", 0),
            (13, "DataCorePlugin.GameRawData.Telemetry.dcRearWing", 0),
            (13, "DataCorePlugin.GameRawData.Telemetry.dcWingRear", 0),
            (14, "DataCorePlugin.GameRawData.Telemetry.dcDiffEntry", 0),
            (15, "DataCorePlugin.GameRawData.Telemetry.dcDiffMiddle", 0),
            (16, "DataCorePlugin.GameRawData.Telemetry.dcDiffExit", 0),
            (17, "DataCorePlugin.GameRawData.PlayerNativeTelemetry.mTCSlip", 0),
            (18, "DataCorePlugin.GameRawData.Telemetry.dcPeakBrakeBias", 0),
            (19, "DataCorePlugin.GameData.WaterTemperature", 1), (20, "DataCorePlugin.GameData.OilTemperature", 1), (21, "DataCorePlugin.GameData.OilPressure", 1)
        };
        // Smart defaults: assigned from the probe set so the widget only ever shows tiles with live data.
        private static readonly int[] TilePriority = { 0, 1, 2, 3, 4, 7, 8, 6, 18, 10, 9, 17, 5, 13, 14, 15, 16, 11, 12, 19, 20, 21 };

        // ERS action tiles by express presence paths only. The value paths (m_ersStoreEnergy,
        // m_ersDeployMode, KersCharge, ...) are filled, telemetry-kept defaults in the game's packet and must
        // never be presence signals.
        private static readonly string[] ErsPresencePaths = { "DataCorePlugin.GameRawData.Telemetry.dcMGUKDeployMode" };
        /// <summary>
        /// Five tile indices as last applied or seen. DataUpdate compares the settings against it
        /// on each tick to tell a driver's edit from one this class made, so every path that writes
        /// tiles itself calls Snapshot afterwards.
        /// </summary>
        private readonly int[] lastTiles = new int[5];
        /// <summary>
        /// One flag per tile index. A flag set by ProbeTick stays set until the next probe starts
        /// and clears the array.
        /// </summary>
        private readonly bool[] probeSeen = new bool[SetupTileNames.Length];
        /// <summary>
        /// True between press and release of the HandbrakeInput mapping.
        /// </summary>
        private bool handbrakeHeld;
        /// <summary>
        /// Set in Init; all other methods reach settings and PluginManager through it.
        /// </summary>
        private IxnenexPlugin plugin;
        // "(off)" was inserted at index 19 before WATER/OIL/OIL P; persisted on/after it shifts by +2.
        private const int OldOffIndex = 19;
        /// <summary>
        /// Migrate19 remaps only the exact value 19 to 21; every other stored index is left as it
        /// is.
        /// </summary>
        private const int NewOffIndex = 21;
        // TCS appended at 21 (after ERS rename); (off) and what follows shift by +1.
        private const int OldOffIndexV3 = 21;
        /// <summary>
        /// Migrate21 remaps only the exact value 21 to 22, the current position of "(off)". The V2
        /// step runs first, so a 19 stored before both steps becomes 21 and then 22.
        /// </summary>
        private const int NewOffIndexV3 = 22;
        /// <summary>
        /// Game and car whose change DataUpdate last handled. lastCar is set back to null whenever
        /// no car is tracked (game stopped, no car model, per-car memory off). This forces the next
        /// tick with a car into the change branch and tells UiTilesChanged that no car is seated.
        /// </summary>
        private string lastGame;
        private string lastCar;
        /// <summary>
        /// game|car key whose layout was last resolved. Unlike lastCar it is never cleared, so
        /// coming back to the same car skips resolving its layout again.
        /// </summary>
        private string lastAppliedKey;
        /// <summary>
        /// Probing runs only while this equals lastAppliedKey; null means no probe is pending.
        /// </summary>
        private string probeKey;          // per-car probe pending after a first visit (no saved layout)
        /// <summary>
        /// Counts only ticks on which the probe actually ran (speed above 30 km/h), not elapsed
        /// ticks; reset to 0 when a probe starts.
        /// </summary>
        private int probeTicks;
        /// <summary>
        /// Number of counted probe ticks after which ApplySmartDefaults picks tiles from what was
        /// seen.
        /// </summary>
        private const int ProbeTickTarget = 360;

        // Garage-save rule: a *UI* tiles-change saved while seated in no car is an intentional default,
        // so when the next car+game loads with per-car memory on, that layout is stamped onto the car.
        // A tile change *with* a car loaded is a distraction; only the probe's discoverable tiles (pure
        // derivations) are saved there.
        internal static CoreModule Instance { get; private set; }
        /// <summary>
        /// Set by UiTilesChanged when tiles change while lastCar is null. The next car change in
        /// DataUpdate consumes it and stores the current layout for that car instead of applying a
        /// saved one.
        /// </summary>
        private bool uiTilesChangedNoCar;
        /// <summary>
        /// Prefix for DRS_Status in DrsPresent.
        /// </summary>
        private const string IR = "DataCorePlugin.GameRawData.Telemetry.";
        /// <summary>
        /// Prefix for m_drsAllowed in DrsPresent.
        /// </summary>
        private const string F1S = "DataCorePlugin.GameRawData.PlayerCarStatusData.";
        /// <summary>
        /// Capability tracking keeps its own game and car, apart from lastGame and lastCar, because
        /// UpdateCapabilities runs even when per-car tile memory is off.
        /// </summary>
        private string capGame;
        private string capCar;
        /// <summary>
        /// Bits 1, 2 and 4 as listed above UpdateCapabilities; the Car.* properties read these bits
        /// directly.
        /// </summary>
        private int capFlags;
        /// <summary>
        /// Incremented on every call and not reset on a car change, so the first check for a new
        /// car comes within 30 calls.
        /// </summary>
        private int capTick;

        /// <summary>
        /// Property delegates read plugin.Settings only when queried, so later edits show without
        /// registering again.
        /// </summary>
        public void Init(IxnenexPlugin plugin, PluginManager pluginManager)
        {
            Instance = this;
            this.plugin = plugin;
            plugin.AddInputMapping("HandbrakeInput", (a, b) => handbrakeHeld = true, (a, b) => handbrakeHeld = false);
            plugin.AttachDelegate("Handbrake.Active", () => handbrakeHeld);

            var s = plugin.Settings;
            // Each migration runs once, is gated by a persisted flag and is saved straight away.
            // V2 must come first: an old "(off)" at 19 becomes 21 here, and the V3 step then moves
            // 21 to 22.
            if (!s.TileSchemaV2)
            {
                s.SetupTile1Index = Migrate19(s.SetupTile1Index); s.SetupTile2Index = Migrate19(s.SetupTile2Index);
                s.SetupTile3Index = Migrate19(s.SetupTile3Index); s.SetupTile4Index = Migrate19(s.SetupTile4Index);
                s.SetupTile5Index = Migrate19(s.SetupTile5Index);
                // Stored layouts are changed in place, array by array; a null dictionary or null
                // array is skipped.
                MigrateDict(s.CarTileMemory); MigrateDict(s.GameTileProfiles);
                s.TileSchemaV2 = true; plugin.SaveSettings();
            }
            if (!s.TileSchemaV3)
            {
                s.SetupTile1Index = Migrate21(s.SetupTile1Index); s.SetupTile2Index = Migrate21(s.SetupTile2Index);
                s.SetupTile3Index = Migrate21(s.SetupTile3Index); s.SetupTile4Index = Migrate21(s.SetupTile4Index);
                s.SetupTile5Index = Migrate21(s.SetupTile5Index);
                MigrateDictV3(s.CarTileMemory); MigrateDictV3(s.GameTileProfiles);
                s.TileSchemaV3 = true; plugin.SaveSettings();
            }
            // Any index outside the tile list, negative or too large, falls back to 0 (TC).
            s.SetupTile1Index = ClampTile(s.SetupTile1Index); s.SetupTile2Index = ClampTile(s.SetupTile2Index);
            s.SetupTile3Index = ClampTile(s.SetupTile3Index); s.SetupTile4Index = ClampTile(s.SetupTile4Index);
            s.SetupTile5Index = ClampTile(s.SetupTile5Index);
            s.CenterStyleIndex = ClampCenterStyle(s.CenterStyleIndex);
            plugin.AttachDelegate("Center.Style.Index", () => plugin.Settings.CenterStyleIndex);
            plugin.AttachDelegate("Setup.Tile1.Index", () => plugin.Settings.SetupTile1Index);
            plugin.AttachDelegate("Setup.Tile2.Index", () => plugin.Settings.SetupTile2Index);
            plugin.AttachDelegate("Setup.Tile3.Index", () => plugin.Settings.SetupTile3Index);
            plugin.AttachDelegate("Setup.Tile4.Index", () => plugin.Settings.SetupTile4Index);
            plugin.AttachDelegate("Setup.Tile5.Index", () => plugin.Settings.SetupTile5Index);
            plugin.AttachDelegate("Driver.Number", () => plugin.Settings.DriverNumber);
            plugin.AttachDelegate("Driver.Name", () => plugin.Settings.DriverName);
            // Worked out from the current name on every read, so renaming needs no refresh.
            plugin.AttachDelegate("Driver.ShortName", () => ShortName(plugin.Settings.DriverName));
            plugin.AttachDelegate("Driver.NumberColor", () => plugin.Settings.NumberColor);
            plugin.AttachDelegate("Driver.NameColor", () => plugin.Settings.NameColor);
            plugin.AttachDelegate("Driver.AccentColor", () => plugin.Settings.AccentColor);
            plugin.AttachDelegate("Driver.Font", () => plugin.Settings.DriverFont);
            plugin.AttachDelegate("Idle.ShowDriver", () => plugin.Settings.IdleShowDriver);
            plugin.AttachDelegate("Idle.ShowBackground", () => plugin.Settings.IdleShowBackground);
            plugin.AttachDelegate("Idle.BackgroundPath", () => plugin.Settings.IdleBackgroundPath);
            plugin.AttachDelegate("Timing.DeltaSource", () => plugin.Settings.DeltaSource);
            plugin.AttachDelegate("Ui.NightMode", () => plugin.Settings.NightModeEnabled);
            plugin.AttachDelegate("Ui.PitLaneAlert", () => plugin.Settings.PitLaneAlertEnabled);
            plugin.AttachDelegate("Ui.IgnitionOffScreen", () => plugin.Settings.IgnitionOffScreenEnabled);
            plugin.AttachDelegate("Fuel.MarginL", () => plugin.Settings.FuelMarginL);

            // An out-of-range round field falls back to 0, and a tyre mode falls back to 0 (Tyre
            // temps).
            s.RoundField1 = ClampRoundField(s.RoundField1); s.RoundField2 = ClampRoundField(s.RoundField2);
            s.RoundField3 = ClampRoundField(s.RoundField3); s.RoundField4 = ClampRoundField(s.RoundField4);
            if (s.RoundTyreMode < 0 || s.RoundTyreMode >= RoundTyreModes.Length) s.RoundTyreMode = 0;
            plugin.AttachDelegate("Round.Field1.Index", () => plugin.Settings.RoundField1);
            plugin.AttachDelegate("Round.Field2.Index", () => plugin.Settings.RoundField2);
            plugin.AttachDelegate("Round.Field3.Index", () => plugin.Settings.RoundField3);
            plugin.AttachDelegate("Round.Field4.Index", () => plugin.Settings.RoundField4);
            plugin.AttachDelegate("Round.TyreMode", () => plugin.Settings.RoundTyreMode);
            if (s.MxlTyreMode < 0 || s.MxlTyreMode >= RoundTyreModes.Length) s.MxlTyreMode = 0;
            plugin.AttachDelegate("Mxl.TyreMode", () => plugin.Settings.MxlTyreMode);
            // Cycles 0, 1, 2 and back to 0, then saves and raises the external-change
            // notification.
            plugin.AddAction("NextMxlTyreMode", (a, b) =>
            {
                var m = plugin.Settings; m.MxlTyreMode = ((m.MxlTyreMode + 1) % RoundTyreModes.Length);
                plugin.SaveSettings(); IxnenexPlugin.RaiseSettingsExternallyChanged(); });
            if (s.UxlSide1Index < 0 || s.UxlSide1Index >= UxlSideNames.Length) s.UxlSide1Index = 0;
            if (s.UxlSide2Index < 0 || s.UxlSide2Index >= UxlSideNames.Length) s.UxlSide2Index = 0;
            plugin.AttachDelegate("Uxl.Side1.Index", () => plugin.Settings.UxlSide1Index);
            plugin.AttachDelegate("Uxl.Side2.Index", () => plugin.Settings.UxlSide2Index);
            // Each Next/Prev pair steps one side by +1 or -1, wrapping at both ends.
            plugin.AddAction("NextUxlSide1", (a, b) => StepUxlSide(1, 1));
            plugin.AddAction("PrevUxlSide1", (a, b) => StepUxlSide(1, -1));
            plugin.AddAction("NextUxlSide2", (a, b) => StepUxlSide(2, 1));
            plugin.AddAction("PrevUxlSide2", (a, b) => StepUxlSide(2, -1));

            // Each property tests one bit of capFlags, so it changes as soon as UpdateCapabilities
            // loads or learns that bit.
            plugin.AttachDelegate("Car.SwapTcErs", () => (capFlags & 1) != 0);
            plugin.AttachDelegate("Car.SwapAbsDrs", () => (capFlags & 2) != 0);
            plugin.AttachDelegate("Car.Ot26", () => (capFlags & 4) != 0);
        }

        /// <summary>
        /// Adding n before the second modulo keeps the result non-negative: with n = 5, index 0 and
        /// dir -1 give ((-1 % 5) + 5) % 5 = 4. Any side other than 1 steps side 2.
        /// </summary>
        private void StepUxlSide(int side, int dir)
        {
            var s = plugin.Settings; int n = UxlSideNames.Length;
            if (side == 1) s.UxlSide1Index = ((s.UxlSide1Index + dir) % n + n) % n;
            else s.UxlSide2Index = ((s.UxlSide2Index + dir) % n + n) % n;
            plugin.SaveSettings(); IxnenexPlugin.RaiseSettingsExternallyChanged();
        }
        /// <summary>
        /// Records a change only while no car is tracked; a change made with a car seated is caught
        /// instead by DataUpdate's comparison with the snapshot.
        /// </summary>
        internal void UiTilesChanged() { if (lastCar == null) uiTilesChangedNoCar = true; }

        /// <summary>
        /// The early exits clear lastCar, which arms the car-change branch again and lets
        /// UiTilesChanged flag garage-time edits. Capabilities update before the per-car memory
        /// check, so they are learned either way.
        /// </summary>
        public void DataUpdate(ref GameReaderCommon.GameData data)
        {
            var s = plugin.Settings;
            if (!data.GameRunning || data.NewData == null) { lastCar = null; return; }
            var game = data.GameName; var car = data.NewData.CarModel;
            if (string.IsNullOrEmpty(car)) { lastCar = null; return; }
            UpdateCapabilities(s, game, car, data.NewData.TCLevel, data.NewData.ABSLevel);
            if (!s.PerCarTileMemory) { lastCar = null; return; }  // off = the old safe path (garage-menu game profile)

            // This branch always ends the tick after snapshotting, so probing and change detection
            // for a new car start on the next tick.
            if (car != lastCar || game != lastGame)
            {
                lastGame = game; lastCar = car;
                var key = game + "|" + car;
                // When the same game|car comes back after lastCar was cleared (menu, game paused,
                // memory toggled), nothing is reapplied and no probe restarts. Only the snapshot
                // is refreshed, unless the tiles were changed in the garage meanwhile.
                if (key != lastAppliedKey || uiTilesChangedNoCar)
                {
                    lastAppliedKey = key;
                    // Any probe left over from the previous car is dropped; one is started below
                    // only if no saved layout exists.
                    probeKey = null;
                    if (uiTilesChangedNoCar) // garage work with no car: adopt it for this car
                    {
                        uiTilesChangedNoCar = false;
                        // The snapshot is taken here because the return below skips the later one.
                        Snapshot(s);
                        s.CarTileMemory ??= new Dictionary<string, int[]>();
                        s.CarTileMemory[key] = (int[])lastTiles.Clone();
                        plugin.SaveSettings();
                        SimHub.Logging.Current.Info("IXNENEX Tiles: stored menu-time layout for " + key);
                        return; // applied layout stays as shown
                    }
                    // Stored arrays shorter than five entries are ignored, and each stored index
                    // is clamped into range before use.
                    if (s.CarTileMemory != null && s.CarTileMemory.TryGetValue(key, out var per) && per != null && per.Length >= 5)
                    {
                        s.SetupTile1Index = ClampTile(per[0]); s.SetupTile2Index = ClampTile(per[1]); s.SetupTile3Index = ClampTile(per[2]);
                        s.SetupTile4Index = ClampTile(per[3]); s.SetupTile5Index = ClampTile(per[4]);
                        plugin.SaveSettings(); IxnenexPlugin.RaiseSettingsExternallyChanged();
                        SimHub.Logging.Current.Info("IXNENEX Tiles: applied per-car layout for " + key);
                    }
                    else if (s.GameTileProfiles != null && s.GameTileProfiles.TryGetValue(game, out var prof) && prof != null && prof.Length >= 5)
                    {
                        s.SetupTile1Index = ClampTile(prof[0]); s.SetupTile2Index = ClampTile(prof[1]); s.SetupTile3Index = ClampTile(prof[2]);
                        s.SetupTile4Index = ClampTile(prof[3]); s.SetupTile5Index = ClampTile(prof[4]);
                        plugin.SaveSettings(); IxnenexPlugin.RaiseSettingsExternallyChanged();
                        SimHub.Logging.Current.Info("IXNENEX Tiles: applied game profile for " + game + " (" + car + ")");
                    }
                    else if (s.SmartTileDefaults)
                    {
                        // With no saved layout the tiles stay as they are for now, and a fresh
                        // probe starts with every seen flag cleared. With smart defaults off, the
                        // current tiles become this car's layout only once the driver changes
                        // them.
                        probeKey = lastAppliedKey; probeTicks = 0;
                        Array.Clear(probeSeen, 0, probeSeen.Length);
                    }
                }
                // Makes whatever is now applied the baseline, so a layout loaded above is not
                // mistaken for a driver edit on the next tick.
                Snapshot(s);
                return;
            }

            // Counts only ticks above 30 km/h and only for the car the probe started for. After
            // ProbeTickTarget such ticks the picks are applied and probing stops.
            if (probeKey != null && probeKey == lastAppliedKey && data.NewData.SpeedKmh > 30)
            {
                ProbeTick();
                if (++probeTicks >= ProbeTickTarget) { ApplySmartDefaults(s, game, car); probeKey = null; }
            }

            // Any difference from the snapshot, whatever its source, counts as the driver's
            // choice: it cancels a pending probe and is stored under this car's key.
            if (s.SetupTile1Index != lastTiles[0] || s.SetupTile2Index != lastTiles[1] || s.SetupTile3Index != lastTiles[2] ||
                s.SetupTile4Index != lastTiles[3] || s.SetupTile5Index != lastTiles[4])
            {
                probeKey = null; // the driver made a choice; stop overriding it during the probe window
                Snapshot(s);
                s.CarTileMemory ??= new Dictionary<string, int[]>();
                s.CarTileMemory[game + "|" + car] = (int[])lastTiles.Clone();
                plugin.SaveSettings();
                SimHub.Logging.Current.Info("IXNENEX Tiles: stored per-car layout for " + game + "|" + car);
            }
        }

        // Mark every tile whose source property shows a live value according to its probe mode.
        private void ProbeTick()
        {
            var pm = plugin.PluginManager;
            foreach (var p in TileProbes)
            {
                // Entries for one tile are alternatives, so once any of them marks the tile the
                // rest are skipped. Mode 3 entries are skipped outside Assetto Corsa, judged by
                // capGame, which UpdateCapabilities has already set this tick.
                if (probeSeen[p.Tile] || (p.Mode == 3 && capGame != "AssettoCorsa")) continue;
                var v = pm.GetPropertyValue(p.Path);
                // A missing property reads as null and never counts, whatever the mode.
                if (v == null) continue;
                if (p.Mode == 3)
                {
                    // Assetto Corsa live values: present only once they read above zero.
                    var d3 = ToDouble(v);
                    if (!double.IsNaN(d3) && d3 > 0d) probeSeen[p.Tile] = true;
                    continue;
                }
                if (p.Mode == 0)
                {
                    // Presence alone counts.
                    probeSeen[p.Tile] = true; continue;
                }
                // Modes 1 and 2 need a number, and a value that cannot convert is NaN and skipped.
                // Mode 1 needs more than zero, so a TC level of 0 does not count; mode 2 accepts
                // 0, so an engine map of 0 does.
                double d = ToDouble(v);
                if (double.IsNaN(d)) continue;
                if (p.Mode == 1 ? d > 0 : d >= 0) probeSeen[p.Tile] = true;
            }
        }

        /// <summary>
        /// Takes up to five seen tiles in TilePriority order, then fills the remaining slots with
        /// tiles 0 to 4 not already chosen. With only BB (3) and WATER (19) seen, the picks are 3
        /// and 19, and padding adds 0, 1 and 2. Padding always reaches five, because at most n of
        /// the five candidates are already used. The result is stored for this car and snapshotted,
        /// so change detection does not fire on it.
        /// </summary>
        private void ApplySmartDefaults(IxnenexSettings s, string game, string car)
        {
            var pick = new int[5];
            int n = 0;
            foreach (int t in TilePriority) { if (n < 5 && probeSeen[t]) pick[n++] = t; }
            for (int t = 0; t < 5 && n < 5; t++) // pad with the first tiles not already picked
            { bool used = false; for (int i = 0; i < n; i++) if (pick[i] == t) { used = true; break; } if (!used) pick[n++] = t; }
            s.SetupTile1Index = pick[0]; s.SetupTile2Index = pick[1]; s.SetupTile3Index = pick[2]; s.SetupTile4Index = pick[3]; s.SetupTile5Index = pick[4];
            Snapshot(s);
            s.CarTileMemory ??= new Dictionary<string, int[]>();
            s.CarTileMemory[game + "|" + car] = (int[])lastTiles.Clone();
            plugin.SaveSettings();
            IxnenexPlugin.RaiseSettingsExternallyChanged();
            SimHub.Logging.Current.Info("IXNENEX Tiles: smart defaults for " + game + "|" + car + ": " + SetupTileNames[pick[0]] + "," + SetupTileNames[pick[1]] + "," + SetupTileNames[pick[2]] + "," + SetupTileNames[pick[3]] + "," + SetupTileNames[pick[4]]);
        }

        /// <summary>
        /// Checked in order, first hit wins: an express presence path that exists at all, then
        /// mErsDeploymentMode of 1 or more, then, in Assetto Corsa only, a power level or charge
        /// above zero. An unreadable value is NaN and fails every comparison.
        /// </summary>
        private bool ErsPresent()
        {
            if (AnyPresent(ErsPresencePaths)) return true;
            var dep = ToDouble(plugin.PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.mErsDeploymentMode"));
            if (!double.IsNaN(dep) && dep >= 1) return true;
            if (capGame == "AssettoCorsa")
            {
                // kers_input is a pedal-linked level the extractor keeps 0..1; the live values are the
                // driver's current truth.
                var level = ToDouble(plugin.PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.Physics.ErsPowerLevel"));
                var charge = ToDouble(plugin.PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.Physics.KersCharge"));
                if ((!double.IsNaN(level) && level > 0) || (!double.IsNaN(charge) && charge > 0)) return true;
            }
            return false;
        }

        // Learned per car (game|car) and kept: a check every ~30 ticks switches a capability on.
        // Flags: 1 = TC/ERS swap, 2 = ABS/DRS swap (positions + right-hand sets), 4 = OT 2026 independent X/Z Mode controls.
        private void UpdateCapabilities(IxnenexSettings s, string game, string car, double tcLevel, double absLevel)
        {
            // On a car or game switch the flags are reloaded from settings, or set to 0 if none
            // are stored for that key.
            if (capCar != car || capGame != game)
            {
                capGame = game; capCar = car;
                var key = game + "|" + car;
                capFlags = s.CarCapabilities != null && s.CarCapabilities.TryGetValue(key, out var f) ? f : 0;
            }
            // Presence checks run only on every 30th call.
            if (++capTick % 30 != 0) return;   // ~1 s
            var next = capFlags;
            var ersp = ErsPresent();
            // Bits 1 and 2 are only ever set here, never cleared. Each is learned when the car
            // reports no TC (or ABS) level and exposes ERS (or DRS).
            if ((next & 1) == 0 && tcLevel <= 0 && ersp) next |= 1;
            if ((next & 2) == 0 && absLevel <= 0 && DrsPresent()) next |= 2;
            // F1 formula enum: 13 sets the OT flag. Without it, independent OT checks raise only owning cars.
            var formula = ToDouble(plugin.PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.PacketSessionData.m_formula"));
            // A readable formula alone decides bit 4, setting it for 13 and clearing it for any
            // other value. Only when the formula is unreadable do the OT checks count, and then
            // they can only set the bit.
            if (!double.IsNaN(formula)) next = ((int)formula == 13) ? next | 4 : next & ~4;
            else if ((next & 4) == 0 && Ot26Present()) next |= 4;
            // Settings are saved only when the flags actually change, so nothing is written while
            // they hold steady.
            if (next == capFlags) return;
            capFlags = next;
            s.CarCapabilities ??= new Dictionary<string, int>();
            s.CarCapabilities[game + "|" + car] = next;
            plugin.SaveSettings();
            SimHub.Logging.Current.Info(string.Format("IXNENEX Caps: learned {0}|{1} -> flags {2}", game, car, next));
        }

        /// <summary>
        /// True as soon as any path gives a non-null value; the value itself is not examined.
        /// </summary>
        private bool AnyPresent(string[] paths)
        {
            var pm = plugin.PluginManager;
            foreach (var p in paths) if (pm.GetPropertyValue(p) != null) return true;
            return false;
        }

        /// <summary>
        /// The first source that exists decides, even when it says no, so later sources are not
        /// consulted. For mDrsState odd values count: 3 gives true, 2 gives false, and -1 gives
        /// false because -1 % 2 is -1.
        /// </summary>
        private bool DrsPresent()
        {
            var pm = plugin.PluginManager;
            // R3E and rF2/LMU each expose a numeric tri-state; it wins so INOP stays non-swapped.
            var v = pm.GetPropertyValue(IR + "DRS_Status");
            // A DRS_Status that cannot convert reads as NaN, fails the comparison and returns
            // false.
            if (v != null) return ToDouble(v) >= 1;
            v = pm.GetPropertyValue("DataCorePlugin.GameRawData.StaticInfo.HasDRS");
            if (v != null) return ToDouble(v) > 0;
            if (pm.GetPropertyValue("DataCorePlugin.GameRawData.Physics.DrsEnabled") != null || pm.GetPropertyValue("DataCorePlugin.GameRawData.Physics.DrsAvailable") != null) return true; // AC live controls
            if (pm.GetPropertyValue("DataCorePlugin.GameRawData.PlayerCarTelemetryData.m_drs") != null ||
                pm.GetPropertyValue(F1S + "m_drsAllowed") != null) return true; // F1 controls/state
            v = pm.GetPropertyValue("DataCorePlugin.GameRawData.Drs.Equipped");
            if (v != null) return ToDouble(v) > 0;
            v = pm.GetPropertyValue("DataCorePlugin.GameRawData.mDrsState");
            if (v == null) return false;
            var d = ToDouble(v);
            return !double.IsNaN(d) && ((int)d % 2 == 1);
        }

        /// <summary>
        /// True if any of the four leaves reads 1 or more; missing or unreadable leaves are NaN and
        /// passed over.
        /// </summary>
        private bool Ot26Present()
        {
            var pm = plugin.PluginManager;
            foreach (var leaf in new[] { "m_activeAeroAvailable", "m_activeAeroMode", "m_overtakeAvailable", "m_overtakeActive" })
            {
                var v = ToDouble(pm.GetPropertyValue("DataCorePlugin.GameRawData.PlayerCarTelemetry2Data." + leaf));
                if (!double.IsNaN(v) && v >= 1) return true;
            }
            return false;
        }

        /// <summary>
        /// Null, and anything Convert cannot turn into a number, both give NaN, which callers test
        /// for. Invariant culture makes a string such as "1.5" parse the same under any system
        /// locale.
        /// </summary>
        private static double ToDouble(object v)
        {
            if (v == null) return double.NaN;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return double.NaN; }
        }

        /// <summary>
        /// Callers store lastTiles.Clone(), so a saved layout is never the array that later
        /// snapshots overwrite.
        /// </summary>
        private void Snapshot(IxnenexSettings s)
        {
            lastTiles[0] = s.SetupTile1Index; lastTiles[1] = s.SetupTile2Index; lastTiles[2] = s.SetupTile3Index; lastTiles[3] = s.SetupTile4Index; lastTiles[4] = s.SetupTile5Index;
        }

        public void End() { }

        // A single driver nickname ("Mike") contributes itself; two or more ("Marcus Martinez" -> "M. MARTINEZ").
        internal static string ShortName(string fullName)
        {
            // Null, empty or blank names give an empty string. Splitting drops empty parts, so
            // extra spaces do not matter, and middle parts are ignored: "ab cd ef" gives "A. EF".
            if (string.IsNullOrWhiteSpace(fullName)) return "";
            var parts = fullName.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length == 1
                ? parts[0].ToUpperInvariant()
                : parts[0].Substring(0, 1).ToUpperInvariant() + ". " + parts[parts.Length - 1].ToUpperInvariant();
        }

        private static int Migrate19(int i) { return i == OldOffIndex ? NewOffIndex : i; }
        /// <summary>
        /// Rewrites each stored layout array in place; Init saves settings afterwards.
        /// </summary>
        private static void MigrateDict(Dictionary<string, int[]> d)
        {
            if (d == null) return;
            foreach (var v in d.Values) { if (v != null) for (int i = 0; i < v.Length; i++) v[i] = Migrate19(v[i]); }
        }
        private static int Migrate21(int i) { return i == OldOffIndexV3 ? NewOffIndexV3 : i; }
        private static void MigrateDictV3(Dictionary<string, int[]> d)
        {
            if (d == null) return;
            foreach (var v in d.Values) { if (v != null) for (int i = 0; i < v.Length; i++) v[i] = Migrate21(v[i]); }
        }
        /// <summary>
        /// An out-of-range index becomes 0 rather than the nearest valid end; the two helpers below
        /// follow the same rule for their own lists.
        /// </summary>
        private static int ClampTile(int i) { return i >= 0 && i < SetupTileNames.Length ? i : 0; }
        private static int ClampCenterStyle(int i) { return i >= 0 && i < CenterStyleNames.Length ? i : 0; }
        private static int ClampRoundField(int i) { return i >= 0 && i < RoundFieldNames.Length ? i : 0; }
    }
}
