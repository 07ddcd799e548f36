// Stand-in for UnityEngine.Rendering.HighDefinition.HDAdditionalLightData and LightUnit (HDRP): keeps the values, mirrors them onto the Light.
namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit
    {
        Lumen = 0,
        Candela = 1,
        Lux = 2,
        Nits = 3,
        Ev100 = 4
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        private LightUnit _unit = LightUnit.Lumen;
        private bool _shadows;

        public float volumetricDimmer { get; set; } = 1f;
        public bool affectsVolumetric { get; set; } = true;
        public bool affectSpecular { get; set; } = true;

        // The intensity goes onto the Light as given; the unit is kept but no conversion is made.
        public void SetIntensity(float intensity, LightUnit unit)
        {
            _unit = unit;
            Light light = GetComponent<Light>();
            if (light != null) light.intensity = intensity;
        }

        public void SetRange(float range)
        {
            Light light = GetComponent<Light>();
            if (light != null) light.range = range;
        }

        public void SetColor(Color color, float colorTemperature = -1f)
        {
            Light light = GetComponent<Light>();
            if (light != null) light.color = color;
        }

        public void EnableShadows(bool enabled)
        {
            _shadows = enabled;
            Light light = GetComponent<Light>();
            if (light != null) light.shadows = enabled ? LightShadows.Soft : LightShadows.None;
        }
    }
}
