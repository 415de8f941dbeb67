/*
 * Harmony patches to the game's falling-block entity that turn tree felling into a physical topple
 * and decide what each piece becomes when it lands. Apply hooks a prefix onto OnFallToGround and a
 * postfix onto OnGameTick, and both act only on the server and only on entities whose watched
 * attributes carry the fallingtree flags. Each tick the postfix steers sideways-flagged pieces
 * along a gust direction with eased, capped horizontal speed and a slow downward ramp. It also
 * clears fragile blocks along the path of logs and, with domino mode on, lets a log knock over the
 * tree it hits using the axe-style search in FindTreeLikeAxe. On landing the prefix places bamboo,
 * logs or leaves as blocks, turns fruit-tree branches into cuttings, or spills normal drops, and
 * in each of these cases deals crushing damage. The static properties hold global settings shared
 * by every entity: placement, leaf placement, domino, damage multiplier and direction mode.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Config;
using Vintagestory.GameContent;
using Vintagestory.ServerMods;
using Vintagestory.API.Client;

namespace FallingTree
{
    /// <summary>
    /// Static holder: all per-entity state lives in each entity's WatchedAttributes under
    /// fallingtree: keys, so the class itself keeps only tuning constants and global settings.
    /// </summary>
    internal static class FallingEntityPatch
    {
        // horizontal/vertical tuning
        private const float DefaultHSpeed = 0.40f; // vertical pillar horizontal speed
        /// <summary>
        /// Upper bound applied to every stored hspeed before species multipliers; the leaf
        /// multipliers below can lift the effective value to 0.4 × 1.2 = 0.48.
        /// </summary>
        private const float HSpeedClampMax = 0.4f; // unified cap for horizontal slide
        /// <summary>
        /// Rate of the exponential ease toward the target horizontal velocity; with dt = 0.05 s the
        /// per-tick blend is 1 − e^(−0.025), about 0.025.
        /// </summary>
        private const float HorizontalEaseK = 0.5f;     // decay per second (horizontal)
        private const float HorizontalLerp = 0.10f;     // per-tick lerp factor
        /// <summary>
        /// Terminal downward speed reached once the down ramp completes; earlier ticks allow only a
        /// fraction of it.
        /// </summary>
        private const float MaxDownSpeed = 0.30f;       // max downward speed while falling
        private const float GravityEaseK = 0.10f;       // down ramp speed (smaller = slower down ramp)
#pragma warning disable CS0169, CS0414
        private const float DownRampTauSeconds = 1.0f;  // how long to ramp downward speed
#pragma warning restore CS0169, CS0414
        /// <summary>
        /// Exponent on the down ramp (1 − e^(−t))^11: after 1 s only about 0.6% of MaxDownSpeed is
        /// allowed (about 0.002), after 3 s about 57% (about 0.17), so pieces hang before they
        /// drop.
        /// </summary>
        private const float DownRampShape = 11f;        // shape exponent for nonlinear ramp

        // ---- Side force timing/shape (tune here) ----
        private const float SideRampTauSeconds = 3f;   // lower = slower initial acceleration
        /// <summary>
        /// Exponent on the side ramp (1 − e^(−t/3))^1.25; at t = 3 s the cap is about 56% of
        /// hspeed.
        /// </summary>
        private const float SideRampShape = 1.25f;      // >1.0 starts flatter for side gust
        /// <summary>
        /// Once sideElapsed reaches this many seconds the fade phase starts.
        /// </summary>
        private const float SideForceDurationSeconds = 4f; // apply force for 4s, then stop
        /// <summary>
        /// Length of the fade: velocity decays as e^(−3·t/4) from the value captured at fade start
        /// and is zeroed once this time has passed.
        /// </summary>
        private const float SideForceFadeSeconds = 4f; // fade gust to 0 in 4s (after force ends)
        // -----------------------------------------------------------------------------

        private const float LeavesHSpeedMul = 1.20f; // bump flatter leaves
        private const float BranchyHSpeedMul = 1.20f;   // keep branchy leaves fast
        /// <summary>
        /// Floor for the per-block speed given to domino-felled blocks, so the lowest blocks of a
        /// hit tree still slide.
        /// </summary>
        private const float DominoMinHSpeed = 0.15f;

        /// <summary>
        /// Harmony prefix on OnFallToGround: returning true lets the game's own landing logic run,
        /// while returning false means this method has already placed, dropped or removed the
        /// entity. Handling is tried in order: bamboo, gusted logs, leaves, fruit-tree branches,
        /// then a fallback that spills the block's drops. Every handled path deals impact damage
        /// and calls Die.
        /// </summary>
        static bool OnFallToGround_Prefix(EntityBlockFalling __instance, double motionY)
        {
            // Only server-side, dropOnImpact-flagged wood or leaves are handled here; anything
            // else gets the vanilla landing.
            if (__instance.Api.World.Side != EnumAppSide.Server) return true;
            if (!__instance.WatchedAttributes.GetBool("fallingtree:dropOnImpact", false)) return true;

            EnumBlockMaterial mat = __instance.Block.BlockMaterial;
            if (mat != EnumBlockMaterial.Wood && mat != EnumBlockMaterial.Leaves) return true;
            // forcePlace lets a single entity place its block even when the global PlaceOnImpact
            // setting is off.
            bool forcePlace = __instance.WatchedAttributes.GetBool("fallingtree:forcePlace", false);

            // AsBlockPos floors the position, so finalPos is the cell the entity is inside.
            BlockPos finalPos = __instance.ServerPos.AsBlockPos;
            BlockPos below = finalPos.DownCopy();
            Block belowBlock = __instance.World.BlockAccessor.GetBlock(below);
            // Without a solid upward face beneath, the piece is not treated as landed here and the
            // game's own handling takes over.
            if (belowBlock == null || belowBlock.Id == 0 || !belowBlock.SideSolid[BlockFacing.UP.Index])
            {
                return true;
            }

            // If airborne (not yet on ground), and it's leaves with branchy variant and flag treeBranchyPlaceOnImpact is false, continue falling
            {
                // Fraction of a block the entity sits above the floor of its cell; for example Y =
                // 64.5 gives 0.5, so it is still clearly above the supporting surface.
                double landedYDrop = __instance.ServerPos.Y - finalPos.Y;
                // While still that high, logs and placeable leaves go back to vanilla handling;
                // branchy or non-placeable leaves continue below and are resolved here.
                if (landedYDrop > 0.2)
                {
                    if (mat != EnumBlockMaterial.Leaves)
                    {
                        // logs still finalize on ground as before (not in this block)
                        return true;
                    }
                    else
                    {
                        bool leavesBranchy = (__instance.Block is BlockFruitTreeBranch) || (__instance.Block?.Code?.Path?.StartsWith("fruittree-") == true);
                        // Fruit-tree pieces never qualify for leaf placement, regardless of
                        // forcePlace.
                        bool canPlace = !leavesBranchy && (forcePlace || (PlaceOnImpact && PlaceLeavesOnImpact));
                        if (canPlace)
                        {
                            return true;
                        }
                    }
                }
            }

            // Logs that land on leaves take the slide path instead of being placed on top of the
            // canopy.
            bool landedOnLeaves = belowBlock.BlockMaterial == EnumBlockMaterial.Leaves;
            var entityAttrs = __instance.WatchedAttributes;

            // Bamboo revert-to-placed when allowed
            if (__instance.Block is BlockBamboo || (__instance.Block?.Code?.Path?.StartsWith("bamboo-") == true))
            {
                // Bamboo becomes its placed variant built from the color and part variants, so
                // color c and part p give bamboo-placed-c-p; without either variant, or if that
                // block is not found, bamboo falls through to the later steps.
                string bambooColor = null;
                string bambooPart = null;
                if (__instance.Block?.Variant != null)
                {
                    __instance.Block.Variant.TryGetValue("color", out bambooColor);
                    __instance.Block.Variant.TryGetValue("part", out bambooPart);
                }
                if (!string.IsNullOrEmpty(bambooColor) && !string.IsNullOrEmpty(bambooPart))
                {
                    var placedCode = new AssetLocation("bamboo-placed-" + bambooColor + "-" + bambooPart);
                    Block placedBlock = __instance.Api.World.GetBlock(placedCode);
                    if (placedBlock != null && placedBlock.Id != 0)
                    {
                        Block targetAt = __instance.World.BlockAccessor.GetBlock(finalPos);
                        // The cell must be empty or at least as replaceable as the placed bamboo,
                        // so sturdier blocks are not overwritten.
                        bool canSet = (targetAt == null || targetAt.Id == 0 || targetAt.Replaceable >= placedBlock.Replaceable);
                        if (canSet)
                        {
                            __instance.World.BlockAccessor.SetBlock(placedBlock.Id, finalPos);
                            ApplyImpactDamage(__instance, finalPos, motionY);
                            __instance.Die();
                            return false;
                        }
                    }
                }
            }

            // Recognised by class or by a fruittree- code prefix; such pieces are never placed as
            // leaves and may become cuttings in step 3.
            bool isFruitTreeBranch = (__instance.Block is BlockFruitTreeBranch)
                || (__instance.Block?.Code?.Path?.StartsWith("fruittree-") == true);
            // Logs need forcePlace or global placement; leaves additionally need the
            // leaf-placement setting.
            bool logsCanPlace = forcePlace || PlaceOnImpact;
            bool leavesCanPlace = !isFruitTreeBranch && (forcePlace || (PlaceOnImpact && PlaceLeavesOnImpact));

            // 1) Logs with gust: slide a log block one step horizontally and rest it on top of the first available stump.
            if (mat == EnumBlockMaterial.Wood && logsCanPlace)
            {
                string wood = null;
                if (__instance.Block?.Variant != null)
                {
                    __instance.Block.Variant.TryGetValue("wood", out wood);
                }
                if (!string.IsNullOrEmpty(wood))
                {
                    // The gust direction stored when the piece was spawned; if both components are
                    // below 0.001 there is no gust, placement is skipped and the log continues to
                    // the later steps.
                    float gustX = entityAttrs.GetFloat("fallingtree:dirX", 0f);
                    float gustZ = entityAttrs.GetFloat("fallingtree:dirZ", 0f);
                    if (Math.Abs(gustX) >= 0.001f || Math.Abs(gustZ) >= 0.001f)
                    {
                        // The placed log lies along the dominant gust axis: for example, gust
                        // (0.3, −0.8) has the larger Z component, so the ns variant is chosen.
                        string axisSuffix = Math.Abs(gustX) >= Math.Abs(gustZ) ? "we" : "ns";
                        // The placed code keeps the falling block's domain, defaulting to game.
                        string domain = __instance.Block?.Code?.Domain ?? "game";
                        var placedCode = new AssetLocation(domain, "log-placed-" + wood + "-" + axisSuffix);
                        Block placedBlock = __instance.Api.World.GetBlock(placedCode);
                        if (placedBlock != null && placedBlock.Id != 0)
                        {
                            Block targetAt = __instance.World.BlockAccessor.GetBlock(finalPos);
                            // The comparison is strict here, so an occupant exactly as replaceable
                            // as the log keeps the log out of the landing cell, unlike the >=
                            // checks elsewhere.
                            bool canSetAtOriginal = (targetAt == null || targetAt.Id == 0 || targetAt.Replaceable > placedBlock.Replaceable);

                            if (landedOnLeaves)
                            {
                                // Landing on leaves: reset the gust and slide to a neighbouring supported spot
                                entityAttrs.SetFloat("fallingtree:sideElapsed", 0f);
                                entityAttrs.SetBool("fallingtree:sideFadeInit", false);
                                entityAttrs.SetBool("fallingtree:sideDone", false);
                                // With the gust state reset above, the ramp and fade restart in
                                // OnGameTick_Postfix if the piece keeps falling; horizontal motion
                                // is also cut to a quarter.
                                __instance.ServerPos.Motion.X *= 0.25; __instance.ServerPos.Motion.Z *= 0.25;
                                // place next to the landing spot or reposition and keep falling
                                if (TrySlidePlaceOrReposition(__instance, placedBlock, finalPos, entityAttrs.GetFloat("fallingtree:dirX", 0f), entityAttrs.GetFloat("fallingtree:dirZ", 0f), motionY))
                                {
                                    // TrySlidePlaceOrReposition returns true both when it placed
                                    // the log and when it nudged the entity to keep falling; on
                                    // false the log continues to the later steps.
                                    return false;
                                }
                            }
                            else
                            {
                                // Landing on ground or stump
                                if (canSetAtOriginal)
                                {
                                    __instance.World.BlockAccessor.SetBlock(placedBlock.Id, finalPos);
                                    ApplyImpactDamage(__instance, finalPos, motionY);
                                    __instance.Die();
                                    return false;
                                }
                                else if (PlaceOnImpact)
                                {
                                    // landing spot taken: rest on the first free spot above that has a solid top below it
                                    IBlockAccessor ba = __instance.World.BlockAccessor;
                                    // The scan starts one cell above the landing spot, so the
                                    // first candidate rests on whatever occupies finalPos, and it
                                    // stops at the top of the map (MapSizeY − 1).
                                    BlockPos s = finalPos.UpCopy();
                                    int maxSy = ba.MapSizeY - 1;
                                    while (s.Y <= maxSy)
                                    {
                                        Block b = ba.GetBlock(s);
                                        // A cell counts as free when it is empty or at least as
                                        // replaceable as the log; occupied cells are stepped over.
                                        bool freeAir = (b == null || b.Id == 0 || b.Replaceable >= placedBlock.Replaceable);
                                        if (freeAir)
                                        {
                                            BlockPos belowS = s.DownCopy();
                                            Block belowB = ba.GetBlock(belowS);
                                            var belowUp = belowB?.SideSolid;
                                            // Needs a non-air block with a solid top directly
                                            // below the free cell; the log is set there, entities
                                            // in that cell are damaged and the entity is removed.
                                            if (belowB != null && belowB.Id != 0 && belowUp.HasValue && belowUp.Value[BlockFacing.UP.Index])
                                            {
                                                ba.SetBlock(placedBlock.Id, s);
                                                ApplyImpactDamage(__instance, s, motionY);
                                                __instance.Die();
                                                return false;
                                            }
                                        }
                                        s.Y++;
                                    }
                                }
                                // else fall through to normal drop behavior below
                            }
                        }
                    }
                }
            }

            // 2) Leaves: place the leaf block at the landing spot when allowed
            if (mat == EnumBlockMaterial.Leaves && leavesCanPlace)
            {
                // The falling block itself is set back, so leaves keep their exact variant.
                Block leavesBlock = __instance.Block;
                if (leavesBlock != null && leavesBlock.Id != 0)
                {
                    Block targetAt = __instance.World.BlockAccessor.GetBlock(finalPos);
                    bool canSet = (targetAt == null || targetAt.Id == 0 || targetAt.Replaceable >= leavesBlock.Replaceable);
                    if (canSet)
                    {
                        __instance.World.BlockAccessor.SetBlock(leavesBlock.Id, finalPos);
                        ApplyImpactDamage(__instance, finalPos, motionY);
                        __instance.Die();
                        return false;
                    }
                }
            }

            // 3) Fruit Tree Branch impact: drop "Fruit Tree Cutting" item at final position (branch ⇒ cutting)
            if (isFruitTreeBranch)
            {
                // Only pieces tagged as the branch part turn into a cutting; other fruit-tree
                // parts fall through to the fallback drops.
                string part = entityAttrs.GetString("fruittree:part", null);
                if (part == "branch")
                {
                    Block cutting = __instance.Api.World.GetBlock(new AssetLocation("fruittree-cutting"));
                    if (cutting != null && cutting.Id != 0)
                    {
                        ItemStack stack = new ItemStack(cutting, 1);
                        string species = entityAttrs.GetString("fruittree:species", null);
                        // The species, when recorded, is stored in the stack's type attribute so
                        // the cutting keeps its variety.
                        if (!string.IsNullOrEmpty(species)) stack.Attributes.SetString("type", species);

                        Vec3d popAt = finalPos.ToVec3d().Add(0.5, 0.5, 0.5);
                        __instance.World.SpawnItemEntity(stack, popAt, null);

                        ApplyImpactDamage(__instance, finalPos, motionY);
                        __instance.Die();
                        return false;
                    }
                }
            }

            // 4) Fallback: drop normal tree drops and consider it destroyed
            Vec3d pos = finalPos.ToVec3d().Add(0.5, 0.5, 0.5);
            // Drops are computed as if the block were broken at its original position
            // (initialPos), then spawned at the centre of the landing cell; a null drop array
            // spawns nothing, but damage and removal still happen.
            var drops = __instance.Block.GetDrops(__instance.World, __instance.initialPos, null);
            if (drops != null)
            {
                for (int i = 0; i < drops.Length; i++)
                    __instance.World.SpawnItemEntity(drops[i], pos, null);
            }
            ApplyImpactDamage(__instance, finalPos, motionY);
            __instance.Die();
            return false;
        }

        /// <summary>
        /// Harmony postfix on OnGameTick, running after the game's own tick, only for server
        /// entities flagged sideways. Until the entity's height starts dropping, it blends
        /// horizontal motion toward dirX/dirZ × hspeed, caps it by the side ramp, fades it out
        /// after SideForceDurationSeconds, may trigger the domino and limits downward speed. After
        /// that peak, horizontal motion is held at zero.
        /// </summary>
        static void OnGameTick_Postfix(EntityBlockFalling __instance, float dt)
        {
            if (__instance.Api.World.Side != EnumAppSide.Server) return;

            SyncedTreeAttribute wv = __instance.WatchedAttributes;
            bool isSideways = wv.GetBool("fallingtree:sideways", false);
            if (!isSideways) return;

            // logs shred fragile blocks along their travel path
            if (__instance.Block.BlockMaterial == EnumBlockMaterial.Wood && (__instance.Block?.Code?.Path?.IndexOf("log", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0)
            {
                // Only wood blocks whose code contains log shred the path; leaves and other pieces
                // pass through without clearing anything.
                ShredLeavesAndGlassAlongPath(__instance);
            }

            double curY = __instance.ServerPos.Y;

            // maxY records the highest Y seen and defaults to the current height on the first
            // tick.
            double peakY = wv.GetDouble("fallingtree:maxY", curY);
            if (curY > peakY) { peakY = curY; wv.SetDouble("fallingtree:maxY", peakY); }

            bool peaked = wv.GetBool("fallingtree:peak", false);
            // peak latches once Y falls more than 0.001 below that maximum and is never cleared
            // here, so the steering below runs only while the piece is rising or level.
            if (!peaked && curY < peakY - 0.001)
            {
                peaked = true;
                wv.SetBool("fallingtree:peak", true);
            }

            if (peaked)
            {
                __instance.ServerPos.Motion.X = 0;
                __instance.ServerPos.Motion.Z = 0;
            }
            else
            {
                // When the attributes are missing the defaults push along +X at 0.40; hspeed is
                // clamped into [0, 0.4] before the multipliers.
                float dirX = wv.GetFloat("fallingtree:dirX", 1f);
                float dirZ = wv.GetFloat("fallingtree:dirZ", 0f);
                float hspeed = GameMath.Clamp(wv.GetFloat("fallingtree:hspeed", DefaultHSpeed), 0f, HSpeedClampMax);

                // Species multipliers
                bool leavesBranchyVar =
                    (__instance.Block.BlockMaterial == EnumBlockMaterial.Leaves) &&
                    __instance.Block.Code?.Path?.Contains("leavesbranchy") == true;
                bool isLeaves = __instance.Block.BlockMaterial == EnumBlockMaterial.Leaves;

                // Both leaf multipliers are 1.2, so a clamped 0.4 becomes 0.48 for leaves.
                if (leavesBranchyVar) hspeed *= BranchyHSpeedMul;
                else if (isLeaves) hspeed *= LeavesHSpeedMul;

                // Over logs or leaves, damp the horizontal drift
                var below = __instance.World.BlockAccessor.GetBlock(__instance.ServerPos.AsBlockPos.DownCopy());
                // Over logs or leaves the target speed is capped at 0.05 and current motion is
                // quartered, damping drift across the canopy.
                if (below != null && ((below.BlockMaterial == EnumBlockMaterial.Wood && IsLogBlock(below)) || below.BlockMaterial == EnumBlockMaterial.Leaves))
                {
                    hspeed = Math.Min(hspeed, 0.05f);
                    __instance.ServerPos.Motion.X *= 0.25;
                    __instance.ServerPos.Motion.Z *= 0.25;
                }

                float targetX = dirX * hspeed;
                float targetZ = dirZ * hspeed;

                float curX = (float)__instance.ServerPos.Motion.X;
                float curZ = (float)__instance.ServerPos.Motion.Z;

                // Exponential blend that stays consistent across tick lengths: alphaH = 1 −
                // e^(−0.5·dt), so dt = 0.05 moves about 2.5% of the way from current to target
                // velocity.
                float alphaH = 1f - (float)Math.Exp(-HorizontalEaseK * dt);
                float nextX = curX + (targetX - curX) * alphaH;
                float nextZ = curZ + (targetZ - curZ) * alphaH;

                __instance.ServerPos.Motion.X = nextX;
                __instance.ServerPos.Motion.Z = nextZ;

                // Sideways ramp
                float sideElapsed = wv.GetFloat("fallingtree:sideElapsed", 0f);
                // sideElapsed persists across ticks and is reset when a log lands on leaves.
                sideElapsed += dt;
                wv.SetFloat("fallingtree:sideElapsed", sideElapsed);

                // sidePeak is 1/3 with the current tau; the 3.0 branch applies only if tau is set
                // to zero or less.
                float sidePeak = (SideRampTauSeconds > 0f) ? (1f / SideRampTauSeconds) : 3.0f;
                float tsSide = 1f - (float)Math.Exp(-sidePeak * sideElapsed);
                tsSide = (float)Math.Pow(tsSide, SideRampShape);

                // The ramp caps the magnitude but keeps the direction: hspeed 0.4 at sideElapsed 3
                // s gives a cap of about 0.4 × 0.56 ≈ 0.23, and a faster vector is scaled down to
                // that length.
                float cappedHSpeed = hspeed * tsSide;
                float curX2 = (float)__instance.ServerPos.Motion.X;
                float curZ2 = (float)__instance.ServerPos.Motion.Z;
                float hmag = GameMath.Sqrt(curX2 * curX2 + curZ2 * curZ2);
                // The 1e-6 guard avoids dividing by a near-zero magnitude.
                if (hmag > cappedHSpeed && hmag > 1e-6f)
                {
                    float scaleH = cappedHSpeed / hmag;
                    __instance.ServerPos.Motion.X = curX2 * scaleH;
                    __instance.ServerPos.Motion.Z = curZ2 * scaleH;
                }

                // sideDone latches once the fade ends, and from then on the else branch keeps
                // horizontal motion at zero.
                if (!wv.GetBool("fallingtree:sideDone", false))
                {
                    if (sideElapsed >= SideForceDurationSeconds)
                    {
                        float fadeElapsed = wv.GetFloat("fallingtree:sideFadeElapsed", 0f) + dt;
                        wv.SetFloat("fallingtree:sideFadeElapsed", fadeElapsed);

                        // The velocity on the first fade tick is captured once as fadeV0X/Z, so
                        // the fade decays from a fixed start instead of compounding each tick.
                        if (!wv.GetBool("fallingtree:sideFadeInit", false))
                        {
                            wv.SetBool("fallingtree:sideFadeInit", true);
                            wv.SetFloat("fallingtree:fadeV0X", (float)__instance.ServerPos.Motion.X);
                            wv.SetFloat("fallingtree:fadeV0Z", (float)__instance.ServerPos.Motion.Z);
                        }

                        // After the full fade time the motion is zeroed and sideDone is set.
                        if (fadeElapsed >= SideForceFadeSeconds)
                        {
                            __instance.ServerPos.Motion.X = 0;
                            __instance.ServerPos.Motion.Z = 0;
                            wv.SetBool("fallingtree:sideDone", true);
                        }
                        else
                        {
                            float t = GameMath.Clamp(fadeElapsed / SideForceFadeSeconds, 0f, 1f);
                            // For example, 2 s into the fade t = 0.5 and scaleF = e^(−1.5) ≈ 0.22
                            // of the captured velocity.
                            float scaleF = (float)Math.Exp(-3f * t);
                            float v0X = wv.GetFloat("fallingtree:fadeV0X", (float)__instance.ServerPos.Motion.X);
                            float v0Z = wv.GetFloat("fallingtree:fadeV0Z", (float)__instance.ServerPos.Motion.Z);
                            __instance.ServerPos.Motion.X = v0X * scaleF;
                            __instance.ServerPos.Motion.Z = v0Z * scaleF;

                            if (scaleF <= 0.001f)
                            {
                                __instance.ServerPos.Motion.X = 0;
                                __instance.ServerPos.Motion.Z = 0;
                                wv.SetBool("fallingtree:sideDone", true);
                            }
                        }
                    }
                }
                else
                {
                    __instance.ServerPos.Motion.X = 0;
                    __instance.ServerPos.Motion.Z = 0;
                }

                // Domino is checked on every tick before the peak; TryDomino does its own
                // throttling and limiting.
                if (DominoEnabled) TryDomino(__instance, dt);

                // fallElapsed drives the downward ramp and, unlike sideElapsed, is not reset when
                // a log lands on leaves.
                float fallElapsed = wv.GetFloat("fallingtree:fallElapsed", 0f) + dt;
                wv.SetFloat("fallingtree:fallElapsed", fallElapsed);

                float downPeak = 1f;
                float tsDown = 1f - (float)Math.Exp(-downPeak * fallElapsed);
                tsDown = (float)Math.Pow(tsDown, DownRampShape);

                float downMax = MaxDownSpeed * tsDown;

                // Motion.Y is negative when falling, so Max keeps it no lower than −downMax: after
                // 3 s downMax ≈ 0.17 and a speed of −0.3 becomes −0.17. Upward motion is left
                // unchanged.
                __instance.ServerPos.Motion.Y = Math.Max((float)__instance.ServerPos.Motion.Y, -downMax);
            }
        }

        /// <summary>
        /// Deals crushing damage to the non-falling-block entities that GetEntitiesInsideCuboid
        /// finds in the unit cuboid at finalPos. Damage is 18 × |motionY| × the falling entity's
        /// own impact multiplier read through Ref_ImpactMul, so motionY −0.5 with multiplier 4
        /// gives 36; a multiplier of zero or less disables damage.
        /// </summary>
        private static void ApplyImpactDamage(EntityBlockFalling __instance, BlockPos finalPos, double motionY)
        {
            if (__instance.Api.World.Side != EnumAppSide.Server) return;

            float impactMul = Ref_ImpactMul(__instance);
            if (impactMul <= 0f) return;

            Entity[] entities = __instance.World.GetEntitiesInsideCuboid(
                finalPos, finalPos.AddCopy(1, 1, 1),
                (Entity e) => !(e is EntityBlockFalling));

            // The break sound plays at most once, on the first entity that actually took damage.
            bool foundTarget = false;

            foreach (Entity e in entities)
            {
                if (e.ReceiveDamage(
                    new DamageSource()
                    {
                        Source = EnumDamageSource.Block,
                        Type = EnumDamageType.Crushing,
                        SourceBlock = __instance.Block,
                        SourcePos = finalPos.ToVec3d()
                    },
                    18f * (float)Math.Abs(motionY) * impactMul))
                {
                    if (foundTarget) continue;

                    foundTarget = true;
                    __instance.Api.World.PlaySoundAt(__instance.Block.Sounds.Break, e, null);
                }
            }
        }

        // Shred leaves, plants, glass, ice and snow along the full swept path (last->current)
        private static void ShredLeavesAndGlassAlongPath(EntityBlockFalling e)
        {
            SyncedTreeAttribute wv = e.WatchedAttributes;

            // lastX/Y/Z hold the position from the previous call; on the first call they default
            // to the current position, so nothing is swept until the piece has moved.
            double lastX = wv.GetDouble("fallingtree:lastX", e.ServerPos.X);
            double lastY = wv.GetDouble("fallingtree:lastY", e.ServerPos.Y);
            double lastZ = wv.GetDouble("fallingtree:lastZ", e.ServerPos.Z);

            double curX = e.ServerPos.X;
            double curY = e.ServerPos.Y;
            double curZ = e.ServerPos.Z;

            double dx = curX - lastX;
            double dy = curY - lastY;
            double dz = curZ - lastZ;

            double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // If the piece has barely moved, only the stored position is refreshed.
            if (dist < 1e-6)
            {
                wv.SetDouble("fallingtree:lastX", curX);
                wv.SetDouble("fallingtree:lastY", curY);
                wv.SetDouble("fallingtree:lastZ", curZ);
                return;
            }

            const double stepLen = 0.25; // sample spacing along the path
            // Samples are spaced a quarter block apart: a 1.0-block move gives 4 steps and 5
            // samples, both endpoints included.
            int stepsSide = Math.Max(1, (int)Math.Ceiling(dist / stepLen));

            IBlockAccessor ba = e.World.BlockAccessor;

            for (int s = 0; s <= stepsSide; s++)
            {
                double tSide = (double)s / stepsSide;
                double sx = lastX + dx * tSide;
                double sy = lastY + dy * tSide;
                double sz = lastZ + dz * tSide;

                // Each sample clears a 3 × 2 × 3 box: one column on each side horizontally, and
                // the sample's cell plus the one above vertically.
                int minX = (int)Math.Floor(sx) - 1, maxX = minX + 2;
                int minY = (int)Math.Floor(sy) - 0, maxY = minY + 1;
                int minZ = (int)Math.Floor(sz) - 1, maxZ = minZ + 2;

                for (int bx = minX; bx <= maxX; bx++)
                    for (int by = minY; by <= maxY; by++)
                        for (int bz = minZ; bz <= maxZ; bz++)
                        {
                            BlockPos p = new BlockPos(bx, by, bz);
                            Block b = ba.GetBlock(p);
                            if (b == null || b.Id == 0) continue;

                            EnumBlockMaterial m = b.BlockMaterial;
                            bool isLeaves = m == EnumBlockMaterial.Leaves;
                            bool isPlant = m == EnumBlockMaterial.Plant;
                            bool isGlass = m == EnumBlockMaterial.Glass;
                            bool isIceOrSnow = m == EnumBlockMaterial.Ice || m == EnumBlockMaterial.Snow;

                            if (isLeaves || isPlant || isGlass || isIceOrSnow)
                            {
                                // Matching blocks are removed outright, with no drops spawned
                                // here.
                                ba.SetBlock(0, p);
                            }
                        }
            }

            // Stored so that the next tick sweeps from here.
            wv.SetDouble("fallingtree:lastX", curX);
            wv.SetDouble("fallingtree:lastY", curY);
            wv.SetDouble("fallingtree:lastZ", curZ);
        }

        /// <summary>
        /// Tries to set the log block in a cell next to finalPos that sits on a solid, non-leaf top
        /// and is empty or holds something more replaceable than the log. Returns true after
        /// placing, or after nudging the entity sideways to keep falling when PlaceOnImpact is on.
        /// Returns false only when nothing was placed and placement is off.
        /// </summary>
        private static bool TrySlidePlaceOrReposition(EntityBlockFalling e, Block target, BlockPos finalPos, float dirX, float dirZ, double motionY)
        {
            IBlockAccessor ba = e.World.BlockAccessor;

            // direction preference: follow gust dir if set; else heuristic
            int signX = 0, signZ = 0;
            // Only the dominant gust axis gets a sign, with a zero component counted as positive;
            // the other axis stays 0.
            if (Math.Abs(dirX) >= Math.Abs(dirZ)) signX = Math.Sign(dirX == 0 ? 1f : dirX);
            else signZ = Math.Sign(dirZ == 0 ? 1f : dirZ);

            // neighbors order: forward, side, backward, other side, then diagonals
            (int dx, int dz)[] neigh =
            {
                ( signX,  0), ( 0,  signZ), (-signX,  0), (0, -signZ),
                ( signX,  signZ), ( signX, -signZ), (-signX,  signZ), (-signX, -signZ)
            };

            foreach (var (nx, nz) in neigh)
            {
                BlockPos cand = finalPos.AddCopy(nx, 0, nz);
                BlockPos belowC = cand.DownCopy();
                Block belowCBlk = ba.GetBlock(belowC);
                var belowUp = belowCBlk?.SideSolid;
                // Support needs a non-air block whose up face is solid.
                if (belowCBlk == null || belowCBlk.Id == 0 || belowUp == null || belowUp?[BlockFacing.UP.Index] != true)
                {
                    // no support below candidate
                    continue;
                }
                if (belowCBlk.BlockMaterial == EnumBlockMaterial.Leaves)
                {
                    // avoid sliding onto another leaf below
                    continue;
                }
                Block candBlk = ba.GetBlock(cand);
                // The cell is taken when it holds a block whose Replaceable value is not above the
                // log's.
                if (candBlk != null && candBlk.Id != 0 && candBlk.Replaceable <= target.Replaceable)
                {
                    // candidate cell taken by a block no more replaceable than ours
                    continue;
                }

                // The first acceptable candidate in list order wins, and damage is dealt at that
                // cell.
                ba.SetBlock(target.Id, cand);
                ApplyImpactDamage(e, cand, motionY);
                e.Die();
                return true;
            }

            // no valid neighbor: reposition to be airborne and roughly where we were, continue falling
            if (PlaceOnImpact)
            {
                // An axis without a sign takes the sign of its gust component, with non-negative
                // counting as +1, so both X and Z are nudged.
                int orientX = signX != 0 ? signX : (dirX >= 0 ? 1 : -1);
                int orientZ = signZ != 0 ? signZ : (dirZ >= 0 ? 1 : -1);
                // The entity moves 0.21 blocks diagonally, with a small push and at least 0.08
                // downward speed, so it leaves the leaf top and lands again.
                e.ServerPos.X += 0.21 * orientX;
                e.ServerPos.Z += 0.21 * orientZ;
                e.ServerPos.Motion.X = 0.05f * orientX;
                e.ServerPos.Motion.Z = 0.05f * orientZ;
                e.ServerPos.Motion.Y = Math.Min(e.ServerPos.Motion.Y, -0.08f);

                SyncedTreeAttribute wvp = e.WatchedAttributes;
                // Resetting the sweep start keeps the shredder from clearing the cells skipped by
                // this jump.
                wvp.SetDouble("fallingtree:lastX", e.ServerPos.X);
                wvp.SetDouble("fallingtree:lastY", e.ServerPos.Y);
                wvp.SetDouble("fallingtree:lastZ", e.ServerPos.Z);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lets a sideways-falling log knock over what it touches, at most once per entity through
        /// dominoOnce. It probes around the entity every 0.02 s. A hit log fells the whole tree
        /// found by FindTreeLikeAxe as new sideways falling entities, while a hit on a
        /// SingleBlockDominoMats block topples just that block.
        /// </summary>
        private static void TryDomino(EntityBlockFalling e, float dt)
        {
            if (!DominoEnabled) return;

            // Only trigger Domino for cut logs
            if (e.Block.BlockMaterial != EnumBlockMaterial.Wood) return;
            if (e.Block?.Code?.Path?.IndexOf("log", StringComparison.OrdinalIgnoreCase) < 0) return;

            SyncedTreeAttribute wv = e.WatchedAttributes;
            if (wv.GetBool("fallingtree:dominoOnce", false)) return;

            // cutY, when set, is the height of the original cut: domino-felled blocks below it
            // stay put, and the value is handed on to each new piece.
            int cutY = wv.GetInt("fallingtree:cutY", int.MinValue);

            float accum = wv.GetFloat("fallingtree:dominoAccum", 0f) + dt;
            // Time accumulates until it reaches 0.02 s; then the probe runs and the accumulator
            // resets.
            if (accum < 0.02f)
            {
                wv.SetFloat("fallingtree:dominoAccum", accum);
                return;
            }
            wv.SetFloat("fallingtree:dominoAccum", 0f);

            IWorldAccessor world = e.Api.World;

            // Use attribute dir; fall back to current motion direction
            float dirX = wv.GetFloat("fallingtree:dirX", 0f);
            float dirZ = wv.GetFloat("fallingtree:dirZ", 0f);
            // Without a stored direction the current horizontal motion is used; in either case the
            // vector is normalized when not near zero, so (0.3, 0.4) becomes (0.6, 0.8).
            if (Math.Abs(dirX) < 0.0001f && Math.Abs(dirZ) < 0.0001f)
            {
                dirX = (float)e.ServerPos.Motion.X;
                dirZ = (float)e.ServerPos.Motion.Z;
            }
            float mag = GameMath.Sqrt(dirX * dirX + dirZ * dirZ);
            if (mag >= 0.0001f) { dirX /= mag; dirZ /= mag; }

            // Probe the current cell, then the cross neighbours, then the diagonals; each also one block up
            float px = (float)e.ServerPos.X;
            float py = (float)e.ServerPos.Y;
            float pz = (float)e.ServerPos.Z;

            (float xOff, float yOff, float zOff)[] probeSpec =
            {
                (0f, 0f, 0f),
                ( 0.60f, 0f, 0f), (-0.60f, 0f, 0f),
                ( 0f, 0f, 0.60f), (0f, 0f, -0.60f),
                ( 0.60f, 0f, 0.60f), ( 0.60f, 0f, -0.60f),
                (-0.60f, 0f, 0.60f), (-0.60f, 0f, -0.60f)
            };

            BlockPos hitPos = null;
            Block hitBlockMatch = null; // scan only matched block

            foreach ((float xOff, float yOff, float zOff) in probeSpec)
            {
                if (hitPos != null) break;

                // An offset of ±0.6 reaches into the neighbouring cell only when the entity is
                // within 0.4 of that side; the first non-air block at the offset, or one above it,
                // wins.
                int gx = (int)Math.Floor(px + xOff);
                int gy = (int)Math.Floor(py + yOff);
                int gz = (int)Math.Floor(pz + zOff);

                BlockPos candAtY = new BlockPos(gx, gy, gz);
                Block bAtY = world.BlockAccessor.GetBlock(candAtY);
                if (bAtY != null && bAtY.Id != 0 && bAtY.BlockMaterial != EnumBlockMaterial.Air)
                {
                    hitPos = candAtY;
                    hitBlockMatch = bAtY;
                    break;
                }

                // Also try one block up (handles cut root embedded in ground)
                BlockPos candUp = new BlockPos(gx, gy + 1, gz);
                Block bUp = world.BlockAccessor.GetBlock(candUp);
                if (bUp != null && bUp.Id != 0 && bUp.BlockMaterial != EnumBlockMaterial.Air)
                {
                    hitPos = candUp;
                    hitBlockMatch = bUp;
                    break;
                }
            }

            // If nothing was hit, dominoOnce stays unset and later ticks keep probing.
            if (hitPos == null || hitBlockMatch == null) return;

            if (hitBlockMatch.BlockMaterial == EnumBlockMaterial.Wood && IsLogBlock(hitBlockMatch))
            {
                int resistance;
                int woodTier;
                Stack<BlockPos> tree = FindTreeLikeAxe(world, hitPos, out resistance, out woodTier);
                // An empty result means the hit log cannot be felled (no group code, spread index
                // below 2, or chopping refused), so nothing is felled and the probe repeats later.
                if (tree.Count == 0)
                {
                    return;
                }
                // Large trees play the felling sound with the final argument scaled by size: 50
                // blocks gives 0.5, clamped to the range 0.25 to 1.
                if (tree.Count > 35)
                {
                    e.Api.World.PlaySoundAt(new AssetLocation("sounds/effect/treefell"), hitPos, -0.25, null, false, 32,
                    GameMath.Clamp((tree.Count) / 100f, 0.25f, 1.0f));
                }

                int minY = int.MaxValue, maxY = int.MinValue;
                foreach (var t in tree)
                {
                    if (t.Y < minY) minY = t.Y;
                    if (t.Y > maxY) maxY = t.Y;
                }
                // range is at least 1, so a single-layer tree does not divide by zero.
                int range = Math.Max(1, maxY - minY);

                foreach (var pos in tree)
                {
                    if (cutY != int.MinValue && pos.Y < cutY) continue;

                    Block b = world.BlockAccessor.GetBlock(pos);
                    bool isLeaf = b.BlockMaterial == EnumBlockMaterial.Leaves;

                    // If a falling entity spawned from this position is found nearby, the block is
                    // not spawned a second time.
                    Entity existing = world.GetNearestEntity(pos.ToVec3d().Add(0.5, 0.5, 0.5), 1f, 1.5f,
                        (Entity ent) => ent is EntityBlockFalling be && be.initialPos.Equals(pos));
                    if (existing != null) continue;

                    // Glass, ceramic, cloth and brick pieces are spawned with a zero damage value;
                    // everything else uses the global ImpactDamageMul.
                    float dmg = (b.BlockMaterial == EnumBlockMaterial.Glass || b.BlockMaterial == EnumBlockMaterial.Ceramic
                                 || b.BlockMaterial == EnumBlockMaterial.Cloth || b.BlockMaterial == EnumBlockMaterial.Brick)
                                ? 0f : ImpactDamageMul;

                    // The cell is cleared before the entity is created, so the world no longer
                    // holds the block.
                    world.BlockAccessor.SetBlock(0, pos);
                    var ef = new EntityBlockFalling(b, world.BlockAccessor.GetBlockEntity(pos), pos, null, dmg, true, 0f);

                    SyncedTreeAttribute efAttrs = ef.WatchedAttributes;
                    // Tags the new piece so OnGameTick_Postfix steers it along this log's
                    // direction and OnFallToGround_Prefix handles its landing.
                    efAttrs.SetBool("fallingtree:dropOnImpact", true);
                    efAttrs.SetBool("fallingtree:sideways", true);
                    efAttrs.SetFloat("fallingtree:dirX", dirX);
                    efAttrs.SetFloat("fallingtree:dirZ", dirZ);
                    if (cutY != int.MinValue) efAttrs.SetInt("fallingtree:cutY", cutY);

                    float frac = GameMath.Clamp((pos.Y - minY) / (float)range, 0f, 1f);
                    // Speed grows with height in the tree: with minY 60 and range 10, a block at Y
                    // 70 gets 0.40 and one at Y 62 gets max(0.15, 0.08) = 0.15.
                    float speedForBlock = Math.Max(DominoMinHSpeed, DefaultHSpeed * frac);
                    speedForBlock = GameMath.Clamp(speedForBlock, 0f, HSpeedClampMax);
                    efAttrs.SetFloat("fallingtree:hspeed", speedForBlock);
                    if (isLeaf) efAttrs.SetBool("fallingtree:isLeaves", true);

                    world.SpawnEntity(ef);
                }

                // Set only after a log felling that found tree blocks.
                wv.SetBool("fallingtree:dominoOnce", true);
            }
            else if (SingleBlockDominoMats.Contains(hitBlockMatch.BlockMaterial))
            {
                // A single block is toppled without dropOnImpact, so it gets the vanilla landing,
                // a zero damage value and hspeed min(0.30, 0.40) = 0.30. dominoOnce is not set
                // here, so later probes can topple more blocks.
                Entity existing = world.GetNearestEntity(hitPos.ToVec3d().Add(0.5, 0.5, 0.5), 1f, 1.5f,
                    (Entity ent) => ent is EntityBlockFalling be && be.initialPos.Equals(hitPos));
                if (existing == null)
                {
                    var ef = new EntityBlockFalling(hitBlockMatch, world.BlockAccessor.GetBlockEntity(hitPos), hitPos, null, 0f, true, 0f);
                    SyncedTreeAttribute efAttrs = ef.WatchedAttributes;
                    efAttrs.SetBool("fallingtree:sideways", true);
                    efAttrs.SetFloat("fallingtree:dirX", dirX);
                    efAttrs.SetFloat("fallingtree:dirZ", dirZ);
                    efAttrs.SetFloat("fallingtree:hspeed", Math.Min(MaxDownSpeed, DefaultHSpeed));
                    world.SpawnEntity(ef);
                }
            }
        }

        // --- Direction policy state ---
        internal enum FallDirectionMode { Forward, Backwards, Random }

        /// <summary>
        /// Global fall-direction setting, Forward by default.
        /// </summary>
        internal static FallDirectionMode DirectionMode {
            get; private set;
        } = FallDirectionMode.Forward;
        internal static void SetFallDirection(FallDirectionMode mode) => DirectionMode = mode;

        /// <summary>
        /// Parses without regard to case; null and any unrecognised text select Forward.
        /// </summary>
        internal static void SetFallDirectionFromString(string value)
        {
            switch ((value ?? "forward").ToLowerInvariant())
            {
                case "backwards": DirectionMode = FallDirectionMode.Backwards; break;
                case "random": DirectionMode = FallDirectionMode.Random; break;
                default: DirectionMode = FallDirectionMode.Forward; break;
            }
        }

        /// <summary>
        /// Inverse of SetFallDirectionFromString, so the returned text parses back to the same
        /// mode.
        /// </summary>
        internal static string GetFallDirectionAsString()
            => DirectionMode == FallDirectionMode.Backwards ? "backwards" : DirectionMode == FallDirectionMode.Random ? "random" : "forward";
        /// <summary>
        /// Global switch that lets logs, and leaves when PlaceLeavesOnImpact is also on, become
        /// placed blocks on landing; off by default.
        /// </summary>
        internal static bool PlaceOnImpact { get; private set; } = false;
        internal static void SetPlaceMode(bool enabled) => PlaceOnImpact = enabled;

        /// <summary>
        /// Damage value given to domino-felled pieces when they are created; 4 by default.
        /// </summary>
        internal static float ImpactDamageMul {
            get; private set;
        } = 4f;
        internal static void SetImpactDamageMul(float value) => ImpactDamageMul = value;

        // leaves-only placement
        internal static bool PlaceLeavesOnImpact { get; private set; } = false;
        internal static void SetLeavesPlaceMode(bool enabled) => PlaceLeavesOnImpact = enabled;

        /// <summary>
        /// Gates TryDomino; it is checked both in the tick postfix and inside TryDomino itself.
        /// </summary>
        internal static bool DominoEnabled { get; private set; } = false;
        internal static void SetDominoMode(bool enabled) => DominoEnabled = enabled;

        /// <summary>
        /// Accessor for the private impactDamageMul field of EntityBlockFalling, read by
        /// ApplyImpactDamage.
        /// </summary>
        private static readonly AccessTools.FieldRef<EntityBlockFalling, float> Ref_ImpactMul =
            AccessTools.FieldRefAccess<EntityBlockFalling, float>("impactDamageMul");

        /// <summary>
        /// Installs both patches on the given Harmony instance; until this runs, none of the
        /// behaviour in this class is active.
        /// </summary>
        public static void Apply(Harmony h)
        {
            h.Patch(
                original: AccessTools.Method(typeof(EntityBlockFalling), nameof(EntityBlockFalling.OnFallToGround)),
                prefix: new HarmonyMethod(typeof(FallingEntityPatch), nameof(OnFallToGround_Prefix))
            );
            h.Patch(
                original: AccessTools.Method(typeof(EntityBlockFalling), nameof(EntityBlockFalling.OnGameTick)),
                postfix: new HarmonyMethod(typeof(FallingEntityPatch), nameof(OnGameTick_Postfix))
            );
        }
        /// <summary>
        /// Materials that topple as a single block when hit by a domino log; Wood here covers wood
        /// blocks that IsLogBlock rejects, because logs take the whole-tree branch first.
        /// </summary>
        private static readonly HashSet<EnumBlockMaterial> SingleBlockDominoMats =
            new HashSet<EnumBlockMaterial>
            {
                EnumBlockMaterial.Glass,
                EnumBlockMaterial.Ceramic,
                EnumBlockMaterial.Cloth,
                EnumBlockMaterial.Brick,
                EnumBlockMaterial.Wood,
                EnumBlockMaterial.Leaves
            };

        // helper method for whether a block is a log (material wood and supports tree felling groups)
        private static bool IsLogBlock(Block b)
        {
            if (b == null || b.BlockMaterial != EnumBlockMaterial.Wood) return false;

            // A block counts as a log when its code contains log, or when it has a felling group
            // code with spread index at least 2, the same threshold FindTreeLikeAxe requires.
            bool isLog = (b.Code?.Path?.IndexOf("log", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
            string treeFellingGroupCode = b.Attributes?["treeFellingGroupCode"].AsString(null);
            int treeFellingGroupSpreadIndex = b.Attributes?["treeFellingGroupSpreadIndex"].AsInt(0) ?? 0;
            bool isLogByAttr = !string.IsNullOrEmpty(treeFellingGroupCode) && treeFellingGroupSpreadIndex >= 2;

            return isLog || isLogByAttr;
        }

        // === Tree fell helpers (server-side, unified behavior) ===
        internal static Stack<BlockPos> FindTreeLikeAxe(IWorldAccessor world, BlockPos startPos, out int resistance, out int woodTier)
        {
            // Breadth-first search from startPos, modelled on axe felling: logs are walked first
            // through queue, and leaves matching the tree are set aside in leafqueue and walked
            // afterwards. The result is a stack of every found position, with the most recently
            // found on top. resistance is the sum of spread index + 1 over those blocks, and
            // woodTier is the start block's spread index. An empty stack comes back when the start
            // block has no code, refuses chopping, has no group code or has a spread index below
            // 2.
            Queue<Vec4i> queue = new Queue<Vec4i>();
            Queue<Vec4i> leafqueue = new Queue<Vec4i>();
            HashSet<BlockPos> blocksfound = new HashSet<BlockPos>();
            Stack<BlockPos> treeblocksfound = new Stack<BlockPos>();
            resistance = 0;
            woodTier = 0;
            Block origBlock = world.BlockAccessor.GetBlock(startPos);
            if (origBlock.Code == null)
            {
                return treeblocksfound;
            }

            string treeFellingGroupCode = origBlock.Attributes?["treeFellingGroupCode"].AsString(null);
            int treeFellingGroupSpreadIndex = origBlock.Attributes?["treeFellingGroupSpreadIndex"].AsInt(0) ?? 0;

            if (origBlock.Attributes?["treeFellingCanChop"].AsBool(true) == false) return treeblocksfound;

            EnumTreeFellingBehavior treeFellingBehavior = EnumTreeFellingBehavior.Chop;

            if (origBlock is ICustomTreeFellingBehavior cttfbA)
            {
                treeFellingBehavior = cttfbA.GetTreeFellingBehavior(startPos, null, treeFellingGroupSpreadIndex);
                if (treeFellingBehavior == EnumTreeFellingBehavior.NoChop)
                {
                    resistance = treeblocksfound.Count;
                    return treeblocksfound;
                }
            }

            if (treeFellingGroupSpreadIndex < 2) return treeblocksfound; // require at least a 2-wide log variant for felling
            if (treeFellingGroupCode == null) return treeblocksfound;

            queue.Enqueue(new Vec4i(startPos, treeFellingGroupSpreadIndex));
            blocksfound.Add(startPos);

            // adjacentLeaves counts the leaves met during the log phase by their leading digit, 1
            // to 7.
            int[] adjacentLeaves = new int[7];
            while (queue.Count > 0)
            {
                Vec4i pos = queue.Dequeue();
                treeblocksfound.Push(new BlockPos(pos.X, pos.Y, pos.Z));
                // Each block adds its spread index + 1, so a start log with index 3 adds 4.
                resistance += pos.W + 1;
                if (woodTier == 0) woodTier = pos.W;

                // The search stops once more than 2500 positions have been collected.
                if (treeblocksfound.Count > 2500)
                {
                    break;
                }

                Block block = world.BlockAccessor.GetBlockRaw(pos.X, pos.Y, pos.Z, 1);

                if (block is ICustomTreeFellingBehavior cttfb)
                {
                    // A custom behaviour on any visited block replaces the behaviour for all later
                    // blocks, and NoChop stops spreading from them.
                    treeFellingBehavior = cttfb.GetTreeFellingBehavior(startPos, null, treeFellingGroupSpreadIndex);
                }

                if (treeFellingBehavior != EnumTreeFellingBehavior.NoChop)
                {
                    OnTreeBlockLikeAxe(pos, world.BlockAccessor, blocksfound, startPos, treeFellingBehavior == EnumTreeFellingBehavior.ChopSpreadVertical, treeFellingGroupCode, queue, leafqueue, adjacentLeaves);
                }
            }

            // The digit seen most often on adjacent leaves is prefixed to the group code for the
            // leaf phase: if digit 2 has the highest count, code c becomes 2c. Ties keep the lower
            // digit, and with no leaves the code is unchanged.
            int max = 0;
            int cut = -1;
            for (int i = 0; i < adjacentLeaves.Length; i++)
            {
                if (adjacentLeaves[i] > max)
                {
                    max = adjacentLeaves[i];
                    cut = i;
                }
            }
            if (cut >= 0) treeFellingGroupCode = (cut + 1).ToString() + treeFellingGroupCode;

            while (leafqueue.Count > 0)
            {
                Vec4i pos = leafqueue.Dequeue();
                treeblocksfound.Push(new BlockPos(pos.X, pos.Y, pos.Z));
                resistance += pos.W + 1;

                if (treeblocksfound.Count > 2500)
                {
                    break;
                }

                // In the leaf phase, accepted neighbours feed back into leafqueue with no digit
                // counting; passing null as the leaf queue makes non-matching leaves be skipped.
                OnTreeBlockLikeAxe(pos, world.BlockAccessor, blocksfound, startPos, treeFellingBehavior == EnumTreeFellingBehavior.ChopSpreadVertical, treeFellingGroupCode, leafqueue, null, null);
            }

            return treeblocksfound;
        }

        /// <summary>
        /// Examines the direct and indirect neighbours of pos and enqueues those that belong to the
        /// tree and lie inside a cone widening upward from startPos. Accepted positions are added
        /// to visited, so they are not enqueued again.
        /// </summary>
        private static void OnTreeBlockLikeAxe(Vec4i pos, IBlockAccessor blockAccessor, HashSet<BlockPos> visited, BlockPos startPos, bool chopSpreadVertical, string treeFellingGroupCode, Queue<Vec4i> queue, Queue<Vec4i> leafqueue, int[] adjacentLeaves)
        {
            for (int i = 0; i < Vec3i.DirectAndIndirectNeighbours.Length; i++)
            {
                Vec3i neighbourPos = Vec3i.DirectAndIndirectNeighbours[i];
                BlockPos npos = new BlockPos(pos.X + neighbourPos.X, pos.Y + neighbourPos.Y, pos.Z + neighbourPos.Z);

                float horDist = GameMath.Sqrt(npos.HorDistanceSqTo(startPos.X, startPos.Z));
                float yDist = npos.Y - startPos.Y;

                float spreadMul = chopSpreadVertical ? 0.5f : 2f;
                // A neighbour is skipped when horDist − 1 >= spreadMul × yDist. With spreadMul 2,
                // a cell on the start level one block away is skipped (1 − 1 >= 0), while at yDist
                // 1 anything closer than 3 blocks horizontally passes; vertical spread narrows the
                // cone with 0.5.
                if (horDist - 1 >= spreadMul * yDist || visited.Contains(npos))
                {
                    continue;
                }

                Block block = blockAccessor.GetBlock(npos, 1);
                if (block.Code == null || block.Id == 0)
                {
                    continue;
                }

                string blockFellingGroupCode = block.Attributes?["treeFellingGroupCode"].AsString(null);
                bool match = false;
                bool isLeaf = block.BlockMaterial == EnumBlockMaterial.Leaves;
                Queue<Vec4i> targetQueue = queue;

                // enable breaking trees with different but similar top to the log. this is because leaves are confusing it
                if (blockFellingGroupCode != null && treeFellingGroupCode != null && isLeaf && blockFellingGroupCode.Length >= 2 && treeFellingGroupCode.Length >= 2 && blockFellingGroupCode[0] >= '1' && blockFellingGroupCode[0] <= '7' && treeFellingGroupCode[0] >= '1' && treeFellingGroupCode[0] <= '7')
                {
                    match = blockFellingGroupCode[0] == treeFellingGroupCode[0] && blockFellingGroupCode.Substring(1).EndsWith(treeFellingGroupCode.Substring(1), StringComparison.Ordinal);  // leaves: same digit prefix, and the rest must end with the tree's group code

                } else
                {
                    match = blockFellingGroupCode == treeFellingGroupCode;  // this works as intended for vanilla stuff
                }

                if (!match)
                {
                    // A leaf that did not match but has a digit prefix goes to the leaf queue when
                    // its code after the digit ends with the tree's code, and its digit is
                    // tallied; every other mismatch is skipped.
                    if (blockFellingGroupCode != null && leafqueue != null && isLeaf != false && blockFellingGroupCode.Length >= 2 && blockFellingGroupCode[0] >= '1' && blockFellingGroupCode[0] <= '7')
                    {
                        if (!blockFellingGroupCode.Substring(1).EndsWith(treeFellingGroupCode, StringComparison.Ordinal)) continue;
                        targetQueue = leafqueue; // put leaves on leaves queue to process differently. this is in effect for chopped trees only

                        int leafDigit = GameMath.Clamp(blockFellingGroupCode[0] - '0', 1, 7);
                        if (adjacentLeaves != null) adjacentLeaves[leafDigit - 1]++;
                    }
                    else
                    {
                        continue;
                    }
                }

                int spreadIndex = block.Attributes?["treeFellingGroupSpreadIndex"].AsInt(0) ?? 0;

                // Spread flows only from a higher or equal spread index to a lower or equal one: a
                // log with index 2 takes in neighbours of index 0 to 2 but not 3.
                if (pos.W >= spreadIndex)
                {
                    visited.Add(npos);
                    // In vertical-spread mode, neighbours with a positive index are marked
                    // visited, but only the one straight above is queued.
                    if (!(chopSpreadVertical && !neighbourPos.Equals(0, 1, 0) && spreadIndex > 0))
                    {
                        targetQueue.Enqueue(new Vec4i(npos, spreadIndex));
                    }
                }
            }
        }

    }
}
