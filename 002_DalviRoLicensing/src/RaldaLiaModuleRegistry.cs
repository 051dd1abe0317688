using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace DalviRo.Licensing
{
    /// <summary>
    /// One RaldaLia plug-in, as the launcher's plug-ins tab lists it.
    ///
    /// Plain data - the rendering of an entry is display logic and does not belong in
    /// a shared library that every plug-in references.
    /// </summary>
    public sealed class RaldaLiaModule
    {
        public RaldaLiaModule(
            string productId,
            string displayName,
            string tagline,
            string version,
            string builtForRevitVersion)
        {
            if (string.IsNullOrWhiteSpace(productId))
            {
                throw new ArgumentException("A module needs a product id.", nameof(productId));
            }

            ProductId = productId;
            DisplayName = displayName ?? productId;
            Tagline = tagline ?? string.Empty;
            // The same fallbacks are applied in ReadPresenceFiles, so a module built from a
            // presence file matches one built in memory.
            Version = version ?? "0.0.0.0";
            BuiltForRevitVersion = builtForRevitVersion ?? string.Empty;
        }

        /// <summary>Stable backend id, e.g. "dm.bwic" - matches a LicenseManager's ProductId.</summary>
        public string ProductId { get; }

        /// <summary>What the plug-in is called to a user.</summary>
        public string DisplayName { get; }

        /// <summary>One line saying what it does, shown under the name.</summary>
        public string Tagline { get; }

        public string Version { get; }

        /// <summary>
        /// The Revit version this module was built for. Informational only.
        /// </summary>
        public string BuiltForRevitVersion { get; }
    }

    /// <summary>
    /// How the launcher learns which RaldaLia plug-ins are loaded.
    ///
    /// Presence is taken from what a plug-in registers about itself. Each plug-in
    /// reports its own product and version from its own add-in entry point, at the
    /// moment it actually loads.
    /// </summary>
    public static class RaldaLiaModuleRegistry
    {
        private static readonly object Gate = new object();
        private static readonly List<RaldaLiaModule> Local = new List<RaldaLiaModule>();

        // One presence file per product, under the user's local application data.
        private static string ModulesDirectory =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DalviRo", "modules");

        /// <summary>
        /// Record that this plug-in is installed and running.
        ///
        /// Always called with THIS plug-in's own identity - the add-in passes its own
        /// manager's <c>ProductId</c> and assembly version - so a plug-in can only ever
        /// announce itself, never a sibling.
        /// </summary>
        public static void Register(RaldaLiaModule module)
        {
            if (module == null)
            {
                throw new ArgumentNullException(nameof(module));
            }

            lock (Gate)
            {
                var replaced = false;
                for (var i = 0; i < Local.Count; i++)
                {
                    // Product ids are compared case-insensitively, here and in Modules, so
                    // "DM.BWIC" replaces "dm.bwic".
                    if (string.Equals(Local[i].ProductId, module.ProductId, StringComparison.OrdinalIgnoreCase))
                    {
                        // A re-registration is an UPDATE: the new version must replace
                        // the old one rather than sit beside it.
                        Local[i] = module;
                        replaced = true;
                        break;
                    }
                }

                if (!replaced)
                {
                    Local.Add(module);
                }
            }

            // Best-effort: the in-memory Local list above is always this process's own
            // word, whether or not this write succeeds.
            TryWritePresenceFile(module);
        }

        /// <summary>
        /// Every plug-in registered in this process: the presence files this same
        /// process wrote, merged with its in-memory registrations, sorted by display
        /// name.
        /// </summary>
        public static IReadOnlyList<RaldaLiaModule> Modules
        {
            get
            {
                var merged = new Dictionary<string, RaldaLiaModule>(StringComparer.OrdinalIgnoreCase);
                // Entries in memory are added after the file entries and override them, so a
                // failed or stale file write never hides the current registration.
                foreach (var module in ReadPresenceFiles())
                {
                    merged[module.ProductId] = module;
                }

                lock (Gate)
                {
                    foreach (var module in Local)
                    {
                        merged[module.ProductId] = module;
                    }
                }

                var list = new List<RaldaLiaModule>(merged.Values);
                // A culture-sensitive sort, so the order can differ between user locales.
                list.Sort((a, b) => string.Compare(a.DisplayName, b.DisplayName, StringComparison.CurrentCulture));
                return list;
            }
        }

        /// <summary>
        /// Write the presence file for this product, stamped with the id and start time
        /// of the process that announced it, so a reader can tell whether the file still
        /// belongs to that process rather than to an exited one whose id was reused.
        /// </summary>
        private static void TryWritePresenceFile(RaldaLiaModule module)
        {
            try
            {
                Directory.CreateDirectory(ModulesDirectory);
                var file = new PresenceFile
                {
                    ProductId = module.ProductId,
                    DisplayName = module.DisplayName,
                    Tagline = module.Tagline,
                    Version = module.Version,
                    BuiltForRevitVersion = module.BuiltForRevitVersion,
                    ProcessId = CurrentProcessId,
                    ProcessStartedUtc = CurrentProcessStartedUtc
                };

                // Write to a temporary file first, then move it into place.
                var path = Path.Combine(ModulesDirectory, Sanitize(module.ProductId) + ".json");
                // A leftover .tmp file from a failed write is never picked up by the "*.json"
                // search in ReadPresenceFiles.
                var temp = path + ".tmp";
                File.WriteAllText(temp, JsonConvert.SerializeObject(file, Formatting.Indented));
                // Delete-then-move is needed because File.Move on .NET Framework throws if the
                // target exists. A reader in between may briefly find no file for this product.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                File.Move(temp, path);
            }
            catch (Exception)
            {
                // A read-only profile or a full disk must not take the plug-in down when
                // it announces its own presence; the in-memory Local list, already
                // updated by Register, is the authoritative word within this process.
            }
        }

        private static IEnumerable<RaldaLiaModule> ReadPresenceFiles()
        {
            var result = new List<RaldaLiaModule>();

            try
            {
                if (!Directory.Exists(ModulesDirectory))
                {
                    return result;
                }

                var ownPid = CurrentProcessId;
                var ownStarted = CurrentProcessStartedUtc;

                foreach (var file in Directory.GetFiles(ModulesDirectory, "*.json"))
                {
                    try
                    {
                        var presence = JsonConvert.DeserializeObject<PresenceFile>(File.ReadAllText(file));
                        if (presence == null || string.IsNullOrWhiteSpace(presence.ProductId))
                        {
                            continue;
                        }

                        // Only entries announced by this very process are kept: the
                        // process id and its start time together pin down one specific
                        // process, so a file left by a process that has since exited, or
                        // whose id has been reused, is skipped.
                        if (presence.ProcessId != ownPid)
                        {
                            continue;
                        }

                        if (!string.Equals(presence.ProcessStartedUtc, ownStarted, StringComparison.Ordinal))
                        {
                            continue;
                        }

                        result.Add(new RaldaLiaModule(
                            presence.ProductId,
                            presence.DisplayName ?? presence.ProductId,
                            presence.Tagline ?? string.Empty,
                            presence.Version ?? "0.0.0.0",
                            presence.BuiltForRevitVersion ?? string.Empty));
                    }
                    catch (Exception)
                    {
                        // One unreadable file (e.g. deleted out from under enumeration,
                        // or partially written) shouldn't take the whole read side down
                        // with it.
                    }
                }
            }
            catch (Exception)
            {
                // An unreadable directory is treated as "no presence here" rather than
                // throwing into the caller.
            }

            return result;
        }

        /// <summary>
        /// This process's own id, recorded in its presence file - <c>0</c> if it could
        /// not be obtained.
        /// </summary>
        private static int CurrentProcessId
        {
            get
            {
                try { return Process.GetCurrentProcess().Id; }
                catch (Exception) { return 0; }
            }
        }

        /// <summary>
        /// This process's start time in UTC, ISO-8601 with millisecond precision - the
        /// second half of the (id, start time) pair that identifies the announcing
        /// process. Empty (never null) if it could not be obtained.
        /// </summary>
        private static string CurrentProcessStartedUtc
        {
            get
            {
                try
                {
                    var started = Process.GetCurrentProcess().StartTime.ToUniversalTime();
                    // This must stay byte-identical to the format of stored values, because the
                    // read side compares them ordinally.
                    return started.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Only characters that are invalid in file names are replaced, so two product ids that
        /// differ only in such characters share one file.
        /// </summary>
        private static string Sanitize(string productId)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var chars = productId.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0)
                {
                    chars[i] = '_';
                }
            }

            return new string(chars);
        }

        // What the file actually carries - <see cref="RaldaLiaModule"/> with the
        // identity of the process that announced it added. See
        // <see cref="TryWritePresenceFile"/>.
        private sealed class PresenceFile
        {
            public string ProductId { get; set; }
            public string DisplayName { get; set; }
            public string Tagline { get; set; }
            public string Version { get; set; }
            public string BuiltForRevitVersion { get; set; }
            public int ProcessId { get; set; }
            /// <summary>
            /// ISO-8601 with millisecond precision, UTC, the same format
            /// <see cref="CurrentProcessStartedUtc"/> uses - the reading process compares
            /// it with its own start time, so a file whose <see cref="ProcessId"/> has
            /// since been reused by something else is skipped by
            /// <see cref="ReadPresenceFiles"/>.
            /// </summary>
            public string ProcessStartedUtc { get; set; }
        }
    }
}
