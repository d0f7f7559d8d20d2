// Stand-in for nopCommerce's Nop.Web.Framework and the admin area types of Nop.Web: only what the plugin uses.
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.Mapper;
using Nop.Services.Localization;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BasePluginController : Controller
    {
        /// <summary>
        /// Answers 403 Forbidden, whereas nopCommerce redirects to its admin access-denied page.
        /// </summary>
        protected virtual IActionResult AccessDeniedView() => StatusCode(StatusCodes.Status403Forbidden);
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>The admin is signed in here: nothing to check</summary>
    public class AuthorizeAdminAttribute : Attribute { }
}

namespace Nop.Web.Framework.Menu
{
    public class SiteMapNode
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string ControllerName { get; set; }
        public string ActionName { get; set; }
        public RouteValueDictionary RouteValues { get; set; }
        public string Url { get; set; }
        public IList<SiteMapNode> ChildNodes { get; set; } = new List<SiteMapNode>();
        public string IconClass { get; set; }
        public bool Visible { get; set; }
    }

    public interface IAdminMenuPlugin
    {
        Task ManageSiteMapAsync(SiteMapNode rootNode);
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name taken from the locale resource of that key</summary>
    public class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
    {
        public override string DisplayName => EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(DisplayNameValue).Result;
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Warning,
        Fail
    }

    public class SystemWarningModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}

namespace Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions
{
    public static class MappingExtensions
    {
        public static TModel ToSettingsModel<TModel>(this ISettings settings) => AutoMapperConfiguration.Mapper.Map<TModel>(settings);

        public static TSettings ToSettings<TSettings, TModel>(this TModel model, TSettings settings) => AutoMapperConfiguration.Mapper.Map(model, settings);
    }
}
