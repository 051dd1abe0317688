using System.Numerics;
using System.Runtime.CompilerServices;
using System.Windows;
using Autodesk.Revit.DB;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using Vortice.DXGI;
using DalviRo.Avatar.Core;
using DalviRo.Avatar.Scene;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Rendering.D3D
{
    // Costanti del renderer. I buffer costanti misurano 224 (fotogramma), 208 (cielo),
    // 784 (luci), 48 (post) e 32 (AO) byte: qualunque modifica va riallineata con ogni
    // HLSL corrispondente.
    internal partial class D3D11Renderer
    {
        // ------------------------------------------------------------ ombra

        private const int ShadowMapSize = 2048;
        /// <summary>
        /// Pixel shader slot for the shadow map, bound only during MainPass. ShadowParams.x passes
        /// 1/2048 as the texel size.
        /// </summary>
        private const int SlotShadow = 4;

        // Area dell'ombra: centrata appena davanti all'avatar, luce a distanza fissa.
        private const double SubjectForward = 2.5;
        private const double LightDistance = 60.0;
        private const double ShadowExtent = 40.0;
        private const double ShadowNear = 1.0;
        private const double ShadowFar = 140.0;

        // ------------------------------------------------------------ SSAO

        private const double SsaoRadiusPixels = 5.25;
        private const double SsaoScale = 1.35;
        private const double SsaoMedianFactor = 1.0;

        // ------------------------------------------------------------ luci artificiali

        private const int MaxLights = 24;

        /// <summary>
        /// 1 + 2 × 24 = 49 vectors, and 49 × 16 = 784 bytes, the size of _lightCb.
        /// </summary>
        private readonly Vector4[] _lightData = new Vector4[1 + 2 * MaxLights];
        private readonly int[] _lightIndex = new int[MaxLights];
        /// <summary>
        /// Squared distances from the eye, kept in ascending order by UploadLights.
        /// </summary>
        private readonly double[] _lightDist = new double[MaxLights];
    }
}
