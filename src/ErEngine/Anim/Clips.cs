using UnityEngine;

namespace ErEngine.Anim
{
    /// <summary>One sampled pose of the lean skeleton.</summary>
    public class ErPose
    {
        public Vector3[] Pos = new Vector3[0];
    }

    /// <summary>The EHAN file's bones, bind pose and clips.</summary>
    public class Clips
    {
        public ErPose Rest = new ErPose();
        public int Bone(string name) => -1;
    }
}
