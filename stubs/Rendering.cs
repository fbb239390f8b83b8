// Stand-in for the engine's rendering side (cameras, renderers, render settings, screenshots) and
// the HD render pipeline's volumes and their settings. Nothing is drawn: these hold the values the
// plug-in reads and writes.
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1 }
    public enum FogMode { ExponentialSquared = 3 }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This stub does not check enabled, unlike Unity, where allCameras lists only the cameras
        /// that are enabled.
        /// </summary>
        public static Il2CppReferenceArray<Camera> allCameras => new(FindObjectsOfType<Camera>().ToArray());
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>Set by a world builder; the bounds are this size round the object's position.</summary>
        public Vector3 size { get; set; } = Vector3.one;
        public Bounds bounds => new(transform.position, size);
    }

    public class MeshRenderer : Renderer { }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
    }

    public class Texture2D : Object
    {
        readonly Color[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public int width { get; }
        public int height { get; }
        public Color GetPixel(int x, int y) => pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
    }

    public static class ScreenCapture
    {
        /// <summary>No renderer: the screen is the fog colour.</summary>
        public static Texture2D CaptureScreenshotAsTexture()
        {
            // The texture is an eighth of the screen in each direction (1920 by 1080 gives 240 by
            // 135). Unity's CaptureScreenshotAsTexture returns a texture the size of the screen.
            var t = new Texture2D(Screen.width / 8, Screen.height / 8);
            for (int y = 0; y < t.height; y++) for (int x = 0; x < t.width; x++) t.SetPixel(x, y, RenderSettings.fogColor);
            return t;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0 }

    public class VolumeParameter<T> : Il2CppSystem.Object
    {
        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
        public T value { get; set; }
        public bool overrideState { get; set; }
        public void Override(T x) { overrideState = true; value = x; }
        public override string ToString() => value?.ToString();
    }

    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool v, bool o = false) : base(v, o) { } }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float v, bool o = false) : base(v, o) { } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color v, bool o = false) : base(v, o) { } }
    public class LayerMaskParameter : VolumeParameter<int> { public LayerMaskParameter(int v) : base(v) { } }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<VolumeComponent> components { get; set; } = new();
    }

    public class Volume : MonoBehaviour
    {
        VolumeProfile instance;
        public bool isGlobal { get; set; } = true;
        public float weight { get; set; } = 1f;
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }
        public bool HasInstantiatedProfile() => instance != null;
        /// <summary>Reading it makes the volume its own copy of the shared profile, as the engine does.</summary>
        public VolumeProfile profile
        {
            get
            {
                if (instance == null && sharedProfile != null)
                {
                    instance = Instantiate(sharedProfile);
                    instance.components = new();
                    foreach (var c in sharedProfile.components) instance.components.Add(Instantiate(c));
                }
                return instance;
            }
            set => instance = value;
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum FogColorMode { SkyColor = 1 }
    public enum ExposureMode { Fixed = 0 }
    public enum SkyAmbientMode { Dynamic = 1 }
    public enum TonemappingMode { None = 0 }

    public class Fog : VolumeComponent
    {
        public BoolParameter enabled { get; set; } = new(false);
        public FloatParameter meanFreePath { get; set; } = new(400f);
        public FloatParameter baseHeight { get; set; } = new(0f);
        public FloatParameter maximumHeight { get; set; } = new(50f);
        public FloatParameter maxFogDistance { get; set; } = new(5000f);
        public ColorParameter tint { get; set; } = new(Color.white);
        public VolumeParameter<FogColorMode> colorMode { get; set; } = new(FogColorMode.SkyColor);
        public ColorParameter color { get; set; } = new(new Color(0.5f, 0.5f, 0.5f));
        public ColorParameter albedo { get; set; } = new(Color.white);
        public BoolParameter enableVolumetricFog { get; set; } = new(false);
        public FloatParameter depthExtent { get; set; } = new(64f);
    }

    public class Exposure : VolumeComponent
    {
        public VolumeParameter<ExposureMode> mode { get; set; } = new(ExposureMode.Fixed);
        public FloatParameter fixedExposure { get; set; } = new(0f);
        public FloatParameter compensation { get; set; } = new(0f);
        public FloatParameter limitMin { get; set; } = new(-1f);
        public FloatParameter limitMax { get; set; } = new(14f);
    }

    public class VisualEnvironment : VolumeComponent
    {
        public VolumeParameter<int> skyType { get; set; } = new(0);
        public VolumeParameter<SkyAmbientMode> skyAmbientMode { get; set; } = new(SkyAmbientMode.Dynamic);
    }

    public class Tonemapping : VolumeComponent
    {
        public VolumeParameter<TonemappingMode> mode { get; set; } = new(TonemappingMode.None);
    }

    public class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure { get; set; } = new(0f);
        public FloatParameter contrast { get; set; } = new(0f);
        public FloatParameter saturation { get; set; } = new(0f);
        public ColorParameter colorFilter { get; set; } = new(Color.white);
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum ClearColorMode { Sky = 0 }
        public ClearColorMode clearColorMode { get; set; }
        public Color backgroundColorHDR { get; set; }
        public LayerMaskParameter volumeLayerMask { get; set; } = new(-1);
        public Transform volumeAnchorOverride { get; set; }
    }
}
