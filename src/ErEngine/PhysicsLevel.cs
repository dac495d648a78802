using System.Collections.Generic;
using UnityEngine;
using Sim = ErEngine.Sim;

namespace ErEngine
{
    /// <summary>
    /// The collision world: the ground, walls, snow and ledges the game's own rules traverse.
    /// The casts see the game's solid layers and its character layers; triggers are ignored.
    /// </summary>
    public class PhysicsLevel : Sim.ILevel
    {
        public static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        private static readonly int CastMask = GroundMask | LayerMask.GetMask("character", "character_noenv");
        /// <summary>
        /// A ground normal whose y is below cos 38° (about 0.788) is steeper than 38 degrees.
        /// ClimbY is cos 70° (about 0.342).
        /// </summary>
        private static readonly float SlideY = Mathf.Cos(38f * Mathf.Deg2Rad);
        private static readonly float ClimbY = Mathf.Cos(70f * Mathf.Deg2Rad);

        public float CastFrom; // a ceiling the cast cannot pass: under a floor, never through it
        public float Radius = 0.3f; // the body: the ground beneath counts for less than the body's feet
        public Rigidbody Self;
        public bool NoSlide;
        public Rigidbody GroundBody;
        public Collider GroundCollider;
        public Vector3 GroundNormal = Vector3.up;
        public Vector3 GroundPoint;
        public bool OnSteep;

        private readonly RaycastHit[] _hits = new RaycastHit[16];
        private static readonly Dictionary<Collider, bool> LadderOf = new Dictionary<Collider, bool>();
        private const float BodyRadius = 0.49f;
        private const float LadderStep = 0.7f; // the highest rung step taken on foot
        private float _slippage;
        private const float SlideFade = 4f;
        private const float MaxClimb = 3.13f;
        private const float BodyHeight = 1.2f; // the wall test's height over the feet: clear of a rung's step and the radius

        public float Slippage => _slippage;

        public float Height(float x, float z) => Ground(x, z, out _, out _);

        // Two casts: the narrow one finds the floor, the body-wide one finds ladders, and a ladder
        // wins when it is the higher of the two.
        private float Ground(float x, float z, out Vector3 normal, out Collider collider)
        {
            float floor = Cast(x, z, Radius, out normal, out collider);
            float top = Cast(x, z, BodyRadius, out Vector3 n, out Collider c);
            if (top > floor && Ladder(c)) { normal = n; collider = c; return top; }
            return floor;
        }

        private float Cast(float x, float z, float radius, out Vector3 normal, out Collider collider)
        {
            Vector3 u = Space.ToUnity(new Sim.Vec3(x, 0, z));
            u.y = CastFrom;
            // The cast reaches 80m below CastFrom. With no hit, Cast returns -1000, which ranks
            // below any real ground.
            int n = Physics.SphereCastNonAlloc(u, radius, Vector3.down, _hits, 80f, CastMask, QueryTriggerInteraction.Ignore);
            int best = -1;
            for (int i = 0; i < n; i++)
            {
                if (_hits[i].distance <= 0) continue; // it began inside something: a cast through floor is none
                if (Self != null && _hits[i].rigidbody == Self) continue; // the body itself
                if (best < 0 || _hits[i].distance < _hits[best].distance) best = i;
            }
            if (best >= 0) { normal = _hits[best].normal; collider = _hits[best].collider; return _hits[best].point.y; }
            // -1000 means no ground. CanEnter then sees a large drop, which always passes, and
            // Slide never counts it as standing.
            normal = Vector3.up; collider = null; return -1000f;
        }

