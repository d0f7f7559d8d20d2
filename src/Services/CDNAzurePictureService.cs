/*
 * Rewrites picture URLs from the Azure-backed picture service so they point at a configured CDN
 * address. The base class first builds the URL as usual, and then the host part is swapped for the
 * CDN address. The prefix to swap comes from the base thumbnail-path method. The debug flag is
 * read once from the settings at construction, and it controls whether the prefix and URL are
 * logged.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.CDNConnector.Logger;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Media;
using Nop.Services.Seo;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.CDNConnector.Services;

public class CDNAzurePictureService : AzurePictureService
{
    private readonly CDNSettings _cdnSettings;

    private DebugLogger _logger;

    protected bool showDebugInfo;

    public CDNAzurePictureService(AppSettings appSettings, IDownloadService downloadService, IHttpContextAccessor httpContextAccessor, INopFileProvider fileProvider, IProductAttributeParser productAttributeParser, IRepository<Picture> pictureRepository, IRepository<PictureBinary> pictureBinaryRepository, IRepository<ProductPicture> productPictureRepository, ISettingService settingService, IStaticCacheManager staticCacheManager, IUrlRecordService urlRecordService, IWebHelper webHelper, MediaSettings mediaSettings, CDNSettings cdnSettings)
        : base(appSettings, downloadService, httpContextAccessor, fileProvider, productAttributeParser, pictureRepository, pictureBinaryRepository, productPictureRepository, settingService, staticCacheManager, urlRecordService, webHelper, mediaSettings)
    {
        _cdnSettings = cdnSettings;
        // The flag is copied once, so a later change to the setting only takes effect for
        // instances created after it.
        showDebugInfo = _cdnSettings.showDebugInfo;
        _logger = new DebugLogger(showDebugInfo);
    }

    private async Task LogDebugAsync(string message)
    {
        if (showDebugInfo)
        {
            await _logger.LogMessageAsync(message);
        }
    }

    /// <summary>
    /// Returns the URL unchanged unless the connector, CDN pictures and a non-blank CDN address are
    /// all set.
    /// </summary>
    private async Task<string> GetCdnPictureUrlAsync(string pictureUrl)
    {
        if (!_cdnSettings.Enable || !_cdnSettings.EnableCDNPicture || string.IsNullOrWhiteSpace(_cdnSettings.CDNPictureUrl))
        {
            return pictureUrl;
        }
        // With an empty file name, the base method yields just the thumbnail location prefix that
        // picture URLs begin with.
        string storeLocal = await base.GetThumbLocalPathAsync("");
        if (string.IsNullOrWhiteSpace(storeLocal))
        {
            // Fallback: a dummy file name is resolved and then cut back out, which leaves only the
            // location part of the path.
            storeLocal = await base.GetThumbLocalPathAsync("/store/picture/");
            storeLocal = storeLocal.Replace("/store/picture/", "");
        }
        if (showDebugInfo)
        {
            await LogDebugAsync("Store [" + storeLocal + "], Picture: [" + pictureUrl);
        }
        // Without the blank check, an empty prefix would match every URL.
        if (!string.IsNullOrWhiteSpace(storeLocal) && pictureUrl.StartsWith(storeLocal))
        {
            return pictureUrl.Replace(storeLocal, _cdnSettings.CDNPictureUrl);
        }
        return pictureUrl;
    }

    public async override Task<(string url, Picture picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null, PictureType defaultPictureType = PictureType.Entity)
    {
        var result = await base.GetPictureUrlAsync(picture, targetSize, showDefaultPicture, storeLocation, defaultPictureType);
        // The picture half of the tuple is kept as the base returned it, and only the URL is
        // rewritten.
        result.url = await GetCdnPictureUrlAsync(result.url);
        return result;
    }
}
