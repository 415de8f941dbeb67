/*
 * Checks the mod's load and unload and its four chat commands. Harmony patches are on after start
 * and gone after unload. Each of /ftplace (with its leaves form), /ftdomino, /ftfall and /ftdamage
 * shows, sets and rejects values with a usage message. Settings stored in the world config are
 * read at load and written back in normalised form.
 */
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace FallingTree.Tests
{
    public class LoadAndSettingsTests : GameTest
    {
        /// <summary>
        /// A missing key reads as true, so a false here can only come from the mod writing it.
        /// </summary>
        private bool Config(string key) => World.Config.GetBool(key, true);

        /// <summary>
        /// GetPatchInfo gives null for a method nobody has patched, which counts here as no owners.
        /// </summary>
        private static IEnumerable<string> Owners(MethodBase m) => Harmony.GetPatchInfo(m)?.Owners ?? Enumerable.Empty<string>();

        [Fact]
        public void Start_applies_every_patch_and_Dispose_removes_them()
        {
            MethodBase[] patched =
            {
                AccessTools.Method(typeof(ItemAxe), "OnBlockBrokenWith"),
                AccessTools.Method(typeof(Dolabra.ItemDolabra), "OnBlockBrokenWith"),
                AccessTools.Method(typeof(Block), "GetDrops"),
                AccessTools.Method(typeof(EntityBlockFalling), "OnFallToGround"),
                AccessTools.Method(typeof(EntityBlockFalling), "OnGameTick"),
                AccessTools.Method(typeof(EntityBlockFallingRenderer), "RenderFallingBlockEntity"),
            };
            // Each of the six methods must carry patches owned by the id FallingTree.Patch.
            Assert.All(patched, m => Assert.Contains("FallingTree.Patch", Owners(m)));

            Run("unload");

            // After unload none of them may list that owner; other owners are not checked.
            Assert.All(patched, m => Assert.DoesNotContain("FallingTree.Patch", Owners(m)));
        }

        [Fact]
        public void Ftplace_shows_sets_and_answers_usage_including_its_leaves_form()
        {
            Assert.Equal("[FallingTree] place on impact is true\n", Run("/ftplace"));
            Assert.Equal("[FallingTree] place on impact set to false\n", Run("/ftplace false"));
            Assert.False(Config("fallingtree:place"));
            Assert.Equal("[FallingTree] place on impact is false\n", Run("/ftplace"));

            Assert.Equal("[FallingTree] place leaves is true\n", Run("/ftplace leaves"));
            Assert.Equal("[FallingTree] place leaves set to false\n", Run("/ftplace leaves false"));
            Assert.False(Config("fallingtree:placeLeaves"));
            Assert.Equal("[FallingTree] place leaves is false\n", Run("/ftplace leaves"));

            // The leaves form has a usage message of its own; any other bad value gets the
            // combined one.
            Assert.Equal("error: Usage: /ftplace leaves true|false\n", Run("/ftplace leaves maybe"));
            Assert.Equal("error: Usage: /ftplace true|false  |  /ftplace leaves true|false\n", Run("/ftplace maybe"));
        }

        [Fact]
        public void Ftdomino_shows_sets_and_answers_usage()
        {
            Assert.Equal("[FallingTree] domino is true\n", Run("/ftdomino"));
            Assert.Equal("[FallingTree] domino set to false\n", Run("/ftdomino false"));
            Assert.False(Config("fallingtree:domino"));
            Assert.Equal("[FallingTree] domino is false\n", Run("/ftdomino"));
            Assert.Equal("error: Usage: /ftdomino true|false\n", Run("/ftdomino off"));
        }

        [Fact]
        public void Ftfall_shows_sets_and_answers_usage()
        {
            Assert.Equal("[FallingTree] fall direction is forward\n", Run("/ftfall"));
            // Upper-case input is accepted and stored in lower case.
            Assert.Equal("[FallingTree] fall direction set to backwards\n", Run("/ftfall BACKWARDS"));
            Assert.Equal("backwards", World.Config.GetString("fallingtree:fallDir"));
            Assert.Equal("[FallingTree] fall direction set to random\n", Run("/ftfall random"));
            Assert.Equal("error: Usage: /ftfall forward|backwards|random\n", Run("/ftfall sideways"));
            // The rejected sideways left the earlier random in place.
            Assert.Equal("[FallingTree] fall direction is random\n", Run("/ftfall"));
        }

        [Fact]
        public void Ftdamage_shows_sets_with_point_or_comma_and_refuses_negatives()
        {
            // 4 is the multiplier when nothing has been set.
            Assert.Equal("[FallingTree] impact damage multiplier is 4\n", Run("/ftdamage"));
            // A comma is accepted as the decimal separator, and the value is stored with a point.
            Assert.Equal("[FallingTree] impact damage multiplier set to 2.5\n", Run("/ftdamage 2,5"));
            Assert.Equal("2.5", World.Config.GetString("fallingtree:impactDamageMul"));
            Assert.Equal("[FallingTree] impact damage multiplier set to 0.5\n", Run("/ftdamage 0.5"));
            Assert.Equal("error: Usage: /ftdamage <number>=0. Example: /ftdamage 4\n", Run("/ftdamage -1"));
            Assert.Equal("error: Usage: /ftdamage <number>=0. Example: /ftdamage 4\n", Run("/ftdamage much"));
            // Both rejected inputs left 0.5 unchanged.
            Assert.Equal("[FallingTree] impact damage multiplier is 0.5\n", Run("/ftdamage"));
        }

        [Fact]
        public void Settings_are_read_from_world_config_at_load_and_written_back()
        {
            // Unload first, so the values below are in the world config before the mod is loaded
            // again at the next step.
            Run("unload");
            World.Config.SetBool("fallingtree:place", false);
            World.Config.SetBool("fallingtree:domino", false);
            World.Config.SetString("fallingtree:fallDir", "Random");
            World.Config.SetString("fallingtree:impactDamageMul", "1,5");

            Game.Server.ModLoader.Load("fallingtree", new FallingTree.ModSystem(), Game.Server);

            Assert.Equal("[FallingTree] place on impact is false\n[FallingTree] place leaves is true\n[FallingTree] domino is false\n"
                + "[FallingTree] fall direction is random\n[FallingTree] impact damage multiplier is 1.5\n",
                Run("/ftplace", "/ftplace leaves", "/ftdomino", "/ftfall", "/ftdamage"));
            Assert.True(Config("fallingtree:placeLeaves"));
            // Random and 1,5 come back as random and 1.5: at load the mod writes the normalised
            // values back.
            Assert.Equal("random", World.Config.GetString("fallingtree:fallDir"));
            Assert.Equal("1.5", World.Config.GetString("fallingtree:impactDamageMul"));
        }
    }
}
