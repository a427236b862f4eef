using System;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Controller.Security;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace OpenSubtitles
{
    /// <summary>
    /// The subtitle plug-in. It holds the service's two key sets: the supporter set and the free
    /// one.
    /// </summary>
    public class Plugin : BasePlugin<OpenSubtitleOptions>
    {
        private const string PasswordHashPrefix = "h:";

        private Guid _id = new Guid("4B9ED42F-5185-48B5-9803-6FF2989014C4");
        private readonly IEncryptionManager _encryption;

        public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer, IEncryptionManager encryption)
            : base(applicationPaths, xmlSerializer)
        {
            _encryption = encryption;
            Instance = this;
        }

        public static Plugin Instance { get; private set; }

        public override string Name => "Open Subtitles";

        public override Guid Id => _id;

        public string ApiKey => "YOUR_API_KEY";

        public string ApiKeyFree => "YOUR_FREE_API_KEY";

        public string UserAgent => "YOUR_USER_AGENT";

        public string UserAgentFree => "YOUR_FREE_USER_AGENT";

        /// <summary>
        /// A password typed in plain is stored as "h:" and its encryption, which is what the
        /// downloader decrypts. The next request then logs in with the new account.
        /// </summary>
        public override void UpdateConfiguration(BasePluginConfiguration configuration)
        {
            var options = (OpenSubtitleOptions)configuration;
            if (!string.IsNullOrEmpty(options.PasswordHash) && !options.PasswordHash.StartsWith(PasswordHashPrefix, StringComparison.OrdinalIgnoreCase))
            {
                options.PasswordHash = PasswordHashPrefix + _encryption.EncryptString(options.PasswordHash);
            }

            base.UpdateConfiguration(options);
            OpenSubtitleComDownloader.Current?.ResetLoginToDefaults();
        }
    }
}
