/*
 * Tests run command scripts through Run and then parse each client frame's text output to check
 * how falling tree blocks are drawn. Frame advances one tick and keys each drawn block by entity
 * id. One test checks that a chopped log tilts steadily about Z, and the other checks leaf tinting
 * and a single mesh recolour.
 */
using System.Globalization;
using Vintagestory.API.Client;

namespace FallingTree.Tests
{
    public class RenderTests : GameTest
    {
        /// <summary>One client frame after one server tick: each drawn block's entity id, model matrix and tint, read from the example's output.</summary>
        private Dictionary<long, (float[] Model, float[] Tint)> Frame()
        {
            Run("tick 1");
            // A drawn line reads "#id", then the bracketed matrix floats, then the floats after "
            // tint ". ToDictionary throws if an id repeats within one frame.
            return Game.Render().Split('\n').Where(l => l.Contains(" model [")).ToDictionary(
                l => long.Parse(l.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0].TrimStart('#')),
                l => (Floats(l.Split('[', ']')[1]), Floats(l.Split(" tint ")[1])));
        }

        /// <summary>
        /// Invariant culture keeps "0.5" parseable whatever the machine's locale.
        /// </summary>
        private static float[] Floats(string text) => text.Split(' ').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();

        [Fact]
        public void A_log_drifting_along_X_is_drawn_tilted_about_the_Z_axis_more_each_frame()
        {
            Run("/ftplace false", Tree, "chop 0 1 0 90");
            long top = Falling.Single(f => f.initialPos.Y == 5).EntityId;

            var tilts = new List<double>();
            for (int frame = 0; frame < 40; frame++)
            {
                float[] m = Frame()[top].Model;
                Assert.Equal(new[] { 0f, 0f, 1f }, new[] { m[8], m[9], m[10] }); // the Z axis stays put
                Assert.Equal(0f, m[2]);
                // The tilt is atan2(|m[1]|, m[0]); for example, m[0]=1 and m[1]=0 give 0 radians.
                tilts.Add(Math.Atan2(Math.Abs(m[1]), m[0]));
            }
            // Consecutive pairs must never decrease, so the tilt grows or holds each frame.
            Assert.All(tilts.Zip(tilts.Skip(1)), t => Assert.True(t.Second >= t.First));
            Assert.True(tilts[^1] > 0.02);
        }

        [Fact]
        public void Leaves_are_tinted_by_their_colour_map_and_branchy_leaves_get_their_mesh_recoloured_once()
        {
            Run(Tree, Crown, "fill 0 4 1 0 4 1 leavesbranchy-grown-oak", "chop 0 1 0 90");
            long branchy = Falling.Single(f => f.Block.Code.Path == "leavesbranchy-grown-oak").EntityId;
            long leaf = Falling.First(f => f.Block.Code.Path == "leaves-grown-oak").EntityId;
            int meshes = Falling.Count;

            for (int frame = 0; frame < 5; frame++)
            {
                var drawn = Frame();
                // The branchy leaf gets a white tint because its colour lives in the recoloured
                // mesh instead.
                Assert.Equal(new[] { 1f, 1f, 1f, 1f }, drawn[branchy].Tint);
                Assert.Equal(new[] { 128, 191, 64, 255 }, drawn[leaf].Tint.Select(c => (int)Math.Round(c * 255))); // the colour map's tint: tinted over untinted colour
            }

            // There is one upload per falling block plus exactly one recolour, even across five
            // frames.
            Assert.Equal(meshes + 1, Game.Client.Uploads.Count);
            MeshData recoloured = Game.Client.Uploads.Single(m => m.Rgba[0] != 255);
            // 24 vertices at 4 RGBA bytes each.
            Assert.Equal(24 * 4, recoloured.Rgba.Length);
            Assert.All(recoloured.Rgba.Chunk(4), rgba => Assert.Equal(new byte[] { 80, 120, 40, 255 }, rgba));
            Assert.Equal(5, Game.Client.Draws.Count(d => d.Mesh.Mesh == recoloured));
        }
    }
}
