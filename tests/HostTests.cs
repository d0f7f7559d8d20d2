using MelveVo.Plugin.Misc.CDNConnector;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Web.Framework.Menu;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CDNConnector.Tests;

/// <summary>The plugin's jobs, run through the stand-in nopCommerce host in memory</summary>
public class HostTests
{
    private static WebApplicationFactory<Program> Host(Action<IServiceCollection> testServices = null, params (string key, string value)[] settings) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            foreach (var (key, value) in settings)
                builder.UseSetting(key, value);
            builder.ConfigureTestServices(testServices ?? (_ => { }));
        });

    private static async Task<HttpClient> InstalledAsync(WebApplicationFactory<Program> host)
    {
        var client = host.CreateClient();
        (await client.PostAsync("/Admin/Install", null)).EnsureSuccessStatusCode();
        return client;
    }

    [Fact]
    public async Task InstallWritesResourcesAndDefaultSettings_UninstallRemovesThem()
    {
        using var host = Host();
        var localization = host.Services.GetRequiredService<ILocalizationService>();
        var settings = host.Services.GetRequiredService<ISettingService>();
        const string label = "Admin.MelveVo.Plugin.Misc.CDNConnector.CDNPictureUrl";

        var client = await InstalledAsync(host);
        Assert.Equal("圖片CDN網址", await localization.GetResourceAsync(label));
        Assert.True(await settings.SettingExistsAsync(new CDNSettings(), setting => setting.Enable));
        Assert.False((await settings.LoadSettingAsync<CDNSettings>()).Enable);

        (await client.PostAsync("/Admin/Uninstall", null)).EnsureSuccessStatusCode();
        Assert.Equal(label, await localization.GetResourceAsync(label));
        Assert.False(await settings.SettingExistsAsync(new CDNSettings(), setting => setting.Enable));
    }

    [Fact]
    public async Task AdminMenuHoldsThePluginNodeOnceWithItsSettingsPage()
    {
        using var host = Host();
        var client = await InstalledAsync(host);

        Assert.Contains("<li><a href=\"\">CDN插件</a><ul><li><a href=\"/Admin/CDNSetting\">啓用CDN</a>", await client.GetStringAsync("/Admin"));

        //a second call finds the node it made
        var plugin = ActivatorUtilities.CreateInstance<CDNConnectorPlugin>(host.Services.CreateScope().ServiceProvider);
        var rootNode = new SiteMapNode();
        await plugin.ManageSiteMapAsync(rootNode);
        await plugin.ManageSiteMapAsync(rootNode);
        Assert.Equal("CDN插件", Assert.Single(rootNode.ChildNodes).Title);
    }
}
