using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.CDNConnector
{
    public class CDNSettings : ISettings
    {
        /// <summary>
        /// 停用/啓用
        /// </summary>
        public bool Enable { get; set; }

        /// <summary>
        /// 啟用/停用 -- 圖片CDN
        /// </summary>
        public bool EnableCDNPicture { get; set; }

        /// <summary>
        /// 圖片CDN網址
        /// </summary>
        public string CDNPictureUrl { get; set; }

        /// <summary>
        /// 啟用/停用 -- CSS CDN
        /// </summary>
        public bool EnableCDNCSS { get; set; }

        /// <summary>
        /// CSS CDN網址
        /// </summary>
        public string CDNCSSUrl { get; set; }

        /// <summary>
        /// 啟用/停用 -- JS CDN
        /// </summary>
        public bool EnableCDNJS { get; set; }

        /// <summary>
        /// JS CDN網址
        /// </summary>
        public string CDNJSUrl { get; set; }

        /// <summary>
        /// CDN註冊號
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// 輸出除錯資訊 (debug用)
        /// </summary>
        public bool showDebugInfo { get; set; }
    }
}
