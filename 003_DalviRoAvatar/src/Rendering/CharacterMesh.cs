using System;
using System.IO;
using System.Reflection;
using DalviRo.Avatar.Util;

namespace DalviRo.Avatar.Rendering {

    /// <summary>
    /// The character's skinned mesh as baked into the assembly: a vertex table, the
    /// triangles that reference it and, from version 2, the submeshes it is drawn in.
    /// </summary>
    internal sealed class CharacterMesh {

        const uint Magic = 0x52_48_43_41;            // "ACHR" as stored in the file

        // Submesh kind of an eyeball, the head bone, and a full byte weight.
        const byte EyeKind = 2;
        const byte HeadBone = 5;
        const byte FullWeight = 255;

        static readonly object Gate = new object();
        static CharacterMesh _cached; static string _cachedId;

        public readonly int Version;
        public readonly int VertexCount;

        public readonly float[] Px, Py, Pz;          // position
        public readonly float[] Nx, Ny, Nz;          // normal, in the same space
        public readonly float[] U, V;                // texture coordinates

        /// <summary>Region tag, the four bone indices and their byte weights, and the face weights, per vertex.</summary>
        public readonly byte[]  Region, Bone0, Bone1, Bone2, Bone3, W0, W1, W2, W3;
        public readonly byte[] WLips, WBrow, WLash, WNostril;

        public readonly int[] Index;                 // triangle list, indices into the arrays above

        /// <summary>
        /// The pieces the exporter made it out of, in draw order. A version-1 file has none.
        /// </summary>
        public readonly CharacterSubmesh[] Submeshes;

        // The rest pose of the bones, from a version-3 file. Empty means an older file.
        public int[]   BoneId;
        public float[] BoneX, BoneY, BoneZ;

        /// <summary>
        /// A version 2 or 3 file with an empty submesh table does not count as imported.
        /// </summary>
        public bool Imported  => Version >= 2 && Submeshes.Length > 0;
        public bool HasRestPose => BoneId != null && BoneId.Length > 0;

        private CharacterMesh(int version, int vertices, int triangles, int submeshes) {
            Version = version; VertexCount = vertices;
            Px = new float[vertices]; Py = new float[vertices]; Pz = new float[vertices];
            Nx = new float[vertices]; Ny = new float[vertices]; Nz = new float[vertices];
            U  = new float[vertices]; V  = new float[vertices];
            Region = new byte[vertices];
            Bone0 = new byte[vertices]; Bone1 = new byte[vertices]; Bone2 = new byte[vertices]; Bone3 = new byte[vertices];
            W0 = new byte[vertices]; W1 = new byte[vertices]; W2 = new byte[vertices]; W3 = new byte[vertices];
            WLips = new byte[vertices]; WBrow = new byte[vertices]; WLash = new byte[vertices]; WNostril = new byte[vertices];
            Index = new int[triangles * 3];
            Submeshes = new CharacterSubmesh[submeshes];
        }

        /// <summary>Loads the mesh for <paramref name="id"/>; cached while it stays the same id.</summary>
        public static CharacterMesh Load(string id) {
            if (string.IsNullOrEmpty(id)) return null;
            // There is only one cache slot: a different id replaces it. The lock lets only one
            // Read run at a time.
            lock (Gate) {
                if (_cachedId == id) return _cached;      // null results are cached too: don't re-read the DLL every frame for a missing file
                CharacterMesh m = Read(id);
                _cachedId = id; _cached = m; return m;
            }
        }

        /// <summary>
        /// Every eye-region vertex is carried by the head bone at full weight, so the
        /// eyeballs move rigidly with the head. The number of corrected references is logged.
        /// </summary>
        static void RigidifyEyes(CharacterMesh m) {
            if (m == null || m.Submeshes == null) return;
            int n = 0;
            for (int s = 0; s < m.Submeshes.Length; s++) {
                CharacterSubmesh sm = m.Submeshes[s];
                if (sm == null || sm.Kind != EyeKind) continue;
                int end = sm.IndexStart + sm.IndexCount;
                for (int i = sm.IndexStart; i < end; i++) {
                    int v = m.Index[i];
                    if (v < 0 || v >= m.VertexCount) continue;
                    // Only vertices not already head-only at full weight are rewritten, so a
                    // vertex shared by several eye triangles is changed and counted once. All four
                    // slots name the head bone, and all the weight goes on the first.
                    if (m.Bone0[v] != HeadBone || m.W0[v] != FullWeight) {
                        m.Bone0[v] = HeadBone; m.W0[v] = FullWeight;
                        m.Bone1[v] = HeadBone; m.W1[v] = 0;
                        m.Bone2[v] = HeadBone; m.W2[v] = 0;
                        m.Bone3[v] = HeadBone; m.W3[v] = 0;
                        n++;
                    }
                }
            }
            if (n > 0) Log.Info("CharacterMesh: occhi riancorati alla testa (" + n + " riferimenti corretti)");
        }

