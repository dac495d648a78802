// Stand-in for UnityEngine's immediate-mode GUI (Unity can't be had here): nothing is drawn; a driver clicks a button by its text.
namespace UnityEngine
{
    public static class GUILayout
    {
        public static string Click;          // stand-in: the button text the next draw presses

        public static void Label(string text) { }

        public static bool Button(string text)
        {
            if (text != Click) return false;
            Click = null;
            return true;
        }
    }
}
