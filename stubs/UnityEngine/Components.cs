// Stand-in for the UnityEngine components and helpers the scripts use (Unity can't be had here):
// they hold their state so the host can read it; nothing is drawn or played.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Sprite : Object { }

    public class Collider : Component { }

    public class AudioSource : Behaviour
    {
        public bool isPlaying { get; private set; }
        public void Play() { isPlaying = true; }
    }

    public class Animation : Behaviour { }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    /// <summary>Records what was drawn this frame so the host can read it.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static readonly List<(Vector3 From, Vector3 To, Color Color)> Lines = new List<(Vector3, Vector3, Color)>();
        public static readonly List<(Vector3 Center, float Radius, Color Color)> WireSpheres = new List<(Vector3, float, Color)>();

        public static void DrawLine(Vector3 from, Vector3 to) { Lines.Add((from, to, color)); }
        public static void DrawWireSphere(Vector3 center, float radius) { WireSpheres.Add((center, radius, color)); }

        internal static void Clear()
        {
            Lines.Clear();
            WireSpheres.Clear();
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public abstract class PropertyAttribute : Attribute { }

    public sealed class RangeAttribute : PropertyAttribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }

    public sealed class HideInInspector : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteInEditMode : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite { get; set; }
        Sprite m_OverrideSprite;
        /// <summary>The sprite shown: the override once one is set, else sprite.</summary>
        public Sprite overrideSprite { get { return m_OverrideSprite != null ? m_OverrideSprite : sprite; } set { m_OverrideSprite = value; } }
    }

    public class Text : Behaviour
    {
        public string text { get; set; } = "";
    }

    public class Slider : Behaviour
    {
        public float value { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>GameController only says `using UnityEngine.SceneManagement;`; a namespace is seen across assemblies only through a type.</summary>
    public static class SceneManager { }
}
