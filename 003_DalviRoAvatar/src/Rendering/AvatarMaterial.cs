/*
 * Holds a material's specular level as a byte and its shininess as a double, both set by the
 * constructor and left publicly writable.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace DalviRo.Avatar.Rendering;

internal sealed class AvatarMaterial
{
    public byte SpecularLevel;
    public double Shininess;
    public AvatarMaterial(byte specularLevel, double shininess) { SpecularLevel = specularLevel; Shininess = shininess; }
}
