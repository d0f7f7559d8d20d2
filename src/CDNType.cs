namespace MelveVo.Plugin.Misc.CDNConnector
{
    /// <summary>
    /// Values are set explicitly; Custom is 0, so an unassigned CDNType field defaults to Custom.
    /// </summary>
    public enum CDNType
    {
        /// <summary>
        /// Custom CDN
        /// </summary>
        Custom=0,
        /// <summary>
        /// Max CDN
        /// </summary>
        MaxCDN =1,
        /// <summary>
        /// KeyCDN
        /// </summary>
        KeyCDN =2,
        /// <summary>
        /// Cloud Front
        /// </summary>
        CloudFront=3,
        /// <summary>
        /// cloud flare
        /// </summary>
        CloudFlare=4
    }
}
