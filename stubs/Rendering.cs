// Stand-in for Unity's render pipeline volumes (UnityEngine.Rendering, its HighDefinition fog):
// only what the plug-in sets, kept as plain values that can be read back.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public sealed class Volume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority, weight;
        public VolumeProfile sharedProfile;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new();

        /// <summary>
        /// Unity's VolumeProfile.Add throws InvalidOperationException if the profile already has
        /// that component type; this stub just appends another.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            var component = new T();
            foreach (var parameter in component.Parameters) parameter.overrideState = overrides;
            components.Add(component);
            return component;
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState;
    }

    public sealed class VolumeParameter<T> : VolumeParameter
    {
        public T value;
        public VolumeParameter(T value) => this.value = value;

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public abstract class VolumeComponent : ScriptableObject
    {
        internal abstract IEnumerable<VolumeParameter> Parameters { get; }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public sealed class Fog : VolumeComponent
    {
        public readonly VolumeParameter<bool> enabled = new(false), enableVolumetricFog = new(false);
        public readonly VolumeParameter<float> meanFreePath = new(400f), baseHeight = new(0f), maximumHeight = new(50f);

        internal override IEnumerable<VolumeParameter> Parameters => [enabled, enableVolumetricFog, meanFreePath, baseHeight, maximumHeight];
    }
}
