/*
 * Adds text project parameters to a Revit document and writes string values into them on family
 * instances. EnsureBwicParameters calls EnsureTextParameter once or twice. Each call returns early
 * if a binding with that name already exists. Otherwise it gets or creates the definition in the
 * application's shared parameter file and binds it to Generic Models as an instance parameter.
 * WriteValue and WriteValueIfPresent then look the parameter up on an instance and set it. Revit
 * rejects document changes outside an open transaction, so callers need one around the ensure and
 * write calls.
 */
using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace DalviRo.BWICExtractor.Core
{
    internal static class ParameterService
    {
        /// <summary>
        /// Scans every binding in the document and compares names case-insensitively, so
        /// "bwic_dataextract" matches "BWIC_DataExtract".
        /// </summary>
        public static bool ParameterExists(Document doc, string parameterName)
        {
            DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
            // Reset puts the iterator before the first entry, so the first MoveNext lands on it.
            iterator.Reset();

            while (iterator.MoveNext())
            {
                Definition? definition = iterator.Key;
                if (definition != null
                    && string.Equals(definition.Name, parameterName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public static void EnsureTextParameter(
            Document doc,
            Application app,
            string parameterName,
            string description)
        {
            // A same-named binding ends the call without checking its data type or the categories
            // it covers.
            if (ParameterExists(doc, parameterName))
            {
                return;
            }

            DefinitionFile sharedParameterFile = GetOrCreateSharedParameterFile(app);
            // The group is fetched by name and created only when absent, so repeated calls reuse
            // one group.
            DefinitionGroup group = sharedParameterFile.Groups.get_Item("RaldaLia")
                ?? sharedParameterFile.Groups.Create("RaldaLia");

            // A definition already in the shared file is reused rather than recreated, so
            // documents that bind it share one definition.
            ExternalDefinition? definition = group.Definitions.get_Item(parameterName) as ExternalDefinition;
            if (definition == null)
            {
                ExternalDefinitionCreationOptions options =
                    new(parameterName, SpecTypeId.String.Text)
                    {
                        Visible = true,
                        UserModifiable = true,
                        Description = description
                    };

                definition = group.Definitions.Create(options) as ExternalDefinition;
            }

            // Reached when Create returns something other than an external definition.
            if (definition == null)
            {
                throw new InvalidOperationException(
                    $"Unable to create the {parameterName} shared parameter definition.");
            }

            // Only the Generic Models category is bound, so instances of other categories won't
            // carry the parameter; WriteValue's error message covers that case.
            CategorySet categorySet = app.Create.NewCategorySet();
            categorySet.Insert(doc.Settings.Categories.get_Item(BuiltInCategory.OST_GenericModel));

            InstanceBinding binding = app.Create.NewInstanceBinding(categorySet);

            doc.ParameterBindings.Insert(definition, binding, GroupTypeId.Data);
        }
        /// <summary>
        /// The count parameter is created only when includeTotalCount is true; the first parameter
        /// is always ensured.
        /// </summary>
        public static void EnsureBwicParameters(Document doc, Application app, bool includeTotalCount)
        {
            EnsureTextParameter(
                doc,
                app,
                "BWIC_DataExtract",
                "Element name(s) of element(s) intersecting this BWIC opening, quoted and comma-separated. Written by Syvonor - BWIC Extractor.");

            if (includeTotalCount)
            {
                EnsureTextParameter(
                    doc,
                    app,
                    "BWIC_DataExtract_MEPTotCounts",
                    "Number of MEP elements intersecting this BWIC opening. Only MEP categories are counted; a pipe or duct and its own insulation count as one. Written by Syvonor - BWIC Extractor.");
            }
        }

        /// <summary>
        /// Reports NotPresent or ReadOnly instead of throwing, so callers can skip instances where
        /// the parameter is missing or locked.
        /// </summary>
        public static ParameterWrite WriteValueIfPresent(FamilyInstance bwicInstance, string parameterName, string value)
        {
            Parameter? parameter = bwicInstance.LookupParameter(parameterName);

            if (parameter == null)
            {
                return ParameterWrite.NotPresent;
            }

            if (parameter.IsReadOnly)
            {
                return ParameterWrite.ReadOnly;
            }

            parameter.Set(value);
            return ParameterWrite.Written;
        }
        /// <summary>
        /// Does the same checks as WriteValueIfPresent but throws, naming the element id, when the
        /// parameter is missing or read-only.
        /// </summary>
        public static void WriteValue(
    FamilyInstance bwicInstance,
            string parameterName,
            string value)
        {
            Parameter? parameter = bwicInstance.LookupParameter(parameterName);

            if (parameter == null)
            {
                throw new InvalidOperationException(
                    $"{parameterName} parameter not found on element {bwicInstance.Id.Value} after creation. " +
                    "The parameter may not be bound to this instance's category.");
            }

            if (parameter.IsReadOnly)
            {
                throw new InvalidOperationException(
                    $"{parameterName} parameter is read-only on element {bwicInstance.Id.Value}.");
            }

            parameter.Set(value);
        }

        private static DefinitionFile GetOrCreateSharedParameterFile(Application app)
        {
            // An unset path is replaced with a file under the user's roaming AppData folder. This
            // changes the application-wide shared parameter path, not just this document's.
            if (string.IsNullOrWhiteSpace(app.SharedParametersFilename))
            {
                string folder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "RaldaLia");

                System.IO.Directory.CreateDirectory(folder);

                string filePath = System.IO.Path.Combine(folder, "RaldaLia_SharedParameters.txt");

                // Creates an empty file only when none exists, so definitions already in the file
                // are kept.
                if (!System.IO.File.Exists(filePath))
                {
                    System.IO.File.WriteAllText(filePath, string.Empty);
                }

                app.SharedParametersFilename = filePath;
            }

            // A null result means the file at the configured path couldn't be opened, which is
            // turned into an exception naming that path.
            DefinitionFile file = app.OpenSharedParameterFile();

            if (file == null)
            {
                throw new InvalidOperationException(
                    "Could not open or create the shared parameter file at '" + app.SharedParametersFilename + "'.");
            }

            return file;
        }
    }
}
