// Stand-in for nopCommerce's Nop.Services: only the types and members the plugin uses, each service with one
// plain in-memory implementation (settings per store, locale resources, picture URLs from a store location).
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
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
using Nop.Services.Seo;

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task ClearCacheAsync();
    }

    /// <summary>Settings kept in memory as "type.property" per store; a store without its own value takes store 0's</summary>
    public class SettingService : ISettingService
    {
        /// <summary>
        /// Values live in this dictionary for the host's life and are lost on restart, where
        /// nopCommerce keeps settings in its database; the lower-cased "type.property" keys follow
        /// nopCommerce's naming, so CDNSettings.SerialNumber for store 1 is
        /// ("cdnsettings.serialnumber", 1).
        /// </summary>
        private readonly ConcurrentDictionary<(string key, int storeId), string> _values = new();

        private static string Key(Type type, string property) => (type.Name + "." + property).ToLowerInvariant();

        private static string Key<T, TPropType>(Expression<Func<T, TPropType>> keySelector) => Key(typeof(T), ((MemberExpression)keySelector.Body).Member.Name);

        private static IEnumerable<PropertyInfo> Properties(Type type) => type.GetProperties().Where(p => p.CanRead && p.CanWrite);

        public Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
        {
            var settings = (ISettings)Activator.CreateInstance(type);
            foreach (var property in Properties(type))
            {
                if (_values.TryGetValue((Key(type, property.Name), storeId), out var value) || _values.TryGetValue((Key(type, property.Name), 0), out value))
                    property.SetValue(settings, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value));
            }
            return Task.FromResult(settings);
        }

        public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() => (T)await LoadSettingAsync(typeof(T), storeId);

        public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in Properties(typeof(T)))
                _values[(Key(typeof(T), property.Name), storeId)] = TypeDescriptor.GetConverter(property.PropertyType).ConvertToInvariantString(property.GetValue(settings));
            return Task.CompletedTask;
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            // The clearCache argument is ignored, since there is no cache here.
            _values[(Key(keySelector), storeId)] = TypeDescriptor.GetConverter(typeof(TPropType)).ConvertToInvariantString(keySelector.Compile()(settings));
            return Task.CompletedTask;
        }

        public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
        {
            if (overrideForStore || storeId == 0)
                await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            else
                _values.TryRemove((Key(keySelector), storeId), out _);
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
            Task.FromResult(_values.ContainsKey((Key(keySelector), storeId)));

        public Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            foreach (var key in _values.Keys.Where(k => k.key.StartsWith(Key(typeof(T), ""))))
                _values.TryRemove(key, out _);
            return Task.CompletedTask;
        }

        /// <summary>Settings are read from the dictionary each time: there is no cache to clear</summary>
        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);
        Task DeleteLocaleResourcesAsync(IList<string> resourceNames);
    }

    /// <summary>The one language's resources in memory; a missing resource shows as its key</summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly ConcurrentDictionary<string, string> _resources = new(StringComparer.OrdinalIgnoreCase) { ["Admin.Plugins.Saved"] = "The plugin has been saved." };

        public Task<string> GetResourceAsync(string resourceKey) => Task.FromResult(_resources.GetValueOrDefault(resourceKey, resourceKey));

        public Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
        {
            foreach (var (name, value) in resources)
                _resources[name] = value;
            return Task.CompletedTask;
        }

        public Task DeleteLocaleResourcesAsync(IList<string> resourceNames)
        {
            foreach (var name in resourceNames)
                _resources.TryRemove(name, out _);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task ErrorAsync(string message, Exception exception = null);
    }

    /// <summary>Errors go to the console, where nopCommerce would write its log</summary>
    public class Logger : ILogger
    {
        public Task ErrorAsync(string message, Exception exception = null) => Console.Error.WriteLineAsync($"Error: {message} {exception}");
    }

    public interface ICustomerActivityService { }

    public class CustomerActivityService : ICustomerActivityService { }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool persistForTheNextRequest = true);
        void ErrorNotification(string message, bool persistForTheNextRequest = true);
    }

    /// <summary>Notifications go to the console, where nopCommerce would show them on the next admin page</summary>
    public class NotificationService : INotificationService
    {
        public void SuccessNotification(string message, bool persistForTheNextRequest = true) => Console.WriteLine("Success: " + message);
        public void ErrorNotification(string message, bool persistForTheNextRequest = true) => Console.WriteLine("Error: " + message);
    }
}

