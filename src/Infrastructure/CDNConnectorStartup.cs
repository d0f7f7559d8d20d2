/*
 * Adds CDNConnectorMiddleware to the nopCommerce request pipeline through INopStartup, registering
 * no services of its own.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.CDNConnector.Infrastructure;

/// <summary>
/// Represents startup extensions
/// </summary>
public class CDNConnectorStartup : INopStartup {
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration) {
    }

    public void Configure(IApplicationBuilder application) {
        application.UseMiddleware<CDNConnectorMiddleware>();
    }

    /// <summary>
    /// Startups are applied by ascending Order, which positions this middleware among the others.
    /// </summary>
    public int Order => 300;
}
