using System.Collections.Generic;

namespace DalviRo.Avatar.Scene
{
    /// <summary>
    /// Un livello in pianta: segmenti di muro, stanze ed estensione.
    /// </summary>
    internal sealed class PlanLevel
    {
        /// <summary>
        /// Nome del livello.
        /// </summary>
        public string Name = "";

        /// <summary>
        /// Quota del livello.
        /// </summary>
        public double Elevation;

        /// <summary>
        /// Segmenti di muro, <b>x1,y1,x2,y2</b> ciascuno.
        /// </summary>
        public float[] Walls = new float[0];
        /// <summary>
        /// Four floats per segment; integer division drops a trailing partial group, so 10 floats
        /// give 2 segments.
        /// </summary>
        public int WallSegments { get { return Walls.Length / 4; } }

        /// <summary>
        /// Le stanze, un array di float ciascuna.
        /// </summary>
        public List<float[]> Rooms = new List<float[]>();

        /// <summary>
        /// Estensione del livello.
        /// </summary>
        public double MinX = double.MaxValue, MinY = double.MaxValue, MaxX = double.MinValue, MaxY = double.MinValue;

        public bool IsEmpty { get { return Walls.Length == 0 && Rooms.Count == 0; } }
        /// <summary>
        /// When empty, centre and span are 0 instead of being computed from the extent, which
        /// starts at MaxValue and MinValue.
        /// </summary>
        public double CenterX       { get { return IsEmpty ? 0 : (MinX + MaxX) * 0.5; } }
        public double CenterY       { get { return IsEmpty ? 0 : (MinY + MaxY) * 0.5; } }
        public double SpanX         { get { return IsEmpty ? 0 : MaxX - MinX; } }
        public double SpanY         { get { return IsEmpty ? 0 : MaxY - MinY; } }
    }
}
