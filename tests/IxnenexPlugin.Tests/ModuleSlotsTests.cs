/*
 * Steps each dash slot through the modules. Next and Prev skip modules whose per-slot flag is off
 * and wrap around the 23 modules, 0 to 22. Dash events also step, and holding a quick view shows
 * another module until it is released. Per-game settings can replace the flags, the start modules
 * and the quick view when the game changes.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace IxnenexPlugin.Tests
{
    public class ModuleSlotsTests
    {
        /// <summary>
        /// Returns 23 flags, one per module, all on except the listed ones.
        /// </summary>
        private static bool[] AllBut(params int[] off) => Enumerable.Range(0, 23).Select(i => !off.Contains(i)).ToArray();

        [Fact]
        public void Slots_step_through_active_modules_on_actions_dash_events_and_quick_view()
        {
            using var sim = new Sim(new
            {
                Slot1Index = 0, Slot3Index = 21, QuickViewModule1 = 9, MxlTyreMode = 0,
                SlotModuleActive = new[] { AllBut(1, 2, 22), AllBut(), AllBut(0) },
            });
            // Slot 1 skips modules 1, 2 and 22. From 0, Next gives 3, and Prev twice gives 0 and
            // then wraps to 21. ActionA then steps forward past 22 to 0, and ActionX changes
            // nothing.
            sim.Action("NextModuleSlot1");
            Assert.Equal(3, sim["Modules.Slot1.Index"]);
            sim.Action("PrevModuleSlot1");
            sim.Action("PrevModuleSlot1");
            Assert.Equal(21, sim["Modules.Slot1.Index"]);
            sim.Pm.TriggerEvent("GraphicalDashPlugin.ActionA");
            Assert.Equal(0, sim["Modules.Slot1.Index"]);
            sim.Pm.TriggerEvent("GraphicalDashPlugin.ActionX");
            Assert.Equal(0, sim["Modules.Slot1.Index"]);
            Assert.Equal(0, sim.Saved.Slot1Index);

            // Slot 3 skips module 0 while wrapping, and steps the tyre mode with it.
            sim.Action("NextModuleSlot3");
            sim.Action("NextModuleSlot3");
            Assert.Equal(1, sim["Modules.Slot3.Index"]);
            Assert.Equal(2, sim["Mxl.TyreMode"]);

            sim.Press("QuickViewSlot1");
            Assert.Equal(9, sim["Modules.Slot1.Index"]);
            sim.Release("QuickViewSlot1");
            Assert.Equal(0, sim["Modules.Slot1.Index"]);
        }

        [Fact]
        public void Per_game_flags_rally_slots_and_start_modules()
        {
            using var sim = new Sim(new
            {
                RallySlot1Index = 3, UseLastKnownModuleState = false,
                GameSlotDefaults = new Dictionary<string, int[]> { ["LMU"] = new[] { 4, 5, 30 }, ["RRRE"] = new[] { 1, 2 } },
                GameModuleActive = new Dictionary<string, bool[]> { ["LMU"] = AllBut(5, 6) },
                GameQuickView = new Dictionary<string, int[]> { ["LMU"] = new[] { -1, 7, 8 } },
                QuickViewModule1 = 2,
            });
            // Rally slot 1 wraps between 3 and 0 in both directions.
            sim.Action("NextRallyModuleSlot1");
            Assert.Equal(0, sim["Modules.RallySlot1.Index"]);
            sim.Action("PrevRallyModuleSlot1");
            Assert.Equal(3, sim["Modules.RallySlot1.Index"]);

            sim.Data.GameName = "LMU";
            sim.Tick();
            // LMU's third default, 30, is out of range and gives 0.
            Assert.Equal(new object[] { 4, 5, 0 }, new[] { sim["Modules.Slot1.Index"], sim["Modules.Slot2.Index"], sim["Modules.Slot3.Index"] });
            // LMU's old per-module flags seed its per-slot flags: 5 and 6 are skipped.
            sim.Action("NextModuleSlot1");
            Assert.Equal(7, sim["Modules.Slot1.Index"]);
            // LMU's quick view for slot 1 is off (-1): holding shows the slot's own module.
            sim.Press("QuickViewSlot1");
            Assert.Equal(7, sim["Modules.Slot1.Index"]);
            sim.Release("QuickViewSlot1");

            // Defaults shorter than three entries are ignored; with the last known state kept, none apply.
            sim.Data.GameName = "RRRE";
            sim.Tick();
            Assert.Equal(7, sim["Modules.Slot1.Index"]);
            sim.Settings.UseLastKnownModuleState = true;
            sim.Data.GameName = "LMU";
            sim.Tick();
            Assert.Equal(7, sim["Modules.Slot1.Index"]);
        }
    }
}
