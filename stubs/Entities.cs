// Stand-in of the game's Vintagestory.API.Common.Entities: entities with a server position, the
// client's copy of it, attributes, damage and death.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common.Entities
{
    public class EntityPos
    {
        public double X, Y, Z;
        public float Yaw;
        public Vec3d Motion = new Vec3d();

        public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));

        public void SetPos(Vec3d pos) { X = pos.X; Y = pos.Y; Z = pos.Z; }

        public void SetFrom(EntityPos other)
        {
            X = other.X; Y = other.Y; Z = other.Z; Yaw = other.Yaw;
            Motion.Set(other.Motion.X, other.Motion.Y, other.Motion.Z);
        }
    }

    public abstract class Entity
    {
        public long EntityId;
        public ICoreAPI Api;
        public IWorldAccessor World;
        public bool Alive = true;
        /// <summary>Where the server has the entity.</summary>
        public EntityPos ServerPos = new EntityPos();
        /// <summary>Where the client sees it: synced from ServerPos after every server tick.</summary>
        public EntityPos Pos = new EntityPos();
        public SyncedTreeAttribute WatchedAttributes = new SyncedTreeAttribute();
        public TreeAttribute Attributes = new TreeAttribute();

        public EntityPos SidedPos => World.Side == EnumAppSide.Server ? ServerPos : Pos;

        /// <summary>
        /// Empty in this stub; the game's Entity ticks its behaviors here.
        /// </summary>
        public virtual void OnGameTick(float dt) { }

        public virtual bool ReceiveDamage(DamageSource damageSource, float damage) => false;

        public virtual void Die() { Alive = false; }
    }
}
