using System;
using System.Globalization;
using GameReaderCommon;
using SimHub.Plugins;

namespace Ixnenex.Plugin.Modules
{
    /// <summary>
    /// Every-change alerts for the adjustments the player cannot see: TC, ABS, brake bias, TC2/TCS,
    /// MAP, ERS, the in-car dials, wiper level, rain light and engine-warning flags. The other frames
    /// report their value on tap; these go straight to the wheel.
    ///
    /// The numbers come straight off SimHub's property chains — the per-sim chains are tried
    /// in turn until one resolves, because which property carries the value is the thing that
    /// differs between games.
    /// </summary>
    public class AlertsModule : IPluginModule
    {
        private IxnenexPlugin plugin;
        private DateTime untilUtc = DateTime.MinValue;
        private DateTime warmupUntilUtc = DateTime.MinValue;
        private double lastTc, lastAbs, lastBb, lastTc2, lastTcs, lastMap;
        private bool primed;
        private double lastDrvSt = double.NaN;
        private string text = "";
        private double tcDialOff = double.NaN;
        private double absDialOff = double.NaN;
        private const double WarmupSeconds = 4;
        private const int MinAlertDurationMs = 300;

        public void Init(IxnenexPlugin plugin, PluginManager pluginManager)
        {
            this.plugin = plugin;
            primed = false; // a fresh attach might be a game that keeps its setup across a restart — no alerts until the state has settled
            // Active goes false once untilUtc passes; Text keeps the last alert afterwards.
            plugin.AttachDelegate("Alert.Active", () => plugin.Settings.AlertViewEnabled && DateTime.UtcNow < untilUtc);
            plugin.AttachDelegate("Alert.Text", () => text);
        }

