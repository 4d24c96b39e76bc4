/*
 * Covers CoreModule's published values: the display options read from the settings object given to
 * Sim, the actions and held inputs that step and save them, and the range checks and schema
 * migration done at Init. It also covers the per-car state the module keeps. Setup tiles for a car
 * come from its layout remembered under the "game|car" key, else from the game's tile profile,
 * else from a probe of live sources. Car capabilities, such as the TC/ERS and ABS/DRS swaps, are
 * decided after 30 ticks on a car.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Ixnenex.Plugin.Modules;
using Xunit;

namespace IxnenexPlugin.Tests
{
    public class CoreModuleTests
    {
        [Fact]
        public void Display_options_come_from_the_settings_and_the_actions_and_handbrake_input_change_them()
        {
            using var sim = new Sim(new
            {
                DriverName = "Marcus Martinez", DriverNumber = "27", IdleShowDriver = false, IdleBackgroundPath = "/img/bg.png",
                NightModeEnabled = false, FuelMarginL = 1.5, RoundField3 = 6, MxlTyreMode = 2, UxlSide1Index = 0, CenterStyleIndex = 2,
            });
            // The first name shrinks to its initial and the surname is upper-cased.
            Assert.Equal("M. MARTINEZ", sim["Driver.ShortName"]);
            Assert.Equal("27", sim["Driver.Number"]);
            Assert.Equal(false, sim["Idle.ShowDriver"]);
            Assert.Equal("/img/bg.png", sim["Idle.BackgroundPath"]);
            Assert.Equal(false, sim["Ui.NightMode"]);
            Assert.Equal(1.5, sim["Fuel.MarginL"]);
            Assert.Equal(6, sim["Round.Field3.Index"]);
            Assert.Equal(2, sim["Center.Style.Index"]);

            // The tyre mode wraps forward from 2 to 0, and Uxl side 1 wraps back from 0 to 4. Two
            // steps forward from 4 then give 0 and 1.
            sim.Action("NextMxlTyreMode");
            Assert.Equal(0, sim["Mxl.TyreMode"]);
            sim.Action("PrevUxlSide1");
            Assert.Equal(4, sim["Uxl.Side1.Index"]);
            sim.Action("NextUxlSide1");
            sim.Action("NextUxlSide1");
            Assert.Equal(1, sim["Uxl.Side1.Index"]);
            // Each action also writes its new value back to the saved settings.
            Assert.Equal(0, sim.Saved.MxlTyreMode);
            Assert.Equal(1, sim.Saved.UxlSide1Index);

            // Handbrake.Active stays true while the input is held and clears on release.
            sim.Press("HandbrakeInput");
            Assert.Equal(true, sim["Handbrake.Active"]);
            sim.Release("HandbrakeInput");
            Assert.Equal(false, sim["Handbrake.Active"]);
        }

        [Fact]
        public void Out_of_range_saved_indices_are_clamped_to_zero_at_Init()
        {
            // Both schema flags are set, so migration leaves these values alone and only the range
            // checks act. Each listed index is out of range (23 for a tile, 3 for the centre
            // style, 8 for a round field, 5 for Uxl side 1, or a negative) and falls to 0, not to
            // the nearest valid value.
            using var sim = new Sim(new
            {
                TileSchemaV2 = true, TileSchemaV3 = true, SetupTile2Index = 23, CenterStyleIndex = 3, RoundField1 = -1, RoundField4 = 8,
                RoundTyreMode = 3, MxlTyreMode = -2, UxlSide1Index = 5, UxlSide2Index = -1,
            });
            foreach (var name in new[] { "Setup.Tile2.Index", "Center.Style.Index", "Round.Field1.Index", "Round.Field4.Index",
                         "Round.TyreMode", "Mxl.TyreMode", "Uxl.Side1.Index", "Uxl.Side2.Index" })
                Assert.Equal(0, sim[name]);
            // Tile 3 is not in the settings and keeps its default of 2; the default tiles run 0 to
            // 4.
            Assert.Equal(2, sim["Setup.Tile3.Index"]);
        }

        /// <summary>
        /// Sets the car model and runs the given number of ticks. A new model name counts as a car
        /// change.
        /// </summary>
        private static void Drive(Sim sim, string car, int ticks = 1)
        {
            sim.New.CarModel = car;
            sim.Tick(ticks);
        }

        [Fact]
        public void Setup_tiles_follow_the_car_the_game_profile_and_the_smart_defaults_probe()
        {
            using var sim = new Sim(new { GameTileProfiles = new Dictionary<string, int[]> { ["LMU"] = new[] { 7, 8, 9, 10, 11 } } });
            sim.Data.GameName = "IRacing";
            Drive(sim, "Porsche 963");
            // The tile chosen in the settings is picked up on the next tick and stored under this
            // game and car key, with the other four tiles at their defaults.
            sim.Settings.SetupTile1Index = 13;
            Drive(sim, "Porsche 963");
            Assert.Equal(new[] { 13, 1, 2, 3, 4 }, sim.Saved.CarTileMemory["IRacing|Porsche 963"]);

            Drive(sim, "Dallara P217");
            sim.Settings.SetupTile1Index = 5;
            Drive(sim, "Dallara P217");
            // Returning to the first car restores its remembered tile 1, which is 13, not the 5
            // set for the second car.
            Drive(sim, "Porsche 963");
            Assert.Equal(13, sim["Setup.Tile1.Index"]);

            // A change in the settings window with no car loaded is stored for the car that loads
            // next, even the same one, and is not stamped onto the car after it.
            sim.Data.GameRunning = false;
            sim.Tick();
            sim.Settings.SetupTile2Index = 9;
            // The settings window's handler is private, so the test reads the plugin's private
            // modules array and invokes UiTilesChanged on its single CoreModule by reflection.
            // Renaming either member breaks this test at run time, not at compile time.
            var modules = (object[])typeof(Ixnenex.Plugin.IxnenexPlugin).GetField("modules", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sim.Plugin);
            typeof(CoreModule).GetMethod("UiTilesChanged", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(modules.OfType<CoreModule>().Single(), null);
            sim.Data.GameRunning = true;
            Drive(sim, "Porsche 963");
            Assert.Equal(new[] { 13, 9, 2, 3, 4 }, sim.Saved.CarTileMemory["IRacing|Porsche 963"]);
            Drive(sim, "Dallara P217");
            Assert.Equal(new object[] { 5, 1, 2, 3, 4 }, Tiles(sim));

            sim.Data.GameName = "LMU";
            Drive(sim, "Ferrari 499P");
            Assert.Equal(new object[] { 7, 8, 9, 10, 11 }, Tiles(sim));

            // No layout for the car nor a profile for the game: after 360 ticks above 30 km/h the
            // tiles that read live are picked in priority order, padded with the first tiles.
            sim.Data.GameName = "AssettoCorsaCompetizione";
            sim.Prop("DataCorePlugin.GameData.BrakeBias", 55.5);
            sim.Prop("DataCorePlugin.GameRawData.Telemetry.dcFuelMixture", 1);
            sim.Prop("DataCorePlugin.GameData.TCLevel", 0);
            sim.New.SpeedKmh = 20;
            // At 20 km/h, below the 30 km/h threshold, 400 ticks count nothing, and the tiles keep
            // the previous car's 7 to 11.
            Drive(sim, "BMW M4 GT3", 400);
            Assert.Equal(new object[] { 7, 8, 9, 10, 11 }, Tiles(sim));
            sim.New.SpeedKmh = 120;
            Drive(sim, "BMW M4 GT3", 359);
            Assert.Equal(7, sim["Setup.Tile1.Index"]);
            // This is the 360th tick above 30 km/h. The probed tiles 3 and 6 lead, padded with 0,
            // 1 and 2, and the layout is also saved under the car's key.
            Drive(sim, "BMW M4 GT3");
            Assert.Equal(new object[] { 3, 6, 0, 1, 2 }, Tiles(sim));
            Assert.Equal(new[] { 3, 6, 0, 1, 2 }, sim.Saved.CarTileMemory["AssettoCorsaCompetizione|BMW M4 GT3"]);
        }

        /// <summary>
        /// Reads the five tile indices as boxed objects so they compare by value with an object
        /// array.
        /// </summary>
        private static object[] Tiles(Sim sim)
            => new[] { sim["Setup.Tile1.Index"], sim["Setup.Tile2.Index"], sim["Setup.Tile3.Index"], sim["Setup.Tile4.Index"], sim["Setup.Tile5.Index"] };

        [Fact]
        public void Tile_migration_moves_the_old_off_index_and_memory_off_stores_nothing()
        {
            // No schema flags are set, so Init migrates: 19 and 21 both end as 22 while 20 stays.
            // This applies in the settings and in the stored game profiles alike, and TileSchemaV3
            // is then saved as true.
            using var sim = new Sim(new
            {
                SetupTile1Index = 19, SetupTile2Index = 21, SetupTile3Index = 20, PerCarTileMemory = false,
                GameTileProfiles = new Dictionary<string, int[]> { ["LMU"] = new[] { 19, 0, 1, 2, 3 } },
            });
            Assert.Equal(22, sim["Setup.Tile1.Index"]);
            Assert.Equal(22, sim["Setup.Tile2.Index"]);
            Assert.Equal(20, sim["Setup.Tile3.Index"]);
            Assert.Equal(22, sim.Saved.GameTileProfiles["LMU"][0]);
            Assert.True(sim.Saved.TileSchemaV3);

            sim.Data.GameName = "LMU";
            Drive(sim, "Ferrari 499P");
            // With per-car memory off, the value set here holds for the next two ticks on the same
            // car, and nothing is written to CarTileMemory.
            sim.Settings.SetupTile1Index = 4;
            Drive(sim, "Ferrari 499P", 2);
            Assert.Equal(4, sim["Setup.Tile1.Index"]);
            Assert.Empty(sim.Saved.CarTileMemory);
        }

        [Fact]
        public void Car_capabilities_are_learned_per_car_and_the_F1_formula_decides_OT26()
        {
            using var sim = new Sim();
            sim.Data.GameName = "IRacing";
            sim.Prop("DataCorePlugin.GameRawData.Telemetry.dcMGUKDeployMode", 2);
            sim.New.TCLevel = 0;
            // 29 ticks are one short. On the 30th the capability is published and saved under the
            // game and car key as 1.
            Drive(sim, "Mercedes W13", 29);
            Assert.Equal(false, sim["Car.SwapTcErs"]);
            Drive(sim, "Mercedes W13");
            Assert.Equal(true, sim["Car.SwapTcErs"]);
            Assert.Equal(1, sim.Saved.CarCapabilities["IRacing|Mercedes W13"]);

            sim.Prop("DataCorePlugin.GameRawData.Telemetry.dcMGUKDeployMode", null);
            sim.Data.GameName = "F12025";
            // The F1 status packet always carries the deploy mode, so it says nothing of the car.
            sim.Prop("DataCorePlugin.GameRawData.PlayerCarStatusData.m_ersDeployMode", 0);
            sim.Prop("DataCorePlugin.GameRawData.PacketSessionData.m_formula", 13);
            Drive(sim, "Red Bull", 30);
            Assert.Equal(true, sim["Car.Ot26"]);
            Assert.Equal(false, sim["Car.SwapTcErs"]);
            sim.Prop("DataCorePlugin.GameRawData.PacketSessionData.m_formula", 0);
            Drive(sim, "Red Bull", 30);
            Assert.Equal(false, sim["Car.Ot26"]);
        }

        [Fact]
        public void DRS_presence_follows_the_first_source_that_exists()
        {
            using var sim = new Sim();
            sim.Data.GameName = "RRRE";
            // The same car is driven again after each change of sources and its flag follows them,
            // so the result is not frozen after its first 30 ticks.
            sim.New.ABSLevel = 0;
            // A tri-state DRS_Status of 0 (inoperative) decides alone, even with other DRS sources present.
            sim.Prop("DataCorePlugin.GameRawData.Telemetry.DRS_Status", 0);
            sim.Prop("DataCorePlugin.GameRawData.Drs.Equipped", 1);
            Drive(sim, "Formula RaceRoom", 30);
            Assert.Equal(false, sim["Car.SwapAbsDrs"]);
            sim.Prop("DataCorePlugin.GameRawData.Telemetry.DRS_Status", null);
            sim.Prop("DataCorePlugin.GameRawData.Drs.Equipped", null);
            // Of the mDrsState values tried, 2 gives no swap and 3 gives one.
            sim.Prop("DataCorePlugin.GameRawData.mDrsState", 2);
            Drive(sim, "Formula RaceRoom", 30);
            Assert.Equal(false, sim["Car.SwapAbsDrs"]);
            sim.Prop("DataCorePlugin.GameRawData.mDrsState", 3);
            Drive(sim, "Formula RaceRoom", 30);
            Assert.Equal(true, sim["Car.SwapAbsDrs"]);
        }
    }
}
