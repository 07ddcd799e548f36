/*
 * Holds the plugin identifier, display name and version as compile-time constants.
 */
namespace SydeRio;

internal static class PluginInfo
{
    public const string PLUGIN_GUID = "zenririx.lethalcompany.locust";
    public const string PLUGIN_NAME = "ZENRIRIX Locust";
    public const string PLUGIN_VERSION = "1.0.0";
}
