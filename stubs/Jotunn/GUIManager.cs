// Stand-in for Jotunn's GUIManager (the modding library can't be had here): builds plain UI objects and counts input blocks.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        static GUIManager instance;
        static GameObject front;
        static int blocks;

        public static GUIManager Instance => instance ??= new GUIManager();

        // The canvas mods put their windows on; made again if it was destroyed.
        public static GameObject CustomGUIFront
        {
            get
            {
                if (front == null) front = new GameObject("CustomGUIFront", typeof(RectTransform));
                return front;
            }
        }

        // Stand-in: each BlockInput(true) needs a BlockInput(false) before input flows again.
        public static bool IsInputBlocked => blocks > 0;

        public static void BlockInput(bool block)
        {
            blocks = block ? blocks + 1 : System.Math.Max(0, blocks - 1);
        }

        public Color ValheimOrange = new Color(1f, 0.631f, 0.235f, 1f);
        public Font AveriaSerifBold { get; } = new Font();

        static GameObject Place(GameObject go, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);
            return go;
        }

        // Dragging is left out: nothing here moves a mouse.
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            var go = new GameObject("Woodpanel", typeof(RectTransform));
            go.AddComponent<Image>();
            return Place(go, parent, anchorMin, anchorMax, position, width, height);
        }

        // The outline and the size fitter only change looks, so they are not made.
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            var t = go.AddComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            return Place(go, parent, anchorMin, anchorMax, position, width, height);
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            var go = new GameObject(text, typeof(RectTransform));
            go.AddComponent<Image>();
            go.AddComponent<Button>();
            Place(go, parent, anchorMin, anchorMax, position, width, height);
            var label = new GameObject("Text", typeof(RectTransform));
            var t = label.AddComponent<Text>();
            t.text = text;
            t.font = AveriaSerifBold;
            t.alignment = TextAnchor.MiddleCenter;
            Place(label, go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            return go;
        }
    }
}
