/*
 * Carries the CDN connector's settings between the admin configuration form and the code that
 * loads and saves them, as a record deriving from BaseNopModel. Enable and the picture, CSS and JS
 * settings each pair with a boolean _OverrideForStore flag. ActiveStoreScopeConfiguration holds
 * the store scope that those flags refer to. Labels come from the resource keys in the attributes.
 */
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.CDNConnector.Models {
    public record CDNSettingsModel : BaseNopModel, ISettingsModel {

        public int ActiveStoreScopeConfiguration { get; set; }


        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.CDNConnector.Enable")]
        public bool Enable { get; set;  }
        /// <summary>
        /// Marks whether Enable holds a store-specific value for the active scope; each flag below
        /// works the same way for its setting.
        /// </summary>
        public bool Enable_OverrideForStore { get; set; }


        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.CDNConnector.EnableCDNPicture")]
        public bool EnableCDNPicture { get; set; }
        public bool EnableCDNPicture_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.CDNConnector.CDNPictureUrl")]
        public string CDNPictureUrl { get; set; }
        public bool CDNPictureUrl_OverrideForStore { get; set; }


        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.CDNConnector.EnableCDNCSS")]
        public bool EnableCDNCSS { get; set; }
        public bool EnableCDNCSS_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.CDNConnector.CDNCSSUrl")]
        public string CDNCSSUrl { get; set; }
        public bool CDNCSSUrl_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.CDNConnector.EnableCDNJS")]
        public bool EnableCDNJS { get; set; }
        public bool EnableCDNJS_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.CDNConnector.CDNJSUrl")]
        public string CDNJSUrl { get; set; }
        public bool CDNJSUrl_OverrideForStore { get; set; }



        /// <summary>
        /// Unlike the settings above, this and the remaining properties have no per-store override
        /// flag.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.CDNConnector.SerialNumber")]
        public string SerialNumber { get; set; }




        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.CDNConnector.showDebugInfo")]
        public bool showDebugInfo { get; set; }


        public bool IsRegisted { get; set; }


        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.CDNConnector.StoreUrl")]
        public string StoreUrl { get; set; } = null;




    }
}
