/*
 * Writes a settings file before Init, checks the values Init publishes, then changes a setting and
 * checks what End saves.
 */
using Xunit;

namespace IxnenexPlugin.Tests
{
    public class PluginTests
    {
        [Fact]
        public void Init_reads_the_saved_settings_publishes_the_versions_and_End_saves()
        {
            using var sim = new Sim(new { DriverName = "Marcus Martinez", SchemaVersion = 0 });
            Assert.Equal("Marcus Martinez", sim["Driver.Name"]);
            Assert.Equal("0.46.2", sim["Version"]);
            Assert.Equal(1, sim["Contract.Version"]);

            // The file starts at schema 0 and is read back as 1, so End writes the current schema
            // along with the changed number.
            sim.Settings.DriverNumber = "27";
            sim.End();
            var saved = sim.Saved;
            Assert.Equal("27", saved.DriverNumber);
            Assert.Equal("Marcus Martinez", saved.DriverName);
            Assert.Equal(1, saved.SchemaVersion);
        }
    }
}
