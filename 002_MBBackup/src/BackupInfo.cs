using System;
using MediaBrowser.Model.Dto;

namespace MBBackup
{
    /// <summary>
    /// What backupinfo.json holds. Name is not stored: GetAllBackups sets it from the folder.
    /// </summary>
    public class BackupInfo
    {
        public string Name { get; set; }
        public string ServerVersion { get; set; }
        public string PluginVersion { get; set; }
        public bool CanRestore { get; set; }
        public DateTimeOffset DateCreated { get; set; }
        public bool IsFullBackup { get; set; }
        public NameIdPair[] Users { get; set; } = Array.Empty<NameIdPair>();
    }
}
