/*
 * Hooks the axe's block-break handler, plus the same handler on a Dolabra item type when one is
 * loaded, and turns a cut into a multi-block fall on the server. The prefix runs the tree flood
 * fill, snapshots every wood or leaves block at or above the cut, and stores them per player in
 * Active. While that context exists, the GetDrops prefixes return no drops for the snapshotted
 * positions, and the DamageItem gates can reduce durability loss to a single hit. The postfix then
 * spawns one EntityBlockFalling per snapshot, tagged with direction, speed and fruit-tree
 * attributes, and always clears the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace FallingTree
{
    /// <summary>
    /// Intercepts ItemAxe.OnBlockBrokenWith (and the Dolabra axe mode) and performs instant felling.
    ///
    /// For each snapshotted block:
    ///  - Suppress block drops via Harmony patch on GetDrops / GetDrops4
    ///  - Spawn a vanilla EntityBlockFalling at the block position with the original block+BE,
    ///    carrying dropOnImpact + fallingtree:* attributes, plus fruittree:* attributes for fruit tree parts.
    /// </summary>
    internal static class AxePatch
    {
        // Horizontal fall speed handed to the topmost block of the fell group.
        private const float TargetHSpeed = 0.4f;
        // Horizontal fall speed handed to the lowest block of the fell group.
        private const float MinTargetHSpeed = 0.1f;

        // Snapshots captured during OnBlockBrokenWith so the Postfix can spawn falling entities.
        private sealed class Snapshot
        {
            /// <summary>
            /// Overwritten with a copy of the flood-fill position when the snapshot is built.
            /// </summary>
            public BlockPos Pos = new BlockPos();
            public Block Block = null;
            /// <summary>
            /// Only captured for wood blocks; leaves snapshots keep null so the falling entity
            /// carries no block entity for them.
            /// </summary>
            public BlockEntity BE;
            public bool IsLeaves;
        }

        // Per-call context shared between prefix and postfix to track the fell group.
        private sealed class FellContext
        {
            /// <summary>
            /// MinY and MaxY span every position returned by the flood fill, including blocks below
            /// the cut, so speed ranking is relative to the whole tree.
            /// </summary>
            public int MinY;
            public int MaxY;
            public int CutY;     // log Y at the cut point — blocks at or above this fall
            /// <summary>
            /// Clamped to at least 1 so the rank division in the postfix cannot divide by zero when
            /// all positions share one Y.
            /// </summary>
            public int SpanY;    // MaxY - MinY, cached so postfix doesn't re-derive
            /// <summary>
            /// Horizontal fall direction, normalized to unit length unless both components are
            /// zero.
            /// </summary>
            public float DirX;
            public float DirZ;
            // When DurabilityPolicy.OnceMode is on, set after the first durability hit of this fell.
            public bool DurabilityConsumed;
            /// <summary>
            /// Blocks to spawn as falling entities in the postfix, in flood-fill order.
            /// </summary>
            public readonly List<Snapshot> Snaps = new List<Snapshot>();
            /// <summary>
            /// Positions whose drops the GetDrops prefixes must cancel while this context is in
            /// Active.
            /// </summary>
            public readonly HashSet<BlockPos> Suppress = new HashSet<BlockPos>();
        }

        // Keyed by player UID; block breaks run on the server main thread.
        private static readonly Dictionary<string, FellContext> Active = new Dictionary<string, FellContext>();

        /// <summary>
        /// Patches are applied only when reflection finds the target method; a missing ItemAxe
        /// overload is logged as an error, and a missing Dolabra overload only as a warning. The
        /// Dolabra type is looked up by name, so without that assembly its patch is simply skipped.
        /// </summary>
        public static void Apply(Harmony h, ICoreAPI api)
        {
            // ItemAxe.OnBlockBrokenWith — the main gate that block-break machinery calls.
            MethodInfo axeMI = AccessTools.Method(typeof(ItemAxe),
                "OnBlockBrokenWith", new Type[] {
                    typeof(IWorldAccessor), typeof(Entity),
                    typeof(ItemSlot), typeof(BlockSelection), typeof(float) });
            if (axeMI != null)
            {
                // Prefix, postfix and transpiler must go on together: the prefix creates the
                // context that the transpiled DamageItem gates, the GetDrops prefixes and the
                // postfix all read.
                h.Patch(axeMI,
                    prefix: new HarmonyMethod(typeof(AxePatch), nameof(OnBlockBrokenWith_Prefix)),
                    postfix: new HarmonyMethod(typeof(AxePatch), nameof(OnBlockBrokenWith_Postfix)),
                    transpiler: new HarmonyMethod(typeof(AxePatch), nameof(OnBlockBrokenWith_Transpiler)));
            }
            else
            {
                api.World.Logger.Error("[fallingtree] Cannot find ItemAxe.OnBlockBrokenWith");
            }

            // Dolabra hybrid (different type, treated as an axe in axe mode).
            // Its DamageItem call sites are gated via DamageItemGate3/DamageItemGate4 below.
            Type dolabraType = AccessTools.TypeByName("Dolabra.ItemDolabra");
            if (dolabraType != null)
            {
                MethodInfo dolabraMI = AccessTools.Method(dolabraType,
                    "OnBlockBrokenWith", new Type[] {
                        typeof(IWorldAccessor), typeof(Entity),
                        typeof(ItemSlot), typeof(BlockSelection), typeof(float) });
                if (dolabraMI != null)
                {
                    // Uses its own prefix and postfix, which add an axe-tool check, but shares the
                    // same transpiler.
                    h.Patch(dolabraMI,
                        prefix: new HarmonyMethod(typeof(AxePatch), nameof(ItemDolabra_OnBlockBrokenWith_Prefix)),
                        postfix: new HarmonyMethod(typeof(AxePatch), nameof(ItemDolabra_OnBlockBrokenWith_Postfix)),
                        transpiler: new HarmonyMethod(typeof(AxePatch), nameof(OnBlockBrokenWith_Transpiler)));
                }
                else
                {
                    api.World.Logger.Warning("[fallingtree] Found Dolabra.ItemDolabra but cannot find OnBlockBrokenWith overload");
                }
            }

            // GetDrops suppression — snapshotted blocks must not emit item drops.
            // The 5-arg overload carries the `ref EnumHandling` param; the 4-arg overload is patched too.
            MethodInfo getDrops5 = AccessTools.Method(typeof(Block),
                "GetDrops", new[] {
                    typeof(IWorldAccessor), typeof(BlockPos),
                    typeof(IPlayer), typeof(float).MakeByRefType(),
                    typeof(EnumHandling).MakeByRefType() });
            // Both GetDrops overloads are patched, so drops are cancelled whichever one the break
            // code calls.
            if (getDrops5 != null)
            {
                h.Patch(getDrops5,
                    prefix: new HarmonyMethod(typeof(AxePatch), nameof(Block_GetDrops_Prefix)));
            }

            MethodInfo getDrops4 = AccessTools.Method(typeof(Block),
                "GetDrops", new[] {
                    typeof(IWorldAccessor), typeof(BlockPos),
                    typeof(IPlayer), typeof(float) });
            if (getDrops4 != null)
            {
                h.Patch(getDrops4,
                    prefix: new HarmonyMethod(typeof(AxePatch), nameof(Block_GetDrops4_Prefix)));
            }
        }

        // ---- shared helpers ----

        // Redirects the CollectibleObject.DamageItem calls in the patched OnBlockBrokenWith to
        // DamageItemGate4 / DamageItemGate3, which apply DurabilityPolicy.OnceMode.
        private static IEnumerable<CodeInstruction> OnBlockBrokenWith_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // A null lookup for either overload leaves those calls untouched, because each
            // comparison below is guarded.
            MethodInfo orig4 = AccessTools.Method(typeof(CollectibleObject),
                "DamageItem", new Type[] {
                    typeof(IWorldAccessor), typeof(Entity), typeof(ItemSlot), typeof(int) });
            MethodInfo orig3 = AccessTools.Method(typeof(CollectibleObject),
                "DamageItem", new Type[] {
                    typeof(IWorldAccessor), typeof(Entity), typeof(ItemSlot) });
            MethodInfo gate4 = AccessTools.Method(typeof(AxePatch),
                nameof(DamageItemGate4), null, null);
            MethodInfo gate3 = AccessTools.Method(typeof(AxePatch),
                nameof(DamageItemGate3), null, null);

            // A callvirt to the instance method becomes a call to a static gate whose first
            // parameter is the instance, so the values already on the evaluation stack match the
            // new signature without further changes.
            foreach (CodeInstruction inst in instructions)
            {
                if (inst.opcode == OpCodes.Callvirt && inst.operand is MethodInfo m)
                {
                    if (orig4 != null && m == orig4)
                    {
                        yield return new CodeInstruction(OpCodes.Call, gate4);
                        continue;
                    }
                    if (orig3 != null && m == orig3)
                    {
                        yield return new CodeInstruction(OpCodes.Call, gate3);
                        continue;
                    }
                }
                // Every other instruction passes through unchanged, so the method's other behavior
                // is kept.
                yield return inst;
            }
        }

        // Supports OnceMode coalescing: inside an Active FellContext, the first call fires the
        // original DamageItem(world, byEntity, itemslot, 1) and sets DurabilityConsumed=true so
        // subsequent calls within the same fell are no-ops. Server-only.
        private static void DamageItemGate4(CollectibleObject self, IWorldAccessor world,
            Entity byEntity, ItemSlot itemslot, int amount)
        {
            // Missing arguments → pass through.
            if (self == null || world == null || byEntity == null || itemslot == null)
            {
                // With a null self nothing is called at all.
                self?.DamageItem(world, byEntity, itemslot, amount);
                return;
            }
            // Client passes through to vanilla.
            if (world.Side == EnumAppSide.Client)
            {
                self.DamageItem(world, byEntity, itemslot, amount);
                return;
            }
            if (!DurabilityPolicy.OnceMode)
            {
                self.DamageItem(world, byEntity, itemslot, amount);
                return;
            }
            // Coalescing only applies while this player has an Active context, which exists
            // between the prefix and the postfix of a qualifying fell.
            var plr = byEntity as EntityPlayer;
            FellContext ctx;
            if (plr != null && Active.TryGetValue(plr.PlayerUID, out ctx))
            {
                // Later calls within the same fell do nothing; the first call always applies 1
                // damage, ignoring amount (for example, amount 3 still costs 1).
                if (ctx.DurabilityConsumed) return;
                ctx.DurabilityConsumed = true;
                self.DamageItem(world, byEntity, itemslot, 1);
                return;
            }
            // No fell context — respect the amount argument.
            self.DamageItem(world, byEntity, itemslot, amount);
        }

        // Same gate for the 3-arg DamageItem call site.
        private static void DamageItemGate3(CollectibleObject self, IWorldAccessor world,
            Entity byEntity, ItemSlot itemslot)
        {
            // The 3-argument overload carries no amount, so every path here damages by exactly 1.
            if (self == null || world == null || byEntity == null || itemslot == null)
            {
                self?.DamageItem(world, byEntity, itemslot, 1);
                return;
            }
            if (world.Side == EnumAppSide.Client)
            {
                self.DamageItem(world, byEntity, itemslot, 1);
                return;
            }
            if (!DurabilityPolicy.OnceMode)
            {
                self.DamageItem(world, byEntity, itemslot, 1);
                return;
            }
            var plr = byEntity as EntityPlayer;
            FellContext ctx;
            // Same once-per-fell rule as DamageItemGate4: the first call inside the context
            // damages, any later one is skipped.
            if (plr != null && Active.TryGetValue(plr.PlayerUID, out ctx))
            {
                if (ctx.DurabilityConsumed) return;
                ctx.DurabilityConsumed = true;
                self.DamageItem(world, byEntity, itemslot, 1);
                return;
            }
            self.DamageItem(world, byEntity, itemslot, 1);
        }

        // ---- intercept: ItemDolabra (axe mode only) ----

        private static bool ItemDolabra_OnBlockBrokenWith_Prefix(Item __instance, IWorldAccessor world,
            Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, float dropQuantityMultiplier)
        {
            // Apart from the tool-type check on the next line, the logic matches
            // OnBlockBrokenWith_Prefix; every path returns true, so the Dolabra's own break code
            // always runs.
            if (blockSel == null || world.Side == EnumAppSide.Client) return true;
            if (itemslot?.Itemstack?.Collectible == null || itemslot.Itemstack.Collectible.Tool != EnumTool.Axe) return true;

            // The world config flag must be set, otherwise the break is left entirely to the
            // original code.
            var api = (world as IServerWorldAccessor)?.Api as ICoreServerAPI;
            if (api == null) return true;
            if (!api.World.Config.GetBool("allowFallingBlocks", false)) return true;

            IPlayer byPlayer = (byEntity is EntityPlayer plr) ? world.PlayerByUid(plr.PlayerUID) : null;
            if (byPlayer == null) return true;

            // Axe mode only.
            int resistance;
            int woodTier;
            // resistance and woodTier are required out parameters but are not used here.
            Stack<BlockPos> logPositions = FallingEntityPatch.FindTreeLikeAxe(world, blockSel.Position, out resistance, out woodTier);
            if (logPositions == null || logPositions.Count == 0) return true;

            // Bushes / single-piece saplings (or lone-standing target) go through vanilla single-
            // block breaking. Threshold 2 — nearby scattered leaves/dirt in the flood
            // fill must not trigger a multi-block fall.
            int fallableBlocks = 0;
            // The loop stops once a second qualifying block is found, since only whether more than
            // one exists matters.
            foreach (BlockPos p in logPositions)
            {
                Block b = world.BlockAccessor.GetBlock(p);
                if (b == null || b.Id == 0 || b.BlockMaterial != EnumBlockMaterial.Wood) continue;
                bool isLogLike = b.Code?.Path?.IndexOf("log", StringComparison.OrdinalIgnoreCase) >= 0;
                string gc = b.Attributes?["treeFellingGroupCode"].AsString(null);
                int gi = b.Attributes?["treeFellingGroupSpreadIndex"].AsInt(0) ?? 0;
                // A wood block qualifies if its code path contains "log" in any case, or if it has
                // a felling group code with a spread index of 2 or more.
                if (isLogLike || (!string.IsNullOrEmpty(gc) && gi >= 2))
                {
                    fallableBlocks++;
                    if (fallableBlocks > 1) break;
                }
            }
            if (fallableBlocks <= 1) return true;

            var ctx = new FellContext();
            // Blocks at or above the broken block's Y fall.
            ctx.CutY = blockSel.Position.Y;
            // Default direction is +X if the entity is not an agent and there is no hit face.
            float dirX = 1f, dirZ = 0f;
            var viewEnt = byEntity as EntityAgent;
            if (viewEnt != null)
            {
                // With yaw 0 this gives (0, 1), i.e. +Z; sin and cos already give a unit vector.
                double yaw = viewEnt.SidedPos.Yaw;
                dirX = (float)Math.Sin(yaw);
                dirZ = (float)Math.Cos(yaw);
            }
            else if (blockSel.Face != null)
            {
                Vec3i n = blockSel.Face.Normali;
                dirX = n.X;
                dirZ = n.Z;
            }
            switch (FallingEntityPatch.DirectionMode)
            {
                case FallingEntityPatch.FallDirectionMode.Backwards:
                    dirX = -dirX; dirZ = -dirZ;
                    break;
                case FallingEntityPatch.FallDirectionMode.Random:
                    // Random mode flips the direction with probability one half per fell.
                    if (world.Rand.NextDouble() < 0.5) { dirX = -dirX; dirZ = -dirZ; }
                    break;
            }
            double len = Math.Sqrt(dirX * dirX + dirZ * dirZ);
            // A face normal pointing up or down gives (0, 0); the length guard leaves it at zero
            // instead of dividing by zero.
            if (len > 1e-6) { dirX /= (float)len; dirZ /= (float)len; }
            ctx.DirX = dirX;
            ctx.DirZ = dirZ;

            ctx.MinY = int.MaxValue;
            ctx.MaxY = int.MinValue;
            foreach (BlockPos p in logPositions)
            {
                if (p.Y < ctx.MinY) ctx.MinY = p.Y;
                if (p.Y > ctx.MaxY) ctx.MaxY = p.Y;
            }
            // Example: positions from Y 60 to 70 give MinY 60, MaxY 70 and SpanY 10.
            ctx.SpanY = Math.Max(1, ctx.MaxY - ctx.MinY);

            foreach (BlockPos p in logPositions)
            {
                // Blocks below the cut stay in place; the cut block itself (Y equal to CutY) is
                // included.
                if (p.Y < ctx.CutY) continue;
                Block b = world.BlockAccessor.GetBlock(p);
                if (b == null || b.Id == 0) continue;
                bool isWood = b.BlockMaterial == EnumBlockMaterial.Wood;
                bool isLeaves = b.BlockMaterial == EnumBlockMaterial.Leaves;
                if (!isWood && !isLeaves) continue;
                ctx.Snaps.Add(new Snapshot
                {
                    Pos = p.Copy(),
                    Block = b,
                    BE = isWood ? world.BlockAccessor.GetBlockEntity(p) : null,
                    IsLeaves = isLeaves,
                });
                ctx.Suppress.Add(p.Copy());
            }
            // No context is stored when nothing qualifies, so drops and durability behave as in
            // the original code.
            if (ctx.Snaps.Count == 0) return true;

            // Assigning by key replaces any earlier context left for the same player.
            Active[byPlayer.PlayerUID] = ctx;
            return true;
        }

        private static void ItemDolabra_OnBlockBrokenWith_Postfix(Item __instance, IWorldAccessor world,
            Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, float dropQuantityMultiplier, ref bool __result)
        {
            // Repeats the prefix's guards so a context is only consumed under the same conditions
            // that created it.
            if (world.Side == EnumAppSide.Client || blockSel == null) return;
            if (itemslot?.Itemstack?.Collectible == null || itemslot.Itemstack.Collectible.Tool != EnumTool.Axe) return;
            IPlayer byPlayer = (byEntity is EntityPlayer plr) ? world.PlayerByUid(plr.PlayerUID) : null;
            if (byPlayer == null) return;

            FellContext ctx;
            if (!Active.TryGetValue(byPlayer.PlayerUID, out ctx)) return;

            try
            {
                foreach (Snapshot s in ctx.Snaps)
                {
                    // Searches 1.0 horizontally and 1.5 vertically around the block center for a
                    // falling entity that started at this exact position, so a repeated break does
                    // not spawn a second one.
                    Entity existing = world.GetNearestEntity(s.Pos.ToVec3d().Add(0.5, 0.5, 0.5), 1.0f, 1.5f,
                        (e) => {
                            EntityBlockFalling f = e as EntityBlockFalling;
                            return f != null && f.initialPos.Equals(s.Pos);
                        });
                    if (existing != null) continue;

                    var falling = new EntityBlockFalling(
                        s.Block, s.BE, s.Pos, null,
                        FallingEntityPatch.ImpactDamageMul,
                        true,  // dropOnImpact
                        0f
                    );
                    falling.WatchedAttributes.SetBool("fallingtree:dropOnImpact", true);
                    falling.WatchedAttributes.SetBool("fallingtree:sideways", true);
                    falling.WatchedAttributes.SetFloat("fallingtree:dirX", ctx.DirX);
                    falling.WatchedAttributes.SetFloat("fallingtree:dirZ", ctx.DirZ);
                    falling.WatchedAttributes.SetInt("fallingtree:cutY", ctx.CutY);
                    // Example: MinY 60, SpanY 10, block at Y 65 gives rankT 0.5 and hspeed 0.1 +
                    // 0.3 × 0.5 = 0.25; the bottom block gets 0.1 and the top gets 0.4.
                    float rankT = GameMath.Clamp((float)(s.Pos.Y - ctx.MinY) / ctx.SpanY, 0f, 1f);
                    float rankHSpeed = MinTargetHSpeed + (TargetHSpeed - MinTargetHSpeed) * rankT;
                    falling.WatchedAttributes.SetFloat("fallingtree:hspeed", rankHSpeed);

                    if (s.IsLeaves)
                        falling.WatchedAttributes.SetBool("fallingtree:isLeaves", true);

                    // Fruit tree parts carry their part name and species so the falling entity can
                    // keep them.
                    if (s.Block.Code?.Path?.StartsWith("fruittree-") == true)
                    {
                        string fruitPart = null;
                        s.Block.Variant?.TryGetValue("type", out fruitPart);
                        // Without a "type" variant, the text after the last hyphen in the code
                        // path is used; for example, "fruittree-a-b" gives "b".
                        if (string.IsNullOrEmpty(fruitPart))
                        {
                            string p = s.Block.Code.Path;
                            int idx = p.LastIndexOf('-');
                            if (idx >= 0) fruitPart = p.Substring(idx + 1);
                        }
                        if (!string.IsNullOrEmpty(fruitPart))
                            falling.WatchedAttributes.SetString("fruittree:part", fruitPart);

                        var partBe = s.BE as BlockEntityFruitTreePart;
                        if (partBe != null && !string.IsNullOrEmpty(partBe.TreeType))
                            falling.WatchedAttributes.SetString("fruittree:species", partBe.TreeType);
                    }

                    world.SpawnEntity(falling);
                }
            }
            finally
            {
                // Runs even if spawning throws, so a stale context cannot keep suppressing drops
                // or coalescing durability on later breaks.
                Active.Remove(byPlayer.PlayerUID);
            }
        }

        // ---- intercept: core ItemAxe.OnBlockBrokenWith ----

        private static bool OnBlockBrokenWith_Prefix(ItemAxe __instance, IWorldAccessor world,
            Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, float dropQuantityMultiplier)
        {
            // The client never builds a context; felling is decided only on the server.
            if (blockSel == null || world.Side == EnumAppSide.Client) return true;

            var api = (world as IServerWorldAccessor)?.Api as ICoreServerAPI;
            if (api == null) return true;
            if (!api.World.Config.GetBool("allowFallingBlocks", false)) return true;

            // Only player-caused breaks are handled, because the context is keyed by player UID.
            IPlayer byPlayer = (byEntity is EntityPlayer plr) ? world.PlayerByUid(plr.PlayerUID) : null;
            if (byPlayer == null) return true;

            // Run flood fill to decide if this is a tree-like felling event.
            int resistance;
            int woodTier;
            // resistance and woodTier come back from the flood fill but are not used in this
            // prefix.
            Stack<BlockPos> logPositions = FallingEntityPatch.FindTreeLikeAxe(
                world, blockSel.Position, out resistance, out woodTier);
            if (logPositions == null || logPositions.Count == 0) return true;

            // Bushes / single-piece saplings (or lone-standing target) go through vanilla single-
            // block breaking. Threshold 2 — nearby scattered lone leaves/dirt in the flood fill
            // must not trigger a multi-block fall.
            int fallableBlocks = 0;
            foreach (BlockPos p in logPositions)
            {
                Block b = world.BlockAccessor.GetBlock(p);
                if (b == null || b.Id == 0 || b.BlockMaterial != EnumBlockMaterial.Wood) continue;
                bool isLogLike = b.Code?.Path?.IndexOf("log", StringComparison.OrdinalIgnoreCase) >= 0;
                string gc = b.Attributes?["treeFellingGroupCode"].AsString(null);
                int gi = b.Attributes?["treeFellingGroupSpreadIndex"].AsInt(0) ?? 0;
                if (isLogLike || (!string.IsNullOrEmpty(gc) && gi >= 2))
                {
                    fallableBlocks++;
                    if (fallableBlocks > 1) break;
                }
            }
            // Returning true without a context lets a bush or a single block break normally.
            if (fallableBlocks <= 1) return true;

            // Build context shared with postfix.
            var ctx = new FellContext();
            // Blocks at or above the broken block's Y fall.
            ctx.CutY = blockSel.Position.Y;

            // Fall direction: follow player view direction (what the user sees).
            // byEntity.SidedPos.Yaw on the server reflects the client's reported look yaw.
            float dirX = 1f, dirZ = 0f;
            var viewEnt = byEntity as EntityAgent;
            // The look yaw takes priority over the hit face whenever the breaker is an agent.
            if (viewEnt != null)
            {
                double yaw = viewEnt.SidedPos.Yaw;
                dirX = (float)Math.Sin(yaw);
                dirZ = (float)Math.Cos(yaw);
            }
            else if (blockSel.Face != null)
            {
                // Fallback for non-agent attacker: fall along the hit face normal.
                Vec3i n = blockSel.Face.Normali;
                dirX = n.X;
                dirZ = n.Z;
            }

            // Direction-mode override (backwards / random).
            switch (FallingEntityPatch.DirectionMode)
            {
                case FallingEntityPatch.FallDirectionMode.Backwards:
                    dirX = -dirX; dirZ = -dirZ;
                    break;
                case FallingEntityPatch.FallDirectionMode.Random:
                    if (world.Rand.NextDouble() < 0.5) { dirX = -dirX; dirZ = -dirZ; }
                    break;
            }

            // Normalize; guard against a zero-length vector.
            double len = Math.Sqrt(dirX * dirX + dirZ * dirZ);
            if (len > 1e-6) { dirX /= (float)len; dirZ /= (float)len; }
            ctx.DirX = dirX;
            ctx.DirZ = dirZ;

            // Select blocks with Y >= CutY, snapshot, suppress later, and record extent for rank tilt.
            ctx.MinY = int.MaxValue;
            ctx.MaxY = int.MinValue;
            // The extent is taken over all flood-fill positions before the cut filter, so a tall
            // stump below the cut lowers MinY and slows the lower falling blocks.
            foreach (BlockPos p in logPositions)
            {
                if (p.Y < ctx.MinY) ctx.MinY = p.Y;
                if (p.Y > ctx.MaxY) ctx.MaxY = p.Y;
            }
            ctx.SpanY = Math.Max(1, ctx.MaxY - ctx.MinY);

            foreach (BlockPos p in logPositions)
            {
                // Only wood and leaves at or above the cut are snapshotted; other materials found
                // by the flood fill stay put.
                if (p.Y < ctx.CutY) continue;
                Block b = world.BlockAccessor.GetBlock(p);
                if (b == null || b.Id == 0) continue;
                bool isWood = b.BlockMaterial == EnumBlockMaterial.Wood;
                bool isLeaves = b.BlockMaterial == EnumBlockMaterial.Leaves;
                if (!isWood && !isLeaves) continue;

                ctx.Snaps.Add(new Snapshot
                {
                    Pos = p.Copy(),
                    Block = b,
                    BE = isWood ? world.BlockAccessor.GetBlockEntity(p) : null,
                    IsLeaves = isLeaves,
                });
                // A separate copy is stored, so later changes to the snapshot's Pos do not alter
                // the suppression key.
                ctx.Suppress.Add(p.Copy());
            }

            if (ctx.Snaps.Count == 0) return true;

            // The prefix returns true so the original break still runs, and with the context set,
            // its drops are cancelled and its durability calls are gated.
            Active[byPlayer.PlayerUID] = ctx;
            return true;
        }

        private static void OnBlockBrokenWith_Postfix(ItemAxe __instance, IWorldAccessor world,
            Entity byEntity, ItemSlot itemslot, BlockSelection blockSel, float dropQuantityMultiplier, ref bool __result)
        {
            // Only the server spawns falling entities; clients receive them as ordinary entities.
            if (world.Side == EnumAppSide.Client || blockSel == null) return;

            IPlayer byPlayer = (byEntity is EntityPlayer plr) ? world.PlayerByUid(plr.PlayerUID) : null;
            if (byPlayer == null) return;

            FellContext ctx;
            if (!Active.TryGetValue(byPlayer.PlayerUID, out ctx)) return;

            try
            {
                // Each falling entity gets the shared direction and cut Y, but its horizontal
                // speed depends on its height in the tree.
                foreach (Snapshot s in ctx.Snaps)
                {
                    // A previously-spawned falling entity at same pos means chain repeat — don't respawn.
                    Entity existing = world.GetNearestEntity(s.Pos.ToVec3d().Add(0.5, 0.5, 0.5), 1.0f, 1.5f,
                        (e) => {
                            EntityBlockFalling f = e as EntityBlockFalling;
                            return f != null && f.initialPos.Equals(s.Pos);
                        });
                    if (existing != null) continue;

                    // The spawned falling entity carries the original block+BE.
                    var falling = new EntityBlockFalling(
                        s.Block, s.BE, s.Pos, null,
                        FallingEntityPatch.ImpactDamageMul,
                        true,  // dropOnImpact
                        0f
                    );
                    falling.WatchedAttributes.SetBool("fallingtree:dropOnImpact", true);
                    falling.WatchedAttributes.SetBool("fallingtree:sideways", true);
                    falling.WatchedAttributes.SetFloat("fallingtree:dirX", ctx.DirX);
                    falling.WatchedAttributes.SetFloat("fallingtree:dirZ", ctx.DirZ);
                    falling.WatchedAttributes.SetInt("fallingtree:cutY", ctx.CutY);
                    // Clamping keeps rankT within 0 to 1 even if a position lies outside MinY to
                    // MaxY.
                    float rankT = GameMath.Clamp((float)(s.Pos.Y - ctx.MinY) / ctx.SpanY, 0f, 1f);
                    float rankHSpeed = MinTargetHSpeed + (TargetHSpeed - MinTargetHSpeed) * rankT;
                    falling.WatchedAttributes.SetFloat("fallingtree:hspeed", rankHSpeed);

                    if (s.IsLeaves)
                        falling.WatchedAttributes.SetBool("fallingtree:isLeaves", true);

                    // The check is case-sensitive and requires the code path to begin with the
                    // "fruittree-" prefix.
                    if (s.Block.Code?.Path?.StartsWith("fruittree-") == true)
                    {
                        string fruitPart = null;
                        s.Block.Variant?.TryGetValue("type", out fruitPart);
                        if (string.IsNullOrEmpty(fruitPart))
                        {
                            string p = s.Block.Code.Path;
                            int idx = p.LastIndexOf('-');
                            if (idx >= 0) fruitPart = p.Substring(idx + 1);
                        }
                        if (!string.IsNullOrEmpty(fruitPart))
                            falling.WatchedAttributes.SetString("fruittree:part", fruitPart);

                        // Species is added only when the captured block entity is a fruit tree
                        // part with a non-empty TreeType.
                        var partBe = s.BE as BlockEntityFruitTreePart;
                        if (partBe != null && !string.IsNullOrEmpty(partBe.TreeType))
                            falling.WatchedAttributes.SetString("fruittree:species", partBe.TreeType);
                    }

                    world.SpawnEntity(falling);
                }
            }
            finally
            {
                // The context's lifetime is one OnBlockBrokenWith call; later breaks by this
                // player start fresh.
                Active.Remove(byPlayer.PlayerUID);
            }
        }

        // ---- GetDrops suppression ----

        private static bool Block_GetDrops_Prefix(Block __instance, IWorldAccessor world,
            BlockPos pos, IPlayer byPlayer, ref float dropChanceMultiplier,
            ref EnumHandling handling, ref ItemStack[] __result)
        {
            // Only drops at positions in the breaking player's Suppress set are cancelled; drops
            // for any other block or player are unaffected.
            if (world.Side == EnumAppSide.Client || byPlayer == null) return true;

            FellContext ctx;
            if (Active.TryGetValue(byPlayer.PlayerUID, out ctx) && ctx.Suppress.Contains(pos))
            {
                // PreventDefault and an empty result both signal that this block yields no items
                // while it is turned into a falling entity.
                handling = EnumHandling.PreventDefault;
                __result = Array.Empty<ItemStack>();
                return false; // skip original GetDrops
            }

            return true;
        }

        // 4-arg GetDrops overload (no handling ref) — return empty array to suppress drops for suppressed positions.
        private static bool Block_GetDrops4_Prefix(Block __instance, IWorldAccessor world,
            BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier, ref ItemStack[] __result)
        {
            // Same rule as the 5-argument prefix, but this overload has no handling flag to set.
            if (world.Side == EnumAppSide.Client || byPlayer == null) return true;

            FellContext ctx;
            if (Active.TryGetValue(byPlayer.PlayerUID, out ctx) && ctx.Suppress.Contains(pos))
            {
                // An empty array instead of null gives callers a result they can safely iterate.
                __result = Array.Empty<ItemStack>();
                return false;
            }

            return true;
        }
    }
}
