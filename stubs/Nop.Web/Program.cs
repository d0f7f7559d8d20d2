// Stand-in for nopCommerce's Nop.Web host: it does nopCommerce's part for the plugin and no more. It registers the
// stand-in services of stubs/Nop, runs the plugin's startups, routes, mapper profiles, event consumers and views
// (compiled at run time from Plugins/<plugin>/), and serves /Admin and a small sample store at /, /css/…, /js/….
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using AutoMapper;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.WebEncoders;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Media;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.Mapper;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework.Menu;
using Nop.Web.Framework.Mvc.Routing;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
// Single() stops the host at start unless Plugins/ holds exactly one folder, whereas nopCommerce
// loads every plugin it finds there.
var pluginFolder = Directory.GetDirectories(Path.Combine(builder.Environment.ContentRootPath, "Plugins")).Single();
var descriptor = JsonDocument.Parse(File.ReadAllText(Path.Combine(pluginFolder, "plugin.json"))).RootElement;
var plugin = Assembly.Load(Path.GetFileNameWithoutExtension(descriptor.GetProperty("FileName").GetString()));
var pluginType = plugin.GetTypes().Single(type => type.IsSubclassOf(typeof(BasePlugin)));
IEnumerable<T> PluginInstances<T>() => plugin.GetTypes().Where(type => typeof(T).IsAssignableFrom(type) && !type.IsAbstract).Select(type => (T)Activator.CreateInstance(type));

//stand-in services: the stores of settings and resources kept for the host's life, then each class of stubs/Nop
//for the interface of its name (I + class name)
Singleton<AppSettings>.Instance = new AppSettings(builder.Configuration);
services.AddSingleton(Singleton<AppSettings>.Instance);
services.AddHttpContextAccessor();
services.AddSingleton<ISettingService, SettingService>();
services.AddSingleton<ILocalizationService, LocalizationService>();
foreach (var type in typeof(WebHelper).Assembly.GetTypes().Where(type => type.IsClass && !type.IsAbstract))
    foreach (var service in type.GetInterfaces().Where(service => service.Name == "I" + type.Name))
        services.TryAddScoped(service.IsGenericType ? service.GetGenericTypeDefinition() : service, type);
foreach (var type in plugin.GetTypes().Concat(typeof(WebHelper).Assembly.GetTypes()).Where(type => typeof(ISettings).IsAssignableFrom(type) && type.IsClass))
    services.AddScoped(type, provider => provider.GetRequiredService<ISettingService>().LoadSettingAsync(type, provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result.Id).Result);
foreach (var type in plugin.GetTypes())
    foreach (var consumer in type.GetInterfaces().Where(service => service.IsGenericType && service.GetGenericTypeDefinition() == typeof(IConsumer<>)))
        services.AddScoped(consumer, type);
AutoMapperConfiguration.Init(new MapperConfiguration(config =>
{
    foreach (var profile in PluginInstances<IOrderedMapperProfile>().OrderBy(profile => profile.Order))
        config.AddProfile((Profile)profile);
}));

var startups = PluginInstances<INopStartup>().OrderBy(startup => startup.Order).ToList();
foreach (var startup in startups)
    startup.ConfigureServices(services, builder.Configuration);
services.Configure<WebEncoderOptions>(options => options.TextEncoderSettings = new TextEncoderSettings(UnicodeRanges.All));
services.AddControllersWithViews().AddApplicationPart(plugin).AddRazorRuntimeCompilation();

var app = builder.Build();
EngineContext.Current.ServiceProvider = app.Services;
foreach (var startup in startups)
    startup.Configure(app);
foreach (var routeProvider in PluginInstances<IRouteProvider>().OrderByDescending(routeProvider => routeProvider.Priority))
    routeProvider.RegisterRoutes(app);
app.MapControllerRoute("areaRoute", "{area:exists}/{controller}/{action}");

