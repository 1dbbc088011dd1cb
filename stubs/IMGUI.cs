// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle and friends). It draws nothing:
// each label's text is kept for the frame in GUI.Labels, so the host's part can read what is shown. The
// labels of one horizontal group make one entry, their cells parted by tabs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        /// <summary>The labels drawn in the current frame, in order; a horizontal group is one entry.</summary>
        public static readonly List<string> Labels = new List<string>();

        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; }
        public static GUISkin skin { get; } = new GUISkin();
    }

    public class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUILayout
    {
        static int _rowStart = -1;

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            if (_rowStart >= 0 && GUI.Labels.Count > _rowStart)
            {
                GUI.Labels[GUI.Labels.Count - 1] += "\t" + text;
            }
            else
            {
                GUI.Labels.Add(text);
            }
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) => _rowStart = GUI.Labels.Count;
        public static void EndHorizontal() => _rowStart = -1;
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUIUtility
    {
        public static void ExitGUI() => throw new ExitGUIException();
    }

    public sealed class ExitGUIException : Exception
    {
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
        }

        public RectOffset padding { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom)
        {
        }
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperRight,
        MiddleCenter,
    }

    public enum FontStyle
    {
        Normal,
        Bold,
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
        }

        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }
}
