// Stand-in of the game's Vintagestory.ServerMods: the flat world's terrain and the block content it
// is built from (soil, oak logs and leaves, glass, tall grass, bamboo, fruit-tree branch and cutting).
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Vintagestory.ServerMods
{
    public static class FlatWorldGen
    {
        /// <summary>Soil fills every position at and below this height; air is above.</summary>
        public const int SoilY = 0;

        private static string Felling(string group, int spreadIndex)
            => "{\"treeFellingGroupCode\":\"" + group + "\",\"treeFellingGroupSpreadIndex\":" + spreadIndex + "}";

        /// <summary>The block types, each at the index of its id; id 0 is air.</summary>
        public static List<Block> LoadContent()
        {
            var blocks = new List<Block>
            {
                Make(new Block(), "air", EnumBlockMaterial.Air, 0, null),
                Make(new Block(), "soil", EnumBlockMaterial.Soil, 0xFF2F4F6F, "soil"),
                Make(new Block(), "log-grown-oak", EnumBlockMaterial.Wood, 0xFF28507A, "log-grown-oak", Felling("oak", 3), "wood=oak"),
                Make(new Block(), "log-placed-oak-we", EnumBlockMaterial.Wood, 0xFF28507A, "log-placed-oak-we", null, "wood=oak"),
                Make(new Block(), "log-placed-oak-ns", EnumBlockMaterial.Wood, 0xFF28507A, "log-placed-oak-ns", null, "wood=oak"),
                Make(new Block(), "leaves-grown-oak", EnumBlockMaterial.Leaves, 0xFFB0B0B0, null, Felling("oak", 1), "wood=oak"),
                Make(new Block(), "leavesbranchy-grown-oak", EnumBlockMaterial.Leaves, 0xFFA0A0A0, null, Felling("oak", 2), "wood=oak"),
                Make(new Block(), "glass-plain", EnumBlockMaterial.Glass, 0x80E0E0E0, null),
                Make(new Block(), "tallgrass", EnumBlockMaterial.Plant, 0xFF30A040, null),
                Make(new BlockBamboo(), "bamboo-grown-green-segment", EnumBlockMaterial.Wood, 0xFF40A080, "bamboo-placed-green-segment", Felling("bamboo", 2), "color=green", "part=segment"),
                Make(new BlockBamboo(), "bamboo-placed-green-segment", EnumBlockMaterial.Wood, 0xFF40A080, "bamboo-placed-green-segment", null, "color=green", "part=segment"),
                Make(new BlockFruitTreeBranch(), "fruittree-branch", EnumBlockMaterial.Wood, 0xFF30608A, null, Felling("fruittree", 2), "type=branch"),
                Make(new Block(), "fruittree-cutting", EnumBlockMaterial.Plant, 0xFF30608A, "fruittree-cutting"),
            };
            var leafTint = new ColorMap { TintRgba = unchecked((int)0xFF40C080) };
            for (int id = 0; id < blocks.Count; id++)
            {
                blocks[id].Id = id;
                blocks[id].FirstTextureInventory.Baked.TextureSubId = id;
                if (blocks[id].BlockMaterial == EnumBlockMaterial.Leaves) blocks[id].ClimateColorMapResolved = leafTint;
            }
            return blocks;
        }

        private static Block Make(Block block, string code, EnumBlockMaterial material, uint averageRgba, string dropCode, string attributes = null, params string[] variant)
        {
            block.Code = new AssetLocation(code);
            block.BlockMaterial = material;
            block.DropCode = dropCode;
            block.Attributes = new JsonObject(attributes == null ? null : System.Text.Json.Nodes.JsonNode.Parse(attributes));
            foreach (string pair in variant) block.Variant[pair.Split('=')[0]] = pair.Split('=')[1];
            block.SideSolid = new SmallBoolArray(material != EnumBlockMaterial.Air && material != EnumBlockMaterial.Plant);
            block.Replaceable = material switch
            {
                EnumBlockMaterial.Air => 9999,
                EnumBlockMaterial.Plant => 6000,
                EnumBlockMaterial.Leaves => 4000,
                _ => 0
            };
            block.Sounds.Break = new AssetLocation("sounds/block/" + material.ToString().ToLowerInvariant());
            block.FirstTextureInventory = new CompositeTexture { AverageRgba = unchecked((int)averageRgba), Baked = new BakedCompositeTexture() };
            return block;
        }
    }
}
