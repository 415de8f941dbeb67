/*
 * Replaces the game's falling-block draw with a Harmony prefix that repeats the draw and adds a
 * tint and a tilt. Private renderer fields are read through cached field references, and the mesh
 * field is also written through one. Branchy leaves get a vertex color baked once per entity.
 * Other leaves get a shader tint from the ratio of tinted to untinted color, and all other blocks
 * draw untinted. The block is then rotated by a yaw from its horizontal motion and by a smoothed,
 * eased tilt. The per-entity state for both is kept in the entity's local Attributes between
 * frames.
 */
using HarmonyLib;
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace FallingTree
{
    internal static class RendererPatch
    {
        // ─────────────────────────────────────────────────────────────
        // TILT SETTINGS (edit to taste)
        // ─────────────────────────────────────────────────────────────
        private const float TiltMaxRadians = 7f; // where the ramp saturates
        /// <summary>
        /// Tilt in radians reached at full smoothed tilt by leaves and branchy leaves; logs use
        /// TiltMaxRadians.
        /// </summary>
        private const float TiltMaxRadians_Leaves = 2.0f;
        private const float TiltMaxRadians_Branchy = 2.0f;
        private const float TiltFromSpeedScale = 1.0f; // cheap heuristic multiplier  
        /// <summary>
        /// Curvature k of the ease curve (1 - e^(-k*t)) / (1 - e^(-k)). With k = 3, t = 0.5 eases
        /// to about 0.82, while 0 and 1 map to themselves.
        /// </summary>
        private const float TiltEaseK_Logs = 3.0f;
        private const float TiltEaseK_Leaves = 3.0f;
        private const float TiltEaseK_Branchy = 3.0f;
        /// <summary>
        /// Fraction of the remaining gap closed each frame. Moving from 0 toward an eased target of
        /// 1, the stored value becomes 0.03, then about 0.059.
        /// </summary>
        private const float TiltLerpFactor = 0.03f; // a little smoothing
        // --- Cached reflection accessors ---
        private static readonly AccessTools.FieldRef<EntityBlockFallingRenderer, Matrixf> Ref_ModelMat = AccessTools.FieldRefAccess<EntityBlockFallingRenderer, Matrixf>("ModelMat");
        /// <summary>
        /// Resolved once in the static initializers. Each FieldRef yields a reference, so assigning
        /// through it writes the renderer's own field.
        /// </summary>
        private static readonly AccessTools.FieldRef<EntityBlockFallingRenderer, MultiTextureMeshRef> Ref_MeshRef = AccessTools.FieldRefAccess<EntityBlockFallingRenderer, MultiTextureMeshRef>("meshRef");
        private static readonly AccessTools.FieldRef<EntityBlockFallingRenderer, EntityBlockFalling> Ref_Faller = AccessTools.FieldRefAccess<EntityBlockFallingRenderer, EntityBlockFalling>("blockFallingEntity");
        private static readonly AccessTools.FieldRef<EntityBlockFallingRenderer, Vec3d> Ref_CurPos = AccessTools.FieldRefAccess<EntityBlockFallingRenderer, Vec3d>("curPos");
        private static readonly AccessTools.FieldRef<EntityRenderer, ICoreClientAPI> Ref_Capi = AccessTools.FieldRefAccess<EntityRenderer, ICoreClientAPI>("capi");
        private static readonly AccessTools.FieldRef<EntityRenderer, Entity> Ref_Entity = AccessTools.FieldRefAccess<EntityRenderer, Entity>("entity");

        public static void Apply(Harmony h)
        {
            // The prefix returns false on every path, so the vanilla method body never runs while
            // the patch is installed.
            var mi = AccessTools.Method(typeof(EntityBlockFallingRenderer), "RenderFallingBlockEntity");

            var pre = new HarmonyMethod(typeof(RendererPatch), nameof(RenderFallingBlockEntity_Prefix)); // rotation   
            h.Patch(mi, prefix: pre);
        }

        // ─────────────────────────────────────────────────────────────
        // PREFIX: render + rotate + tint
        // ─────────────────────────────────────────────────────────────
        private static bool RenderFallingBlockEntity_Prefix(EntityBlockFallingRenderer __instance)
        {
            // Grab private fields via cached field accessors
            var capi = Ref_Capi(__instance);
            var entity = Ref_Entity(__instance);
            var faller = Ref_Faller(__instance);
            var meshRef = Ref_MeshRef(__instance);
            var modelMat = Ref_ModelMat(__instance);
            var curPos = Ref_CurPos(__instance);

            // Until the source block is removed, a non-zero block id at the initial position means
            // the block is still there, so nothing is drawn this frame.
            if (!faller.InitialBlockRemoved && capi.World.BlockAccessor.GetBlock(faller.initialPos).Id != 0) return false;

            var rapi = capi.Render;            
            rapi.GlDisableCullFace();
            rapi.GlToggleBlend(true, EnumBlendMode.Standard);

            // Light is sampled at the entity's block position, with Y raised by 0.2 before
            // truncation.
            var prog = rapi.PreparedStandardShader(
                (int)entity.Pos.X,
                (int)(entity.Pos.Y + 0.2f),
                (int)entity.Pos.Z
                );

            bool isLeaves = faller.Block.BlockMaterial == EnumBlockMaterial.Leaves;
            // Branchy leaves are matched by code path only among leaves material, so every branchy
            // block is also isLeaves.
            bool isLeavesBranchy = isLeaves && faller.Block.Code?.Path?.Contains("leavesbranchy") == true;

            if (isLeavesBranchy)
            {
                // ==== PER-COLUMN TINT "BAKE" FOR BRANCHY LEAVES ====
                var tintAtt = faller.Attributes;
                // A flag in the entity's local Attributes makes the bake run once per falling
                // entity; later frames reuse the uploaded mesh.
                bool did = tintAtt.GetBool("fallingtree:_branchytinted", false);

                if (!did)
                {
                    // Tessellates a new mesh for the block, whose vertex colors are overwritten
                    // below.
                    capi.Tesselator.TesselateBlock(faller.Block, out MeshData md);

                    // Determine avg “whitened” leaves color, then bake climate factor (temp/rain) once.
                    int texId = faller.Block.FirstTextureInventory?.Baked?.TextureSubId ?? -1;
                    // Average color of the block's first inventory texture, or opaque white when
                    // no texture id is found.
                    int avgNoTint = texId >= 0 ? capi.BlockTextureAtlas.GetAverageColor(texId) : unchecked((int)0xFFFFFFFF);
                    BlockPos cellPos = new BlockPos((int)curPos.X, (int)curPos.Y, (int)curPos.Z);
                    // Climate and season maps are applied once, at the current cell. Without
                    // either map the average color is used unchanged.
                    int baked = (faller.Block.ClimateColorMapResolved != null || faller.Block.SeasonColorMapResolved != null)
                        ? capi.World.ApplyColorMapOnRgba(faller.Block.ClimateColorMapResolved, faller.Block.SeasonColorMapResolved, avgNoTint, cellPos.X, cellPos.Y, cellPos.Z, false)
                        : avgNoTint;

                    // The packed int is read low byte first as r, g, b, a. An alpha of 0 is raised
                    // to 255 so the baked color is opaque.
                    byte r = (byte)(baked & 0xFF);
                    byte g = (byte)((baked >> 8) & 0xFF);
                    byte b = (byte)((baked >> 16) & 0xFF);
                    byte a = (byte)((baked >> 24) & 0xFF);
                    if (a == 0) a = 255;

                    // The color array is reallocated when absent or not sized at 4 bytes per
                    // vertex; every vertex then gets the same color.
                    if (md.Rgba == null || md.Rgba.Length != md.VerticesCount * 4)
                    {
                        md.Rgba = new byte[md.VerticesCount * 4];
                    }
                    for (int i = 0, n = md.VerticesCount * 4; i < n; i += 4)
                    {
                        md.Rgba[i + 0] = r;
                        md.Rgba[i + 1] = g;
                        md.Rgba[i + 2] = b;
                        md.Rgba[i + 3] = a;
                    }

                    // swap in the new mesh
                    meshRef?.Dispose();
                    // The old GPU mesh is disposed before upload. The new reference is written
                    // back into the renderer's field, so later frames draw the baked mesh.
                    meshRef = capi.Render.UploadMultiTextureMesh(md);
                    Ref_MeshRef(__instance) = meshRef;
                    tintAtt.SetBool("fallingtree:_branchytinted", true);
                }

                // Neutral shader tint, since the color is already in the vertices.
                prog.RgbaTint = new Vec4f(1f, 1f, 1f, 1f);
            }
            else if (isLeaves) // ==== vanilla leaves-ish saturation tint, normalized ====
            {
                // Ask for the same value in 2 worlds: WITH tint and WITHOUT tint
                BlockPos pos = new BlockPos((int)curPos.X, (int)curPos.Y, (int)curPos.Z);
                // Both colors are taken at the same position, so their per-channel ratio isolates
                // the tint.
                int colWithTint = faller.Block.GetColor(capi, pos); // whatever vanilla decides
                int colNoTint = faller.Block.GetColorWithoutTint(capi, pos);
                // Convert ints into normalized floats (renderer likes 0..1 in tint).
                float worldR, worldG, worldB, worldA;
                // Checks the whole packed value. An untinted color of zero falls back to the
                // tinted color itself.
                if (colNoTint != 0)
                {
                    float tcR = ((colWithTint) & 0xFF) / 255f;
                    float tcG = ((colWithTint >> 8) & 0xFF) / 255f;
                    float tcB = ((colWithTint >> 16) & 0xFF) / 255f;
                    float tcA = ((colWithTint >> 24) & 0xFF) / 255f;

                    float ncR = ((colNoTint) & 0xFF) / 255f;
                    float ncG = ((colNoTint >> 8) & 0xFF) / 255f;
                    float ncB = ((colNoTint >> 16) & 0xFF) / 255f;

                    // Normalize multiplicatively so neutral tint returns (1,1,1):
                    // ratio = tinted/neutral  (avoid div by 0)
                    worldR = ncR > 0 ? (tcR / ncR) : tcR;
                    worldG = ncG > 0 ? (tcG / ncG) : tcG;
                    worldB = ncB > 0 ? (tcB / ncB) : tcB;
                    // Alpha comes from the tinted color alone, with zero replaced by 1.
                    worldA = tcA > 0 ? tcA : 1f;
                }
                else
                {
                    // Fallback: use the tinted color directly
                    worldR = (colWithTint & 0xFF) / 255f;
                    worldG = ((colWithTint >> 8) & 0xFF) / 255f;
                    worldB = ((colWithTint >> 16) & 0xFF) / 255f;
                    worldA = (((colWithTint >> 24) & 0xFF) / 255f);
                }

                // Soft clamp to avoid blowing out the atlas (1.0 == no effect)
                worldR = GameMath.Clamp(worldR, 0f, 2f);
                worldG = GameMath.Clamp(worldG, 0f, 2f);
                worldB = GameMath.Clamp(worldB, 0f, 2f);
                worldA = GameMath.Clamp(worldA, 0f, 1f);

                // Apply to shader; vanilla multiplies RGBA by this before drawing.      
                prog.RgbaTint = new Vec4f(worldR, worldG, worldB, worldA);
            }
            else
            {
                // default
                prog.RgbaTint = new Vec4f(1f, 1f, 1f, 1f);
            }

            // Offsets from the camera. The model matrix is built relative to the camera, matching
            // the camera-at-origin view matrix set below.
            var cam = capi.World.Player.Entity.CameraPos;
            double dx = curPos.X - cam.X;
            double dy = curPos.Y - cam.Y;
            double dz = curPos.Z - cam.Z;

            // --- Read NaN-safe yaw source ---
            var att = faller.WatchedAttributes;
            // Fallback direction synchronized from the server. With neither key present it is (1,
            // 0), giving atan2(1, 0) = π/2.
            float dirX = att.GetFloat("fallingtree:dirX", 1f);
            float dirZ = att.GetFloat("fallingtree:dirZ", 0f);

            // --- Read motion params ---
            double vx = entity.Pos.Motion.X;
            double vz = entity.Pos.Motion.Z;

            // --- Compute yaw target (radians) with anti-jitter fallback ---
            float yawTarget = (Math.Abs(vx) > 1.0e-4 || Math.Abs(vz) > 1.0e-4)
                                ? (float)Math.Atan2(vx, vz)
                                : (float)Math.Atan2(dirX, dirZ);

            // Post-ground fallback: if near-zero, reuse last yaw
            float yawc = faller.Attributes.GetFloat("fallingtree:_yawc", yawTarget);
            float yaw = (Math.Abs(vx) > 1.0e-4 || Math.Abs(vz) > 1.0e-4) ? yawTarget : yawc;
            faller.Attributes.SetFloat("fallingtree:_yawc", yaw);

            // --- Determine desired tilt amount (speed-proportional) ---
            float tilt = att.GetFloat("fallingtree:tilt", float.NaN); // from server
            if (float.IsNaN(tilt))
            {
                // cheap fallback from motion speed                
                double speed = Math.Sqrt(vx * vx + vz * vz);
                // Speed maps directly to tilt; for example a horizontal speed of 0.4 gives a tilt
                // of 0.4, and speeds of 1 or more saturate at 1.
                tilt = GameMath.Clamp((float)(speed * TiltFromSpeedScale), 0f, 1f);
            }
            tilt = GameMath.Clamp(tilt, 0f, 1f);
            float easeK = isLeavesBranchy ? TiltEaseK_Branchy :
                           isLeaves ? TiltEaseK_Leaves : TiltEaseK_Logs;
            // Normalized so tilt 0 and 1 map to exactly 0 and 1, with the curve rising fastest
            // near 0.
            float tiltEased = (float)((1.0 - Math.Exp(-easeK * tilt)) / (1.0 - Math.Exp(-easeK)));

            // Smooth it a bit against the stored value (low-pass)
            float tiltC = faller.Attributes.GetFloat("fallingtree:_tiltC", 0f);
            float tiltSeg = tiltC + (tiltEased - tiltC) * TiltLerpFactor;
            if (tiltSeg < tiltC) tiltSeg = tiltC; // Prevent negative jump backs
            // Kept in local Attributes so the next frame continues from here; the smoothed tilt of
            // an entity never decreases.
            faller.Attributes.SetFloat("fallingtree:_tiltC", tiltSeg);

            // Convert to actual radians via the max range
            float maxR = isLeavesBranchy ? TiltMaxRadians_Branchy :
             isLeaves ? TiltMaxRadians_Leaves : TiltMaxRadians;
            // Leaves tilt with the opposite sign to logs. For example, a smoothed tilt of 0.5
            // gives 3.5 radians for logs and -1.0 for leaves.
            float radians = (isLeaves | isLeavesBranchy) ? -tiltSeg * maxR : (tiltSeg * maxR);

            // --- Build the model matrix: translate → Y by yaw → X by tilt → Y back ---     
            // (Order matters to avoid yaw-axis remapping)
            modelMat
                .Identity()
                .Translate((float)dx, (float)dy, (float)dz)
                .RotateY(yaw)
                .RotateX(radians)
                .RotateY(-yaw);

            // --- Feed the shader and draw exactly like vanilla ---
            prog.ModelMatrix = modelMat.Values;
            prog.ViewMatrix = rapi.CameraMatrixOriginf;
            prog.ProjectionMatrix = rapi.CurrentProjectionMatrix;

            // Draws whatever mesh reference is current, which is the baked one for branchy leaves,
            // with texture unit 0 bound to the tex sampler.
            rapi.RenderMultiTextureMesh(meshRef, "tex", 0);
            // Stops the shader program started by PreparedStandardShader.
            prog.Stop();

            return false; // skip original vanilla draw
        }
    }
}
