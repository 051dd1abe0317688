using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DalviRo.Avatar.Rendering;
using DalviRo.Avatar.Scene;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Core
{
    /// <summary>
    /// The user's choices, kept between Revit sessions in one file under the roaming application
    /// data (DalviRo\Avatar\settings.txt), one "key=value" line each. Every setter writes the file
    /// at once; a file that is missing or unreadable gives the defaults, and a value that fails to
    /// parse keeps its default.
    /// </summary>
    internal static class AvatarSettings
    {
        // The renderer thread, the Revit thread and the windows all read and write these.
        private static readonly object Gate = new object();
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalviRo", "Avatar", "settings.txt");

        private static string _character = "leon";
        private static bool _snapshotJpeg;
        private static string _snapshotFolder = "";
        private static bool _xrayEnabled;
        // Ceilings alone: the usual case, the services above the ceiling.
        private static byte _xrayMask = (byte)XRayCategory.Ceilings;
        private static bool _projectLights = true;
        private static bool _escapeWalk;
        private static bool _escapeObserver;
        private static int _escapeObserverMode;
        private static bool _escapeObserverCutaway;
        private static bool _escapeVideo;
        // Screen: the window's own size, the sensible default.
        private static int _escapeVideoSize = 1;
        private static string _escapeVideoFolder = "";
        private static bool _snapshotOverlay = true;
        // The sky starts off: the studio light the renderers draw before a sky is set.
        private static bool _skyEnabled;
        private static double _skyHour = 14.0;
        private static bool _skyClouds;
        private static bool _skyRain;

        static AvatarSettings() { Load(); }

        /// <summary>
        /// Raised after X-ray is switched or its categories change, from whichever thread made
        /// the change.
        /// </summary>
        public static event Action XRayChanged;

        /// <summary>The character to walk as; a new preset is built on every read.</summary>
        public static CharacterPreset Character
        {
            get { return CharacterPreset.ById(_character); }
            set { Set(ref _character, value != null ? value.Id : "leon"); }
        }

        public static bool SnapshotJpeg
        {
            get { return _snapshotJpeg; }
            set { Set(ref _snapshotJpeg, value); }
        }

        /// <summary>Whether a snapshot carries the measurements and markups drawn over the scene.</summary>
        public static bool SnapshotOverlay
        {
            get { return _snapshotOverlay; }
            set { Set(ref _snapshotOverlay, value); }
        }

        /// <summary>Where snapshots go; empty means <see cref="DefaultSnapshotFolder"/>.</summary>
        public static string SnapshotFolder
        {
            get { return _snapshotFolder; }
            set { Set(ref _snapshotFolder, value ?? ""); }
        }

        public static string DefaultSnapshotFolder
        {
            get
            {
                string pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                if (string.IsNullOrEmpty(pictures))
                    pictures = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return Path.Combine(pictures, "Syvonor Avatar");
            }
        }

        public static bool XRayEnabled
        {
            get { return _xrayEnabled; }
            set { if (Set(ref _xrayEnabled, value)) XRayChanged?.Invoke(); }
        }

        /// <summary>Sum of <see cref="XRayCategory"/> bits drawn see-through.</summary>
        public static byte XRayCategoriesMask
        {
            get { return _xrayMask; }
            set { if (Set(ref _xrayMask, value)) XRayChanged?.Invoke(); }
        }

        /// <summary>Whether the model's own light fixtures light the scene at night.</summary>
        public static bool ProjectLightsEnabled
        {
            get { return _projectLights; }
            set { Set(ref _projectLights, value); }
        }

        /// <summary>Escape simulation at walking pace; false runs it at the design running pace.</summary>
        public static bool EscapeWalk
        {
            get { return _escapeWalk; }
            set { Set(ref _escapeWalk, value); }
        }

        /// <summary>Escape simulation watched from a distance rather than from behind.</summary>
        public static bool EscapeObserver
        {
            get { return _escapeObserver; }
            set { Set(ref _escapeObserver, value); }
        }

        /// <summary>The observer camera: 1 shows the whole route, anything else follows the person.</summary>
        public static int EscapeObserverMode
        {
            get { return _escapeObserverMode; }
            set { Set(ref _escapeObserverMode, value); }
        }

        /// <summary>The observer has the model cut away above the person's head instead of seeing through everything.</summary>
        public static bool EscapeObserverCutaway
        {
            get { return _escapeObserverCutaway; }
            set { Set(ref _escapeObserverCutaway, value); }
        }

        /// <summary>Whether an escape run is recorded and exported as a video once it ends.</summary>
        public static bool EscapeVideo
        {
            get { return _escapeVideo; }
            set { Set(ref _escapeVideo, value); }
        }

        /// <summary>The video's size: 0 half the window, 2 twice the window, anything else as the window is.</summary>
        public static int EscapeVideoSize
        {
            get { return _escapeVideoSize; }
            set { Set(ref _escapeVideoSize, value); }
        }

        /// <summary>Where run videos go; empty means <see cref="DefaultSnapshotFolder"/>.</summary>
        public static string EscapeVideoFolder
        {
            get { return _escapeVideoFolder; }
            set { Set(ref _escapeVideoFolder, value ?? ""); }
        }

        /// <summary>The folder a run's video is written to and the Open button shows.</summary>
        public static string VideoFolderOrDefault
        {
            get { return string.IsNullOrEmpty(_escapeVideoFolder) ? DefaultSnapshotFolder : _escapeVideoFolder; }
        }

        public static bool SkyEnabled
        {
            get { return _skyEnabled; }
            set { Set(ref _skyEnabled, value); }
        }

        /// <summary>The clock hour the sun stands at, 0 to 24.</summary>
        public static double SkyHour
        {
            get { return _skyHour; }
            set { Set(ref _skyHour, value); }
        }

        public static bool SkyClouds
        {
            get { return _skyClouds; }
            set { Set(ref _skyClouds, value); }
        }

        public static bool SkyRain
        {
            get { return _skyRain; }
            set { Set(ref _skyRain, value); }
        }

        /// <summary>
        /// The sky these choices describe, built on every read: the 3D view compares it with the
        /// one it draws (SkySettings.SameAs) and applies it when it differs, so a change made in
        /// Settings shows at once.
        /// </summary>
        public static SkySettings Sky
        {
            get { return SkySettings.Build(_skyEnabled, _skyHour, _skyClouds, _skyRain); }
        }

        /// <summary>Stores the value and saves when it changed; true if it did.</summary>
        private static bool Set<T>(ref T field, T value)
        {
            lock (Gate)
            {
                if (EqualityComparer<T>.Default.Equals(field, value)) return false;
                field = value;
                Save();
            }
            return true;
        }

        private static void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string v = line.Substring(eq + 1).Trim();
                    switch (key)
                    {
                        case "Character": _character = v; break;
                        case "SnapshotJpeg": bool.TryParse(v, out _snapshotJpeg); break;
                        case "SnapshotFolder": _snapshotFolder = v; break;
                        case "XRayEnabled": bool.TryParse(v, out _xrayEnabled); break;
                        case "XRayCategoriesMask": if (byte.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte m)) _xrayMask = m; break;
                        case "ProjectLightsEnabled": if (bool.TryParse(v, out bool pl)) _projectLights = pl; break;
                        case "EscapeWalk": bool.TryParse(v, out _escapeWalk); break;
                        case "EscapeObserver": bool.TryParse(v, out _escapeObserver); break;
                        case "EscapeObserverMode": if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int om)) _escapeObserverMode = om; break;
                        case "EscapeObserverCutaway": bool.TryParse(v, out _escapeObserverCutaway); break;
                        case "EscapeVideo": bool.TryParse(v, out _escapeVideo); break;
                        case "EscapeVideoSize": if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int vs)) _escapeVideoSize = vs; break;
                        case "EscapeVideoFolder": _escapeVideoFolder = v; break;
                        case "SnapshotOverlay": if (bool.TryParse(v, out bool so)) _snapshotOverlay = so; break;
                        case "SkyEnabled": bool.TryParse(v, out _skyEnabled); break;
                        case "SkyHour": if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double h)) _skyHour = h; break;
                        case "SkyClouds": bool.TryParse(v, out _skyClouds); break;
                        case "SkyRain": bool.TryParse(v, out _skyRain); break;
                    }
                }
            }
            catch (Exception ex) { Log.Warn("AvatarSettings: impostazioni non lette: " + ex.Message); }
        }

        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllLines(FilePath, new[]
                {
                    "Character=" + _character,
                    "SnapshotJpeg=" + _snapshotJpeg,
                    "SnapshotFolder=" + _snapshotFolder,
                    "XRayEnabled=" + _xrayEnabled,
                    "XRayCategoriesMask=" + _xrayMask.ToString(CultureInfo.InvariantCulture),
                    "ProjectLightsEnabled=" + _projectLights,
                    "EscapeWalk=" + _escapeWalk,
                    "EscapeObserver=" + _escapeObserver,
                    "EscapeObserverMode=" + _escapeObserverMode.ToString(CultureInfo.InvariantCulture),
                    "EscapeObserverCutaway=" + _escapeObserverCutaway,
                    "EscapeVideo=" + _escapeVideo,
                    "EscapeVideoSize=" + _escapeVideoSize.ToString(CultureInfo.InvariantCulture),
                    "EscapeVideoFolder=" + _escapeVideoFolder,
                    "SnapshotOverlay=" + _snapshotOverlay,
                    "SkyEnabled=" + _skyEnabled,
                    "SkyHour=" + _skyHour.ToString("R", CultureInfo.InvariantCulture),
                    "SkyClouds=" + _skyClouds,
                    "SkyRain=" + _skyRain,
                });
            }
            catch (Exception ex) { Log.Warn("AvatarSettings: impostazioni non salvate: " + ex.Message); }
        }
    }
}
