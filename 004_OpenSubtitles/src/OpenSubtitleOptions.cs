using MediaBrowser.Model.Plugins;

namespace OpenSubtitles
{
    public class OpenSubtitleOptions : BasePluginConfiguration
    {
        public string Username { get; set; }

        /// <summary>"h:" and the server's encryption of the password.</summary>
        public string PasswordHash { get; set; }
    }
}
