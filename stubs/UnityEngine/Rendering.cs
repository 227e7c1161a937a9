// Stand-in for the game engine (not the engine): textures, sprites, renderers, the camera and
// sound. Nothing is drawn or played; each holds what the game sets on it.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TransparencySortMode { Default, Perspective, Orthographic }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A pixel grid kept in memory, row 0 at the bottom.</summary>
    public class Texture2D : Texture
    {
        Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public bool isReadable => true;
        public Color GetPixel(int x, int y) =>
            _pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
        }
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, _pixels, _pixels.Length);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) block[j * blockWidth + i] = _pixels[(y + j) * width + x + i];
            return block;
        }
        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = colors[i];
        }
        /// <summary>Uploading to the graphics card: nothing to do here.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    /// <summary>A rectangle of a texture with a pivot (in pixels) and a pixels-per-unit scale.</summary>
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>The sprite's box in its own units, around its pivot.</summary>
        public Bounds bounds => new(new Vector3(rect.width / 2f - pivot.x, rect.height / 2f - pivot.y, 0f) / pixelsPerUnit,
                                    new Vector3(rect.width, rect.height, 0f) / pixelsPerUnit);

        /// <param name="pivot">The pivot as a fraction of the rectangle.</param>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new() { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public class Shader : Object
    {
        /// <summary>A shader by name; there are no shader programs here, only the name.</summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Material(Shader shader) => this.shader = shader;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public int sortingOrder;
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;

        /// <summary>The sprite's box placed at the transform (scaled by it); empty without a sprite.</summary>
        public Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                Bounds b = sprite.bounds;
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.position + Vector3.Scale(b.center, s), Vector3.Scale(b.size, s));
            }
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[2];
        public bool loop, useWorldSpace = true;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, value); }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    /// <summary>An orthographic camera: a screen pixel is (2 * orthographicSize / Screen.height)
    /// world units, and the screen's centre is the camera's position.</summary>
    public sealed class Camera : Behaviour
    {
        public float orthographicSize = 5f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public TransparencySortMode transparencySortMode;

        /// <summary>The first live camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (var go in EngineLoop.objects)
                    if (go.tag == "MainCamera" && go.activeInHierarchy && go.GetComponent<Camera>() is { enabled: true } c) return c;
                return null;
            }
        }

        float UnitsPerPixel => 2f * orthographicSize / Screen.height;

        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            Vector3 c = transform.position;
            return new Vector3(c.x + (p.x - Screen.width / 2f) * UnitsPerPixel, c.y + (p.y - Screen.height / 2f) * UnitsPerPixel, c.z + p.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 w)
        {
            Vector3 c = transform.position;
            return new Vector3((w.x - c.x) / UnitsPerPixel + Screen.width / 2f, (w.y - c.y) / UnitsPerPixel + Screen.height / 2f, w.z - c.z);
        }
    }

    /// <summary>Sound samples kept in memory.</summary>
    public sealed class AudioClip : Object
    {
        float[] _samples;
        int _channels, _frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, _samples = new float[lengthSamples * channels], _channels = channels, _frequency = frequency };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _samples, offsetSamples * _channels, Math.Min(data.Length, _samples.Length - offsetSamples * _channels));
            return true;
        }
    }

    /// <summary>Plays nothing; it keeps its settings.</summary>
    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public float spatialBlend;
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public sealed class AudioListener : Behaviour { }
}
