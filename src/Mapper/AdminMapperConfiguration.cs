/*
 * Defines the AutoMapper maps in both directions between the plugin's CDN settings and its
 * configuration model, registered as an ordered mapper profile with order 0. The settings-to-model
 * map ignores the store-scope, store URL, registration and per-store override members, so this map
 * leaves them unset.
 */
using AutoMapper;
using MelveVo.Plugin.Misc.CDNConnector.Models;
using Nop.Core.Infrastructure.Mapper;
using Nop.Web.Areas.Admin.Infrastructure.Mapper.Extensions;

namespace MelveVo.Plugin.Misc.CDNConnector.Mapper;

/// <summary>
/// Represents AutoMapper configuration for plugin models
/// </summary>
public class AdminMapperConfiguration : Profile, IOrderedMapperProfile
{
    #region Ctor

    public AdminMapperConfiguration()
    {
        // Ignoring these model members stops AutoMapper from looking for settings members of the
        // same names; without the ignores, configuration validation reports them as unmapped.
        CreateMap<CDNSettings, ConfigureModel>()
            .ForMember(model => model.ActiveStoreScopeConfiguration, options => options.Ignore())
            .ForMember(model => model.StoreUrl, options => options.Ignore())
            .ForMember(model => model.IsRegisted, options => options.Ignore())
            .ForMember(model => model.Enable_OverrideForStore, options => options.Ignore())
            .ForMember(model => model.EnableCDNPicture_OverrideForStore, options => options.Ignore())
            .ForMember(model => model.CDNPictureUrl_OverrideForStore, options => options.Ignore())
            .ForMember(model => model.EnableCDNCSS_OverrideForStore, options => options.Ignore())
            .ForMember(model => model.CDNCSSUrl_OverrideForStore, options => options.Ignore())
            .ForMember(model => model.EnableCDNJS_OverrideForStore, options => options.Ignore())
            .ForMember(model => model.CDNJSUrl_OverrideForStore, options => options.Ignore());

        // This map lists no ignores, so every settings member needs a matching model member.
        CreateMap<ConfigureModel, CDNSettings>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Order of this mapper implementation
    /// </summary>
    public int Order => 0;

    #endregion
}
