using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.CDNConnector.Logger;

/// <summary>
/// Installs, updates and removes the plugin's locale resources
/// </summary>
public static class InstallLocaleResources
{
    private static readonly Dictionary<string, string> _resources = new()
    {
        ["Admin.MelveVo.Plugin.Misc.CDNConnector.Enable"] = "停用/啓用",
        ["Admin.MelveVo.Plugin.Misc.CDNConnector.EnableCDNPicture"] = "啟用/停用 -- 圖片CDN",
        ["Admin.MelveVo.Plugin.Misc.CDNConnector.CDNPictureUrl"] = "圖片CDN網址",
        ["Admin.MelveVo.Plugin.Misc.CDNConnector.EnableCDNCSS"] = "啟用/停用 -- CSS CDN",
        ["Admin.MelveVo.Plugin.Misc.CDNConnector.CDNCSSUrl"] = "CSS CDN網址",
        ["Admin.MelveVo.Plugin.Misc.CDNConnector.EnableCDNJS"] = "啟用/停用 -- JS CDN",
        ["Admin.MelveVo.Plugin.Misc.CDNConnector.CDNJSUrl"] = "JS CDN網址",
        ["Admin.MelveVo.Plugin.Misc.CDNConnector.SerialNumber"] = "CDN註冊號",
        ["Admin.MelveVo.Plugin.Misc.CDNConnector.showDebugInfo"] = "輸出除錯資訊 (debug用)",
        ["Admin.MelveVo.Plugin.Misc.CDNConnector.StoreUrl"] = "商店網址",
        ["Plugins.MelveVo.Misc.CDNConnector.UnMatchPictureReplacedService"] = "圖片服務 {0} 不是CDN插件的服務，圖片網址不會指向CDN",
        ["Plugins.MelveVo.Misc.CDNConnector.LicenseExpiredError"] = "CDN插件的授權已過期",
        ["Plugins.MelveVo.Misc.CDNConnector.LicenseNotCheckError"] = "CDN插件尚未註冊",
        ["PluginMelveVo.CDNConnector.CDNConnector.Expired"] = "授權已過期",
        ["PluginMelveVo.CDNConnector.CDNConnector.NotRegisted"] = "尚未註冊",
    };

    /// <summary>
    /// Install the locale resources
    /// </summary>
    public static Task InstallAsync()
    {
        return EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(_resources);
    }

    /// <summary>
    /// Update the locale resources (adds the ones a newer version brings)
    /// </summary>
    public static Task UpdateAsync()
    {
        return InstallAsync();
    }

    /// <summary>
    /// Uninstall the locale resources whose names hold the plugin name
    /// </summary>
    /// <param name="name">Plugin name</param>
    public static Task UnInstallAsync(string name)
    {
        return EngineContext.Current.Resolve<ILocalizationService>().DeleteLocaleResourcesAsync(_resources.Keys.Where(key => key.Contains(name)).ToList());
    }
}
