using System.Collections.Generic;

namespace IxleVik.ErPort
{
    /// <summary>The game archives' inner formats.</summary>
    public static class ErExtract
    {
        public class Source
        {
            public Dictionary<string, byte[]> Hkx = new Dictionary<string, byte[]>();
            public (List<string> names, int[] parents, (double[] t, double[] q)[] bind) Skeleton() => (new List<string>(), new int[0], new (double[] t, double[] q)[0]);
            public string HkxName(string anim, long id) => null;
        }

        public class WeaponInfo { public int Stance1, Stance2; }
        public class Attack { public string File; public int Id; }
        public class Air { public string File; public int Id; }

        public static readonly (string name, string anim, int id)[] Base = new (string, string, int)[0];
        public static readonly (string name, string anim, int id)[] Reactions = new (string, string, int)[0];
        public static readonly (string name, int source, int target)[] Swaps = new (string, int, int)[0];
        public static double BlendFrames(Source src, string anim, long id) => 0;
        public static string ClipName(string anim, long id) => $"a{int.Parse(anim.Substring(1)):000}_{id:000000}";
    }

    public static class ErHavok
    {
        public class Animation
        {
            public int[] Bones = new int[0];
            public Animation(byte[] hkx) { }
            public int FramesAt30() => 0;
            public IList<(double[] t, double[] q)> SampleSeconds(double seconds) => new List<(double[] t, double[] q)>();
        }

        public static double[] QRot(double[] q, double[] v) => v;
        public static double[] QMul(double[] a, double[] b) => b;
    }

    public static class ErPy
    {
        public static int RoundInt(double v) => (int)System.Math.Round(v, System.MidpointRounding.ToEven);
    }
}
