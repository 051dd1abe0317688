namespace DalviRo.Avatar.Character
{
    /// <summary>
    /// Il modo in cui un sottogruppo viene ombreggiato.
    /// </summary>
    internal enum MaterialKind
    {
        /// <summary>Materiale generico.</summary>
        Generic,

        /// <summary>Pelle, con diffusione sottosuperficiale.</summary>
        Skin,

        /// <summary>Occhio.</summary>
        Eye,

        /// <summary>
        /// The ordinal order is also the index order of CharacterLoader's atlas material array.
        /// Reordering these values breaks the region-to-material lookup.
        /// </summary>
        Hair,
        Cloth,
        Shoe,

        /// <summary>
        /// Una ciocca di capelli - un foglio texturizzato con alpha test.
        /// </summary>
        HairStrand
    }

    // Un materiale risolto: mappe texture e fattori scalari.
    internal sealed class CharacterMaterial
    {
        public string Name = "";
        public MaterialKind Kind;
        /// <summary>
        /// The white base colour leaves a colour map unchanged.
        /// </summary>
        public float[] BaseColor = { 1f, 1f, 1f, 1f };
        public string BaseColorMap { get; set; }
        public string NormalMap { get; set; }
        public string RoughnessMap { get; set; }
        public string OcclusionMap { get; set; }
        public float Roughness = 0.70f;
        public float Metallic;
        /// <summary>
        /// 0.04 is the usual reflectance at normal incidence for non-metals. The presets below
        /// adjust it per surface.
        /// </summary>
        public float SpecularReflectance = 0.04f;
        public float NormalStrength = 1f;
        public float OcclusionStrength = 1f;

        /// <summary>
        /// Intensita' della diffusione sottosuperficiale.
        /// <c>0</c> = diffuso opaco.
        /// </summary>
        public float Subsurface;

        /// <summary>
        /// Colore della diffusione sottosuperficiale per canale.
        /// </summary>
        public float[] SubsurfaceColor = { 1f, 1f, 1f };

        /// <summary>Anisotropia del riflesso - <c>0</c> e' isotropo.</summary>
        public float Anisotropy;

        /// <summary>
        /// Scarta i frammenti trasparenti secondo l'alfa della mappa di colore base.
        /// </summary>
        public bool AlphaTest;

        /// <summary>Soglia alfa per l'alpha test.</summary>
        public float AlphaCutoff;

        /// <summary>Disegna entrambe le facce.</summary>
        public bool DoubleSided;

        // --------------------------------------------------------------------
        // Preimpostazioni.
        // --------------------------------------------------------------------

        /// <summary>
        /// Capelli: riflesso anisotropo, visibili da entrambi i lati.
        /// </summary>
        public static CharacterMaterial Hair(string name)
        {
            return new CharacterMaterial
            {
                Name = name,
                Kind = MaterialKind.Hair,
                Roughness = 0.32f,
                SpecularReflectance = 0.046f,
                Anisotropy = 0.8f,
                DoubleSided = true               // strands are seen from both sides
            };
        }

        /// <summary>
        /// Hair strand - a textured sheet whose transparent gaps are culled.
        /// </summary>
        public static CharacterMaterial HairStrand(string name)
        {
            // Built on Hair, so a strand keeps Hair's anisotropy, roughness and double-sided
            // drawing, and adds alpha test.
            var m = Hair(name);
            m.Kind = MaterialKind.HairStrand;
            m.AlphaTest = true;
            return m;
        }

        /// <summary>Skin, with subsurface scattering.</summary>
        public static CharacterMaterial Skin(string name)
        {
            return new CharacterMaterial
            {
                Name = name,
                Kind = MaterialKind.Skin,
                Roughness = 0.45f,
                SpecularReflectance = 0.028f,
                Subsurface = 0.55f,
                SubsurfaceColor = new[] { 0.95f, 0.46f, 0.34f }
            };
        }

        /// <summary>Matte cloth - shirt, vest, jacket, trousers, cuffs, collar.</summary>
        public static CharacterMaterial Cloth(string name)
        {
            return new CharacterMaterial
            {
                Name = name,
                Kind = MaterialKind.Cloth,
                Roughness = 0.93f,
                SpecularReflectance = 0.020f
            };
        }

        /// <summary>Shoes.</summary>
        public static CharacterMaterial Shoe(string name)
        {
            return new CharacterMaterial
            {
                Name = name,
                Kind = MaterialKind.Shoe,
                Roughness = 0.55f,
                SpecularReflectance = 0.045f
            };
        }

        /// <summary>
        /// The eye: very smooth, with a small specular highlight.
        /// </summary>
        public static CharacterMaterial Eye(string name)
        {
            return new CharacterMaterial
            {
                Name = name,
                Kind = MaterialKind.Eye,
                Roughness = 0.05f,
                SpecularReflectance = 0.055f
            };
        }

        /// <summary>Generic material with default factors.</summary>
        public static CharacterMaterial Generic(string name)
        {
            return new CharacterMaterial { Name = name, Kind = MaterialKind.Generic };
        }

        public override string ToString()
        {
            return Name + " (" + Kind + ", rough " + Roughness.ToString("0.00") + ")";
        }
    }
}
