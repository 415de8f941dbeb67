// Stand-in of the game's Vintagestory.API.Client: the client API with only the render members that
// falling blocks use. Nothing reaches a GPU: ClientApi records each mesh uploaded and each draw
// (model matrix and tint) so that a run can show what would have been drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public enum EnumBlendMode { Standard }

    public class BakedCompositeTexture
    {
        public int TextureSubId;
    }

    public class CompositeTexture
    {
        /// <summary>The texture's average colour, RGBA with red in the low byte.</summary>
        public int AverageRgba;
        public BakedCompositeTexture Baked;
    }

    /// <summary>A climate or season colour map; here a single colour that multiplies what it tints.</summary>
    public class ColorMap
    {
        public int TintRgba;
    }

    public class MeshData
    {
        public byte[] Rgba;
        public int VerticesCount;
    }

    public class MultiTextureMeshRef : IDisposable
    {
        public MeshData Mesh;
        public bool Disposed;

        public void Dispose() { Disposed = true; }
    }

    public interface IStandardShaderProgram
    {
        Vec4f RgbaTint { get; set; }
        float[] ModelMatrix { get; set; }
        float[] ViewMatrix { get; set; }
        float[] ProjectionMatrix { get; set; }
        void Stop();
    }

    public interface IRenderAPI
    {
        float[] CameraMatrixOriginf { get; }
        float[] CurrentProjectionMatrix { get; }
        void GlDisableCullFace();
        void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard);
        IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ);
        MultiTextureMeshRef UploadMultiTextureMesh(MeshData data);
        void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0);
    }

    public interface ITesselatorAPI
    {
        void TesselateBlock(Block block, out MeshData modeldata);
    }

    public interface IBlockTextureAtlasAPI
    {
        int GetAverageColor(int textureSubId);
    }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IPlayer Player { get; }
        int ApplyColorMapOnRgba(ColorMap climateMap, ColorMap seasonMap, int color, int posX, int posY, int posZ, bool flipRb = true);
    }

    public interface ICoreClientAPI
    {
        IClientWorldAccessor World { get; }
        IRenderAPI Render { get; }
        ITesselatorAPI Tesselator { get; }
        IBlockTextureAtlasAPI BlockTextureAtlas { get; }
    }

    public abstract class EntityRenderer
    {
        protected ICoreClientAPI capi;
        protected Entity entity;

        protected EntityRenderer(Entity entity, ICoreClientAPI api) { this.entity = entity; capi = api; }

        public virtual void DoRender3DOpaque(float dt, bool isShadowPass) { }
    }

    public class ShaderProgram : IStandardShaderProgram
    {
        public Vec4f RgbaTint { get; set; }
        public float[] ModelMatrix { get; set; }
        public float[] ViewMatrix { get; set; }
        public float[] ProjectionMatrix { get; set; }
        public bool Active;

        public void Stop() { Active = false; }
    }

    public record Drawn(float[] ModelMatrix, Vec4f RgbaTint, MultiTextureMeshRef Mesh);

    /// <summary>The client: its world shares blocks and entities with the server's; the render API records.</summary>
    public class ClientApi : ICoreClientAPI, IRenderAPI, ITesselatorAPI, IBlockTextureAtlasAPI
    {
        private static readonly float[] IdentityMatrix = new Matrixf().Values;
        private readonly ShaderProgram standardShader = new ShaderProgram();
        private readonly List<Block> blocks;

        public IClientWorldAccessor World { get; }
        public IRenderAPI Render => this;
        public ITesselatorAPI Tesselator => this;
        public IBlockTextureAtlasAPI BlockTextureAtlas => this;
        /// <summary>
        /// Both matrices are the identity in this stub, where the game gives the camera's view and
        /// projection.
        /// </summary>
        public float[] CameraMatrixOriginf => IdentityMatrix;
        public float[] CurrentProjectionMatrix => IdentityMatrix;
        public readonly List<MeshData> Uploads = new List<MeshData>();
        public readonly List<Drawn> Draws = new List<Drawn>();

        public ClientApi(IClientWorldAccessor world, List<Block> blocks) { World = world; this.blocks = blocks; }

        /// <summary>
        /// Empty in this stub; the game's render API switches OpenGL face culling and blending
        /// here.
        /// </summary>
        public void GlDisableCullFace() { }
        public void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard) { }

        /// <summary>
        /// This stub ignores the position, which the game uses for the light at that spot.
        /// </summary>
        public IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ)
        {
            standardShader.Active = true;
            return standardShader;
        }

        public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data)
        {
            Uploads.Add(data);
            return new MultiTextureMeshRef { Mesh = data };
        }

        public void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0)
        {
            if (!standardShader.Active || mmr.Disposed) throw new InvalidOperationException("draw without an active shader or with a disposed mesh");
            Draws.Add(new Drawn(standardShader.ModelMatrix.ToArray(), standardShader.RgbaTint, mmr));
        }

        /// <summary>A cube: 24 vertices, white.</summary>
        public void TesselateBlock(Block block, out MeshData modeldata)
        {
            modeldata = new MeshData { VerticesCount = 24, Rgba = Enumerable.Repeat((byte)255, 24 * 4).ToArray() };
        }

        /// <summary>
        /// This stub reads the sub-id as an index into the block list, not an atlas position.
        /// </summary>
        public int GetAverageColor(int textureSubId) => blocks[textureSubId].FirstTextureInventory.AverageRgba;
    }
}