        /// <summary>The bytes of the embedded resource whose name ends in <paramref name="suffix"/>.</summary>
        /// <returns>null when it is missing or cannot be read.</returns>
        public static byte[] Resource(string suffix) {
            try {
                Assembly asm = typeof(CharacterMesh).Assembly;
                string name = null;
                foreach (string r in asm.GetManifestResourceNames())
                    if (r.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) { name = r; break; }
                if (name == null) return null;
                using (Stream s = asm.GetManifestResourceStream(name)) {
                    if (s == null) return null;
                    byte[] b = new byte[s.Length]; int o = 0;
                    // Read may return fewer bytes than asked, so the loop continues until the
                    // buffer is full or the stream ends.
                    while (o < b.Length) { int n = s.Read(b, o, b.Length - o); if (n <= 0) break; o += n; }
                    return b;
                }
            } catch (Exception ex) { Log.Warn("CharacterMesh: risorsa " + suffix + " non letta (" + ex.Message + ")"); return null; }
        }

        /// <summary>
        /// Parses the embedded "Assets.&lt;id&gt;.body" resource.
        /// </summary>
        /// <returns>null on any failure, which the caller treats as "not imported".</returns>
        static CharacterMesh Read(string id) {
            string resourceSuffix = "Assets." + id.ToLowerInvariant() + ".body";
            try {
                Assembly asm = typeof(CharacterMesh).Assembly;
                string name = null;
                foreach (string n in asm.GetManifestResourceNames())
                    if (n.EndsWith(resourceSuffix, StringComparison.OrdinalIgnoreCase)) { name = n; break; }
                if (name == null) {
                    Log.Warn("CharacterMesh: risorsa " + resourceSuffix + " non trovata nella DLL");
                    return null;
                }

                using (Stream s = asm.GetManifestResourceStream(name))
                using (BinaryReader r = new BinaryReader(s)) {

                    if (r.ReadUInt32() != Magic) { Log.Warn("CharacterMesh: firma non valida"); return null; }

                    int version    = r.ReadInt32();
                    int vertices   = r.ReadInt32();
                    int triangles  = r.ReadInt32();
                    int submeshes  = version >= 2 ? (int)r.ReadUInt32() : 0;

                    // A header outside these ranges rejects the file before anything is allocated
                    // from its counts.
                    if (version < 1 || version > 3 || vertices <= 0 || triangles <= 0 || submeshes < 0 || submeshes > 256) {
                        Log.Warn("CharacterMesh: intestazione incoerente (v" + version + ")");
                        return null;
                    }

                    CharacterMesh m = new CharacterMesh(version, vertices, triangles, submeshes);

                    // Each vertex record is eight floats then thirteen bytes, 45 bytes in all,
                    // read in exactly this order.
                    for (int i = 0; i < vertices; i++) {
                        m.Px[i] = r.ReadSingle(); m.Py[i] = r.ReadSingle(); m.Pz[i] = r.ReadSingle();
                        m.Nx[i] = r.ReadSingle(); m.Ny[i] = r.ReadSingle(); m.Nz[i] = r.ReadSingle();
                        m.U[i]  = r.ReadSingle(); m.V[i]  = r.ReadSingle();

                        m.Region[i] = r.ReadByte();
                        m.Bone0[i] = r.ReadByte(); m.Bone1[i] = r.ReadByte(); m.Bone2[i] = r.ReadByte(); m.Bone3[i] = r.ReadByte();
                        m.W0[i] = r.ReadByte(); m.W1[i] = r.ReadByte(); m.W2[i] = r.ReadByte(); m.W3[i] = r.ReadByte();
                        m.WLips[i] = r.ReadByte(); m.WBrow[i] = r.ReadByte();
                        m.WLash[i] = r.ReadByte(); m.WNostril[i] = r.ReadByte();
                    }

                    // Each triangle is three 32-bit indices, so 1000 triangles read 12000 bytes.
                    // RigidifyEyes skips any index outside the vertex table.
                    for (int i = 0; i < m.Index.Length; i++) m.Index[i] = r.ReadInt32();

                    // Submeshes are contiguous and cover the index buffer exactly.
                    int expected = 0;
                    for (int s2 = 0; s2 < submeshes; s2++) {
                        // Record order is name, kind, start and count, then the alpha flag and
                        // texture. Both strings are length-prefixed, as BinaryWriter writes them.
                        CharacterSubmesh sm = new CharacterSubmesh {
                            Name = r.ReadString(), Kind = r.ReadByte(),
                            IndexStart = r.ReadInt32(), IndexCount = r.ReadInt32()
                        };
                        sm.HasAlpha = r.ReadByte() != 0;
                        sm.Texture = r.ReadString();

                        // Submeshes must start at 0 and follow each other with no gap or overlap.
                        // Ranges 0+300 then 300+600 pass; a second start of 290 rejects the whole
                        // file.
                        if (sm.IndexStart != expected || sm.IndexCount <= 0 || sm.IndexStart + sm.IndexCount > m.Index.Length) {
                            Log.Warn("CharacterMesh: sottogruppo " + s2 + " incoerente (" + sm.IndexStart + "+" + sm.IndexCount + " su " + m.Index.Length + ")");
                            return null;
                        }
                        expected += sm.IndexCount;
                        m.Submeshes[s2] = sm;
                    }
                    // Together the submeshes must reach the end of the index buffer exactly. A
                    // version-1 file has no submeshes and skips this check.
                    if (submeshes > 0 && expected != m.Index.Length) {
                        Log.Warn("CharacterMesh: i sottogruppi coprono " + expected + " indici su " + m.Index.Length);
                        return null;
                    }

                    // This runs only after the submesh ranges are validated, so every range it
                    // walks lies inside Index.
                    RigidifyEyes(m);

                    // v3: the baked bone records, so the hierarchy never has to guess them again.
                    // v2 stops at the submesh table; a v1 file stops before that.
                    if (version >= 3) {
                        int nb = r.ReadInt32();
                        // Bone ids must fall in 0..49. One bad id or count drops the whole rest
                        // pose, but the mesh is still returned.
                        if (nb > 0 && nb <= 50) {
                            int[] bid = new int[nb]; float[] bx = new float[nb], by = new float[nb], bz = new float[nb];
                            bool ok = true;
                            for (int i = 0; i < nb; i++) {
                                bid[i] = r.ReadInt32(); bx[i] = r.ReadSingle(); by[i] = r.ReadSingle(); bz[i] = r.ReadSingle();
                                if (bid[i] < 0 || bid[i] >= 50) ok = false;
                            }
                            if (ok) { m.BoneId = bid; m.BoneX = bx; m.BoneY = by; m.BoneZ = bz; }
                            else Log.Warn("CharacterMesh: coda delle ossa fuori intervallo, ignorata");
                        } else Log.Warn("CharacterMesh: coda delle ossa vuota o troppo lunga (" + nb + ")");
                    }
                    Log.Info("CharacterMesh '" + id + "' v" + version + ": " + vertices + " vertici, " + triangles + " triangoli, " + submeshes + " sottogruppi" + (m.HasRestPose ? (", posa di riposo con " + m.BoneId.Length + " ossa") : ", senza posa di riposo"));
                    return m;
                }
            } catch (Exception ex) {
                // A truncated resource makes BinaryReader throw EndOfStreamException, so it also
                // ends here as null.
                Log.Warn("CharacterMesh '" + id + "': lettura fallita (" + ex.Message + ")");
                return null;
            }
        }
    }

    /// <summary>One named part of the mesh: a contiguous range of the index buffer.</summary>
    internal sealed class CharacterSubmesh {
        public byte Kind;
        public int IndexStart, IndexCount;
        public bool HasAlpha;
        /// <summary>
        /// Integer division: a count that is not a multiple of three drops the remainder.
        /// </summary>
        public int TriangleCount => IndexCount / 3;
        public string Name = "", Texture = "";

        public CharacterSubmesh() { }
    }
}
