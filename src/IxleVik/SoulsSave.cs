using UnityEngine;

namespace IxleVik
{
    /// <summary>The character save store: saves the profile the frame after Soon(), and every Save every
    /// (minutes) when IxleVik data changed, since the game itself saves only every 30 minutes.</summary>
    public class SoulsSave : MonoBehaviour
    {
        private static SoulsSave instance;
        private int soonFrame = -1;
        private float lastSave;

        public static void Create()
        {
            if (instance == null) instance = new GameObject("IxleVik_Save").AddComponent<SoulsSave>();
        }

        public static void Soon()
        {
            if (instance != null) instance.soonFrame = Time.frameCount;
        }

        private void Update()
        {
            float every = Plugin.AutoSaveMinutes.Value * 60f;
            bool soon = soonFrame >= 0 && Time.frameCount > soonFrame;
            if (!soon && !(every > 0f && SoulsData.Dirty && Time.time - lastSave >= every)) return;
            if (Game.instance == null || Player.m_localPlayer == null) return;
            soonFrame = -1;
            lastSave = Time.time;
            Game.instance.SavePlayerProfile(false);
            SoulsData.Dirty = false;
        }
    }
}
