// Stand-in of the game's Vintagestory.GameContent: the axe, falling blocks and their renderer,
// bamboo and the fruit-tree branch with its block entity.
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class ItemAxe : Item
    {
        /// <summary>Breaks the hit block and the logs of its tree stacked above it, wearing the axe once per log.</summary>
        public override bool OnBlockBrokenWith(IWorldAccessor world, Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, float dropQuantityMultiplier = 1)
        {
            // Unlike the game's axe, which searches out the whole connected tree, branches and
            // leaves included, this stub walks straight up from the hit block.
            IBlockAccessor ba = world.BlockAccessor;
            IPlayer byPlayer = world.PlayerByUid((byEntity as EntityPlayer)?.PlayerUID);
            string group = ba.GetBlock(blockSel.Position).Attributes?["treeFellingGroupCode"].AsString();
            BlockPos pos = blockSel.Position.Copy();
            do
            {
                ba.BreakBlock(pos, byPlayer, dropQuantityMultiplier);
                DamageItem(world, byEntity, itemslot, 1);
                pos.Y++;
            }
            while (itemslot.Itemstack != null && group != null && ba.GetBlock(pos).BlockMaterial == EnumBlockMaterial.Wood
                && ba.GetBlock(pos).Attributes?["treeFellingGroupCode"].AsString() == group);
            return true;
        }
    }

    public class BlockBamboo : Block, ICustomTreeFellingBehavior
    {
        public EnumTreeFellingBehavior GetTreeFellingBehavior(BlockPos pos, Vec3i fromDir, int spreadIndex)
            => EnumTreeFellingBehavior.ChopSpreadVertical;
    }

    public class BlockFruitTreeBranch : Block
    {
        public override BlockEntity CreateBlockEntity() => new BlockEntityFruitTreePart();
    }

    public class BlockEntityFruitTreePart : BlockEntity
    {
        /// <summary>The fruit tree's species.</summary>
        public string TreeType;
    }

    public class EntityBlockFalling : Entity
    {
        public Block Block;
        public BlockPos initialPos;
        public bool InitialBlockRemoved;
        protected float impactDamageMul;
        private readonly bool dropOnImpact;

        /// <summary>
        /// This stub ignores blockEntity, fallSound and dustIntensity, which the game's class uses
        /// to restore the block entity, play the fall sound and raise dust.
        /// </summary>
        public EntityBlockFalling(Block block, BlockEntity blockEntity, BlockPos initialPos, AssetLocation fallSound, float impactDamageMul, bool dropOnImpact, float dustIntensity)
        {
            Block = block;
            this.initialPos = initialPos.Copy();
            this.impactDamageMul = impactDamageMul;
            this.dropOnImpact = dropOnImpact;
            ServerPos.X = initialPos.X + 0.5;
            ServerPos.Y = initialPos.Y;
            ServerPos.Z = initialPos.Z + 0.5;
            Pos.SetFrom(ServerPos);
        }

        /// <summary>Removes the block it stands for on the first tick; then each tick falls: gravity, sideways
        /// motion stopped by solid blocks, and the landing on a block with a solid top.</summary>
        public override void OnGameTick(float dt)
        {
            IBlockAccessor ba = World.BlockAccessor;
            if (!InitialBlockRemoved)
            {
                InitialBlockRemoved = true;
                if (ba.GetBlock(initialPos).Id == Block.Id) ba.SetBlock(0, initialPos);
                return;
            }

            EntityPos pos = ServerPos;
            double frames = dt / GlobalConstants.PhysicsFrameTime;
            pos.Motion.Y -= GlobalConstants.GravityPerSecond * dt;

            double nextX = pos.X + pos.Motion.X * frames;
            if (SolidAt(ba, nextX, pos.Y, pos.Z)) pos.Motion.X = 0; else pos.X = nextX;
            double nextZ = pos.Z + pos.Motion.Z * frames;
            if (SolidAt(ba, pos.X, pos.Y, nextZ)) pos.Motion.Z = 0; else pos.Z = nextZ;

            double nextY = pos.Y + pos.Motion.Y * frames;
            if (SolidAt(ba, pos.X, nextY, pos.Z))
            {
                pos.Y = Math.Floor(nextY) + 1;
                double motionY = pos.Motion.Y;
                pos.Motion.Y = 0;
                OnFallToGround(motionY);
            }
            else pos.Y = nextY;
        }

        private static bool SolidAt(IBlockAccessor ba, double x, double y, double z)
            => ba.GetBlock(new BlockPos((int)Math.Floor(x), (int)Math.Floor(y), (int)Math.Floor(z))).SideSolid[BlockFacing.UP.Index];

        /// <summary>Landed: the block is placed where it fell, or dropped as items when it drops on impact
        /// or the spot is taken.</summary>
        public virtual void OnFallToGround(double motionY)
        {
            // This stub deals no impact damage; the game's falling block hurts entities it falls
            // on, scaled by impactDamageMul.
            BlockPos pos = ServerPos.AsBlockPos;
            Block at = World.BlockAccessor.GetBlock(pos);
            if (!dropOnImpact && (at.Id == 0 || at.Replaceable >= Block.Replaceable))
                World.BlockAccessor.SetBlock(Block.Id, pos);
            else
                foreach (ItemStack stack in Block.GetDrops(World, pos, null))
                    World.SpawnItemEntity(stack, pos.ToVec3d().Add(0.5, 0.5, 0.5));
            Die();
        }
    }

    public class EntityBlockFallingRenderer : EntityRenderer
    {
        public Matrixf ModelMat = new Matrixf();
        protected MultiTextureMeshRef meshRef;
        protected EntityBlockFalling blockFallingEntity;
        protected Vec3d curPos = new Vec3d();

        public EntityBlockFallingRenderer(Entity entity, ICoreClientAPI api) : base(entity, api)
        {
            blockFallingEntity = (EntityBlockFalling)entity;
            api.Tesselator.TesselateBlock(blockFallingEntity.Block, out MeshData mesh);
            meshRef = api.Render.UploadMultiTextureMesh(mesh);
        }

        public override void DoRender3DOpaque(float dt, bool isShadowPass)
        {
            curPos.Set(entity.Pos.X - 0.5, entity.Pos.Y, entity.Pos.Z - 0.5);
            RenderFallingBlockEntity();
        }

        /// <summary>Draws the block mesh upright at its position, relative to the camera.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RenderFallingBlockEntity()
        {
            IStandardShaderProgram prog = capi.Render.PreparedStandardShader((int)entity.Pos.X, (int)entity.Pos.Y, (int)entity.Pos.Z);
            Vec3d cam = capi.World.Player.Entity.CameraPos;
            ModelMat.Identity().Translate((float)(curPos.X - cam.X), (float)(curPos.Y - cam.Y), (float)(curPos.Z - cam.Z));
            prog.RgbaTint = new Vec4f(1f, 1f, 1f, 1f);
            prog.ModelMatrix = ModelMat.Values;
            prog.ViewMatrix = capi.Render.CameraMatrixOriginf;
            prog.ProjectionMatrix = capi.Render.CurrentProjectionMatrix;
            capi.Render.RenderMultiTextureMesh(meshRef, "tex", 0);
            prog.Stop();
        }
    }
}
