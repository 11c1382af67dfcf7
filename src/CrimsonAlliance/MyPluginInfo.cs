namespace CrimsonAlliance;

/// <summary>The plugin's identity; its GUID names the loader's config file, CrimsonAlliance.cfg.</summary>
public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "CrimsonAlliance";
    public const string PLUGIN_NAME = "CrimsonAlliance";
    public const string PLUGIN_VERSION = "1.0.0";
}
