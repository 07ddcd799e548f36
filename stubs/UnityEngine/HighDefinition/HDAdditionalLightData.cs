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
        public float intensity { get; private set; }
        public LightUnit lightUnit { get; set; } = LightUnit.Lumen;
        public float range { get; private set; } = 10f;
        public Color color { get; private set; } = Color.white;
        public bool shadowsEnabled { get; private set; }
        public float volumetricDimmer { get; set; } = 1f;
        public bool affectsVolumetric { get; set; } = true;
        public bool affectDiffuse { get; set; } = true;
        public bool affectSpecular { get; set; } = true;

        private Light LegacyLight => GetComponent<Light>();

        public void SetIntensity(float intensity, LightUnit unit)
        {
            lightUnit = unit;
            SetIntensity(intensity);
        }

        public void SetIntensity(float intensity)
        {
            this.intensity = intensity;
            Light light = LegacyLight;
            if (light != null) light.intensity = intensity;
        }

        public void SetRange(float range)
        {
            this.range = range;
            Light light = LegacyLight;
            if (light != null) light.range = range;
        }

        public void SetColor(Color color, float colorTemperature = -1f)
        {
            this.color = color;
            Light light = LegacyLight;
            if (light != null)
            {
                light.color = color;
                if (colorTemperature >= 0f) light.colorTemperature = colorTemperature;
            }
        }

        public void EnableShadows(bool enabled)
        {
            shadowsEnabled = enabled;
            Light light = LegacyLight;
            if (light != null) light.shadows = enabled ? LightShadows.Soft : LightShadows.None;
        }
    }
}
