/*
 * Checks iRacing-only strings in two groups. IRatingTests covers the player's rating and licence,
 * the field strength, the expected race delta and the incident count. DuelTests covers the nearest
 * opponents ahead and behind, overall and in class. Missing or zero values show as an empty
 * string, and the values are blanked outside iRacing or once the game stops.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using GameReaderCommon;
using Xunit;

namespace IxnenexPlugin.Tests
{
    public class IRatingTests
    {
        /// <summary>
        /// Builds a four-car field with the player in front: three cars rated 1600 and one rated 0.
        /// </summary>
        private static List<Opponent> Field(long playerRating) => new List<Opponent>
        {
            new Opponent { Name = "Me", IsPlayer = true, Position = 1, IRacing_IRating = playerRating, LicenceString = "A 3.21" },
            new Opponent { Name = "B", Position = 2, IRacing_IRating = 1600 },
            new Opponent { Name = "C", Position = 3, IRacing_IRating = 1600 },
            new Opponent { Name = "D", Position = 4, IRacing_IRating = 0 },
        };

        [Fact]
        public void Own_rating_field_strength_race_delta_and_incidents()
        {
            using var sim = new Sim();
            sim.Data.GameName = "IRacing";
            sim.New.SessionTypeName = "Race";
            sim.New.Opponents = Field(1600);
            sim.Prop("DataCorePlugin.GameRawData.Telemetry.PlayerCarMyIncidentCount", 3);
            sim.Prop("DataCorePlugin.GameRawData.SessionData.WeekendInfo.WeekendOptions.IncidentLimit", 17);
            // The 0-rated car is left out of the field strength, which stays 1600. With the three
            // rated cars equal and the player leading, the delta is +67, and the incidents join
            // count and limit as 3/17x.
            sim.Tick();
            Assert.Equal("1600", sim["IRating.Own"]);
            Assert.Equal("A 3.21", sim["IRating.License"]);
            Assert.Equal("1600", sim["IRating.SoF"]);
            Assert.Equal("+67", sim["IRating.Delta"]);
            Assert.Equal("3/17x", sim["IRating.Inc"]);
        }

        [Fact]
        public void No_delta_outside_a_race_and_everything_blank_outside_iRacing()
        {
            using var sim = new Sim();
            sim.Data.GameName = "IRacing";
            sim.New.SessionTypeName = "Practice";
            // The player's own entry is unrated; the other cars still make a field strength.
            sim.New.Opponents = Field(0);
            sim.New.Opponents.Add(new Opponent { Name = "E", Position = 5, IRacing_IRating = 1600 });
            // Only the other incident source is set and there is no limit, so the count stands
            // alone as 2x.
            sim.Prop("DataCorePlugin.GameRawData.SessionData.DriverInfo.DriverIncidentCount", 2);
            // The delta needs a race session, and the unrated own entry shows blank rather than 0.
            // The other rated cars still give a field strength of 1600.
            sim.Tick();
            Assert.Equal("", sim["IRating.Delta"]);
            Assert.Equal("", sim["IRating.Own"]);
            Assert.Equal("1600", sim["IRating.SoF"]);
            Assert.Equal("2x", sim["IRating.Inc"]);

            sim.Data.GameName = "LMU";
            sim.Tick();
            Assert.Equal("", sim["IRating.SoF"]);
            Assert.Equal("", sim["IRating.Inc"]);
        }
    }

    public class DuelTests
    {
        [Fact]
        public void Nearest_rivals_ahead_and_behind_overall_and_in_class()
        {
            using var sim = new Sim();
            sim.Data.GameName = "IRacing";
            // A gap of -3.46 shows as 3.5 and 12.7 as 13, with the sign dropped. Lap times show
            // minutes, seconds and milliseconds. Track rows read Position and class rows read
            // PositionInClass.
            var ahead = new Opponent { Name = "Anna", Position = 4, PositionInClass = 2, RelativeGapToPlayer = -3.46,
                BestLapTime = TimeSpan.FromSeconds(103.421), LastLapTime = TimeSpan.FromSeconds(104.5), IRacing_IRating = 2345 };
            var behind = new Opponent { Name = "Ben", Position = 6, PositionInClass = 0, RelativeGapToPlayer = 12.7 };
            sim.New.OpponentsAheadOnTrack = new List<Opponent> { ahead };
            sim.New.OpponentsBehindOnTrack = new List<Opponent> { behind };
            sim.New.OpponentsAheadOnTrackPlayerClass = new List<Opponent> { ahead };
            sim.New.OpponentsBehindOnTrackPlayerClass = new List<Opponent> { behind };
            sim.Tick();
            Assert.Equal("Anna", sim["Duel.Track.Ahead.Name"]);
            Assert.Equal("P4", sim["Duel.Track.Ahead.Pos"]);
            Assert.Equal("P2", sim["Duel.Class.Ahead.Pos"]);
            Assert.Equal("3.5", sim["Duel.Track.Ahead.Gap"]);
            Assert.Equal("1:43.421", sim["Duel.Track.Ahead.Best"]);
            Assert.Equal("1:44.500", sim["Duel.Track.Ahead.Last"]);
            Assert.Equal("2345", sim["Duel.Track.Ahead.IR"]);
            Assert.Equal("Ben", sim["Duel.Class.Behind.Name"]);
            Assert.Equal("13", sim["Duel.Track.Behind.Gap"]);
            // A class position of 0 shows blank, a missing best lap shows "--", and a missing
            // rating shows blank.
            Assert.Equal("", sim["Duel.Class.Behind.Pos"]);
            Assert.Equal("--", sim["Duel.Track.Behind.Best"]);
            Assert.Equal("", sim["Duel.Track.Behind.IR"]);
        }

        [Fact]
        public void An_empty_list_blanks_its_row_and_a_stopped_game_blanks_all()
        {
            using var sim = new Sim();
            sim.Data.GameName = "IRacing";
            sim.New.OpponentsAheadOnTrack = new List<Opponent> { new Opponent { Name = "Anna", Position = 1 } };
            sim.New.OpponentsBehindOnTrack = new List<Opponent> { new Opponent { Name = "Ben", Position = 3 } };
            sim.Tick();
            Assert.Equal("Anna", sim["Duel.Track.Ahead.Name"]);
            // The test lets just over a second pass before emptying the list ahead. Only that row
            // then clears, and the row behind keeps its rival.
            Thread.Sleep(1100);
            sim.New.OpponentsAheadOnTrack = new List<Opponent>();
            sim.Tick();
            Assert.Equal("", sim["Duel.Track.Ahead.Name"]);
            Assert.Equal("", sim["Duel.Track.Ahead.Pos"]);
            Assert.Equal("Ben", sim["Duel.Track.Behind.Name"]);

            // Leading with a rival behind, then the game stops: no rival stays on screen.
            sim.Data.GameRunning = false;
            // No wait is needed here: stopping the game blanks every row on the very next tick.
            sim.Tick();
            Assert.Equal("", sim["Duel.Track.Behind.Name"]);
        }
    }
}
