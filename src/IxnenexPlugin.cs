/*
 * Hosts a set of data modules and the persisted settings they share. Init loads the settings
 * stored under the "GeneralSettings" key and passes them through Migrate. It then publishes the
 * version properties, builds the module list and initializes each module with this plugin and the
 * plugin manager. On each DataUpdate it records the game name and car model, then hands the same
 * GameData to every module in list order. End shuts the modules down and then saves the settings,
 * and ReplaceSettings swaps in a migrated object and saves it immediately.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GameReaderCommon;
using Newtonsoft.Json;
using Ixnenex.Plugin.Modules;
using Ixnenex.Plugin.UI;
using SimHub.Plugins;

namespace Ixnenex.Plugin
{
    [PluginDescription("Companion plugin for IXNENEX dashboards")]
    [PluginAuthor("IXNENEX")]
    [PluginName("IXNENEX Plugin")]
    public class IxnenexPlugin : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        /// <summary>
        /// Written to the log at startup and published as the "Version" property, so both report
        /// the same string.
        /// </summary>
        public const string PluginVersion = "0.46.2";
        // Schema version of the published properties contract.
        public const int ContractVersion = 1;

        public PluginManager PluginManager { get; set; }
        public IxnenexSettings Settings { get; private set; }
        /// <summary>
        /// The icon is rendered on first access and the same cached image is returned afterwards.
        /// </summary>
        public ImageSource PictureIcon => IconFactory.MenuIcon;
        public string LeftMenuTitle => "IXNENEX";

        // Game name and car model, maintained on the DataUpdate thread.
        public string CurrentGameName { get; private set; } = "";
        /// <summary>
        /// Like CurrentGameName, this is never null: missing data is stored as an empty string.
        /// </summary>
        public string CurrentCarModel { get; private set; } = "";

        /// <summary>
        /// This event is static, so subscribers hear it from any plugin instance; the
        /// null-conditional invoke makes raising it harmless when nobody has subscribed.
        /// </summary>
        public static event Action SettingsExternallyChanged;
        internal static void RaiseSettingsExternallyChanged() { SettingsExternallyChanged?.Invoke(); }

        /// <summary>
        /// The empty array means DataUpdate and End do nothing, rather than throw, if they run
        /// before Init has built the real list.
        /// </summary>
        private IPluginModule[] modules = new IPluginModule[0];

        public void Init(PluginManager pluginManager)
        {
            // First line in the SimHub log for every session — proves the expected version is loaded.
            SimHub.Logging.Current.Info($"IXNENEX Plugin {PluginVersion} starting");
            // When nothing is stored yet, the factory supplies defaults; Migrate then stamps the
            // schema version on either result.
            Settings = IxnenexSettings.Migrate(this.ReadCommonSettings("GeneralSettings",
                () => new IxnenexSettings()));
            // The lambdas are evaluated whenever the property is read, not copied once.
            this.AttachDelegate("Version", () => PluginVersion);
            this.AttachDelegate("Contract.Version", () => ContractVersion);
            // The array order fixes the order of every module's Init, DataUpdate and End calls.
            modules = new IPluginModule[]
            {
                new CoreModule(),
                new LapHistoryModule(),
                new ModuleSlotsModule(),
                new AlertsModule(),
                new EnergyModule(),
                new IRatingModule(),
                new PlatformRatingsModule(),
                new DuelModule(),
                new GhostModule(),
                new LmuConditionModule()
            };
            // Each module receives this plugin, which gives it access to Settings, CurrentGameName
            // and CurrentCarModel.
            foreach (var module in modules)
                module.Init(this, pluginManager);
        }

        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            CurrentGameName = data.GameName ?? "";
            // NewData can be null, in which case the null-conditional yields null and the value
            // falls back to an empty string.
            CurrentCarModel = data.NewData?.CarModel ?? "";
            // The data is passed by ref down the chain, so any reassignment made by one module is
            // what the later modules receive.
            for (int i = 0; i < modules.Length; i++)
                modules[i].DataUpdate(ref data);
        }

        public void End(PluginManager pluginManager)
        {
            // Settings are saved only after every module's End has returned, so changes made
            // during End are included in the saved copy.
            foreach (var module in modules)
                module.End();
            SaveSettings();
        }

        public void SaveSettings()
        {
            // Uses the same key that Init reads from.
            this.SaveCommonSettings("GeneralSettings", Settings);
        }

        // Replace the whole settings object and persist.
        public void ReplaceSettings(IxnenexSettings settings)
        {
            // A null argument becomes a default settings object; the result is migrated and
            // persisted before returning.
            Settings = IxnenexSettings.Migrate(settings ?? new IxnenexSettings());
            SaveSettings();
        }

        public Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            // Each call builds a new control that holds a reference to this plugin.
            return new SettingsControl(this);
        }
    }

    /// <summary>
    /// Serialized as one object under "GeneralSettings"; the property initializers are the values a
    /// new instance starts with, as in Init and ReplaceSettings.
    /// </summary>
    public class IxnenexSettings
    {
        public const int CurrentSchemaVersion = 1;

        /// <summary>
        /// Whatever value is stored here, Migrate overwrites it with CurrentSchemaVersion.
        /// </summary>
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        public int LapReviewMode { get; set; }
        public int DeltaSource { get; set; }
        public bool IgnitionOffScreenEnabled { get; set; }
        public double FuelMarginL { get; set; }
        public bool IdleShowBackground { get; set; }
        public bool IdleShowDriver { get; set; } = true;
        public string DriverNumber { get; set; } = "";
        public string DriverName { get; set; } = "";
        public string NumberColor { get; set; } = "#FFA71A";
        public string NameColor { get; set; } = "#FFFFFF";
        public string AccentColor { get; set; } = "#FFA71A";
        public string DriverFont { get; set; } = "Roboto";
        public bool LapReviewEnabled { get; set; } = true;
        public int LapReviewDurationS { get; set; } = 8;
        public bool NightModeEnabled { get; set; } = true;
        public bool PitLaneAlertEnabled { get; set; } = true;
        public bool AlertViewEnabled { get; set; } = true;
        public int AlertDurationMs { get; set; } = 1000;
        public int TyreAvgLaps { get; set; } = 2;
        public string LfmUserId { get; set; } = "";
        public string R3eUserId { get; set; } = "";
        public bool SimGridEnabled { get; set; } = true;
        public string SimGridCalendarUrl { get; set; } = "";
        public string SimGridChampionships { get; set; } = "";
        public string SimGridGameFilter { get; set; } = "";
        public string SimGridDriverId { get; set; } = "";
        public bool GermanHints { get; set; }
        // Not in the settings window: when set (e.g. "http://127.0.0.1:8870"), it replaces the
        // scheme and host of the LFM, RaceRoom and SimGrid addresses.
        public string PlatformBaseUrl { get; set; } = "";

        public string IdleBackgroundPath { get; set; } = "";

        // Overlay selections (integer indices into option lists)
        public int Slot1Index { get; set; } = 0;
        public int Slot2Index { get; set; } = 1;
        public int Slot3Index { get; set; } = 2;
        public int RoundField1 { get; set; } = 0;
        public int RoundField2 { get; set; } = 1;
        public int RoundField3 { get; set; } = 3;
        public int RoundField4 { get; set; } = 5;
        public int RoundTyreMode { get; set; }
        public int MxlTyreMode { get; set; }
        public int UxlSide1Index { get; set; } = 0;
        public int UxlSide2Index { get; set; }
        public int RallySlot1Index { get; set; } = 0;
        public int RallySlot2Index { get; set; } = 1;
        public int CenterStyleIndex { get; set; } = 0;

        // Setup tile selections (integer indices into option lists)
        public int SetupTile1Index { get; set; } = 0;
        public int SetupTile2Index { get; set; } = 1;
        public int SetupTile3Index { get; set; } = 2;
        public int SetupTile4Index { get; set; } = 3;
        public int SetupTile5Index { get; set; } = 4;

        public bool TileSchemaV2 { get; set; }
        public bool TileSchemaV3 { get; set; }
        public bool DebugFakeLaps { get; set; }
        public bool UseLastKnownModuleState { get; set; } = true;

        public Dictionary<string, int[]> GameSlotDefaults { get; set; } = new Dictionary<string, int[]>();

        public bool PerCarTileMemory { get; set; } = true;
        public Dictionary<string, int[]> CarTileMemory { get; set; } = new Dictionary<string, int[]>();

        public Dictionary<string, int[]> GameTileProfiles { get; set; } = new Dictionary<string, int[]>();

        public Dictionary<string, int> CarCapabilities { get; set; } = new Dictionary<string, int>();

        public bool SmartTileDefaults { get; set; } = true;

        /// <summary>
        /// Seven flags, all of them on by default.
        /// </summary>
        public bool[] ModuleActive { get; set; } = new bool[] { true, true, true, true, true, true, true };
        public Dictionary<string, bool[]> GameModuleActive { get; set; } = new Dictionary<string, bool[]>();

        // Per-slot module flags: one ModuleActive-style array for each of the 3 slots.
        public bool[][] SlotModuleActive { get; set; }
        /// <summary>
        /// Unlike SlotModuleActive, which has no initializer and starts null, this dictionary
        /// starts empty.
        /// </summary>
        public Dictionary<string, bool[][]> GameSlotModuleActive { get; set; } = new Dictionary<string, bool[][]>();

        // Quick View modules; -1 means "none" (unfilled slot).
        public int QuickViewModule1 { get; set; } = -1;
        public int QuickViewModule2 { get; set; } = -1;
        /// <summary>
        /// The third Quick View slot starts filled with module 5, while the first two start empty
        /// at -1.
        /// </summary>
        public int QuickViewModule3 { get; set; } = 5;

        public Dictionary<string, int[]> GameQuickView { get; set; } = new Dictionary<string, int[]>();

        /// <summary>
        /// Returns a fresh default object for null input; otherwise it mutates the same instance
        /// and returns it with all values kept except SchemaVersion, e.g. a loaded value of 0 comes
        /// back as 1.
        /// </summary>
        public static IxnenexSettings Migrate(IxnenexSettings loaded)
        {
            if (loaded == null)
                return new IxnenexSettings();
            loaded.SchemaVersion = CurrentSchemaVersion;
            return loaded;
        }
    }
}
