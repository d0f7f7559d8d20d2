/*
 * Adds a warning to the admin system-warnings list when the plugin's status object reports expiry
 * or no registration. A new TestDataPlugin is created for each event. Its status decides which
 * localized message is used, and that message is prefixed with the plugin system name.
 */
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Web.Areas.Admin.Models.Common;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.CDNConnector
{
    /// <summary>
    /// Represents a "system warning created" event consumer
    /// </summary>
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        private readonly ILocalizationService _localizationService;

        public SystemWarningCreatedEventConsumer(ILocalizationService localizationService)
        {
            _localizationService = localizationService;
        }

        /// <summary>
        /// Handle "system warning created" event message
        /// </summary>
        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            // An empty message means no warning is added.
            string msg = "";
            var tmpTestDataPlugin = new MelveVo.Plugin.Misc.CDNConnector.Logger.TestDataPlugin();

            // Expiry is checked first, and registration is checked only if the plugin is not
            // expired, so one event yields at most one warning.
            if (tmpTestDataPlugin.IsExpired)
            {
                msg = await _localizationService.GetResourceAsync("PluginMelveVo.CDNConnector.CDNConnector.Expired");
            }
            else if (!tmpTestDataPlugin.IsRegisted)
            {
                msg = await _localizationService.GetResourceAsync("PluginMelveVo.CDNConnector.CDNConnector.NotRegisted");
            }

            if (!string.IsNullOrEmpty(msg))
            {
                // DontEncode is set so that the text is passed on without HTML encoding.
                eventMessage.SystemWarnings.Add(new SystemWarningModel
                {
                    Level = SystemWarningLevel.Warning,
                    Text = MelveVo.Plugin.Misc.CDNConnector.Logger.PluginLog.SystemName + " - " + msg,
                    DontEncode = true
                });
            }
        }
    }
}
