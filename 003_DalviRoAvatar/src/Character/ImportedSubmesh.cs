namespace DalviRo.Avatar.Character
{
    /// <summary>
    /// Un sottogruppo importato: il suo tipo di materiale e la sua texture.
    /// </summary>
    internal sealed class ImportedSubmesh
    {
        public string Name = "";
        public MaterialKind Kind;
        /// <summary>
        /// When true, the loader turns on alpha test and double-sided drawing for this submesh.
        /// </summary>
        public bool HasAlpha;
        /// <summary>
        /// A null buffer, or a width or height of zero or less, means no texture is created for
        /// this submesh.
        /// </summary>
        public byte[] Bgra;
        public int Width;
        public int Height;
    }
}
