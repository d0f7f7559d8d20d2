using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.CDNConnector.Infrastructure;

/// <summary>
/// Represents plugin route provider
/// </summary>
public class RouteProvider : IRouteProvider
{
    /// <summary>
    /// Register routes
    /// </summary>
    /// <param name="endpointRouteBuilder">Route builder</param>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        // The route name and pattern are the same constant that GetConfigurationPageUrl appends.
        // Changing it moves both the link and the route together.
        endpointRouteBuilder.MapControllerRoute(CDNClientDefaults.ConfigurationRouteName, CDNClientDefaults.ConfigurationRouteName,
            new { controller = "CDNConnectorSettings", action = "Configure", area = AreaNames.ADMIN });
    }

    /// <summary>
    /// Gets a priority of route provider
    /// </summary>
    public int Priority => 0;
}
