/*
 * Builds a fixed scene of three quads, a floor and two walls, then fills in the scene's triangle,
 * vertex, chunk and colour totals from those batches. Lengths are written in metres and multiplied
 * by Foot.
 */
using System;
using System.Collections.Generic;
using DalviRo.Avatar.Scene;

namespace DalviRo.Avatar.Rendering
{
    // Open cube interior used only for preview and pipeline validation when the model has nothing
    // to draw.
    internal static class ValidationScene
    {
        /// <summary>
        /// Feet per metre (1 / 0.3048 ≈ 3.28), so 4.0 * Foot is four metres expressed in feet.
        /// </summary>
        const double Foot = 1.0 / 0.3048;

        public static SceneModel Build()
        {
            var scene = new SceneModel();
            // The floor spans -half to +half on X and Y (an 8 m square); the walls stand 3 m tall
            // at 3.2 m from the origin on +Y and -X, inside the floor's edge.
            double half = 4.0 * Foot;
            double span = 2.0 * half;
            scene.Batches.Add(Quad(-half, -half, 0, span, 0, 0, 0, span, 0, 150, 148, 144));
            scene.Batches.Add(Quad(-half, 3.2 * Foot, 0, span, 0, 0, 0, 0, 3.0 * Foot, 196, 192, 186));
            scene.Batches.Add(Quad(-3.2 * Foot, -half, 0, 0, span, 0, 0, 0, 3.0 * Foot, 186, 182, 178));
            // Totals are summed only after all three batches are added, so a batch added after
            // this loop would not be counted.
            foreach (RenderBatch batch in scene.Batches)
            {
                scene.RenderTriangles += batch.TriangleCount;
                scene.RenderVertices += batch.VertexCount;
            }
            scene.ChunkCount = scene.Batches.Count;
            scene.ColorCount = scene.Batches.Count;
            return scene;
        }

        /// <summary>
        /// Makes one quad from origin o and edge vectors a and b: corners o, o+a, o+a+b and o+b,
        /// split into triangles 0-1-2 and 0-2-3. The normal is a × b, so edge order sets the
        /// facing: the floor gets +Z, the +Y wall gets -Y and the -X wall gets +X, all facing the
        /// origin.
        /// </summary>
        static RenderBatch Quad(double ox, double oy, double oz,
                                double ax, double ay, double az,
                                double bx, double by, double bz,
                                byte r, byte g, byte b)
        {
            double nx = ay * bz - az * by;
            double ny = az * bx - ax * bz;
            double nz = ax * by - ay * bx;
            double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Parallel or zero-length edges give no normal, so +Z is used instead and the division
            // below never divides by zero.
            if (length < 1e-12) { nx = 0; ny = 0; nz = 1; length = 1; }
            nx /= length; ny /= length; nz /= length;
            var positions = new float[12];
            var normals = new float[12];
            Put(positions, 0, ox, oy, oz);
            Put(positions, 1, ox + ax, oy + ay, oz + az);
            Put(positions, 2, ox + ax + bx, oy + ay + by, oz + az + bz);
            Put(positions, 3, ox + bx, oy + by, oz + bz);
            for (int i = 0; i < 4; i++) Put(normals, i, nx, ny, nz);
            var batch = new RenderBatch();
            batch.Positions = positions;
            batch.Normals = normals;
            batch.Indices = new[] { 0, 1, 2, 0, 2, 3 };
            batch.R = r; batch.G = g; batch.B = b;
            batch.ElementId = 0;
            // Bounds come from the four corners after the float cast, so they match the stored
            // positions exactly.
            batch.MinX = Math.Min(Math.Min(positions[0], positions[3]), Math.Min(positions[6], positions[9]));
            batch.MaxX = Math.Max(Math.Max(positions[0], positions[3]), Math.Max(positions[6], positions[9]));
            batch.MinY = Math.Min(Math.Min(positions[1], positions[4]), Math.Min(positions[7], positions[10]));
            batch.MaxY = Math.Max(Math.Max(positions[1], positions[4]), Math.Max(positions[7], positions[10]));
            batch.MinZ = Math.Min(Math.Min(positions[2], positions[5]), Math.Min(positions[8], positions[11]));
            batch.MaxZ = Math.Max(Math.Max(positions[2], positions[5]), Math.Max(positions[8], positions[11]));
            return batch;
        }

        static void Put(float[] array, int index, double x, double y, double z)
        {
            // Vertex index fills slots index*3 to index*3+2; for example, vertex 2 fills slots 6,
            // 7 and 8.
            array[index * 3] = (float)x;
            array[index * 3 + 1] = (float)y;
            array[index * 3 + 2] = (float)z;
        }

        /// <summary>
        /// Each read returns a new empty list, so items a caller adds are not seen by later reads.
        /// </summary>
        public static List<RenderBatch> NoDoors { get { return new List<RenderBatch>(); } }
        public static List<DoorInfo> NoDoorInfo { get { return new List<DoorInfo>(); } }
    }
}
