using System;
using System.Collections.Generic;
using System.Globalization;
using GameReaderCommon;
using SimHub.Plugins;

namespace Ixnenex.Plugin.Modules
{
    // Live iRating readout: own iRating and licence, field strength (log-sum-exp of
    // per-car iRating exponentials with a 1600/ln2 scale), projected race delta and
    // incident count. Everything goes blank outside iRacing.
    public class IRatingModule : IPluginModule
    {
        private IxnenexPlugin plugin;
        private PluginManager pm;

        private string own = "";
        private string lic = "";
        private string sof = "";
        private string delta = "";
        private string inc = "";
        private DateTime nextCalcUtc = DateTime.MinValue;

        public void Init(IxnenexPlugin plugin, PluginManager pluginManager)
        {
            this.plugin = plugin;
            pm = pluginManager;

            plugin.AttachDelegate("IRating.Own", () => own);
            plugin.AttachDelegate("IRating.License", () => lic);
            plugin.AttachDelegate("IRating.SoF", () => sof);
            plugin.AttachDelegate("IRating.Delta", () => delta);
            plugin.AttachDelegate("IRating.Inc", () => inc);
        }

        public void DataUpdate(ref GameData data)
        {
            // Any non-iRacing frame blanks all five strings; own alone can be blank while SoF and
            // incidents are shown (an unrated player), so all five are cleared every time.
            if (data.GameName != "IRacing" || !data.GameRunning || data.NewData == null)
            {
                own = lic = sof = delta = inc = "";
                return;
            }

            // The calculation over the grid is repeated at most every 2 s.
            if (DateTime.UtcNow < nextCalcUtc) return;
            // The next slot is set before Recalc runs, so a throwing calculation is still retried
            // no more often than every 2 s.
            nextCalcUtc = DateTime.UtcNow.AddSeconds(2);

            // A failure leaves the previous strings published unchanged.
            try { Recalc(data); }
            catch { }
        }

        private void Recalc(GameData data)
        {
            var opponents = data.NewData.Opponents;
            // An empty grid keeps the last published values rather than blanking them.
            if (opponents == null || opponents.Count == 0) return;

            var fields = new List<(int rating, int pos, bool me)>();
            int ownRating = 0;
            string ownLic = null;

            foreach (var o in opponents)
            {
                // The rating is round-tripped through an invariant string so any numeric or string
                // type parses; unrated or non-positive entries are dropped from both SoF and
                // delta.
                if (!int.TryParse(Convert.ToString(o.IRacing_IRating, CultureInfo.InvariantCulture),
                        NumberStyles.Any, CultureInfo.InvariantCulture, out int ir) || ir <= 0)
                    continue;

                bool isMe = o.IsPlayer;
                if (isMe) { ownRating = ir; ownLic = o.LicenceString; }
                fields.Add((ir, o.Position, isMe));
            }

            own = ownRating > 0 ? ownRating.ToString(CultureInfo.InvariantCulture) : "";
            lic = string.IsNullOrEmpty(ownLic) ? "" : ownLic;

            // About 2308.3; a rating gap of 1600 scales the exponential weight by a factor of two.
            double scaleFactor = 1600 / Math.Log(2);

            // SoF = scale * ln(N / Σ e^(−ir_i/scale))
            if (fields.Count >= 3)
            {
                double sum = 0;
                foreach (var f in fields)
                    sum += Math.Exp(-f.rating / scaleFactor);
                // Example: three cars all at 1600 give sum = 3 × 0.5 = 1.5, so SoF = 2308.3 × ln(3
                // / 1.5) = 1600.
                double sof = scaleFactor * Math.Log(fields.Count / sum);
                this.sof = Math.Round(sof).ToString(CultureInfo.InvariantCulture);
            }
            else sof = "";

            // Race only: delta = (actual wins − expected wins) × 200 / N, where the field
            // is sorted by position and expected wins are summed pairwise over every
            // other rated car.
            if ((data.NewData.SessionTypeName ?? "").IndexOf("Race",
                    StringComparison.OrdinalIgnoreCase) < 0 || fields.Count < 3 || ownRating <= 0)
            {
                delta = "";
            }
            else
            {
                // After sorting, index 0 is the leader, so n − 1 − ownIdx is the number of rated
                // cars currently behind the player.
                fields.Sort((a, b) => a.pos.CompareTo(b.pos));
                int n = fields.Count;
                var p = new double[n];
                int ownIdx = -1;
                for (int i = 0; i < n; i++)
                {
                    p[i] = Math.Exp(-fields[i].rating / scaleFactor);
                    if (fields[i].me) ownIdx = i;
                }

                if (ownIdx >= 0)
                {
                    double expectedWins = 0, pOwn = p[ownIdx];
                    for (int a = 0; a < n; a++)
                    {
                        if (a == ownIdx) continue;
                        // Pairwise probability that the player beats car a; with equal ratings it
                        // is exactly 0.5.
                        expectedWins += (1 - pOwn) * p[a] / ((1 - pOwn) * p[a] + (1 - p[a]) * pOwn);
                    }
                    // Example: 3 equal cars with the player in P1 give (3 − 1 − 0 − 1.0) × 200 / 3
                    // ≈ +67.
                    double d = ((n - 1 - ownIdx - expectedWins) * 200.0) / n;
                    delta = (d >= 0 ? "+" : "-") + Math.Abs(Math.Round(d)).ToString(CultureInfo.InvariantCulture);
                }
                else delta = "";
            }

            // Incidents: current count, with the session limit when there is one.
            int inc = AsInt(pm.GetPropertyValue("DataCorePlugin.GameRawData.Telemetry.PlayerCarMyIncidentCount"));
            // AsInt returns −1 for a missing or non-numeric value, so −1 here means the telemetry
            // count is unavailable.
            if (inc < 0)
                inc = AsInt(pm.GetPropertyValue("DataCorePlugin.GameRawData.SessionData.DriverInfo.DriverIncidentCount"));
            int limit = AsInt(pm.GetPropertyValue("DataCorePlugin.GameRawData.SessionData.WeekendInfo.WeekendOptions.IncidentLimit"));

            if (inc >= 0)
            {
                // Example: 3 incidents with a limit of 17 show "3/17x"; with no positive limit
                // just "3x".
                this.inc = inc + (limit > 0 ? "/" + limit + "x" : "x");
            }
            else
            {
                this.inc = "";
            }
        }

        private static int AsInt(object v)
        {
            if (v == null) return -1;
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); }
            catch { return -1; }
        }

        public void End() { }
    }
}