//admin: the plugin with its install state, configuration link, menu and system warnings
var installed = false;
BasePlugin Plugin(HttpContext context) => (BasePlugin)ActivatorUtilities.CreateInstance(context.RequestServices, pluginType);
string Menu(SiteMapNode node) => "<ul>" + string.Concat(node.ChildNodes.Where(child => child.Visible)
    .Select(child => $"<li><a href=\"{child.Url?.TrimStart('~')}\">{WebUtility.HtmlEncode(child.Title)}</a>{Menu(child)}</li>")) + "</ul>";

app.MapGet("/Admin", async context =>
{
    var html = new StringBuilder($"<h1>{WebUtility.HtmlEncode(descriptor.GetProperty("FriendlyName").GetString())}</h1>");
    html.Append($"<form method=\"post\" action=\"/Admin/{(installed ? "Uninstall" : "Install")}\"><button>{(installed ? "Uninstall" : "Install")}</button></form>");
    if (installed)
    {
        var pluginInstance = Plugin(context);
        html.Append($"<p><a href=\"{pluginInstance.GetConfigurationPageUrl()}\">Configure</a></p>");
        var rootNode = new SiteMapNode();
        if (pluginInstance is IAdminMenuPlugin menuPlugin)
            await menuPlugin.ManageSiteMapAsync(rootNode);
        html.Append("<nav>" + Menu(rootNode) + "</nav>");
        var warnings = new SystemWarningCreatedEvent();
        foreach (var consumer in context.RequestServices.GetServices<IConsumer<SystemWarningCreatedEvent>>())
            await consumer.HandleEventAsync(warnings);
        foreach (var warning in warnings.SystemWarnings)
            html.Append($"<p class=\"{warning.Level}\">{(warning.DontEncode ? warning.Text : WebUtility.HtmlEncode(warning.Text))}</p>");
    }
    await Results.Content(html.ToString(), "text/html; charset=utf-8").ExecuteAsync(context);
});
app.MapPost("/Admin/Install", async context =>
{
    await Plugin(context).InstallAsync();
    // The install state lives only in this variable: it starts false on every run and nothing is
    // written to disk, whereas nopCommerce records installed plugins in a file under App_Data and
    // keeps them across restarts.
    installed = true;
    context.Response.Redirect("/Admin");
});
app.MapPost("/Admin/Uninstall", async context =>
{
    await Plugin(context).UninstallAsync();
    installed = false;
    context.Response.Redirect("/Admin");
});

//sample store, for GET and POST alike
string[] methods = ["GET", "POST"];
app.MapMethods("/", methods, async (IPictureService pictureService, IWebHelper webHelper) =>
{
    var (pictureUrl, _) = await pictureService.GetPictureUrlAsync(new Picture { Id = 1, SeoFilename = "sample-product" });
    return Results.Content($"""
        <html><head><link href="/css/site.css" rel="stylesheet" /><script src="/js/app.js"></script><script>new Image().src = "/images/pixel.gif";</script></head>
        <body><a href="/cart">Cart</a> <img src="{pictureUrl}" alt="product" /> <img src="/images/banner.jpg" alt="banner" />
        <img src="https://other.example/x.png" alt="other" /> <img src="{webHelper.GetStoreLocation()}images/logo.png" alt="logo" />
        <img src=/images/unquoted.jpg alt=unquoted> <img src="//other.example/y.png" alt="protocol-relative" /> <iframe src="/video"></iframe></body></html>
        """, "text/html; charset=utf-8");
});
app.MapMethods("/css/{**file}", methods, () => Results.Content("body { background: #fff url(\"/Themes/DefaultClean/Content/images/bg.png\"); }", "text/css"));
app.MapMethods("/js/{**file}", methods, (IWebHelper webHelper) =>
    Results.Content($"var logo = \"{webHelper.GetStoreLocation()}Themes/DefaultClean/Content/images/logo.png\";", "text/javascript"));

app.Run();
