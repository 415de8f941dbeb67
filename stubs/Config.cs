// Stand-in of the game's Vintagestory.API.Config: the physics constants and the data folders.
using System.IO;

namespace Vintagestory.API.Config
{
    public static class GlobalConstants
    {
        public const string DefaultDomain = "game";
        /// <summary>Downward motion gained per second, in blocks per physics frame.</summary>
        public const float GravityPerSecond = 0.37f;
        /// <summary>Motion is counted in blocks per physics frame of 1/60 s.</summary>
        public const float PhysicsFrameTime = 1 / 60f;
    }

    public static class GamePaths
    {
        /// <summary>
        /// The game's DataPath is not under temp.
        /// </summary>
        public static string DataPath = Path.Combine(Path.GetTempPath(), "VintagestoryData");
        public static string ModConfig => Path.Combine(DataPath, "ModConfig");
    }
}
