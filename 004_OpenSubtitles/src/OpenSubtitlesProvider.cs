/*
 * Passes the server's subtitle search and download calls to one downloader that is built from the
 * injected services. On every call it hands over the plug-in's current configuration, read from
 * Plugin.Instance, so the plug-in must exist before the first call. Settings saved between calls
 * apply to the next one.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Net;
using MediaBrowser.Common.Security;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Security;
using MediaBrowser.Controller.Subtitles;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Providers;
using MediaBrowser.Model.Serialization;

namespace OpenSubtitles
{
    /// <summary>
    /// The subtitle provider that the server creates and calls. The downloader does the work with
    /// the plug-in's configuration.
    /// </summary>
    public class OpenSubtitlesProvider : ISubtitleProvider
    {
        private readonly OpenSubtitleComDownloader _downloader;

        public OpenSubtitlesProvider(ILogger logger, ILocalizationManager localizationManager, IHttpClient httpClient,
            IServerConfigurationManager config, IEncryptionManager encryption, IJsonSerializer json, IFileSystem fileSystem,
            ISecurityManager securityManager)
        {
            // One downloader is created per provider and is used for all of that provider's calls.
            _downloader = new OpenSubtitleComDownloader(logger, localizationManager, httpClient, config, encryption, json, fileSystem, securityManager);
        }

        public string Name => _downloader.Name;

        public Task<IEnumerable<RemoteSubtitleInfo>> Search(SubtitleSearchRequest request, CancellationToken cancellationToken)
        {
            // The configuration is read anew on each call rather than stored here, so a new login
            // or password takes effect without recreating the provider.
            return _downloader.Search(request, Plugin.Instance.Configuration, cancellationToken);
        }

        public Task<SubtitleResponse> GetSubtitles(string id, CancellationToken cancellationToken)
        {
            return _downloader.GetSubtitles(id, Plugin.Instance.Configuration, cancellationToken);
        }
    }
}
