namespace DalviRo.Avatar.Escape
{
    /// <summary>
    /// What NavGrid asks of the building while it searches: where the floor is, whether the body
    /// fits, and whether the way between two points is open. Coordinates are in feet, z at the
    /// feet.
    /// </summary>
    internal interface INavProbe
    {
        /// <summary>
        /// The floor under (x, y) between refZ + up and refZ - down, and whether it is a stair.
        /// </summary>
        bool Ground(double x, double y, double refZ, double up, double down,
            out double groundZ, out bool stair);

        /// <summary>Whether a standing body fits at the point.</summary>
        bool Fits(double x, double y, double z);

        /// <summary>Whether the straight step between the two points is free.</summary>
        bool Clear(double x0, double y0, double z0, double x1, double y1, double z1);

        /// <summary>Whether the body, widened by inflate, passes between the two points.</summary>
        bool Wide(double x0, double y0, double z0, double x1, double y1, double z1,
            double inflate);

        /// <summary>
        /// The point moved sideways to the middle between the walls either side of the unit
        /// heading (tx, ty); false when it should stay where it is.
        /// </summary>
        bool Center(double x, double y, double z, double tx, double ty, double reach,
            out double cx, out double cy);

        /// <summary>The extra cost of standing at the point, 0 when there is none.</summary>
        double Toll(double x, double y, double z);
    }
}
