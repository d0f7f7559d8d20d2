/*
 * Points pictures from the default picture service at a CDN by replacing the store location given
 * to the base URL builder. No URL is rewritten afterwards. When the connector, CDN pictures and a
 * non-blank CDN address are all set, the base method builds the URL against the CDN address.
 * Otherwise the call passes through unchanged.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Nop.Core;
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

public class CDNPictureService : PictureService
{
    private readonly CDNSettings _cdnSettings;

    public CDNPictureService(IDownloadService downloadService, IHttpContextAccessor httpContextAccessor, INopFileProvider fileProvider, IProductAttributeParser productAttributeParser, IRepository<Picture> pictureRepository, IRepository<PictureBinary> pictureBinaryRepository, IRepository<ProductPicture> productPictureRepository, ISettingService settingService, IUrlRecordService urlRecordService, IWebHelper webHelper, MediaSettings mediaSettings, CDNSettings cdnSettings)
        : base(downloadService, httpContextAccessor, fileProvider, productAttributeParser, pictureRepository, pictureBinaryRepository, productPictureRepository, settingService, urlRecordService, webHelper, mediaSettings)
    {
        _cdnSettings = cdnSettings;
    }

    public async override Task<(string url, Picture picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true, string? storeLocation = null, PictureType defaultPictureType = PictureType.Entity)
    {
        // All three conditions must hold, so a blank or whitespace CDN address leaves the caller's
        // storeLocation in use.
        if (_cdnSettings.Enable && _cdnSettings.EnableCDNPicture && !string.IsNullOrWhiteSpace(_cdnSettings.CDNPictureUrl))
        {
            // The caller's own storeLocation is discarded whenever the CDN is active.
            storeLocation = _cdnSettings.CDNPictureUrl;
        }
        return await base.GetPictureUrlAsync(picture, targetSize, showDefaultPicture, storeLocation, defaultPictureType);
    }
}
