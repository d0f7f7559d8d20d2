/*
 * Runs the CDN connector plugin end to end inside an in-memory WebApplicationFactory host. Each
 * test builds a host through Host, optionally swapping services or configuration keys, then either
 * installs the plugin through /Admin/Install or writes CDNSettings straight through
 * ISettingService before sending requests. Assertions read back rendered HTML, locale resources,
 * stored settings and the messages caught by a recording INotificationService. Parallelization is
 * turned off at assembly level, so the tests run one at a time while static state such as
 * TestDataPlugin's registration flags persists across them.
 */
using System.IO.Compression;
using System.Text;
using MelveVo.Plugin.Misc.CDNConnector;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Web.Framework.Menu;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CDNConnector.Tests;

/// <summary>The plugin's jobs, run through the stand-in nopCommerce host in memory</summary>
public class HostTests
{
    /// <summary>
    /// Each call makes a new factory that the caller disposes. Configuration keys such as
    /// StoreScope or AzureBlobConfig:Enabled are applied with UseSetting. A null testServices
    /// becomes an empty delegate, so ConfigureTestServices always receives one.
    /// </summary>
    private static WebApplicationFactory<Program> Host(Action<IServiceCollection> testServices = null, params (string key, string value)[] settings) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            foreach (var (key, value) in settings)
                builder.UseSetting(key, value);
            builder.ConfigureTestServices(testServices ?? (_ => { }));
        });

    /// <summary>
    /// Records messages instead of showing them. Registered as a singleton, it lets a test read
    /// every error and success raised over all its requests. The persist flag is ignored.
    /// </summary>
    private class Notifications : INotificationService
    {
        public List<string> Errors { get; } = new();
        public List<string> Successes { get; } = new();
        public void SuccessNotification(string message, bool persistForTheNextRequest = true) => Successes.Add(message);
        public void ErrorNotification(string message, bool persistForTheNextRequest = true) => Errors.Add(message);
    }

    /// <summary>
    /// Posts to the path that RouteProvider maps to CDNConnectorSettings.Configure in the admin
    /// area. ToDictionary throws on a repeated field name, so each name may appear only once.
    /// </summary>
    private static Task<HttpResponseMessage> SaveAsync(HttpClient client, params (string name, string value)[] form) =>
        client.PostAsync("/Admin/CDNSetting", new FormUrlEncodedContent(form.ToDictionary(field => field.name, field => field.value)));

    /// <summary>
    /// Every switch is on and each CDN URL ends with a slash. Tests copy this and flip single
    /// flags.
    /// </summary>
    private static CDNSettings AllOn() => new()
    {
        Enable = true,
        EnableCDNPicture = true,
        CDNPictureUrl = "https://img.cdn.test/",
        EnableCDNCSS = true,
        CDNCSSUrl = "https://css.cdn.test/",
        EnableCDNJS = true,
        CDNJSUrl = "https://js.cdn.test/"
    };

    /// <summary>
    /// Saves through ISettingService, skipping install and the admin form, so no locale resources
    /// are written.
    /// </summary>
    private static async Task<HttpClient> WithSettingsAsync(WebApplicationFactory<Program> host, CDNSettings cdnSettings)
    {
        await host.Services.GetRequiredService<ISettingService>().SaveSettingAsync(cdnSettings);
        return host.CreateClient();
    }

    private static async Task<string> PostAsync(HttpClient client, string path) => await (await client.PostAsync(path, null)).Content.ReadAsStringAsync();

    /// <summary>Serves a gzip-compressed page from behind the plugin's middleware at any path the host doesn't serve</summary>
    private class GzipPage : IStartupFilter
    {
        public const string Html = "<img src=\"/images/banner.jpg\" alt=\"banner\" />";

        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            // Building the host pipeline first puts the plugin middleware ahead of this terminal
            // handler. Only paths nothing earlier answers reach it.
            next(app);
            app.Run(async context =>
            {
                context.Response.ContentType = "text/html; charset=utf-8";
                // The gzip header is set before any byte is written, marking the body as
                // compressed.
                context.Response.Headers.ContentEncoding = "gzip";
                // leaveOpen true keeps Response.Body open when the GZipStream is disposed.
                // Disposal flushes the gzip trailer.
                await using var gzip = new GZipStream(context.Response.Body, CompressionLevel.Optimal, true);
                await gzip.WriteAsync(Encoding.UTF8.GetBytes(Html));
            });
        };
    }

    /// <summary>
    /// Installs the plugin, which writes locale resources and default settings.
    /// EnsureSuccessStatusCode stops the test at once if install fails.
    /// </summary>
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
        // After install, the label resolves to its text. The Enable setting is stored but defaults
        // to false.
        Assert.Equal("圖片CDN網址", await localization.GetResourceAsync(label));
        Assert.True(await settings.SettingExistsAsync(new CDNSettings(), setting => setting.Enable));
        Assert.False((await settings.LoadSettingAsync<CDNSettings>()).Enable);

        (await client.PostAsync("/Admin/Uninstall", null)).EnsureSuccessStatusCode();
        // Once the resource is deleted, GetResourceAsync falls back to returning the key itself.
        Assert.Equal(label, await localization.GetResourceAsync(label));
        Assert.False(await settings.SettingExistsAsync(new CDNSettings(), setting => setting.Enable));
    }

    [Fact]
    public async Task AdminMenuHoldsThePluginNodeOnceWithItsSettingsPage()
    {
        using var host = Host();
        var client = await InstalledAsync(host);

        // The plugin node has an empty link, and its child points at the configuration route.
        Assert.Contains("<li><a href=\"\">CDN插件</a><ul><li><a href=\"/Admin/CDNSetting\">啓用CDN</a>", await client.GetStringAsync("/Admin"));

        //a second call finds the node it made
        var plugin = ActivatorUtilities.CreateInstance<CDNConnectorPlugin>(host.Services.CreateScope().ServiceProvider);
        // Calling ManageSiteMapAsync twice on one root must find the existing node rather than add
        // another. Assert.Single fails on two children.
        var rootNode = new SiteMapNode();
        await plugin.ManageSiteMapAsync(rootNode);
        await plugin.ManageSiteMapAsync(rootNode);
        Assert.Equal("CDN插件", Assert.Single(rootNode.ChildNodes).Title);
    }

    [Fact]
    public async Task ConfigurationLinkOpensTheFormWithLabelsAndRegistrationState()
    {
        var notifications = new Notifications();
        using var host = Host(services => services.AddSingleton<INotificationService>(notifications));
        var client = await InstalledAsync(host);

        var admin = await client.GetStringAsync("/Admin");
        // Takes the first paragraph link on the admin page, which is the plugin's configuration
        // link given as an absolute URL.
        var link = admin.Split("<p><a href=\"")[1].Split('"')[0];
        Assert.Equal("http://localhost/Admin/CDNSetting", link);
        var page = await client.GetStringAsync(link);
        Assert.Contains("<label for=\"CDNPictureUrl\">圖片CDN網址</label>", page);
        Assert.Contains("name=\"showDebugInfo\"", page);
        // RegistrationServer.CheckAsync answers not registered for any serial number. The page
        // therefore shows IsRegisted False, and exactly one error appears: the
        // LicenseNotCheckError text.
        Assert.Contains("IsRegisted: False", page);
        Assert.Contains("商店網址: http://localhost/", page);
        Assert.Equal(["CDN插件尚未註冊"], notifications.Errors);
    }

    [Fact]
    public async Task SaveTrimsUrlsAndHonoursTheStoreOverrides()
    {
        var notifications = new Notifications();
        // StoreScope 1 makes the admin form work in store 1's scope, so each _OverrideForStore
        // flag decides whether its field is stored for store 1.
        using var host = Host(services => services.AddSingleton<INotificationService>(notifications), ("StoreScope", "1"));
        var settings = host.Services.GetRequiredService<ISettingService>();
        var client = await InstalledAsync(host);

        (await SaveAsync(client, ("Enable", "true"), ("Enable_OverrideForStore", "true"), ("CDNPictureUrl", " https://cdn.example "),
            ("CDNPictureUrl_OverrideForStore", "true"), ("CDNCSSUrl", "https://css.example"), ("SerialNumber", "ABC"))).EnsureSuccessStatusCode();

        var store = await settings.LoadSettingAsync<CDNSettings>(1);
        Assert.True(store.Enable);
        Assert.Equal("https://cdn.example/", store.CDNPictureUrl);
        // CDNCSSUrl had no override flag, so no store 1 value exists for it.
        Assert.False(await settings.SettingExistsAsync(store, setting => setting.CDNCSSUrl, 1));
        // SerialNumber is read from the setting for all stores.
        Assert.Equal("ABC", (await settings.LoadSettingAsync<CDNSettings>()).SerialNumber);
        Assert.Equal(["The plugin has been saved."], notifications.Successes);
    }

    [Fact]
    public async Task InvalidPostSavesNothingAndShowsTheFormAgain()
    {
        var notifications = new Notifications();
        using var host = Host(services => services.AddSingleton<INotificationService>(notifications));
        var client = await InstalledAsync(host);

        // "maybe" fails boolean binding for Enable, so the form comes back with the Enable label
        // in the message.
        var response = await SaveAsync(client, ("Enable", "maybe"), ("SerialNumber", "ABC"));

        Assert.Contains("The value &#x27;maybe&#x27; is not valid for 停用/啓用.", await response.Content.ReadAsStringAsync());
        Assert.Empty(notifications.Successes);
        // Nothing was saved, so SerialNumber keeps its default.
        Assert.Equal("", (await host.Services.GetRequiredService<ISettingService>().LoadSettingAsync<CDNSettings>()).SerialNumber);
    }

    [Fact]
    public async Task ConfigurePageNamesAPictureServiceThatIsNotThePlugins()
    {
        var notifications = new Notifications();
        // Registering nopCommerce's own PictureService replaces the plugin's service. The
        // configure page fills the {0} of UnMatchPictureReplacedService with that type's full
        // name.
        using var host = Host(services => services.AddSingleton<INotificationService>(notifications).AddScoped<IPictureService, PictureService>());
        var client = await InstalledAsync(host);

        await client.GetStringAsync("/Admin/CDNSetting");

        Assert.Contains("圖片服務 Nop.Services.Media.PictureService 不是CDN插件的服務，圖片網址不會指向CDN", notifications.Errors);
    }

    [Fact]
    public async Task DebugLogIsWrittenDownloadedAndCleared()
    {
        using var host = Host();
        var client = await InstalledAsync(host);
        // The log folder is removed first, so the log holds only this test's lines.
        var logFolder = host.Services.CreateScope().ServiceProvider.GetRequiredService<INopFileProvider>().MapPath("~/PluginLogs");
        if (Directory.Exists(logFolder))
            Directory.Delete(logFolder, true);
        await SaveAsync(client, ("Enable", "true"), ("showDebugInfo", "true"));

        // With debug output on, this posted page is rewritten and logged along with the store URL.
        await client.PostAsync("/", null);
        //a posted admin page is not rewritten, so not logged
        await SaveAsync(client, ("Enable", "true"), ("showDebugInfo", "true"));
        // Served as text/plain. Admin posts are never rewritten, so "Admin" must be absent from
        // the log.
        var log = await client.GetAsync("/Admin/CDNConnectorSettings/GetLogFile");
        Assert.Equal("text/plain", log.Content.Headers.ContentType.MediaType);
        var logText = await log.Content.ReadAsStringAsync();
        Assert.Contains("<<CDN Connector URL:http://localhost//|", logText);
        Assert.DoesNotContain("Admin", logText);

        await client.GetAsync("/Admin/CDNConnectorSettings/ClearLogFile");
        var noLog = await client.GetAsync("/Admin/CDNConnectorSettings/GetLogFile");
        // Once the log is cleared, GetLogFile redirects. HttpClient follows the redirect, so the
        // final request lands on the configuration page.
        Assert.Equal("/Admin/CDNSetting", noLog.RequestMessage.RequestUri.AbsolutePath);
    }

    [Fact]
    public async Task SystemWarningsSayThePluginIsNotRegistered()
    {
        using var host = Host();
        var client = await InstalledAsync(host);

        Assert.Contains("<p class=\"Warning\">MelveVo.Plugin.Misc.CDNConnector - 尚未註冊</p>", await client.GetStringAsync("/Admin"));
    }

    [Fact]
    public async Task PostedPageGetsItsStoreUrlsFromTheCdns()
    {
        // Adds the gzip handler for paths the host does not serve, such as /page.gz.
        using var host = Host(services => services.AddSingleton<IStartupFilter, GzipPage>());
        var client = await WithSettingsAsync(host, AllOn());

        var page = await PostAsync(client, "/");

        Assert.Contains("<link href=\"https://css.cdn.test/css/site.css\" rel=\"stylesheet\" /><script src=\"https://js.cdn.test/js/app.js\">", page);
        Assert.Contains("<img src=\"https://img.cdn.test/images/banner.jpg\"", page);
        Assert.Contains("<img src=\"https://img.cdn.test/images/logo.png\"", page);
        Assert.Contains("<img src=https://img.cdn.test/images/unquoted.jpg alt=unquoted>", page);
        // Anchors, iframes, absolute URLs and protocol-relative URLs keep their values.
        Assert.Contains("<a href=\"/cart\">", page);
        Assert.Contains("<img src=\"https://other.example/x.png\"", page);
        Assert.Contains("<img src=\"//other.example/y.png\"", page);
        Assert.Contains("<iframe src=\"/video\">", page);

        var compressed = await (await client.PostAsync("/page.gz", null)).Content.ReadAsStreamAsync();
        // The gzip-encoded body passes through unchanged and decompresses to the original Html.
        Assert.Equal(GzipPage.Html, await new StreamReader(new GZipStream(compressed, CompressionMode.Decompress)).ReadToEndAsync());
    }

    [Fact]
    public async Task GetsDisabledPluginAndSwitchedOffKindsLeaveTheirTagsAlone()
    {
        using var host = Host();
        var settings = host.Services.GetRequiredService<ISettingService>();
        var client = await WithSettingsAsync(host, AllOn());
        const string untouched = "<link href=\"/css/site.css\" rel=\"stylesheet\" /><script src=\"/js/app.js\">";

        // A GET response is not rewritten even with every switch on.
        Assert.Contains(untouched, await client.GetStringAsync("/"));

        var disabled = AllOn();
        disabled.Enable = false;
        await settings.SaveSettingAsync(disabled);
        // With Enable false, posted pages stay untouched.
        Assert.Contains(untouched, await PostAsync(client, "/"));

        // With only JS on, the script tag changes while the link and img tags keep their relative
        // URLs.
        await settings.SaveSettingAsync(new CDNSettings { Enable = true, EnableCDNJS = true, CDNJSUrl = "https://js.cdn.test/" });
        var jsOnly = await PostAsync(client, "/");
        Assert.Contains("<link href=\"/css/site.css\" rel=\"stylesheet\" /><script src=\"https://js.cdn.test/js/app.js\">", jsOnly);
        Assert.Contains("<img src=\"/images/banner.jpg\"", jsOnly);
    }

    [Fact]
    public async Task PostedJsFileGetsItsThemesUrlsFromThePictureCdn()
    {
        using var host = Host();
        var client = await WithSettingsAsync(host, AllOn());

        // A posted JS file gets the picture CDN, not the JS CDN, in front of its /Themes path.
        Assert.Equal("var logo = \"https://img.cdn.test/Themes/DefaultClean/Content/images/logo.png\";", await PostAsync(client, "/js/app.js"));
    }

    [Fact]
    public async Task PictureUrlsPointAtThePictureCdnWhileItIsOn()
    {
        using var host = Host();
        var client = await WithSettingsAsync(host, AllOn());
        Assert.Contains("<img src=\"https://img.cdn.test/images/thumbs/0000001_sample-product.jpeg\"", await client.GetStringAsync("/"));

        var pictureOff = AllOn();
        pictureOff.EnableCDNPicture = false;
        await host.Services.GetRequiredService<ISettingService>().SaveSettingAsync(pictureOff);
        Assert.Contains("<img src=\"http://localhost/images/thumbs/0000001_sample-product.jpeg\"", await client.GetStringAsync("/"));
    }

    [Fact]
    public async Task AzureBlobPictureUrlsPointAtThePictureCdn()
    {
        // With Azure blob storage enabled, picture URLs are the CDN base plus the file name,
        // without the images/thumbs path.
        using var host = Host(null, ("AzureBlobConfig:Enabled", "true"));
        var client = await WithSettingsAsync(host, AllOn());

        Assert.Contains("<img src=\"https://img.cdn.test/0000001_sample-product.jpeg\"", await client.GetStringAsync("/"));
    }
}
