using System;
using System.IO;
using Newtonsoft.Json;

namespace DalviRo.Licensing
{
    /// <summary>
    /// Reads the licence server config that ships beside the licensing DLL.
    /// </summary>
    public static class LicenseConfigLoader
    {
        /// <summary>
        /// Loads the config by file name. A bare name is looked for beside this DLL only, where
        /// the installer puts it. Throws when the file is missing or is not a readable config,
        /// since no licence work can go on without it.
        /// </summary>
        public static LicenseServerConfig Load(string fileName)
        {
            var path = Resolve(fileName);
            if (path == null)
            {
                throw new FileNotFoundException(
                    "The licensing configuration file " + fileName + " is missing. It should sit next to the plug-in DLL.",
                    fileName);
            }

            LicenseServerConfig config;
            try
            {
                config = JsonConvert.DeserializeObject<LicenseServerConfig>(File.ReadAllText(path));
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
            {
                throw Unreadable(fileName, ex.Message, ex);
            }

            return config ?? throw Unreadable(fileName, "the file is empty.", null);
        }

        private static InvalidDataException Unreadable(string fileName, string reason, Exception inner) =>
            new InvalidDataException("The licensing configuration file " + fileName + " is unreadable: " + reason, inner);

        private static string Resolve(string fileName)
        {
            var dllDirectory = Path.GetDirectoryName(typeof(LicenseConfigLoader).Assembly.Location);
            var besideDll = string.IsNullOrEmpty(dllDirectory) ? null : Path.Combine(dllDirectory, fileName);
            return besideDll != null && File.Exists(besideDll) ? besideDll : null;
        }
    }
}
