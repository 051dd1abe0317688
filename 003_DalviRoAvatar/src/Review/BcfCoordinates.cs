namespace DalviRo.Avatar.Review
{
    /// <summary>
    /// The coordinate system BCF viewpoints are written in and read from: Revit's internal
    /// origin, the shared coordinates of the active location, or the project base point.
    /// </summary>
    internal enum BcfCoordinates { Internal, Shared, ProjectBasePoint }
}
