// Stand-in of the game's Vintagestory.API.Server and of its server: a flat world (see
// Vintagestory.ServerMods.FlatWorldGen) with blocks, block entities, entities, players, world config,
// recorded sounds and the chat command registry. Plain, but every answer is computed from the world.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.ServerMods;

namespace Vintagestory.API.Server
{
    public static class Privilege
    {
        public const string controlserver = "controlserver";
    }

    public interface ICoreServerAPI : ICoreAPI
    {
        IChatCommandApi ChatCommands { get; }
    }

    public interface IServerWorldAccessor : IWorldAccessor { }

    public class ServerApi : ICoreServerAPI
    {
        public ModLoader ModLoader { get; } = new ModLoader();
        public GameWorld World { get; }
        public ChatCommandApi ChatCommands { get; } = new ChatCommandApi();
        IModLoader ICoreAPI.ModLoader => ModLoader;
        IWorldAccessor ICoreAPI.World => World;
        IChatCommandApi ICoreServerAPI.ChatCommands => ChatCommands;

        public ServerApi() { World = new GameWorld(this); }
    }

    /// <summary>The world as one side sees it; the client's copy shares blocks and entities with the server's.</summary>
    public class GameWorld : IServerWorldAccessor, IClientWorldAccessor, IBlockAccessor, ILogger
    {
        public readonly List<Block> Blocks;
        private readonly Dictionary<string, Block> blocksByCode;
        /// <summary>Every block set since the world was made, by position (soil and air elsewhere).</summary>
        public readonly Dictionary<BlockPos, int> BlockIds;
        private readonly Dictionary<BlockPos, BlockEntity> blockEntities;
        public readonly List<Entity> Entities;
        public readonly List<IPlayer> Players;
        public readonly List<string> Sounds;
        private long nextEntityId = 1;

        public ICoreAPI Api { get; }
        public EnumAppSide Side { get; }
        public ITreeAttribute Config { get; }
        public Random Rand { get; } = new Random(1);
        public ILogger Logger => this;
        public IBlockAccessor BlockAccessor => this;
        public IPlayer Player => Players.FirstOrDefault();
        public int MapSizeY => 256;

        public GameWorld(ICoreAPI api)
        {
            Api = api;
            Side = EnumAppSide.Server;
            Blocks = FlatWorldGen.LoadContent();
            blocksByCode = Blocks.ToDictionary(b => b.Code.ToString());
            BlockIds = new Dictionary<BlockPos, int>();
            blockEntities = new Dictionary<BlockPos, BlockEntity>();
            Entities = new List<Entity>();
            Players = new List<IPlayer>();
            Sounds = new List<string>();
            var config = new TreeAttribute();
            config.SetBool("allowFallingBlocks", true);
            Config = config;
        }

        private GameWorld(GameWorld server)
        {
            Side = EnumAppSide.Client;
            (Blocks, blocksByCode, BlockIds, blockEntities) = (server.Blocks, server.blocksByCode, server.BlockIds, server.blockEntities);
            (Entities, Players, Sounds, Config) = (server.Entities, server.Players, server.Sounds, server.Config);
        }

        /// <summary>The client's view of this world, with its render API.</summary>
        public ClientApi StartClient() => new ClientApi(new GameWorld(this), Blocks);

        public IPlayer JoinPlayer(string playerUid, Vec3d pos)
        {
            var entity = new EntityPlayer { PlayerUID = playerUid };
            entity.ServerPos.SetPos(pos);
            SpawnEntity(entity);
            var player = new Player { PlayerUID = playerUid, Entity = entity };
            Players.Add(player);
            return player;
        }

        /// <summary>One server tick: every living entity ticks, then the client's positions are synced.</summary>
        public void Tick(float dt)
        {
            foreach (Entity e in Entities.ToArray())
            {
                if (e.Alive) e.OnGameTick(dt);
                e.Pos.SetFrom(e.ServerPos);
            }
            Entities.RemoveAll(e => !e.Alive);
        }

        public IPlayer PlayerByUid(string playerUid) => Players.FirstOrDefault(p => p.PlayerUID == playerUid);
        public Block GetBlock(AssetLocation code) => blocksByCode.GetValueOrDefault(code.ToString());

        // ---- blocks ----

        public Block GetBlock(BlockPos pos)
            => Blocks[BlockIds.TryGetValue(pos, out int id) ? id : pos.Y <= FlatWorldGen.SoilY ? blocksByCode["game:soil"].Id : 0];
        /// <summary>
        /// The layer argument is ignored here, so a fluid layer gives the same block as the solid
        /// one, unlike the game, where the layer chooses which block at the position is read.
        /// </summary>
        public Block GetBlock(BlockPos pos, int layer) => GetBlock(pos);
        public Block GetBlockRaw(int x, int y, int z, int layer) => GetBlock(new BlockPos(x, y, z));
        public BlockEntity GetBlockEntity(BlockPos pos) => blockEntities.GetValueOrDefault(pos);

