/*
 * Publishes LMU suspension damage per wheel and overall vehicle damage, read as JSON from a local
 * HTTP endpoint. DataUpdate starts Fetch on a thread-pool task at most every 3 s and, with
 * fetchRunning as the guard, never runs two at once; Fetch parses the response and writes the
 * fields that the delegates from Init read, with NaN meaning no value. Leaving LMU or a failed
 * fetch sets the fields back to NaN.
 */
using System;
using System.Net;
using GameReaderCommon;
using Newtonsoft.Json.Linq;
using SimHub;
using SimHub.Plugins;

namespace Ixnenex.Plugin.Modules
{
    // LMU per-wheel suspension damage and overall vehicle damage — display only.
    // Polled every 3 s from the game's local REST API on a background task; the
    // properties are null while no value is available.
    public class LmuConditionModule : IPluginModule
    {
        private const string Url = "http://localhost:6397/rest/garage/getVehicleCondition";

        /// <summary>
        /// NaN means no value; the delegates turn it into null.
        /// </summary>
        private double s1 = double.NaN, s2 = double.NaN, s3 = double.NaN, s4 = double.NaN; // 0..1
        private double veh = double.NaN;
        /// <summary>
        /// Set on the update thread and cleared by the background task; volatile so the update
        /// thread sees the change.
        /// </summary>
        private volatile bool fetchRunning;
        /// <summary>
        /// Set when a fetch starts, so the interval runs from start to start, and a fetch slower
        /// than 3 s lets the next one begin as soon as it ends.
        /// </summary>
        private DateTime nextFetchUtc = DateTime.MinValue;
        private bool loggedOnce;

        public void Init(IxnenexPlugin plugin, PluginManager pluginManager)
        {
            fetchRunning = false;
            nextFetchUtc = DateTime.MinValue;
            Clear();

            plugin.AttachDelegate("Lmu.SuspDamage1", () => double.IsNaN(s1) ? (object)null : s1);
            plugin.AttachDelegate("Lmu.SuspDamage2", () => double.IsNaN(s2) ? (object)null : s2);
            plugin.AttachDelegate("Lmu.SuspDamage3", () => double.IsNaN(s3) ? (object)null : s3);
            plugin.AttachDelegate("Lmu.SuspDamage4", () => double.IsNaN(s4) ? (object)null : s4);
            plugin.AttachDelegate("Lmu.VehicleDamage", () => double.IsNaN(veh) ? (object)null : veh);
        }

        private void Clear()
        {
            s1 = s2 = s3 = s4 = double.NaN;
            veh = double.NaN;
        }

        public void DataUpdate(ref GameData data)
        {
            if (data.GameName != "LMU" || !data.GameRunning)
            {
                // Clears only when a value is set, skipping the writes on every non-LMU tick.
                if (!double.IsNaN(s1) || !double.IsNaN(veh)) Clear();
                return;
            }

            // Poll on a background task every 3 s so a slow response never stalls
            // the data update.
            if (!fetchRunning && DateTime.UtcNow >= nextFetchUtc)
            {
                fetchRunning = true;
                nextFetchUtc = DateTime.UtcNow.AddSeconds(3);
                System.Threading.Tasks.Task.Run(() => Fetch());
            }
        }

        private void Fetch()
        {
            try
            {
                string body;
                using (var wc = new WebClient())
                {
                    wc.Proxy = null; // local endpoint, skip proxy detection
                    body = wc.DownloadString(Url);
                }
                var j = JObject.Parse(body);
                var arr = j["suspensionDamage"] as JArray;
                // A missing array or fewer than four entries keeps the previous wheel values.
                if (arr != null && arr.Count >= 4)
                {
                    s1 = (double)arr[0];
                    s2 = (double)arr[1];
                    s3 = (double)arr[2];
                    s4 = (double)arr[3];
                }
                // A missing or null vehicleDamage keeps the previous value.
                veh = j.Value<double?>("vehicleDamage") ?? veh;
                // Logged after the first successful parse only; values not yet received show as
                // NaN.
                if (!loggedOnce)
                {
                    loggedOnce = true;
                    Logging.Current.Info(string.Format(
                        "IXNENEX LMU condition live: susp=[{0:0.00},{1:0.00},{2:0.00},{3:0.00}] veh={4:0.00}",
                        s1, s2, s3, s4, veh));
                }
            }
            catch
            {
                // API not reachable or unexpected JSON → show nothing rather than stale numbers.
                Clear();
            }
            finally
            {
                // Runs on success and failure alike, so DataUpdate can start the next poll.
                fetchRunning = false;
            }
        }

        public void End() { }
    }
}
