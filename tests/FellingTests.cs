/*
 * Chops trees with the axe or the dolabra and checks four things: which blocks start falling, the
 * direction each gets from the player's yaw and the fall setting, that nothing drops, and how much
 * the tool wears. A lone log, a bush and a world that forbids falling blocks are left to normal
 * breaking.
 */
using Vintagestory.GameContent;

namespace FallingTree.Tests
{
    public class FellingTests : GameTest
    {
        [Fact]
        public void Axe_fells_blocks_at_and_above_the_cut_the_way_the_player_looks_without_drops()
        {
            // Crown overwrites the log at 0 5 0 with leaves, so four logs stand under 18 leaves;
            // cutting at y 2 makes 3 logs and 18 leaves fall.
            Run(Tree, Crown, "chop 0 2 0 90");

            Assert.Equal("log-grown-oak", CodeAt(0, 1, 0));
            Assert.Equal(3 + 18, Falling.Count);
            Assert.All(Falling, f => Assert.True(f.initialPos.Y >= 2));
            Assert.All(Falling, f => Assert.Equal(1f, f.WatchedAttributes.GetFloat("fallingtree:dirX"), 3));
            Assert.All(Falling, f => Assert.Equal(0f, f.WatchedAttributes.GetFloat("fallingtree:dirZ"), 3));
            Assert.Empty(Drops);

            Run("/ftfall backwards", "fill 10 1 0 10 4 0 log-grown-oak", "chop 10 1 0 0");

            Assert.All(Falling.Where(f => f.initialPos.X == 10), f => Assert.Equal(-1f, f.WatchedAttributes.GetFloat("fallingtree:dirZ"), 3));
            Assert.Empty(Drops);
        }

        [Fact]
        public void Axe_loses_durability_once_per_fell_with_place_on_and_once_per_log_with_place_off()
        {
            Run(Tree, "chop 0 1 0 90");
            Assert.Equal(99, Durability("axe"));

            Run("/ftplace false", "fill 10 1 0 10 5 0 log-grown-oak", "chop 10 1 0 90");
            // With place off, the five logs from 10 1 0 to 10 5 0 wear the axe once each, after
            // the 1 lost to the first fell.
            Assert.Equal(99 - 5, Durability("axe"));
        }

        [Fact]
        public void Dolabra_in_axe_mode_fells_like_the_axe()
        {
            Run(Tree, Crown, "chop 0 1 0 270 dolabra");

            Assert.Equal(4 + 18, Falling.Count);
            Assert.All(Falling, f => Assert.Equal(-1f, f.WatchedAttributes.GetFloat("fallingtree:dirX"), 3));
            Assert.Empty(Drops);
            Assert.Equal(99, Durability("dolabra"));
        }

        [Fact]
        public void A_lone_log_a_bush_or_a_world_without_falling_blocks_is_left_to_the_game()
        {
            Run("fill 0 1 0 0 1 0 log-grown-oak", "chop 0 1 0 90");
            Run("fill 5 1 0 5 1 0 log-grown-oak", "fill 4 2 -1 6 2 1 leaves-grown-oak", "chop 5 1 0 90");
            Assert.Empty(Falling);
            Assert.Equal(2, Drops.Count(s => s.Collectible.Code.Path == "log-grown-oak"));

            World.Config.SetBool("allowFallingBlocks", false);
            Run("fill 10 1 0 10 4 0 log-grown-oak", "chop 10 1 0 90");
            Assert.Empty(Falling);
            Assert.Equal("air", CodeAt(10, 4, 0));
            Assert.Equal(2 + 4, Drops.Count);
            // The two earlier chops cost 1 each, and the four logs broken here cost 1 each.
            Assert.Equal(98 - 4, Durability("axe"));
        }
    }
}
