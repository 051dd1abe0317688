using System;
using Autodesk.Revit.DB;

namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    /// Per-vertex arrays in flat strides: 3 doubles per position and normal, 2 per UV, and
    /// MaxInfluences slots per vertex for bones. Apply blends without dividing by the weight sum,
    /// so NormaliseWeights must have run first.
    /// </summary>
    internal sealed class SkinnedMesh
    {
        public const int MaxInfluences = 4;

        public int VertexCount;

        /// <summary>Triangle indices into the vertex arrays -- the skin shares one topology.</summary>
        public int[] Indices;

        /// <summary>UVs, two doubles per vertex, V measured up the surface.</summary>
        public double[] TexCoords;

        /// <summary>Which part of the avatar a vertex belongs to (Avatar.Part).</summary>
        public int[] VertexMaterial;

        /// <summary>
        /// Which surface a covering vertex was projected from (Part.Surface*).
        /// </summary>
        public int[] VertexRegion;

        /// <summary>Rest positions, three doubles per vertex -- the morph is applied in here, then posed.</summary>
        public double[] RestPosition;

        /// <summary>Rest normals, three doubles per vertex.</summary>
        public double[] RestNormal;

        /// <summary>Per vertex: up to four bones, sorted by weight descending.</summary>
        public int[] BoneIndex;

        /// <summary>
        /// Parallel to BoneIndex with the same stride. After NormaliseWeights the used entries sum
        /// to one.
        /// </summary>
        public double[] BoneWeight;

        /// <summary>How many entries of BoneIndex/BoneWeight each vertex actually has.</summary>
        public byte[] Influences;

        /// <summary>Posed output, recomputed every frame.</summary>
        public XYZ[] Positions;

        /// <summary>Posed output.</summary>
        public Autodesk.Revit.DB.XYZ[] Normals;

        /// <summary>How the whole avatar is packed into its skin texture, for the tone-mapped skin path.</summary>
        public AtlasLayout Atlas;

        /// <summary>Rest-pose cross-section circumference of one whole skin, one entry per Part.Surface*.</summary>
        public double[] RegionCircumference;

        /// <summary>Rest-pose along-the-surface run of one whole skin, one entry per Part.Surface*.</summary>
        public double[] RegionRunLength;

        /// <summary>
        /// Contact-shadow amount, 0..1, one per vertex.
        /// </summary>
        public double[] VertexAo;

        /// <summary>
        /// Replaces every per-vertex array, so earlier contents are lost. Atlas, VertexAo and the
        /// region tables are left as they were.
        /// </summary>
        public void Allocate(int vertexCount)
        {
            VertexCount   = vertexCount;
            RestPosition  = new double[vertexCount * 3];
            RestNormal    = new double[vertexCount * 3];
            TexCoords     = new double[vertexCount * 2];
            VertexMaterial = new int[vertexCount];
            VertexRegion   = new int[vertexCount];
            BoneIndex     = new int[vertexCount * MaxInfluences];
            BoneWeight    = new double[vertexCount * MaxInfluences];
            Influences    = new byte[vertexCount];
            Positions     = new XYZ[vertexCount];
            Normals       = new XYZ[vertexCount];
        }

        public void Apply(Skeleton skeleton)
        {
            // Skin is indexed directly by BoneIndex, so every stored index must lie within it.
            // Influences must not exceed MaxInfluences, or a vertex reads the next vertex's slots.
            Transform3[] skin = skeleton.Skin;

            for (int v = 0; v < VertexCount; v++)
            {
                int p = v * 3;
                double rx = RestPosition[p], ry = RestPosition[p + 1], rz = RestPosition[p + 2];
                double nx = RestNormal[p], ny = RestNormal[p + 1], nz = RestNormal[p + 2];

                int b0 = v * MaxInfluences;
                int n  = Influences[v];

                // With zero or one influence the first bone applies at full weight, and its stored
                // weight is not read. This normal is transformed but not renormalised.
                if (n <= 1)
                {
                    // Most vertices are rigidly bound to one bone -- skip the per-influence loop.
                    Transform3 t = skin[BoneIndex[b0]];
                    Positions[v] = new XYZ(
                        t.A00 * rx + t.A01 * ry + t.A02 * rz + t.Tx,
                        t.A10 * rx + t.A11 * ry + t.A12 * rz + t.Ty,
                        t.A20 * rx + t.A21 * ry + t.A22 * rz + t.Tz);
                    Normals[v] = new XYZ(
                        t.A00 * nx + t.A01 * ny + t.A02 * nz,
                        t.A10 * nx + t.A11 * ny + t.A12 * nz,
                        t.A20 * nx + t.A21 * ny + t.A22 * nz);
                    continue;
                }

                double x = 0, y = 0, z = 0, tnx = 0, tny = 0, tnz = 0;

                for (int i = 0; i < n; i++)
                {
                    double w = BoneWeight[b0 + i];
                    // A zero weight adds nothing, so its transform lookup is skipped.
                    if (w == 0) continue;

                    Transform3 t = skin[BoneIndex[b0 + i]];

                    x += w * (t.A00 * rx + t.A01 * ry + t.A02 * rz + t.Tx);
                    y += w * (t.A10 * rx + t.A11 * ry + t.A12 * rz + t.Ty);
                    z += w * (t.A20 * rx + t.A21 * ry + t.A22 * rz + t.Tz);

                    // Normals ignore translation -- only their rotation part applies.
                    tnx += w * (t.A00 * nx + t.A01 * ny + t.A02 * nz);
                    tny += w * (t.A10 * nx + t.A11 * ny + t.A12 * nz);
                    tnz += w * (t.A20 * nx + t.A21 * ny + t.A22 * nz);
                }

                Positions[v] = new XYZ(x, y, z);

                // Blending rotations shortens the normal, so it is renormalised. If opposing bones
                // cancel it out, +Z is used rather than dividing by zero.
                double len = Math.Sqrt(tnx * tnx + tny * tny + tnz * tnz);
                Normals[v] = len > 1e-12
                    ? new XYZ(tnx / len, tny / len, tnz / len)
                    : new XYZ(0, 0, 1);
            }
        }

        /// <summary>
        /// Sets the vertex's bone weights, sorted descending, to sum to one.
        /// A vertex with no usable influence falls back to full weight on its first bone,
        /// so the failure is mild rather than a stray vertex left at the origin.
        /// </summary>
        public void NormaliseWeights()
        {
            for (int v = 0; v < VertexCount; v++)
            {
                int b0 = v * MaxInfluences;
                int n  = Influences[v];

                // Full weight goes to whatever bone index slot 0 already holds.
                if (n <= 0)
                {
                    Influences[v] = 1;
                    BoneWeight[b0] = 1.0;
                    continue;
                }

                // Sort by weight descending -- the skin assumes it.
                for (int i = 0; i < n - 1; i++)
                    for (int j = 0; j < n - 1 - i; j++)
                        if (BoneWeight[b0 + j] < BoneWeight[b0 + j + 1])
                        {
                            // The index is swapped along with its weight so each pair stays
                            // together.
                            double w = BoneWeight[b0 + j];
                            BoneWeight[b0 + j] = BoneWeight[b0 + j + 1];
                            BoneWeight[b0 + j + 1] = w;

                            int idx = BoneIndex[b0 + j];
                            BoneIndex[b0 + j] = BoneIndex[b0 + j + 1];
                            BoneIndex[b0 + j + 1] = idx;
                        }

                // Below 2% a bone's weight is invisible, but every influence costs a
                // transform per vertex on the posing path. Drop them and renormalise the rest.
                double sum = 0.0;
                int kept = 0;
                for (int i = 0; i < n; i++)
                {
                    // The weights are sorted by now, so the first one under 0.02 ends the run;
                    // everything after it is smaller.
                    if (BoneWeight[b0 + i] < 0.02) break;
                    sum += BoneWeight[b0 + i];
                    kept++;
                }
                // If every weight is under 0.02, only the largest is kept. Example: 0.6, 0.3, 0.01
                // keeps two with sum 0.9, giving 0.667 and 0.333.
                if (kept == 0) { kept = 1; sum = BoneWeight[b0]; }

                // A zero or negative total cannot be normalised, so full weight goes to the first
                // bone.
                if (sum <= 1e-12)
                {
                    BoneWeight[b0] = 1.0;
                    Influences[v] = 1;
                    continue;
                }

                for (int i = 0; i < kept; i++) BoneWeight[b0 + i] /= sum;
                // Dropped slots are zeroed and reset to bone 0.
                for (int i = kept; i < MaxInfluences; i++) { BoneWeight[b0 + i] = 0.0; BoneIndex[b0 + i] = 0; }
                Influences[v] = (byte)kept;
            }
        }

        public double AverageInfluences
        {
            get
            {
                if (VertexCount == 0) return 0;
                // Summed in a long. An empty mesh reports 0 rather than dividing by zero.
                long total = 0;
                for (int v = 0; v < VertexCount; v++) total += Influences[v];
                return (double)total / VertexCount;
            }
        }
    }
}
