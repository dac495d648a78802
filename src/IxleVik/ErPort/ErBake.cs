/*
 * Writes a binary pose file. It holds a header with the kept bone names and their bind pose, the
 * indices of the positioned bones, and then, for each requested clip, a blend value, a frame count
 * and per-frame poses sampled at 30 fps. WantedClips gathers (anim, id) pairs from fixed tables,
 * from both stances of each weapon and from the supplied attack and air lists, and ClipNames turns
 * those pairs into names. WriteLean takes the names, resolves each one through the Source and
 * samples it with ErHavok. Rotations are stored as 16-bit fixed point and positions as float32,
 * with every pose turned 180 degrees about Y before it is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// Bakes the .ehan the mod loads: pose transforms at 30 fps in the fixed `Lean` bone order plus a
// float32 blend value per anim. EHAN v2.
namespace IxleVik.ErPort
{
    public static class ErBake
    {
        /// <summary>
        /// Clip ids added for both stances of every weapon.
        /// </summary>
        const int StanceIdle = 0, StanceGuard = 100;
        // Extra clips the game fetches by name beyond the base and reaction lists.
        static readonly (string anim, int id)[] Extra = new[] {
            ("a00", 20000), ("a00", 20001), ("a00", 20002), ("a00", 20003), ("a00", 20100), ("a00", 20101), ("a00", 20102), ("a00", 20103),
            ("a00", 20200), ("a00", 300000), ("a00", 320000), ("a00", 320001), ("a00", 320002), ("a00", 320003), ("a00", 320100), ("a00", 320101),
            ("a00", 320102), ("a00", 320103), ("a00", 22100), ("a00", 22101), ("a00", 22102), ("a00", 22103), ("a00", 322100), ("a00", 390000),
            ("a00", 390001), ("a00", 202040), ("a00", 4000), ("a00", 4060), ("a00", 4010), ("a00", 17002), ("a125", 32500), ("a125", 32505),
            ("a125", 32510), ("a125", 32515), ("a010", 4000), ("a010", 4050), ("a010", 4200), ("a000", 4000), ("a012", 4000), ("a012", 4050),
            ("a012", 4200), ("a00", 110), ("a00", 120), ("a00", 19300), ("a00", 19320), ("a00", 19400), ("a00", 19420), ("a00", 19510),
            ("a00", 19520),
        };
        /// <summary>
        /// Locomotion clip ids that are fetched only for each weapon's second stance.
        /// </summary>
        static readonly int[] StanceLocomotion = { 20000, 20001, 20002, 20003, 20100, 20101, 20102, 20103, 20200, 22100, 22101, 22102, 22103,
                                                   300000, 320000, 320001, 320002, 320003, 320100, 320101, 320102, 320103, 322100 };
        static readonly string[] Lean = BuildLean();

        /// <summary>
        /// The order of this list is the bone order in the output: 25 named bones, then 15 finger
        /// bones per side, 55 in all.
        /// </summary>
        static string[] BuildLean() {
            var bones = new List<string> { "RootPos", "Pelvis", "Spine", "Spine1", "Spine2", "Neck", "Head",
                "L_Clavicle", "L_UpperArm", "L_Forearm", "L_Hand", "R_Clavicle", "R_UpperArm", "R_Forearm", "R_Hand",
                "L_Thigh", "L_Calf", "L_Foot", "L_Toe0", "R_Thigh", "R_Calf", "R_Foot", "R_Toe0", "L_Weapon", "R_Weapon" };
            foreach (string side in new[] { "L_", "R_" })
                foreach (string f in new[] { "Finger0", "Finger01", "Finger02", "Finger1", "Finger11", "Finger12", "Finger2",
                                             "Finger21", "Finger22", "Finger3", "Finger31", "Finger32", "Finger4", "Finger41", "Finger42" })
                    bones.Add(side + f);
            return bones.ToArray();
        }
        // Bones whose model-space positions are written per frame as well.
        static readonly string[] Positioned = { "RootPos", "Pelvis", "L_Weapon", "R_Weapon", "L_Foot", "R_Foot", "L_Hand", "R_Hand", "Head" };

        // (anim file, clip id) for every clip the game fetches by name.
        public static List<(string anim, long id)> WantedClips(ErExtract.Source src,
                (List<ErExtract.WeaponInfo> weapons, List<ErExtract.Attack> attacks, List<ErExtract.Air> air) gameParams) {
            var wanted = new List<(string, long)>();
            foreach (var (_, anim, id) in ErExtract.Base) wanted.Add((anim, id));
            foreach (var (_, anim, id) in ErExtract.Reactions) wanted.Add((anim, id));
            foreach (var (anim, id) in Extra) wanted.Add((anim, id));
            foreach (var (_, source, target) in ErExtract.Swaps) { wanted.Add(("a00", source)); wanted.Add(("a00", target)); }
            foreach (var w in gameParams.weapons) {
                // The :00 format pads the stance to at least two digits, so 3 becomes a03 and 123
                // stays a123.
                string stance1 = $"a{w.Stance1:00}", stance2 = $"a{w.Stance2:00}";
                wanted.Add((stance1, StanceIdle)); wanted.Add((stance1, StanceGuard));
                wanted.Add((stance2, StanceIdle)); wanted.Add((stance2, StanceGuard));
                foreach (int id in StanceLocomotion) wanted.Add((stance2, id));
            }
            // This filter runs before the attack and air clips are appended, so those clips are
            // kept even when the source has no matching file.
            wanted = wanted.Where(x => src.HkxName(x.Item1, x.Item2) != null).ToList(); // only the clips the source holds
            foreach (var atk in gameParams.attacks) wanted.Add((atk.File, atk.Id));
            foreach (var air in gameParams.air) wanted.Add((air.File, air.Id));
            var seen = new HashSet<string>();
            // HashSet.Add is false on a repeat, so the first occurrence and its order are kept. Keyed by the clip's
            // name: ("a00", 4000) and ("a000", 4000) are one clip.
            return wanted.Where(x => seen.Add(ErExtract.ClipName(x.Item1, x.Item2))).ToList();
        }

        /// <summary>
        /// Maps [-1, 1] to ±32767 and clamps anything outside, so 1.2 becomes 32767 and -1 becomes
        /// -32767.
        /// </summary>
        static short Q16(double v) => (short)Math.Max(-32767, Math.Min(32767, ErPy.RoundInt(v * 32767.0)));

        public static void WriteLean(ErExtract.Source src, IList<string> namesWanted, Stream outStream, Action<string> log = null) {
            var (names, parents, bind) = src.Skeleton();
            // Lean bones absent from the skeleton are dropped, from the positioned ones too; the order still follows Lean.
            var lean = Lean.Where(names.Contains).ToList();
            var index = lean.Select(n => names.IndexOf(n)).ToArray();
            // Positioned bones are stored as indices into lean, not into the skeleton.
            var positioned = Positioned.Where(lean.Contains).Select(n => lean.IndexOf(n)).ToArray();
            var needed = new bool[names.Count];
            // Marks each kept bone and all of its ancestors. The walk stops at the first bone that
            // is already marked, because the rest of that chain was handled earlier.
            foreach (int i in index)
                for (int j = i; j >= 0 && !needed[j]; j = parents[j]) needed[j] = true;
            // One buffer is shared by every Model call. Bones that are not needed keep stale or
            // null entries, but nothing reads them.
            var model = new (double[] t, double[] q)[names.Count];
            (double[] t, double[] q)[] Model(IList<(double[] t, double[] q)> local) {
                // Parents must come before their children in skeleton order, because a child reads
                // model[parent] from this same pass.
                for (int b = 0; b < local.Count; b++) {
                    if (!needed[b]) continue;
                    var (t, q) = local[b];
                    if (parents[b] < 0) model[b] = (t, q);
                    else {
                        var (tp, qp) = model[parents[b]];
                        // A bone's model position is its parent's position plus the local offset
                        // rotated by the parent's rotation, and its rotation is the parent
                        // rotation times the local one.
                        var r = ErHavok.QRot(qp, t);
                        model[b] = (new[] { tp[0] + r[0], tp[1] + r[1], tp[2] + r[2] }, ErHavok.QMul(qp, q));
                    }
                }
                var flipped = new (double[] t, double[] q)[index.Length];
                for (int k = 0; k < index.Length; k++) {
                    var (t, q) = model[index[k]];
                    // Negating X and Z of the position, and the x and z parts of the quaternion (w
                    // is q[3]), turns the pose 180 degrees about Y.
                    flipped[k] = (new[] { -t[0], t[1], -t[2] }, new[] { -q[0], q[1], -q[2], q[3] });
                }
                return flipped;
            }

            // leaveOpen is true, so the caller's stream stays open afterwards.
            var w = new BinaryWriter(outStream, System.Text.Encoding.ASCII, true);
            // Each string is written as a one-byte length followed by its UTF-8 bytes.
            void Str(string s) { byte[] b = System.Text.Encoding.UTF8.GetBytes(s); w.Write((byte)b.Length); w.Write(b); }
            // Header layout: "EHAN", version 2, bone count and clip count. Then come the bone
            // names, the bind pose as 3 position and 4 rotation floats per bone, the positioned
            // count and the positioned indices as ushort.
            w.Write(System.Text.Encoding.ASCII.GetBytes("EHAN")); w.Write(2); w.Write(lean.Count); w.Write(namesWanted.Count);
            foreach (string n in lean) Str(n);
            foreach (var (t, q) in Model(bind)) { foreach (double v in t) w.Write((float)v); foreach (double v in q) w.Write((float)v); }
            w.Write(positioned.Length); foreach (int i in positioned) w.Write((ushort)i);

            int frames = 0;
            var missing = new List<string>();
            var frameLocal = new (double[] t, double[] q)[bind.Length];
            foreach (string clipName in namesWanted) {
                // Characters 1 to 3 are read as the anim number and the id starts at index 5. For
                // example, a000_004000 gives anim a00 and id 4000.
                string anim = $"a{int.Parse(clipName.Substring(1, 3)):00}";
                long clipId = long.Parse(clipName.Substring(5));
                // Falls back to the clip name itself when the source holds a file under that key.
                string hkx = src.HkxName(anim, clipId) ?? (src.Hkx.ContainsKey(clipName) ? clipName : null);
                // A missing clip still gets a record with blend 0 and zero frames, so the number
                // of records matches the clip count in the header.
                if (hkx == null) { missing.Add(clipName); Str(clipName); w.Write(0f); w.Write(0); continue; }
                var animation = new ErHavok.Animation(src.Hkx[hkx]);
                double blend;
                // Any exception while computing the blend value falls back to 0.
                try { blend = ErExtract.BlendFrames(src, anim, clipId); } catch { blend = 0; }
                // One extra frame is added so that the sample at the clip's end is included.
                int n = animation.FramesAt30() + 1;
                Str(clipName); w.Write((float)blend); w.Write(n);
                for (int i = 0; i < n; i++) {
                    // Bones the clip doesn't animate stay on bind rather than inheriting the previous frame's pose.
                    Array.Copy(bind, frameLocal, bind.Length);
                    var pose = animation.SampleSeconds(i / 30.0);
                    // animation.Bones maps each track to its skeleton bone index; tracks beyond the
                    // sampled pose are ignored.
                    for (int b = 0; b < animation.Bones.Length && b < pose.Count; b++) frameLocal[animation.Bones[b]] = pose[b];
                    var frameModel = Model(frameLocal);
                    // Each frame holds 4 quantized rotation shorts per lean bone, followed by 3
                    // position floats per positioned bone.
                    foreach (var (t, q) in frameModel) foreach (double v in q) w.Write(Q16(v));
                    foreach (int k in positioned) { var (t, q) = frameModel[k]; foreach (double v in t) w.Write((float)v); }
                }
                // This running total is used only in the log line.
                frames += n;
            }
            w.Flush();
            log?.Invoke($"anims: {namesWanted.Count} clips, {frames} frames, {lean.Count} bones; missing [{string.Join(", ", missing)}]");
        }

        // Clip names of every clip the game fetches.
        public static List<string> ClipNames(ErExtract.Source src,
                (List<ErExtract.WeaponInfo> weapons, List<ErExtract.Attack> attacks, List<ErExtract.Air> air) gameParams)
            => WantedClips(src, gameParams).Select(x => ErExtract.ClipName(x.anim, x.id)).ToList();
    }
}
