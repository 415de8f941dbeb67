/*
 * Fells trees, advances the game tick by tick and checks the flight of the falling blocks and what
 * they shatter or leave standing. It also checks how and where they land, domino felling of
 * another tree, what landing drops or places, and the damage and sound when a creature is hit.
 */
using Vintagestory.API.Common;

namespace FallingTree.Tests
{
    public class FlightAndLandingTests : GameTest
    {
        [Fact]
        public void Falling_logs_drift_the_way_they_fall_sink_slowly_and_shred_fragile_blocks_in_their_path()
        {
            // A yaw of 90 sends the tree toward +X, past glass at 1 4 0 and tall grass at 1 1 0,
            // toward a log of another tree at 2 2 0.
            Run("/ftplace false", "/ftdomino false", Tree, "fill 1 4 0 1 4 0 glass-plain", "fill 1 1 0 1 1 0 tallgrass", "fill 2 2 0 2 2 0 log-grown-oak");
            Run("chop 0 1 0 90", "tick 11");

            var top = Falling.Single(f => f.initialPos.Y == 5);
            Assert.InRange(top.ServerPos.X, 0.9, 2);
            Assert.Equal(0.5, top.ServerPos.Z, 3);
            Assert.InRange(top.ServerPos.Y, 4.4, 4.6); // free fall would have dropped it 3 blocks by now
            Assert.Equal("air", CodeAt(1, 4, 0));

            Run("tick 100");
            Assert.Empty(Falling);
            Assert.Equal("air", CodeAt(1, 1, 0));
            // The other tree's log is not fragile, and with domino off it is left standing.
            Assert.Equal("log-grown-oak", CodeAt(2, 2, 0));
        }

        [Fact]
        public void A_falling_log_that_meets_another_trees_log_fells_that_tree_when_domino_is_on()
        {
            Run("/ftplace false", "/ftdomino false", Tree, "fill 2 1 0 2 5 0 log-grown-oak", "chop 0 1 0 90", "tick 200");
            Assert.Equal("log-grown-oak", CodeAt(2, 5, 0));

            // The same pair of trees again, 20 blocks away, now with domino on.
            Run("/ftdomino true", "fill 0 1 20 0 5 20 log-grown-oak", "fill 2 1 20 2 5 20 log-grown-oak", "chop 0 1 20 90", "tick 30");
            Assert.Contains(Falling, f => f.initialPos.X == 2 && f.initialPos.Z == 20);
            Run("tick 200");
            Assert.Equal("air", CodeAt(2, 5, 20));
            Assert.Equal("log-grown-oak", CodeAt(2, 5, 0));
        }

        [Fact]
        public void Landed_logs_lie_along_the_fall_and_leaves_are_placed_only_when_allowed()
        {
            Run(Tree, Crown, "chop 0 1 0 90", "fill 20 1 0 20 4 0 log-grown-oak", "chop 20 1 0 0", "tick 200");
            // A yaw of 90 gives east-west placed logs and a yaw of 0 gives north-south ones.
            Assert.Equal(new[] { "log-placed-oak-we" }, Enumerable.Range(1, 4).Select(y => CodeAt(0, y, 0)).Distinct());
            Assert.Equal(new[] { "log-placed-oak-ns" }, Enumerable.Range(1, 4).Select(y => CodeAt(20, y, 0)).Distinct());
            Assert.Equal(18, BlocksAboveGround.Count(c => c == "leaves-grown-oak"));

            Run("/ftplace leaves false", "fill 40 1 0 40 5 0 log-grown-oak", "fill 39 5 -1 41 6 1 leaves-grown-oak", "chop 40 1 0 90", "tick 200");
            // These are still the 18 leaves of the first tree: with leaves placement off, the
            // second crown is not put back.
            Assert.Equal(18, BlocksAboveGround.Count(c => c == "leaves-grown-oak"));
            Assert.Equal("log-placed-oak-we", CodeAt(40, 4, 0));

            // a log landing on leaves slides past a taken neighbour cell; one that lands inside it rests on top
            Run("fill 60 0 0 60 0 0 leaves-grown-oak", "fill 60 1 0 60 2 0 log-grown-oak", "fill 61 1 0 61 1 0 soil", "chop 60 1 0 90", "tick 100");
            Assert.Equal(new[] { "log-placed-oak-we", "soil", "log-placed-oak-we" }, new[] { CodeAt(59, 1, 0), CodeAt(61, 1, 0), CodeAt(61, 2, 0) });
        }

        [Fact]
        public void Landed_bamboo_is_placed_back_a_fruit_tree_branch_drops_its_cutting_and_other_blocks_their_drops()
        {
            Run("fill 0 1 0 0 4 0 bamboo-grown-green-segment", "chop 0 1 0 90");
            Run("fill 10 1 0 10 3 0 fruittree-branch cherry", "chop 10 1 0 90", "tick 200");

            Assert.Equal(new[] { "bamboo-placed-green-segment" }, Enumerable.Range(1, 4).Select(y => CodeAt(0, y, 0)).Distinct());
            Assert.Equal(new[] { "cherry", "cherry", "cherry" }, Drops.Where(s => s.Collectible.Code.Path == "fruittree-cutting").Select(s => s.Attributes.GetString("type")));

            Run("/ftplace false", "fill 20 1 0 20 3 0 log-grown-oak", "chop 20 1 0 90", "tick 200");
            Assert.Equal(3, Drops.Count(s => s.Collectible.Code.Path == "log-grown-oak"));
            Assert.DoesNotContain("log-grown-oak", BlocksAboveGround);
        }

        [Fact]
        public void A_creature_under_a_landing_log_takes_damage_scaled_by_the_multiplier()
        {
            // The first tree is felled while the multiplier is still 4 and the second after
            // /ftdamage 2, and both land during the final tick 200. The first creature loses twice
            // as much, so the multiplier in force at felling is the one applied.
            Run("/ftplace false", Tree, "creature 1 1 0", "chop 0 1 0 90", "/ftdamage 2", "fill 0 1 20 0 5 20 log-grown-oak", "creature 1 1 20", "chop 0 1 20 90", "tick 200");

            // Loss is taken as 20 minus Health for every creature except the player.
            float[] lost = World.Entities.OfType<EntityAgent>().Where(e => e is not EntityPlayer).Select(c => 20 - c.Health).ToArray();
            Assert.True(lost[0] > 0);
            Assert.Equal(lost[0], 2 * lost[1], 3);
            Assert.Contains("game:sounds/block/wood at 1 1 0", World.Sounds);
        }
    }
}
