using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace ErEngine.Anim
{
    /// <summary>One sampled pose of the lean skeleton: model-space positions of the positioned bones.</summary>
    public class ErPose
    {
        public Vector3[] Pos = new Vector3[0];
    }

    /// <summary>The EHAN v2 file ErBake.WriteLean writes: its bones, bind pose and clips.</summary>
    public class Clips
    {
        public class Clip
        {
            public float Blend;
            public int Frames;
            public short[] Rot;    // per frame 4 per bone, quaternion * 32767
            public Vector3[] Pos;  // per frame one per positioned bone
        }

        public readonly string[] Bones;
        public readonly int[] Positioned;
        public readonly ErPose Rest = new ErPose();
        public readonly Dictionary<string, Clip> ByName = new Dictionary<string, Clip>();

        public Clips(string path)
        {
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "EHAN" || r.ReadInt32() != 2) throw new InvalidDataException(path + " is not an EHAN v2 file");
                Bones = new string[r.ReadInt32()];
                int clips = r.ReadInt32();
                for (int b = 0; b < Bones.Length; b++) Bones[b] = Str(r);
                Rest.Pos = new Vector3[Bones.Length];
                for (int b = 0; b < Bones.Length; b++) { Rest.Pos[b] = V3(r); r.ReadBytes(16); } // the bind rotation: the renderer's
                Positioned = new int[r.ReadInt32()];
                for (int i = 0; i < Positioned.Length; i++) Positioned[i] = r.ReadUInt16();
                for (int c = 0; c < clips; c++)
                {
                    // A name written twice keeps its last record.
                    var clip = new Clip();
                    string name = Str(r);
                    clip.Blend = r.ReadSingle();
                    clip.Frames = r.ReadInt32();
                    clip.Rot = new short[clip.Frames * Bones.Length * 4];
                    clip.Pos = new Vector3[clip.Frames * Positioned.Length];
                    for (int f = 0; f < clip.Frames; f++)
                    {
                        for (int i = 0; i < Bones.Length * 4; i++) clip.Rot[f * Bones.Length * 4 + i] = r.ReadInt16();
                        for (int i = 0; i < Positioned.Length; i++) clip.Pos[f * Positioned.Length + i] = V3(r);
                    }
                    ByName[name] = clip;
                }
            }
        }

        public int Bone(string name) => System.Array.IndexOf(Bones, name);

        /// <summary>The positioned bones at a (fractional, 30 fps) frame of a clip, into pose; false if the clip is missing or empty.</summary>
        public bool Sample(string name, float frame, bool looped, ErPose pose)
        {
            if (!ByName.TryGetValue(name, out Clip clip) || clip.Frames == 0) return false;
            if (pose.Pos.Length != Bones.Length) pose.Pos = (Vector3[])Rest.Pos.Clone();
            int last = clip.Frames - 1;
            frame = looped && last > 0 ? frame - Mathf.Floor(frame / last) * last : Mathf.Clamp(frame, 0f, last);
            int a = (int)frame, b = Mathf.Min(a + 1, last);
            for (int i = 0; i < Positioned.Length; i++)
                pose.Pos[Positioned[i]] = Vector3.Lerp(clip.Pos[a * Positioned.Length + i], clip.Pos[b * Positioned.Length + i], frame - a);
            return true;
        }

        // Names are byte-length-prefixed UTF-8, as ErBake writes them and ErExtract reads its own.
        private static string Str(BinaryReader r) => IxleVik.ErPort.ErExtract.Str(r);
        private static Vector3 V3(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }
}
