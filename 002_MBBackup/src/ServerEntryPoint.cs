/*
 * Backs up and restores a media server's configuration, plugin settings, root folder, selected
 * metadata folders, playlists, live TV timers, databases and per-user data into one fixed
 * full-backup folder under the configured backup directory. ExecuteBackup wraps
 * ExecuteBackupInternal and adds success or failure notifications. ExecuteBackupInternal copies
 * each area through a Sync.Sync instance, asks the host to back up its databases, and writes
 * backupinfo.json and one userdata.json per user. GetAllBackups lists the backup folders, and
 * GetBackupInfo and GetLightBackups split that list into the full backup and the rest. Restore
 * copies the same areas back and sets two fields before restarting or shutting down the host, and
 * OnAppHostDisposed reads those fields to copy the databases after the host is disposed.
 */
using MBBackup.Api;
using MBBackup.Configuration;
using MBBackup.Sync;
using MediaBrowser.Common;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Common.Security;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Notifications;
using MediaBrowser.Controller.Plugins;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MBBackup
{
    public partial class ServerEntryPoint : IServerEntryPoint
    {
        /// <summary>
        /// Set by the constructor to the last instance built, so it stays null until the host has
        /// constructed this entry point.
        /// </summary>
        public static ServerEntryPoint Instance { get; private set; }

        public const string NotificationsFile = "notifications.xml";

        public const string AutoOrganizeFile = "autoorganize.xml";

        public const string LiveTvFile = "livetv.xml";

        /// <summary>
        /// These names resolve under DataPath/livetv on the server and under data/livetv in the
        /// backup, so backup and restore use the same relative path for each file.
        /// </summary>
        public const string LiveTvTimers = "timers.json";
        public const string LiveTvSeriesTimers = "seriestimers.json";
        
        public const string ChannelsFile = "channels.xml";

        public const string DlnaFile = "dlna.xml";

        public const string SubtitlesFile = "subtitles.xml";



        public ILibraryManager LibraryManager { get; private set; }
        private readonly ITaskManager _taskManager;
        public IFileSystem FileSystem { get; set; }
        public int CurrentProgress { get; private set; }
        public IServerApplicationPaths ApplicationPaths { get; set; }
        public IUserManager UserManager { get; set; }
        public IUserDataManager UserDataManager { get; set; }
        public IJsonSerializer JsonSerializer { get; set; }
        private ILogger _logger;
        private ISecurityManager _securityManager;
        public IServerApplicationHost ApplicationHost { get; set; }

        public IXmlSerializer XmlSerializer { get; private set; }

        public IServerConfigurationManager ServerConfigurationManager { get; private set; }

        private INotificationManager NotificationManager { get; set; }
        private ILocalizationManager LocalizationManager { get; set; }


        /// <summary>
        /// Every dependency is stored as it is passed in. Plugin.Instance must already exist,
        /// because its Name selects the logger.
        /// </summary>
        public ServerEntryPoint(ITaskManager taskManager,
            ISecurityManager securityManager,
            ILibraryManager libraryManager,
            IUserDataManager userDataManager,
            IUserManager userManager,
            IFileSystem fileSystem,
            IServerApplicationPaths appPaths,
            ILogManager logManager,
            IJsonSerializer jsonSerializer,
            IServerApplicationHost appHost,
            IXmlSerializer xmlSerializer,
            IServerConfigurationManager serverConfigurationManager, 
            INotificationManager notificationManager,
            ILocalizationManager localizationManager)
        {
            _taskManager = taskManager;
            LibraryManager = libraryManager;
            FileSystem = fileSystem;
            ApplicationPaths = appPaths;
            UserManager = userManager;
            UserDataManager = userDataManager;
            JsonSerializer = jsonSerializer;
            ApplicationHost = appHost;
            XmlSerializer = xmlSerializer;
            ServerConfigurationManager = serverConfigurationManager;
            _securityManager = securityManager;
            NotificationManager = notificationManager;
            LocalizationManager = localizationManager;

            // Plugin.Logger is static, so code that reads it before this constructor runs gets no
            // logger.
            Plugin.Logger = logManager.GetLogger(Plugin.Instance.Name);
            _logger = Plugin.Logger;

            Instance = this;

            // The subscription lets a finished Restore replace the databases after the host is
            // disposed. OnAppHostDisposed does nothing unless Restore has run.
            ApplicationHost.Disposed += OnAppHostDisposed;
        }

        /// <summary>
        /// No startup work is needed: backup and restore run only when their public methods are
        /// called.
        /// </summary>
        public void Run()
        {
        }

        private static Version MinVersionForNotifications = new Version(4, 9, 0, 39);
        public static bool SupportsNotifications(IServerApplicationHost appHost)
        {
            return appHost.ApplicationVersion >= MinVersionForNotifications;
        }

        /// <summary>
        /// The version check runs once, before the backup, and decides both the success and the
        /// failure notification. Cancellation is rethrown with no notification. Any other exception
        /// sends a failure notification and is then rethrown, so the caller still sees the error.
        /// </summary>
        public async Task ExecuteBackup(PluginConfiguration configuration, CancellationToken cancellationToken, IProgress<double> progress)
        {
            var supportsNotifications = SupportsNotifications(ApplicationHost);
            try
            {
                await ExecuteBackupInternal(configuration, cancellationToken, progress).ConfigureAwait(false);

                if (supportsNotifications)
                {
                    // Sent only after ExecuteBackupInternal returns without throwing; the title
                    // fills the localized template with the host's friendly name.
                    NotificationManager.SendNotification(new Emby.Notifications.NotificationRequest
                    {
                        Date = DateTimeOffset.UtcNow,
                        Title = string.Format(LocalizationManager.GetLocalizedString("BackupCompletedOn"), ApplicationHost.FriendlyName),
                        CancellationToken = cancellationToken,
                        EventId = "system.backupcompleted"

                    });
                }

            }
            catch (OperationCanceledException)
            {
                // Rethrows before the general catch can treat a cancellation as a failed backup.
                throw;
            }
            catch (Exception ex)
            {
                if (supportsNotifications)
                {
                    // The description is the exception message and stack trace joined by a
                    // newline.
                    var messageList = new List<string>();
                    messageList.Add(ex.Message);
                    messageList.Add(ex.StackTrace);

                    NotificationManager.SendNotification(new Emby.Notifications.NotificationRequest
                    {
                        Date = DateTimeOffset.UtcNow,
                        Description = string.Join("\n", messageList.ToArray()),
                        Title = string.Format(LocalizationManager.GetLocalizedString("BackupFailedOn"), ApplicationHost.FriendlyName),
                        CancellationToken = cancellationToken,
                        EventId = "system.backupfailed"

                    });
                }
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Runs in a fixed order. First the feature check, then the config, plugin and root
        /// folders, then the metadata and playlist folders and the single files. After those come
        /// the host database backup and the database copy, then the optional metadata folders, and
        /// last the backup info and per-user data.
        /// </summary>
        private async Task ExecuteBackupInternal(PluginConfiguration configuration, CancellationToken cancellationToken, IProgress<double> progress)
        {
            // When the feature is not allowed, this throws before any folder is created or file is
            // copied.
            if (!await _securityManager.IsFeatureAllowed("MBBackup", cancellationToken).ConfigureAwait(false))
            {
                throw new Exception("Emby Backup trial has expired. Please purchase Emby Premiere at https://store.example.");
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Every run writes into the same folder; for example, BackupDirectory "D:\backups"
            // gives "D:\backups\embyserver-backup-full". A new backup updates the earlier one in
            // place rather than adding another folder.
            var backupFolder = System.IO.Path.Combine(configuration.BackupDirectory, FullBackupFolderName);

            FileSystem.CreateDirectory(backupFolder);

            var appPaths = ApplicationPaths;

            // Backup logs at Debug severity, while Restore and OnAppHostDisposed log at Info.
            var sync = new Sync.Sync(FileSystem, _logger, LogSeverity.Debug);

            // These three areas use the overload without exclusion lists. The metadata and
            // playlist folders below pass globalExcluded and excludeInnerFolders.
            sync.SyncDirectories(appPaths.ConfigurationDirectoryPath, System.IO.Path.Combine(backupFolder, "config"), cancellationToken);
            sync.SyncDirectories(appPaths.PluginConfigurationsPath, System.IO.Path.Combine(backupFolder, "plugins", "configurations"), cancellationToken);
            sync.SyncDirectories(appPaths.RootFolderPath, System.IO.Path.Combine(backupFolder, "root"), cancellationToken);

            // The same two arrays are passed to every metadata and playlist sync in this method.
            string[] globalExcluded = new string[] { "auto_poster" };
            string[] excludeInnerFolders = new string[] { "imagecache", "thumbnailcache" };

            sync.SyncDirectories(System.IO.Path.Combine(appPaths.InternalMetadataPath, "collections"), System.IO.Path.Combine(backupFolder, "metadata", "collections"), globalExcluded, excludeInnerFolders, cancellationToken);
            sync.SyncDirectories(System.IO.Path.Combine(appPaths.InternalMetadataPath, "genres"), System.IO.Path.Combine(backupFolder, "metadata", "genres"), globalExcluded, excludeInnerFolders, cancellationToken);
            sync.SyncDirectories(System.IO.Path.Combine(appPaths.InternalMetadataPath, "musicgenres"), System.IO.Path.Combine(backupFolder, "metadata", "musicgenres"), globalExcluded, excludeInnerFolders, cancellationToken);
            sync.SyncDirectories(System.IO.Path.Combine(appPaths.InternalMetadataPath, "gamegenres"), System.IO.Path.Combine(backupFolder, "metadata", "gamegenres"), globalExcluded, excludeInnerFolders, cancellationToken);
            sync.SyncDirectories(System.IO.Path.Combine(appPaths.InternalMetadataPath, "studios"), System.IO.Path.Combine(backupFolder, "metadata", "studios"), globalExcluded, excludeInnerFolders, cancellationToken);
            sync.SyncDirectories(System.IO.Path.Combine(appPaths.InternalMetadataPath, "tags"), System.IO.Path.Combine(backupFolder, "metadata", "tags"), globalExcluded, excludeInnerFolders, cancellationToken);
            sync.SyncDirectories(System.IO.Path.Combine(appPaths.InternalMetadataPath, "views"), System.IO.Path.Combine(backupFolder, "metadata", "views"), globalExcluded, excludeInnerFolders, cancellationToken);
            
            sync.SyncDirectories(System.IO.Path.Combine(appPaths.DataPath, "playlists"), System.IO.Path.Combine(backupFolder, "data", "playlists"), globalExcluded, excludeInnerFolders, cancellationToken);
            sync.SyncDirectories(System.IO.Path.Combine(appPaths.DataPath, "userplaylists"), System.IO.Path.Combine(backupFolder, "data", "userplaylists"), globalExcluded, excludeInnerFolders, cancellationToken);
            
            // Single files are copied one by one rather than through a folder sync; both flag
            // arguments are false here.
            sync.TryCopyFileIfChanged(System.IO.Path.Combine(appPaths.DataPath, "livetv", LiveTvSeriesTimers), System.IO.Path.Combine(backupFolder, "data", "livetv", LiveTvSeriesTimers), false, false);
            sync.TryCopyFileIfChanged(System.IO.Path.Combine(appPaths.DataPath, "livetv", LiveTvTimers), System.IO.Path.Combine(backupFolder, "data", "livetv", LiveTvTimers), false, false);
            
            sync.TryCopyFileIfChanged(System.IO.Path.Combine(appPaths.DataPath, "connect.txt"), System.IO.Path.Combine(backupFolder, "data", "connect.txt"), false, false);
            // device.txt is the only file passed true as the first flag, and Restore copies it the
            // same way.
            sync.TryCopyFileIfChanged(System.IO.Path.Combine(appPaths.DataPath, "device.txt"), System.IO.Path.Combine(backupFolder, "data", "device.txt"), true, false);

            // The host writes its database backups into the backup's data folder first.
            // SyncDatabaseFiles then runs with DataPath as its source and the same data folder as
            // its target.
            ApplicationHost.BackupDatabases(System.IO.Path.Combine(backupFolder, "data"));

            // OnAppHostDisposed calls this with source and target swapped, copying from the
            // backup's data folder into DataPath.
            SyncDatabaseFiles(sync, appPaths.DataPath, System.IO.Path.Combine(backupFolder, "data"), cancellationToken);

            // Each optional metadata folder is either synced or deleted from the backup, so after
            // a run the backup holds a folder only when its setting is on.
            if (configuration.BackupMetadataMusicArtists)
            {
                sync.SyncDirectories(System.IO.Path.Combine(appPaths.InternalMetadataPath, "musicartists"), System.IO.Path.Combine(backupFolder, "metadata", "musicartists"), globalExcluded, excludeInnerFolders, cancellationToken);
            }
            else
            {
                sync.TryDeleteDirectory(System.IO.Path.Combine(backupFolder, "metadata", "musicartists"));
            }

            if (configuration.BackupMetadataMusicAlbums)
            {
                sync.SyncDirectories(System.IO.Path.Combine(appPaths.InternalMetadataPath, "musicalbums"), System.IO.Path.Combine(backupFolder, "metadata", "musicalbums"), globalExcluded, excludeInnerFolders, cancellationToken);
            }
            else
            {
                sync.TryDeleteDirectory(System.IO.Path.Combine(backupFolder, "metadata", "musicalbums"));
            }
            if (configuration.BackupMetadataLibrary)
            {
                sync.SyncDirectories(System.IO.Path.Combine(appPaths.InternalMetadataPath, "library"), System.IO.Path.Combine(backupFolder, "metadata", "library"), globalExcluded, excludeInnerFolders, cancellationToken);
            }
            else 
            {
                sync.TryDeleteDirectory(System.IO.Path.Combine(backupFolder, "metadata", "library"));
            }

            if (configuration.BackupMetadataPeople)
            {
                sync.SyncDirectories(System.IO.Path.Combine(appPaths.InternalMetadataPath, "people"), System.IO.Path.Combine(backupFolder, "metadata", "people"), globalExcluded, excludeInnerFolders, cancellationToken);
            }
            else
            {
                sync.TryDeleteDirectory(System.IO.Path.Combine(backupFolder, "metadata", "people"));
            }

            // Backup all userdata
            var users = UserManager.Users.ToArray();

            // Name is not set here. GetAllBackups overwrites it with the folder name when the file
            // is read back, and the Users list is sorted by SortName.
            var backupInfo = new BackupInfo
            {
                ServerVersion = ApplicationHost.ApplicationVersion.ToString(),
                PluginVersion = Plugin.Instance.Version.ToString(),
                CanRestore = true,
                DateCreated = DateTimeOffset.UtcNow,
                IsFullBackup = true,
                Users = users.OrderBy(i => i.SortName).Select(i => new NameIdPair
                {
                    Name = i.Name,
                    Id = i.GetClientId()

                }).ToArray()
            };

            // Written only after every sync succeeds, since an exception earlier skips this line.
            // GetAllBackups lists only folders whose backupinfo.json can be read.
            JsonSerializer.SerializeToFile(backupInfo, System.IO.Path.Combine(backupFolder, "backupinfo.json"));

            foreach (var user in users)
            {
                // Each user gets _users/<client id>/userdata.json. RestoreData builds the same
                // path from SourceUserId, so that id must be this client id.
                var dataFile = System.IO.Path.Combine(backupFolder, "_users", user.GetClientId(), "userdata.json");
                FileSystem.CreateDirectory(FileSystem.GetDirectoryName(dataFile));
                // A failure for one user is logged and the loop moves on, so the other users are
                // still written.
                try
                {
                    JsonSerializer.SerializeToFile(UserDataManager.GetAllUserData(user.InternalId), dataFile);
                }
                catch (Exception ex)
                {
                    _logger.ErrorException("Error backing up userdata to file", ex);
                }
            }
        }

        /// <summary>
        /// Never returns null: when no listed backup has the full-backup folder name, an empty
        /// BackupInfo is returned.
        /// </summary>
        public BackupInfo GetBackupInfo(PluginConfiguration configuration)
        {
            return GetAllBackups(configuration).FirstOrDefault(i => string.Equals(i.Name, FullBackupFolderName, StringComparison.OrdinalIgnoreCase)) ?? 
                new BackupInfo();
        }

        /// <summary>
        /// Returns every listed backup except the full one, matching names without regard to case.
        /// </summary>
        public BackupInfo[] GetLightBackups(PluginConfiguration configuration)
        {
            return GetAllBackups(configuration).Where(i => !string.Equals(i.Name, FullBackupFolderName, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        /// <summary>
        /// Lists each directory that GetDirectories returns for the backup root and has a readable,
        /// non-null backupinfo.json. A missing root or a listing error gives an empty or partial
        /// array instead of an exception.
        /// </summary>
        public BackupInfo[] GetAllBackups(PluginConfiguration configuration)
        {
            var root = configuration.BackupDirectory;
            
            // An empty or null backup directory returns an empty array without touching the file
            // system.
            if (string.IsNullOrEmpty(root))
            {
                return new BackupInfo[] { };
            }

            var backups = new List<BackupInfo>();

            try
            {
                var directories = FileSystem.GetDirectories(root, false).ToArray();

                foreach (var dir in directories)
                {
                    var infoFilePath = System.IO.Path.Combine(dir.FullName, "backupinfo.json");
                    
                    try
                    {
                        // A missing, unreadable or malformed info file throws here and is
                        // swallowed by the empty catch, so that folder is left out.
                        var info = JsonSerializer.DeserializeFromFile<BackupInfo>(infoFilePath);
                        if (info != null)
                        {
                            // The folder name replaces any stored name, so GetBackupFolder can
                            // match it against a directory that exists.
                            info.Name = dir.Name;
                            backups.Add(info);
                        }
                    }
                    catch
                    {
                        
                    }
                }
            }
            catch (System.IO.DirectoryNotFoundException)
            {
                
            }
            catch (Exception ex)
            {
                // Other listing errors are logged, and the backups collected before the error are
                // still returned.
                _logger.ErrorException("Error getting directory contents", ex);
            }

            return backups.ToArray();
        }

        /// <summary>
        /// Reads config/system.xml from the backup and returns its MetadataPath, creating that
        /// directory first. It returns null when the file or folder is missing, the path is empty,
        /// or reading fails, and Restore then falls back to InternalMetadataPath.
        /// </summary>
        private string GetMetadataFolderFromBackup(string folder)
        {
            var configFile = System.IO.Path.Combine(folder, "config", "system.xml");

            try
            {
                var config = (ServerConfiguration)XmlSerializer.DeserializeFromFile(typeof(ServerConfiguration), configFile);

                var metadataPath = config.MetadataPath;

                if (!string.IsNullOrEmpty(metadataPath))
                {
                    _logger.Info("Found metadata path in config file: {0}", metadataPath);
                    // Creates the folder before returning it so that the metadata syncs in Restore
                    // have a target directory.
                    FileSystem.CreateDirectory(metadataPath);
                    return metadataPath;
                }
            }
            catch (System.IO.FileNotFoundException)
            {

            }
            catch (System.IO.DirectoryNotFoundException)
            {

            }
            catch (Exception ex)
            {
                // A missing file or directory is expected and passes silently; only other errors
                // are logged before null is returned.
                _logger.ErrorException("Error reading config file from backup", ex);
            }

            return null;
        }

        /// <summary>
        /// An empty or null name selects the full-backup folder without checking that it exists. A
        /// non-empty name must match, ignoring case, a backup that GetAllBackups lists, and the
        /// path is built from the listed name; with no match the result is null.
        /// </summary>
        private string GetBackupFolder(PluginConfiguration configuration, string name)
        {
            var root = configuration.BackupDirectory;

            if (!string.IsNullOrEmpty(name))
            {
                var backupInfo = GetAllBackups(configuration)
                    .FirstOrDefault(backup => string.Equals(backup.Name, name, StringComparison.OrdinalIgnoreCase));

                if (backupInfo != null)
                {
                    return System.IO.Path.Combine(root, backupInfo.Name);
                }

                return null;
            }

            return System.IO.Path.Combine(root, FullBackupFolderName);
        }

        /// <summary>
        /// Restore mirrors the backup in reverse, with two exceptions: the databases are not copied
        /// here, and connect.txt and device.txt are copied only on request. It ends by restarting
        /// or shutting down the host, which triggers OnAppHostDisposed.
        /// </summary>
        public async Task Restore(PluginConfiguration configuration, RestoreOptions options, CancellationToken cancellationToken)
        {
            if (!await _securityManager.IsFeatureAllowed("MBBackup", cancellationToken).ConfigureAwait(false))
            {
                throw new Exception("Emby Backup trial has expired. Please purchase Emby Premiere at https://store.example.");
            }

            // UseFiles carries the backup folder name. Empty or null restores the full backup.
            var backupFolder = GetBackupFolder(configuration, options.UseFiles);

            // Reached when a named backup is not listed, for example because its backupinfo.json
            // is missing or unreadable.
            if (string.IsNullOrEmpty(backupFolder))
            {
                throw new ResourceNotFoundException("Backup not found.");
            }

            var appPaths = ApplicationPaths;
            var sync = new Sync.Sync(FileSystem, _logger, LogSeverity.Info);

            // Restore passes false as the extra argument on every folder sync, unlike backup,
            // which uses the overloads without it.
            sync.SyncDirectories(System.IO.Path.Combine(backupFolder, "config"), appPaths.ConfigurationDirectoryPath, false, cancellationToken);
            sync.SyncDirectories(System.IO.Path.Combine(backupFolder, "plugins", "configurations"), appPaths.PluginConfigurationsPath, false, cancellationToken);
            sync.SyncDirectories(System.IO.Path.Combine(backupFolder, "root"), appPaths.RootFolderPath, false, cancellationToken);

            // Metadata goes back to the metadata path saved in the backup's own config when it has
            // one, otherwise to the running server's internal metadata path.
            var metadataPath = GetMetadataFolderFromBackup(backupFolder) ?? appPaths.InternalMetadataPath;
            _logger.Info("Restoring to metadata path: {0}", metadataPath);

            sync.SyncDirectories(System.IO.Path.Combine(backupFolder, "metadata", "collections"), System.IO.Path.Combine(metadataPath, "collections"), false, cancellationToken);
            sync.SyncDirectories(System.IO.Path.Combine(backupFolder, "metadata", "genres"), System.IO.Path.Combine(metadataPath, "genres"), false, cancellationToken);
            sync.SyncDirectories(System.IO.Path.Combine(backupFolder, "metadata", "musicgenres"), System.IO.Path.Combine(metadataPath, "musicgenres"), false, cancellationToken);
            sync.SyncDirectories(System.IO.Path.Combine(backupFolder, "metadata", "gamegenres"), System.IO.Path.Combine(metadataPath, "gamegenres"), false, cancellationToken);
            sync.SyncDirectories(System.IO.Path.Combine(backupFolder, "metadata", "studios"), System.IO.Path.Combine(metadataPath, "studios"), false, cancellationToken);
            sync.SyncDirectories(System.IO.Path.Combine(backupFolder, "metadata", "tags"), System.IO.Path.Combine(metadataPath, "tags"), false, cancellationToken);
            sync.SyncDirectories(System.IO.Path.Combine(backupFolder, "metadata", "views"), System.IO.Path.Combine(metadataPath, "views"), false, cancellationToken);
            
            sync.TryCopyFileIfChanged(System.IO.Path.Combine(backupFolder, "data", "livetv", LiveTvSeriesTimers), System.IO.Path.Combine(appPaths.DataPath, "livetv", LiveTvSeriesTimers), false, false);
            sync.TryCopyFileIfChanged(System.IO.Path.Combine(backupFolder, "data", "livetv", LiveTvTimers), System.IO.Path.Combine(appPaths.DataPath, "livetv", LiveTvTimers), false, false);
            
            sync.SyncDirectories(System.IO.Path.Combine(backupFolder, "data", "playlists"), System.IO.Path.Combine(appPaths.DataPath, "playlists"), false, cancellationToken);
            sync.SyncDirectories(System.IO.Path.Combine(backupFolder, "data", "userplaylists"), System.IO.Path.Combine(appPaths.DataPath, "userplaylists"), false, cancellationToken);
            
            // The server identity files are left alone unless the caller asks for them, so by
            // default the server keeps its current identity.
            if (options.RestoreServerId)
            {
                sync.TryCopyFileIfChanged(System.IO.Path.Combine(backupFolder, "data", "connect.txt"), System.IO.Path.Combine(appPaths.DataPath, "connect.txt"), false, false);
                sync.TryCopyFileIfChanged(System.IO.Path.Combine(backupFolder, "data", "device.txt"), System.IO.Path.Combine(appPaths.DataPath, "device.txt"), true, false);
            }

            // These four folders are restored whatever the plugin's current backup settings are.
            sync.SyncDirectories(System.IO.Path.Combine(backupFolder, "metadata", "musicartists"), System.IO.Path.Combine(metadataPath, "musicartists"), false, cancellationToken);
            sync.SyncDirectories(System.IO.Path.Combine(backupFolder, "metadata", "musicalbums"), System.IO.Path.Combine(metadataPath, "musicalbums"), false, cancellationToken);
            sync.SyncDirectories(System.IO.Path.Combine(backupFolder, "metadata", "library"), System.IO.Path.Combine(metadataPath, "library"), false, cancellationToken);
            sync.SyncDirectories(System.IO.Path.Combine(backupFolder, "metadata", "people"), System.IO.Path.Combine(metadataPath, "people"), false, cancellationToken);
           
            // Both fields must be set before Restart or Shutdown. Disposing the host raises
            // OnAppHostDisposed, which reads them to copy the databases.
            _updateDatabasesOnShutdown = true;
            _restoredBackupFolder = backupFolder;

            _logger.Info("Restore complete.");

            // Either path shuts the running host down, and that is what lets the database copy in
            // OnAppHostDisposed run.
            if (ApplicationHost.CanSelfRestart)
            {
                _logger.Info("Restarting server...");
                ApplicationHost.Restart();
            }
            else
            {
                _logger.Info("Shutting down server...");
                ApplicationHost.Shutdown();
            }
        }

        /// <summary>
        /// Always reads from the full-backup folder. For each mapping it loads the source user's
        /// userdata.json and saves it to the target user's internal id. A null file or an unknown
        /// target user is skipped, and any exception is logged per user, so one bad mapping does
        /// not stop the others.
        /// </summary>
        public void RestoreData(PluginConfiguration configuration, DataRestoreOptions options, CancellationToken cancellationToken)
        {
            var backupInfo = GetBackupInfo(configuration);

            // A snapshot of current users, searched for each mapping's target.
            var all = UserManager.Users.ToList();
            var backupFolder = System.IO.Path.Combine(configuration.BackupDirectory, FullBackupFolderName);

            foreach (var user in options.Users)
            {
                try
                {
                    var dataFile = System.IO.Path.Combine(backupFolder, "_users", user.SourceUserId, "userdata.json");
                    // A missing file throws and lands in the catch below; a file that deserializes
                    // to null is skipped.
                    var data = JsonSerializer.DeserializeFromFile<UserItemData[]>(dataFile);

                    if (data == null)
                    {
                        continue;
                    }

                    // Converts the target's id into the internal id used to look it up in the
                    // snapshot and to save.
                    var internalTargetId = UserManager.GetInternalId(user.TargetUserId);

                    var targetUser = all.FirstOrDefault(u => u.InternalId == internalTargetId);

                    if (targetUser == null)
                    {
                        _logger.Error("Could not find target user {0} to restore user data.", user.TargetUserId);
                        continue;
                    }

                    // The save uses CancellationToken.None, so the token passed to this method
                    // does not interrupt it.
                    UserDataManager.SaveAllUserData(targetUser.InternalId, data, CancellationToken.None);
                    _logger.Info("Restored user data from {0} to {1} {2}", user.SourceUserId, targetUser.Name, user.TargetUserId);
                }
                catch (Exception ex)
                {
                    _logger.ErrorException("Error restoring data", ex);
                }
            }
        }

        /// <summary>
        /// Both are set only by Restore, and stay unset until a restore has finished its file
        /// copies.
        /// </summary>
        private bool _updateDatabasesOnShutdown;
        private string _restoredBackupFolder;
        /// <summary>
        /// Runs as the host is disposed after a restore. It copies only .db files from the restored
        /// backup's data folder into DataPath, so the databases are replaced once the server has
        /// stopped.
        /// </summary>
        public void OnAppHostDisposed(object sender, EventArgs e)
        {
            // Without a completed Restore, disposing the host leaves the data folder untouched.
            if (!_updateDatabasesOnShutdown)
            {
                return;
            }

            _logger.Info("OnAppHostDisposed");

            var dataDirectory = ApplicationPaths.DataPath;

            var sync = new Sync.Sync(FileSystem, _logger, LogSeverity.Info);

            // The direction is the reverse of the backup call. CancellationToken.None is used
            // because no caller's token is available during disposal.
            SyncDatabaseFiles(sync, System.IO.Path.Combine(_restoredBackupFolder, "data"), dataDirectory, CancellationToken.None);
        }

        /// <summary>
        /// Names the full-backup subfolder; every lookup compares it without regard to case.
        /// </summary>
        const string FullBackupFolderName = "embyserver-backup-full";

        public void Dispose()
        {
            
        }
    }
}
