using System;
using Autodesk.Revit.DB;
using DalviRo.Avatar.Character;
using DalviRo.Avatar.Core;

namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    /// The character generated from a preset, with no asset file: the skeleton is laid out for the
    /// preset, the body is swept around it, the atlas is painted for it, and the runtime asset is
    /// packed from both. Each <see cref="Update"/> runs the animator and poses the mesh.
    /// </summary>
    internal sealed class ProceduralAvatar : IAvatarPoseSource, IAvatarSubmeshSource, IDisposable
    {
        private readonly Skeleton _skeleton;
        private SkinnedMesh _mesh;
        private CharacterAnimator _animator;
        private readonly double _scale;
        private readonly CharacterPreset _preset;
        private readonly double[] _shadow = new double[ContactShadow.Lobes * ContactShadow.Stride];

        /// <summary>The default figure.</summary>
        public ProceduralAvatar() : this(CharacterPreset.Leon()) { }

        public ProceduralAvatar(CharacterPreset preset)
        {
            _preset = preset ?? CharacterPreset.Leon();
            _scale = _preset.Height / Skeleton.DesignHeight;

            _skeleton = new Skeleton(_preset, _scale);
            _mesh = BodyBuilder.Build(_preset, _skeleton, _scale);
            int size = _mesh.Atlas.Size;
            TextureBgra = AvatarTexture.Build(size, _mesh.Atlas.Regions, _preset);
            TextureWidth = size;
            TextureHeight = size;

            ImportedSubmesh[] imported = Imported(_preset, out AvatarSubmeshTexture[] submeshTextures);
            SubmeshTextures = submeshTextures;
            Asset = CharacterLoader.FromProcedural(_mesh, _skeleton, TextureBgra, size,
                string.IsNullOrEmpty(_preset.Id) ? "procedural" : _preset.Id, imported);

            Materials = new AvatarMaterial[Asset.Materials.Length];
            for (int i = 0; i < Materials.Length; i++) Materials[i] = ToAvatarMaterial(Asset.Materials[i]);
            if (SubmeshTextures != null)
                for (int i = 0; i < SubmeshTextures.Length && i < Materials.Length; i++)
                    SubmeshTextures[i].Material = Materials[i];

            // One shared colour per region, as the atlas was just painted.
            var tint = new ColorWithTransparency[14];
            for (int r = 0; r < tint.Length; r++)
            {
                byte[] c = AvatarTexture.RegionBase(r);
                tint[r] = new ColorWithTransparency(c[0], c[1], c[2], 0);
            }
            Colors = new ColorWithTransparency[_mesh.VertexCount];
            for (int v = 0; v < Colors.Length; v++)
            {
                int r = _mesh.VertexRegion[v];
                Colors[v] = tint[r >= 0 && r < tint.Length ? r : 0];
            }

            _animator = new CharacterAnimator(_skeleton, _scale);
            _animator.SetPosture(_preset.PostureChest, _preset.PostureNeck, _preset.PostureHead);

            // Posed once now, so the positions are there before the first frame.
            _mesh.Apply(_skeleton);
            UpdateShadow();
        }

        /// <summary>The runtime asset the GPU renderer uploads.</summary>
        public CharacterAsset Asset { get; private set; }

        /// <summary>One per bone: the skin transforms of the current pose.</summary>
        public Transform3[] SkinMatrices => _skeleton.Skin;

        // ------------------------------------------------------------------ IAvatarPoseSource

        public LocomotionSample Motion { get; set; }
        public bool Airborne { get; set; }
        public double AirGap { get; set; }

        /// <summary>
        /// The animator follows <see cref="Motion"/> itself; the gait and speed the walk reports
        /// are what a baked source plays back, and are not needed here.
        /// </summary>
        public void Update(double dt, Locomotion state, double speed)
        {
            if (_animator == null) return;
            _animator.Update(dt, Motion, Airborne);
            _skeleton.Apply(_animator.Current);
            _mesh.Apply(_skeleton);
            UpdateShadow();
        }

        public int VertexCount => _mesh == null ? 0 : _mesh.VertexCount;
        public int[] Indices => _mesh?.Indices;
        public XYZ[] LocalPositions => _mesh?.Positions;
        public XYZ[] LocalNormals => _mesh?.Normals;
        public ColorWithTransparency[] Colors { get; private set; }
        public double[] TexCoords => _mesh?.TexCoords;
        public int[] VertexMaterial => _mesh?.VertexMaterial;
        public AvatarMaterial[] Materials { get; private set; }
        public byte[] TextureBgra { get; private set; }
        public int TextureWidth { get; }
        public int TextureHeight { get; }
        public double[] ShadowLobes => _mesh == null ? null : _shadow;

        public AvatarSubmeshTexture[] SubmeshTextures { get; }

        public void Dispose()
        {
            // Nothing unmanaged is held; the large arrays are let go and later updates do nothing.
            _animator = null;
            _mesh = null;
            Asset = null;
            Colors = null;
            TextureBgra = null;
        }

        // ------------------------------------------------------------------ building

        /// <summary>
        /// The preset's imported submeshes with their decoded textures, when its character mesh
        /// brings its own; null otherwise, and the shared atlas is used.
        /// </summary>
        private static ImportedSubmesh[] Imported(CharacterPreset p, out AvatarSubmeshTexture[] textures)
        {
            textures = null;
            CharacterMesh mesh = CharacterMesh.Load(p.Id);
            if (mesh == null || !mesh.Imported) return null;

            var imported = new ImportedSubmesh[mesh.Submeshes.Length];
            textures = new AvatarSubmeshTexture[imported.Length];
            for (int i = 0; i < imported.Length; i++)
            {
                CharacterSubmesh s = mesh.Submeshes[i];
                byte[] png = string.IsNullOrEmpty(s.Texture) ? null : CharacterMesh.Resource(s.Texture);
                int w = 0, h = 0;
                byte[] bgra = png == null ? null : SubmeshImage.Decode(png, s.Name, out w, out h);
                imported[i] = new ImportedSubmesh
                {
                    Name = s.Name, Kind = (MaterialKind)s.Kind, HasAlpha = s.HasAlpha,
                    Bgra = bgra, Width = w, Height = h
                };
                textures[i] = new AvatarSubmeshTexture { Png = png, HasAlpha = s.HasAlpha, Name = s.Name };
            }
            return imported;
        }

        /// <summary>
        /// The fixed-function terms of a shading preset: a specular level of reflectance × 765 (the
        /// 0.04 of a plain dielectric gives 31) and the Blinn-Phong exponent 2/α² − 2 with α the
        /// squared roughness (skin's 0.45 gives about 47).
        /// </summary>
        private static AvatarMaterial ToAvatarMaterial(CharacterMaterial m)
        {
            double level = Math.Round(m.SpecularReflectance * 765.0);
            double alpha = Math.Max(m.Roughness * m.Roughness, 0.05);
            return new AvatarMaterial((byte)AvatarUnits.Clamp(level, 0.0, 255.0), 2.0 / (alpha * alpha) - 2.0);
        }

        /// <summary>
        /// Three lobes under the figure: one under each foot, darker the closer the sole is to the
        /// ground, and a wide soft one under the pelvis. All of them fade as the figure rises.
        /// </summary>
        private void UpdateShadow()
        {
            double air = Math.Max(0.0, 1.0 - AvatarUnits.ToMeters(Math.Max(0.0, AirGap)) / 1.5);
            Lobe(0, (_skeleton.World[29].Tx + _skeleton.World[30].Tx) * 0.5, (_skeleton.World[29].Ty + _skeleton.World[30].Ty) * 0.5,
                0.06 * _preset.Feet, 0.13 * _preset.Feet, 0.55 * air * Contact(29));
            Lobe(1, (_skeleton.World[25].Tx + _skeleton.World[26].Tx) * 0.5, (_skeleton.World[25].Ty + _skeleton.World[26].Ty) * 0.5,
                0.06 * _preset.Feet, 0.13 * _preset.Feet, 0.55 * air * Contact(25));
            Lobe(2, _skeleton.World[1].Tx, _skeleton.World[1].Ty, 0.24 * _preset.Hips, 0.18 * _preset.Hips, 0.35 * air);
        }

        // 1 with the sole on the ground, falling to 0 as the ankle rises 0.25 m above its rest.
        private double Contact(int foot)
        {
            double lift = AvatarUnits.ToMeters(_skeleton.World[foot].Tz - _skeleton.RestWorld[foot].Tz) / _scale;
            return AvatarUnits.Clamp(1.0 - lift / 0.25, 0.0, 1.0);
        }

        private void Lobe(int i, double x, double y, double rxMetres, double ryMetres, double strength)
        {
            int o = i * ContactShadow.Stride;
            _shadow[o] = x;
            _shadow[o + 1] = y;
            _shadow[o + 2] = AvatarUnits.M(rxMetres * _scale);
            _shadow[o + 3] = AvatarUnits.M(ryMetres * _scale);
            _shadow[o + 4] = strength;
        }
    }
}
