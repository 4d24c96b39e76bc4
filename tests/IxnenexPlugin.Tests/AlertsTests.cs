/*
 * Checks the alert text the plugin publishes when a driver aid, an engine warning flag or the ERS
 * mode changes. Every test starts from Primed, whose single tick records the starting values.
 * Changes are made after just over four seconds of real time, which puts them past the warm-up.
 * Before that, or while the game reports a pause, no change raises an alert.
 */
using System.Threading;
using Xunit;

namespace IxnenexPlugin.Tests
{
    public class AlertsTests
    {
        private const string EngineWarnings = "DataCorePlugin.GameRawData.Telemetry.EngineWarnings";

        private static Sim Primed()
        {
            var sim = new Sim();
            sim.Data.GameName = "AssettoCorsaCompetizione";
            sim.New.TCLevel = 2;
            sim.New.ABSLevel = 3;
            sim.Prop(EngineWarnings, 0);
            sim.Prop("DataCorePlugin.GamePaused", false);
            sim.Tick();
            return sim;
        }

        [Fact]
        public void After_the_warm_up_a_TC_change_and_an_engine_warning_show_an_alert()
        {
            using var sim = Primed();
            Thread.Sleep(4100);
            sim.Tick();
            sim.New.TCLevel = 3;
            sim.Tick();
            Assert.Equal("TC 3", sim["Alert.Text"]);
            Assert.Equal(true, sim["Alert.Active"]);

            // Two flag bits are set at once, 4 and 1, and the warning's text replaces the TC alert
            // on the same tick.
            sim.Prop(EngineWarnings, 4 | 1);
            sim.Tick();
            Assert.Equal("OIL PRESS!", sim["Alert.Text"]);
        }

        [Fact]
        public void Nothing_fires_during_warm_up_or_pause_and_a_change_of_ERS_source_is_no_alert()
        {
            using var sim = Primed();
            sim.New.TCLevel = 5;
            sim.Prop(EngineWarnings, 4);
            sim.Tick();
            Assert.Equal("", sim["Alert.Text"]);

            Thread.Sleep(4100);
            sim.Prop("DataCorePlugin.GamePaused", true);
            sim.New.TCLevel = 6;
            sim.Tick();
            Assert.Equal("", sim["Alert.Text"]);

            using var ers = Primed();
            ers.Prop("DataCorePlugin.GameRawData.Telemetry.dcMGUKDeployMode", 1);
            ers.Tick();
            Thread.Sleep(4100);
            ers.Tick();
            // The deploy mode moves from the telemetry source to the F1 status source with a new
            // value, 1 to 2, and raises no alert. Only the later step within the same source, 2 to
            // 3, raises one.
            ers.Prop("DataCorePlugin.GameRawData.Telemetry.dcMGUKDeployMode", null);
            ers.Prop("DataCorePlugin.GameRawData.PlayerCarStatusData.m_ersDeployMode", 2);
            ers.Tick();
            Assert.Equal("", ers["Alert.Text"]);
            ers.Prop("DataCorePlugin.GameRawData.PlayerCarStatusData.m_ersDeployMode", 3);
            ers.Tick();
            Assert.Equal("ERS HOT", ers["Alert.Text"]);
        }
    }
}
