/*
 * Keeps six display strings for the nearest opponent ahead of and behind the player, both overall
 * and within the player's class, and the attached delegates read them. Init allocates the fixed
 * cells grid and binds one property per cell. DataUpdate refreshes the grid at most once per
 * second through Fill, which overwrites the existing string arrays in place, so every delegate
 * keeps reading the same array. Outside a running session every cell is blanked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GameReaderCommon;
using SimHub.Plugins;

namespace Ixnenex.Plugin.Modules
{
    // Nimmt jeweils den ersten Gegner vor bzw. hinter dem Spieler (gesamt und in der eigenen Klasse).
    // Neu berechnet wird nur einmal pro Sekunde; dazwischen lesen die Web-Layouts die gespeicherten Werte.
    public class DuelModule : IPluginModule
    {
        private IxnenexPlugin plugin;
        private DateTime nextCalcUtc = DateTime.MinValue;
        /// <summary>
        /// Indexed [0 overall, 1 class][0 ahead, 1 behind][field]; the arrays exist only after
        /// Init, so Init must run before any DataUpdate.
        /// </summary>
        private readonly string[][][] cells = new string[2][][]; // [cls][side][field], field: Name,Pos,Gap,Best,Last,IR

        public void Init(IxnenexPlugin plugin, PluginManager pluginManager)
        {
            this.plugin = plugin;
            for (int cl = 0; cl < 2; cl++)
            {
                cells[cl] = new string[2][];
                for (int s = 0; s < 2; s++) cells[cl][s] = new string[6] { "", "", "", "", "", "" };
            }
            var clsN = new[] { "Track", "Class" };
            var sideN = new[] { "Ahead", "Behind" };
            var fldN = new[] { "Name", "Pos", "Gap", "Best", "Last", "IR" };
            for (int cl = 0; cl < 2; cl++)
                for (int s = 0; s < 2; s++)
                    for (int f = 0; f < 6; f++)
                    {
                        // The copies are needed because a for-loop variable is shared by all
                        // lambdas; capturing cl, s or f directly would make every delegate index
                        // with the final loop values, past the arrays' end.
                        int cc = cl, ss = s, ff = f;
                        plugin.AttachDelegate("Duel." + clsN[cl] + "." + sideN[s] + "." + fldN[f],
                            () => cells[cc][ss][ff]);
                    }
        }

        public void DataUpdate(ref GameData data)
        {
            if (!data.GameRunning || data.NewData == null)
            {
                // Every row is blanked: the first cell alone is empty while leading with a rival
                // behind, so it is no test that nothing is shown.
                ClearAll();
                return;
            }
            // Between refreshes the cells keep their last values, which the delegates keep
            // serving.
            if (DateTime.UtcNow < nextCalcUtc) return;
            nextCalcUtc = DateTime.UtcNow.AddSeconds(1.0);
            try
            {
                Fill(0, 0, data.NewData.OpponentsAheadOnTrack, false);
                Fill(0, 1, data.NewData.OpponentsBehindOnTrack, false);
                Fill(1, 0, data.NewData.OpponentsAheadOnTrackPlayerClass, true);
                Fill(1, 1, data.NewData.OpponentsBehindOnTrackPlayerClass, true);
            }
            catch { }
        }

        private void Fill(int g, int s, List<Opponent> list, bool classPos)
        {
            string[] a = cells[g][s];
            // No opponent on this side, for example while the player leads, blanks only this row.
            if (list == null || list.Count == 0 || list[0] == null)
            {
                for (int i = 0; i < 6; i++) a[i] = "";
                return;
            }
            var o = list[0];
            a[0] = o.Name ?? "";
            int pos = classPos ? o.PositionInClass : o.Position;
            // Zero or a negative value means unknown and shows empty; 3 becomes "P3".
            a[1] = pos > 0 ? "P" + pos.ToString(CultureInfo.InvariantCulture) : "";
            a[2] = FmtGap(o.RelativeGapToPlayer);
            a[3] = FmtLap(o.BestLapTime);
            a[4] = FmtLap(o.LastLapTime);
            string iro = Convert.ToString(o.IRacing_IRating, CultureInfo.InvariantCulture);
            // The rating goes to text and is parsed back, so any value that is not a positive
            // whole number, a missing one included, leaves the cell empty.
            a[5] = int.TryParse(iro, out int ir) && ir > 0 ? ir.ToString(CultureInfo.InvariantCulture) : "";
        }

        private static string FmtGap(double? gap)
        {
            if (gap == null) return "";
            double v = Math.Abs(gap.Value);
            // The sign is dropped because the row already tells the side: -3.46 gives "3.5", 42.7
            // gives "43", and 100 or more is capped at "99.9".
            if (v >= 100) return "99.9";
            return v.ToString(v < 10 ? "0.0" : "0", CultureInfo.InvariantCulture);
        }

        private static string FmtLap(TimeSpan? t)
        {
            double secs = t?.TotalSeconds ?? 0.0;
            // The negated test also sends NaN, a missing time and zero to "--".
            if (!(secs > 0)) return "--";
            return LapHistoryModule.FmtLap(secs);
        }

        private void ClearAll()
        {
            for (int g = 0; g < 2; g++)
                for (int s = 0; s < 2; s++)
                    for (int f = 0; f < 6; f++)
                        cells[g][s][f] = "";
        }

        public void End() { }
    }
}
