using MBBackup.Configuration;
using System.Threading;

namespace MBBackup
{
    public partial class ServerEntryPoint
    {
        /// <summary>
        /// Copies the .db files that lie directly in the server's data folder into the backup's
        /// data folder, deleting nothing: the mirror of what OnAppHostDisposed copies back.
        /// </summary>
        private void BackupExtraDatabases(PluginConfiguration configuration, string backupFolder, Sync.Sync sync, CancellationToken cancellationToken)
        {
            sync.SyncDirectories(
                ApplicationPaths.DataPath,
                System.IO.Path.Combine(backupFolder, "data"),
                false,
                new string[] { },
                new string[] { },
                new string[] { ".db" },
                false,
                false,
                cancellationToken);
        }
    }
}
