namespace MelveVo.Plugin.Misc.CDNConnector.Logger;

/// <summary>
/// Names the plugin in its log file and its messages
/// </summary>
public static class PluginLog
{
    /// <summary>
    /// Gets the plugin's system name (as in plugin.json)
    /// </summary>
    public static string SystemName => "MelveVo.Plugin.Misc.CDNConnector";
}