        public void DataUpdate(ref GameData data)
        {
            if (!data.GameRunning || data.NewData == null)
            {
                primed = false; // re-prime each time the game comes back
                return;
            }
            double tc = data.NewData.TCLevel, abs = data.NewData.ABSLevel, bb = data.NewData.BrakeBias;
            double tc2 = ReadChain(Tc2Chain), tcs = ReadChain(TcsChain), map = ReadChain(MapChain);
            // While paused the warmup is held open, so values that are handed back on unpause do not alert.
            double paused = ToDouble(plugin.PluginManager.GetPropertyValue("DataCorePlugin.GamePaused"));
            // Each paused tick pushes the end out to 2 s from now, so the warmup stays open for at
            // least 2 s after unpause.
            if (paused > 0) warmupUntilUtc = Max(warmupUntilUtc, DateTime.UtcNow.AddSeconds(2));
            // A change of the F1 driver status after the first reading holds the warmup open for 8 s, so the stored-state reset it brings does not alert.
            double drvSt = ToDouble(plugin.PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.PlayerLapData.m_driverStatus"));
            if (!double.IsNaN(drvSt) && drvSt != lastDrvSt)
            {
                // The first reading only sets the baseline; only later changes hold the warmup
                // open.
                if (!double.IsNaN(lastDrvSt)) warmupUntilUtc = Max(warmupUntilUtc, DateTime.UtcNow.AddSeconds(8));
                lastDrvSt = drvSt;
            }
            if (!primed)
            {
                // The first tick after the plugin attaches reads the current setup and the current wheel settings — none of which are changes the player made.
                primed = true;
                warmupUntilUtc = DateTime.UtcNow.AddSeconds(WarmupSeconds);
                // Values read while not primed become the baseline, so nothing that was set before
                // attach alerts.
                for (int q = 0; q < DialChains.Length; q++) lastDial[q] = ReadDial(DialChains[q]);
                lastErs = ReadErs(out lastErsSrc);
                lastWiper = ReadWiper(out lastWiperSrc);
                lastRain = ReadRainLight();
                // The iRacing TC/ABS dials show an offset from the setup leaf, and which setup leaf feeds it varies by car.
                // Try a short leaf list and cache the offset the first resolving leaf implies; the cache is reset when the car model changes.
                IrDialOffset(data, tc, ref tcDialOff, TcSettingLeafs);
                IrDialOffset(data, abs, ref absDialOff, AbsSettingLeafs);
            }
            else if (DateTime.UtcNow < warmupUntilUtc)
            {
                lastErs = ReadErs(out lastErsSrc);
                for (int q = 0; q < DialChains.Length; q++) lastDial[q] = ReadDial(DialChains[q]);
                lastWiper = ReadWiper(out lastWiperSrc);
                lastRain = ReadRainLight();
            }
            else if (tc == lastTc || abs == lastAbs)
            {
                bool f1 = data.GameName != null && data.GameName.StartsWith("F1");
                // The offset is added to the raw level only for the displayed number; lastTc keeps
                // the raw value, so the change test is unaffected by the offset.
                if (tc != lastTc && !f1) Fire($"TC {tc + IrDialOffset(data, tc, ref tcDialOff, TcSettingLeafs):0}");
                else if (Changed(tc2, lastTc2)) Fire($"TC2 {tc2:0}");
                else if (Changed(tcs, lastTcs)) Fire($"TCS {tcs:0}");
                else if (abs != lastAbs && !f1) Fire($"ABS {abs + IrDialOffset(data, abs, ref absDialOff, AbsSettingLeafs):0}");
                else if (Math.Abs(bb - lastBb) > 0.01 && bb > 0) Fire($"BB {bb:0.0}");
                else if (Changed(map, lastMap)) Fire($"MAP {map:0}");
                else
                {
                    // ERS mode, the dials, wiper level and rain light have no on-wheel display; a change is reported here.
                    double ers = ReadErs(out int ersSrc);
                    // Requiring the same source as last tick keeps a switch between property
                    // chains from reading as a mode change, since each source numbers its modes
                    // differently.
                    if (Changed(ers, lastErs) && ersSrc == lastErsSrc) Fire("ERS " + ErsLabel(ers, ersSrc));
                    lastErs = ers; lastErsSrc = ersSrc;
                    for (int q = 0; q < DialChains.Length; q++)
                    {
                        double d = ReadDial(DialChains[q]);
                        // Stops at the first changed dial, so the dials after it keep their old
                        // cache and report on a later tick.
                        if (Changed(d, lastDial[q])) { Fire($"{DialChains[q][0]} {d:0}"); lastDial[q] = d; break; }
                        lastDial[q] = d; // refresh the cache for dials that did not change
                    }
                    double wv = ReadWiper(out int wvSrc);
                    // As with ERS, a change of source is not an alert; the new source becomes the
                    // baseline below.
                    if (Changed(wv, lastWiper) && wvSrc == lastWiperSrc) Fire("WIPER " + WiperLabel(wv, wvSrc));
                    lastWiper = wv; lastWiperSrc = wvSrc;
                    double rain = ReadRainLight();
                    // reports the player's own rain-light toggle
                    if (Changed(rain, lastRain)) Fire(rain > 0 ? "RAIN LIGHT ON" : "RAIN LIGHT OFF");
                    lastRain = rain;
                }
            }
            // Runs on every branch, warmup included, so the first tick after warmup compares
            // against the latest values instead of those read at attach. BB is kept only while
            // positive, so a zero reading never becomes the baseline.
            lastTc = tc; lastAbs = abs; if (bb > 0) lastBb = bb; lastTc2 = tc2; lastTcs = tcs; lastMap = map;
            // EngineWarnings: only oil pressure, oil temperature, water temperature and fuel pressure alert, on rising edges; pressure beats temperature when several light at once.
            object ewSrc = plugin.PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.Telemetry.EngineWarnings");
            // -1 marks no baseline; the next readable value only sets the baseline and cannot
            // alert.
            if (ewSrc == null) { lastEngWarn = -1; }
            else
            {
                double ew = ToDouble(ewSrc);
                if (!double.IsNaN(ew))
                {
                    int e = (int)ew & (OilPressBit | OilTempBit | WaterTempBit | FuelPressBit);
                    // The old mask is still stored below while paused or warming up, so a warning
                    // that lit during that time never alerts afterwards.
                    if (lastEngWarn >= 0 && paused <= 0 && DateTime.UtcNow >= warmupUntilUtc)
                    {
                        // For example, last 4 and now 68 gives 64, so only OIL TEMP fires; the
                        // oil-pressure bit that was already on is ignored.
                        int lit = e & ~lastEngWarn; // rising edges only
                        if ((lit & OilPressBit) != 0) Fire("OIL PRESS!");
                        else if ((lit & OilTempBit) != 0) Fire("OIL TEMP!");
                        else if ((lit & WaterTempBit) != 0) Fire("WATER TEMP!");
                        else if ((lit & FuelPressBit) != 0) Fire("FUEL PRESS!");
                    }
                    lastEngWarn = e;
                }
            }
        }

        private double ReadWiper(out int src)
        {
            object o = plugin.PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.Graphics.WiperLV");
            if (o != null) { src = 0; return ToDouble(o); }
            o = plugin.PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.Graphics.instrumentation.wiper_level");
            if (o != null) { src = 0; return ToDouble(o); }
            o = plugin.PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.PlayerNativeTelemetry.mWiperState");
            if (o != null) { src = 1; return ToDouble(o); }
            src = -1; return double.NaN;
        }

        private static string WiperLabel(double v, int src)
        {
            int i = (int)v;
            // Source 1 counts 1 as the automatic setting and the fixed speeds from 2, so 3 shows
            // as "2".
            if (src == 1) return i <= 0 ? "OFF" : i == 1 ? "A" : (i - 1).ToString();
            return i > 0 ? i.ToString() : "OFF";
        }

        private double ReadRainLight()
        {
            object o = plugin.PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.Graphics.RainLights")
                ?? plugin.PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.Graphics.instrumentation.rain_lights");
            if (o == null) return double.NaN;
            double v = ToDouble(o);
            if (!double.IsNaN(v)) return v > 0 ? 1 : 0;
            // Non-numeric values that are not a true bool read as off.
            return o is bool on && on ? 1 : 0;
        }

        // the first entry of a dial chain is its label; the properties follow
        private double ReadDial(string[] chain)
        {
            for (int q = 1; q < chain.Length; q++)
            {
                object v = plugin.PluginManager.GetPropertyValue(chain[q]);
                if (v == null) continue;
                // A value that fails to convert moves on to the next property instead of ending
                // the chain.
                try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
                catch { }
            }
            return double.NaN;
        }

        // sources: 0 iRacing dcMGUKDeployMode, 1 F1 m_ersDeployMode, 2 mErsDeploymentMode, 3 Assetto Corsa ErsPowerLevel
        private double ReadErs(out int src)
        {
            object o = plugin.PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.Telemetry.dcMGUKDeployMode");
            if (o != null) { src = 0; return ToDouble(o); }
            o = plugin.PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.PlayerCarStatusData.m_ersDeployMode");
            if (o != null) { src = 1; return ToDouble(o); }
            o = plugin.PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.mErsDeploymentMode");
            // This source only counts when the value is at least 1, so a reading of 0 falls
            // through to the next source.
            if (o != null && ToDouble(o) >= 1) { src = 2; return ToDouble(o); }
            if (string.Equals(plugin.PluginManager.GetPropertyValue("DataCorePlugin.CurrentGame") as string, "AssettoCorsa"))
            {
                o = plugin.PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.Physics.ErsPowerLevel");
                double kers = ToDouble(plugin.PluginManager.GetPropertyValue("DataCorePlugin.GameRawData.Physics.KersCharge"));
                // ErsPowerLevel is used only when it is positive or there is KERS charge, so a car
                // without the system does not report a mode.
                if (o != null && (ToDouble(o) > 0 || (!double.IsNaN(kers) && kers > 0))) { src = 3; return ToDouble(o); }
            }
            src = -1; return double.NaN;
        }

        private const int OilPressBit = 4, OilTempBit = 64, WaterTempBit = 1, FuelPressBit = 2;
        private int lastEngWarn = -1;

        /// <summary>
        /// One slot per entry of DialChains.
        /// </summary>
        private readonly double[] lastDial = new double[DialChains.Length];
        private double lastErs = double.NaN;
        private int lastErsSrc = -1;
        private double lastWiper = double.NaN;
        private int lastWiperSrc = -1;
        private double lastRain = double.NaN;

        // Property chains for ReadDial/ReadChain, tried in order until one resolves.
        private static readonly string[] Tc2Chain = { "DataCorePlugin.GameRawData.Telemetry.dcTractionControl2", "DataCorePlugin.GameRawData.Graphics.TCCut", "DataCorePlugin.GameRawData.PlayerNativeTelemetry.mTCCut" };
        private static readonly string[] TcsChain = { "DataCorePlugin.GameRawData.PlayerNativeTelemetry.mTCSlip" };
        private static readonly string[] MapChain = { "DataCorePlugin.GameData.EngineMap", "DataCorePlugin.GameRawData.SessionData.CarSetup.Chassis.InCarDials.EngineMapSetting" };
        private static readonly string[] TcSettingLeafs = { "InCarAdjustments.TcSetting", "InCarDials.TractionControlSetting", "InCarDials.TcSetting" };
        private static readonly string[] AbsSettingLeafs = { "InCarAdjustments.AbsSetting", "InCarDials.AbsSetting" };
        private static readonly string[][] DialChains =
        {
            new[] { "BOOST", "DataCorePlugin.GameData.TurboLevel", "DataCorePlugin.GameRawData.Telemetry.dcBoostLevel" },
            new[] { "MIX", "DataCorePlugin.GameRawData.Telemetry.dcFuelMixture", "DataCorePlugin.GameRawData.PlayerCarStatusData.m_fuelMix" },
            new[] { "REGEN", "DataCorePlugin.GameRawData.Telemetry.dcMGUKRegenGain" },
            new[] { "EBRK", "DataCorePlugin.GameRawData.Telemetry.dcEngineBraking", "DataCorePlugin.GameRawData.Physics.EngineBrake" },
            new[] { "FARB", "DataCorePlugin.GameRawData.Telemetry.dcAntiRollFront" },
            new[] { "RARB", "DataCorePlugin.GameRawData.Telemetry.dcAntiRollRear" },
            new[] { "WING", "DataCorePlugin.GameRawData.Telemetry.dcRearWing", "DataCorePlugin.GameRawData.Telemetry.dcWingRear" },
            new[] { "DIF E", "DataCorePlugin.GameRawData.Telemetry.dcDiffEntry" },
            new[] { "DIF M", "DataCorePlugin.GameRawData.Telemetry.dcDiffMiddle" },
            new[] { "DIF X", "DataCorePlugin.GameRawData.Telemetry.dcDiffExit" },
            new[] { "PBB", "DataCorePlugin.GameRawData.Telemetry.dcPeakBrakeBias" },
        };

        private static string ErsLabel(double v, int src)
        {
            int n = (int)v;
            switch (src)
            {
                case 0:
                    // Values 25, 50 and 75 map to the same labels as 1, 2 and 3, so both encodings
                    // give one label.
                    return n == 0 ? "QUAL" : n == 1 || n == 25 ? "ATTACK" : n == 2 || n == 50 ? "BAL" : n == 3 || n == 75 ? "BUILD" : "NO DEP";
                case 1:
                    return n == 0 ? "NO DEP" : n == 1 ? "MED" : n == 2 ? "OVR" : "HOT";
                case 2:
                    return n == 2 ? "BUILD" : n == 3 ? "BAL" : n == 4 ? "ATTACK" : n == 5 ? "QUALI" : "NO DEP";
                default:
                    // Also used for source 3; values above 4 show as ATTACK.
                    return n == 0 ? "NO DEP" : n == 1 ? "BUILD" : n == 2 ? "LOW" : n == 3 ? "BAL" : n == 4 ? "HIGH" : "ATTACK";
            }
        }

        private double IrDialOffset(GameData data, double v, ref double cached, string[] leafs)
        {
            if (data.GameName != "IRacing") return 0;
            string car = data.NewData.CarModel ?? "";
            // A change of car model clears both cached offsets at once, whichever of TC or ABS
            // triggered the check, because the leaf that feeds the dial can differ per car.
            if (car != dialOffCar) { dialOffCar = car; tcDialOff = double.NaN; absDialOff = double.NaN; }
            if (!double.IsNaN(cached)) return cached;
            for (int q = 0; q < leafs.Length; q++)
            {
                object o = plugin.PluginManager.GetPropertyValue($"DataCorePlugin.GameRawData.SessionData.CarSetup.Chassis.{leafs[q]}");
                if (o == null) continue;
                string raw = Convert.ToString(o, CultureInfo.InvariantCulture);
                if (string.IsNullOrEmpty(raw)) continue;
                // The setup values are text such as "-6.0 clicks"; parse the leading integer ("-6.0 clicks" yields -6).
                double setting = double.NaN;
                int cut = 0;
                while (cut < raw.Length && (char.IsDigit(raw[cut]) || (cut == 0 && raw[cut] == '-'))) cut++;
                if (cut > 0 && double.TryParse(raw.Substring(0, cut), NumberStyles.Any, CultureInfo.InvariantCulture, out double s)) setting = s;
                // The first leaf that holds non-empty text decides the result; later leaves are
                // never tried after it.
                if (double.IsNaN(setting)) return 0; // a leaf without a number — do not cache
                double off = setting - v; // the dash shows -1 where the setup reads 0; accept the two shapes seen
                // Only offsets of 0 or 1 are cached; any other difference returns 0 uncached, so
                // the next call tries the leaves again.
                if (off == 0 || off == 1) return cached = off;
                return 0; // a shape never seen — rather than cache something quietly wrong
            }
            return 0;
        }

        private string dialOffCar;

        private static double ToDouble(object v)
        {
            if (v == null) return double.NaN;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch { return double.NaN; }
        }

        private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

        public void End() { }

        private double ReadChain(string[] props)
        {
            for (int q = 0; q < props.Length; q++)
            {
                object v = plugin.PluginManager.GetPropertyValue(props[q]);
                if (v == null) continue;
                try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
                catch { }
            }
            return double.NaN;
        }

        /// <summary>
        /// NaN on either side means no change, so a property that appears or disappears never
        /// alerts.
        /// </summary>
        private static bool Changed(double now, double before) =>
            !double.IsNaN(now) && !double.IsNaN(before) && now != before;

        private void Fire(string t)
        {
            text = t;
            // The shown time never drops below MinAlertDurationMs, even if the setting is smaller
            // or zero.
            untilUtc = DateTime.UtcNow.AddMilliseconds(Math.Max(MinAlertDurationMs, plugin.Settings.AlertDurationMs));
        }
    }
}
