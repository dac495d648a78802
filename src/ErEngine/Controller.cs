using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ErEngine
{
    /// <summary>The local player's engine: owns the sim over the game's colliders, ticks it at 60 Hz from the
    /// game's input with the held weapon's moveset, puts the player where it stands and lands its swings through the
    /// game's own attack. It joins the local player while the engine runs (ErBuild.Runs), and stands down while the
    /// hands hold what the game uses itself.</summary>
    public class Controller : MonoBehaviour
    {
        public static Controller Local;
        public bool Active { get; private set; }
        public Sim.Player Sim { get; private set; }

        private const float Tick = global::ErEngine.Sim.Player.DT;
        private const float TapTime = 0.3f; // a shorter press of Dodge is a dodge, a longer one sprints
        private Player _vp;
        private Anim.Clips _clips;
        private Steps _steps;
        private PhysicsLevel _level;
        private readonly Anim.ErPose _pose = new Anim.ErPose();
        private readonly HashSet<string> _held = new HashSet<string>();
        private float _acc, _phase, _dodgeFor;
        private Vector3 _placed; // where the last tick put the player: anywhere else, the game moved it
        private ItemDrop.ItemData _weapon; // the held weapon the sim's moveset is for
        private int _version; // the moveset lists' version it was taken at

        private void Awake()
        {
            Local = this;
            _vp = GetComponent<Player>();
            _clips = new Anim.Clips(IxleVik.ErBuild.DataFile);
            _steps = new Steps(_vp, _clips);
            _level = new PhysicsLevel { Self = GetComponent<Rigidbody>() };
        }

        private void OnDestroy()
        {
            if (Local == this) Local = null;
        }

        private void Update()
        {
            Active = IxleVik.ErBuild.Runs && !GamesHands();
            if (!Active) { Sim = null; return; }
            if (Sim == null || transform.position != _placed)
            {
                Sim = Sim ?? new Sim.Player { Data = _clips };
                Sim.Pos = Space.ToSim(transform.position);
                Sim.Yaw = Space.YawToSim(transform.eulerAngles.y);
            }
            // The held weapon's moveset: again on each equip and whenever a moveset list or setting changes.
            ItemDrop.ItemData weapon = _vp.GetCurrentWeapon();
            if (Sim.Moveset == null || weapon != _weapon || _version != Settings.MovesetVersion)
            {
                _weapon = weapon;
                _version = Settings.MovesetVersion;
                Sim.Moveset = WeaponMovesets.For(weapon, TypeOf(weapon));
            }
            if (_vp.IsDead()) Sim.State = global::ErEngine.Sim.StateKind.Dead;
            _steps.Silence();
            for (_acc += Time.deltaTime; _acc >= Tick; _acc -= Tick) Step();
            Place();
        }

        /// <summary>A tool or a bow in hand, or empty hands while ValheimEmptyHanded is on: the game's own movement and
        /// input act.</summary>
        private bool GamesHands()
        {
            ItemDrop.ItemData held = _vp.GetCurrentWeapon();
            if (held == null) return Settings.ValheimEmptyHanded.Value && LeftItem(_vp) == null;
            ItemDrop.ItemData.ItemType type = held.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.Tool || type == ItemDrop.ItemData.ItemType.Bow;
        }

        private void Place()
        {
            transform.position = _placed = Space.ToUnity(Sim.Pos);
            transform.rotation = Quaternion.Euler(0f, Space.YawToUnityDeg(Sim.Yaw), 0f);
        }

        private void Step()
        {
            float before = Sim.Stamina = _vp.GetStamina();
            _level.CastFrom = Sim.Pos.Y + 2f; // about the body's height: a floor over the head is no ground
            _level.Slide(ref Sim.Pos, Sim.Tick(Read()));
            Sim.Settle(_level);
            if (Sim.Stamina < before) _vp.UseStamina(before - Sim.Stamina);
            if (Sim.Struck) Strike();
            _steps.AfterTick(Sim);
            if (Sim.State != global::ErEngine.Sim.StateKind.Ground || Sim.Speed <= 0f) return;
            // The gait's clip, played at 30 fps: its feet time the steps.
            string clip = Sim.Sprinting ? "a000_020200" : Sim.Speed <= global::ErEngine.Sim.ErData.WALK_SPEED ? "a000_020000" : "a000_020100";
            if (_clips.Sample(clip, _phase += 0.5f, true, _pose)) _steps.Feet(Sim, _pose, Sim.Speed);
        }

        /// <summary>The swing's hit: the held weapon's attack (a heavy, its secondary) hits through the game's own path,
        /// from where the sim stands and the way it faces; with no weapon in hand, the game's unarmed weapon's.</summary>
        private void Strike()
        {
            ItemDrop.ItemData weapon = _vp.GetCurrentWeapon() ?? (_vp.m_unarmedWeapon != null ? _vp.m_unarmedWeapon.m_itemData : null);
            if (weapon == null) return;
            Place();
            Attack swing = (Sim.Act.Id.Kind == global::ErEngine.Sim.AttackKind.Heavy ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
            AttackOwner(swing) = _vp;
            AttackWeapon(swing) = weapon;
            swing.OnAttackTrigger();
        }

        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");

        /// <summary>The moveset type a weapon counts as (the keys of Settings.Moveset): by its skill and hands; null for none.</summary>
        private static string TypeOf(ItemDrop.ItemData weapon)
        {
            if (weapon == null) return "BareHands";
            bool two = weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            switch (weapon.m_shared.m_skillType)
            {
                case Skills.SkillType.Swords: return two ? "TwoHandedSwords" : "OneHandedSwords";
                case Skills.SkillType.Knives: return "Knives";
                case Skills.SkillType.Clubs: return two ? "TwoHandedClubs" : "OneHandedClubs";
                case Skills.SkillType.Axes: return two ? "TwoHandedAxes" : "OneHandedAxes";
                case Skills.SkillType.Polearms: return "Polearms";
                case Skills.SkillType.Spears: return "Spears";
                case Skills.SkillType.Unarmed: return "Knuckles";
                default: return null;
            }
        }

        // The ToggleKey flips the master switch; the engine joins the local player on its first frame while it runs.
        [HarmonyPatch(typeof(Player), "Update")]
        internal static class JoinPatch
        {
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                if (Settings.ToggleKey.Value.IsDown()) Settings.Enabled.Value = !Settings.Enabled.Value;
                if (IxleVik.ErBuild.Runs && __instance.GetComponent<Controller>() == null) __instance.gameObject.AddComponent<Controller>();
            }
        }

        // Hits on the local player reach its sim: a roll's i-frames let them pass, a heavy one knocks down.
        [HarmonyPatch(typeof(Character), "Damage")]
        internal static class HitPatch
        {
            static bool Prefix(Character __instance, HitData hit)
            {
                Controller c = Local;
                return c == null || !c.Active || c.gameObject != __instance.gameObject || c.Sim.Hit(hit.GetTotalDamage() / __instance.GetMaxHealth());
            }
        }

        /// <summary>This tick's buttons, by the bindings in Settings.</summary>
        private Sim.Controls Read()
        {
            Vector3 move = _vp.m_moveDir;
            bool dodge = Pressed("Dodge"), held = _held.Contains("Dodge");
            bool tap = !held && _dodgeFor > 0f && _dodgeFor < TapTime;
            _dodgeFor = held ? _dodgeFor + Tick : 0f;
            // Release (Elden Ring): a tap dodges when let go and a hold sprints. Press, or with its own Sprint: on the way down.
            bool onPress = Settings.SeparateSprint.Value || Settings.Dodge.Value == DodgeTrigger.Press;
            return new Sim.Controls
            {
                Move = Space.ToSim(new Vector3(move.x, 0f, move.z)),
                Dodge = onPress ? dodge : tap,
                Sprint = Settings.SeparateSprint.Value ? Held("Sprint") : !onPress && _dodgeFor >= TapTime,
                Jump = Pressed("Jump"), Light = Pressed("LightAttack"), Heavy = Held("HeavyAttack"), Guard = Held("Guard"), Crouch = Pressed("Crouch"),
            };
        }

        private bool Pressed(string action)
        {
            bool now = Held(action), was = _held.Contains(action);
            if (now) _held.Add(action); else _held.Remove(action);
            return now && !was;
        }

        /// <summary>The action's button is down, by its binding in Settings (the gamepad's while one is the input).</summary>
        internal static bool Held(string action) => HeldPath((ZInput.IsGamepadActive() ? Settings.Gamepad : Settings.Keyboard)[action].Value);

        /// <summary>'Valheim:Name' follows the game's own button; otherwise an input path such as &lt;Keyboard&gt;/leftShift.</summary>
        internal static bool HeldPath(string binding)
        {
            if (binding.StartsWith("Valheim:")) return ZInput.GetButton(binding.Substring(8));
            return Enum.TryParse(InputDrawer.KeyName(binding), true, out KeyCode k) && k != KeyCode.None && Input.GetKey(k);
        }
    }

    /// <summary>When the dodge comes out.</summary>
    public enum DodgeTrigger { Release, Press }

    /// <summary>The configuration manager's drawer for an input binding: Set, then the next press is the binding.</summary>
    public static class InputDrawer
    {
        private static ConfigEntryBase _waiting;
        private static readonly string[] Mouse = { "leftButton", "rightButton", "middleButton", "forwardButton", "backButton" };

        public static object For(bool gamepad) => new ConfigurationManagerAttributes { CustomDrawer = e => Draw(e, gamepad) };

        private static void Draw(ConfigEntryBase e, bool gamepad)
        {
            if (_waiting != e)
            {
                GUILayout.Label((string)e.BoxedValue);
                if (GUILayout.Button("Set")) _waiting = e;
                return;
            }
            GUILayout.Label(gamepad ? "Press a gamepad button..." : "Press a key or mouse button...");
            // Only keys and mouse buttons can be read here; a gamepad binding is typed in as its path.
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
                if (k != KeyCode.None && !gamepad && Input.GetKeyDown(k))
                {
                    string n = k.ToString();
                    e.BoxedValue = k >= KeyCode.Mouse0 ? "<Mouse>/" + Mouse[Math.Min(k - KeyCode.Mouse0, 4)] : "<Keyboard>/" + char.ToLowerInvariant(n[0]) + n.Substring(1);
                    _waiting = null;
                    return;
                }
        }

        /// <summary>The key an input path names, as KeyCode spells it ("" for none).</summary>
        internal static string KeyName(string path)
        {
            string n = path.Substring(path.IndexOf('/') + 1);
            int mouse = path.StartsWith("<Mouse>/") ? Array.IndexOf(Mouse, n) : -1;
            return mouse >= 0 ? "Mouse" + mouse : path.StartsWith("<Keyboard>/") ? n : "";
        }
    }
}
