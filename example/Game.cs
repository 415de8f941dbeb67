// The game's part: a stand-in server with a flat world and one player holding an axe and a Dolabra,
// Falling Tree loaded into it as the game loads a code mod, and one method per typed line.
using System.Globalization;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace FallingTreeExample
{
    /// <summary>
    /// Holds one game session and changes or inspects it one typed line at a time through Run.
    /// </summary>
    public class Game
    {
        /// <summary>
        /// Game time per world tick: tick 20 runs World.Tick 20 times, 1 second in all.
        /// </summary>
        public const float TickSeconds = 0.05f;
        /// <summary>
        /// Parsing and printing use the invariant culture, so decimals take a dot on any machine.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public readonly ServerApi Server = new ServerApi();
        public readonly IPlayer Player;
        /// <summary>
        /// Keyed by a chop line's tool word; a worn-out tool's slot holds a null stack.
        /// </summary>
        public readonly Dictionary<string, ItemSlot> Tools;
        public ClientApi Client;
        /// <summary>
        /// Kept across frames because making a renderer uploads its block's mesh.
        /// </summary>
        private readonly Dictionary<Entity, EntityBlockFallingRenderer> renderers = new Dictionary<Entity, EntityBlockFallingRenderer>();

        public GameWorld World => Server.World;

        public Game(bool configLib = false)
        {
            // The centre of block column x 0, z -5, at height 1.
            Player = World.JoinPlayer("player", new Vec3d(0.5, 1, -4.5));
            // No durability attribute is set until first wear, so Durability falls back to the
            // item's 100.
            Tools = new Dictionary<string, ItemSlot>
            {
                ["axe"] = new ItemSlot { Itemstack = new ItemStack(new ItemAxe { Code = new AssetLocation("axe-iron"), Tool = EnumTool.Axe, Durability = 100 }) },
                ["dolabra"] = new ItemSlot { Itemstack = new ItemStack(new Dolabra.ItemDolabra { Code = new AssetLocation("dolabra:dolabra-iron"), Tool = EnumTool.Axe, Durability = 100 }) },
            };
            // Load starts each system at once, so ConfigLib, when asked for, is running before
            // Falling Tree starts.
            if (configLib) Server.ModLoader.Load("configlib", new ConfigLib.ConfigLibModSystem(), Server);
            Server.ModLoader.Load("fallingtree", new FallingTree.ModSystem(), Server);
        }

        /// <summary>Carries out one typed line and returns what it prints.</summary>
        public string Run(string line)
        {
            // Runs of spaces count as one separator; a missing word throws
            // IndexOutOfRangeException and a bad number FormatException, which Program's loop
            // reports.
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return "";
            switch (w[0])
            {
                // Words 1-3 and 4-6 are the corners, word 7 the block code, optional word 8 a
                // fruit-tree species.
                case "fill": return Fill(Pos(w, 1), Pos(w, 4), w[7], w.Length > 8 ? w[8] : null);
                // chop 0 1 -3 90 dolabra breaks block 0 1 -3 at yaw 90 with the Dolabra; without
                // word 5 the axe is used.
                case "chop": return Chop(Pos(w, 1), float.Parse(w[4], Inv), w.Length > 5 ? w[5] : "axe");
                case "creature":
                    var creature = new EntityAgent();
                    // The block's floor centre: creature 2 1 0 stands at 2.5 1 0.5.
                    creature.ServerPos.SetPos(Pos(w, 1).ToVec3d().Add(0.5, 0, 0.5));
                    World.SpawnEntity(creature);
                    return "creature #" + creature.EntityId + " at " + Pos(w, 1) + "\n";
                case "tick":
                    int n = int.Parse(w[1], Inv);
                    for (int i = 0; i < n; i++) World.Tick(TickSeconds);
                    return "ticked " + n + " (" + (n * TickSeconds).ToString(Inv) + " s)\n";
                case "show": return Show();
                case "render": return Render();
                case "configlib": return ConfigLibSet(w[1], w[2]);
                case "unload":
                    Server.ModLoader.Unload();
                    return "unloaded\n";
                default:
                    if (!w[0].StartsWith('/')) return "unknown line: " + w[0] + "\n";
                    // /cmd a b runs command cmd with the argument text "a b", the words rejoined
                    // by single spaces.
                    TextCommandResult result = Server.ChatCommands.Execute(w[0].Substring(1), string.Join(' ', w.Skip(1)));
                    return (result.Status == EnumCommandStatus.Error ? "error: " : "") + result.StatusMessage + "\n";
            }
        }

        private static BlockPos Pos(string[] w, int at) => new BlockPos(int.Parse(w[at], Inv), int.Parse(w[at + 1], Inv), int.Parse(w[at + 2], Inv));

        private string Fill(BlockPos from, BlockPos to, string code, string species)
        {
            Block block = World.GetBlock(new AssetLocation(code));
            if (block == null) return "unknown block " + code + "\n";
            int count = 0;
            // Min and Max let the corners come in any order; the box is inclusive and count rises
            // once per cell, so 0 1 0 to 1 2 0 sets 4 blocks.
            for (int x = Math.Min(from.X, to.X); x <= Math.Max(from.X, to.X); x++)
                for (int y = Math.Min(from.Y, to.Y); y <= Math.Max(from.Y, to.Y); y++)
                    for (int z = Math.Min(from.Z, to.Z); z <= Math.Max(from.Z, to.Z); z++, count++)
                    {
                        var pos = new BlockPos(x, y, z);
                        World.SetBlock(block.Id, pos);
                        // Only a block that creates a fruit-tree part entity takes the species,
                        // which is null when word 8 is absent.
                        if (World.GetBlockEntity(pos) is BlockEntityFruitTreePart part) part.TreeType = species;
                    }
            return "filled " + count + " x " + code + "\n";
        }

        /// <summary>The player, looking at yaw degrees, breaks the block with the tool in hand.</summary>
        private string Chop(BlockPos pos, float yawDegrees, string tool)
        {
            ItemSlot slot = Tools[tool];
            // DamageItem empties the slot at 0 durability, so a worn-out tool stops here.
            if (slot.Itemstack == null) return "the " + tool + " is worn out\n";
            Block block = World.GetBlock(pos);
            if (block.Id == 0) return "nothing to chop at " + pos + "\n";
            // Degrees to radians: 90 gives about 1.5708.
            Player.Entity.ServerPos.Yaw = yawDegrees * MathF.PI / 180f;
            // Keeps Pos, which EntityPlayer.CameraPos reads, in step with ServerPos.
            Player.Entity.Pos.SetFrom(Player.Entity.ServerPos);
            // Dispatches to the held item's own override, so the axe and the Dolabra can break
            // differently.
            slot.Itemstack.Collectible.OnBlockBrokenWith(World, Player.Entity, slot, new BlockSelection { Position = pos });
            return "chopped " + block.Code + " at " + pos + " with the " + tool + ": "
                + World.Entities.Count(e => e is EntityBlockFalling && e.Alive) + " falling blocks, " + Durability(tool) + "\n";
        }

        private string Durability(string tool)
        {
            ItemStack stack = Tools[tool].Itemstack;
            // The worn value, else the item's base: a 100-durability stack worn 3 times shows 97.
            return stack == null ? tool + " worn out" : tool + " durability " + stack.Attributes.GetInt("durability", stack.Collectible.Durability);
        }

        public string Show()
        {
            var sb = new StringBuilder("blocks:\n");
            // Only non-empty blocks above y 0, ordered by height, then X, then Z.
            foreach (var kv in World.BlockIds.Where(kv => kv.Key.Y > 0 && kv.Value != 0).OrderBy(kv => kv.Key.Y).ThenBy(kv => kv.Key.X).ThenBy(kv => kv.Key.Z))
                sb.Append("  " + kv.Key + " " + World.Blocks[kv.Value].Code.Path + "\n");
            sb.Append("entities:\n");
            foreach (Entity e in World.Entities.Where(e => e.Alive && e != Player.Entity))
            {
                string at = string.Format(Inv, " at {0:0.00} {1:0.00} {2:0.00}", e.ServerPos.X, e.ServerPos.Y, e.ServerPos.Z);
                // Items show their type attribute only when it is a string; health drops trailing
                // zeros, so 20 prints as 20 and 12.5 as 12.5.
                sb.Append("  #" + e.EntityId + " " + e switch
                {
                    EntityBlockFalling f => "falling " + f.Block.Code.Path + at + " " + f.WatchedAttributes,
                    EntityItem item => "item " + item.Itemstack.Collectible.Code.Path + " x" + item.Itemstack.StackSize + at
                        + (item.Itemstack.Attributes.GetString("type") is string type ? " type=" + type : ""),
                    EntityAgent agent => "creature" + at + " health " + agent.Health.ToString("0.##", Inv),
                    _ => e.GetType().Name + at
                } + "\n");
            }
            sb.Append("tools: " + string.Join(", ", Tools.Keys.Select(Durability)) + "\n");
            sb.Append("sounds: " + string.Join(", ", World.Sounds) + "\n");
            return sb.ToString();
        }

        /// <summary>One client frame: each falling block gets its renderer (made once, as the client does) and is drawn.</summary>
        public string Render()
        {
            Client ??= World.StartClient();
            var sb = new StringBuilder();
            foreach (EntityBlockFalling f in World.Entities.OfType<EntityBlockFalling>().Where(e => e.Alive))
            {
                // Made once per falling block, so Uploads grows by one per block ever rendered.
                if (!renderers.TryGetValue(f, out EntityBlockFallingRenderer renderer))
                    renderers[f] = renderer = new EntityBlockFallingRenderer(f, Client);
                // The draw count before and after tells whether this renderer drew this frame; if
                // it did, its draw is the last one.
                int before = Client.Draws.Count;
                renderer.DoRender3DOpaque(TickSeconds, false);
                sb.Append("  #" + f.EntityId + " " + f.Block.Code.Path);
                if (Client.Draws.Count == before) { sb.Append(" not drawn\n"); continue; }
                Drawn d = Client.Draws[^1];
                sb.Append(" model [" + string.Join(" ", d.ModelMatrix.Select(v => v.ToString("0.###", Inv))) + "]"
                    + string.Format(Inv, " tint {0:0.###} {1:0.###} {2:0.###} {3:0.###}", d.RgbaTint.X, d.RgbaTint.Y, d.RgbaTint.Z, d.RgbaTint.W) + "\n");
            }
            // renderers keeps blocks that have since landed, so only the living are counted.
            return "frame: " + renderers.Count(r => r.Key.Alive) + " falling blocks, " + Client.Uploads.Count + " meshes uploaded\n" + sb;
        }

        private string ConfigLibSet(string setting, string value)
        {
            // Found by full type name; null without --configlib or after unload, which clears all
            // mods.
            var configLib = Server.ModLoader.GetModSystem("ConfigLib.ConfigLibModSystem") as ConfigLib.ConfigLibModSystem;
            if (configLib == null) return "ConfigLib is not loaded (start with --configlib)\n";
            configLib.GetConfig("fallingtree").SetValue(setting, value);
            return "configlib: " + setting + " = " + value + "\n";
        }
    }
}
