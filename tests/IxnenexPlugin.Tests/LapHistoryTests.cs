/*
 * Verifies the lap table and the values derived from it. A lap is recorded when the lap number
 * moves on with a new last-lap time. Rows are published newest first under two-digit numbers, with
 * the delta to the best lap, sector times, fuel used and tyre averages. Outside races the lap just
 * finished is shown for review, and a change of session or the ResetLapHistory action clears
 * everything.
 */
using System;
using Xunit;

namespace IxnenexPlugin.Tests
{
    public class LapHistoryTests
    {
        /// <summary>
        /// Runs three ticks of tyre samples within the lap, then one tick that crosses the boundary
        /// with the lap's time, sectors split 30/30/40 %, and the fuel left.
        /// </summary>
        private static void Lap(Sim sim, int lap, double seconds, double fuel, double tyreTemp)
        {
            sim.New.TyreTemperatureFrontLeft = tyreTemp;
            sim.New.TyrePressureFrontLeft = 27.5;
            sim.Tick(3);
            sim.New.CurrentLap = lap + 1;
            sim.New.CompletedLaps = lap;
            sim.New.LastLapTime = TimeSpan.FromSeconds(seconds);
            sim.New.Sector1LastLapTime = TimeSpan.FromSeconds(seconds * 0.3);
            sim.New.Sector2LastLapTime = TimeSpan.FromSeconds(seconds * 0.3);
            sim.New.Sector3LastLapTime = TimeSpan.FromSeconds(seconds * 0.4);
            sim.New.Fuel = fuel;
            sim.Tick();
        }

        [Fact]
        public void Completed_laps_fill_the_table_newest_first_with_the_best_marked()
        {
            using var sim = new Sim(new { TyreAvgLaps = 2 });
            sim.Data.GameName = "AssettoCorsaCompetizione";
            sim.New.SessionTypeName = "Practice";
            sim.New.CurrentLap = 1;
            sim.New.Fuel = 50;
            sim.Tick();
            Lap(sim, 1, 103.421, 47.5, 80);
            Assert.Equal(true, sim["Review.Active"]);
            Assert.Equal("1:43.421", sim["Review.Time"]);
            // Lap 3 is 1.124 s slower than lap 2's 102.876 s, shown as +1.12. Lap 2's sector 1 is
            // 0.3 × 102.876 = 30.86, shown as 30.9. Fuel used is 47.5 − 45.1 = 2.40 on lap 2 and
            // 50 − 47.5 = 2.50 on lap 1. BestIndex 2 is lap 2's row, counted from 1.
            Lap(sim, 2, 102.876, 45.1, 90);
            Lap(sim, 3, 104.0, 42.6, 90);

            Assert.Equal(3, sim["LapHistory.Count"]);
            Assert.Equal(2, sim["LapHistory.BestIndex"]);
            Assert.Equal("3", sim["LapHistory.01.Lap"]);
            Assert.Equal("1:44.000", sim["LapHistory.01.Time"]);
            Assert.Equal("+1.12", sim["LapHistory.01.DeltaBest"]);
            Assert.Equal("BEST", sim["LapHistory.02.DeltaBest"]);
            Assert.Equal("30.9", sim["LapHistory.02.S1"]);
            Assert.Equal("2.40", sim["LapHistory.02.FuelUsed"]);
            Assert.Equal("2.50", sim["LapHistory.03.FuelUsed"]);
            Assert.Equal("1:43.421", sim["LapHistory.03.Time"]);
            Assert.Equal("30.9", sim["Sectors.BestS1"]);
            // Averages over the last TyreAvgLaps (2) laps: 90 and 90; then a cooler lap pulls them down.
            Assert.Equal("90", sim["Tyres.AvgFL"]);
            Assert.Equal("27.5", sim["Tyres.AvgPressFL"]);
            // The average now covers laps 3 and 4: (90 + 70) / 2 = 80.
            Lap(sim, 4, 103.0, 40.0, 70);
            Assert.Equal("80", sim["Tyres.AvgFL"]);

            sim.Action("ResetLapHistory");
            sim.Tick();
            Assert.Equal(0, sim["LapHistory.Count"]);
            Assert.Equal("", sim["Tyres.AvgFL"]);
            Assert.Equal("", sim["LapHistory.01.Time"]);
            Assert.Equal("--", sim["Sectors.BestS1"]);
        }

        [Fact]
        public void Races_get_no_review_a_session_change_clears_and_fake_laps_fill_seven_rows()
        {
            using var sim = new Sim();
            sim.Data.GameName = "IRacing";
            sim.New.SessionTypeName = "Race";
            sim.New.CurrentLap = 1;
            sim.Tick();
            Lap(sim, 1, 95.5, 0, 0);
            Assert.Equal(1, sim["LapHistory.Count"]);
            Assert.Equal(false, sim["Review.Active"]);
            // The same LastLapTime at the next lap boundary is no new lap.
            sim.New.CurrentLap = 3;
            sim.Tick();
            Assert.Equal(1, sim["LapHistory.Count"]);

            sim.New.SessionTypeName = "Qualify";
            sim.Tick();
            Assert.Equal(0, sim["LapHistory.Count"]);

            using var fake = new Sim(new { DebugFakeLaps = true });
            // The fake laps are read straight after construction; they fill seven rows and the
            // eighth stays blank.
            Assert.Equal(7, fake["LapHistory.Count"]);
            Assert.Equal("8", fake["LapHistory.01.Lap"]);
            Assert.Equal("1:43.211", fake["LapHistory.01.Time"]);
            Assert.Equal(4, fake["LapHistory.BestIndex"]);
            Assert.Equal("", fake["LapHistory.08.Time"]);
        }
    }
}
