using MelveVo.Registration;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.CDNConnector.Logger;

/// <summary>
/// Registration state of the plugin, as the MelveVo registration server last answered it
/// </summary>
public class TestDataPlugin
{
    private static bool _isRegisted;
    private static bool _isExpired;

    public TestDataPlugin()
    {
        StoreUrl = EngineContext.Current.Resolve<IWebHelper>().GetStoreLocation();
    }

    /// <summary>
    /// Gets a value indicating whether the licence has expired
    /// </summary>
    public bool IsExpired => _isExpired;

    /// <summary>
    /// Gets a value indicating whether the store is registered
    /// </summary>
    public bool IsRegisted => _isRegisted;

    /// <summary>
    /// Gets the store URL the registration is for
    /// </summary>
    public string StoreUrl { get; }

    /// <summary>
    /// Ask the registration server with the serial number setting and the store URL
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        var settings = await EngineContext.Current.Resolve<ISettingService>().LoadSettingAsync<CDNSettings>();
        (_isRegisted, _isExpired) = await RegistrationServer.CheckAsync(settings.SerialNumber, StoreUrl);
    }
}
