// Stand-in for Vintage Story's API (Vintagestory.API.MathTools): positions, vectors and a 4x4 matrix, written from how the stove calls them.
using System;

namespace Vintagestory.API.MathTools
{
    public class BlockPos
    {
        public int X, Y, Z;

        public BlockPos(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);

        public override string ToString() => X + "," + Y + "," + Z;
    }

    public class Vec3d
    {
        public double X, Y, Z;

        public Vec3d(double x, double y, double z)
        {
            Set(x, y, z);
        }

        public Vec3d Add(double x, double y, double z) => Set(X + x, Y + y, Z + z);

        public Vec3d Set(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
            return this;
        }
    }

    public class Vec3f
    {
        public float X, Y, Z;

        public Vec3f(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vec3f Zero => new Vec3f(0, 0, 0);
    }

    // Column-major 4x4 matrix; each call multiplies onto the right, so the last call acts first on a vertex
    public class Matrixf
    {
        public float[] Values = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public Matrixf Translate(float x, float y, float z) => Mul(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1 });

        public Matrixf Scale(float x, float y, float z) => Mul(new float[] { x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1 });

        public Matrixf RotateYDeg(float deg) => RotateY(deg * GameMath.DEG2RAD);

        public Matrixf RotateX(float rad) => Mul(new float[] { 1, 0, 0, 0, 0, MathF.Cos(rad), MathF.Sin(rad), 0, 0, -MathF.Sin(rad), MathF.Cos(rad), 0, 0, 0, 0, 1 });

        public Matrixf RotateY(float rad) => Mul(new float[] { MathF.Cos(rad), 0, -MathF.Sin(rad), 0, 0, 1, 0, 0, MathF.Sin(rad), 0, MathF.Cos(rad), 0, 0, 0, 0, 1 });

        public Matrixf RotateZ(float rad) => Mul(new float[] { MathF.Cos(rad), MathF.Sin(rad), 0, 0, -MathF.Sin(rad), MathF.Cos(rad), 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        private Matrixf Mul(float[] right)
        {
            var product = new float[16];
            for (int col = 0; col < 4; col++)
            {
                for (int row = 0; row < 4; row++)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        product[col * 4 + row] += Values[k * 4 + row] * right[col * 4 + k];
                    }
                }
            }
            Values = product;
            return this;
        }
    }

    public static class GameMath
    {
        public const float DEG2RAD = MathF.PI / 180f;
    }

    public static class ColorUtil
    {
        public static int ToRgba(int a, int r, int g, int b) => (a << 24) | (r << 16) | (g << 8) | b;
    }

    public class EvolvingNatFloat
    {
        public EnumTransformFunction Transform;
        public float Factor;

        public EvolvingNatFloat(EnumTransformFunction transform, float factor)
        {
            Transform = transform;
            Factor = factor;
        }
    }

    public enum EnumTransformFunction
    {
        LINEAR
    }
}
