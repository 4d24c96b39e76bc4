using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using GameReaderCommon;
using Ixnenex.Plugin.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHub;
using SimHub.Plugins;

namespace Ixnenex.Plugin.Modules
{
    // Platform ratings and the next race for the dash's "Rating" module and the idle screens.
    // Fetched at start and then every 10 minutes on a background task, one fetch at a time; a
    // platform whose id is empty is neither fetched nor shown, and a failed fetch empties that
    // platform's values. What is read, and from where:
    // - LFM: GET https://api2.lowfuelmotorsport.com/api/licenseWidgetUserData/{LfmUserId} (JSON):
    //   user.vorname, user.nachname, user.cc_rating (elo), user.license, user.sr_license,
    //   user.safety_rating; race[0].event_name, .race_date (UTC unless it carries an offset), .split.
    // - RaceRoom: GET https://game.raceroom.com/multiplayer-rating/ratings.json (JSON array): the
    //   entry whose UserId is R3eUserId: Fullname (else Username), Rating, Reputation, RacesCompleted.
    // - SimGrid (only while SimGridEnabled), public pages of https://www.thesimgrid.com:
    //   - driver profile GET /drivers/{id} (HTML): the first number after the words "Grid Rating";
    //   - championship GET /championships/{id} (HTML) and the public race calendar GET /races
    //     (HTML, crawled hourly): the schema.org events in their <script type="application/ld+json">
    //     blocks: name, startDate, and for the calendar also description and organizer.name / .url,
    //     which the game filter ("game" or "game @ host") is matched against;
    //   - the user's calendar feed (iCalendar, full URL): each VEVENT's SUMMARY and DTSTART.
    // PlatformBaseUrl, when set, replaces the scheme and host of the platform addresses above.
    public class PlatformRatingsModule : IPluginModule
    {
        private const string LfmHost = "https://api2.lowfuelmotorsport.com";
        private const string R3eHost = "https://game.raceroom.com";
        private const string SimGridHost = "https://www.thesimgrid.com";
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan CalendarInterval = TimeSpan.FromHours(1);
        private static readonly Regex LdJson = new Regex(
            "<script[^>]*type=\"application/ld\\+json\"[^>]*>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        private static readonly Regex GridRating = new Regex(@"Grid Rating[^\d<]{0,80}?(\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);

        private IxnenexPlugin plugin;
        private volatile bool fetchRunning;
        private DateTime nextFetchUtc = DateTime.MinValue;
        private DateTime nextCalendarUtc = DateTime.MinValue;
        private string calendarFilter;
        private bool lfmLogged, r3eLogged, simGridLogged;

        private string lfmName = "", lfmElo = "", lfmLicense = "", lfmSrLicense = "", lfmSafety = "";
        private string r3eName = "", r3eRating = "", r3eReputation = "", r3eRaces = "";
        private string gridRating = "";
        // Replaced whole by the background task, so readers never see a half-built list.
        private PlannedRace lfmRace;
        private List<PlannedRace> championshipRaces = new List<PlannedRace>();
        private List<PlannedRace> calendarRaces = new List<PlannedRace>();
        private List<PlannedRace> feedRaces = new List<PlannedRace>();

        public void Init(IxnenexPlugin plugin, PluginManager pluginManager)
        {
            this.plugin = plugin;
            fetchRunning = false;
            nextFetchUtc = DateTime.MinValue;
            plugin.AttachDelegate("Rating.Lfm.Name", () => lfmName);
            plugin.AttachDelegate("Rating.Lfm.Elo", () => lfmElo);
            plugin.AttachDelegate("Rating.Lfm.License", () => lfmLicense);
            plugin.AttachDelegate("Rating.Lfm.SrLicense", () => lfmSrLicense);
            plugin.AttachDelegate("Rating.Lfm.SafetyRating", () => lfmSafety);
            plugin.AttachDelegate("Rating.R3e.Name", () => r3eName);
            plugin.AttachDelegate("Rating.R3e.Rating", () => r3eRating);
            plugin.AttachDelegate("Rating.R3e.Reputation", () => r3eReputation);
            plugin.AttachDelegate("Rating.R3e.Races", () => r3eRaces);
            // The master switch hides SimGrid values at once, not only after the next fetch.
            plugin.AttachDelegate("Rating.SimGrid.GridRating", () => plugin.Settings.SimGridEnabled ? gridRating : "");
            plugin.AttachDelegate("NextRace.Name", () => NextRace()?.Name ?? "");
            plugin.AttachDelegate("NextRace.Source", () => NextRace()?.Source ?? "");
            plugin.AttachDelegate("NextRace.Start", () => NextRace()?.StartUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "");
            plugin.AttachDelegate("NextRace.StartsIn", () => Countdown(NextRace()));
        }

        public void DataUpdate(ref GameData data)
        {
            // Ratings show on the idle screens too, so polling does not wait for a game.
            if (fetchRunning || DateTime.UtcNow < nextFetchUtc) return;
            fetchRunning = true;
            nextFetchUtc = DateTime.UtcNow.Add(RefreshInterval);
            System.Threading.Tasks.Task.Run(() => Fetch());
        }

        public void End() { }

        private void Fetch()
        {
            try
            {
                var s = plugin.Settings;
                FetchLfm(s.LfmUserId);
                FetchR3e(s.R3eUserId);
                FetchSimGrid(s);
            }
            finally
            {
                fetchRunning = false;
            }
        }

        private void FetchLfm(string id)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("no LFM id");
                var j = (JObject)Json(Download(Address(LfmHost, "/api/licenseWidgetUserData/" + Uri.EscapeDataString(id.Trim()))));
                var u = j["user"] ?? throw new FormatException("no user");
                lfmName = (Str(u["vorname"]) + " " + Str(u["nachname"])).Trim();
                lfmElo = Str(u["cc_rating"]);
                lfmLicense = Str(u["license"]);
                lfmSrLicense = Str(u["sr_license"]);
                lfmSafety = Str(u["safety_rating"]);
                var race = (j["race"] as JArray)?.Count > 0 ? j["race"][0] : null;
                string split = race == null ? "" : Str(race["split"]);
                lfmRace = race != null && TryTime(Str(race["race_date"]), out var start)
                    ? new PlannedRace { StartUtc = start, Name = Str(race["event_name"]) + (split != "" ? " (Split " + split + ")" : ""), Source = "LFM" }
                    : null;
                if (!lfmLogged) { lfmLogged = true; Logging.Current.Info("IXNENEX Ratings: LFM live for " + lfmName + " (elo " + lfmElo + ")"); }
            }
            catch
            {
                lfmName = lfmElo = lfmLicense = lfmSrLicense = lfmSafety = "";
                lfmRace = null;
            }
        }

