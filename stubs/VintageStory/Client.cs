// Stand-in for Vintage Story's API (Vintagestory.API.Client): the client side and meshes, written from how the stove calls them.
// A mesh is only its vertex positions: the stand-in draws nothing, it tells what would be drawn.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public interface ICoreClientAPI : ICoreAPI
    {
        ITesselatorAPI Tesselator { get; }
    }

    public interface ITesselatorAPI
    {
        void TesselateItem(CollectibleObject item, out MeshData modeldata);
        void TesselateShape(CollectibleObject collectible, Shape shape, out MeshData modeldata);
    }

    public interface ITerrainMeshPool
    {
        void AddMeshData(MeshData data);
    }

    public class MeshData
    {
        public readonly List<float> xyz = new List<float>();

        public MeshData(bool initialiseArrays = true)
        {
        }

        public int VerticesCount => xyz.Count / 3;

        // The eight corners of a box given in sixteenths of a block
        public void AddBox(double[] from, double[] to)
        {
            for (int corner = 0; corner < 8; corner++)
            {
                for (int axis = 0; axis < 3; axis++)
                {
                    xyz.Add((float)((corner >> axis & 1) == 0 ? from[axis] : to[axis]) / 16f);
                }
            }
        }

        public MeshData MatrixTransform(float[] matrix)
        {
            for (int i = 0; i < xyz.Count; i += 3)
            {
                float x = xyz[i], y = xyz[i + 1], z = xyz[i + 2];
                for (int axis = 0; axis < 3; axis++)
                {
                    xyz[i + axis] = matrix[axis] * x + matrix[4 + axis] * y + matrix[8 + axis] * z + matrix[12 + axis];
                }
            }
            return this;
        }

        public MeshData Translate(float x, float y, float z) => MatrixTransform(new Matrixf().Translate(x, y, z).Values);

        public MeshData Scale(Vec3f origin, float scaleX, float scaleY, float scaleZ)
        {
            return MatrixTransform(new Matrixf().Translate(origin.X, origin.Y, origin.Z).Scale(scaleX, scaleY, scaleZ).Translate(-origin.X, -origin.Y, -origin.Z).Values);
        }

        public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ)
        {
            return MatrixTransform(new Matrixf().Translate(origin.X, origin.Y, origin.Z).RotateX(radX).RotateY(radY).RotateZ(radZ).Translate(-origin.X, -origin.Y, -origin.Z).Values);
        }
    }
}
