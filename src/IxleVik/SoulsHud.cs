using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace IxleVik
{
    /// <summary>The rune counter and level on the HUD, offset from the bottom-right corner.</summary>
    public class SoulsHud : MonoBehaviour
    {
        private Text text;

        private void Update()
        {
            bool show = Plugin.ShowHud.Value && SoulsData.Ensure();
            // Made on first need, and again if the GUI layer it sat on was rebuilt.
            if (text == null)
            {
                if (!show) return;
                var corner = new Vector2(1f, 0f);
                var label = GUIManager.Instance.CreateText("", GUIManager.CustomGUIFront.transform, corner, corner, Vector2.zero,
                    GUIManager.Instance.AveriaSerifBold, 20, Color.white, true, new Color(0f, 0f, 0f, 0.8f), 360f, 32f, false);
                label.name = "IxleVik_Runes";
                text = label.GetComponent<Text>();
                text.alignment = TextAnchor.LowerRight;
            }
            text.gameObject.SetActive(show);
            if (!show) return;
            ((RectTransform)text.transform).anchoredPosition = Plugin.HudPosition.Value;
            text.text = $"Runes {SoulsData.Runes.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)}   Level {SoulsData.Level}";
        }
    }
}
