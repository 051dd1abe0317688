using System;
using System.IO;
using Autodesk.Revit.UI;
using DalviRo.Avatar.Util;
using DalviRo.Licensing;

namespace DalviRo.Avatar.Core
{
    /// <summary>
    /// The licence check in front of every licensed command. Help and Settings stay outside it,
    /// so a key can always be entered.
    /// </summary>
    internal static class AvatarLicense
    {
        /// <summary>
        /// True when the Avatar licence is valid. Otherwise the user is told why here, and the
        /// command only has to cancel.
        /// </summary>
        public static bool EnsureValid(UIApplication uiApp)
        {
            string why;
            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
                // Unlike the silent check at start-up, this one may go online.
                LicenseOutcome outcome = new LicenseManager(AvatarApp.ProductId, version).ValidateLicenseAsync(true).GetAwaiter().GetResult();
                if (outcome.IsValid) return true;
                why = LicenseMessages.ForOutcome(outcome);
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is InvalidDataException)
            {
                // The loader's two faults: the config is missing or unreadable, an installation
                // problem rather than a licence one.
                Log.Error("AvatarLicense.EnsureValid", ex);
                why = Strings.LicenseConfigMissing;
            }
            catch (Exception ex)
            {
                Log.Error("AvatarLicense.EnsureValid", ex);
                why = Strings.LicenseCheckFailed;
            }

            TaskDialog.Show(Strings.AppTitle, why);
            return false;
        }
    }
}
