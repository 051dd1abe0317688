using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace DalviRo.Avatar.Core
{
    /// <summary>
    /// Interroga la geometria del modello con raggi.
    /// </summary>
    internal interface IRayProbe
    {
        /// <summary>Numero di raycast sparati dall'ultimo reset.</summary>
        int RaycastCount { get; }

        /// <summary>
        /// Sets RaycastCount back to zero, so it counts only the rays cast since this call.
        /// </summary>
        void ResetCounters();

        /// <summary>Distance to the first hit within <paramref name="maxDistance"/>.</summary>
        bool Raycast(XYZ origin, XYZ direction, double maxDistance, out double distance);

        /// <summary>
        /// Raycast used for the camera.
        /// </summary>
        bool RaycastForCamera(XYZ origin, XYZ direction, double maxDistance,
                              out double distance);

        /// <summary>
        /// Tube test: a ball of <paramref name="radius"/> travelling along the
        /// segment, for the camera.
        /// </summary>
        bool SweepSphereForCamera(XYZ origin, XYZ direction, double radius,
                                  double maxDistance, out double distance);

        /// <summary>
        /// Top of the walkable surface under <paramref name="x"/>,<paramref name="y"/>.
        /// </summary>
        bool GroundHeight(double x, double y, double refZ, double upProbe, double downProbe, out double groundZ);
    }

    /// <summary>
    /// Accesso ai triangoli del modello vicino a un punto.
    /// </summary>
    internal interface ITriangleProbe
    {
        /// <summary>
        /// Adds the indices of triangles near centre to the given list. Those indices are the ones
        /// GetTriangle, IsStair and GroundTriangle accept.
        /// </summary>
        void CollectNear(XYZ centre, double radius, List<int> into);
        bool GetTriangle(int t, out XYZ a, out XYZ b, out XYZ c);
        bool IsStair(int t);

        /// <summary>Like <see cref="IRayProbe.GroundHeight"/>, plus the triangle it landed on.</summary>
        bool GroundTriangle(double x, double y, double refZ, double upProbe, double downProbe,
                            out double groundZ, out int triangle);
    }
}
