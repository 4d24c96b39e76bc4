/*
 * Exercises the LMU virtual-energy readout: each completed lap's use in percent, the average of
 * the last three laps, and how many laps the remaining energy lasts at that average. A skipped lap
 * adds no sample, and a falling lap number clears them all.
 */
using Xunit;

namespace IxnenexPlugin.Tests
{
    public class EnergyTests
    {
        /// <summary>
        /// Sets the lap number and the energy fraction together so one tick sees both.
        /// </summary>
        private static void Lap(Sim sim, int lap, double virtualEnergy)
        {
            sim.New.CurrentLap = lap;
            sim.Prop("DataCorePlugin.GameRawData.PlayerNativeTelemetry.mVirtualEnergy", virtualEnergy);
            sim.Tick();
        }

        [Fact]
        public void Virtual_energy_per_lap_its_three_lap_average_and_the_laps_left()
        {
            using var sim = new Sim();
            sim.Data.GameName = "LMU";
            sim.Prop("DataCorePlugin.GameRawData.PlayerNativeTelemetry.mSoC", 62.0);
            // The uses per lap are 5, 6, 7 and 8 %, so the last lap is 8 and the three-lap average
            // is (6 + 7 + 8) / 3 = 7. With 0.64 left at 0.07 a lap, that gives about 9.14 laps.
            Lap(sim, 1, 0.90);
            Lap(sim, 2, 0.85);
            Lap(sim, 3, 0.79);
            Lap(sim, 4, 0.72);
            Lap(sim, 5, 0.64);
            Assert.Equal(8.0, (double)sim["Energy.LastLapPct"], 6);
            Assert.Equal(7.0, (double)sim["Energy.PerLapPct"], 6);
            Assert.Equal(0.64 / 0.07, (double)sim["Energy.RemainingLaps"], 6);
            Assert.Equal(64.0, (double)sim["Energy.VirtualPct"], 6);
            Assert.Equal(62.0, sim["Energy.BattPct"]);
        }

        [Fact]
        public void A_skipped_lap_counts_nothing_and_a_falling_lap_number_resets()
        {
            using var sim = new Sim();
            sim.Data.GameName = "LMU";
            Lap(sim, 1, 0.90);
            Lap(sim, 2, 0.85);
            // The jump from lap 2 to lap 4 adds no sample; if it did, 0.85 − 0.60 would count as
            // 25 %. Lap 5's 5 % then averages with the earlier 5 % to give 5.
            Lap(sim, 4, 0.60);
            Assert.Equal(5.0, (double)sim["Energy.LastLapPct"], 6);
            Lap(sim, 5, 0.55);
            Assert.Equal(5.0, (double)sim["Energy.PerLapPct"], 6);
            Lap(sim, 1, 0.99);
            Assert.Null(sim["Energy.PerLapPct"]);
            Assert.Null(sim["Energy.LastLapPct"]);
            Assert.Null(sim["Energy.RemainingLaps"]);
        }
    }
}
