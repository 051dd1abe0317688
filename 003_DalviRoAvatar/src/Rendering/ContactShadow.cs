using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    ///  A soft shadow the figure casts onto the ground, moved and reshaped every frame.
    ///
    ///  It is three elliptical lobes, each a textured quad carrying the same radial
    ///  gradient, whose size and strength are set per frame. The whole group is turned
    ///  to the figure's heading and moved to its position.
    /// </summary>
    internal sealed class ContactShadow
    {
        private const double Lift = 0.04;           // metres above ground
        private const int Resolution = 64;
        public const int Lobes = 3;
        /// <summary>
        /// Update reads five values per lobe, so a full sample holds Lobes × Stride = 15 doubles.
        /// </summary>
        public const int Stride = 5;                // x, y, radiusX, radiusY, strength

        public ModelVisual3D Visual { get; private set; }

        private readonly MeshGeometry3D[] _mesh = new MeshGeometry3D[Lobes];
        private readonly Brush[] _brush = new Brush[Lobes];
        private readonly TranslateTransform3D _move;
        private readonly AxisAngleRotation3D _axis;

        public ContactShadow()
        {
            BitmapSource gradient = BuildGradient();
            Model3DGroup group = new Model3DGroup();

            for (int i = 0; i < Lobes; i++)
            {
                // An absolute 0..1 viewport matches the 0..1 texture coordinates, so one copy of
                // the gradient fills each quad. Lobes start hidden until Update gives them a
                // strength.
                ImageBrush brush = new ImageBrush(gradient)
                {
                    ViewportUnits = BrushMappingMode.Absolute,
                    Viewport = new Rect(0, 0, 1, 1),
                    TileMode = TileMode.None,
                    Stretch = Stretch.Fill,
                    Opacity = 0,
                };
                _brush[i] = brush;

                MeshGeometry3D mesh = new MeshGeometry3D();
                mesh.Positions = new Point3DCollection(4)
                {
                    new Point3D(-1, -1, Lift),
                    new Point3D( 1, -1, Lift),
                    new Point3D( 1,  1, Lift),
                    new Point3D(-1,  1, Lift),
                };
                // v runs opposite to y, so the bitmap's top row lies at +y.
                mesh.TextureCoordinates = new PointCollection(4)
                {
                    new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0),
                };
                mesh.TriangleIndices = new Int32Collection(6) { 0, 1, 2, 0, 2, 3 };
                _mesh[i] = mesh;

                // The same material on both faces, so the lobe shows from either side.
                Material material = new DiffuseMaterial(brush);
                group.Children.Add(new GeometryModel3D(mesh, material) { BackMaterial = material });
            }

            // The heading is applied as a rotation about the vertical axis, the position
            // as a translation after it.
            _axis = new AxisAngleRotation3D(new Vector3D(0, 0, 1), 0.0);
            _move = new TranslateTransform3D(0, 0, 0);
            Transform3DGroup transform = new Transform3DGroup();
            transform.Children.Add(new RotateTransform3D(_axis));
            transform.Children.Add(_move);
            Visual = new ModelVisual3D { Content = group, Transform = transform };
        }

        /// <summary>
        /// Moves the shadow to its pose's sample. <paramref name="lobes"/> is the flat
        /// x, y, rx, ry, strength array, one run of <see cref="Stride"/> values per lobe.
        /// </summary>
        public void Update(double x, double y, double groundZ, double heading, double[] lobes)
        {
            // Heading is in radians and WPF angles are in degrees, negated: heading π/2 gives
            // -90°.
            _axis.Angle = -heading * 180.0 / Math.PI;
            _move.OffsetX = x;
            _move.OffsetY = y;
            _move.OffsetZ = groundZ;

            // With no sample the lobes hide, but the group has still been moved and turned.
            if (lobes == null)
            {
                for (int i = 0; i < Lobes; i++) _brush[i].Opacity = 0;
                return;
            }

            for (int i = 0; i < Lobes; i++)
            {
                int o = i * Stride;
                // A short array hides only the lobes it cannot fill: 10 values fill lobes 0 and 1
                // and hide lobe 2.
                if (o + 4 >= lobes.Length) { _brush[i].Opacity = 0; continue; }

                double cx = lobes[o], cy = lobes[o + 1], rx = lobes[o + 2], ry = lobes[o + 3], s = lobes[o + 4];
                // Near-zero strength or a non-positive radius hides the lobe, and strength above 1
                // is clamped to full opacity.
                if (s <= 0.003 || rx <= 0 || ry <= 0) { _brush[i].Opacity = 0; continue; }

                // The quads are edited in place, in the group's own frame, before the heading and
                // position apply.
                Point3DCollection p = _mesh[i].Positions;
                p[0] = new Point3D(cx - rx, cy - ry, Lift);
                p[1] = new Point3D(cx + rx, cy - ry, Lift);
                p[2] = new Point3D(cx + rx, cy + ry, Lift);
                p[3] = new Point3D(cx - rx, cy + ry, Lift);
                _brush[i].Opacity = s > 1 ? 1 : s;
            }
        }

        /// <summary>
        /// A black disc whose alpha falls off as (1 - r²)^1.6, dark at the centre and
        /// dying to nothing at the rim.
        /// </summary>
        private static BitmapSource BuildGradient()
        {
            byte[] pixels = new byte[Resolution * Resolution * 4];
            for (int y = 0; y < Resolution; y++)
            {
                for (int x = 0; x < Resolution; x++)
                {
                    // Cell centres, mapped to -1..1.
                    double px = (x + 0.5) / Resolution * 2 - 1;
                    double py = (y + 0.5) / Resolution * 2 - 1;
                    double r2 = px * px + py * py;
                    // For example, r² = 0.5 gives 0.5^1.6 ≈ 0.33, an alpha of 84. Corners beyond
                    // the circle stay fully transparent.
                    double shade = r2 >= 1 ? 0 : Math.Pow(1 - r2, 1.6);
                    int i = (y * Resolution + x) * 4;
                    pixels[i + 0] = 0;
                    pixels[i + 1] = 0;
                    pixels[i + 2] = 0;
                    pixels[i + 3] = (byte)(shade * 255 + 0.5);
                }
            }
            BitmapSource source = BitmapSource.Create(
                Resolution, Resolution, 96, 96, PixelFormats.Bgra32, null, pixels, Resolution * 4);
            // The frozen bitmap can be shared by all three brushes.
            source.Freeze();
            return source;
        }
    }
}
