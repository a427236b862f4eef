// Stand-in for the media server that loads the plug-ins: the server's common types that the
// plug-ins name, written from their calls. Not the server itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

// Namespaces that the plug-ins import and need nothing from hold only a marker, so that they exist.
namespace MediaBrowser.Common { internal static class NamespaceMarker { } }

namespace MediaBrowser.Common.Configuration
{
    public interface IApplicationPaths
    {
        string ProgramDataPath { get; }
        string PluginConfigurationsPath { get; }
    }
}

namespace MediaBrowser.Common.Plugins
{
    public abstract class BasePlugin
    {
        public abstract string Name { get; }

        public virtual string Description => string.Empty;

        public abstract Guid Id { get; }

        public virtual Version Version => GetType().Assembly.GetName().Version;

        /// <summary>The dashboard address of a page that a plug-in serves.</summary>
        public static string GetPluginPageUrl(string name)
        {
            return "configurationpage?name=" + Uri.EscapeDataString(name);
        }
    }

    /// <summary>
    /// A plug-in with a configuration, kept as XML in the server's plug-in configurations folder.
    /// </summary>
    public abstract class BasePlugin<TConfigurationType> : BasePlugin
        where TConfigurationType : BasePluginConfiguration, new()
    {
        private readonly IApplicationPaths _applicationPaths;
        private readonly IXmlSerializer _xmlSerializer;
        private TConfigurationType _configuration;

        protected BasePlugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
        {
            _applicationPaths = applicationPaths;
            _xmlSerializer = xmlSerializer;
        }

        public string ConfigurationFilePath => Path.Combine(_applicationPaths.PluginConfigurationsPath, GetType().Assembly.GetName().Name + ".xml");

        public TConfigurationType Configuration => _configuration ??= File.Exists(ConfigurationFilePath)
            ? (TConfigurationType)_xmlSerializer.DeserializeFromFile(typeof(TConfigurationType), ConfigurationFilePath)
            : new TConfigurationType();

        /// <summary>What the server calls when the plug-in's settings page saves.</summary>
        public virtual void UpdateConfiguration(BasePluginConfiguration configuration)
        {
            _configuration = (TConfigurationType)configuration;
            Directory.CreateDirectory(_applicationPaths.PluginConfigurationsPath);
            _xmlSerializer.SerializeToFile(_configuration, ConfigurationFilePath);
        }
    }

    public interface IHasWebPages
    {
        IEnumerable<PluginPageInfo> GetPages();
    }

    public interface IHasTranslations
    {
        TranslationInfo[] GetTranslations();
    }

    public interface IHasThumbImage
    {
        Stream GetThumbImage();

        MediaBrowser.Model.Drawing.ImageFormat ThumbImageFormat { get; }
    }
}

namespace MediaBrowser.Common.Extensions
{
    public class ResourceNotFoundException : Exception
    {
        public ResourceNotFoundException(string message) : base(message) { }
    }
}

namespace MediaBrowser.Common.Security
{
    /// <summary>The subscription, trial and supporter checks.</summary>
    public interface ISecurityManager
    {
        Task<bool> IsFeatureAllowed(string feature, CancellationToken cancellationToken);

        Task<bool> IsSupporter(CancellationToken cancellationToken);
    }
}

namespace MediaBrowser.Common.Net
{
    public enum CacheMode
    {
        None,
        Unconditional
    }

    public class HttpRequestOptions
    {
        public string Url { get; set; }

        /// <summary>The address written to the log in place of Url, when set.</summary>
        public string LogUrl { get; set; }

        public CancellationToken CancellationToken { get; set; }

        public string UserAgent { get; set; }

        public string AcceptHeader { get; set; }

        public Dictionary<string, string> RequestHeaders { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string RequestContent { get; set; }

        public string RequestContentType { get; set; }

        public bool BufferContent { get; set; }

        public bool ThrowOnErrorResponse { get; set; } = true;

        public TimeSpan CacheLength { get; set; }

        public CacheMode CacheMode { get; set; }

        /// <summary>Form data, joined as given: the values are not encoded again.</summary>
        public void SetPostData(IDictionary<string, string> values)
        {
            RequestContent = string.Join("&", values.Select(i => i.Key + "=" + i.Value));
            RequestContentType = "application/x-www-form-urlencoded";
        }
    }

    public class HttpResponseInfo : IDisposable
    {
        public Stream Content { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public void Dispose()
        {
            Content?.Dispose();
        }
    }

    public class HttpException : Exception
    {
        public HttpException(string message) : base(message) { }

        public HttpStatusCode? StatusCode { get; set; }
    }

    public class RateLimitExceededException : Exception
    {
        public RateLimitExceededException(string message) : base(message) { }
    }

    public interface IHttpClient
    {
        Task<HttpResponseInfo> SendAsync(HttpRequestOptions options, string httpMethod);

        Task<HttpResponseInfo> GetResponse(HttpRequestOptions options);
    }
}
