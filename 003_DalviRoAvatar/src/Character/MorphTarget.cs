namespace DalviRo.Avatar.Character
{
    /// <summary>
    /// Spostamenti di posizione e normale per un insieme di vertici.
    /// </summary>
    internal sealed class MorphTarget
    {
        public string Name = "";
        public int[] Vertex = new int[0];
        public float[] DeltaPosition = new float[0];
        public float[] DeltaNormal = new float[0];

        /// <summary>
        /// The number of affected vertices. The delta arrays are not checked against it here.
        /// </summary>
        public int Count { get { return Vertex.Length; } }
    }
}
