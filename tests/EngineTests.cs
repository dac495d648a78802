/*
 * Tests for the engine's data pipeline and its movement. A tiny skeleton and clip are written in
 * the binary layout the extractor reads and packed into an anibnd, which is either baked directly
 * or wrapped in an archive pair encrypted with a test RSA key and AES, built through the settings
 * button and read back through Clips. Further tests cover the archive hash and RSA block rules,
 * half-to-even rounding, parsing, editing and client rules of the weapon moveset list, a one-time
 * settings migration, and the Controller walking over boxes, ramps and rung pieces. WriteData is
 * shared with other test classes as their Boot hook.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ErEngine;
using IxleVik.ErPort;
using UnityEngine;
using Xunit;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;

namespace IxleVik.Tests
{
    /// <summary>The Elden Ring engine and its data build.</summary>
    public class EngineTests
    {
        // ---- a small character: Master turns everything 90 degrees about Y, the lean bones hang under it ----
        static readonly float S = (float)Math.Sqrt(0.5);
        /// <summary>
        /// Each bone is name, parent index (-1 for the root) and local offset; parent indices point
        /// back into this array, so the order matters.
        /// </summary>
        static readonly (string n, int p, float x, float y, float z)[] Skel =
        {
            ("Master", -1, 0, 0, 0), ("RootPos", 0, 0, 0, 0), ("Pelvis", 1, 0, 1, 0), ("Head", 2, 0, 0.7f, 0), ("L_Hand", 2, 0.4f, 0.3f, 0),
            ("R_Hand", 2, -0.4f, 0.3f, 0), ("L_Weapon", 4, 0, 0, 0), ("R_Weapon", 5, 0, 0, 0), ("L_Foot", 2, 0.1f, -0.9f, 0), ("R_Foot", 2, -0.1f, -0.9f, 0),
        };
        static readonly float[] Lift = { 0, 0.1f, 0.1f, 0, 0 }; // the left foot's rise, frame by frame

        /// <summary>
        /// Disposing the writer flushes it into the stream, and ToArray still works on the closed
        /// MemoryStream.
        /// </summary>
        static byte[] Bytes(Action<BinaryWriter> write)
        {
            var m = new MemoryStream();
            using (var w = new BinaryWriter(m)) write(w);
            return m.ToArray();
        }
        /// <summary>
        /// A string is one length byte followed by its UTF-8 bytes, so a name must stay under 256
        /// bytes.
        /// </summary>
        static void Str(BinaryWriter w, string s) { var b = Encoding.UTF8.GetBytes(s); w.Write((byte)b.Length); w.Write(b); }
        /// <summary>
        /// A transform is seven floats: position x, y, z, then a quaternion x, y, z, w of which
        /// only y and w are set, identity by default.
        /// </summary>
        static void T(BinaryWriter w, float x, float y, float z, float qy = 0, float qw = 1) { foreach (float v in new[] { x, y, z, 0, qy, 0, qw }) w.Write(v); }

        /// <summary>
        /// The header is the float 3, the frame count less one (4 here), and two fixed ints,
        /// followed by one transform per Lift entry at the left foot's rest offset raised by that
        /// frame's lift; Clips reads it back as Blend 3 and Frames 5.
        /// </summary>
        static byte[] Clip() => Bytes(w => { w.Write(3f); w.Write(Lift.Length - 1); w.Write(1); w.Write(8); foreach (float l in Lift) T(w, 0.1f, -0.9f + l, 0); });

        static byte[] Anibnd(string without = null)
        {
            // without removes one bone by name, to bake a skeleton that lacks it.
            var skel = Skel.Where(b => b.n != without).ToArray();
            var files = new Dictionary<string, byte[]>
            {
                ["skeleton.hkx"] = Bytes(w =>
                {
                    w.Write(skel.Length);
                    // Only the root gets a rotation, the quarter turn from S in y and w; every
                    // other bone gets its offset with no rotation.
                    for (int i = 0; i < skel.Length; i++) { Str(w, skel[i].n); w.Write(skel[i].p); if (i == 0) T(w, 0, 0, 0, S, S); else T(w, skel[i].x, skel[i].y, skel[i].z); }
                }),
                ["a000_020100.hkx"] = Clip(), // the run, which the bake wants
                ["a000_004000.hkx"] = Clip(), // wanted under both "a00" and "a000": one clip
                ["a125_032500.hkx"] = Clip(), // the Claymore's light attack
                ["a000_999999.hkx"] = Clip(), // a clip nothing fetches
            };
            // The container is a file count, then for each file its name, byte length and bytes,
            // in dictionary order.
            return Bytes(w => { w.Write(files.Count); foreach (var f in files) { Str(w, f.Key); w.Write(f.Value.Length); w.Write(f.Value); } });
        }

        internal static void WriteData()
        {
            // Bakes the synthetic anibnd straight into the engine's data file, skipping the
            // archive step; ClipNames picks the clips from the source with three empty weapon,
            // attack and air lists.
            Directory.CreateDirectory(Path.GetDirectoryName(ErBuild.DataFile));
            var src = new ErExtract.Source(new Dictionary<string, byte[]> { ["c0000.anibnd"] = Anibnd() });
            using (var s = File.Create(ErBuild.DataFile))
                ErBake.WriteLean(src, ErBake.ClipNames(src, (new List<ErExtract.WeaponInfo>(), new List<ErExtract.Attack>(), new List<ErExtract.Air>())), s);
        }

        // ---- a Data0.bhd/.bdt pair under the test's own RSA key ----
        static readonly (long s, long e)[] Ranges = { (0, 32), (-1, -1), (48, 48), (64, 96) };

        /// <summary>
        /// Raw RSA with the private exponent, one block at a time: each slice of k-1 bytes, k being
        /// the modulus length (128 for a 1024-bit key), is zero-padded at its end, raised to d mod
        /// n, and left-padded to k bytes. A slice one byte shorter than the modulus always stays
        /// below it. For 300 bytes the slices are 127, 127 and 46 plus 81 zeros, giving 384 bytes.
        /// </summary>
        static byte[] RsaEncrypt(RSA rsa, byte[] plain)
        {
            var p = rsa.ExportParameters(true);
            BigInteger n = new BigInteger(p.Modulus, true, true), d = new BigInteger(p.D, true, true);
            int k = p.Modulus.Length;
            var enc = new List<byte>();
            for (int i = 0; i < plain.Length; i += k - 1)
            {
                var block = plain.Skip(i).Take(k - 1).Concat(new byte[Math.Max(0, i + k - 1 - plain.Length)]).ToArray();
                byte[] c = BigInteger.ModPow(new BigInteger(block, true, true), d, n).ToByteArray(true, true);
                // ToByteArray drops leading zeros, so this pad keeps every block exactly k bytes,
                // as the reader's fixed stride needs.
                enc.AddRange(new byte[k - c.Length]);
                enc.AddRange(c);
            }
            return enc.ToArray();
        }

        /// <summary>
        /// Lays out an install under Host.Dir: the content is zero-padded and has the listed ranges
        /// encrypted with AES-ECB under the key 1..16, goes into the .bdt after 16 zero bytes, and
        /// is described by a one-record .bhd header that is RSA-encrypted with the test key. The
        /// returned folder is what the install setting is pointed at.
        /// </summary>
        static string Install(RSA rsa, byte[] content)
        {
            string dir = Path.Combine(Host.Dir, "ELDEN RING"), game = Path.Combine(dir, "Game");
            Directory.CreateDirectory(game);
            byte[] aes = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            // Rounds up to a multiple of 16 and adds one more block: 100 bytes give 112, then 128.
            int padded = (content.Length + 15) / 16 * 16 + 16;
            var data = new byte[padded];
            content.CopyTo(data, 0);
            using (var a = Aes.Create())
            {
                a.Key = aes;
                foreach (var (s, e) in Ranges)
                    if (s >= 0 && e > s) a.EncryptEcb(data.AsSpan((int)s, (int)(e - s)), PaddingMode.None).CopyTo(data, (int)s);
            }
            // The 16 leading zero bytes put the data at offset 16, the offset the record gives.
            File.WriteAllBytes(Path.Combine(game, "Data0.bdt"), new byte[16].Concat(data).ToArray());
            byte[] header = Bytes(w =>
            {
                w.Write(0x35444842); w.Write(0x1FF); w.Write(0); w.Write(0); w.Write(1); w.Write(0); // magic, version, one bucket
                w.Write(0); w.Write(1); w.Write(36);                                                 // no salt; the bucket's record at 36
                // The record begins at 36 with the path's hash (8 bytes), the padded and real
                // sizes (4 each), the data offset 16, a zero, and 76; those fields end at byte 76,
                // where the AES key is written next.
                w.Write(ErArchives.StreamHash("/CHR/c0000.anibnd.dcx")); w.Write(padded); w.Write(content.Length); w.Write(16L); w.Write(0L); w.Write(76L);
                // The range count and every range follow as two longs each, skipped ones included.
                w.Write(aes); w.Write(Ranges.Length);
                foreach (var (s, e) in Ranges) { w.Write(s); w.Write(e); }
            });
            // Only the header is RSA-encrypted; the build decrypts it with the public key stored
            // in Keys.
            File.WriteAllBytes(Path.Combine(game, "Data0.bhd"), RsaEncrypt(rsa, header));
            return dir;
        }

        static void PressBuild()
        {
            // Clicks the settings row that starts the build, then polls for up to 1000 × 10 ms
            // until CanBuild turns true again, which is taken as the build having finished.
            RuneheimCore.RhSettings.Pages["rs_systems"].Rows.First(r => r.Title == "Build Elden Ring data").OnClick();
            for (int i = 0; i < 1000 && !ErBuild.CanBuild; i++) Thread.Sleep(10);
            Assert.True(ErBuild.CanBuild);
        }

        [Fact]
        public void BuildWithNoInstallSaysSoAndCarriesOn()
        {
            Host.Boot();
            // With the install folder pointing at a missing path, the status says so, Ready stays
            // false, and the world still loads with no Controller on the player.
            Host.Set("Elden Ring", "Install folder", Path.Combine(Host.Dir, "nowhere"));
            PressBuild();
            Assert.StartsWith("Elden Ring not found in ", ErBuild.StatusLine());
            Assert.False(ErBuild.Ready);
            var player = Host.World();
            Host.Tick(3);
            Assert.Null(player.GetComponent<Controller>());
        }

        [Fact]
        public void BuildExtractsDecryptsAndBakesWhatClipsReadsBack()
        {
            Host.Boot();
            using var rsa = RSA.Create(1024);
            string own = ErArchives.Keys["Data0"];
            // A fresh key's public half replaces the stored Data0 key for the build; finally puts
            // the stored value back even when the build throws, so later tests are unaffected.
            ErArchives.Keys["Data0"] = Convert.ToBase64String(rsa.ExportRSAPublicKey());
            try
            {
                Host.Set("Elden Ring", "Install folder", Install(rsa, Anibnd()));
                PressBuild();
            }
            finally { ErArchives.Keys["Data0"] = own; }
            // Of the four clips in the anibnd three are kept, matching ByName below.
            Assert.Equal("Elden Ring data: built (3 animations).", ErBuild.StatusLine());
            Assert.True(ErBuild.Ready);

            var clips = new ErEngine.Anim.Clips(ErBuild.DataFile);
            // Master is not among the baked bones, and the weapon bones come after the feet.
            Assert.Equal(new[] { "RootPos", "Pelvis", "Head", "L_Hand", "R_Hand", "L_Foot", "R_Foot", "L_Weapon", "R_Weapon" }, clips.Bones);
            Assert.Equal(new[] { 0, 1, 7, 8, 5, 6, 3, 4, 2 }, clips.Positioned);
            Assert.Equal(new[] { "a000_020100", "a000_004000", "a125_032500" }, clips.ByName.Keys);
            var run = clips.ByName["a000_020100"];
            // Blend is the clip's leading float 3, and Frames is 5 for the stored count of 4.
            Assert.Equal((3f, 5), (run.Blend, run.Frames));
            // Master's quarter turn carries the foot's offset round (real QRot), then the file turns it 180 degrees
            int foot = clips.Bone("L_Foot");
            // The rest foot: Pelvis (0, 1, 0) plus the foot's (0.1, -0.9, 0) is (0.1, 0.1, 0); the
            // quarter turn takes x = 0.1 to z = -0.1, and the half turn flips that to (0, 0.1,
            // 0.1).
            Near(new Vector3(0, 0.1f, 0.1f), clips.Rest.Pos[foot]);
            // The foot's stored rotation is Master's quarter turn, as equal shorts in y and w.
            Assert.Equal(new short[] { 0, 23170, 0, 23170 }, run.Rot.Skip(foot * 4).Take(4));
            var pose = new ErEngine.Anim.ErPose();
            for (int f = 0; f < Lift.Length; f++)
            {
                // Every frame puts the foot at its rest height plus that frame's lift.
                Assert.True(clips.Sample("a000_020100", f, false, pose));
                Near(new Vector3(0, 0.1f + Lift[f], 0.1f), pose.Pos[foot]);
            }
            // An unknown clip name makes Sample return false.
            Assert.False(clips.Sample("a000_020000", 0, false, pose));

            // a skeleton without a weapon bone bakes without it
            string bare = Path.Combine(Host.Dir, "bare.ehan");
            using (var s = File.Create(bare))
                ErBake.WriteLean(new ErExtract.Source(new Dictionary<string, byte[]> { ["c0000.anibnd"] = Anibnd("R_Weapon") }), new[] { "a000_020100" }, s);
            // With R_Weapon removed the bake keeps eight positioned bones instead of nine.
            Assert.Equal(new[] { 0, 1, 7, 5, 6, 3, 4, 2 }, new ErEngine.Anim.Clips(bare).Positioned);
        }

        /// <summary>
        /// The vectors must lie within 1e-4 of each other; both appear in the failure message.
        /// </summary>
        static void Near(Vector3 a, Vector3 b) => Assert.True((a - b).magnitude < 1e-4f, a + " != " + b);

        [Fact]
        public void ArchiveRules()
        {
            // paths hash alike whatever their case: "ab" is 98 + 133 * 97
            Assert.Equal(12999UL, ErArchives.StreamHash("AB"));
            // every 128-byte block gives 127 bytes; a short last block counts as a whole one
            using var rsa = RSA.Create(1024);
            byte[] plain = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
            // 300 bytes encrypt to three 128-byte blocks, and the five extra bytes appended below
            // form a fourth, short block.
            byte[] enc = RsaEncrypt(rsa, plain);
            byte[] dec = ErArchives.RsaDecrypt(enc.Concat(new byte[5]).ToArray(), Convert.ToBase64String(rsa.ExportRSAPublicKey()));
            // So four blocks of 127 come back, 508 bytes, whose first 300 are the input.
            Assert.Equal(4 * 127, dec.Length);
            Assert.Equal(plain, dec.Take(300));
        }

        /// <summary>
        /// Ties go to the even neighbour: 0.5 and -0.5 give 0, 1.5 gives 2.
        /// </summary>
        [Theory]
        [InlineData(0.5, 0)]
        [InlineData(1.5, 2)]
        [InlineData(-0.5, 0)]
        public void RoundIntGoesHalfToEven(double v, int r) => Assert.Equal(r, ErPy.RoundInt(v));

        [Fact]
        public void WeaponMovesetsParseWriteAndResolve()
        {
            Host.Boot();
            Host.World();
            // Entries are key=value separated by ';': an '@' key names an item type, a repeated
            // prefab takes its last value (Milady), and the entries with an empty value, an empty
            // key or no '=' are gone once the list is rewritten.
            WeaponMovesets.ServerList.Value = "Empty=; SwordGold=Shamshir; =X; Broken; @Knives=Dagger; SwordGold=Milady";
            ItemDrop.ItemData Item(string prefab) => new ItemDrop.ItemData { m_dropPrefab = new GameObject(prefab) };
            Assert.Equal("Milady", WeaponMovesets.For(Item("SwordGold"), "OneHandedSwords"));
            Assert.Equal("Longsword", WeaponMovesets.For(Item("SwordIron"), "OneHandedSwords")); // the type's own setting
            // With a null item the type alone still resolves.
            Assert.Equal("Dagger", WeaponMovesets.For(null, "Knives"));
            // A null type gives null even for a prefab that has an entry.
            Assert.Null(WeaponMovesets.For(Item("SwordGold"), null));
            // Set adds or replaces a prefab's entry, null removes it, and the list is written back
            // joined with '; '.
            WeaponMovesets.Set("SwordIron", "Colossal Sword");
            WeaponMovesets.Set("SwordGold", null);
            Assert.Equal("@Knives=Dagger; SwordIron=Colossal Sword", WeaponMovesets.ServerList.Value);
            // For may return a different name from the entry: Colossal Sword resolves as
            // Greatsword.
            Assert.Equal("Greatsword", WeaponMovesets.For(Item("SwordIron"), "OneHandedSwords"));

            // a client: the server's list is read only, unless the server lets players choose
            ZNet.instance.m_isServer = false;
            Assert.False(WeaponMovesets.CanEdit);
            // Set on a client that cannot edit leaves the resolved moveset unchanged.
            WeaponMovesets.Set("SwordIron", "Rapier");
            Assert.Equal("Greatsword", WeaponMovesets.For(Item("SwordIron"), "OneHandedSwords"));
            // PlayersChoose makes the client use and edit its own MyList, while the server list
            // stays without the entry.
            WeaponMovesets.PlayersChoose.Value = true;
            Assert.True(WeaponMovesets.UsingOwn && WeaponMovesets.CanEdit);
            WeaponMovesets.Set("SwordIron", "Rapier");
            Assert.Equal("Rapier", WeaponMovesets.For(Item("SwordIron"), "OneHandedSwords"));
            Assert.Contains("SwordIron=Rapier", WeaponMovesets.MyList.Value);
            Assert.DoesNotContain("Rapier", WeaponMovesets.ServerList.Value);
        }

        [Fact]
        public void EngineSettingsMigrateOnce()
        {
            // The old sections and keys are read once and moved: SeparateSprint carries over,
            // StaggerScale becomes PoiseScale, SprintLean 0.4 becomes 40, the counter volume reads
            // 30 and the break volume 40, the reverse of the old keys, the gamepad binding maps to
            // the game's own input name, and the old Weapons class becomes the moveset whose class
            // it is.
            Host.Boot("[Input - Behaviour]\nSeparateSprint = true\n[Weapons]\nTwoHandedSwords = Inseparable Sword\n[Balance]\nKnockdownShare = 3\nStaggerScale = 1.5\n" +
                      "[8 - Visuals]\nSprintLean = 0.4\n[9 - Sound]\nGuardCounterVolumePercent = 40\nGuardBreakVolumePercent = 30\n[4 - Gamepad]\nTwoHandModifier = <Gamepad>/buttonNorth\n");
            Assert.True(Settings.SeparateSprint.Value);
            Assert.Equal("Knight's Greatsword", Settings.Moveset["TwoHandedSwords"].Value);
            Assert.Equal("Inseparable Sword", Settings.ClassFor("TwoHandedSwords"));
            Assert.Equal(1.5f, Settings.PoiseScale.Value);
            Assert.Equal(40, Settings.SprintLean.Value);
            Assert.Equal((30, 40), (Settings.GuardCounterVolume.Value, Settings.GuardBreakVolume.Value));
            Assert.Equal("Valheim:JoyUse", Settings.Gamepad["TwoHandModifier"].Value);
            // The rewritten config keeps neither the dropped KnockdownShare nor the old Weapons
            // section.
            var cfg = File.ReadAllText(Host.ConfigPath);
            Assert.DoesNotContain("KnockdownShare", cfg);
            Assert.DoesNotContain("[Weapons]", cfg);
            // bound once: one change bumps the version once for the setting and once for the list it writes
            int v = Settings.MovesetVersion;
            Host.Set(Settings.MOVESETS, "Knives", "Erdsteel Dagger");
            Assert.Equal(v + 2, Settings.MovesetVersion);
            Assert.Contains("@Knives=Erdsteel Dagger", WeaponMovesets.ServerList.Value);
        }

        // ---- the engine on the local player ----
        static Player Engine()
        {
            // Boots with baked data, moves the player to the origin and lays a 100 m floor whose
            // top is at y 0 (centre -1, height 2); two ticks let the Controller start.
            Host.Boot(before: WriteData);
            var player = Host.World();
            player.transform.position = Vector3.zero;
            Box(new Vector3(0, -1, 0), new Vector3(100, 2, 100));
            Host.Tick(2);
            return player;
        }

        /// <summary>
        /// A bare BoxCollider object; pitch tilts it about X.
        /// </summary>
        static void Box(Vector3 at, Vector3 size, float pitch = 0)
        {
            var go = new GameObject("box");
            go.transform.position = at;
            go.transform.rotation = Quaternion.Euler(pitch, 0, 0);
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
        }

        /// <summary>A ramp rising toward +z by deg degrees, its low edge at z.</summary>
        static void Ramp(float deg, float z)
        {
            var r = Quaternion.Euler(-deg, 0, 0);
            // The box centre sits half its 1 m thickness below, and 10 m along, the tilted
            // surface, so its 20 m top face starts at z and climbs.
            Box(new Vector3(0, 0, z) + r * new Vector3(0, -0.5f, 10), new Vector3(10, 1, 20), -deg);
        }

        [Fact]
        public void TheEngineRunsThePlayerAndPlaysItsEffects()
        {
            var player = Engine();
            var c = player.GetComponent<Controller>();
            // The Controller exists, is active and is registered as Local.
            Assert.True(c != null && c.Active && Controller.Local == c);
            // Giving the dodge and jump effect lists a prefab makes every play counted by
            // s_created.
            var fx = new[] { new EffectList.EffectData { m_prefab = new GameObject("fx") } };
            player.m_dodgeEffects.m_effectPrefabs = fx;
            player.m_jumpEffects.m_effectPrefabs = fx;
            var steps = player.GetComponent<FootStep>();

            player.m_moveDir = Vector3.forward;
            Host.Tick(50);
            // Fifty frames forward should cover between 4 and 4.6 m with at least three footsteps.
            Assert.InRange(player.transform.position.z, 4f, 4.6f);
            Assert.True(steps.m_steps >= 3);

            player.m_staminaRegen = 0f; // only the rolls count
            float Roll()
            {
                float before = player.GetStamina();
                int made = EffectList.s_created;
                // Pressed for two frames; one frame after release the engine's roll must already
                // be underway with exactly one effect made.
                Input.Press(KeyCode.LeftShift); Host.Tick(2); Input.Release(KeyCode.LeftShift); Host.Tick(1);
                Assert.Equal(made + 1, EffectList.s_created);
                Assert.Equal(ErEngine.Sim.ActionTag.Roll, c.Sim.Act.Id.Tag);
                Assert.False(player.InDodge()); // the engine's roll, not the game's
                float spent = before - player.GetStamina();
                Host.Tick(60);
                return spent;
            }
            Assert.Equal(10f, Roll(), 2);
            IxleVik.SoulsData.SetString("TalismansFound", "RS_Tal_DeerHide");
            IxleVik.SoulsData.SetString("Talisman.0", "RS_Tal_DeerHide");
            // With the talisman both found and set as Talisman.0 the roll costs 8.8, 12 percent
            // below the plain 10.
            Assert.Equal(8.8f, Roll(), 2);

            int jumps = EffectList.s_created;
            // A one-frame jump tap must make one effect and lift the player above 0.2 m within
            // five frames.
            Input.Press(KeyCode.Space); Host.Tick(1); Input.Release(KeyCode.Space); Host.Tick(5);
            Assert.Equal(jumps + 1, EffectList.s_created);
            Assert.True(c.Sim.Airborne() && player.transform.position.y > 0.2f);

            // another style: the engine stands down
            Host.Set("Combat", "Combat style", "IxleVik");
            Host.Tick(1);
            Assert.False(c.Active);
            Assert.Null(c.Sim);

            // Souls Combat Only keeps the combat animations: the engine runs there whatever the style says
            Host.Boot("[Combat]\nCombat style = IxleVik\nStyle revision = 1\n\n[Systems]\nSouls Combat Only = true\n", keep: true);
            player = Host.World();
            Host.Tick(2);
            Assert.True(player.GetComponent<Controller>().Active);
        }

        [Theory]
        [InlineData("slope", 3f, 4.2f, 1f, 2.5f)]    // 30 degrees up: slower than the flat 4.4 m
        [InlineData("wall", 1.2f, 1.75f, -0.01f, 0.01f)] // 1.5 m high at z = 2
        [InlineData("high wall", 1.2f, 1.75f, -0.01f, 0.01f)] // 4 m: higher than the ground casts begin
        [InlineData("ledge", 3.5f, 4.5f, 0.29f, 0.31f)] // 0.3 m high from z = 2: stepped onto
        [InlineData("ladder", 1f, 5f, 1.4f, 5f)]  // 0.5 m rungs: climbed
        [InlineData("stairs", 0f, 0.75f, -0.01f, 0.01f)] // the same as plain steps: too high
        [InlineData("steep", 0f, 2.8f, -0.01f, 2.3f)] // standing on 50 degrees: slides down
        public void TheSimWalksTheGround(string ground, float z0, float z1, float y0, float y1)
        {
            // Each case builds its obstacle ahead on +z, walks forward for 50 frames (except
            // steep, which starts on the ramp with no input) and checks the final z and y ranges.
            var player = Engine();
            if (ground == "slope") Ramp(30, 1);
            // The steep case starts the player 2.5 m up at z 3 on the 50-degree ramp.
            if (ground == "steep") { Ramp(50, 1); player.transform.position = new Vector3(0, 2.5f, 3f); }
            if (ground == "wall") Box(new Vector3(0, 0.75f, 2.5f), new Vector3(4, 1.5f, 1));
            if (ground == "high wall") Box(new Vector3(0, 2f, 2.5f), new Vector3(4, 4f, 1));
            if (ground == "ledge") Box(new Vector3(0, 0.15f, 4f), new Vector3(4, 0.3f, 4));
            // Both are one Piece with ten box colliders; rung i has its top at 0.5(i + 1) m, 0.5 m
            // over floor level first, at z from 1 + 0.4i to 1.4 + 0.4i. Ladder and stairs are
            // built alike and differ only in the GameObject's name, so the expected ranges have
            // the name deciding between climbing and stopping.
            if (ground == "ladder" || ground == "stairs")
            {
                var go = new GameObject(ground);
                go.transform.position = new Vector3(0, -1, 1);
                go.AddComponent<Piece>();
                for (int i = 0; i < 10; i++)
                {
                    var rung = go.AddComponent<BoxCollider>();
                    rung.center = new Vector3(0, 0.5f + 0.25f * (i + 1), 0.2f + 0.4f * i);
                    rung.size = new Vector3(2, 1 + 0.5f * (i + 1), 0.4f);
                }
            }
            if (ground != "steep") player.m_moveDir = Vector3.forward;
            Host.Tick(50);
            Assert.InRange(player.transform.position.z, z0, z1);
            Assert.InRange(player.transform.position.y, y0, y1);
        }
    }
}
