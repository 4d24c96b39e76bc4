/*
 * Keeps a rolling table of the last 11 completed laps and publishes it, together with per-wheel
 * averages, as plugin properties. DataUpdate drives everything: a change of session key resets
 * state, each tick adds tyre, pressure and brake samples, and a lap-number increase opens a short
 * pending window in which TryCapture waits for LastLapTime to change before it inserts a LapRecord
 * at the front of laps. RebuildCells then turns laps into the cells, timesS, count, bestIndex and
 * best-sector strings that the delegates attached in Init read on demand, and RebuildTyreAvg does
 * the same for the wheel averages. Reset must run before any delegate is read, since it allocates
 * every row of cells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GameReaderCommon;
using SimHub;
using SimHub.Plugins;

namespace Ixnenex.Plugin.Modules
{
    // Fixed 11-row, 7-column lap-history table published as properties (lap, time,
    // delta to best, sectors, fuel used), plus best sectors, per-lap tyre/brake
    // averages and a lap-review flash. A completed lap is captured on the first tick
    // after the lap counter advances where LastLapTime has changed; the capture is
    // abandoned after 5 s.
    public class LapHistoryModule : IPluginModule
    {
        /// <summary>
        /// Number of table rows; also the cap for laps and tyreLapAvgs, and Init publishes rows 01
        /// to 11.
        /// </summary>
        private const int Rows = 11;
        private IxnenexPlugin plugin;

        /// <summary>
        /// One captured lap; a sector is 0 and FuelUsed is -1 when no value was available, and the
        /// formatters show both as "--".
        /// </summary>
        private class LapRecord
        {
            public int Lap;
            public double TimeS;
            public double S1, S2, S3;
            public double FuelUsed;
        }

        /// <summary>
        /// Newest lap first at index 0; TryCapture drops the oldest once more than Rows are held.
        /// </summary>
        private readonly List<LapRecord> laps = new List<LapRecord>();
        /// <summary>
        /// -1 until a session starts. A boundary is only captured when this is above 0, so the
        /// change from lap 0 to lap 1 never yields a row.
        /// </summary>
        private int lastLapNumber = -1;
        /// <summary>
        /// Fuel level at the start of the current lap; -1 means unknown and gives that lap a
        /// FuelUsed of -1.
        /// </summary>
        private double fuelAtLapStart = -1;
        /// <summary>
        /// Game name and session type joined by "|"; any change resets the module, and the reset
        /// action empties it to force that path.
        /// </summary>
        private string sessionKey = "";

        /// <summary>
        /// MinValue means no capture is pending; otherwise it is the deadline after which
        /// TryCapture stops waiting for a new LastLapTime.
        /// </summary>
        private DateTime pendingUntilUtc = DateTime.MinValue;
        private double pendingFuelUsed = -1;
        /// <summary>
        /// LastLapTime already stored, so a value that has not yet changed at the boundary is not
        /// stored twice.
        /// </summary>
        private double lastCapturedTimeS = -1;
        private const double PendingTimeoutS = 5;
        /// <summary>
        /// Lap-counter value before the boundary, used as the lap number when CompletedLaps reports
        /// 0 or less.
        /// </summary>
        private int pendingFallbackLap;

        // 7 columns × 11 rows of pre-formatted strings.
        private readonly string[][] cells = new string[Rows][];
        /// <summary>
        /// Raw lap seconds per row for numeric use; 0 for empty rows.
        /// </summary>
        private readonly double[] timesS = new double[Rows];
        /// <summary>
        /// Always equal to laps.Count after RebuildCells; bestIndex is the 1-based row of the
        /// fastest lap, or 0 when the table is empty.
        /// </summary>
        private int count;
        private int bestIndex;

        /// <summary>
        /// Review.Active stays true until this time; reviewTime and reviewDelta copy row 1's time
        /// and delta strings at capture.
        /// </summary>
        private DateTime reviewUntilUtc = DateTime.MinValue;
        private string reviewTime = "";
        private string reviewDelta = "";

        // Per-wheel per-lap averages. DataUpdate accumulates raw samples; each lap
        // completion averages them into tyreLapAvgs and the TyreAvgLaps window
        // re-averages those. Wheel order: [0]=FL [1]=FR [2]=RL [3]=RR.
        private readonly double[] tyreSum = new double[4];
        private readonly double[] pressSum = new double[4];
        private readonly double[] brakeSum = new double[4];
        /// <summary>
        /// Ticks summed since the last lap-number change; the divisor for the per-lap averages.
        /// </summary>
        private int tyreSamples;
        private readonly List<double[]> tyreLapAvgs = new List<double[]>(); // [lap][12]: 0-3 temp,4-7 press,8-11 brake
        private readonly string[] tyreAvgStr = { "", "", "", "" };
        private readonly string[] pressAvgStr = { "", "", "", "" };
        private readonly string[] brakeAvgStr = { "", "", "", "" };

        /// <summary>
        /// Shows "--" until at least one stored lap has a positive time for that sector.
        /// </summary>
        private readonly string[] bestSectorStr = { "--", "--", "--" };

        public void Init(IxnenexPlugin plugin, PluginManager pluginManager)
        {
            this.plugin = plugin;
            // Reset comes before attaching because it allocates every cells row that the delegates
            // index.
            Reset();

            // LapHistory.NN.* per row; the best lap shows "BEST" instead of a delta.
            for (int i = 0; i < Rows; i++)
            {
                // Copy of the loop index: the lambdas capture variables, and the shared i would be
                // 11 when they run, indexing past cells.
                int row = i;
                string p = "LapHistory." + (i + 1).ToString("00");
                // Each call reads cells[row] afresh, so the new arrays RebuildCells assigns appear
                // without re-attaching.
                plugin.AttachDelegate(p + ".Lap", () => cells[row][0]);
                plugin.AttachDelegate(p + ".Time", () => cells[row][1]);
                plugin.AttachDelegate(p + ".DeltaBest", () => cells[row][2]);
                plugin.AttachDelegate(p + ".S1", () => cells[row][3]);
                plugin.AttachDelegate(p + ".S2", () => cells[row][4]);
                plugin.AttachDelegate(p + ".S3", () => cells[row][5]);
                plugin.AttachDelegate(p + ".FuelUsed", () => cells[row][6]);
                plugin.AttachDelegate(p + ".TimeS", () => timesS[row]);
            }
            plugin.AttachDelegate("LapHistory.Count", () => count);
            plugin.AttachDelegate("LapHistory.BestIndex", () => bestIndex);

            // Evaluated on each read, so it turns false once the time passes even without a tick,
            // and the setting can hide it at any moment.
            plugin.AttachDelegate("Review.Active",
                () => plugin.Settings.LapReviewEnabled && DateTime.UtcNow < reviewUntilUtc);
            plugin.AttachDelegate("Review.Time", () => reviewTime);
            plugin.AttachDelegate("Review.DeltaBest", () => reviewDelta);

            // Best sectors across the stored laps.
            plugin.AttachDelegate("Sectors.BestS1", () => bestSectorStr[0]);
            plugin.AttachDelegate("Sectors.BestS2", () => bestSectorStr[1]);
            plugin.AttachDelegate("Sectors.BestS3", () => bestSectorStr[2]);

            // Per-wheel per-lap averages over the TyreAvgLaps window; empty until a
            // lap completes.
            plugin.AttachDelegate("Tyres.AvgFL", () => tyreAvgStr[0]);
            plugin.AttachDelegate("Tyres.AvgFR", () => tyreAvgStr[1]);
            plugin.AttachDelegate("Tyres.AvgRL", () => tyreAvgStr[2]);
            plugin.AttachDelegate("Tyres.AvgRR", () => tyreAvgStr[3]);
            plugin.AttachDelegate("Tyres.AvgPressFL", () => pressAvgStr[0]);
            plugin.AttachDelegate("Tyres.AvgPressFR", () => pressAvgStr[1]);
            plugin.AttachDelegate("Tyres.AvgPressRL", () => pressAvgStr[2]);
            plugin.AttachDelegate("Tyres.AvgPressRR", () => pressAvgStr[3]);
            plugin.AttachDelegate("Brakes.AvgFL", () => brakeAvgStr[0]);
            plugin.AttachDelegate("Brakes.AvgFR", () => brakeAvgStr[1]);
            plugin.AttachDelegate("Brakes.AvgRL", () => brakeAvgStr[2]);
            plugin.AttachDelegate("Brakes.AvgRR", () => brakeAvgStr[3]);

            // Averaging window size in laps.
            plugin.AttachDelegate("Tyres.AvgLaps", () => plugin.Settings.TyreAvgLaps);
            plugin.AddAction("ResetLapHistory", (a, b) =>
            {
                Reset();
                // The next update starts over as on a session change, so the lap in progress is
                // neither taken as a boundary nor averaged from the ticks left.
                sessionKey = "";
                Logging.Current.Info("IXNENEX LapHistory: reset via action");
            });

            // The first DataUpdate with game data sees a new session key and resets, which clears
            // these laps.
            if (plugin.Settings.DebugFakeLaps)
            {
                FillFakeLaps();
            }
        }

        public void DataUpdate(ref GameData data)
        {
            // Without game data the state is kept, not reset.
            if (!data.GameRunning || data.NewData == null) return;

            // Game or session type change → clear.
            string key = data.GameName + "|" + data.NewData.SessionTypeName;
            if (key != sessionKey)
            {
                sessionKey = key;
                Reset();
                // The lap in progress becomes the baseline; only the next increase counts as a
                // boundary.
                lastLapNumber = data.NewData.CurrentLap;
                fuelAtLapStart = data.NewData.Fuel;
                // Laps completed before connecting are unknown — don't synthesize row 1.
                lastCapturedTimeS = data.NewData.LastLapTime.TotalSeconds;
                return;
            }

            // Accumulate per-wheel samples every tick; averaged per lap below.
            tyreSum[0] += data.NewData.TyreTemperatureFrontLeft;
            tyreSum[1] += data.NewData.TyreTemperatureFrontRight;
            tyreSum[2] += data.NewData.TyreTemperatureRearLeft;
            tyreSum[3] += data.NewData.TyreTemperatureRearRight;
            pressSum[0] += data.NewData.TyrePressureFrontLeft;
            pressSum[1] += data.NewData.TyrePressureFrontRight;
            pressSum[2] += data.NewData.TyrePressureRearLeft;
            pressSum[3] += data.NewData.TyrePressureRearRight;
            brakeSum[0] += data.NewData.BrakeTemperatureFrontLeft;
            brakeSum[1] += data.NewData.BrakeTemperatureFrontRight;
            brakeSum[2] += data.NewData.BrakeTemperatureRearLeft;
            brakeSum[3] += data.NewData.BrakeTemperatureRearRight;
            tyreSamples++;

            // Retries a capture opened on an earlier tick until LastLapTime changes or the 5 s
            // deadline passes.
            if (pendingUntilUtc != DateTime.MinValue)
            {
                TryCapture(ref data);
            }

            int curLap = data.NewData.CurrentLap;
            // Same lap: the samples stay accumulated and nothing else happens.
            if (curLap == lastLapNumber) return;

            if (curLap > lastLapNumber && lastLapNumber > 0)
            {
                // Crossing a lap boundary: fuel-span so far is the last lap's fuel.
                pendingFuelUsed = fuelAtLapStart >= 0
                    ? fuelAtLapStart - data.NewData.Fuel
                    : -1;
                // Example: lap 4 to 5 with 50.2 fuel at the lap's start and 47.9 now gives
                // pendingFuelUsed 2.3 and fallback lap 4.
                pendingFallbackLap = lastLapNumber;
                pendingUntilUtc = DateTime.UtcNow.AddSeconds(PendingTimeoutS);
                // Tried at once because LastLapTime may already hold the new time on the boundary
                // tick.
                TryCapture(ref data);
            }
            else
            {
                // Lap-number reset — abandon capture.
                pendingUntilUtc = DateTime.MinValue;
            }

            // Finalize the lap that just ended: average its tick samples into the
            // per-lap history, cap at Rows, and reset the accumulators. Independent of
            // the lap-history capture above (same completed-lap boundary).
            if (tyreSamples > 0)
            {
                // Runs on any lap-number change, a drop included, so the ticks since the last
                // change still form one entry; the layout matches tyreLapAvgs.
                var lapAvg = new double[12];
                for (int w = 0; w < 4; w++)
                {
                    lapAvg[w] = tyreSum[w] / tyreSamples;
                    lapAvg[4 + w] = pressSum[w] / tyreSamples;
                    lapAvg[8 + w] = brakeSum[w] / tyreSamples;
                }
                tyreLapAvgs.Insert(0, lapAvg);
                // Newest first, capped at Rows like laps.
                if (tyreLapAvgs.Count > Rows) tyreLapAvgs.RemoveAt(tyreLapAvgs.Count - 1);
                RebuildTyreAvg();
            }
            Array.Clear(tyreSum, 0, 4);
            Array.Clear(pressSum, 0, 4);
            Array.Clear(brakeSum, 0, 4);
            tyreSamples = 0;

            // Updated after both branches, so a drop in the lap number also becomes the new
            // baseline for laps and fuel.
            lastLapNumber = curLap;
            fuelAtLapStart = data.NewData.Fuel;
        }

        private void TryCapture(ref GameData data)
        {
            // LastLapTime only counts as new when it is positive and differs from the last stored
            // time by at least 0.5 ms.
            double tS = data.NewData.LastLapTime.TotalSeconds;
            if (tS <= 0 || Math.Abs(tS - lastCapturedTimeS) < 0.0005)
            {
                // Before the deadline the capture stays pending and DataUpdate retries next tick;
                // after it the lap is dropped and gets no row.
                if (DateTime.UtcNow > pendingUntilUtc) pendingUntilUtc = DateTime.MinValue;
                return;
            }
            pendingUntilUtc = DateTime.MinValue;
            lastCapturedTimeS = tS;

            // CompletedLaps is preferred; the fallback is used when it reports 0 or less.
            int newLapNr = data.NewData.CompletedLaps;
            laps.Insert(0, new LapRecord
            {
                Lap = newLapNr > 0 ? newLapNr : pendingFallbackLap,
                TimeS = tS,
                S1 = data.NewData.Sector1LastLapTime?.TotalSeconds ?? 0,
                S2 = data.NewData.Sector2LastLapTime?.TotalSeconds ?? 0,
                S3 = data.NewData.Sector3LastLapTime?.TotalSeconds ?? 0,
                FuelUsed = pendingFuelUsed,
            });
            if (laps.Count > Rows) laps.RemoveAt(laps.Count - 1);
            RebuildCells();

            bool isRace = (data.NewData.SessionTypeName ?? "").IndexOf("Race", StringComparison.OrdinalIgnoreCase) >= 0;
            // Review shows when the mode is 1 and in every non-race session whatever the mode; in
            // a race with another mode the review strings are left unchanged. The duration is at
            // least 2 s, so a setting of 0 gives 2 s.
            if (plugin.Settings.LapReviewMode == 1 || !isRace)
            {
                reviewTime = cells[0][1];
                reviewDelta = cells[0][2];
                reviewUntilUtc = DateTime.UtcNow.AddSeconds(Math.Max(2, plugin.Settings.LapReviewDurationS));
            }
        }

        // Average the last N per-lap averages per wheel (TyreAvgLaps window) and
        // publish the formatted strings.
        private void RebuildTyreAvg()
        {
            // Window clamped to at least 1 and at most the stored laps, which are capped at Rows;
            // index 0 is newest. Example: TyreAvgLaps 3 with 2 stored laps gives n = 2.
            int n = Math.Min(Math.Max(1, plugin.Settings.TyreAvgLaps), tyreLapAvgs.Count);
            for (int w = 0; w < 4; w++)
            {
                double t = 0, p = 0, b = 0;
                for (int i = 0; i < n; i++)
                {
                    t += tyreLapAvgs[i][w];
                    p += tyreLapAvgs[i][4 + w];
                    b += tyreLapAvgs[i][8 + w];
                }
                double tAvg = t / n, pAvg = p / n, bAvg = b / n;
                // Averages at or below 1 for temperatures or 0.5 for pressure publish "", so
                // all-zero readings stay blank.
                tyreAvgStr[w] = tAvg > 1 ? tAvg.ToString("0", CultureInfo.InvariantCulture) : "";
                pressAvgStr[w] = pAvg > 0.5 ? pAvg.ToString("0.0", CultureInfo.InvariantCulture) : "";
                brakeAvgStr[w] = bAvg > 1 ? bAvg.ToString("0", CultureInfo.InvariantCulture) : "";
            }
        }

        public void End() { }

        /// <summary>
        /// Clears lap, capture, review and average state; sessionKey and lastCapturedTimeS are
        /// kept.
        /// </summary>
        private void Reset()
        {
            laps.Clear();
            lastLapNumber = -1;
            fuelAtLapStart = -1;
            pendingUntilUtc = DateTime.MinValue;
            count = 0;
            bestIndex = 0;
            reviewUntilUtc = DateTime.MinValue;
            reviewTime = "";
            reviewDelta = "";
            Array.Clear(tyreSum, 0, 4);
            Array.Clear(pressSum, 0, 4);
            Array.Clear(brakeSum, 0, 4);
            tyreSamples = 0;
            tyreLapAvgs.Clear();
            for (int w = 0; w < 4; w++) { tyreAvgStr[w] = ""; pressAvgStr[w] = ""; brakeAvgStr[w] = ""; }
            for (int i = 0; i < Rows; i++)
            {
                cells[i] = new[] { "", "", "", "", "", "", "" };
                timesS[i] = 0;
            }
            for (int s = 0; s < 3; s++)
            {
                bestSectorStr[s] = "--";
            }
        }

        private void RebuildCells()
        {
            count = laps.Count;

            // Strict comparison: on equal times the newer lap, at the lower index, keeps BEST.
            double best = double.MaxValue;
            bestIndex = 0;
            for (int i = 0; i < laps.Count; i++)
            {
                if (laps[i].TimeS < best)
                {
                    best = laps[i].TimeS;
                    bestIndex = i + 1;
                }
            }

            for (int i = 0; i < Rows; i++)
            {
                if (i >= laps.Count)
                {
                    cells[i] = new[] { "", "", "", "", "", "", "" };
                    timesS[i] = 0;
                    continue;
                }
                var r = laps[i];
                // Never negative for stored rows, since best is the minimum.
                double d = r.TimeS - best;
                cells[i] = new[]
                {
                    r.Lap.ToString(CultureInfo.InvariantCulture),
                    FmtLap(r.TimeS),
                    (i + 1 == bestIndex) ? "BEST" : FmtDelta(d),
                    FmtSector(r.S1),
                    FmtSector(r.S2),
                    FmtSector(r.S3),
                    r.FuelUsed >= 0 ? r.FuelUsed.ToString("0.00", CultureInfo.InvariantCulture) : "--",
                };
                timesS[i] = r.TimeS;
            }

            // Sectors stored as 0 are skipped, so a lap without sector data cannot become a best
            // sector.
            var sb = new double[] { double.MaxValue, double.MaxValue, double.MaxValue };
            foreach (var r in laps)
            {
                if (r.S1 > 0 && r.S1 < sb[0]) sb[0] = r.S1;
                if (r.S2 > 0 && r.S2 < sb[1]) sb[1] = r.S2;
                if (r.S3 > 0 && r.S3 < sb[2]) sb[2] = r.S3;
            }
            for (int s = 0; s < 3; s++)
            {
                bestSectorStr[s] = sb[s] < double.MaxValue ? FmtSector(sb[s]) : "--";
            }
        }

        internal static string FmtLap(double s)
        {
            // Example: 103.421 gives "1:43.421"; a non-positive time gives "".
            if (s <= 0) return "";
            var ts = TimeSpan.FromSeconds(s);
            return $"{(int)ts.TotalMinutes}:{ts.Seconds:00}.{ts.Milliseconds:000}";
        }

        internal static string FmtDelta(double d)
        {
            // Example: 0.5 gives "+0.50".
            return (d >= 0 ? "+" : "-") + Math.Abs(d).ToString("0.00", CultureInfo.InvariantCulture);
        }

        internal static string FmtSector(double s)
        {
            // Examples: 32.06 gives "32.1", 75.44 gives "1:15.4", and the "00.0" format pads 65.0
            // to "1:05.0".
            if (s <= 0) return "--";
            if (s < 60) return s.ToString("0.0", CultureInfo.InvariantCulture);
            // Rounded to tenths first, so 119.97 s carries into the minutes as "2:00.0".
            var ts = TimeSpan.FromSeconds(Math.Round(s, 1, MidpointRounding.AwayFromZero));
            return $"{(int)ts.TotalMinutes}:{ts.Seconds + ts.Milliseconds / 1000.0:00.0}";
        }

        private void FillFakeLaps()
        {
            // Scripted debug laps; the sector fractions sum to the lap time.
            double[] fakeTimes = { 103.421, 102.876, 103.998, 102.412, 104.532, 102.955, 103.211 };
            // Each lap goes in at the front, so the last entry (103.211, lap 8) ends in row 1,
            // laps 8 down to 2 fill rows 1 to 7, and the fastest, 102.412 as lap 5, sits in row 4,
            // so bestIndex is 4.
            for (int lapNo = 0; lapNo < fakeTimes.Length; lapNo++)
            {
                double time = fakeTimes[lapNo];
                laps.Insert(0, new LapRecord
                {
                    Lap = lapNo + 2,
                    TimeS = time,
                    S1 = time * 0.31,
                    S2 = time * 0.36,
                    S3 = time * 0.33,
                    FuelUsed = 2.31 + lapNo * 0.03,
                });
            }
            RebuildCells();
            reviewTime = cells[0][1];
            reviewDelta = cells[0][2];
            // Thirty-minute review so the panel stays visible while testing.
            reviewUntilUtc = DateTime.UtcNow.AddMinutes(30);
            Logging.Current.Info("IXNENEX LapHistory: DebugFakeLaps active");
        }
    }
}
