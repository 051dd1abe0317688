using System;
using Autodesk.Revit.DB;
using DalviRo.Avatar.Core;

namespace DalviRo.Avatar.Review
{
    /// <summary>
    /// World->screen projection for one frame, built from the eye, the viewing direction, the
    /// horizontal field of view and the viewport size. y goes down, 0..width / 0..height.
    /// </summary>
    internal struct ViewProjection
    {
        private XYZ _eye, _forward, _right, _up;
        private double _tanH, _tanV, _width, _height;

        public XYZ Eye { get { return _eye; } }
        /// <summary>
        /// A default-constructed projection has no forward, so BasisY is returned.
        /// </summary>
        public XYZ Forward { get { return _forward ?? XYZ.BasisY; } }

        public bool OnScreen(double px, double py, double margin)
        {
            return px >= -margin && py >= -margin && px <= _width + margin && py <= _height + margin;
        }

        public ViewProjection(XYZ eye, XYZ forward, double horizontalFovDegrees, double width, double height)
        {
            _eye = eye ?? XYZ.Zero;
            // Sizes are kept at 1 or more so the pixel divisions never divide by zero.
            _width = width > 1 ? width : 1;
            _height = height > 1 ? height : 1;
            XYZ f = forward ?? new XYZ(0, 1, 0);
            double fl = f.GetLength();
            _forward = fl > 1e-9 ? f / fl : new XYZ(0, 1, 0);
            XYZ world = XYZ.BasisZ;
            XYZ right = _forward.CrossProduct(world);
            // Looking straight up or down makes the cross product with Z vanish, so Y gives the
            // right vector instead.
            if (right.GetLength() < 1e-6) right = _forward.CrossProduct(XYZ.BasisY);
            _right = right.Normalize();
            _up = _right.CrossProduct(_forward).Normalize();
            double fov = horizontalFovDegrees * Math.PI / 180.0;
            _tanH = Math.Tan(fov * 0.5);
            // The vertical half-angle follows from the aspect. A 90 degree field across 1920 x
            // 1080 gives tanH 1 and tanV 0.5625.
            _tanV = _tanH * (_height / _width);
        }

        /// <summary>Unit ray from the eye through the given pixel, so picking and projection always
        /// agree about the same pixel.</summary>
        public XYZ RayThrough(double px, double py)
        {
            double ndx = (2 * px / _width - 1);
            // Flipped because pixel y grows downward.
            double ndy = (1 - 2 * py / _height);
            XYZ dir = _forward + _right * (ndx * _tanH) + _up * (ndy * _tanV);
            double l = dir.GetLength();
            return l > 1e-12 ? dir / l : _forward;
        }

        /// <summary>Project a point. Returns false when it is null or behind the eye. y is down.</summary>
        public bool Project(XYZ p, out double px, out double py, out double depth)
        {
            px = py = 0; depth = 0;
            if (p == null) return false;
            XYZ d = p - _eye;
            double z = d.DotProduct(_forward);
            // Points less than 0.02 in front of the eye are rejected, which also keeps z away from
            // zero in the divisions below.
            if (z <= 0.02) return false;
            depth = z;
            double sx = d.DotProduct(_right) / (z * _tanH);
            double sy = d.DotProduct(_up) / (z * _tanV);
            px = (sx + 1) * 0.5 * _width;
            py = (1 - sy) * 0.5 * _height;
            return true;
        }

        /// <summary>Project a Vec3, converted to an XYZ first.</summary>
        public bool Project(Vec3 p, out double px, out double py, out double depth)
        {
            return Project(new XYZ(p.X, p.Y, p.Z), out px, out py, out depth);
        }
    }
}
