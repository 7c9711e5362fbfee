// Stand-in for the small Unity namespaces the code imports: UnityEngine.Events (UnityEvent, UnityAction),
// UnityEngine.Rendering and .Rendering.HighDefinition (volumes and HDRP's per-object data, plain stored values),
// UnityEngine.UI (Image), UnityEngine.XR and UnityEngine.Experimental.GlobalIllumination.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    // Listeners added at run time; persistent (inspector) listeners do not exist here.
    public abstract class UnityEventBase
    {
        /// <summary>
        /// Always 0 in this stub, unlike Unity, which returns the number of persistent listeners
        /// set up in the inspector.
        /// </summary>
        public int GetPersistentEventCount() { return 0; }
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void RemoveListener(UnityAction call) { listeners.Remove(call); }

        public void Invoke()
        {
            foreach (UnityAction a in listeners.ToArray())
            {
                a();
            }
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { listeners.Remove(call); }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> a in listeners.ToArray())
            {
                a(arg0);
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct SubMeshDescriptor
    {
        public Bounds bounds;
    }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;

        public void Override(T x) { overrideState = true; value = x; }
    }

    public class MinFloatParameter : VolumeParameter<float>
    {
        public float min;

        public MinFloatParameter(float value, float min, bool overrideState = false)
        {
            this.value = Mathf.Max(value, min);
            this.min = min;
            this.overrideState = overrideState;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }

    }

    public class Volume : MonoBehaviour
    {
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum HDLightType { Spot, Directional, Point, Area }
    public enum ShadowUpdateMode { EveryFrame, OnEnable, OnDemand }

    public class MotionBlur : VolumeComponent
    {
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
    }

    public struct ProbeSettings
    {
        public enum RealtimeMode { EveryFrame, OnEnable, OnDemand }
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum AntialiasingMode { None, FastApproximateAntialiasing, TemporalAntialiasing, SubpixelMorphologicalAntiAliasing }
        public AntialiasingMode antialiasing;
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public HDLightType type { get; set; } = HDLightType.Point;
        public ShadowUpdateMode shadowUpdateMode { get; set; }
    }

    public class HDAdditionalReflectionData : MonoBehaviour
    {
        public ProbeSettings.RealtimeMode realtimeMode { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
    }
}

namespace UnityEngine.XR
{
    public static class XRSettings
    {
        public static bool enabled { get; set; }
    }
}

namespace UnityEngine.Experimental.GlobalIllumination
{
    public enum FalloffType { InverseSquared, InverseSquaredNoRangeAttenuation, Linear, Legacy, Undefined }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
    }
}
