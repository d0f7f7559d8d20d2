/*
 * Connects the plugin to the admin area. It supplies the configuration page URL and, for users
 * allowed to manage settings, adds a CDN menu group with one settings entry to the admin site map.
 * On install it loads locale resources and saves a CDNSettings record with the feature off, then
 * calls the base install. Uninstall removes those resources and the settings, then calls the base
 * uninstall.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Misc.CDNConnector
{
    /// <summary>
    /// CDNConnector plugin
    /// </summary>
    public class CDNConnectorPlugin : BasePlugin, IMiscPlugin, IAdminMenuPlugin
    {
        #region Fields
        /// <summary>
        /// Used only by ManageSiteMapAsync to decide whether the menu is added at all.
        /// </summary>
        private readonly IPermissionService _permissionService;
        private readonly ISettingService _settingService;
        private readonly IWebHelper _webHelper;
        #endregion

        #region Ctor

        public CDNConnectorPlugin(
            IPermissionService permissionService,
            ISettingService settingService,
            IWebHelper webHelper)
        {
            _permissionService = permissionService;
            _settingService = settingService;
            _webHelper = webHelper;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets a configuration page URL
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            // The store location and the route name are joined with nothing between them, so the
            // constant must already work as a path suffix.
            return $"{_webHelper.GetStoreLocation()}{CDNClientDefaults.ConfigurationRouteName}";
        }

        /// <summary>
        /// Configure CDN menu
        /// </summary>
        /// <param name="rootNode">The root node</param>
        public async Task ManageSiteMapAsync(SiteMapNode rootNode)
        {
            // Users without ManageSettings leave the site map unchanged.
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return;

            // Resolved from the engine container on each call instead of being injected through
            // the constructor.
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();

            //"CDNServicesMenu" SystemName
            var cdnServicesNode = rootNode.ChildNodes.FirstOrDefault(x => x.SystemName == "CDNServicesMenu");

            // A child of the root that already has this system name is reused; only when none
            // exists is a new group node, with no controller or action, created and appended.
            if (cdnServicesNode == null)
            {
                cdnServicesNode = new SiteMapNode
                {
                    Title = "CDN插件",
                    ControllerName = string.Empty,
                    ActionName = string.Empty,
                    Visible = true,
                    RouteValues = new RouteValueDictionary { { "area", null } },
                    SystemName = "CDNServicesMenu",
                    IconClass = "fas fa-cloud"
                };

                rootNode.ChildNodes.Add(cdnServicesNode);
            }

            // The settings entry navigates by its Url, and its title comes from a localization
            // resource lookup.
            var cdnSettingNode = new SiteMapNode
            {
                Title = await localizationService.GetResourceAsync("啓用CDN"),
                ControllerName = string.Empty,
                ActionName = string.Empty,
                Url = "~/Admin/CDNSetting",
                Visible = true,
                RouteValues = new RouteValueDictionary { { "area", null } },
                SystemName = "CDNSettingMenu",
                IconClass = "fas fa-link"
            };

            cdnServicesNode.ChildNodes.Add(cdnSettingNode);
            // Re-sorts the group's children by title after the add, so an entry's position follows
            // its title rather than insertion order.
            cdnServicesNode.ChildNodes = cdnServicesNode.ChildNodes.OrderBy(p => p.Title).ToList();
        }

        /// <summary>
        /// Install plugin
        /// </summary>
        public override async Task InstallAsync()
        {
            //locales
            await Logger.InstallLocaleResources.InstallAsync();

            // Only these three values are set; the other properties keep their defaults, false for
            // the switches and null for the URLs.
            await _settingService.SaveSettingAsync(new CDNSettings
            {
                Enable = false,
                SerialNumber = "",
                showDebugInfo = false
            });

            await base.InstallAsync();
        }

        /// <summary>
        /// Uninstall the plugin
        /// </summary>
        public override async Task UninstallAsync()
        {
            //locales
            await Logger.InstallLocaleResources.UnInstallAsync("CDNConnector");

            //settings
            await _settingService.DeleteSettingAsync<CDNSettings>();

            await base.UninstallAsync();
        }


        #endregion
    }
}
