// Stand-in for UnityEngine's immediate-mode GUI (Unity can't be had here): nothing is drawn or laid
// out. GUILayout records the labels and buttons of each frame's OnGUI pass for the host, and the
// host delivers input by setting Event.current or queueing a button click.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { KeyDown = 4, Repaint = 7 }

    public enum KeyCode { None = 0, Tab = 9 }

    public sealed class Event
    {
        public EventType type { get; set; } = EventType.Repaint;
        public EventType rawType { get { return type; } }
        public KeyCode keyCode { get; set; }

        /// <summary>The event OnGUI handles. Set by the host before a frame, it lasts that frame's OnGUI pass, then is back to a repaint.</summary>
        public static Event current { get; set; } = new Event();
    }

    public static class Screen
    {
        /// <summary>In pixels; settable by the host (stand-in only).</summary>
        public static int height { get; set; } = 1080;
    }

    public sealed class GUIStyle { }

    public sealed class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUILayout
    {
        static readonly List<string> s_Clicks = new List<string>();

        /// <summary>The labels and buttons of this frame's OnGUI pass, in order (stand-in only).</summary>
        public static readonly List<(string Control, string Text)> Drawn = new List<(string, string)>();

        /// <summary>Clicks the button with that text in the next OnGUI pass (stand-in only).</summary>
        public static void Click(string text) { s_Clicks.Add(text); }

        public static void Label(string text, params GUILayoutOption[] options) { Drawn.Add(("Label", text)); }

        /// <summary>True when the host clicked a button with this text for this pass.</summary>
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Drawn.Add(("Button", text));
            return s_Clicks.Remove(text);
        }

        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static void Space(float pixels) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }

        /// <summary>Called by the frame loop before the OnGUI pass.</summary>
        internal static void BeginPass() { Drawn.Clear(); }

        /// <summary>Called by the frame loop after the OnGUI pass: unused clicks and the input event are spent.</summary>
        internal static void EndPass()
        {
            s_Clicks.Clear();
            Event.current = new Event();
        }
    }
}
