using System;
using System.Collections.Generic;

namespace DalviRo.Avatar.Scene
{
    /// <summary>
    /// Un lotto geometrico: vertici, normali e indici, una sola tinta per
    /// tutto il lotto.
    /// </summary>
    internal sealed class RenderBatch
    {
        /// <summary>
        /// Three floats per vertex, x y z, so VertexCount is Positions.Length / 3. A null array
        /// counts as zero vertices.
        /// </summary>
        public float[] Positions;
        public float[] Normals;
        /// <summary>
        /// Three indices per triangle, so TriangleCount is Indices.Length / 3. A null array counts
        /// as zero triangles.
        /// </summary>
        public int[]   Indices;
        public byte    R, G, B;

        /// <summary>Id dell'elemento Revit da cui viene il lotto.</summary>
        public long ElementId;

        /// <summary>Codifica dell'X-ray del lotto (vedi <see cref="XRayCategories"/>).</summary>
        public byte    XRay;

        /// <summary>Vetro: pareti cortina, facciate continue, vetrate, lucernari.</summary>
        public bool    Glass;

        /// <summary>Scatola di ingombro del lotto.</summary>
        public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;

        public int VertexCount { get { return Positions != null ? Positions.Length / 3 : 0; } }
        public int TriangleCount { get { return Indices != null ? Indices.Length / 3 : 0; } }

        // --- Ingombro (per collisione, frustum e selezione) ---
        public double CenterX { get { return (MinX + MaxX) * 0.5; } }
        public double CenterY { get { return (MinY + MaxY) * 0.5; } }
        public double CenterZ { get { return (MinZ + MaxZ) * 0.5; } }
        /// <summary>
        /// This is half the box diagonal: a sphere of this radius around the centre encloses the
        /// whole box. A 2 x 2 x 1 box gives sqrt(1 + 1 + 0.25) = 1.5.
        /// </summary>
        public double Radius
        {
            get
            {
                double dx = (MaxX - MinX) * 0.5, dy = (MaxY - MinY) * 0.5, dz = (MaxZ - MinZ) * 0.5;
                return Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
        }
    }

    /// <summary>
    /// Soup triangolare statico per la collisione. Ogni triangolo puo' portare
    /// l'id dell'elemento, l'id del link e un flag.
    /// </summary>
    internal sealed class CollisionSoup
    {
        public float[] Vertices;   // x,y,z interleaved
        public long[]  ElementIds; // opzionale, uno per triangolo
        /// <summary>Id del link di provenienza, uno per triangolo.</summary>
        public long[]  LinkIds;
        /// <summary>Bit per triangolo: <see cref="FlagStair"/>, <see cref="FlagSeeThrough"/>,
        /// <see cref="FlagWindow"/>. Opzionale.</summary>
        public byte[]  Flags;

        /// <summary>
        /// The bits combine, so a stair triangle that is also see-through has flag 3. Test the
        /// flags with a mask, not with equality.
        /// </summary>
        public const byte FlagStair = 1;
        public const byte FlagSeeThrough = 2;
        /// <summary>Windows and curtain panels, which the rain's view ray looks through.</summary>
        public const byte FlagWindow = 4;
        public int     Count; // numero di triangoli

        public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;

        /// <summary>
        /// Count, not the array lengths, gives the number of triangles. A soup with arrays but
        /// Count 0 is empty.
        /// </summary>
        public bool IsEmpty { get { return Vertices == null || Count == 0; } }
    }

    /// <summary>
    /// Una porta apribile.
    /// </summary>
    internal sealed class DoorInfo
    {
        public long   ElementId;
        public long   LinkId;

        // Intervallo del pannello dentro la collisione della scena.
        public int    CollisionStart;
        public int    CollisionCount;

        // In pianta.
        public double HingeX, HingeY;   // spigolo del pannello sul cardine
        public double FacingX, FacingY; // fuori, lungo la normale in pianta

        public double CenterX, CenterY, CenterZ; // interazione col mouse
        public double Width;

        // Apertura corrente e bersaglio tra porta aperta e chiusa.
        public bool   IsOpen;
        public double AngleRadians;
        public double TargetRadians;

        /// <summary>Lotto della porta: -1 se non lo ha.</summary>
        public int    BatchIndex = -1;
    }

    /// <summary>Una sorgente di luce: posizione, colore e raggio d'influenza.</summary>
    internal sealed class SceneLight
    {
        public double X, Y, Z;
        public double R, G, B;
        public double Range;
    }

    /// <summary>
    /// Scena per Avatar: lotti di rendering, porte, luci e collisione, con le
    /// statistiche della costruzione.
    /// </summary>
    internal sealed class SceneModel
    {

        public int    RenderTriangles;
        public int    RenderVertices;
        public int    ElementsProcessed; // elementi modello visitati
        public int    ElementsSkipped;
        public int    ElementsBoxed;     // approssimati da un parallelepipedo
        public int    ElementsNoCollision;
        public bool   TruncatedByLimit;
        public double BuildSeconds;

        public int    ChunkCount;

        /// <summary>Colori distinti nella scena.</summary>
        public int    ColorCount;

        public bool IsEmpty
        {
            // Door panels alone make the scene non-empty, because they live in DoorBatches and not
            // in Batches.
            get { return (Batches == null || Batches.Count == 0) && (DoorBatches == null || DoorBatches.Count == 0); }
        }

        /// <summary>
        /// Lights may be null and then counts as zero. Collision, Batches and Doors are read
        /// directly. N0 groups digits by the current culture.
        /// </summary>
        public string Summary()
        {
            return RenderTriangles.ToString("N0") + " tri rendering / " +
                   Collision.Count.ToString("N0") + " tri collisione, " +
                   Batches.Count + " lotti + " + Doors.Count + " porte + " + (Lights == null ? 0 : Lights.Count) + " luci, " +
                   ElementsProcessed.ToString("N0") + " elementi (" +
                   ElementsBoxed.ToString("N0") + " approssimati a box, " +
                   ElementsNoCollision.ToString("N0") + " senza collisione), " +
                   BuildSeconds.ToString("0.0") + " s" +
                   (TruncatedByLimit ? " [limite raggiunto]" : "");
        }

        /// <summary>
        /// Static batches only. Door panels are kept apart in DoorBatches.
        /// </summary>
        public System.Collections.Generic.List<RenderBatch> Batches = new System.Collections.Generic.List<RenderBatch>();

        /// <summary>Ante di porta a parte.</summary>
        public System.Collections.Generic.List<RenderBatch> DoorBatches = new System.Collections.Generic.List<RenderBatch>();

        /// <summary>Le porte apribili della scena.</summary>
        public System.Collections.Generic.List<DoorInfo> Doors = new System.Collections.Generic.List<DoorInfo>();

        /// <summary>Le luci della scena.</summary>
        public System.Collections.Generic.List<SceneLight> Lights = new System.Collections.Generic.List<SceneLight>();
        public CollisionSoup    Collision = new CollisionSoup();
    }
}