        private void FetchR3e(string id)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("no RaceRoom id");
                JObject me = null;
                foreach (var e in (JArray)Json(Download(Address(R3eHost, "/multiplayer-rating/ratings.json"))))
                    if (e is JObject o && Str(o["UserId"]) == id.Trim()) { me = o; break; }
                if (me == null) throw new KeyNotFoundException("RaceRoom user not listed");
                r3eName = Str(me["Fullname"]) != "" ? Str(me["Fullname"]) : Str(me["Username"]);
                r3eRating = Number(me["Rating"], "0");
                r3eReputation = Number(me["Reputation"], "0.0");
                r3eRaces = Str(me["RacesCompleted"]);
                if (!r3eLogged) { r3eLogged = true; Logging.Current.Info("IXNENEX Ratings: RaceRoom live for " + r3eName + " (rating " + r3eRating + ")"); }
            }
            catch
            {
                r3eName = r3eRating = r3eReputation = r3eRaces = "";
            }
        }

        private void FetchSimGrid(IxnenexSettings s)
        {
            if (!s.SimGridEnabled)
            {
                // Off stops all SimGrid polling; the saved sources stay as they are.
                gridRating = "";
                championshipRaces = calendarRaces = feedRaces = new List<PlannedRace>();
                calendarFilter = null;
                return;
            }
            bool ok = false;
            try
            {
                string id = IdFrom(s.SimGridDriverId, "drivers");
                if (id == "") throw new ArgumentException("no SimGrid driver");
                var m = GridRating.Match(Regex.Replace(Download(Address(SimGridHost, "/drivers/" + id)), "<[^>]+>", " "));
                gridRating = m.Success ? m.Groups[1].Value : "";
                ok |= m.Success;
            }
            catch { gridRating = ""; }
            try
            {
                var races = new List<PlannedRace>();
                foreach (var part in (s.SimGridChampionships ?? "").Split(','))
                {
                    string id = IdFrom(part, "championships");
                    if (id != "") races.AddRange(Events(Download(Address(SimGridHost, "/championships/" + id)), null, null));
                }
                championshipRaces = races;
                ok |= races.Count > 0;
            }
            catch { championshipRaces = new List<PlannedRace>(); }
            string filter = (s.SimGridGameFilter ?? "").Trim();
            // The public calendar is crawled hourly, and at once when the filter changes.
            if (filter != calendarFilter || DateTime.UtcNow >= nextCalendarUtc)
            {
                calendarFilter = filter;
                nextCalendarUtc = DateTime.UtcNow.Add(CalendarInterval);
                try
                {
                    if (filter == "") throw new ArgumentException("no game filter");
                    int at = filter.IndexOf('@');
                    string game = (at < 0 ? filter : filter.Substring(0, at)).Trim();
                    string host = at < 0 ? null : filter.Substring(at + 1).Trim();
                    calendarRaces = Events(Download(Address(SimGridHost, "/races")), game, host);
                    ok |= calendarRaces.Count > 0;
                }
                catch { calendarRaces = new List<PlannedRace>(); }
            }
            try
            {
                string url = (s.SimGridCalendarUrl ?? "").Trim();
                if (url == "") throw new ArgumentException("no calendar feed");
                feedRaces = IcsEvents(Download(url));
                ok |= feedRaces.Count > 0;
            }
            catch { feedRaces = new List<PlannedRace>(); }
            if (ok && !simGridLogged) { simGridLogged = true; Logging.Current.Info("IXNENEX Ratings: SimGrid live (grid rating " + gridRating + ")"); }
        }

        /// <summary>The earliest start still ahead among LFM and the SimGrid sources.</summary>
        private PlannedRace NextRace()
        {
            var s = plugin.Settings;
            var now = DateTime.UtcNow;
            PlannedRace best = null;
            void Consider(PlannedRace r)
            {
                if (r != null && r.StartUtc > now && (best == null || r.StartUtc < best.StartUtc)) best = r;
            }
            if (!string.IsNullOrWhiteSpace(s.LfmUserId)) Consider(lfmRace);
            if (s.SimGridEnabled)
                foreach (var list in new[] { championshipRaces, calendarRaces, feedRaces })
                    foreach (var r in list) Consider(r);
            return best;
        }

        // Example: 1 day 2 h 5 min ahead shows "1d 02:05"; under a day "02:05:09".
        private static string Countdown(PlannedRace r)
        {
            if (r == null) return "";
            var left = r.StartUtc - DateTime.UtcNow;
            if (left < TimeSpan.Zero) return "";
            return left.Days > 0
                ? left.Days.ToString(CultureInfo.InvariantCulture) + "d " + left.ToString(@"hh\:mm", CultureInfo.InvariantCulture)
                : left.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
        }

        private string Address(string host, string path)
        {
            string over = (plugin.Settings.PlatformBaseUrl ?? "").Trim().TrimEnd('/');
            return (over != "" ? over : host) + path;
        }

        private static string Download(string url)
        {
            using (var wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers[HttpRequestHeader.UserAgent] = "IXNENEX Plugin";
                return wc.DownloadString(url);
            }
        }

        // "https://www.thesimgrid.com/drivers/123-name?x" and "123" both give the id after the segment.
        internal static string IdFrom(string value, string segment)
        {
            string v = (value ?? "").Trim();
            var m = Regex.Match(v, "/" + segment + "/([^/?#\\s]+)");
            return m.Success ? m.Groups[1].Value : v;
        }

        /// <summary>
        /// Events with a start in the page's JSON-LD blocks. A game (and host) filter keeps only the
        /// events whose name or description holds the game and whose organizer holds the host.
        /// </summary>
        internal static List<PlannedRace> Events(string html, string game, string host)
        {
            var list = new List<PlannedRace>();
            foreach (Match m in LdJson.Matches(html))
            {
                JToken root;
                try { root = Json(m.Groups[1].Value); } catch { continue; }
                var nodes = new List<JObject>();
                if (root is JObject ro) nodes.Add(ro);
                if (root is JContainer rc) foreach (var d in rc.Descendants()) if (d is JObject o) nodes.Add(o);
                foreach (var o in nodes)
                {
                    if (!TryTime(Str(o["startDate"]), out var start)) continue;
                    string name = Str(o["name"]);
                    if (game != null && (name + " " + Str(o["description"])).IndexOf(game, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (!string.IsNullOrEmpty(host) && !(o["organizer"] is JObject org
                        && (Str(org["name"]) + " " + Str(org["url"])).IndexOf(host, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    list.Add(new PlannedRace { StartUtc = start, Name = name, Source = "SimGrid" });
                }
            }
            return list;
        }

        /// <summary>VEVENTs of an iCalendar feed; a DTSTART without "Z" is local time.</summary>
        internal static List<PlannedRace> IcsEvents(string ics)
        {
            var list = new List<PlannedRace>();
            string name = "";
            DateTime? start = null;
            // Folded lines continue with a space or tab.
            foreach (var raw in Regex.Replace(ics, "\r?\n[ \t]", "").Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                int colon = line.IndexOf(':');
                string key = colon < 0 ? line : line.Substring(0, colon).Split(';')[0];
                string value = colon < 0 ? "" : line.Substring(colon + 1);
                if (line == "BEGIN:VEVENT") { name = ""; start = null; }
                else if (key == "SUMMARY") name = value.Replace("\\,", ",").Replace("\\;", ";").Replace("\\n", " ");
                else if (key == "DTSTART")
                {
                    bool utc = value.EndsWith("Z");
                    if (DateTime.TryParseExact(value.TrimEnd('Z'), new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd" }, CultureInfo.InvariantCulture,
                            utc ? DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal : DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal, out var t))
                        start = t;
                }
                else if (line == "END:VEVENT" && start != null)
                    list.Add(new PlannedRace { StartUtc = start.Value, Name = name, Source = "SimGrid" });
            }
            return list;
        }

        private static bool TryTime(string s, out DateTime utc)
        {
            bool ok = DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t);
            utc = ok ? t.UtcDateTime : default;
            return ok;
        }

        // Dates stay text, so their offsets are read by TryTime and not lost in a local DateTime.
        private static JToken Json(string text)
            => JToken.ReadFrom(new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None });

        private static string Str(JToken t)
            => t == null || t.Type == JTokenType.Null ? "" : t is JValue v ? Convert.ToString(v.Value, CultureInfo.InvariantCulture) ?? "" : t.ToString();

        private static string Number(JToken t, string format)
            => double.TryParse(Str(t), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d.ToString(format, CultureInfo.InvariantCulture) : "";
    }
}
