namespace DalviRo.Avatar.Character
{
    /// <summary>
    /// Un intervallo contiguo di indici disegnato con un solo materiale.
    /// </summary>
    internal sealed class Submesh
    {
        public string Name = "";
        /// <summary>
        /// Index into CharacterAsset.Materials.
        /// </summary>
        public int Material;
        /// <summary>
        /// IndexStart and IndexCount are measured in entries of CharacterAsset.Index, not in
        /// triangles.
        /// </summary>
        public int IndexStart;
        public int IndexCount;

        // --- sfera di delimitazione ------------------------------------------
        public float Cx;
        /// <summary>
        /// The centre is the mean of the indexed positions. Radius reaches the furthest of them.
        /// </summary>
        public float Cy;
        public float Cz;
        public float Radius;

        /// <summary>
        /// Integer division. A count that is not a multiple of three loses the remainder.
        /// </summary>
        public int TriangleCount { get { return IndexCount / 3; } }
    }
}
