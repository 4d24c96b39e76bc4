// Stand-in for SimHub's game data types (GameReaderCommon): only the fields the plugin's modules
// read. The host (stubs/SimHubHost or a test) fills them and hands them to DataUpdate.
using System;
using System.Collections.Generic;

namespace GameReaderCommon
{
    public class GameData
    {
        public string GameName { get; set; }
        public bool GameRunning { get; set; }
        public StatusData NewData { get; set; }
    }

    public class StatusData
    {
        public string CarModel { get; set; }
        public string SessionTypeName { get; set; }
        public double SpeedKmh { get; set; }
        public double TCLevel { get; set; }
        public double ABSLevel { get; set; }
        public double BrakeBias { get; set; }
        public double Fuel { get; set; }
        public int CurrentLap { get; set; }
        public int CompletedLaps { get; set; }
        public TimeSpan LastLapTime { get; set; }
        public TimeSpan? Sector1LastLapTime { get; set; }
        public TimeSpan? Sector2LastLapTime { get; set; }
        public TimeSpan? Sector3LastLapTime { get; set; }
        public double TyreTemperatureFrontLeft { get; set; }
        public double TyreTemperatureFrontRight { get; set; }
        public double TyreTemperatureRearLeft { get; set; }
        public double TyreTemperatureRearRight { get; set; }
        public double TyrePressureFrontLeft { get; set; }
        public double TyrePressureFrontRight { get; set; }
        public double TyrePressureRearLeft { get; set; }
        public double TyrePressureRearRight { get; set; }
        public double BrakeTemperatureFrontLeft { get; set; }
        public double BrakeTemperatureFrontRight { get; set; }
        public double BrakeTemperatureRearLeft { get; set; }
        public double BrakeTemperatureRearRight { get; set; }
        public List<Opponent> Opponents { get; set; }
        public List<Opponent> OpponentsAheadOnTrack { get; set; }
        public List<Opponent> OpponentsBehindOnTrack { get; set; }
        public List<Opponent> OpponentsAheadOnTrackPlayerClass { get; set; }
        public List<Opponent> OpponentsBehindOnTrackPlayerClass { get; set; }
    }

    public class Opponent
    {
        public string Name { get; set; }
        public bool IsPlayer { get; set; }
        public int Position { get; set; }
        public int PositionInClass { get; set; }
        public double? RelativeGapToPlayer { get; set; }
        public TimeSpan? BestLapTime { get; set; }
        public TimeSpan? LastLapTime { get; set; }
        public long? IRacing_IRating { get; set; }
        public string LicenceString { get; set; }
    }
}
