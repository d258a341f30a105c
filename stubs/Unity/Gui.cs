// Stand-in for Unity's immediate-mode GUI (UnityEngine.GUI, GUILayout): records what each frame draws; the host clicks buttons.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
        public bool wordWrap;
        public GUIStyleState normal = new(), hover = new(), active = new();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; alignment = other.alignment; wordWrap = other.wordWrap;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            hover = new GUIStyleState { background = other.hover.background, textColor = other.hover.textColor };
            active = new GUIStyleState { background = other.active.background, textColor = other.active.textColor };
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new(), button = new(), box = new();
    }

    public class GUILayoutOption
    {
        internal float height;
    }

    public static class GUI
    {
        // What the last finished frame drew, one line an item.
        internal static List<string> lastFrame = new();
        static List<string> drawing = new();
        // Text the host wants clicked in the next frame, and whether a button took the click.
        internal static string click;
        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        internal static void BeginFrame()
        {
            drawing = new List<string>();
            color = Color.white;
            matrix = Matrix4x4.identity;
        }
        internal static void EndFrame() { lastFrame = drawing; }
        internal static void Record(string line) => drawing.Add(line);

        /// <summary>
        /// Here drawing only records a text line, and the style is ignored.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style) => Record($"label \"{text}\" {r} {color}");
        public static void DrawTexture(Rect r, Texture t) => DrawTexture(r, t, ScaleMode.StretchToFill, true);
        public static void DrawTexture(Rect r, Texture t, ScaleMode mode, bool alpha) =>
            Record($"texture {t?.name} {r} {color}");
        /// <summary>
        /// Unlike Unity, which returns true when the mouse is released over the button, this
        /// returns true when the text contains the host's click text, whatever the rect or style.
        /// </summary>
        public static bool Button(Rect r, string text, GUIStyle style) => Clicked(text, r.ToString());

        internal static bool Clicked(string text, string where)
        {
            bool hit = click != null && text.Contains(click);
            if (hit) click = null;
            Record($"button \"{text}\" {where}" + (hit ? " CLICKED" : ""));
            return hit;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Height(float h) => new GUILayoutOption { height = h };
        public static void BeginArea(Rect r, GUIStyle style) => GUI.Record($"area {r}");
        public static void EndArea() { }
        /// <summary>
        /// The scroll position comes back unchanged here, and Space and layout heights are ignored,
        /// whereas Unity's layout acts on them.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 pos) => pos;
        public static void EndScrollView() { }
        public static void Space(float px) { }
        public static void Label(string text, GUIStyle style) => GUI.Record($"label \"{text}\"");
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(text, "(layout)");
    }

    public static class GUIUtility
    {
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot)
        {
            var m = System.Numerics.Matrix4x4.CreateScale(scale.x, scale.y, 1f, new System.Numerics.Vector3(pivot.x, pivot.y, 0f));
            GUI.matrix = new Matrix4x4 { m = m } * GUI.matrix;
        }
    }
}
