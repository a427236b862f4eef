using System.Threading;

namespace MBBackup
{
    public partial class ServerEntryPoint
    {
        /// <summary>
        /// Copies the .db files that lie directly in one data folder into another, deleting
        /// nothing: the backup copies the server's databases out, and OnAppHostDisposed copies the
        /// restored backup's back. Both exclude lists are empty, and the ".db" list limits the sync
        /// to database files.
        /// </summary>
        private static void SyncDatabaseFiles(Sync.Sync sync, string source, string destination, CancellationToken cancellationToken)
        {
            sync.SyncDirectories(
                source,
                destination,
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