namespace Nop.Services.Security
{
    public class PermissionRecord
    {
        public string SystemName { get; set; }
    }

    public static class StandardPermissionProvider
    {
        public static readonly PermissionRecord ManageSettings = new() { SystemName = "ManageSettings" };
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(PermissionRecord permission);
    }

    /// <summary>The signed-in admin holds every permission</summary>
    public class PermissionService : IPermissionService
    {
        public Task<bool> AuthorizeAsync(PermissionRecord permission) => Task.FromResult(true);
    }
}

namespace Nop.Services.Media
{
    public interface IPictureService
    {
        Task<(string url, Picture picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null, PictureType defaultPictureType = PictureType.Entity);
    }

    /// <summary>Picture URLs under the store location's images/thumbs/</summary>
    public class PictureService : IPictureService
    {
        private readonly IWebHelper _webHelper;

        /// <summary>
        /// Only the web helper is kept: the other arguments are accepted so that
        /// AzurePictureService can pass them on, and are never read.
        /// </summary>
        public PictureService(IDownloadService downloadService, IHttpContextAccessor httpContextAccessor, INopFileProvider fileProvider, IProductAttributeParser productAttributeParser, IRepository<Picture> pictureRepository, IRepository<PictureBinary> pictureBinaryRepository, IRepository<ProductPicture> productPictureRepository, ISettingService settingService, IUrlRecordService urlRecordService, IWebHelper webHelper, MediaSettings mediaSettings)
        {
            _webHelper = webHelper;
        }

        public virtual async Task<(string url, Picture picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null, PictureType defaultPictureType = PictureType.Entity)
        {
            // The name follows nopCommerce's full-size thumb, with the id padded to seven digits
            // (picture 1 with "sample-product" gives 0000001_sample-product.jpeg). Unlike
            // nopCommerce, this stub ignores targetSize, showDefaultPicture and
            // defaultPictureType, writes no thumb file and always uses .jpeg. A null picture
            // throws here, whereas nopCommerce returns the default picture's URL.
            return (await GetThumbUrlAsync($"{picture.Id:0000000}_{picture.SeoFilename}.jpeg", storeLocation), picture);
        }

        protected virtual Task<string> GetThumbUrlAsync(string thumbFileName, string storeLocation = null) =>
            Task.FromResult((storeLocation ?? _webHelper.GetStoreLocation()) + "images/thumbs/" + thumbFileName);
    }

    /// <summary>Picture URLs under the blob address of AzureBlobConfig.EndPoint</summary>
    public class AzurePictureService : PictureService
    {
        private readonly string _endPoint;

        public AzurePictureService(AppSettings appSettings, IDownloadService downloadService, IHttpContextAccessor httpContextAccessor, INopFileProvider fileProvider, IProductAttributeParser productAttributeParser, IRepository<Picture> pictureRepository, IRepository<PictureBinary> pictureBinaryRepository, IRepository<ProductPicture> productPictureRepository, ISettingService settingService, IStaticCacheManager staticCacheManager, IUrlRecordService urlRecordService, IWebHelper webHelper, MediaSettings mediaSettings)
            : base(downloadService, httpContextAccessor, fileProvider, productAttributeParser, pictureRepository, pictureBinaryRepository, productPictureRepository, settingService, urlRecordService, webHelper, mediaSettings)
        {
            _endPoint = appSettings.Get<AzureBlobConfig>().EndPoint;
        }

        protected virtual Task<string> GetThumbLocalPathAsync(string thumbFileName) => Task.FromResult(_endPoint + thumbFileName);

        protected override Task<string> GetThumbUrlAsync(string thumbFileName, string storeLocation = null) => GetThumbLocalPathAsync(thumbFileName);
    }

    public interface IDownloadService { }

    public class DownloadService : IDownloadService { }
}

namespace Nop.Services.Catalog
{
    public interface IProductAttributeParser { }

    public class ProductAttributeParser : IProductAttributeParser { }
}

namespace Nop.Services.Seo
{
    public interface IUrlRecordService { }

    public class UrlRecordService : IUrlRecordService { }
}

namespace Nop.Services.Stores
{
    public interface IStoreService { }

    public class StoreService : IStoreService { }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }
}

namespace Nop.Services.Plugins
{
    public abstract class BasePlugin
    {
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Common
{
    public interface IMiscPlugin { }
}
