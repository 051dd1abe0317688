namespace DalviRo.Avatar.Rendering
{
    /// <summary>The kinds of term a <see cref="ShapeField"/> sums.</summary>
    internal enum ShapeMode
    {
        Bump,
        Harmonic,
        Box
    }

    /// <summary>
    /// One windowed term of a <see cref="ShapeField"/>. U is the angle (turns) or the harmonic's
    /// phase; Spread is the bump's reach, the harmonic's order or the box exponent; the term acts
    /// on [Z0, Z1] fading out over Fade either side, scaled by Amp.
    /// </summary>
    internal struct ShapeTerm
    {
        public ShapeMode Mode;
        public double U;
        public double Spread;
        public double Z0, Z1;
        public double Fade;
        public double Amp;
    }
}
