using System;
using System.Collections.Generic;
using DalviRo.Avatar.Rendering;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Character
{
    /// <summary>
    /// Costruisce un <see cref="CharacterAsset"/> dalla mesh procedurale, senza
    /// file di asset.
    /// </summary>
    internal static class CharacterLoader
    {
        public const string AtlasMap = "atlas";
        public const string NormalMapName = "atlas_normal";

        // ----------------------------------------------------------------------
        // Materiali
        // ----------------------------------------------------------------------

        // Ogni personaggio ha le proprie mappe, con la chiave prefisso:personaggio.
        // Senza nome di personaggio resta il solo prefisso.
        private static string MapName(string prefix, string character)
        {
            // For example, prefix "atlas" with character "procedural" gives "atlas:procedural". A
            // null or empty character gives just "atlas".
            return string.IsNullOrEmpty(character) ? prefix : prefix + ":" + character;
        }

        private static CharacterMaterial[] BuildMaterials(string character)
        {
            // The order must follow the ordinals of MaterialKind (Generic 0 through HairStrand 6).
            // BuildSubmeshes casts a MaterialKind to int and uses it as the index into this array.
            CharacterMaterial[] m = new CharacterMaterial[]
            {
                CharacterMaterial.Generic("generic"),
                CharacterMaterial.Skin("skin"),
                CharacterMaterial.Eye("eye"),
                CharacterMaterial.Hair("hair"),
                CharacterMaterial.Cloth("cloth"),
                CharacterMaterial.Shoe("shoe"),
                CharacterMaterial.HairStrand("hair_strand")
            };

            for (int i = 0; i < m.Length; i++)
            {
                m[i].BaseColorMap = MapName(AtlasMap, character);
                m[i].NormalMap = MapName(NormalMapName, character);
            }

            // L'occhio non usa la normal map.
            m[(int)MaterialKind.Eye].NormalMap = null;
            return m;
        }

        // Un materiale per sottogruppo importato, con il nome del sottogruppo come
        // mappa. Le texture con canale alfa usano alpha test e doppia faccia.
        private static CharacterMaterial[] BuildImportedMaterials(string character, ImportedSubmesh[] imported)
        {
            // One material per entry, null entries included, so material i always matches
            // imported[i]. Textures and BuildSubmeshes rely on this alignment.
            CharacterMaterial[] materials = new CharacterMaterial[imported.Length];
            for (int i = 0; i < imported.Length; i++)
            {
                ImportedSubmesh s = imported[i];
                // A null or unnamed entry falls back to "sub" followed by its index, for example
                // "sub3", and to the Generic kind.
                string name = (s != null && !string.IsNullOrEmpty(s.Name)) ? s.Name : "sub" + i;
                MaterialKind kind = s != null ? s.Kind : MaterialKind.Generic;
                bool alpha = s != null && s.HasAlpha;
                CharacterMaterial m;
                switch (kind)
                {
                    case MaterialKind.Skin: m = CharacterMaterial.Skin(name); break;
                    case MaterialKind.Eye: m = CharacterMaterial.Eye(name); break;
                    case MaterialKind.Cloth: m = CharacterMaterial.Cloth(name); break;
                    case MaterialKind.Shoe: m = CharacterMaterial.Shoe(name); break;
                    case MaterialKind.Hair:
                    case MaterialKind.HairStrand:
                        // Hair without alpha uses the plain Hair preset. With alpha it becomes a
                        // strand sheet.
                        m = alpha ? CharacterMaterial.HairStrand(name) : CharacterMaterial.Hair(name);
                        break;
                    default: m = CharacterMaterial.Generic(name); break;
                }
                // These two lines override the preset, so a Hair material without alpha ends up
                // single-sided.
                m.AlphaTest = alpha;
                m.DoubleSided = alpha;
                // The submesh name is the key prefix. The texture built in FromProcedural takes
                // this same string as its name.
                m.BaseColorMap = MapName(name, character);
                // Imported submeshes carry no normal texture.
                m.NormalMap = null;
                materials[i] = m;
            }
            return materials;
        }
        /// <summary>
        /// Builds the runtime asset from the procedural generator's mesh and skeleton.
        /// <para>
        /// With imported submeshes each one gets its own material and texture;
        /// otherwise every region shares the colour atlas.
        /// </para>
        /// </summary>
        public static CharacterAsset FromProcedural(SkinnedMesh mesh, Skeleton skeleton, byte[] atlasBgra, int atlasSize, string name = "procedural", ImportedSubmesh[] imported = null)
        {
            if (mesh == null) { throw new ArgumentNullException("mesh"); }
            if (skeleton == null) { throw new ArgumentNullException("skeleton"); }
            // An empty array counts as no import and selects the shared atlas materials.
            bool perSubmesh = imported != null && imported.Length > 0;
            var a = new CharacterAsset
            {
                Name = name,
                VertexCount = mesh.VertexCount,
                ColorAtlas = atlasBgra,
                AtlasWidth = atlasSize,
                AtlasHeight = atlasSize,
                Materials = perSubmesh ? BuildImportedMaterials(name, imported) : BuildMaterials(name),
                BoneCount = Skeleton.BoneCount
            };

            if (perSubmesh)
            {
                var textures = new System.Collections.Generic.List<CharacterTexture>(imported.Length);
                for (int i = 0; i < imported.Length; i++)
                {
                    ImportedSubmesh s = imported[i];
                    // Entries without usable pixels are skipped, so Textures can be shorter than
                    // Materials and its indices do not line up with materials. Look textures up by
                    // name.
                    if (s == null || s.Bgra == null || s.Width <= 0 || s.Height <= 0) continue;
                    textures.Add(new CharacterTexture{ Name = a.Materials[i].BaseColorMap, Bgra = s.Bgra, Width = s.Width, Height = s.Height, SRgb = true });
                }
                a.Textures = textures.ToArray();
            }

            int n = mesh.VertexCount;
            a.Position = new float[n * 3];
            a.Normal = new float[n * 3];
            a.TexCoord = new float[n * 2];
            a.BoneIndex = new ushort[n * 4];
            a.BoneWeight = new float[n * 4];

            // With no vertices these extremes stay at float.MaxValue and float.MinValue. Validate
            // then reports "nessun vertice".
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;

            for (int v = 0; v < n; v++)
            {
                // This is the offset for three floats per vertex. TexCoord and the bone arrays use
                // their own strides below.
                int offset = v * 3;

                float px = (float)mesh.RestPosition[offset];
                float py = (float)mesh.RestPosition[offset + 1];
                float pz = (float)mesh.RestPosition[offset + 2];
                a.Position[offset] = px;
                a.Position[offset + 1] = py;
                a.Position[offset + 2] = pz;
                if (px < minX) minX = px; if (px > maxX) maxX = px;
                if (py < minY) minY = py; if (py > maxY) maxY = py;
                if (pz < minZ) minZ = pz; if (pz > maxZ) maxZ = pz;

                // Normals are stored at unit length; a degenerate one falls back to +Z.
                double nx = mesh.RestNormal[offset];
                double ny = mesh.RestNormal[offset + 1];
                double nz = mesh.RestNormal[offset + 2];
                double ln = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (ln > 1e-12) { nx /= ln; ny /= ln; nz /= ln; }
                else { nx = 0.0; ny = 0.0; nz = 1.0; }
                a.Normal[offset] = (float)nx;
                a.Normal[offset + 1] = (float)ny;
                a.Normal[offset + 2] = (float)nz;

                a.TexCoord[v * 2] = (float)mesh.TexCoords[v * 2];
                a.TexCoord[v * 2 + 1] = (float)mesh.TexCoords[v * 2 + 1];

                // Copy the vertex's influences; unused slots get bone 0 with weight 0.
                int off = v * 4;
                // At least one influence is always taken, so slot 0 is copied even when the mesh
                // reports zero.
                int inf = mesh.Influences[v];
                if (inf < 1) inf = 1;

                double wsum = 0.0;
                for (int k = 0; k < 4; k++)
                {
                    bool inRange = k < inf;
                    a.BoneIndex[off + k] = (ushort)(inRange ? mesh.BoneIndex[off + k] : 0);
                    double wg = inRange ? mesh.BoneWeight[off + k] : 0.0;
                    a.BoneWeight[off + k] = (float)wg;
                    wsum += wg;
                }
                // Normalize the weights to 1.0 to prevent skeletal deformations
                if (wsum > 1e-9 && Math.Abs(wsum - 1.0) > 1e-9)
                {
                    for (int k = 0; k < 4; k++) { a.BoneWeight[off + k] = (float)(a.BoneWeight[off + k] / wsum); }
                }
            }

            a.MinX = minX; a.MinY = minY; a.MinZ = minZ;
            a.MaxX = maxX; a.MaxY = maxY; a.MaxZ = maxZ;
            float hx = (maxX - minX) * 0.5f, hy = (maxY - minY) * 0.5f, hz = (maxZ - minZ) * 0.5f;
            // Half the box diagonal. For example, a 2 x 1 x 0.5 box has halves 1, 0.5 and 0.25,
            // giving sqrt(1.3125), about 1.146.
            a.BoundingRadius = (float)Math.Sqrt(hx * hx + hy * hy + hz * hz);

            a.BoneParent = new int[Skeleton.BoneCount];
            a.InverseBind = new Transform3[Skeleton.BoneCount];
            for (int pb = 0; pb < Skeleton.BoneCount; pb++)
            {
                a.BoneParent[pb] = skeleton.Parent[pb];
                a.InverseBind[pb] = skeleton.InverseBind[pb];
            }

            // Order matters here. BuildSubmeshes writes asset.Index, and ComputeTangents walks
            // that index. Run earlier, it would see an empty index and every vertex would fall
            // back to an arbitrary tangent.
            BuildSubmeshes(a, mesh, perSubmesh);
            ComputeTangents(a);

            // An invalid asset is only logged and is still returned to the caller.
            string bad = a.Validate();
            if (bad != null)
            {
                Log.Warn("CharacterAsset non valido: " + bad);
            }
            else
            {
                Log.Info("CharacterAsset: " + a);
            }
            return a;
        }

        // ----------------------------------------------------------------------
        // Submeshes
        // ----------------------------------------------------------------------

        // Each vertex belongs to a region. A triangle belongs to the region of its
        // first vertex, and the region decides the material it is drawn with:
        // directly by index for imported submeshes, through this table otherwise.
        // The indices are regrouped into a copy, one contiguous run per material.
        internal static readonly MaterialKind[] RegionMaterial = new MaterialKind[]
        {
            MaterialKind.Skin,    // torso
            MaterialKind.Skin,    // head
            MaterialKind.Hair,    // hair
            MaterialKind.Cloth,   // shirt
            MaterialKind.Cloth,   // jacket
            MaterialKind.Cloth,   // vest
            MaterialKind.Cloth,   // trousers
            MaterialKind.Shoe,    // shoes
            MaterialKind.Cloth,   // collar
            MaterialKind.Cloth,   // cuffs
            MaterialKind.Skin,    // hands
            MaterialKind.Skin,    // neck
            MaterialKind.Eye,     // eyes
            MaterialKind.HairStrand   // hair_strands
        };

        private static void BuildSubmeshes(CharacterAsset asset, SkinnedMesh mesh, bool perSubmesh)
        {
            // Any trailing indices beyond a multiple of three are ignored.
            int triangles = mesh.Indices.Length / 3;

            var byMaterial = new Dictionary<int, List<int>>();
            int materialCount = asset.Materials != null ? asset.Materials.Length : 0;

            for (int t = 0; t < triangles; t++)
            {
                // Decided from the first vertex alone.
                int firstVertex = mesh.Indices[t * 3];
                // A vertex outside VertexRegion counts as region 0.
                int region = firstVertex >= 0 && firstVertex < mesh.VertexRegion.Length
                             ? mesh.VertexRegion[firstVertex] : 0;

                int material;
                // Regions out of range go to material 0, which is Generic in the atlas layout.
                if (perSubmesh) { material = (region >= 0 && region < materialCount) ? region : 0; }
                else { material = (region >= 0 && region < RegionMaterial.Length) ? (int)RegionMaterial[region] : 0; }

                List<int> group;
                if (!byMaterial.TryGetValue(material, out group))
                {
                    group = new List<int>();
                    byMaterial[material] = group;
                }
                group.Add(t);
            }

            // Regroup the indices. Within a material the triangles keep their original order.
            var ordered = new int[mesh.Indices.Length];
            var submeshes = new List<Submesh>();
            int cursor = 0;

            // Ascending material order, so submeshes come out sorted by material index. Materials
            // with no triangles get no submesh.
            var materialIds = new List<int>(byMaterial.Keys);
            materialIds.Sort();

            foreach (int material in materialIds)
            {
                List<int> tris = byMaterial[material];
                var s = new Submesh
                {
                    Material = material,
                    Name = asset.Materials[material].Name,
                    IndexStart = cursor,
                    IndexCount = tris.Count * 3
                };

                // The centroid averages index references, so a vertex shared by several triangles
                // is counted once per use.
                double sx = 0.0, sy = 0.0, sz = 0.0;

                for (int t = 0; t < tris.Count; t++)
                {
                    int bt = tris[t];
                    for (int k = 0; k < 3; k++)
                    {
                        int vertex = mesh.Indices[bt * 3 + k];
                        ordered[cursor++] = vertex;
                        sx += asset.Position[vertex * 3];
                        sy += asset.Position[vertex * 3 + 1];
                        sz += asset.Position[vertex * 3 + 2];
                    }
                }

                int count = s.IndexCount;
                if (count > 0)
                {
                    s.Cx = (float)(sx / count);
                    s.Cy = (float)(sy / count);
                    s.Cz = (float)(sz / count);

                    // Radius = distance of the furthest vertex from the centroid.
                    double radius = 0.0;
                    for (int k = s.IndexStart; k < s.IndexStart + count; k++)
                    {
                        int vertex = ordered[k];
                        double dx = asset.Position[vertex * 3] - s.Cx;
                        double dy = asset.Position[vertex * 3 + 1] - s.Cy;
                        double dz = asset.Position[vertex * 3 + 2] - s.Cz;
                        double d = dx * dx + dy * dy + dz * dz;
                        // The squared distance is compared here, and the square root is taken once
                        // at the end.
                        if (d > radius) { radius = d; }
                    }
                    s.Radius = (float)Math.Sqrt(radius);
                }

                submeshes.Add(s);
            }

            asset.Index = ordered;
            asset.Submeshes = submeshes.ToArray();
        }

        // ----------------------------------------------------------------------
        // Tangents
        // ----------------------------------------------------------------------

        // The normal-map shader needs a tangent frame, so it is derived from the UVs:
        //
        //   T = (dPos1 * dUV2.v - dPos2 * dUV1.v) / r
        //   B = (dPos2 * dUV1.u - dPos1 * dUV2.u) / r
        //
        // accumulated per vertex over the triangles that use it, then
        // orthogonalised against the normal with Gram-Schmidt.
        // Vertices without a usable UV gradient are given an arbitrary tangent
        // about their own normal, since the alternative is a NaN tangent.
        private static void ComputeTangents(CharacterAsset asset)
        {
            int n = asset.VertexCount;
            // All four components are overwritten below, so no vertex keeps a zero tangent.
            asset.Tangent = new float[n * 4];

            var tan = new double[n * 3];
            var bit = new double[n * 3];

            int[] tri = asset.Index;
            // This assumes Index holds whole triangles. A trailing partial triangle is skipped.
            for (int t = 0; t + 2 < tri.Length; t += 3)
            {
                int v0 = tri[t], v1 = tri[t + 1], v2 = tri[t + 2];

                double x1 = asset.Position[v1 * 3] - asset.Position[v0 * 3];
                double y1 = asset.Position[v1 * 3 + 1] - asset.Position[v0 * 3 + 1];
                double z1 = asset.Position[v1 * 3 + 2] - asset.Position[v0 * 3 + 2];

                double x2 = asset.Position[v2 * 3] - asset.Position[v0 * 3];
                double y2 = asset.Position[v2 * 3 + 1] - asset.Position[v0 * 3 + 1];
                double z2 = asset.Position[v2 * 3 + 2] - asset.Position[v0 * 3 + 2];

                double du1 = asset.TexCoord[v1 * 2] - asset.TexCoord[v0 * 2];
                double dv1 = asset.TexCoord[v1 * 2 + 1] - asset.TexCoord[v0 * 2 + 1];
                double du2 = asset.TexCoord[v2 * 2] - asset.TexCoord[v0 * 2];
                double dv2 = asset.TexCoord[v2 * 2 + 1] - asset.TexCoord[v0 * 2 + 1];

                double r = du1 * dv2 - du2 * dv1;
                // Triangles whose UVs are collinear or repeated have a zero determinant. They add
                // nothing rather than dividing by zero.
                if (Math.Abs(r) < 1e-12) { continue; }
                double k = 1.0 / r;

                double tx = (dv2 * x1 - dv1 * x2) * k;
                double ty = (dv2 * y1 - dv1 * y2) * k;
                double tz = (dv2 * z1 - dv1 * z2) * k;

                double bx = (du1 * x2 - du2 * x1) * k;
                double by = (du1 * y2 - du2 * y1) * k;
                double bz = (du1 * z2 - du2 * z1) * k;

                int[] vs = { v0, v1, v2 };
                for (int i = 0; i < 3; i++)
                {
                    int o = vs[i] * 3;
                    tan[o] += tx; tan[o + 1] += ty; tan[o + 2] += tz;
                    bit[o] += bx; bit[o + 1] += by; bit[o + 2] += bz;
                }
            }

            int repaired = 0;
            for (int v = 0; v < n; v++)
            {
                int o = v * 3;
                // Normals were stored at unit length in FromProcedural, which this projection
                // depends on.
                double nx = asset.Normal[o], ny = asset.Normal[o + 1], nz = asset.Normal[o + 2];

                // Gram-Schmidt: remove the part of the accumulated tangent that lies
                // along the normal, so T stays perpendicular to N.
                double tx = tan[o], ty = tan[o + 1], tz = tan[o + 2];
                double dot = nx * tx + ny * ty + nz * tz;
                tx -= nx * dot; ty -= ny * dot; tz -= nz * dot;

                double len = Math.Sqrt(tx * tx + ty * ty + tz * tz);
                if (len < 1e-9)
                {
                    // No usable UV gradient for this vertex. Derive a stable frame from
                    // the normal alone: pick the axis the normal is least aligned with
                    // and cross the two.
                    double ax = Math.Abs(nx), ay = Math.Abs(ny), az = Math.Abs(nz);
                    double rx = 0, ry = 0, rz = 0;
                    // Worked example: for normal (0,0,1), ax and ay are both 0, so the X axis is
                    // chosen. X cross N gives the tangent (0,-1,0).
                    if (ax <= ay && ax <= az) { rx = 1; }
                    else if (ay <= az) { ry = 1; }
                    else { rz = 1; }

                    tx = ry * nz - rz * ny;
                    ty = rz * nx - rx * nz;
                    tz = rx * ny - ry * nx;
                    len = Math.Sqrt(tx * tx + ty * ty + tz * tz);
                    // Last resort for a zero normal, where the cross product above is also zero.
                    if (len < 1e-9) { tx = 1; ty = 0; tz = 0; len = 1; }
                    repaired++;
                }
                tx /= len; ty /= len; tz /= len;

                // Right-handed basis: B = N x T. The sign records whether the
                // accumulated bitangent agrees with B.
                double cbx = ny * tz - nz * ty;
                double cby = nz * tx - nx * tz;
                double cbz = nx * ty - ny * tx;

                double sign = cbx * bit[o] + cby * bit[o + 1] + cbz * bit[o + 2];

                int w = v * 4;
                asset.Tangent[w] = (float)tx;
                asset.Tangent[w + 1] = (float)ty;
                asset.Tangent[w + 2] = (float)tz;
                // A dot product of exactly 0, including a vertex with no accumulated bitangent,
                // gives +1.
                asset.Tangent[w + 3] = sign < 0.0 ? -1f : 1f;
            }

            if (repaired > 0)
            {
                Log.Info("CharacterAsset: " + repaired + " tangenti ricostruite (UV degeneri)");
            }
        }
    }
}
