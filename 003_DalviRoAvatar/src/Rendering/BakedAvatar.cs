using System.IO;
using Autodesk.Revit.DB;

namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    /// A character whose animation was baked into a file: one mesh in flat colours and, for each
    /// gait, a loop of posed frames played back at the walk's pace. The file is little-endian:
    /// <code>
    ///   "AVTR"  int version (1)  int vertices  int indices  int[indices]
    ///   vertices × (byte r, g, b)
    ///   for Idle, Walk, Run: int frames  float fps  float speed (model units/s it was baked at, 0 for any)
    ///                        frames × vertices × (float px, py, pz, nx, ny, nz)
    /// </code>
    /// Idle needs at least one frame; a gait with none plays Idle's. No such file ships, so the
    /// procedural avatar is normally used.
    /// </summary>
    internal sealed class BakedAvatar : IAvatarPoseSource
    {
        private const uint Magic = 0x52_54_56_41;      // "AVTR" as stored in the file

        private sealed class Loop
        {
            public XYZ[][] Positions, Normals;
            public double Fps, Speed;
        }

        private readonly Loop[] _loops = new Loop[3];
        private Locomotion _state;
        private double _time;

        private BakedAvatar() { }

        /// <summary>The baked character at <paramref name="path"/>; null when there is no such file.</summary>
        /// <exception cref="InvalidDataException">The file is not a version-1 baked avatar.</exception>
        public static BakedAvatar TryLoad(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                if (r.ReadUInt32() != Magic || r.ReadInt32() != 1) throw new InvalidDataException("not a version 1 .avtr file");
                int vertices = r.ReadInt32(), indices = r.ReadInt32();

                var a = new BakedAvatar { VertexCount = vertices, Indices = new int[indices], Colors = new ColorWithTransparency[vertices] };
                for (int i = 0; i < indices; i++)
                    a.Indices[i] = r.ReadInt32();
                for (int v = 0; v < vertices; v++)
                    a.Colors[v] = new ColorWithTransparency(r.ReadByte(), r.ReadByte(), r.ReadByte(), 0);

                for (int s = 0; s < a._loops.Length; s++)
                {
                    int frames = r.ReadInt32();
                    double fps = r.ReadSingle(), speed = r.ReadSingle();
                    var loop = new Loop { Positions = new XYZ[frames][], Normals = new XYZ[frames][], Fps = fps, Speed = speed };
                    for (int f = 0; f < frames; f++)
                    {
                        loop.Positions[f] = new XYZ[vertices];
                        loop.Normals[f] = new XYZ[vertices];
                        for (int v = 0; v < vertices; v++)
                        {
                            loop.Positions[f][v] = new XYZ(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                            loop.Normals[f][v] = new XYZ(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        }
                    }
                    a._loops[s] = loop;
                }
                if (a._loops[0].Positions.Length == 0) throw new InvalidDataException("no idle frames");

                a.LocalPositions = a._loops[0].Positions[0];
                a.LocalNormals = a._loops[0].Normals[0];
                return a;
            }
        }

        public LocomotionSample Motion { get; set; }
        public bool Airborne { get; set; }
        public double AirGap { get; set; }

        /// <summary>
        /// Plays the gait's loop from its start when the gait changes, faster or slower by the
        /// walk's speed over the speed it was baked at.
        /// </summary>
        public void Update(double dt, Locomotion state, double speed)
        {
            if (dt <= 0) return;
            if (state != _state) { _state = state; _time = 0; }
            int s = (int)state;
            Loop loop = s >= 0 && s < _loops.Length && _loops[s].Positions.Length > 0 ? _loops[s] : _loops[0];
            _time += loop.Speed > 0 && speed > 0 ? dt * speed / loop.Speed : dt;
            int frame = (int)(_time * loop.Fps) % loop.Positions.Length;
            LocalPositions = loop.Positions[frame];
            LocalNormals = loop.Normals[frame];
        }

        public int VertexCount { get; private set; }
        public int[] Indices { get; private set; }
        public XYZ[] LocalPositions { get; private set; }
        public XYZ[] LocalNormals { get; private set; }
        public ColorWithTransparency[] Colors { get; private set; }

        // Flat colours only: no texture, and no contact shadow.
        public double[] TexCoords => null;
        public int[] VertexMaterial => null;
        public AvatarMaterial[] Materials => null;
        public byte[] TextureBgra => null;
        public int TextureWidth => 0;
        public int TextureHeight => 0;
        public double[] ShadowLobes => null;
    }
}
