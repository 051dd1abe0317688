namespace DalviRo.Licensing
{
    /// <summary>
    /// The one place a licence's type is turned into the words a user sees.
    ///
    /// Centralising the wording means a new plan is one edit, and no dialog can drift.
    /// </summary>
    public static class PlanNames
    {
        /// <summary>The plan's name as it should read in a sentence.</summary>
        /// <remarks>
        /// <c>Unknown</c> names itself rather than printing "Unknown" in a dialog.
        /// </remarks>
        public static string Display(LicenseType type)
        {
            switch (type)
            {
                case LicenseType.MultiUser:
                    return "Multi User";
                case LicenseType.Unknown:
                    return "Unrecognised plan";
                default:
                    // Other values print their enum name, so a new multi-word type needs its own
                    // case here to read well.
                    return type.ToString();
            }
        }
    }
}
