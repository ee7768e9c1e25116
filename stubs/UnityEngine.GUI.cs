// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIUtility, Event) and for the player
// loop, headless: nothing is drawn, each frame keeps what the window drew as lines of text.
// Headless is the host's side (not Unity's API): it queues keys, clicks and typing and runs frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class GUIStyle { }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle(), label = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public class Event
    {
        public static Event current { get; } = new Event();
        /// <summary>GUI space: origin top-left.</summary>
        public Vector2 mousePosition;
    }

    public static class GUIUtility
    {
        /// <summary>The clipboard.</summary>
        public static string systemCopyBuffer = "";
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get; } = new GUISkin();
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        private static readonly Dictionary<string, int> _seen = new Dictionary<string, int>();
        private static string _lastLabel;
        private static bool _horizontal;

        internal static void BeginFrame() { _seen.Clear(); _lastLabel = null; _horizontal = false; }

        private static void Draw(string text)
        {
            if (_horizontal) Headless.WindowLines[^1] += (Headless.WindowLines[^1].Length > 0 ? "  " : "") + text;
            else Headless.WindowLines.Add(text);
        }

        private static bool Clicked(string caption)
        {
            _seen[caption] = _seen.GetValueOrDefault(caption) + 1;
            if (Headless.ClickCaption != caption || Headless.ClickNumber != _seen[caption]) return false;
            Headless.ClickTaken = true;
            return true;
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        /// <summary>Calls the window function in this frame, at the current GUI.matrix, and keeps the window's place.</summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            Headless.WindowTitle = text;
            Headless.WindowScale = GUI.matrix.m00;
            Headless.WindowRect = screenRect;
            func(id);
            return screenRect;
        }

        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { _horizontal = true; Headless.WindowLines.Add(""); }
        public static void EndHorizontal() => _horizontal = false;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void Label(string text, params GUILayoutOption[] options) { _lastLabel = text; Draw(text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(text, options);

        /// <summary>True in the frame the host clicks this caption.</summary>
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Draw("[" + text + "]");
            return Clicked(text);
        }

        /// <summary>The text the host typed into the field after the last label, else the text given.</summary>
        public static string TextField(string text, params GUILayoutOption[] options)
        {
            if (_lastLabel != null && Headless.Typing.Remove(_lastLabel, out var typed)) text = typed;
            Draw("{" + text + "}");
            return text;
        }

        /// <summary>The entry the host clicks, else the one selected.</summary>
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            int result = selected;
            for (int i = 0; i < texts.Length; i++) if (Clicked(texts[i])) result = i;
            Draw(string.Join(" | ", texts.Select((t, i) => i == result ? "<" + t + ">" : t)));
            return result;
        }
    }

    /// <summary>
    /// The host's side of the headless engine: what the next frame gets (keys, a click, typing),
    /// the frame itself, and what the window drew in it.
    /// </summary>
    public static class Headless
    {
        public const float FrameStep = 0.5f;
        /// <summary>Keys held and pressed in the next frame, let go after it.</summary>
        public static readonly HashSet<KeyCode> Keys = new HashSet<KeyCode>();
        /// <summary>A click queued for the next frame: a button or toolbar caption and which of its repeats (1 = the first).</summary>
        public static string ClickCaption;
        public static int ClickNumber = 1;
        /// <summary>Whether the last frame's queued click met its caption.</summary>
        public static bool ClickTaken;
        /// <summary>Text typed for the next frame, by the label drawn before the field.</summary>
        public static readonly Dictionary<string, string> Typing = new Dictionary<string, string>();
        /// <summary>The window drawn in the last frame: title (null when none), GUI scale, rectangle and lines.</summary>
        public static string WindowTitle;
        public static float WindowScale;
        public static Rect WindowRect;
        public static readonly List<string> WindowLines = new List<string>();
        /// <summary>Whether anything reset the input in the last frame.</summary>
        public static bool InputWasReset;

        /// <summary>Drops every object and starts the clock, input and clipboard anew.</summary>
        public static void Reset()
        {
            Object.all.Clear();
            Time.unscaledTime = 0f;
            Input.mousePosition = Vector3.zero;
            GUIUtility.systemCopyBuffer = "";
            GUI.matrix = Matrix4x4.identity;
            Keys.Clear();
            Typing.Clear();
            ClickCaption = null;
            WindowTitle = null;
            WindowLines.Clear();
        }

        /// <summary>One frame: input for it, Update and then OnGUI on every active MonoBehaviour, then the clock moves on.</summary>
        public static void RunFrame()
        {
            Input.held.Clear(); Input.down.Clear();
            Input.held.UnionWith(Keys); Input.down.UnionWith(Keys);
            Keys.Clear();
            Event.current.mousePosition = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            InputWasReset = false; ClickTaken = false;
            var behaviours = Object.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
            foreach (var b in behaviours) Call(b, "Update");
            // As in Unity, OnGUI runs once for the input event (the click, the typing) and once more to repaint.
            for (int pass = 0; pass < 2; pass++)
            {
                WindowTitle = null; WindowLines.Clear();
                GUILayout.BeginFrame();
                foreach (var b in behaviours) Call(b, "OnGUI");
                ClickCaption = null; ClickNumber = 1; Typing.Clear();
            }
            Time.unscaledTime += FrameStep;
        }

        /// <summary>Calls a message method by name, private or not, as Unity does.</summary>
        internal static void Call(object target, string method)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(method, flags, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(target, null); return; }
            }
        }
    }
}