        public void SetBlock(int blockId, BlockPos pos)
        {
            BlockIds[pos.Copy()] = blockId;
            blockEntities.Remove(pos);
            BlockEntity be = Blocks[blockId].CreateBlockEntity();
            if (be != null) blockEntities[pos.Copy()] = be;
        }

        /// <summary>The block's drops (as the block gives them to this player) fall as items; air is left.</summary>
        public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            foreach (ItemStack stack in GetBlock(pos).GetDrops(this, pos, byPlayer, dropQuantityMultiplier))
                SpawnItemEntity(stack, pos.ToVec3d().Add(0.5, 0.5, 0.5));
            SetBlock(0, pos);
        }

        // ---- entities ----

        public void SpawnEntity(Entity entity)
        {
            entity.EntityId = nextEntityId++;
            entity.World = this;
            entity.Api = Api;
            entity.Pos.SetFrom(entity.ServerPos);
            Entities.Add(entity);
        }

        /// <summary>
        /// The velocity argument is ignored and the item starts at rest; the game uses the given
        /// velocity to launch the dropped item.
        /// </summary>
        public void SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
        {
            var item = new EntityItem { Itemstack = itemstack };
            item.ServerPos.SetPos(position);
            SpawnEntity(item);
        }

        public Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, Func<Entity, bool> matches = null)
            => Entities.Where(e => e.Alive && Math.Abs(e.ServerPos.X - position.X) <= horRange && Math.Abs(e.ServerPos.Z - position.Z) <= horRange
                    && Math.Abs(e.ServerPos.Y - position.Y) <= vertRange && (matches == null || matches(e)))
                .OrderBy(e => Math.Pow(e.ServerPos.X - position.X, 2) + Math.Pow(e.ServerPos.Y - position.Y, 2) + Math.Pow(e.ServerPos.Z - position.Z, 2))
                .FirstOrDefault();

        public Entity[] GetEntitiesInsideCuboid(BlockPos startPos, BlockPos endPos, Func<Entity, bool> matches = null)
            => Entities.Where(e => e.Alive && e.ServerPos.X >= startPos.X && e.ServerPos.X < endPos.X && e.ServerPos.Y >= startPos.Y
                    && e.ServerPos.Y < endPos.Y && e.ServerPos.Z >= startPos.Z && e.ServerPos.Z < endPos.Z && (matches == null || matches(e)))
                .ToArray();

        // ---- sounds, client colours, log ----

        public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null)
            => Sounds.Add(location + " at " + atEntity.ServerPos.AsBlockPos);

        /// <summary>
        /// Neither overload plays a sound. Each only records the sound's code and block position in
        /// Sounds, and pitch, range, volume and the player are dropped, unlike the game, which
        /// plays the sound to players in range.
        /// </summary>
        public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1)
            => Sounds.Add(location + " at " + pos);

        /// <summary>Multiplies each channel of the colour by the maps' colours.</summary>
        public int ApplyColorMapOnRgba(ColorMap climateMap, ColorMap seasonMap, int color, int posX, int posY, int posZ, bool flipRb = true)
        {
            // The position arguments and flipRb are ignored and each map gives one fixed tint,
            // unlike the game, which samples the maps by the climate at the position.
            foreach (ColorMap map in new[] { climateMap, seasonMap })
            {
                if (map == null) continue;
                int tinted = 0;
                for (int shift = 0; shift < 32; shift += 8)
                    tinted |= (((color >> shift) & 0xFF) * ((map.TintRgba >> shift) & 0xFF) / 255) << shift;
                color = tinted;
            }
            return color;
        }

        public void Error(string message) => Console.WriteLine("[Error] " + message);
        public void Warning(string message) => Console.WriteLine("[Warning] " + message);
    }

    public class ChatCommandApi : IChatCommandApi
    {
        private readonly Dictionary<string, ChatCommand> commands = new Dictionary<string, ChatCommand>();

        public IChatCommand Create(string commandName) => commands[commandName] = new ChatCommand();

        /// <summary>What the server does with a typed "/name args" line.</summary>
        public TextCommandResult Execute(string commandName, string args)
            => commands.TryGetValue(commandName, out ChatCommand cmd) && cmd.Handler != null
                ? cmd.Handler(new TextCommandCallingArgs { RawArgs = new CmdArgs(args) })
                : TextCommandResult.Error("No such command: /" + commandName);
    }

    public class ChatCommand : IChatCommand
    {
        public OnCommandDelegate Handler;

        public IChatCommand WithDescription(string description) => this;
        /// <summary>
        /// The privilege is not stored, and Execute runs the handler for any caller, unlike the
        /// game, which refuses callers without the privilege.
        /// </summary>
        public IChatCommand RequiresPrivilege(string privilege) => this;
        public IChatCommand IgnoreAdditionalArgs() => this;
        public IChatCommand HandleWith(OnCommandDelegate handler) { Handler = handler; return this; }
    }
}
