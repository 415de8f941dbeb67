// Stand-in of the game's Vintagestory.API.MathTools: block positions, vectors, the up facing,
// GameMath and a column-major 4x4 Matrixf that does real matrix math.
using System;

namespace Vintagestory.API.MathTools
{
    public class BlockPos : IEquatable<BlockPos>
    {
        public int X, Y, Z;

        public BlockPos() { }
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }

        public BlockPos Copy() => new BlockPos(X, Y, Z);
        public BlockPos AddCopy(int dx, int dy, int dz) => new BlockPos(X + dx, Y + dy, Z + dz);
        public BlockPos UpCopy() => AddCopy(0, 1, 0);
        public BlockPos DownCopy() => AddCopy(0, -1, 0);
        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);
        public double HorDistanceSqTo(double x, double z) => (X - x) * (X - x) + (Z - z) * (Z - z);

        public bool Equals(BlockPos other) => other != null && other.X == X && other.Y == Y && other.Z == Z;
        public override bool Equals(object obj) => Equals(obj as BlockPos);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => X + " " + Y + " " + Z;
    }

    public class Vec3d
    {
        public double X, Y, Z;

        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public Vec3d Add(double x, double y, double z) => Set(X + x, Y + y, Z + z);
    }

    public class Vec3i
    {
        public int X, Y, Z;

        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }

        public bool Equals(int x, int y, int z) => X == x && Y == y && Z == z;

        /// <summary>The 26 offsets around a block: faces, edges and corners.</summary>
        public static readonly Vec3i[] DirectAndIndirectNeighbours = Neighbours();

        private static Vec3i[] Neighbours()
        {
            var list = new System.Collections.Generic.List<Vec3i>();
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    for (int z = -1; z <= 1; z++)
                        if (x != 0 || y != 0 || z != 0) list.Add(new Vec3i(x, y, z));
            return list.ToArray();
        }
    }

    public class Vec4i
    {
        public int X, Y, Z, W;

        public Vec4i(BlockPos pos, int w) { X = pos.X; Y = pos.Y; Z = pos.Z; W = w; }
    }

    public class Vec4f
    {
        public float X, Y, Z, W;

        public Vec4f(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    }

    public class BlockFacing
    {
        public readonly int Index;
        public readonly Vec3i Normali;

        private BlockFacing(int index, Vec3i normal) { Index = index; Normali = normal; }

        /// <summary>
        /// Only the up facing exists in this stub, with index 4 as in the game, whereas the game's
        /// BlockFacing also has north, east, south, west and down.
        /// </summary>
        public static readonly BlockFacing UP = new BlockFacing(4, new Vec3i(0, 1, 0));
    }

    /// <summary>Six solid flags, one per facing index.</summary>
    public struct SmallBoolArray
    {
        private int bits;

        public SmallBoolArray(bool all) { bits = all ? 0b111111 : 0; }

        public bool this[int index] => (bits & (1 << index)) != 0;
    }

    public static class GameMath
    {
        public static float Clamp(float val, float min, float max) => val < min ? min : val > max ? max : val;
        public static int Clamp(int val, int min, int max) => val < min ? min : val > max ? max : val;
        public static float Sqrt(double value) => (float)Math.Sqrt(value);
    }

    /// <summary>Column-major 4x4 matrix; each operation multiplies onto the right, as OpenGL does.</summary>
    public class Matrixf
    {
        public float[] Values = new float[16];

        public Matrixf() { Identity(); }

        public Matrixf Identity()
        {
            Values = new float[16];
            Values[0] = Values[5] = Values[10] = Values[15] = 1f;
            return this;
        }

        public Matrixf Translate(float x, float y, float z)
            => Mul(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1 });

        public Matrixf RotateX(float rad)
        {
            float c = MathF.Cos(rad), s = MathF.Sin(rad);
            return Mul(new float[] { 1, 0, 0, 0, 0, c, s, 0, 0, -s, c, 0, 0, 0, 0, 1 });
        }

        public Matrixf RotateY(float rad)
        {
            float c = MathF.Cos(rad), s = MathF.Sin(rad);
            return Mul(new float[] { c, 0, -s, 0, 0, 1, 0, 0, s, 0, c, 0, 0, 0, 0, 1 });
        }

        /// <summary>
        /// Identity and Mul put a new array into Values instead of writing into the existing one as
        /// the game's Matrixf does, so a reference to Values taken before a call keeps the old
        /// numbers.
        /// </summary>
        private Matrixf Mul(float[] b)
        {
            var r = new float[16];
            for (int col = 0; col < 4; col++)
                for (int row = 0; row < 4; row++)
                    for (int k = 0; k < 4; k++)
                        r[col * 4 + row] += Values[k * 4 + row] * b[col * 4 + k];
            Values = r;
            return this;
        }
    }
}
