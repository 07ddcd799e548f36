// Stand-in for UnityEngine.Rendering.VolumeProfile and VolumeComponent (SRP core): a list of components with their parameters.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has(typeof(T)))
            {
                throw new InvalidOperationException("Component already exists in the volume");
            }
            T component = ScriptableObject.CreateInstance<T>();
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            return component;
        }

        private bool Has(Type type)
        {
            foreach (VolumeComponent component in components)
            {
                if (component != null && component.GetType() == type) return true;
            }
            return false;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent candidate in components)
            {
                if (candidate != null && candidate.GetType() == typeof(T))
                {
                    component = (T)candidate;
                    return true;
                }
            }
            component = null;
            return false;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        /// <summary>The VolumeParameter fields of this component, in declaration order.</summary>
        public ReadOnlyCollection<VolumeParameter> parameters
        {
            get
            {
                // Rebuilt on every read, in GetFields order, which .NET does not promise is
                // declaration order; Unity gathers the parameters once, when the component is
                // enabled, ordered by metadata token.
                var found = new List<VolumeParameter>();
                foreach (FieldInfo member in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (typeof(VolumeParameter).IsAssignableFrom(member.FieldType) && member.GetValue(this) is VolumeParameter parameter)
                    {
                        found.Add(parameter);
                    }
                }
                return found.AsReadOnly();
            }
        }

        public void SetAllOverridesTo(bool state)
        {
            foreach (VolumeParameter parameter in parameters) parameter.overrideState = state;
        }
    }
}
