/*
 * Serves the admin configuration page of the CDN connector plugin. The GET Configure action loads
 * CDNSettings for the active store scope and maps them to ConfigureModel. It marks which values a
 * specific store overrides and adds warnings about the picture service and the TestDataPlugin
 * state. The POST Configure action maps the submitted model back onto the settings, normalizes the
 * three CDN URLs, saves each value, clears caches and then renders the page again through the GET
 * action. Two more actions clear or download the DebugLogger file, and every action first checks
 * the ManageSettings permission.
 */
using MelveVo.Plugin.Misc.CDNConnector.Logger;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Microsoft.AspNetCore.StaticFiles;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Caching;
using MelveVo.Plugin.Misc.CDNConnector.Models;
using MelveVo.Plugin.Misc.CDNConnector.Services;
using static System.Net.Mime.MediaTypeNames;
using System.Linq.Expressions;
using System.IO;

namespace MelveVo.Plugin.Misc.CDNConnector.Controllers
{
    [AuthorizeAdmin]
    [Area(AreaNames.ADMIN)]
    public class CDNConnectorSettingsController : BasePluginController
    {
        private readonly IStoreService _storeService;
        private readonly ISettingService _settingService;
        private readonly IPermissionService _permissionService;
        private readonly ICustomerActivityService _customerActivityService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IPictureService _pictureService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        /// <summary>
        /// Created in the constructor rather than injected; it supplies IsRegisted, StoreUrl and
        /// IsExpired for the page, and RefreshRegisterAsync after a save.
        /// </summary>
        private readonly TestDataPlugin _informationPlugin;

        /// <summary>
        /// Set to false in the constructor and passed to the DebugLogger, so every instance of this
        /// controller builds its logger with false.
        /// </summary>
        private bool showDebugInfo;

        /// <summary>
        /// Shared by ClearLogFile and GetLogFile, which act on the file path this logger reports.
        /// </summary>
        private DebugLogger debugLogger;

        public CDNConnectorSettingsController(ISettingService settingService,IPermissionService permissionService, ICustomerActivityService customerActivityService,
            ILocalizationService localizationService,INotificationService notificationService,IStoreService storeService,
            IPictureService pictureService,IWorkContext workContext, IStoreContext storeContext)
        {
            _permissionService = permissionService;
            _settingService = settingService;
            _customerActivityService = customerActivityService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _storeService = storeService;
            _pictureService = pictureService;
            _workContext = workContext;
            _storeContext = storeContext;
            _informationPlugin = new TestDataPlugin();



            showDebugInfo = false;
            debugLogger = new DebugLogger(showDebugInfo);
        }


        #region private methods
        /// <summary>
        /// Persisting by default keeps the message for the next request, so it still shows after a
        /// redirect.
        /// </summary>
        private void ErrorNotification(string message,bool persistForTheNextRequest = true)
        {
            _notificationService.ErrorNotification(message : message,persistForTheNextRequest : persistForTheNextRequest);
        }

        private void SuccessNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.SuccessNotification(message: message, persistForTheNextRequest: persistForTheNextRequest);
        }

        /// <summary>
        /// Trims surrounding spaces and ensures a trailing slash, for example " cdn/img " becomes
        /// "cdn/img/" while "cdn/" stays as it is. Null, empty or whitespace-only input is returned
        /// unchanged. The loop appends at most one slash, because after one append the string ends
        /// with "/".
        /// </summary>
        private string TrimStringWithSlash(string input)
        {
            if (!string.IsNullOrWhiteSpace(input))
            {
                input = input.Trim();

                while(!input.EndsWith(@"/")){
                    input += @"/";
                }
                return input;
            }

            return input;
        }

        /// <summary>
        /// Together with GetPluginFolder this yields "~/Plugins/MelveVo.Plugin.Misc.CDNConnector",
        /// to which the view path is appended.
        /// </summary>
        private string Path2Virtual(string path)
        {
            return @"~/" + path;
        }

        protected string GetPluginFolder()
        {
            return "Plugins/MelveVo.Plugin.Misc.CDNConnector";
        }
        #endregion

        #region Methods

        [HttpPost]
        public virtual async Task<IActionResult> Configure(ConfigureModel model)
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // An invalid post re-renders through the GET action, which builds its model from the
            // stored settings, not from the posted values.
            if (!ModelState.IsValid)
                return await Configure();

            //load settings for a chosen store scope
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var _setting = await _settingService.LoadSettingAsync<CDNSettings>(storeScope);

            // Copies the model's values onto the loaded settings; the three URLs are then
            // overwritten with their normalized forms.
            _setting = model.ToSettings<CDNSettings, ConfigureModel>(_setting);

            _setting.CDNPictureUrl = TrimStringWithSlash(model.CDNPictureUrl);
            _setting.CDNCSSUrl = TrimStringWithSlash(model.CDNCSSUrl);
            _setting.CDNJSUrl = TrimStringWithSlash(model.CDNJSUrl);


            // These two values are saved without a store id, so they are shared by all stores.
            // Passing clearCache false on every save defers cache clearing to a single call after
            // all saves.
            await _settingService.SaveSettingAsync(_setting, setting => setting.showDebugInfo, clearCache: false);

            await _settingService.SaveSettingAsync(_setting, setting => setting.SerialNumber, clearCache: false);


