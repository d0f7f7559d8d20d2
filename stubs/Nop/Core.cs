// Stand-in for nopCommerce's Nop.Core and Nop.Data: only the types and members the plugin uses,
// each service with one plain implementation (store location from the request, files under the content root).
using AutoMapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    public interface IWebHelper
    {
        string GetStoreLocation();
    }

    public class WebHelper(IHttpContextAccessor httpContextAccessor) : IWebHelper
    {
        /// <summary>
        /// Takes no useSsl argument, unlike nopCommerce's GetStoreLocation(bool? useSsl = null); it
        /// always uses the current request's scheme, so it throws when there is no request.
        /// </summary>
        public virtual string GetStoreLocation()
        {
            var request = httpContextAccessor.HttpContext.Request;
            return $"{request.Scheme}://{request.Host}{request.PathBase}/";
        }
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    /// <summary>One store at the request's location; the admin's store scope comes from the setting "StoreScope" (0: all stores)</summary>
    public class StoreContext(IWebHelper webHelper, IConfiguration configuration) : IStoreContext
    {
        /// <summary>
        /// Every request gets a new store with the fixed Id 1 and the request's address;
        /// nopCommerce looks the store up by host in its store table.
        /// </summary>
        public Task<Store> GetCurrentStoreAsync() => Task.FromResult(new Store { Id = 1, Url = webHelper.GetStoreLocation() });

        public Task<int> GetActiveStoreScopeConfigurationAsync() => Task.FromResult(configuration.GetValue<int>("StoreScope"));
    }

    public interface IWorkContext { }

    public class WorkContext : IWorkContext { }

    public static class MimeTypes
    {
        public const string TextPlain = "text/plain";
    }
}

namespace Nop.Core.Caching
{
    public interface IStaticCacheManager
    {
        Task ClearAsync();
    }

    /// <summary>Nothing in this host caches, so there is nothing to clear</summary>
    public class StaticCacheManager : IStaticCacheManager
    {
        public Task ClearAsync() => Task.CompletedTask;
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings { }

    /// <summary>Configuration sections by the config class's name (appsettings.json, command line)</summary>
    public class AppSettings(IConfiguration configuration)
    {
        public T Get<T>() where T : new() => configuration.GetSection(typeof(T).Name).Get<T>() ?? new T();
    }

    public class AzureBlobConfig
    {
        public bool Enabled { get; set; }

        /// <summary>Address the blobs' URLs start with</summary>
        public string EndPoint { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store
    {
        public int Id { get; set; }
        public string Url { get; set; }
    }
}

namespace Nop.Core.Domain.Media
{
    public class Picture
    {
        public int Id { get; set; }
        public string SeoFilename { get; set; }
    }

    public class PictureBinary { }

    public class MediaSettings : Configuration.ISettings { }

    public enum PictureType
    {
        Entity
    }
}

namespace Nop.Core.Domain.Catalog
{
    public class ProductPicture { }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public class EngineContext
    {
        public static EngineContext Current { get; } = new();

        public IServiceProvider ServiceProvider { get; set; }

        /// <summary>Resolves from the current request's services when there is a request</summary>
        public T Resolve<T>() => (ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext?.RequestServices ?? ServiceProvider).GetRequiredService<T>();
    }

    public static class Singleton<T>
    {
        public static T Instance { get; set; }
    }

    public interface INopFileProvider
    {
        string MapPath(string path);
        bool FileExists(string filePath);
        long FileLength(string path);
        void DeleteFile(string filePath);
        Task<byte[]> ReadAllBytesAsync(string filePath);
        string GetFileName(string path);
    }

    /// <summary>Files on disk; "~/" is the content root</summary>
    public class NopFileProvider(IWebHostEnvironment environment) : INopFileProvider
    {
        public string MapPath(string path) => Path.Combine(environment.ContentRootPath, path.TrimStart('~', '/'));
        public bool FileExists(string filePath) => File.Exists(filePath);
        public long FileLength(string path) => new FileInfo(path).Length;
        public void DeleteFile(string filePath) => File.Delete(filePath);
        public Task<byte[]> ReadAllBytesAsync(string filePath) => File.ReadAllBytesAsync(filePath);
        public string GetFileName(string path) => Path.GetFileName(path);
    }
}

namespace Nop.Core.Infrastructure.Mapper
{
    public interface IOrderedMapperProfile
    {
        int Order { get; }
    }

    public static class AutoMapperConfiguration
    {
        public static IMapper Mapper { get; private set; }

        public static void Init(MapperConfiguration config) => Mapper = config.CreateMapper();
    }
}

namespace Nop.Data
{
    public interface IRepository<TEntity> { }

    public class Repository<TEntity> : IRepository<TEntity> { }
}