        /// <summary>A ladder: the platform Valheim carries you up, and the sim walks you up too.</summary>
        private static bool Ladder(Collider c)
        {
            // Cached per collider.
            if (c == null) return false;
            // The cache is static, so one table is shared by every PhysicsLevel and keyed by
            // Collider.
            if (!LadderOf.TryGetValue(c, out bool ladder))
            {
                var piece = c.GetComponentInParent<Piece>();
                // A piece counts as a ladder if its name contains "ladder" in any case, or it
                // holds an AutoJumpLedge, inactive children included.
                ladder = piece != null && (piece.name.IndexOf("ladder", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || piece.GetComponentInChildren<AutoJumpLedge>(true) != null);
                LadderOf[c] = ladder;
            }
            return ladder;
        }

        /// <summary>
        /// The steepness test: two thin casts, here and ahead. The ground ahead may rise no more than
        /// 0.35m over the ground here, and no more than 0.35m over the body.
        /// </summary>
        private bool NotTooSteep(Sim.Vec3 pos, float x, float z)
        {
            float floor = Cast(pos.X, pos.Z, 0.05f, out _, out _);
            float ahead = Cast(x, z, 0.05f, out _, out _);
            // True means passable: a rise over 0.35m from here or above the body fails.
            return ahead - floor <= 0.35f && ahead <= pos.Y + 0.35f;
        }

        public void Slide(ref Sim.Vec3 pos, Sim.Vec3 delta)
        {
            float h = Ground(pos.X, pos.Z, out Vector3 normal, out Collider collider);
            // Standing means the feet are no more than 5cm above the ground. Only then are slope
            // speed, sliding and climb limits applied.
            bool standing = pos.Y - h <= 0.05f;
            // The body-wide normal drives the steep test and sliding. The narrow one sets
            // GroundNormal and the climb limit.
            Cast(pos.X, pos.Z, BodyRadius, out Vector3 wideNormal, out _);
            GroundBody = null;
            if (standing)
            {
                var body = collider != null ? collider.attachedRigidbody : null;
                // Only a moving (non-kinematic) rigidbody is reported as GroundBody. A kinematic
                // one leaves it null.
                GroundBody = body != null && !body.isKinematic ? body : null;
                GroundCollider = collider;
                GroundNormal = normal;
                GroundPoint = Space.ToUnity(new Sim.Vec3(pos.X, h, pos.Z));
                OnSteep = wideNormal.y < SlideY;
                float slope = SlopeFactor(wideNormal, delta);
                // An uphill slowdown from the wide normal takes priority. Otherwise the narrow
                // normal's factor applies, so a narrow downhill can still speed the move up.
                delta *= slope < 1f ? slope : SlopeFactor(normal, delta);
                bool moving = delta.X * delta.X + delta.Z * delta.Z > 1e-8f;
                // On ground steeper than 38° slippage rises by 1/60 per call, reaching 1 after 60
                // calls. Elsewhere it falls by 4/60, gone after 15. NoSlide while moving zeroes it
                // at once.
                _slippage = NoSlide && moving ? 0f
                    : wideNormal.y < SlideY ? Mathf.MoveTowards(_slippage, 1f, 1f / 60f)
                    : Mathf.MoveTowards(_slippage, 0f, SlideFade / 60f);
                if (_slippage > 0f)
                {
                    // n × (n × up) equals n·n.y − up. It points downhill with length sin(slope),
                    // so at 38° this is 5 × 0.616 ≈ 3.1 m/s, taken per 1/60s tick.
                    Sim.Vec3 slide = Space.ToSim(Vector3.Cross(wideNormal, Vector3.Cross(wideNormal, Vector3.up)) * (5f / 60f));
                    // This blends toward the slide by slippage: at 1 the player's own move is
                    // fully replaced.
                    delta.X += (slide.X - delta.X) * _slippage;
                    delta.Z += (slide.Z - delta.Z) * _slippage;
                }
            }

            float nx = pos.X + delta.X, nz = pos.Z + delta.Z;
            if (standing)
            {
                // Too far up a ramp to take: scale the move down to the most the ground allows.
                Vector3 into = Space.DirToUnity(delta);
                into.y = 0f;
                float speed = into.magnitude;
                // This is the same gradient as b in SlopeFactor, the rise per metre of horizontal
                // move. Max(n.y, 0.1) keeps a wall normal from dividing by near zero.
                float gradient = speed > 1e-5f ? -(normal.x * into.x + normal.z * into.z) / (speed * Mathf.Max(normal.y, 0.1f)) : 0f; // how steeply the move climbs
                float climb = speed * gradient / Sim.Player.DT; // the rise per second this move asks of the ground
                // Example: 0.1m per tick up a gradient of 1 asks 6 m/s, so f = 3.13/6 ≈ 0.52 and
                // the move is roughly halved.
                if (climb > MaxClimb) { float f = MaxClimb / climb; nx = pos.X + delta.X * f; nz = pos.Z + delta.Z * f; }
            }
            // The full move is tried first, then X alone, then Z alone. If all three fail, pos
            // stays put.
            if (CanEnter(pos, nx, nz, standing)) { pos.X = nx; pos.Z = nz; return; }
            // The game slides rather than stops: try each axis alone when the diagonal is blocked.
            if (CanEnter(pos, nx, pos.Z, standing)) { pos.X = nx; return; }
            if (CanEnter(pos, pos.X, nz, standing)) pos.Z = nz;
        }

        /// <summary>
        /// Whether the body may move to (x, z). Never into a wall. In the air: a rise of at most 0.35m, or what the
        /// steepness test allows. On foot: no rise at all, a ladder's rung, or a rise of at most 0.35m
        /// whose top is no steeper than the body can climb.
        /// </summary>
        private bool CanEnter(Sim.Vec3 pos, float x, float z, bool onFoot)
        {
            if (Wall(pos, x, z)) return false;
            // h is how far the target ground lies above the feet; negative is a drop.
            float h = Ground(x, z, out _, out Collider collider) - pos.Y;
            if (!onFoot) return h <= 0.35f || NotTooSteep(pos, x, z);
            if (h <= 0.02f) return true; // on the ground you are on: no climbing
            if (Ladder(collider)) return h <= LadderStep; // between the rungs: Valheim's hop-up
            // The body-wide normal at the target must be no steeper than 70 degrees.
            Cast(x, z, BodyRadius, out Vector3 targetNormal, out _);
            return h <= 0.35f && targetNormal.y >= ClimbY;
        }

        /// <summary>
        /// Something across the way at the body's height, above any step or rung it takes: the ground casts begin
        /// at CastFrom, so a wall higher than that is only seen here.
        /// </summary>
        private bool Wall(Sim.Vec3 pos, float x, float z)
        {
            Vector3 from = Space.ToUnity(pos), way = Space.DirToUnity(new Sim.Vec3(x - pos.X, 0, z - pos.Z));
            from.y += BodyHeight;
            int n = Physics.SphereCastNonAlloc(from, Radius, way.normalized, _hits, way.magnitude, CastMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (_hits[i].distance > 0 && (Self == null || _hits[i].rigidbody != Self)) return true;
            return false;
        }

        /// <summary>Speed on a slope, the game's rule: with the slope b = -(n.d)/n.y and
        /// t = b/sqrt(1+b^2), factor = 1 - 0.25*t when t &lt;= 0 -- downhill speeds up -- and
        /// 1/sqrt(1+b^2) otherwise: uphill slows.</summary>
        internal static float SlopeFactor(Vector3 n, Sim.Vec3 delta)
        {
            Vector3 d = Space.DirToUnity(delta);
            d.y = 0f;
            float length = d.magnitude;
            if (length < 1e-5f) return 1f;
            // b is the gradient along the move. Example: b = 1 (45° uphill) gives 0.707, and b =
            // -1 gives t = -0.707 and a factor of about 1.18.
            float b = -(n.x * d.x + n.z * d.z) / (length * Mathf.Max(n.y, 0.1f));
            float t = b / Mathf.Sqrt(1f + b * b);
            return t <= 0f ? 1f - 0.25f * t : 1f / Mathf.Sqrt(1f + b * b);
        }
    }
}
