// Stand-in for the Unity engine: shaders, materials and property blocks, which keep their values.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A shader, known by name. Every name is found; what a shader offers is taken from the few the game names.</summary>
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        private Shader(string name)
        {
            this.name = name;
        }

        /// <summary>The shader of that name (one object per name).</summary>
        public static Shader Find(string name)
        {
            if (name == null)
                return null;
            if (!shaders.TryGetValue(name, out Shader shader))
            {
                shader = new Shader(name);
                shaders[name] = shader;
            }
            return shader;
        }

        /// <summary>Nothing is drawn, so every shader works.</summary>
        public bool isSupported
        {
            get { return true; }
        }

        /// <summary>The queue the shader draws in: transparent for sprite and particle shaders, else opaque geometry.</summary>
        internal int RenderQueue
        {
            get { return name.StartsWith("Sprites/") || name.StartsWith("Particles/") || name.Contains("Transparent") ? 3000 : 2000; }
        }

        /// <summary>The properties the shader declares; the Standard shader has the usual physically based set.</summary>
        internal bool Declares(string property)
        {
            if (property == "_Color" || property == "_MainTex")
                return true;
            if (name == "Standard" || name.StartsWith("Standard ("))
                return property == "_Glossiness" || property == "_Metallic" || property == "_EmissionColor" || property == "_BumpMap"
                    || property == "_Mode" || property == "_SrcBlend" || property == "_DstBlend" || property == "_ZWrite" || property == "_Cutoff";
            return false;
        }
    }

    /// <summary>A material: a shader with colours, numbers, textures and keywords, all kept.</summary>
    public class Material : Object
    {
        private Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private Dictionary<string, float> floats = new Dictionary<string, float>();
        private Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private HashSet<string> keywords = new HashSet<string>();
        private Dictionary<string, string> tags = new Dictionary<string, string>();
        private int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
            colors["_Color"] = Color.white;
        }

        /// <summary>A copy of another material, as Renderer.material makes.</summary>
        internal Material(Material other)
        {
            shader = other.shader;
            name = other.name;
            colors = new Dictionary<string, Color>(other.colors);
            floats = new Dictionary<string, float>(other.floats);
            textures = new Dictionary<string, Texture>(other.textures);
            keywords = new HashSet<string>(other.keywords);
            tags = new Dictionary<string, string>(other.tags);
            queue = other.queue;
            mainTextureScale = other.mainTextureScale;
            mainTextureOffset = other.mainTextureOffset;
        }

        public Shader shader { get; set; }

        /// <summary>The main colour (_Color).</summary>
        public Color color
        {
            get { return colors.TryGetValue("_Color", out Color c) ? c : Color.white; }
            set { colors["_Color"] = value; }
        }

        /// <summary>The main texture (_MainTex).</summary>
        public Texture mainTexture
        {
            get { return textures.TryGetValue("_MainTex", out Texture t) ? t : null; }
            set { textures["_MainTex"] = value; }
        }

        public Vector2 mainTextureScale { get; set; } = Vector2.one;

        public Vector2 mainTextureOffset { get; set; } = Vector2.zero;

        /// <summary>The draw queue; the shader's own until set.</summary>
        public int renderQueue
        {
            get { return queue >= 0 ? queue : shader == null ? 2000 : shader.RenderQueue; }
            set { queue = value; }
        }

        /// <summary>True when the shader declares the property or it has been set.</summary>
        public bool HasProperty(string name)
        {
            return (shader != null && shader.Declares(name)) || colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name);
        }

        public bool IsKeywordEnabled(string keyword)
        {
            return keywords.Contains(keyword);
        }

        public void EnableKeyword(string keyword)
        {
            keywords.Add(keyword);
        }

        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }

        public void SetFloat(string name, float value)
        {
            floats[name] = value;
        }

        public void SetTexture(string name, Texture value)
        {
            textures[name] = value;
        }

        public void SetOverrideTag(string tag, string val)
        {
            tags[tag] = val;
        }

        internal override Object CloneAsset()
        {
            return new Material(this) { name = name + "(Clone)" };
        }
    }

    /// <summary>Per-renderer overrides of material values; kept, not drawn.</summary>
    public class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public MaterialPropertyBlock()
        {
        }

        public void SetColor(string name, Color value)
        {
            colors[name] = value;
        }
    }
}
