using Autodesk.Revit.DB;

namespace DalviRo.Avatar.Core
{
    /// <summary>
    /// Chi guida il movimento dell'avatar, passo dopo passo.
    /// </summary>
    internal interface IAvatarDriver
    {
        /// <summary>
        /// Avanza il driver di <paramref name="dt"/> secondi a partire dallo stato
        /// attuale dell'avatar.
        /// </summary>
        void Step(double dt, XYZ position, double heading, double speed,
                  DriverCommand command);

        /// <summary>
        /// True quando il driver non ha piu' nulla da fare.
        /// </summary>
        bool Finished { get; }
    }
}
