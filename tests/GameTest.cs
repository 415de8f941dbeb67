using FallingTreeExample;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

// Harmony patches and the mod's settings are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FallingTree.Tests
{
    /// <summary>A fresh stand-in game with Falling Tree loaded as the example loads it; unloaded after the test.</summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly Game Game;

        protected GameTest(bool configLib = false) { Game = new Game(configLib); }

        /// <summary>
        /// Unloading removes the patches, so the next test starts unpatched.
        /// </summary>
        public void Dispose() => Game.Run("unload");

        protected GameWorld World => Game.World;

        /// <summary>
        /// Each line's reply is joined in order, so one call can check several replies.
        /// </summary>
        protected string Run(params string[] lines) => string.Concat(lines.Select(Game.Run));

        protected string CodeAt(int x, int y, int z) => World.GetBlock(new BlockPos(x, y, z)).Code.Path;

        /// <summary>
        /// Only entities still alive count, so logs that have landed drop out.
        /// </summary>
        protected List<EntityBlockFalling> Falling => World.Entities.OfType<EntityBlockFalling>().Where(e => e.Alive).ToList();

        protected List<ItemStack> Drops => World.Entities.OfType<EntityItem>().Select(e => e.Itemstack).ToList();

        /// <summary>
        /// A missing attribute reads as 100, so an unused tool shows full durability.
        /// </summary>
        protected int Durability(string tool) => Game.Tools[tool].Itemstack.Attributes.GetInt("durability", 100);

        /// <summary>Codes of all blocks set above the soil.</summary>
        protected List<string> BlocksAboveGround
            => World.BlockIds.Where(kv => kv.Key.Y > 0 && kv.Value != 0).Select(kv => World.Blocks[kv.Value].Code.Path).ToList();

        protected const string Tree = "fill 0 1 0 0 5 0 log-grown-oak";
        /// <summary>
        /// This fill overwrites the trunk's top log at (0,5,0).
        /// </summary>
        protected const string Crown = "fill -1 5 -1 1 6 1 leaves-grown-oak";
    }
}
