using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Anim = ErEngine.Anim;
using Sim = ErEngine.Sim;

namespace ErEngine
{
    /// <summary>
    /// The audible and dustable things other people see: the dodge's and the jump's effect prefabs,
    /// and the step sounds FootStep plays, timed by our own feet.
    /// </summary>
    public class Steps
    {
        /// <summary>
        /// These are the animator floats the engine's locomotion is driven by; Silence zeroes them.
        /// </summary>
        private static readonly int ForwardSpeed = ZSyncAnimation.GetHash("forward_speed");
        private static readonly int SidewaySpeed = ZSyncAnimation.GetHash("sideway_speed");
        /// <summary>
        /// If FootStep has no such method this is null, and Step then plays nothing.
        /// </summary>
        private static readonly MethodInfo OnFoot = AccessTools.Method(typeof(FootStep), "OnFoot", new[] { typeof(Transform) });
        private static readonly AccessTools.FieldRef<Character, bool> Running = AccessTools.FieldRefAccess<Character, bool>("m_running");
        private static readonly AccessTools.FieldRef<Character, bool> Walking = AccessTools.FieldRefAccess<Character, bool>("m_walking");

        /// <summary>
        /// The gap between LIFT (6cm) and PLANT (2.5cm) keeps a foot jittering around one threshold
        /// from counting twice.
        /// </summary>
        private const float LIFT = 0.06f;
        private const float PLANT = 0.025f;

        private readonly Player _vp;
        private readonly FootStep _footStep;
        private readonly ZSyncAnimation _zanim;
        private readonly Transform[] _feet = new Transform[2];
        private readonly int[] _erFeet;
        private readonly float[] _rest = new float[2];
        private readonly bool[] _lifted = new bool[2];

        public string Last = "";

        public Steps(Player vp, Anim.Clips clips)
        {
            _vp = vp;
            _footStep = vp.GetComponent<FootStep>();
            _zanim = Traverse.Create(vp).Field("m_zanim").GetValue<ZSyncAnimation>();
            // Our feet and their rest heights: a step is a foot that has climbed clear of its rest
            // height and come back down.
            _erFeet = new[] { clips.Bone("L_Foot"), clips.Bone("R_Foot") };
            // A missing bone gets rest 0 and index -1; Feet skips it.
            for (int i = 0; i < 2; i++) _rest[i] = _erFeet[i] >= 0 ? clips.Rest.Pos[_erFeet[i]].y : 0f;
            // Their foot transforms, where the step effect spawns: sorted by name, the left one first.
            if (_footStep != null)
                foreach (Transform f in _footStep.m_feet)
                    if (f != null)
                        _feet[f.name.Contains("Left") || f.name.StartsWith("L") ? 0 : 1] = f;
        }

        public void Silence()
        {
            // So nothing of the engine's locomotion plays once we take it.
            if (_zanim != null) { _zanim.SetFloat(ForwardSpeed, 0f); _zanim.SetFloat(SidewaySpeed, 0f); }
        }

        /// <summary>Effects of whatever the tick began; the dust is for the eyes and earns none.</summary>
        public enum Started { None, Jump, Dodge }

        public Started AfterTick(Sim.Player p)
        {
            var started = Started.None;
            bool act = p.State == Sim.StateKind.Act;
            // A new action means entering Act, a different action id, or a frame that went
            // backwards because the same action restarted.
            if (act && (_lastState != Sim.StateKind.Act || !p.Act.Id.Equals(_lastAct) || p.Act.F < _lastF))
            {
                Sim.ActionTag tag = p.Act.Id.Tag;
                if (tag <= Sim.ActionTag.Backstep) // the first three tags are the dodges: the engine's own dodge effects, so nearby clients hear the roll too
                {
                    // The dodge effect takes no facing (identity rotation); the jump's takes the
                    // player's rotation.
                    _vp.m_dodgeEffects.Create(_vp.transform.position, Quaternion.identity, _vp.transform, 1f, -1, _vp.GetZDOID());
                    Last = "dodge"; started = Started.Dodge;
                }
                else if (tag == Sim.ActionTag.Jump) // the engine's own jump effects
                {
                    _vp.m_jumpEffects.Create(_vp.transform.position, _vp.transform.rotation, _vp.transform, 1f, -1, _vp.GetZDOID());
                    Last = "jump"; started = Started.Jump;
                }
            }
            _lastState = p.State;
            // Only recorded while acting. Leaving Act and returning is caught by _lastState
            // instead.
            if (act) { _lastAct = p.Act.Id; _lastF = p.Act.F; } // what the next tick compares against
            return started;
        }

        /// <summary>A step each time a foot of the shown pose lifts clear of its rest height and comes
        /// back down, while on the ground and moving.</summary>
        public void Feet(Sim.Player p, Anim.ErPose shown, float speed)
        {
            bool grounded = !p.Airborne() && p.State != Sim.StateKind.Air && p.State != Sim.StateKind.Dead;
            for (int i = 0; i < 2; i++)
            {
                if (_erFeet[i] < 0) continue;
                float lift = shown.Pos[_erFeet[i]].y - _rest[i];
                // Hysteresis: lifted past LIFT, planted again below PLANT.
                if (lift > LIFT) _lifted[i] = true;
                else if (_lifted[i] && lift < PLANT) { _lifted[i] = false; if (grounded && speed > 0.3f) Step(p, i, speed); }
            }
        }

        private Sim.ActionId _lastAct;
        private Sim.StateKind _lastState;
        private float _lastF;

        private void Step(Sim.Player p, int side, float speed)
        {
            if (_footStep == null || OnFoot == null) return;
            bool sprinting = p.Sprinting;
            // Example: at WALK_SPEED + 0.2 this is a walk step, and at WALK_SPEED + 0.4 it is a
            // plain step.
            bool walking = !sprinting && speed <= Sim.ErData.WALK_SPEED + 0.3f; // the walk threshold, with slack
            bool wasRunning = Running.Invoke(_vp), wasWalking = Walking.Invoke(_vp);
            // FootStep reads these flags to pick its sound. They are set only for this call and
            // restored in finally, even if OnFoot throws.
            Running.Invoke(_vp) = sprinting; Walking.Invoke(_vp) = walking;
            Last = sprinting ? "run step" : walking ? "walk step" : "step";
            // Without a matching foot transform, the effect spawns at the player.
            try { OnFoot.Invoke(_footStep, new object[] { _feet[side] != null ? _feet[side] : _vp.transform }); }
            finally { Running.Invoke(_vp) = wasRunning; Walking.Invoke(_vp) = wasWalking; }
        }
    }
}
