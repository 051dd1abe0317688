/*
 * Brings in a prebuilt rigged character mesh for the preset and measures its regions for the
 * atlas. EmitCharacterMesh loads the mesh and notes whether it has a hair submesh and whether it
 * uses its own submesh materials. It then appends the vertices through Vertex4 with their four
 * stored bone influences, and the indices offset to the first appended vertex. It records how many
 * vertices and submeshes it added, which Finish uses to keep the imported UVs and shift later
 * materials. For a non-imported mesh, MeasureMeshRegions raises the per-region circumference and
 * run length from its triangles.
 */
using System;
using DalviRo.Avatar.Core;

namespace DalviRo.Avatar.Rendering;

internal sealed partial class BodyBuilder
{
    private bool EmitCharacterMesh(CharacterPreset p)
    {
        // A null result means no mesh exists for this preset, and BuildBody falls back to the
        // hand-built body.
        CharacterMesh mesh = CharacterMesh.Load(p.Id);
        if (mesh == null) return false;
        _importedSubmeshes = mesh.Imported;

        for (int i = 0; i < mesh.Submeshes.Length; i++)
        {
            // A submesh of kind 3 counts as hair, which stops BuildBody from adding the shell and
            // cards.
            if (mesh.Submeshes[i] is { Kind: 3 })
            {
                _importedHair = true;
                break;
            }
        }

        // The mesh carries its own four-bone influences, so it is emitted in model space.
        Transform3 modelSpace = Transform3.Identity;
        int start = _inf.Count;
        for (int i = 0; i < mesh.VertexCount; i++)
        {
            // Weights are stored as bytes, so 255 maps to 1.0; for example, 128 gives about 0.502.
            double w0 = mesh.W0[i] / 255.0, w1 = mesh.W1[i] / 255.0, w2 = mesh.W2[i] / 255.0, w3 = mesh.W3[i] / 255.0;
            Vertex4(modelSpace, Ms(mesh.Px[i]), Ms(mesh.Py[i]), Ms(mesh.Pz[i]),
                mesh.Nx[i], mesh.Ny[i], mesh.Nz[i], mesh.Region[i],
                mesh.U[i], mesh.V[i], mesh.Bone0[i], w0, mesh.Bone1[i], w1, mesh.Bone2[i], w2, mesh.Bone3[i], w3);
        }
        _importedVertices = _inf.Count;
        _importedSubmeshCount = mesh.Submeshes.Length;
        int[] index = mesh.Index;
        for (int i = 0; i < index.Length; i++) _idx.Add(start + index[i]);

        if (!mesh.Imported) MeasureMeshRegions(mesh);
        return true;
    }

    private void MeasureMeshRegions(CharacterMesh m)
    {
        int regions = 14;
        double[] area = new double[regions];
        double[] loZ = new double[regions], hiZ = new double[regions];
        bool[] open = new bool[regions];
        int[] index = m.Index;
        for (int i = 0; i + 2 < index.Length; i += 3)
        {
            // Each triangle's area goes to the region of its first vertex. Triangles whose region
            // lies outside 0 to 13 are skipped.
            int a = index[i], b = index[i + 1], c = index[i + 2], r = m.Region[a];
            if (r < 0 || r >= regions) continue;
            double ex = m.Px[b] - m.Px[a], ey = m.Py[b] - m.Py[a], ez = m.Pz[b] - m.Pz[a];
            double fx = m.Px[c] - m.Px[a], fy = m.Py[c] - m.Py[a], fz = m.Pz[c] - m.Pz[a];
            double cx = ey * fz - ez * fy, cy = ez * fx - ex * fz, cz = ex * fy - ey * fx;
            area[r] += 0.5 * Math.Sqrt(cx * cx + cy * cy + cz * cz);
        }

        for (int v = 0; v < m.VertexCount; v++)
        {
            int r = m.Region[v]; if (r < 0 || r >= regions) continue;
            // Region 7 is measured along Y rather than Z.
            double z = r == 7 ? m.Py[v] : m.Pz[v];
            if (!open[r]) { loZ[r] = hiZ[r] = z; open[r] = true; }
            else { if (z < loZ[r]) loZ[r] = z; if (z > hiZ[r]) hiZ[r] = z; }
        }

        for (int r = 0; r < regions; r++)
        {
            if (!open[r] || area[r] <= 0) continue;
            double height = Math.Max(hiZ[r] - loZ[r], 0.01);
            // Surface area divided by height is the circumference of a cylinder with that area:
            // area 0.12 over height 0.4 gives 0.3.
            double circumference = area[r] / height;
            if (r == 12)
            {
                // The eyes get a square cell of at least 9 cm.
                height = Math.Max(height, 0.09);
                circumference = height;
            }
            // Like every other measurement, a region's size can only rise here, scaled by the
            // builder's scale.
            if (circumference * _scale > _circ[r]) _circ[r] = circumference * _scale;
            if (height * _scale > _run[r]) _run[r] = height * _scale;
        }
    }

    private void Vertex4(Transform3 m, double lx, double ly, double lz, double nx, double ny, double nz,
        int region, double u, double v, int b0, double w0, int b1, double w1, int b2, double w2, int b3, double w3)
    {
        // Imported submeshes own their materials, so the region index is the material there.
        _pos.Add(m.A00 * lx + m.A01 * ly + m.A02 * lz + m.Tx);
        _pos.Add(m.A10 * lx + m.A11 * ly + m.A12 * lz + m.Ty);
        _pos.Add(m.A20 * lx + m.A21 * ly + m.A22 * lz + m.Tz);
        _nor.Add(m.A00 * nx + m.A01 * ny + m.A02 * nz);
        _nor.Add(m.A10 * nx + m.A11 * ny + m.A12 * nz);
        _nor.Add(m.A20 * nx + m.A21 * ny + m.A22 * nz);
        _tex.Add(u); _tex.Add(v);
        _mat.Add(_importedSubmeshes ? region : AvatarAtlas.RegionMaterial[region]);
        _reg.Add(region);
        _bone.Add(b0); _bone.Add(b1); _bone.Add(b2); _bone.Add(b3);
        _weight.Add(w0); _weight.Add(w1); _weight.Add(w2); _weight.Add(w3);
        // Counts up to the highest slot whose weight exceeds 0.0001.
        byte n = 1;
        if (w1 > 0.0001) n = 2;
        if (w2 > 0.0001) n = 3;
        if (w3 > 0.0001) n = 4;
        _inf.Add(n);
    }
}
