// Sostituto del motore Unity: volumi e componenti di HDRP, dati aggiuntivi di luci e telecamere, uscita HDR.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    /// <summary>Volume di post-processing: profile e sharedProfile sono lo stesso profilo, creato se manca.</summary>
    public class Volume : MonoBehaviour
    {
        VolumeProfile prof;
        public bool isGlobal = true;
        public float priority, weight = 1f, blendDistance;
        public VolumeProfile sharedProfile { get => prof; set => prof = value; }
        public VolumeProfile profile { get => prof ??= ScriptableObject.CreateInstance<VolumeProfile>(); set => prof = value; }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>Aggiunge un componente del tipo dato; come Unity, un secondo dello stesso tipo è un errore.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            var c = new T { name = typeof(T).Name };
            if (overrides) c.SetAllOverridesTo(true);
            components.Add(c);
            return c;
        }
        public bool Has<T>() where T : VolumeComponent => TryGet<T>(out _);
        /// <summary>Il componente di esattamente quel tipo, se il profilo lo ha.</summary>
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c != null && c.GetType() == typeof(T)) { component = (T)c; return true; }
            component = null;
            return false;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        /// <summary>I parametri del componente: i suoi campi di tipo VolumeParameter.</summary>
        public IEnumerable<VolumeParameter> parameters
        {
            get
            {
                foreach (var f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (typeof(VolumeParameter).IsAssignableFrom(f.FieldType) && f.GetValue(this) is VolumeParameter p) yield return p;
            }
        }
        public void SetAllOverridesTo(bool state) { foreach (var p in parameters) p.overrideState = state; }
    }

    public abstract class VolumeParameter { public bool overrideState; }

    public class VolumeParameter<T> : VolumeParameter
    {
        public T value;
        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
        public override string ToString() => $"{value} ({(overrideState ? "override" : "default")})";
    }

    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { } }
    public class IntParameter : VolumeParameter<int> { public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { } }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum RayCastingMode { RayMarching, RayTracing, Mixed }
    public enum ExposureMode { Fixed, Automatic, AutomaticHistogram, CurveMapping, UsePhysicalCamera }
    public enum TonemappingMode { None, Neutral, ACES, Custom, External }
    public enum CustomPassInjectionPoint
    {
        BeforeRendering = 0, BeforeTransparent = 1, BeforePostProcess = 2, AfterPostProcess = 3,
        BeforePreRefraction = 4, AfterOpaqueDepthAndNormal = 5, AfterOpaqueAndSky = 6,
    }

    /// <summary>Componenti con un livello di qualità: 0 bassa, 1 media (quella iniziale), 2 alta.</summary>
    public class VolumeComponentWithQuality : VolumeComponent
    {
        public IntParameter quality = new IntParameter(1);
    }

    public sealed class Exposure : VolumeComponent
    {
        public VolumeParameter<ExposureMode> mode = new VolumeParameter<ExposureMode>(ExposureMode.Fixed);
        public FloatParameter limitMin = new FloatParameter(-1f), limitMax = new FloatParameter(14f), compensation = new FloatParameter(0f);
    }

    public sealed class GlobalIllumination : VolumeComponentWithQuality
    {
        public BoolParameter enable = new BoolParameter(false);
        public VolumeParameter<RayCastingMode> tracing = new VolumeParameter<RayCastingMode>(RayCastingMode.RayMarching);
    }

    public sealed class ScreenSpaceReflection : VolumeComponentWithQuality
    {
        public BoolParameter enabled = new BoolParameter(true);
        public VolumeParameter<RayCastingMode> tracing = new VolumeParameter<RayCastingMode>(RayCastingMode.RayMarching);
    }

    public sealed class Fog : VolumeComponentWithQuality
    {
        public BoolParameter enabled = new BoolParameter(false), enableVolumetricFog = new BoolParameter(false);
    }

    public sealed class Tonemapping : VolumeComponent
    {
        public VolumeParameter<TonemappingMode> mode = new VolumeParameter<TonemappingMode>(TonemappingMode.None);
        public BoolParameter detectPaperWhite = new BoolParameter(false);
        public FloatParameter paperWhite = new FloatParameter(300f);
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public bool useRayTracedShadows;
        public float shapeWidth = 0.5f, shapeHeight = 0.5f;
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public bool allowDynamicResolution, allowDeepLearningSuperSampling = true;
        public bool deepLearningSuperSamplingUseCustomQualitySettings, deepLearningSuperSamplingUseOptimalSettings = true;
        public uint deepLearningSuperSamplingQuality;
    }

    /// <summary>Passate personalizzate: qui non si disegna nulla, si tengono solo le impostazioni.</summary>
    public class CustomPassVolume : MonoBehaviour
    {
        public bool isGlobal = true;
        public CustomPassInjectionPoint injectionPoint = CustomPassInjectionPoint.BeforeTransparent;
        public List<CustomPass> customPasses = new List<CustomPass>();
    }

    public abstract class CustomPass
    {
        public string name = "Custom Pass";
        protected abstract void Execute(CustomPassContext ctx);
    }

    public struct CustomPassContext { }
}

namespace UnityEngine
{
    public enum ColorGamut { sRGB, Rec709, Rec2020, DisplayP3, HDR10, DolbyHDR, P3D65G22 }

    /// <summary>
    /// Uscita HDR di uno schermo che la offre: una richiesta resta in sospeso fino all'inizio del frame
    /// seguente (Frame), poi active la segue. Una nuova scena riparte con l'HDR spento (Reset).
    /// </summary>
    public sealed class HDROutputSettings
    {
        public static HDROutputSettings main { get; private set; } = new HDROutputSettings();
        bool? request;

        public bool available { get; internal set; } = true;
        public bool active { get; private set; }
        public bool HDRModeChangeRequested => request.HasValue;
        public ColorGamut displayColorGamut => ColorGamut.Rec2020;
        public int maxToneMapLuminance => 1000;

        public void RequestHDRModeChange(bool enabled) { if (available) request = enabled; }

        /// <summary>Inizio del frame: la richiesta fatta prima diventa attiva.</summary>
        internal static void Frame()
        {
            if (main.request is bool on) { main.active = on; main.request = null; }
        }
        internal static void Reset() => main = new HDROutputSettings();
    }
}
