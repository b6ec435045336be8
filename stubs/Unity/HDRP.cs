// Sostituto del motore Unity: volumi e componenti di HDRP, dati aggiuntivi di luci e telecamere, uscita HDR.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour { public bool isGlobal; public VolumeProfile profile; }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public T Add<T>() where T : VolumeComponent, new() { var c = new T { name = typeof(T).Name }; components.Add(c); return c; }
        /// <summary>Il componente di esattamente quel tipo, se il profilo lo ha.</summary>
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = (T)components.Find(c => c.GetType() == typeof(T));
            return component != null;
        }
    }

    public class VolumeComponent : ScriptableObject { }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;
        public VolumeParameter(T value) => this.value = value;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum RayCastingMode { RayMarching, RayTracing }
    public enum CustomPassInjectionPoint { BeforeRendering, AfterPostProcess }

    /// <summary>Componenti con un livello di qualità: 0 bassa, 1 media (quella iniziale), 2 alta.</summary>
    public class VolumeComponentWithQuality : VolumeComponent { public VolumeParameter<int> quality = new VolumeParameter<int>(1); }

    public sealed class Exposure : VolumeComponent
    {
        public VolumeParameter<float> limitMin = new VolumeParameter<float>(-1f), limitMax = new VolumeParameter<float>(14f), compensation = new VolumeParameter<float>(0f);
    }
    public sealed class GlobalIllumination : VolumeComponentWithQuality { public VolumeParameter<RayCastingMode> tracing = new VolumeParameter<RayCastingMode>(RayCastingMode.RayMarching); }
    public sealed class ScreenSpaceReflection : VolumeComponentWithQuality { public VolumeParameter<RayCastingMode> tracing = new VolumeParameter<RayCastingMode>(RayCastingMode.RayMarching); }
    public sealed class Fog : VolumeComponentWithQuality { public VolumeParameter<bool> enableVolumetricFog = new VolumeParameter<bool>(false); }
    public sealed class Tonemapping : VolumeComponent
    {
        public VolumeParameter<bool> detectPaperWhite = new VolumeParameter<bool>(false);
        public VolumeParameter<float> paperWhite = new VolumeParameter<float>(300f);
    }

    public class HDAdditionalLightData : MonoBehaviour { public bool useRayTracedShadows; public float shapeWidth = 0.5f, shapeHeight = 0.5f; }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public bool allowDynamicResolution, allowDeepLearningSuperSampling, deepLearningSuperSamplingUseCustomQualitySettings, deepLearningSuperSamplingUseOptimalSettings;
        public uint deepLearningSuperSamplingQuality;
    }

    /// <summary>Passate personalizzate: qui non si disegna nulla, si tengono solo le impostazioni.</summary>
    public class CustomPassVolume : MonoBehaviour
    {
        public bool isGlobal;
        public CustomPassInjectionPoint injectionPoint;
        public List<CustomPass> customPasses = new List<CustomPass>();
    }

    public abstract class CustomPass
    {
        public string name;
        protected abstract void Execute(CustomPassContext ctx);
    }

    public struct CustomPassContext { }
}

namespace UnityEngine
{
    public enum ColorGamut { sRGB, Rec2020 }

    /// <summary>
    /// Uscita HDR di uno schermo che la offre: una richiesta resta in sospeso fino all'inizio del frame
    /// seguente (Frame), poi active la segue. Una nuova scena riparte con l'HDR spento (Reset).
    /// </summary>
    public sealed class HDROutputSettings
    {
        public static HDROutputSettings main { get; private set; } = new HDROutputSettings();
        bool? request;

        public bool available => true;
        public bool active { get; private set; }
        public bool HDRModeChangeRequested => request.HasValue;
        public ColorGamut displayColorGamut => ColorGamut.Rec2020;
        public int maxToneMapLuminance => 1000;

        public void RequestHDRModeChange(bool enabled) => request = enabled;

        /// <summary>Inizio del frame: la richiesta fatta prima diventa attiva.</summary>
        internal static void Frame()
        {
            if (main.request is bool on) { main.active = on; main.request = null; }
        }
        internal static void Reset() => main = new HDROutputSettings();
    }
}
