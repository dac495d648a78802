using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// Plain stand-in for the game archives' inner formats (DCX/BND4 containers, Havok skeletons and spline-compressed
// animations, the weapon params): reading those is a job of its own that outgrows every caller here. What is kept
// is what ErBake needs to run, over a plain layout the stand-in defines:
//   c0000.anibnd: int32 count, then per file a name (byte length + UTF-8), int32 size and its bytes.
//   skeleton.hkx: int32 bones, then per bone a name, int32 parent, 3 floats position and 4 floats quaternion (x, y, z, w).
//   aXXX_YYYYYY.hkx: float blend frames, int32 FramesAt30, int32 tracks, int32 bone per track, then per sample
//   (FramesAt30 + 1 of them, 30 a second) 7 floats per track.
// ErHavok.QRot/QMul and ErPy.RoundInt are the real math.
namespace IxleVik.ErPort
{
    public static class ErExtract
    {
        /// <summary>What the build takes from each archive: stream path -> name.</summary>
        public static readonly Dictionary<string, string> Files = new Dictionary<string, string> { ["/chr/c0000.anibnd.dcx"] = "c0000.anibnd" };

        public class Source
        {
            public Dictionary<string, byte[]> Hkx = new Dictionary<string, byte[]>();
            private readonly byte[] _skeleton;

            /// <summary>The character's animations out of the extracted files.</summary>
            public Source(Dictionary<string, byte[]> files)
            {
                if (!files.TryGetValue("c0000.anibnd", out byte[] bnd)) throw new InvalidDataException("c0000.anibnd is not in the archives");
                var r = new BinaryReader(new MemoryStream(bnd));
                for (int n = r.ReadInt32(); n > 0; n--)
                {
                    string name = Str(r);
                    byte[] data = r.ReadBytes(r.ReadInt32());
                    if (name == "skeleton.hkx") _skeleton = data;
                    else Hkx[Path.GetFileNameWithoutExtension(name)] = data;
                }
                if (_skeleton == null) throw new InvalidDataException("c0000.anibnd has no skeleton");
            }

            public (List<string> names, int[] parents, (double[] t, double[] q)[] bind) Skeleton()
            {
                var r = new BinaryReader(new MemoryStream(_skeleton));
                int n = r.ReadInt32();
                var names = new List<string>();
                var parents = new int[n];
                var bind = new (double[] t, double[] q)[n];
                for (int b = 0; b < n; b++)
                {
                    names.Add(Str(r));
                    parents[b] = r.ReadInt32();
                    bind[b] = Transform(r);
                }
                return (names, parents, bind);
            }

            // Anim numbers, not strings: "a00" and "a000" are the same file.
            public string HkxName(string anim, long id)
            {
                string n = ClipName(anim, id);
                return Hkx.ContainsKey(n) ? n : null;
            }
        }

        public class WeaponInfo { public int Stance1, Stance2; }
        public class Attack { public string File; public int Id; }
        public class Air { public string File; public int Id; }

        // The stand-in reads no weapon params, so these lists stay empty; ErBake's own Extra list names the clips.
        public static readonly (string name, string anim, int id)[] Base = new (string, string, int)[0];
        public static readonly (string name, string anim, int id)[] Reactions = new (string, string, int)[0];
        public static readonly (string name, int source, int target)[] Swaps = new (string, int, int)[0];

        public static double BlendFrames(Source src, string anim, long id) => BitConverter.ToSingle(src.Hkx[src.HkxName(anim, id)], 0);

        public static string ClipName(string anim, long id) => $"a{int.Parse(anim.Substring(1)):000}_{id:000000}";

        internal static string Str(BinaryReader r) => Encoding.UTF8.GetString(r.ReadBytes(r.ReadByte()));

        internal static (double[] t, double[] q) Transform(BinaryReader r)
        {
            var t = new double[3];
            var q = new double[4];
            for (int i = 0; i < 3; i++) t[i] = r.ReadSingle();
            for (int i = 0; i < 4; i++) q[i] = r.ReadSingle();
            return (t, q);
        }
    }

    public static class ErHavok
    {
        /// <summary>One clip (the stand-in layout above).</summary>
        public class Animation
        {
            public int[] Bones;
            private readonly int _frames;
            private readonly List<(double[] t, double[] q)>[] _samples;

            public Animation(byte[] hkx)
            {
                var r = new BinaryReader(new MemoryStream(hkx));
                r.ReadSingle(); // blend, ErExtract.BlendFrames'
                _frames = r.ReadInt32();
                Bones = new int[r.ReadInt32()];
                for (int i = 0; i < Bones.Length; i++) Bones[i] = r.ReadInt32();
                _samples = new List<(double[] t, double[] q)>[_frames + 1];
                for (int f = 0; f <= _frames; f++)
                {
                    _samples[f] = new List<(double[] t, double[] q)>();
                    for (int i = 0; i < Bones.Length; i++) _samples[f].Add(ErExtract.Transform(r));
                }
            }

            public int FramesAt30() => _frames;

            // The nearest sample: the bake asks for whole 30 fps frames.
            public IList<(double[] t, double[] q)> SampleSeconds(double seconds) => _samples[Math.Max(0, Math.Min(_frames, ErPy.RoundInt(seconds * 30.0)))];
        }

        /// <summary>v rotated by the unit quaternion q (x, y, z, w).</summary>
        public static double[] QRot(double[] q, double[] v)
        {
            // v + 2w(u x v) + 2u x (u x v), with u the vector part.
            double cx = q[1] * v[2] - q[2] * v[1], cy = q[2] * v[0] - q[0] * v[2], cz = q[0] * v[1] - q[1] * v[0];
            return new[]
            {
                v[0] + 2 * (q[3] * cx + q[1] * cz - q[2] * cy),
                v[1] + 2 * (q[3] * cy + q[2] * cx - q[0] * cz),
                v[2] + 2 * (q[3] * cz + q[0] * cy - q[1] * cx),
            };
        }

        /// <summary>The Hamilton product a*b (b applied first), x, y, z, w.</summary>
        public static double[] QMul(double[] a, double[] b) => new[]
        {
            a[3] * b[0] + a[0] * b[3] + a[1] * b[2] - a[2] * b[1],
            a[3] * b[1] - a[0] * b[2] + a[1] * b[3] + a[2] * b[0],
            a[3] * b[2] + a[0] * b[1] - a[1] * b[0] + a[2] * b[3],
            a[3] * b[3] - a[0] * b[0] - a[1] * b[1] - a[2] * b[2],
        };
    }

    public static class ErPy
    {
        /// <summary>Python's round(): halves go to the even neighbour, so the bake matches the Python one bit for bit.</summary>
        public static int RoundInt(double v) => (int)Math.Round(v, MidpointRounding.ToEven);
    }
}
