/*
 * Tracks virtual energy and battery charge from raw game properties and estimates energy use per
 * lap. Each DataUpdate reads the current values. When the lap number rises by exactly one, the
 * drop since the previous lap change becomes one usage sample, and the mean of the last three
 * samples drives the per-lap and remaining-laps properties. Values are kept as fractions and are
 * scaled to percent only inside the delegates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GameReaderCommon;
using SimHub.Plugins;
using Newtonsoft.Json.Linq;
using static SimHub.Logging;

namespace Ixnenex.Plugin.Modules
{
    public class EnergyModule : IPluginModule
    {
        private const string VeProp = "DataCorePlugin.GameRawData.PlayerNativeTelemetry.mVirtualEnergy";
        private const string SocProp = "DataCorePlugin.GameRawData.PlayerNativeTelemetry.mSoC";
        private const string IrBattProp = "DataCorePlugin.GameRawData.Telemetry.EnergyERSBatteryPct";

        private IxnenexPlugin plugin;

        private double curVe = double.NaN;   // 0..1, virtuelle Energie
        private double curSoc = double.NaN;  // 0..100, state of charge (Batterie)
        /// <summary>
        /// Energy level captured at the first update of the current lap; NaN means there is no
        /// valid starting point.
        /// </summary>
        private double lapStartVe = double.NaN;
        private int lastLap = -1;
        private double lastLapUsage = double.NaN;
        private readonly List<double> recent = new List<double>();
        private double avg = double.NaN;

        public void Init(IxnenexPlugin plugin, PluginManager pluginManager)
        {
            this.plugin = plugin;
            // NaN marks an unknown value, and each delegate then hands out null instead of a
            // number.
            plugin.AttachDelegate("Energy.VirtualPct",
                () => double.IsNaN(curVe) ? (object)null : curVe * 100.0);
            plugin.AttachDelegate("Energy.BattPct",
                () => double.IsNaN(curSoc) ? (object)null : curSoc);
            plugin.AttachDelegate("Energy.PerLapPct",
                () => double.IsNaN(avg) ? (object)null : avg * 100.0);
            plugin.AttachDelegate("Energy.LastLapPct",
                () => double.IsNaN(lastLapUsage) ? (object)null : lastLapUsage * 100.0);
            // Example: curVe 0.74 with avg 0.06 gives about 12.3 laps; there is no estimate until
            // at least one valid lap was measured.
            plugin.AttachDelegate("Energy.RemainingLaps",
                () => (!double.IsNaN(avg) && avg > 0 && !double.IsNaN(curVe)) ? (object)(curVe / avg) : null);
        }

        public void DataUpdate(ref GameData data)
        {
            if (!data.GameRunning || data.NewData == null)
            {
                Reset();
                return;
            }

            curVe = ToDouble(plugin.PluginManager.GetPropertyValue(VeProp));
            curSoc = ToDouble(plugin.PluginManager.GetPropertyValue(SocProp));
            // Fallback when the first charge property yields nothing: the other one is a 0..1
            // fraction, so 0.62 becomes 62.
            if (double.IsNaN(curSoc))
            {
                double irb = ToDouble(plugin.PluginManager.GetPropertyValue(IrBattProp));
                if (!double.IsNaN(irb)) curSoc = irb * 100.0; // 0..1 -> 0..100
            }

            if (double.IsNaN(curVe))
            {
                // Restarting lap tracking means the next lap with a value only sets a new starting
                // point instead of counting the gap as usage.
                ResetVeCalc();
                return;
            }

            int lap = data.NewData.CurrentLap;
            // Only the first update of a new lap does any work, so lapStartVe below is the energy
            // level at that moment.
            if (lap == lastLap) return;

            // The first lap seen, or a jump of more than one lap, records no sample but still sets
            // a new starting point further down.
            if (lastLap >= 0 && lap == lastLap + 1 && !double.IsNaN(lapStartVe))
            {
                // Example: 0.80 at lap start and 0.74 now gives 0.06, which is 6 % of the energy.
                double usage = lapStartVe - curVe;
                // Plausibilitaet: nur sauberer Einzelrunden-Wechsel mit Verbrauch zwischen 0 und 50 %.
                if (usage > 0.0 && usage < 0.50)
                {
                    lastLapUsage = usage;
                    recent.Add(usage);
                    // Only the three most recent valid laps count toward the mean.
                    if (recent.Count > 3) recent.RemoveAt(0);
                    double s = 0;
                    for (int i = 0; i < recent.Count; i++) s += recent[i];
                    avg = s / recent.Count;
                }
            }
            else if (lap < lastLap)
            {
                // A falling lap number means the lap count began again, so the usage history is
                // dropped.
                recent.Clear();
                avg = double.NaN;
                lastLapUsage = double.NaN;
            }

            lastLap = lap;
            lapStartVe = curVe;
        }

        public void End() { }

        /// <summary>
        /// The lap history and averages stay in place here; only a falling lap number clears them.
        /// </summary>
        private void Reset()
        {
            curVe = double.NaN;
            curSoc = double.NaN;
            ResetVeCalc();
        }

        private void ResetVeCalc()
        {
            lapStartVe = double.NaN;
            lastLap = -1;
        }

        private static double ToDouble(object v)
        {
            // Null, or anything Convert cannot turn into a number, becomes NaN, the common "no
            // value" marker.
            if (v == null) return double.NaN;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch { return double.NaN; }
        }
    }
}
