// Stand-in of the game's Vintagestory.API.Common: mod systems and their loader, the world and
// block accessor contracts, blocks, items, stacks, tools, players, creatures and chat commands.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server, Client }
    public enum EnumBlockMaterial { Air, Soil, Wood, Leaves, Plant, Glass, Ice, Snow, Ceramic, Cloth, Brick }
    public enum EnumTool { Axe }
    public enum EnumHandling { PassThrough, PreventDefault }
    public enum EnumTreeFellingBehavior { NoChop, Chop, ChopSpreadVertical }
    public enum EnumDamageSource { Block }
    public enum EnumDamageType { Crushing }

    public interface ICustomTreeFellingBehavior
    {
        EnumTreeFellingBehavior GetTreeFellingBehavior(BlockPos pos, Vec3i fromDir, int spreadIndex);
    }

    public class DamageSource
    {
        public EnumDamageSource Source;
        public EnumDamageType Type;
        public Block SourceBlock;
        public Vec3d SourcePos;
    }

    public abstract class ModSystem
    {
        public virtual void Start(ICoreAPI api) { }
        public virtual void StartServerSide(ICoreServerAPI api) { }
        public virtual void Dispose() { }
    }

    public interface ICoreAPI
    {
        IModLoader ModLoader { get; }
        IWorldAccessor World { get; }
    }

    public interface IModLoader
    {
        bool IsModEnabled(string modID);
        ModSystem GetModSystem(string fullName);
    }

    /// <summary>Holds the enabled mods' systems; starts them as the game does and disposes them on unload.</summary>
    public class ModLoader : IModLoader
    {
        private readonly Dictionary<string, ModSystem> mods = new Dictionary<string, ModSystem>();

        public bool IsModEnabled(string modID) => mods.ContainsKey(modID);
        public ModSystem GetModSystem(string fullName) => mods.Values.FirstOrDefault(m => m.GetType().FullName == fullName);

        public void Load(string modID, ModSystem system, ICoreServerAPI api)
        {
            mods[modID] = system;
            system.Start(api);
            system.StartServerSide(api);
        }

        public void Unload()
        {
            foreach (ModSystem system in mods.Values) system.Dispose();
            mods.Clear();
        }
    }

    public interface ILogger
    {
        void Error(string message);
        void Warning(string message);
    }

    public interface IPlayer
    {
        string PlayerUID { get; }
        EntityPlayer Entity { get; }
    }

    public class Player : IPlayer
    {
        public string PlayerUID { get; set; }
        public EntityPlayer Entity { get; set; }
    }

    public interface IWorldAccessor
    {
        ICoreAPI Api { get; }
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        ITreeAttribute Config { get; }
        IBlockAccessor BlockAccessor { get; }
        Random Rand { get; }
        IPlayer PlayerByUid(string playerUid);
        Block GetBlock(AssetLocation code);
        void SpawnEntity(Entity entity);
        void SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null);
        Entity GetNearestEntity(Vec3d position, float horRange, float vertRange, Func<Entity, bool> matches = null);
        Entity[] GetEntitiesInsideCuboid(BlockPos startPos, BlockPos endPos, Func<Entity, bool> matches = null);
        void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null);
        void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
    }

    public interface IBlockAccessor
    {
        int MapSizeY { get; }
        Block GetBlock(BlockPos pos);
        Block GetBlock(BlockPos pos, int layer);
        Block GetBlockRaw(int x, int y, int z, int layer);
        void SetBlock(int blockId, BlockPos pos);
        BlockEntity GetBlockEntity(BlockPos pos);
        void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f);
    }

    public class AssetLocation
    {
        public string Domain, Path;

        public AssetLocation(string code)
        {
            int colon = code.IndexOf(':');
            Domain = colon < 0 ? Config.GlobalConstants.DefaultDomain : code.Substring(0, colon);
            Path = code.Substring(colon + 1);
        }

        public AssetLocation(string domain, string path) { Domain = domain; Path = path; }

        public override string ToString() => Domain + ":" + Path;
    }

    public abstract class CollectibleObject
    {
        public int Id;
        public AssetLocation Code;
        public EnumTool? Tool;
        public int Durability;
        public JsonObject Attributes;
        public Dictionary<string, string> Variant = new Dictionary<string, string>();

        /// <summary>Breaking a block with this in hand: the block breaks and drops.</summary>
        public virtual bool OnBlockBrokenWith(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, float dropQuantityMultiplier = 1)
        {
            // This stub only breaks the block; the game's version also wears a tool that block
            // breaking damages.
            world.BlockAccessor.BreakBlock(blockSel.Position, world.PlayerByUid((byEntity as EntityPlayer)?.PlayerUID), dropQuantityMultiplier);
            return true;
        }

        /// <summary>Lowers the stack's durability; a stack worn out to 0 leaves the slot empty.</summary>
        public virtual void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, int amount = 1)
        {
            ItemStack stack = itemslot.Itemstack;
            if (stack == null) return;
            int left = stack.Attributes.GetInt("durability", Durability) - amount;
            stack.Attributes.SetInt("durability", left);
            if (left <= 0) itemslot.Itemstack = null;
        }
    }

    public class Item : CollectibleObject { }

    public class BlockSounds
    {
        public AssetLocation Break;
    }

    public class Block : CollectibleObject
    {
        public EnumBlockMaterial BlockMaterial;
        public SmallBoolArray SideSolid;
        public int Replaceable;
        public string DropCode;
        public BlockSounds Sounds = new BlockSounds();
        public CompositeTexture FirstTextureInventory;
        public ColorMap ClimateColorMapResolved, SeasonColorMapResolved;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
        {
            // Drops come from DropCode in this stub, a single block stack, where the game reads
            // the block's drop list.
            Block drop = DropCode == null ? null : world.GetBlock(new AssetLocation(DropCode));
            return drop == null ? Array.Empty<ItemStack>() : new[] { new ItemStack(drop, Math.Max(1, (int)dropQuantityMultiplier)) };
        }

        /// <summary>The block entity that a placed block of this type holds, if any.</summary>
        public virtual BlockEntity CreateBlockEntity() => null;

        public int GetColorWithoutTint(ICoreClientAPI capi, BlockPos pos)
            => capi.BlockTextureAtlas.GetAverageColor(FirstTextureInventory.Baked.TextureSubId);

        public int GetColor(ICoreClientAPI capi, BlockPos pos)
            => capi.World.ApplyColorMapOnRgba(ClimateColorMapResolved, SeasonColorMapResolved, GetColorWithoutTint(capi, pos), pos.X, pos.Y, pos.Z, false);
    }

    public class BlockEntity { }

    public class ItemStack
    {
        public CollectibleObject Collectible;
        public int StackSize;
        public TreeAttribute Attributes = new TreeAttribute();

        public ItemStack(CollectibleObject collectible, int stackSize = 1) { Collectible = collectible; StackSize = stackSize; }
    }

    public class ItemSlot
    {
        public ItemStack Itemstack;
    }

    public class BlockSelection
    {
        public BlockPos Position;
        public BlockFacing Face;
    }

    /// <summary>A creature: health that damage lowers, dead at 0.</summary>
    public class EntityAgent : Entity
    {
        /// <summary>
        /// Health is a field in this stub; the game keeps it in the entity's health behavior.
        /// </summary>
        public float Health = 20f;

        public override bool ReceiveDamage(DamageSource damageSource, float damage)
        {
            if (!Alive) return false;
            Health -= damage;
            if (Health <= 0) Die();
            return true;
        }
    }

    public class EntityPlayer : EntityAgent
    {
        public string PlayerUID;
        public Vec3d CameraPos => new Vec3d(Pos.X, Pos.Y + 1.5, Pos.Z);
    }

    public class EntityItem : Entity
    {
        public ItemStack Itemstack;
    }

    // ---- chat commands ----

    public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

    public interface IChatCommandApi
    {
        IChatCommand Create(string commandName);
    }

    public interface IChatCommand
    {
        IChatCommand WithDescription(string description);
        IChatCommand RequiresPrivilege(string privilege);
        IChatCommand IgnoreAdditionalArgs();
        IChatCommand HandleWith(OnCommandDelegate handler);
    }

    public enum EnumCommandStatus { Success, Error }

    public class TextCommandResult
    {
        public EnumCommandStatus Status;
        public string StatusMessage;

        public static TextCommandResult Success(string message = "") => new TextCommandResult { Status = EnumCommandStatus.Success, StatusMessage = message };
        public static TextCommandResult Error(string message) => new TextCommandResult { Status = EnumCommandStatus.Error, StatusMessage = message };
    }

    public class TextCommandCallingArgs
    {
        public CmdArgs RawArgs;
    }

    /// <summary>The words typed after a command name, taken one at a time.</summary>
    public class CmdArgs
    {
        private readonly Queue<string> words;

        public CmdArgs(string args) { words = new Queue<string>((args ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)); }

        public string PopWord(string defaultValue = null) => words.Count > 0 ? words.Dequeue() : defaultValue;
    }
}
