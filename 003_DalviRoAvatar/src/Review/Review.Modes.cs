namespace DalviRo.Avatar.Review
{
    /// <summary>What a click in the 3D review does: move about, measure, or place a markup.</summary>
    internal enum ReviewMode { Navigate, Measure, Markup }

    /// <summary>
    /// The measurement a pick sequence makes. Angle takes three points with the vertex in the
    /// middle; the others take two.
    /// </summary>
    internal enum MeasureKind { PointToPoint, Horizontal, Vertical, Xyz, ElementDistance, Angle }
}
