namespace DalviRo.Avatar.Character
{
    /// <summary>
    /// Una texture BGRA con il nome della mappa che la usa.
    /// </summary>
    internal sealed class CharacterTexture
    {
        /// <summary>
        /// For a submesh texture this equals its material's BaseColorMap, which is how the two are
        /// matched.
        /// </summary>
        public string Name = "";
        public byte[] Bgra;
        public int Width;
        public int Height;
        /// <summary>
        /// Colour data, so sRGB by default.
        /// </summary>
        public bool SRgb = true;
    }
}
