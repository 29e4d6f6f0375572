// Stand-in for UnityEngine's immediate-mode GUI (GUI, GUISkin, GUIStyle, GUIStyleState, GUIContent,
// TextAnchor): GUI.Box records its text for the host instead of drawing. Written from the mod's
// calls only.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor
    {
        MiddleCenter = 4
    }

    public static class GUI
    {
        private static readonly GUISkin defaultSkin = new GUISkin();

        /// <summary>Texts drawn by Box in the current OnGUI pass.</summary>
        internal static readonly List<string> boxes = new List<string>();

        public static GUISkin skin { get { return defaultSkin; } }

        public static void Box(Rect position, string text, GUIStyle style)
        {
            boxes.Add(text);
        }
    }

    public sealed class GUISkin
    {
        internal GUISkin()
        {
        }

        public GUIStyle box { get; } = new GUIStyle();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        /// <summary>Text state; a class, so style.normal.textColor can be set in place.</summary>
        public GUIStyleState normal = new GUIStyleState();

        internal GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }

        /// <summary>
        /// A rough size: each character half the font size wide, lines 1.2 font sizes high. A font
        /// size of 0 counts as 12.
        /// </summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 12f;
            int length = content.text != null ? content.text.Length : 0;
            return new Vector2(length * size * 0.5f, size * 1.2f);
        }
    }

    public class GUIContent
    {
        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }
}
