/*
 * Compares the player's drive with a stored reference lap, using telemetry that a background
 * thread reads as a server-sent event stream. Each data line is parsed and handed to OnTelemetry.
 * OnTelemetry reloads the reference files when they change, picks a reference for the current
 * track and car, records the player's own trace into a grid over the lap and fills the string and
 * array fields. The attached delegates only read those fields, and DataUpdate does nothing. End
 * sets the stop flag, which the worker checks between lines and during its retry wait.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using GameReaderCommon;
using SimHub.Plugins;
using Newtonsoft.Json.Linq;
using static SimHub.Logging;

namespace Ixnenex.Plugin.Modules
{
    // Vergleich der eigenen Fahrt mit einer Referenzrunde. Die Live-Telemetrie kommt als SSE-Strom
    // vom lokalen Dienst; die Referenzrunden stehen in reflaps.json, die Wahl der Referenz in layout.json.
    // Reisst der Strom ab, wird die Anzeige geleert und nach 3 s neu verbunden.
    public class GhostModule : IPluginModule
    {
        private IxnenexPlugin plugin;
        private Thread worker;
        /// <summary>
        /// Written by End on the plugin's thread and read by the worker loop, hence volatile.
        /// </summary>
        private volatile bool stop;
        private volatile bool ghostOn;
        private string src = "";
        private string refLap = "";
        private string deltaTxt = "";
        /// <summary>
        /// NaN while no delta can be computed, alongside an empty deltaTxt.
        /// </summary>
        private double deltaMs = double.NaN;
        private string gSpd = "", gGear = "", gThr = "", gBrk = "", gStr = "";
        private string lSpd = "", lGear = "", lThr = "", lBrk = "", lStr = "";
        private string vDiff = "", spdMax = "";
        // Fensterwerte (0..100 %) als Arrays.
        public const int WIN_N = 38;     // Referenzfenster: 4.5 % zurueck bis 10.5 % voraus
        /// <summary>
        /// The live window spans only BACK, in steps of 0.045 / 12 = 0.00375 of a lap, while the
        /// reference window uses 0.15 / 38, about 0.00395.
        /// </summary>
        public const int LIVE_N = 12;    // eigenes Fenster: 4.5 % zurueck bis zur aktuellen Position
        /// <summary>
        /// These arrays are only ever replaced by newly built ones, and each delegate reads the
        /// field on every call, so a reader sees either the old or the new window.
        /// </summary>
        private double[] winSpd = new double[WIN_N], winThr = new double[WIN_N], winBrk = new double[WIN_N];
        private double[] livSpd = new double[LIVE_N], livThr = new double[LIVE_N], livBrk = new double[LIVE_N];
        private const double BACK = 0.045, AHEAD = 0.105;
        private JObject refLaps;                 // reflaps.json
        private DateTime refMtime = DateTime.MinValue;
        private DateTime layMtime = DateTime.MinValue;
        /// <summary>
        /// Preferred reference source from layout.json; "own" when the setting is missing or
        /// unreadable.
        /// </summary>
        private string telemRef = "own";
        private DateTime nextFileCheck = DateTime.MinValue;
        // Eigenspur: jede Probe landet in einem Raster ueber die Runde; fehlende Stellen
        // werden aus benachbarten Slots gefuellt.
        private const int REC_N = 800;
        /// <summary>
        /// 800 slots, each 1/800 = 0.125 % of a lap; a progress of 0.5 lands in slot 400.
        /// </summary>
        private readonly double[] recSpd = new double[REC_N], recThr = new double[REC_N], recBrk = new double[REC_N];
        private readonly bool[] recHas = new bool[REC_N];
        /// <summary>
        /// Track-and-car key the grid belongs to; a new key empties the grid.
        /// </summary>
        private string recKey = "";
        /// <summary>
        /// Last recorded progress, -1 before the first sample, used to detect the wrap into a new
        /// lap.
        /// </summary>
        private double recLastF = -1.0;
        private static readonly string AppDir = Environment.ExpandEnvironmentVariables("%APPDATA%\\IXNENEX");

        public void Init(IxnenexPlugin plugin, PluginManager pluginManager)
        {
            this.plugin = plugin;
            plugin.AttachDelegate("Ghost.On", () => ghostOn);
            plugin.AttachDelegate("Ghost.Src", () => src);
            plugin.AttachDelegate("Ghost.RefLap", () => refLap);
            plugin.AttachDelegate("Ghost.Delta", () => deltaTxt);
            plugin.AttachDelegate("Ghost.DeltaMs", () => deltaMs);
            plugin.AttachDelegate("Ghost.Spd", () => gSpd);
            plugin.AttachDelegate("Ghost.Gear", () => gGear);
            plugin.AttachDelegate("Ghost.Thr", () => gThr);
            plugin.AttachDelegate("Ghost.Brk", () => gBrk);
            plugin.AttachDelegate("Ghost.Str", () => gStr);
            plugin.AttachDelegate("Ghost.LiveSpd", () => lSpd);
            plugin.AttachDelegate("Ghost.LiveGear", () => lGear);
            plugin.AttachDelegate("Ghost.LiveThr", () => lThr);
            plugin.AttachDelegate("Ghost.LiveBrk", () => lBrk);
            plugin.AttachDelegate("Ghost.LiveStr", () => lStr);
            plugin.AttachDelegate("Ghost.VDiff", () => vDiff);
            plugin.AttachDelegate("Ghost.SpdMax", () => spdMax);
            // Fensterwerte als Einzel-Properties (WS/WT/WB 0..37, LS/LT/LB 0..11).
            for (int wi = 0; wi < WIN_N; wi++)
            {
                int k = wi;
                plugin.AttachDelegate("Ghost.WS" + k, () => winSpd[k]);
                plugin.AttachDelegate("Ghost.WT" + k, () => winThr[k]);
                plugin.AttachDelegate("Ghost.WB" + k, () => winBrk[k]);
            }
            for (int li = 0; li < LIVE_N; li++)
            {
                int k = li;
                plugin.AttachDelegate("Ghost.LS" + k, () => livSpd[k]);
                plugin.AttachDelegate("Ghost.LT" + k, () => livThr[k]);
                plugin.AttachDelegate("Ghost.LB" + k, () => livBrk[k]);
            }
            // A background thread, so a blocked read does not keep the process alive on exit.
            worker = new Thread(SseLoop) { IsBackground = true, Name = "IxnenexGhost" };
            worker.Start();
        }

        public void DataUpdate(ref GameData data) { }
        public void End() { stop = true; }

        // ------------------------------------------------------------------ SSE
        private void SseLoop()
        {
            while (!stop)
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:8859/events");
                    // A stalled stream throws after 15 s of silence, which ends the read and leads
                    // to the clear-and-retry below.
                    req.ReadWriteTimeout = 15000;
                    req.Timeout = 10000;
                    using (var resp = req.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream()))
                    {
                        string line;
                        while (!stop && (line = sr.ReadLine()) != null)
                        {
                            // Only SSE data lines that carry a JSON object count; Substring(6)
                            // removes the six-character "data: " prefix.
                            if (!line.StartsWith("data: {", StringComparison.Ordinal)) continue;
                            try { OnTelemetry(JObject.Parse(line.Substring(6))); }
                            catch { }
                        }
                    }
                }
                catch { }
                ClearGhost(); // solange der Strom fehlt gilt keine festgehaltene Live-Anzeige weiter
                // The live values are blanked here as well, because ClearGhost leaves them
                // untouched.
                lSpd = ""; lGear = ""; lThr = ""; lBrk = ""; lStr = "";
                // Sleeping in 100 ms steps lets a stop request end the loop within about 0.1 s
                // instead of 3 s.
                for (int i = 0; i < 30 && !stop; i++) Thread.Sleep(100); // 3 s bis zum naechsten Versuch
            }
        }

        // ---------------------------------------------------------- reflaps.json
        private void MaybeReloadFiles()
        {
            // Called on every telemetry sample, but it touches the disk at most every 5 s and
            // parses only when the write time differs from the cached one.
            if (DateTime.UtcNow < nextFileCheck) return;
            nextFileCheck = DateTime.UtcNow.AddSeconds(5.0); // Dateien hoechstens alle 5 s pruefen
            try
            {
                string fp = Path.Combine(AppDir, "reflaps.json");
                DateTime mt = File.GetLastWriteTimeUtc(fp);
                if (mt != refMtime)
                {
                    // The time is stored before parsing; if parsing fails, the catch resets it, so
                    // the file is read again at the next check.
                    refMtime = mt;
                    refLaps = JObject.Parse(File.ReadAllText(fp))["laps"] as JObject;
                    SimHub.Logging.Current.Info("IXNENEX Ghost: reflaps geladen (" + (refLaps?.Count ?? 0) + " Referenzen)");
                }
            }
            catch { refLaps = null; refMtime = DateTime.MinValue; }
            try
            {
                string fp = Path.Combine(AppDir, "layout.json");
                DateTime mt = File.GetLastWriteTimeUtc(fp);
                if (mt != layMtime)
                {
                    layMtime = mt;
                    // A missing settings.telemRef falls back to "own", and so does any read or
                    // parse failure.
                    telemRef = JObject.Parse(File.ReadAllText(fp)).SelectToken("settings.telemRef")?.ToString() ?? "own";
                }
            }
            catch { telemRef = "own"; layMtime = DateTime.MinValue; }
        }

        // Schluessel: mapKey, sonst "t" + trackId, sonst Streckenname; dazu das Auto.
        internal static string RefKeyOf(JObject t)
        {
            string mapKey = t.Value<string>("mapKey");
            string track;
            if (string.IsNullOrEmpty(mapKey))
            {
                JToken trackId = t["trackId"];
                track = (trackId == null || trackId.Type == JTokenType.Null)
                    ? (t.Value<string>("track") ?? "")
                    : "t" + trackId.ToString();
            }
            else track = mapKey;
            // Example: with no mapKey, trackId 12 and carKey "A", the key is "t12|A"; a JSON null
            // trackId falls through to the track name.
            return track + "|" + t.Value<string>("carKey");
        }

        internal static JObject PickRef(JObject laps, string key, string pref)
        {
            if (laps == null) return null;
            var own = laps[key] as JObject;
            var g61 = laps[key + "#g61"] as JObject;
            var spec = laps[key + "#spec"] as JObject;
            // One key can have three entries: the bare key, and the key with "#g61" or "#spec"
            // appended. A preference wins only if its entry exists; otherwise the order is own,
            // then g61, then spec, and the result is null when none exists.
            if (pref == "g61" && g61 != null) return g61;
            if (pref == "spec" && spec != null) return spec;
            return own ?? g61 ?? spec;
        }

        // ----------------------------------------------------------- Telemetrie
        private void OnTelemetry(JObject t)
        {
            MaybeReloadFiles();
            string key = RefKeyOf(t);
            double? frac = null;
            // Lap progress comes from the map entry flagged as the player; without one, frac stays
            // null and the ghost is cleared below.
            JArray cars = t["map"]?["cars"] as JArray;
            if (cars != null)
                foreach (var cv in cars)
                    if (cv.Value<bool?>("isPlayer") == true) { frac = cv.Value<double?>("frac"); break; }
            bool onTrack = t.Value<bool?>("onTrack") == true;
            double spd = t.SelectToken("car.speed")?.Value<double>() ?? 0;
            double thr = t.SelectToken("pedals.throttle")?.Value<double>() ?? 0;
            double brk = t.SelectToken("pedals.brake")?.Value<double>() ?? 0;
            double str = t.SelectToken("car.steerDeg")?.Value<double>() ?? 0;
            string gear = t.SelectToken("car.gear")?.ToString() ?? "";
            double curLap = t.SelectToken("timing.curLapMs")?.Value<double>() ?? 0;
            // The live values are published before the reference check, so they show even without
            // a reference.
            lSpd = Math.Round(spd).ToString(CultureInfo.InvariantCulture);
            lGear = gear;
            lThr = Math.Round(thr * 100).ToString(CultureInfo.InvariantCulture);
            lBrk = Math.Round(brk * 100).ToString(CultureInfo.InvariantCulture);
            lStr = Math.Round(str).ToString(CultureInfo.InvariantCulture);

            JObject refRun = PickRef(refLaps, key, telemRef);
            // The own trace is recorded only after this point, so nothing is recorded while no
            // reference, position or on-track state is available.
            if (refRun == null || frac == null || !onTrack) { ClearGhost(); return; }
            // Wraps progress into [0,1): -0.2 becomes 0.8 and 1.3 becomes 0.3.
            double f = ((frac.Value % 1.0) + 1.0) % 1.0;

            // Eigenspur einspeichern (Probe je Raster-Slot); ein Sprung im Fortschritt
            // heisst neue Runde – dann ist die alte Telemetrie nutzlos.
            if (key != recKey) { recKey = key; Array.Clear(recHas, 0, REC_N); recLastF = -1.0; }
            // A drop of more than half a lap, for example 0.998 to 0.002, is taken as a lap wrap
            // and empties the grid; smaller backward steps keep it.
            if (recLastF >= 0 && f - recLastF < -0.5) Array.Clear(recHas, 0, REC_N);
            recLastF = f;
            // Example: f 0.5 writes slot 400; the modulo keeps the index inside the grid.
            int recI = (int)(f * REC_N) % REC_N;
            recSpd[recI] = spd; recThr[recI] = thr; recBrk[recI] = brk; recHas[recI] = true;

            JArray rSpd = (JArray)refRun["spd"], rThr = (JArray)refRun["thr"],
                   rBrk = (JArray)refRun["brk"], rStr = (JArray)refRun["str"],
                   rGear = (JArray)refRun["gear"], rT = (JArray)refRun["tms"];
            // Speed scale: the reference top speed, at least 100, rounded up to a multiple of 50,
            // so 287 gives 300; window speeds are a percent of this.
            double mx = 100.0;
            foreach (var v in rSpd) mx = Math.Max(mx, (double)v);
            mx = Math.Max(80.0, Math.Ceiling(mx / 50.0) * 50.0);

            // Referenzfenster: 4.5 % zurueck bis 10.5 % voraus (15 %), auf das Fensterraster gequantelt.
            double[] wS = new double[WIN_N], wT = new double[WIN_N], wB = new double[WIN_N];
            double[] lS = new double[LIVE_N], lT = new double[LIVE_N], lB = new double[LIVE_N];
            const double RANGE = BACK + AHEAD, STEP = RANGE / WIN_N;
            // The start is snapped to the STEP grid, so the window moves in whole steps rather
            // than sliding with every sample. Example for f 0.5 with STEP about 0.003947: fBase =
            // 115 × STEP, about 0.4539, so the sample centres run from about 0.4559 to 0.6020.
            double fBase = Math.Floor((f - BACK) / STEP) * STEP;
            for (int j = 0; j < WIN_N; j++)
            {
                double fj = fBase + (j + 0.5) * RANGE / WIN_N;
                wS[j] = Math.Round(RefAt(rSpd, fj) / mx * 100, 1);
                wT[j] = Math.Round(RefAt(rThr, fj) * 100, 1);
                wB[j] = Math.Round(RefAt(rBrk, fj) * 100, 1);
            }
            double scale = BACK / RANGE;
            for (int j = 0; j < LIVE_N; j++)
            {
                // The live window starts where the reference window does but uses steps of BACK /
                // 12, so it covers roughly the last 4.5 % of track up to the current position.
                double fj = fBase + (j + 0.5) * (RANGE * scale) / LIVE_N;
                if (fj > f) fj = f; // nicht ueber die aktuelle Position hinaus
                // Wraps positions before the line: -0.01 maps to slot 792.
                int ri = (int)(((fj % 1.0) + 1.0) % 1.0 * REC_N) % REC_N;
                int recSrc = -1;
                // Searches up to 3 slots on either side, nearer slots first and forward before
                // backward; a wider hole shows as 0.
                for (int k = 0; k <= 3 && recSrc < 0; k++) // kleine Luecken im Raster aus Nachbarslots fuellen
                {
                    if (recHas[(ri + k) % REC_N]) recSrc = (ri + k) % REC_N;
                    else if (recHas[((ri - k) % REC_N + REC_N) % REC_N]) recSrc = ((ri - k) % REC_N + REC_N) % REC_N;
                }
                if (recSrc >= 0)
                {
                    lS[j] = Math.Round(recSpd[recSrc] / mx * 100, 1);
                    lT[j] = Math.Round(recThr[recSrc] * 100, 1);
                    lB[j] = Math.Round(recBrk[recSrc] * 100, 1);
                }
                else { lS[j] = 0; lT[j] = 0; lB[j] = 0; }
            }

            // Freshly built arrays are swapped in whole, so readers never see a half-filled
            // window.
            winSpd = wS; winThr = wT; winBrk = wB;
            livSpd = lS; livThr = lT; livBrk = lB;

            gSpd = Math.Round(RefAt(rSpd, f)).ToString(CultureInfo.InvariantCulture);
            gThr = Math.Round(RefAt(rThr, f) * 100).ToString(CultureInfo.InvariantCulture);
            gBrk = Math.Round(RefAt(rBrk, f) * 100).ToString(CultureInfo.InvariantCulture);
            gStr = Math.Round(RefAt(rStr, f)).ToString(CultureInfo.InvariantCulture);
            gGear = Math.Round(RefAt(rGear, f)).ToString(CultureInfo.InvariantCulture);
            double dv = spd - RefAt(rSpd, f);
            // Positive means faster than the reference at this point; equal speed shows as "+0".
            vDiff = (dv >= 0 ? "+" : "") + Math.Round(dv).ToString(CultureInfo.InvariantCulture);
            spdMax = mx.ToString(CultureInfo.InvariantCulture);
            // In the first half second of the lap no delta is shown.
            if (curLap > 500)
            {
                // Positive means behind the reference: 61 234 ms now against 60 000 ms in the
                // reference gives "+1.23".
                deltaMs = curLap - RefAtT(rT, f);
                deltaTxt = (deltaMs >= 0 ? "+" : "-")
                    + (Math.Abs(deltaMs) / 1000.0).ToString("0.00", CultureInfo.InvariantCulture);
            }
            else { deltaMs = double.NaN; deltaTxt = ""; }

            string refSrc = refRun.Value<string>("src") ?? "own";
            string driver = refRun.Value<string>("driver") ?? "";
            // Trim drops the trailing space when no driver name is stored.
            src = refSrc == "g61" ? ("G61 " + driver).Trim()
                 : refSrc == "spec" ? ("SPION " + driver).Trim()
                 : "EIGENE REF";
            double lt = refRun.Value<double?>("t") ?? 0;
            // The reference lap time is in ms and is shown like "1:23.456".
            refLap = lt > 0 ? FmtLap(lt) : "";
            ghostOn = true;
        }
        private void ClearGhost()
        {
            // Ohne Referenz kein Vergleich: alle Ghost-Werte und Fenster leeren.
            if (!ghostOn && src.Length == 0) return;
            ghostOn = false;
            src = "";
            refLap = "";
            deltaTxt = "";
            deltaMs = double.NaN;
            gSpd = ""; gGear = ""; gThr = ""; gBrk = ""; gStr = "";
            vDiff = ""; spdMax = "";
            winSpd = new double[WIN_N]; winThr = new double[WIN_N]; winBrk = new double[WIN_N];
            livSpd = new double[LIVE_N]; livThr = new double[LIVE_N]; livBrk = new double[LIVE_N];
        }
        /// <summary>
        /// Linear interpolation over a lap sampled at even steps, treating the array as circular so
        /// the last sample blends into the first. Example with 400 samples: f 0.50125 gives p
        /// 200.5, halfway between samples 200 and 201.
        /// </summary>
        internal static double RefAt(JArray arr, double f)
        {
            int n = arr.Count;
            double p = ((f % 1.0) + 1.0) % 1.0 * n;
            int i0 = (int)Math.Floor(p) % n, i1 = (i0 + 1) % n;
            double fr = p - Math.Floor(p);
            double a = (double)arr[i0], b = (double)arr[i1];
            return a + (b - a) * fr;
        }
        /// <summary>
        /// Interpolates the elapsed-time array without wrapping, and clamps p just below n - 1 so
        /// the end of the lap never blends back to the start time. Example with 400 samples: f
        /// 0.999 gives 399.6, clamped to 398.999, which is almost exactly sample 399.
        /// </summary>
        internal static double RefAtT(JArray tms, double f)
        {
            int n = tms.Count;
            double p = Math.Min(n - 1.001, Math.Max(0, ((f % 1.0) + 1.0) % 1.0 * n));
            int i0 = (int)Math.Floor(p); double fr = p - i0;
            double a = (double)tms[i0];
            double b = (i0 + 1 < n) ? (double)tms[i0 + 1] : a;
            return a + (b - a) * fr;
        }
        /// <summary>
        /// Example: 83 456 ms gives "1:23.456".
        /// </summary>
        internal static string FmtLap(double ms)
        {
            double s = ms / 1000.0;
            int m = (int)(s / 60.0);
            return m + ":" + (s - m * 60).ToString("00.000", CultureInfo.InvariantCulture);
        }
    }
}
