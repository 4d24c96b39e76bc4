/*
 * Exercises two live inputs served by a local TestServer on fixed ports. The first is the ghost,
 * which matches an event stream against a stored reference lap. The second is the LMU vehicle
 * condition, read from the game's REST API. Each test ticks until the awaited value appears, then
 * checks what was published.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace IxnenexPlugin.Tests
{
    public class GhostTests
    {
        /// <summary>
        /// Builds one event-stream frame, a data line closed by a blank line, with the player at
        /// frac 0.25 and 31000 ms into the lap.
        /// </summary>
        private static string Event(string car)
            => "data: {\"mapKey\":\"spa\",\"carKey\":\"" + car + "\",\"onTrack\":true,\"map\":{\"cars\":[{\"isPlayer\":false,\"frac\":0.9},"
                + "{\"isPlayer\":true,\"frac\":0.25}]},\"car\":{\"speed\":210,\"gear\":4,\"steerDeg\":5},"
                + "\"pedals\":{\"throttle\":0.9,\"brake\":0},\"timing\":{\"curLapMs\":31000}}\n\n";

        [Fact]
        public void The_ghost_follows_the_feed_against_the_chosen_reference_lap_and_clears_without_one()
        {
            // %APPDATA%\IXNENEX: on Linux the backslash is part of the folder's name.
            string dir = Sim.AppData + "\\IXNENEX";
            Directory.CreateDirectory(dir);
            // The reference lap has four samples. telemRef picks the lap keyed with the #g61
            // suffix over the own lap.
            const string lap = "\"spd\":[100,200,300,200],\"thr\":[1,1,0,0.5],\"brk\":[0,0,1,0],\"str\":[0,10,-10,0],\"gear\":[3,4,5,4],\"tms\":[0,30000,60000,90000]";
            File.WriteAllText(Path.Combine(dir, "reflaps.json"), "{\"laps\":{\"spa|bmw\":{\"src\":\"own\",\"t\":119000," + lap
                + "},\"spa|bmw#g61\":{\"src\":\"g61\",\"driver\":\"Max\",\"t\":120000," + lap + "}}}");
            File.WriteAllText(Path.Combine(dir, "layout.json"), "{\"settings\":{\"telemRef\":\"g61\"}}");

            using var server = new TestServer(new Dictionary<string, string> { ["/events"] = Event("bmw") }, 8859);
            using var sim = new Sim();
            // At frac 0.25 the reference reads 200 and 30000 ms, so the live 31000 ms gives +1.00
            // and 210 − 200 gives +10. RefLap shows the chosen lap's 120000 ms, and Src joins the
            // upper-cased source with the driver name.
            Assert.True(sim.TickUntil(() => (bool)sim["Ghost.On"]));
            Assert.Equal("G61 Max", sim["Ghost.Src"]);
            Assert.Equal("2:00.000", sim["Ghost.RefLap"]);
            Assert.Equal("+1.00", sim["Ghost.Delta"]);
            Assert.Equal("200", sim["Ghost.Spd"]);
            Assert.Equal("210", sim["Ghost.LiveSpd"]);
            Assert.Equal("+10", sim["Ghost.VDiff"]);
            Assert.Equal("300", sim["Ghost.SpdMax"]);
            Assert.InRange((double)sim["Ghost.WS0"], 50, 70);
            // The window reaches 10.5 % ahead, into the braking zone at half a lap.
            Assert.Equal(0.0, sim["Ghost.WB0"]);
            Assert.InRange((double)sim["Ghost.WB37"], 35, 45);

            // The new car key has no reference lap, so the ghost turns off and its values blank,
            // while the live speed from the stream stays.
            server.Files["/events"] = Event("audi");
            Assert.True(sim.TickUntil(() => !(bool)sim["Ghost.On"]));
            Assert.Equal("", sim["Ghost.Src"]);
            Assert.Equal("", sim["Ghost.Delta"]);
            Assert.Equal(0.0, sim["Ghost.WS0"]);
            Assert.Equal("210", sim["Ghost.LiveSpd"]);

            // Once the stream is gone, no live value stays on screen.
            server.Dispose();
            Assert.True(sim.TickUntil(() => (string)sim["Ghost.LiveSpd"] == "" && (string)sim["Ghost.LiveGear"] == ""));
        }
    }

    public class LmuConditionTests
    {
        [Fact]
        public void In_LMU_the_vehicle_condition_comes_from_the_game_API_and_is_null_elsewhere()
        {
            using var server = new TestServer(new Dictionary<string, string>
            {
                ["/rest/garage/getVehicleCondition"] = "{\"suspensionDamage\":[0.0,0.25,0.5,1.0],\"vehicleDamage\":0.3}",
            }, 6397);
            using var sim = new Sim();
            sim.Data.GameName = "LMU";
            Assert.True(sim.TickUntil(() => sim["Lmu.VehicleDamage"] != null));
            Assert.Equal(new object[] { 0.0, 0.25, 0.5, 1.0, 0.3 },
                new[] { sim["Lmu.SuspDamage1"], sim["Lmu.SuspDamage2"], sim["Lmu.SuspDamage3"], sim["Lmu.SuspDamage4"], sim["Lmu.VehicleDamage"] });

            // A change of game clears the condition values to null on the next tick rather than
            // keeping the last ones.
            sim.Data.GameName = "IRacing";
            sim.Tick();
            Assert.Null(sim["Lmu.SuspDamage1"]);
            Assert.Null(sim["Lmu.VehicleDamage"]);
        }
    }
}
