using UnityEngine;

namespace ErEngine
{
    /// <summary>
    /// Where the two worlds meet. The sim is a mirror of the shown model: +X character-left, +Z
    /// forward, +Y up, +yaw counter-clockwise seen from above. Unity is y-up and left-handed. So
    /// exactly one sign flips -X on the way in.
    /// </summary>
    public static class Space
    {
        /// <summary>
        /// X is negated both ways, so ToSim(ToUnity(v)) returns v. Directions mirror the same way,
        /// since no origin shift is involved.
        /// </summary>
        public static Vector3 ToUnity(Sim.Vec3 v) => new Vector3(-v.X, v.Y, v.Z);
        public static Sim.Vec3 ToSim(Vector3 u) => new Sim.Vec3(-u.x, u.y, u.z);
        public static Vector3 DirToUnity(Sim.Vec3 v) => new Vector3(-v.X, v.Y, v.Z);

        /// <summary>A yaw in degrees, mirrored. Unity's rotation.y for a facing.</summary>
        public static float YawToUnityDeg(float simYaw) => -simYaw * Mathf.Rad2Deg;
        /// <summary>
        /// This is the inverse of YawToUnityDeg: 0.5 rad gives about -28.6 degrees, and -28.6
        /// degrees gives back 0.5 rad.
        /// </summary>
        public static float YawToSim(float unityDeg) => -unityDeg * Mathf.Deg2Rad;
    }
}