            // When a specific store is in scope and its override box is unchecked, nopCommerce
            // deletes that store's value so the store falls back to the shared one; at scope 0 the
            // value is saved as shared.
            await _settingService.SaveSettingOverridablePerStoreAsync(_setting, setting => setting.Enable, model.Enable_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(_setting, setting => setting.EnableCDNPicture, model.EnableCDNPicture_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(_setting, setting => setting.CDNPictureUrl, model.CDNPictureUrl_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(_setting, setting => setting.EnableCDNCSS, model.EnableCDNCSS_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(_setting, setting => setting.CDNCSSUrl, model.CDNCSSUrl_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(_setting, setting => setting.EnableCDNJS, model.EnableCDNJS_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(_setting, setting => setting.CDNJSUrl, model.CDNJSUrl_OverrideForStore, storeScope, false);

            //now clear settings cache
            await _settingService.ClearCacheAsync();
            // Refreshes the registration state before the page reads IsRegisted and StoreUrl from
            // it again.
            await _informationPlugin.RefreshRegisterAsync();
            // The static cache is cleared as well, so entries built from the old settings are not
            // served again.
            await  EngineContext.Current.Resolve<IStaticCacheManager>().ClearAsync();
            var message = await _localizationService.GetResourceAsync("Admin.Plugins.Saved");
            SuccessNotification(message);

            // Goes through the GET action, which repeats the permission check and rebuilds the
            // model from what was just saved.
            return  await Configure();
        }

        public async Task<IActionResult> Configure()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // Locale resources are updated on every load, before any resource string on this page
            // is read.
            await InstallLocaleResources.UpdateAsync();

            //load settings for a chosen store scope
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var _setting = await _settingService.LoadSettingAsync<CDNSettings>(storeScope);

            var model = _setting.ToSettingsModel<ConfigureModel>();

            model.ActiveStoreScopeConfiguration = storeScope;
            // Scope 0 means all stores; override flags only apply to a specific store, so they
            // stay at their defaults otherwise.
            if (storeScope > 0)
            {
                model.Enable_OverrideForStore = await _settingService.SettingExistsAsync(_setting, x => x.Enable, storeScope);

                model.EnableCDNPicture_OverrideForStore = await _settingService.SettingExistsAsync(_setting, x => x.EnableCDNPicture, storeScope);
                model.CDNPictureUrl_OverrideForStore = await _settingService.SettingExistsAsync(_setting, x => x.CDNPictureUrl, storeScope);

                model.EnableCDNCSS_OverrideForStore = await _settingService.SettingExistsAsync(_setting, x => x.EnableCDNCSS, storeScope);
                model.CDNCSSUrl_OverrideForStore = await _settingService.SettingExistsAsync(_setting, x => x.CDNCSSUrl, storeScope);

                model.EnableCDNJS_OverrideForStore = await _settingService.SettingExistsAsync(_setting, x => x.EnableCDNJS, storeScope);
                model.CDNJSUrl_OverrideForStore = await _settingService.SettingExistsAsync(_setting, x => x.CDNJSUrl, storeScope);
            }

            model.IsRegisted = _informationPlugin.IsRegisted;
            model.StoreUrl = _informationPlugin.StoreUrl;
            // Warns when the resolved picture service is neither of the plugin's two picture
            // services; the resource text receives the actual service's full type name as its
            // format argument.
            if(! (_pictureService is CDNPictureService || _pictureService is CDNAzurePictureService))
            {
                var message = await _localizationService.GetResourceAsync("Plugins.MelveVo.Misc.CDNConnector.UnMatchPictureReplacedService");
                ErrorNotification(string.Format(message, _pictureService.GetType().FullName),true);

            }

            // Adds licence messages after the picture-service warning, so both can appear
            // together.
            await InformationPlugin();

            return View(Path2Virtual(GetPluginFolder()) + @"/Views/Configure.cshtml",model);
        }

        public async Task<IActionResult> ClearLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            debugLogger.ClearLogFile();
            return RedirectToAction(nameof(Configure), "CDNConnectorSettings", new { area = AreaNames.ADMIN });
        }



        public async Task<IActionResult> GetLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageSettings))
                return AccessDeniedView();

            // A null result means there is nothing to download, and the action redirects back to
            // the page.
            var content = await debugLogger.ReadAllBytesAsync();

            var provider = EngineContext.Current.Resolve<INopFileProvider>();
            if (content != null)
            {
                // The download name is the file name part of the logger's own log path.
                return File(content, MimeTypes.TextPlain, provider.GetFileName(debugLogger.GetLogFilePath()));
            }

            return RedirectToAction(nameof(Configure), "CDNConnectorSettings", new { area = AreaNames.ADMIN });
        }
        #endregion

        #region private methods

        private async Task InformationPlugin()
        {
            // Expiry is checked first, so an expired plugin shows only the expiry message even
            // when it is also unregistered.
            if (_informationPlugin.IsExpired)
            {
                var message = await _localizationService.GetResourceAsync("Plugins.MelveVo.Misc.CDNConnector.LicenseExpiredError");
                ErrorNotification(message,true);
            }
            else if (!_informationPlugin.IsRegisted)
            {
                var message = await _localizationService.GetResourceAsync("Plugins.MelveVo.Misc.CDNConnector.LicenseNotCheckError");
                ErrorNotification(message, true);
            }
            else
            {
                return;
            }
        }
        #endregion

    }
}
