// Snapshot.cs — saves the current frame to disk.
//
// The scene arrives as BGRA pixels; the overlay is a WPF layer and is rendered and
// blended on top, so the saved picture is what the screen shows. Neither is a screen
// capture, so a minimised or covered window still snapshots.
using System;
using System.IO;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Core
{
    /// <summary>
    /// Writes the current frame as PNG or JPEG into the snapshot folder. It returns the file path,
    /// or null on any failure.
    /// </summary>
    internal static class Snapshot
    {
        public static string Save(byte[] bgra, int width, int height, System.Windows.UIElement overlay,
                                  string modelName)
        {
            // Pictures smaller than 2×2 are refused. So is a buffer too short for tightly packed
            // BGRA rows, which are width*4 bytes each with no padding.
            if (bgra == null || width < 2 || height < 2) { return null; }
            if (bgra.Length < width * height * 4) { return null; }

            try
            {
                var scene = System.Windows.Media.Imaging.BitmapSource.Create(
                    width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null,
                    bgra, width * 4);
                System.Windows.Media.Imaging.BitmapSource image = scene;
                if (overlay != null) { image = Compose(scene, overlay, width, height); }
                // The image is frozen so the encoder can read it independently of the thread that
                // built it.
                image.Freeze();

                bool jpeg = AvatarSettings.SnapshotJpeg;
                string dir = AvatarSettings.SnapshotFolder;
                if (string.IsNullOrEmpty(dir)) { dir = AvatarSettings.DefaultSnapshotFolder; }
                if (!Directory.Exists(dir)) { Directory.CreateDirectory(dir); }
                string path = Path.Combine(dir, FileName(modelName, jpeg));

                System.Windows.Media.Imaging.BitmapEncoder enc;
                if (jpeg)
                {
                    var j = new System.Windows.Media.Imaging.JpegBitmapEncoder();
                    j.QualityLevel = 90;
                    enc = j;
                }
                else { enc = new System.Windows.Media.Imaging.PngBitmapEncoder(); }
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
                // FileMode.Create overwrites an existing file. Names carry seconds only, so two
                // snapshots in the same second keep just the last.
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    enc.Save(fs);
                }
                Log.Info("Snapshot saved: " + path + "  (" + width + "x" + height + ")");
                return path;
            }
            catch (Exception ex)
            {
                Log.Warn("Snapshot non salvata: " + ex.Message);
                return null;
            }
        }

        // The scene is BGRA from the GPU; the overlay is BGRA with per-pixel alpha. Drawn
        // over the same rectangle so the picture matches what was on screen.
        private static System.Windows.Media.Imaging.BitmapSource Compose(
            System.Windows.Media.Imaging.BitmapSource scene, System.Windows.UIElement overlay,
            int width, int height)
        {
            try
            {
                var rect = new System.Windows.Rect(0, 0, width, height);
                // Render the overlay at the resolution it is shown at, then force it over
                // the scene's own size: the overlay's size is in device-independent units.
                var fe = overlay as System.Windows.FrameworkElement;
                // An overlay not yet laid out (ActualWidth ≤ 1) is taken as shown at the scene's
                // width, which gives 96 dpi.
                double shownWidth = (fe != null && fe.ActualWidth > 1) ? fe.ActualWidth : width;
                // Example: a 1920-pixel scene behind an overlay 960 units wide gives 192 dpi, so
                // the overlay is rendered at twice its size and fills the bitmap.
                double dpi = 96.0 * width / shownWidth;
                var wide = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    width, height, dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32);
                wide.Render(overlay);
                wide.Freeze();

                var dv = new System.Windows.Media.DrawingVisual();
                using (var dc = dv.RenderOpen())
                {
                    // The scene is drawn first and the overlay second, so the overlay's alpha
                    // blends over the scene.
                    dc.DrawImage(scene, rect);
                    dc.DrawImage(wide, rect);
                }
                var rt = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                rt.Render(dv);
                rt.Freeze();
                return rt;
            }
            catch (Exception ex)
            {
                Log.Warn("Snapshot: sovrapposizione non composta: " + ex.Message);
                // If composing fails, the scene alone is still saved.
                return scene;
            }
        }

        private static string FileName(string modelName, bool jpeg)
        {
            string stem = Clean(modelName);
            if (stem.Length == 0) { stem = "walk3d"; }
            // The stem is cut to 40 characters before the timestamp and extension are appended.
            if (stem.Length > 40) { stem = stem.Substring(0, 40); }
            return stem + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")
                 + (jpeg ? ".jpg" : ".png");
        }

        private static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name)) { return ""; }
            char[] bad = Path.GetInvalidFileNameChars();
            var sb = new System.Text.StringBuilder(name.Length);
            foreach (char c in name)
            {
                bool ok = true;
                for (int i = 0; i < bad.Length; i++) { if (bad[i] == c) { ok = false; break; } }
                sb.Append(ok ? c : '-');
            }
            // Invalid file-name characters have already become '-'. Trailing dots are stripped
            // because Windows file names cannot end in one.
            return sb.ToString().Trim().TrimEnd('.');
        }
    }
}
