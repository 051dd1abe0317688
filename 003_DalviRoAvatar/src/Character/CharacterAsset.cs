using System;
using DalviRo.Avatar.Rendering;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Character
{
    // Il personaggio pronto per il renderer: geometria, ossa, sottogruppi,
    // materiali e texture in un formato unico, indipendentemente da dove provenga.
    //
    //   - Gli indici sono raggruppati per sottogruppo di materiale.
    //   - Ogni sottogruppo ha un materiale.
    //   - Il materiale dice come va' ombreggiato: pelle, tessuto, capelli, scarpe.
    //   - Alpha test e backface culling sono impostati per materiale.
    internal sealed class CharacterAsset
    {
        public string Name = "";
        public int VertexCount;
        public int BoneCount;

        // --- geometria per ogni vertice ---------------------------------------
        public float[] Position = new float[0];
        /// <summary>
        /// Strides per vertex: Position and Normal 3, Tangent 4, TexCoord 2, BoneIndex and
        /// BoneWeight 4. Validate enforces these.
        /// </summary>
        public float[] Normal = new float[0];

        /// <summary>
        /// Direzione della tangente, w lateralita' in +-1.
        /// La binormale e' cross(normal, tangent) * w.
        /// </summary>
        public float[] Tangent = new float[0];

        public float[] TexCoord = new float[0];
        /// <summary>
        /// Four bone influences per vertex. Unused slots hold bone 0 with weight 0.
        /// </summary>
        public ushort[] BoneIndex = new ushort[0];
        public float[] BoneWeight = new float[0];

        // --- topologia -------------------------------------------------------
        public int[] Index = new int[0];
        public Submesh[] Submeshes = new Submesh[0];

        // --- ossa -----------------------------------------------------------
        public int[] BoneParent = new int[0];
        public Transform3[] InverseBind = new Transform3[0];

        // --- spostamenti regionali -------------------------------------------
        public MorphTarget[] Morphs = new MorphTarget[0];

        /// <summary>
        /// Come va' ombreggiato ogni sottogruppo.
        /// </summary>
        public CharacterMaterial[] Materials = new CharacterMaterial[0];

        /// <summary>Texture per sottogruppo. Vuoto quando si usa ColorAtlas.</summary>
        public CharacterTexture[] Textures = new CharacterTexture[0];
        public byte[] ColorAtlas;
        public int AtlasWidth;
        public int AtlasHeight;
        public byte[] NormalAtlas { get; set; }

        // --- riquadro di delimitazione --------------------------------------
        public float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;

        /// <summary>Semidiagonale del riquadro di delimitazione.</summary>
        public float BoundingRadius;

        /// <summary>
        /// Integer division. Validate reports an index count that is not a multiple of three.
        /// </summary>
        public int TriangleCount { get { return Index.Length / 3; } }

        /// <summary>
        /// Verifica che l'asset sia internamente coerente.
        /// Restituisce null se valido, altrimenti il primo problema trovato.
        /// </summary>
        public string Validate()
        {
            // Checks run in this order and the first failure is returned, so later checks can
            // assume the array lengths are right.
            if (VertexCount <= 0) { return "nessun vertice"; }
            if (Position.Length != VertexCount * 3) { return "Position: lunghezza errata"; }
            if (Normal.Length != VertexCount * 3) { return "Normal: lunghezza errata"; }
            if (Tangent.Length != VertexCount * 4) { return "Tangent: lunghezza errata"; }
            if (TexCoord.Length != VertexCount * 2) { return "TexCoord: lunghezza errata"; }
            if (BoneIndex.Length != VertexCount * 4) { return "BoneIndex: lunghezza errata"; }
            if (BoneWeight.Length != VertexCount * 4) { return "BoneWeight: lunghezza errata"; }
            if (Index.Length % 3 != 0) { return "indici non multipli di tre"; }
            if (InverseBind.Length != BoneCount) { return "InverseBind: lunghezza errata"; }

            for (int f = 0; f < Index.Length; f++)
            {
                if (Index[f] < 0 || Index[f] >= VertexCount)
                {
                    return "indice " + f + " fuori intervallo (" + Index[f] + ")";
                }
            }

            for (int i = 0; i < VertexCount; i++)
            {
                int ioff = i * 4;
                double sum = 0.0;
                for (int k = 0; k < 4; k++)
                {
                    // A bone index must be below BoneCount. Each vertex's weights must be
                    // non-negative, not NaN, and sum to 1 within 1e-3.
                    if (BoneIndex[ioff + k] >= BoneCount) { return "vertice " + i + ": osso " + BoneIndex[ioff + k] + " fuori intervallo"; }
                    float wgt = BoneWeight[ioff + k];
                    if (wgt < 0f || float.IsNaN(wgt)) { return "vertice " + i + ": peso non valido"; }
                    sum += wgt;
                }
                if (Math.Abs(sum - 1.0) > 1e-3)
                {
                    return "vertice " + i + ": i pesi sommano a " + sum.ToString("0.0000");
                }

                int o = i * 4;
                // Any unit tangent written by the loader passes. Only lengths below 0.5 are
                // rejected.
                if (Math.Sqrt(Tangent[o] * Tangent[o] + Tangent[o + 1] * Tangent[o + 1] + Tangent[o + 2] * Tangent[o + 2]) < 0.5)
                {
                    return "vertice " + i + ": tangente degenere";
                }
                if (Tangent[o + 3] != 1f && Tangent[o + 3] != -1f)
                {
                    return "vertice " + i + ": lateralita' della tangente non e' +-1";
                }
            }

            int covered = 0;
            // Coverage is checked by comparing the summed IndexCount of all submeshes with the
            // index length.
            for (int p = 0; p < Submeshes.Length; p++) { covered += Submeshes[p].IndexCount; }
            if (covered != Index.Length)
            {
                return "i sottogruppi non coprono tutti i triangoli";
            }

            return null;
        }

        public override string ToString()
        {
            return Name
                + ": " + VertexCount + " vertici, " + TriangleCount + " triangoli, "
                + Submeshes.Length + " sottogruppi, " + Materials.Length + " materiali, "
                + (Textures.Length != 0 ? Textures.Length + " texture cotte, " : "atlante, ")
                + BoneCount + " ossa";
        }
    }
}
