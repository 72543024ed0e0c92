// Stand-in for the rest of UnityEngine that the plug-in touches: RectTransform and Canvas layout
// values, text and cursor enums, Font, Sprite, Cursor, KeyCode, ColorUtility, Light, Renderer and
// Material, AudioSource and AudioClip, and UnityEngine.Assertions.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        [field: SerializeField] public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        [field: SerializeField] public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        [field: SerializeField] public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        [field: SerializeField] public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        [field: SerializeField] public Vector2 anchoredPosition { get; set; }

        // Edges relative to the anchors: moving one edge keeps the other in place.
        public Vector2 offsetMin
        {
            get => anchoredPosition - Mul(sizeDelta, pivot);
            set => SetEdges(value, offsetMax);
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Mul(sizeDelta, Vector2.one - pivot);
            set => SetEdges(offsetMin, value);
        }

        // Size is sizeDelta plus the anchors' share of the parent rect; origin is at the pivot.
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (parent is RectTransform p)
                {
                    Rect pr = p.rect;
                    size += new Vector2((anchorMax.x - anchorMin.x) * pr.width, (anchorMax.y - anchorMin.y) * pr.height);
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private void SetEdges(Vector2 min, Vector2 max)
        {
            sizeDelta = max - min;
            anchoredPosition = min + Mul(sizeDelta, pivot);
        }

        private static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        [field: SerializeField] public RenderMode renderMode { get; set; }
        [field: SerializeField] public bool overrideSorting { get; set; }
        [field: SerializeField] public int sortingOrder { get; set; }

        // Layout values here are stored as set, so there is no pending layout to flush.
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasRenderer : Component { }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Font : Object { }

    public class Sprite : Object { }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    /// <summary>
    /// Unity's KeyCode lists every key and numbers them differently (Escape is 27 there, LeftShift
    /// 304), while this stub has only these six, numbered 0 to 5, so a key kept as its number does
    /// not carry over between the two.
    /// </summary>
    public enum KeyCode { None, Escape, LeftShift, RightShift, LeftControl, RightControl }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) => Hex(c.r) + Hex(c.g) + Hex(c.b);
        private static string Hex(float v) => ((int)Math.Round(Mathf.Clamp01(v) * 255f)).ToString("X2");
    }

    public class Light : Behaviour
    {
        [field: SerializeField] public float intensity { get; set; } = 1f;
        [field: SerializeField] public Color color { get; set; } = Color.white;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) => m_colors[name] = value;
    }

    public class Renderer : Component
    {
        private Material m_material;

        // Each renderer gets its own material on first use, as a per-instance copy would.
        public Material material
        {
            get => m_material ??= new Material { name = name + " (Instance)" };
            set => m_material = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class AudioClip : Object
    {
        public int samples { get; set; }
        public int frequency { get; set; } = 44100;
    }

    // The play position runs with Time.time at the clip's frequency while playing.
    public class AudioSource : Behaviour
    {
        private bool m_playing;
        private int m_samples;
        private float m_since;

        [field: SerializeField] public AudioClip clip { get; set; }
        [field: SerializeField] public bool loop { get; set; }

        public int timeSamples
        {
            get
            {
                if (!m_playing || clip == null || clip.frequency <= 0) return m_samples;
                long s = m_samples + (long)((Time.time - m_since) * clip.frequency);
                if (clip.samples > 0) s = loop ? s % clip.samples : Math.Min(s, clip.samples);
                return (int)s;
            }
            set
            {
                m_samples = value;
                m_since = Time.time;
            }
        }

        public bool isPlaying => m_playing && clip != null && (loop || timeSamples < clip.samples);

        public void Play()
        {
            if (isPlaying) return;
            int at = timeSamples;
            m_playing = true;
            timeSamples = clip != null && !loop && at >= clip.samples ? 0 : at;
        }
    }
}

namespace UnityEngine.Assertions
{
    /// <summary>
    /// Unity's Assert offers checks such as IsTrue, IsNotNull and AreEqual; this stub declares
    /// none, so only the namespace and class name resolve here.
    /// </summary>
    public static class Assert
    {
    }
}
