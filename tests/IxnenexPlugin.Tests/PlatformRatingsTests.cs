/*
 * Covers the ratings fetched from the online platforms and the choice of the next race. Files
 * serves every source from one TestServer, with the platform base address pointed at it. The
 * sources are a user record with one upcoming race, a ratings list, a driver page, a championship
 * page, a race list with embedded event data, and a calendar feed. The next race is the earliest
 * future start across all sources once the game filter has been applied. Sources with no id, or
 * turned off, are never requested, and an unreachable server leaves every value empty.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace IxnenexPlugin.Tests
{
    public class PlatformRatingsTests
    {
        /// <summary>
        /// Formats a time as UTC in the form the embedded start dates use, ending in Z.
        /// </summary>
        private static string Utc(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

        private static Dictionary<string, string> Files(DateTime lfmStart, DateTime feedStart) => new Dictionary<string, string>
        {
            ["/api/licenseWidgetUserData/777"] = "{\"user\":{\"vorname\":\"Marcus\",\"nachname\":\"Martinez\",\"license\":\"SILVER\",\"cc_rating\":1734,"
                + "\"sr_license\":\"B\",\"safety_rating\":\"2.45\"},\"race\":[{\"event_name\":\"GT3 Sprint\",\"race_date\":\"" + Utc(lfmStart) + "\",\"race_id\":9,\"split\":2}]}",
            ["/multiplayer-rating/ratings.json"] = "[{\"UserId\":4,\"Username\":\"other\",\"Rating\":1400.2,\"Reputation\":50,\"RacesCompleted\":3},"
                + "{\"UserId\":5,\"Username\":\"mm\",\"Fullname\":\"Marcus M\",\"Rating\":1623.6,\"Reputation\":77.25,\"RacesCompleted\":120}]",
            ["/drivers/42-marcus"] = "<html><body><div class=\"stat\"><span>Grid Rating</span> <b>1834</b></div></body></html>",
            ["/championships/26058"] = "<script type=\"application/ld+json\">{\"@type\":\"SportsEvent\",\"name\":\"Old Cup\",\"startDate\":\"2020-01-01T19:00:00Z\"}</script>",
            ["/races"] = "<script type=\"application/ld+json\">[{\"@type\":\"SportsEvent\",\"name\":\"AC EVO League\",\"startDate\":\"" + Utc(feedStart.AddHours(-2))
                + "\",\"organizer\":{\"name\":\"Other\"}},{\"@type\":\"SportsEvent\",\"name\":\"AC EVO Daily Race\",\"startDate\":\"" + Utc(feedStart.AddHours(-1))
                + "\",\"organizer\":{\"name\":\"ACEVO\",\"url\":\"https://www.thesimgrid.com/hosts/assettocorsa\"}}]</script>",
            ["/feed.ics"] = "BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nSUMMARY:AC EVO Daily\r\nDTSTART:" + feedStart.ToString("yyyyMMdd'T'HHmmss'Z'") + "\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n",
        };

        [Fact]
        public void Ratings_and_the_earliest_next_race_come_from_the_platforms()
        {
            // The LFM race is 26 h away and the calendar feed's race 3 h away. The race list's two
            // events fall 2 h and 1 h before the feed's, so they are 1 h and 2 h from now.
            var now = DateTime.UtcNow;
            using var server = new TestServer(Files(now.AddHours(26), now.AddHours(3)));
            using var sim = new Sim(new
            {
                PlatformBaseUrl = server.Base, LfmUserId = "777", R3eUserId = "5",
                SimGridDriverId = "https://www.thesimgrid.com/drivers/42-marcus", SimGridChampionships = "26058",
                SimGridCalendarUrl = server.Base + "/feed.ics", SimGridGameFilter = "AC Evo @ assettocorsa",
            });
            // The calendar feed is the last source fetched.
            Assert.True(sim.TickUntil(() => System.Array.IndexOf(server.Seen, "/feed.ics") >= 0));
            // The short wait gives the last reply time to be handled after its request is seen.
            Thread.Sleep(300);
            Assert.Equal("1734", sim["Rating.Lfm.Elo"]);
            // The two name fields are joined with a space.
            Assert.Equal("Marcus Martinez", sim["Rating.Lfm.Name"]);
            Assert.Equal("2.45", sim["Rating.Lfm.SafetyRating"]);
            // The row with user id 5 is used: 1623.6 rounds to 1624, and the reputation of 77.25
            // shows with one decimal as 77.3.
            Assert.Equal("1624", sim["Rating.R3e.Rating"]);
            Assert.Equal("77.3", sim["Rating.R3e.Reputation"]);
            Assert.Equal("1834", sim["Rating.SimGrid.GridRating"]);
            // Earliest wins: the host's calendar race (2 h; the other host's at 1 h is filtered out)
            // before the calendar feed (3 h) and LFM (26 h); a past start never wins.
            Assert.Equal("AC EVO Daily Race", sim["NextRace.Name"]);
            Assert.Equal("SimGrid", sim["NextRace.Source"]);
            Assert.StartsWith("01:59:", (string)sim["NextRace.StartsIn"]);

            server.Files["/feed.ics"] = "";
            // With the feed empty and no SimGrid ids set, the only future race is the LFM one. Its
            // name is joined with its split number, and its 26 h shows as one day and one hour.
            using var later = new Sim(new { PlatformBaseUrl = server.Base, LfmUserId = "777", SimGridCalendarUrl = server.Base + "/feed.ics" });
            Assert.True(later.TickUntil(() => (string)later["NextRace.Name"] != ""));
            Assert.Equal("GT3 Sprint (Split 2)", later["NextRace.Name"]);
            Assert.StartsWith("1d 01:", (string)later["NextRace.StartsIn"]);
        }

        [Fact]
        public void Empty_ids_SimGrid_off_and_an_unreachable_server_leave_the_values_empty()
        {
            var now = DateTime.UtcNow;
            using var server = new TestServer(Files(now.AddHours(2), now.AddHours(1)));
            // The empty LFM id and SimGrid switched off leave only the ratings list to request, as
            // the Seen check confirms. So no next race is found, even though the feed holds one.
            using var sim = new Sim(new
            {
                PlatformBaseUrl = server.Base, LfmUserId = "", R3eUserId = "5", SimGridEnabled = false,
                SimGridDriverId = "42-marcus", SimGridCalendarUrl = server.Base + "/feed.ics",
            });
            Assert.True(sim.TickUntil(() => (string)sim["Rating.R3e.Rating"] != ""));
            Thread.Sleep(300);
            Assert.Equal("", sim["Rating.Lfm.Elo"]);
            Assert.Equal("", sim["Rating.SimGrid.GridRating"]);
            Assert.Equal("", sim["NextRace.Name"]);
            Assert.Equal(new[] { "/multiplayer-rating/ratings.json" }, server.Seen);

            // No server is started on this port. After 1.5 s every value is still empty, and the
            // tick has not thrown.
            using var down = new Sim(new { PlatformBaseUrl = "http://127.0.0.1:" + TestServer.FreePort(), LfmUserId = "777", R3eUserId = "5", SimGridDriverId = "42" });
            down.Tick();
            Thread.Sleep(1500);
            Assert.Equal("", down["Rating.Lfm.Elo"]);
            Assert.Equal("", down["Rating.R3e.Rating"]);
            Assert.Equal("", down["Rating.SimGrid.GridRating"]);
            Assert.Equal("", down["NextRace.StartsIn"]);
        }
    }
}
