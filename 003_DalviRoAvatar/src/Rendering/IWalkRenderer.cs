using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using DalviRo.Avatar.Scene;

namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    /// What the walk asks of a renderer, whichever backend draws it: Direct3D 11 when the
    /// driver allows (D3D11Renderer), WPF 3D otherwise (WpfSceneRenderer). Positions are in model
    /// feet, headings in radians with 0 facing +Y.
    /// </summary>
    internal interface IWalkRenderer : IDisposable
    {
        string BackendName { get; }

        // ------------------------------------------------------------ surface

        /// <summary>The element to host in the window.</summary>
        FrameworkElement Surface { get; }
        double SurfaceWidth { get; }
        double SurfaceHeight { get; }

        /// <summary>Mouse clicks and moves on the surface, in its pixels.</summary>
        event Action<double, double> SurfaceClick;
        event Action<double, double> SurfaceMove;
        void SetSurfaceCursorHidden(bool hidden);

        // ------------------------------------------------------------ camera

        void UpdateCamera(XYZ eye, XYZ forward, double dt);
        void UpdateFieldOfView(double width, double height);
        void SetVerticalFov(double degrees, double width, double height);
        double VerticalFov { get; }
        double HorizontalFov { get; }
        double ViewDistanceFeet { get; set; }

        // ------------------------------------------------------------ model

        void SetScene(SceneModel scene);
        void SetMerged(bool merged);
        bool MergedMode { get; }
        bool MergedAvailable { get; }
        void SetDoors(List<RenderBatch> doorBatches, List<DoorInfo> doors);
        void SetDoorAngle(int batchIndex, double radians);
        void SetHighlight(SceneModel scene, long elementId, long linkId);
        void ClearHighlight();
        void SetXRay(byte categoryMask);
        void SetCutHeight(double feet);

        // ------------------------------------------------------------ avatar

        void SetAvatar(IAvatarPoseSource pose);
        void UpdateAvatar(XYZ position, double heading, double dt, double groundZ);
        void SetAvatarGhost(bool ghost);
        void SetAvatarHidden(bool hidden);
        bool AvatarHidden { get; }
        void SetAvatarAutoHidden(bool hidden);

        // ------------------------------------------------------------ sky and weather

        void SetSky(SkySettings sky);
        void SetWeatherExposure(double outdoor);

        // ------------------------------------------------------------ capture

        bool TryCaptureFrame(out byte[] bgra, out int width, out int height);
        bool TryCaptureScaled(double scale, out byte[] bgra, out int width, out int height);

        // ------------------------------------------------------------ statistics

        int TotalTriangles { get; }
        int VisibleTriangles { get; }
    }

    /// <summary>What the Direct3D renderer shows instead of the finished frame (passed to the post shader as a number).</summary>
    internal enum DebugView
    {
        Final = 0,
        Occlusion = 1,
        Normals = 2,
        Depth = 3,
        NoTonemap = 4
    }

    /// <summary>What the renderer test surface shows.</summary>
    internal enum PreviewMode
    {
        RestPose,
        Idle,
        Walk,
        Run,
        Triangle
    }

    /// <summary>Quality tier a graphics driver can afford, lowest first.</summary>
    internal enum RenderQuality
    {
        Minimal,
        Low,
        Medium,
        High
    }
}
