/*
 * Holds the plugin's saved backup settings. An empty BackupDirectory hides and disables the
 * scheduled backup task, and the other fields choose metadata kinds and a retention value.
 */
using MediaBrowser.Model.Plugins;

namespace MBBackup.Configuration
{
    public class PluginConfiguration : BasePluginConfiguration
    {
        public string BackupDirectory { get; set; }

        public bool BackupMetadataLibrary { get; set; }

        public bool BackupMetadataMusicArtists { get; set; }

        public bool BackupMetadataMusicAlbums { get; set; }

        public bool BackupMetadataPeople { get; set; }

        public int BackupRetention { get; set; }
    }
}
