// Stand-in for UnityEngine's sprites and renderers (Sprite, Renderer, SpriteRenderer, Material,
// Shader, ParticleSystem): they hold what the mod sets and reads; nothing is drawn. Written from
// the mod's calls only.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SpriteMeshType
    {
        FullRect = 0
    }

    public class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }

        /// <summary>The sprite's area in its texture, in pixels.</summary>
        public Rect rect { get; private set; }

        public Rect textureRect { get { return rect; } }

        /// <summary>In pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }

        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        /// <summary>pivot is 0..1 across the rect.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.FullRect, new Vector4(0f, 0f, 0f, 0f));
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            Sprite sprite = new Sprite();
            sprite.texture = texture;
            sprite.rect = rect;
            sprite.pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            sprite.pixelsPerUnit = pixelsPerUnit;
            sprite.border = border;
            return sprite;
        }
    }

    public class Shader : Object
    {
        internal Shader(string name)
        {
            this.name = name;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        /// <summary>For game content: a material whose shader has the given name.</summary>
        public Material(string shaderName)
        {
            shader = new Shader(shaderName);
        }

        public Shader shader { get; private set; }

        /// <summary>For game content: gives the material a float property.</summary>
        public void SetFloat(string name, float value)
        {
            floats[name] = value;
        }

        public bool HasProperty(string name)
        {
            return floats.ContainsKey(name);
        }

        /// <summary>0 for a property the material does not have.</summary>
        public float GetFloat(string name)
        {
            float value;
            return floats.TryGetValue(name, out value) ? value : 0f;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        /// <summary>The same material as sharedMaterial (no per-renderer copy is made).</summary>
        public Material material
        {
            get { return sharedMaterial; }
            set { sharedMaterial = value; }
        }

        public Material sharedMaterial { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public int sortingOrder { get; set; }

        /// <summary>World-space bounds centred on the transform; zero size here.</summary>
        public Bounds bounds
        {
            get { return new Bounds(transform.position, WorldSize()); }
        }

        internal virtual Vector3 WorldSize()
        {
            return Vector3.zero;
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;

        /// <summary>The sprite's size in units (rect / pixelsPerUnit) times the world scale.</summary>
        internal override Vector3 WorldSize()
        {
            if (sprite == null || sprite.pixelsPerUnit == 0f) return Vector3.zero;
            Vector3 scale = transform.lossyScale;
            return new Vector3(sprite.rect.width / sprite.pixelsPerUnit * scale.x, sprite.rect.height / sprite.pixelsPerUnit * scale.y, 0f);
        }
    }

    public class ParticleSystem : Component
    {
        private MinMaxGradient startColor;

        /// <summary>A view of the main settings; setting through a copy changes this particle system.</summary>
        public MainModule main { get { return new MainModule(this); } }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public MinMaxGradient startColor
            {
                get { return system.startColor; }
                set { system.startColor = value; }
            }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color min, Color max)
            {
                colorMin = min;
                colorMax = max;
            }

            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
        }
    }
}
