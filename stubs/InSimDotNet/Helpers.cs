// Stand-in for the InSimDotNet library: the track-name and speed helpers that src/Program.cs calls.
namespace InSimDotNet
{
    public static class TrackHelper
    {
        static readonly Dictionary<string, string> Tracks = new Dictionary<string, string>
        {
            ["BL1"] = "Blackwood GP Track", ["BL2"] = "Blackwood Rallycross", ["BL3"] = "Blackwood Car Park",
            ["SO1"] = "South City Classic", ["SO2"] = "South City Sprint Track 1", ["SO3"] = "South City Sprint Track 2",
            ["SO4"] = "South City City Long", ["SO5"] = "South City Town Course", ["SO6"] = "South City Chicane Route",
            ["FE1"] = "Fern Bay Club", ["FE2"] = "Fern Bay Green Track", ["FE3"] = "Fern Bay Gold Track",
            ["FE4"] = "Fern Bay Black Track", ["FE5"] = "Fern Bay Rallycross", ["FE6"] = "Fern Bay RallyX Green",
            ["AU1"] = "Autocross", ["AU2"] = "Skid Pad", ["AU3"] = "Drag Strip", ["AU4"] = "Eight Lane Drag",
            ["KY1"] = "Kyoto Ring Oval", ["KY2"] = "Kyoto Ring National", ["KY3"] = "Kyoto Ring GP Long",
            ["AS1"] = "Aston Cadet", ["AS2"] = "Aston Club", ["AS3"] = "Aston National", ["AS4"] = "Aston Historic",
            ["AS5"] = "Aston Grand Prix", ["AS6"] = "Aston Grand Touring", ["AS7"] = "Aston North",
        };

        // A code with a trailing R is the reversed track; an unknown code comes back unchanged.
        public static string GetFullTrackName(string track)
        {
            if (Tracks.TryGetValue(track, out string name))
                return name;
            if (track.EndsWith('R') && Tracks.TryGetValue(track[..^1], out name))
                return name + " Reversed";
            return track;
        }
    }

    public static class MathHelper
    {
        // CompCar speed units: 32768 = 100 m/s.
        public static double SpeedToKph(double speed) => speed * 100 / 32768 * 3.6;
    }
}
