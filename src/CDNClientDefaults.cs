namespace MelveVo.Plugin.Misc.CDNConnector
{
    /// <summary>
    /// Represents plugin constants
    /// </summary>
    public class CDNClientDefaults
    {
        /// <summary>
        /// Gets the configuration route name (it is also the route's path)
        /// </summary>
        public static string ConfigurationRouteName => "Admin/CDNSetting";
    }
}
