/*
 * Stand-in for the Unity engine's renderers, materials, shaders, line renderers, particle systems,
 * gradients and animators. Nothing is drawn: each keeps the values set on it, and a particle system
 * reports when it plays. Only the members the plug-in, the other stand-ins and the example call.
 */
using System.Collections.Generic;
using Stubs;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        /// <summary>
        /// Only these three shader names are found, and HasProperty knows only the properties
        /// listed for each. Any other name makes Find return null, whereas Unity finds any shader
        /// included in the build and reports every property that shader declares.
        /// </summary>
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["Sprites/Default"] = new[] { "_Color" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Standard"] = new[] { "_Color", "_EmissionColor" },
        };

        internal string[] properties;

        public static Shader Find(string name) =>
            Known.TryGetValue(name, out string[] properties) ? new Shader { name = name, properties = properties } : null;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Shader shader { get; }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _colors = new Dictionary<string, Color>(source._colors);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public bool HasProperty(string propertyName) => System.Array.IndexOf(shader.properties, propertyName) >= 0;
        public void SetColor(string propertyName, Color value) => _colors[propertyName] = value;
        public Color GetColor(string propertyName) => _colors.TryGetValue(propertyName, out Color c) ? c : new Color(1f, 1f, 1f);
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Renderer : Component
    {
        private Material _material;
        private bool _instanced;

        public Material sharedMaterial
        {
            get => _material;
            set => _material = value;
        }

        /// <summary>This renderer's own copy of its material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (!_instanced && _material != null)
                {
                    _material = new Material(_material) { name = _material.name + " (Instance)" };
                    _instanced = true;
                }
                return _material;
            }
            set
            {
                _material = value;
                _instanced = true;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];

        public bool useWorldSpace;
        public bool loop;
        public float startWidth;
        public float endWidth;
        public Color startColor;
        public Color endColor;

        public int positionCount
        {
            get => _positions.Length;
            set => System.Array.Resize(ref _positions, value);
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
    }

    public enum ParticleSystemShapeType { Sphere, Cone, Box }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        /// <summary>
        /// SetKeys keeps the caller's own arrays, so later changes to them show up in colorKeys and
        /// alphaKeys. Unity copies the keys in and hands out copies when they are read.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMax;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve { constantMax = constant };
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public float duration { get => _ps.duration; set => _ps.duration = value; }
            public bool loop { get => _ps.loop; set => _ps.loop = value; }
            public MinMaxCurve startLifetime { get => _ps.startLifetime; set => _ps.startLifetime = value; }
            public MinMaxCurve startSize { get => _ps.startSize; set => _ps.startSize = value; }
            public MinMaxCurve startSpeed { get => _ps.startSpeed; set => _ps.startSpeed = value; }
            public MinMaxCurve gravityModifier { get => _ps.gravityModifier; set => _ps.gravityModifier = value; }
            public MinMaxGradient startColor { get => _ps.startColor; set => _ps.startColor = value; }
            public int maxParticles { get => _ps.maxParticles; set => _ps.maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            public MinMaxCurve rateOverTime { get => _ps.rateOverTime; set => _ps.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }
            public ParticleSystemShapeType shapeType { get => _ps.shapeType; set => _ps.shapeType = value; }
            public float radius { get => _ps.shapeRadius; set => _ps.shapeRadius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps.colorOverLifetimeEnabled; set => _ps.colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => _ps.lifetimeColor; set => _ps.lifetimeColor = value; }
        }

        private float duration = 5f;
        private bool loop = true;
        private MinMaxCurve startLifetime = 5f, startSize = 1f, startSpeed = 5f, gravityModifier = 0f, rateOverTime = 10f;
        private MinMaxGradient startColor = new Color(1f, 1f, 1f);
        private int maxParticles = 1000;
        private ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        private float shapeRadius = 1f;
        private bool colorOverLifetimeEnabled;
        private MinMaxGradient lifetimeColor;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        /// <summary>
        /// Play emits nothing and keeps no playing state. It only prints a line with the system's
        /// name and position through Engine.Show, whereas Unity starts emitting particles.
        /// </summary>
        public void Play() => Engine.Show($"particles {name} play at {transform.position}");
    }

    public sealed class RuntimeAnimatorController : Object { }

    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public float time;

        public void Update(float deltaTime) => time += deltaTime;
    }
}
