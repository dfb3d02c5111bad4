// Stand-in for the engine's immediate-mode GUI (namespace UnityEngine), which is not part of
// RaidMaster. Nothing is rendered: each control adds its text to Drawn, so that the host can print
// the window, and answers what the host queued for the frame (a click by a control's text, text
// typed or a slider set after a label that starts with given words). Layout options, scroll
// views, styles, colours and the matrix only keep their values.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
        }

        public FontStyle fontStyle;
        public int fontSize;
        public TextAnchor alignment;
        public RectOffset padding;
        public GUIStyleState normal = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle box = new GUIStyle();
        public GUIStyle button = new GUIStyle();
    }

    public class GUILayoutOption
    {
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; }
        public static Color color { get; set; }
        public static Color backgroundColor { get; set; }

        /// <summary>The texts of the controls drawn since the host last cleared it, in order.</summary>
        public static readonly List<string> Drawn = new List<string>();

        private static readonly List<string> _clicks = new List<string>();
        private static readonly List<(string label, object value)> _entries = new List<(string, object)>();
        private static string _lastLabel;

        /// <summary>Queues a click on the control whose text this is, for the next frame.</summary>
        public static void Click(string text) => _clicks.Add(text.Trim());

        /// <summary>Queues text for the TextField that follows a label starting with labelStart.</summary>
        public static void Type(string labelStart, string text) => _entries.Add((labelStart, text));

        /// <summary>Queues a value for the HorizontalSlider that follows a label starting with labelStart.</summary>
        public static void Slide(string labelStart, float value) => _entries.Add((labelStart, value));

        /// <summary>Drops what the frame left unused.</summary>
        public static void EndFrame()
        {
            _clicks.Clear();
            _entries.Clear();
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Drawn.Add("== " + text + " ==");
            func(id);
            return clientRect;
        }

        public static void DragWindow(Rect position)
        {
        }

        internal static bool Clicked(string text, string shown)
        {
            Drawn.Add(shown);
            _lastLabel = null;
            return _clicks.Remove(text.Trim());
        }

        internal static void Label(string text)
        {
            Drawn.Add(text);
            _lastLabel = text;
        }

        internal static T Entry<T>(T value)
        {
            int index = _lastLabel == null ? -1 : _entries.FindIndex(e => e.value is T && _lastLabel.StartsWith(e.label, StringComparison.Ordinal));
            _lastLabel = null;
            if (index < 0)
            {
                return value;
            }
            value = (T)_entries[index].value;
            _entries.RemoveAt(index);
            return value;
        }

        internal static int Choice(int selected, string[] texts)
        {
            Drawn.Add(string.Join(" | ", texts));
            _lastLabel = null;
            int index = Array.FindIndex(texts, t => _clicks.Contains(t.Trim()));
            if (index < 0)
            {
                return selected;
            }
            _clicks.Remove(texts[index].Trim());
            return index;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();

        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Label(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(text);

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Clicked(text, text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(text, text);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return GUI.Clicked(text, (value ? "[x]" : "[ ]") + text) ? !value : value;
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            text = GUI.Entry(text);
            GUI.Drawn.Add("[" + text + "]");
            return text;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return GUI.Entry(value);
        }

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => GUI.Choice(selected, texts);

        public static int SelectionGrid(int selected, string[] texts, int xCount) => GUI.Choice(selected, texts);
    }
}
