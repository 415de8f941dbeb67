/*
 * Writes a fallingtree.json for ConfigLib before the game starts, then checks three things: its
 * values reach the running mod and the world config, felling follows them, and a change made
 * through the ConfigLib settings window takes effect at once.
 */
using Vintagestory.API.Config;

namespace FallingTree.Tests
{
    public class ConfigLibTests : GameTest
    {
        private static readonly string DataPath = Path.Combine(Path.GetTempPath(), "fallingtree-configlib-" + Environment.ProcessId);

        /// <summary>
        /// WriteConfigFile runs as the argument of the base constructor, so the file already exists
        /// when Game is built and the mod loads.
        /// </summary>
        public ConfigLibTests() : base(configLib: WriteConfigFile()) { }

        private static bool WriteConfigFile()
        {
            GamePaths.DataPath = DataPath;
            Directory.CreateDirectory(GamePaths.ModConfig);
            File.WriteAllText(Path.Combine(GamePaths.ModConfig, "fallingtree.json"), "{ \"place\": false, \"fallDir\": \"backwards\" }");
            return true;
        }

        [Fact]
        public void ConfigLib_values_reach_the_running_mod_and_world_config_and_a_change_applies_at_once()
        {
            Assert.Equal("[FallingTree] place on impact is false\n[FallingTree] fall direction is backwards\n", Run("/ftplace", "/ftfall"));
            Assert.False(World.Config.GetBool("fallingtree:place", true));
            Assert.Equal("backwards", World.Config.GetString("fallingtree:fallDir"));

            Run(Tree, "chop 0 1 0 90");
            Assert.All(Falling, f => Assert.Equal(-1f, f.WatchedAttributes.GetFloat("fallingtree:dirX"), 3));
            // With place off the axe wears once per log, so the five logs from y 1 to 5 cost 5 of
            // the starting 100.
            Assert.Equal(100 - 5, Durability("axe"));

            Assert.Equal("configlib: domino = false\n", Run("configlib domino false"));
            Assert.Equal("[FallingTree] domino is false\n", Run("/ftdomino"));
            Assert.False(World.Config.GetBool("fallingtree:domino", true));

            Directory.Delete(DataPath, true);
        }
    }
}
