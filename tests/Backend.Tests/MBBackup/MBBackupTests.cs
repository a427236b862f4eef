/*
 * Tests the backup plug-in on a server tree built from scratch under a unique temporary root. The
 * constructor writes sample files into each server folder, adds two users with play state for one
 * of them, and creates the plug-in and entry point with a backup folder under the same root. Each
 * test finds the plug-in's scheduled task by reflection to run a backup. It then inspects the
 * copied tree, the notifications, or what BackupApi reports and restores. Dispose deletes the
 * whole root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Emby.Notifications;
using MBBackup;
using MBBackup.Api;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Notifications;
using MediaBrowser.Model.Configuration;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Tasks;
using StandIn;
using Xunit;

namespace Backend.Tests.MBBackup
{
    /// <summary>The plug-in and its entry point are single instances, so these tests run one at a time.</summary>
    public class MBBackupTests : IDisposable
    {
        /// <summary>
        /// Keeps every notification in order instead of delivering it, so tests can check that
        /// exactly one success or failure was sent.
        /// </summary>
        private class Notifications : INotificationManager
        {
            public List<NotificationRequest> Sent { get; } = new List<NotificationRequest>();

            public void SendNotification(NotificationRequest request) => Sent.Add(request);
        }

        /// <summary>
        /// A new GUID per test instance keeps each test's files apart from any leftovers of earlier
        /// runs.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "mbbackup-" + Guid.NewGuid().ToString("N"));
        private readonly ServerApplicationPaths _paths;
        private readonly ServerApplicationHost _host;
        private readonly UserStore _users;
        private readonly SecurityManager _security = new SecurityManager { IsPaid = true };
        private readonly Notifications _notifications = new Notifications();
        private readonly Plugin _plugin;
        private readonly BackupApi _api = new BackupApi();
        private readonly User _alice, _bob;

        public MBBackupTests()
        {
            _paths = new ServerApplicationPaths(Path.Combine(_root, "server"));
            _host = new ServerApplicationHost(_paths);
            _users = new UserStore(_paths);
            // These are files a full backup should copy, plus three it should leave out: the
            // generated auto_poster image, notes.txt among the data files, and the metadata
            // library folder. The library folder is copied only when BackupMetadataLibrary is on.
            Write(_paths.ConfigurationDirectoryPath, "system.xml", "<ServerConfiguration />");
            Write(_paths.PluginConfigurationsPath, "Other.xml", "<Other />");
            Write(_paths.RootFolderPath, "default/Movies/options.xml", "<Options />");
            Write(_paths.InternalMetadataPath, "collections/Set/collection.xml", "<Set />");
            Write(_paths.InternalMetadataPath, "collections/Set/auto_poster.jpg", "generated");
            Write(_paths.InternalMetadataPath, "views/Movies/folder.jpg", "view");
            Write(_paths.InternalMetadataPath, "library/ab/item.nfo", "library item");
            Write(_paths.DataPath, "playlists/Mix/playlist.xml", "<Mix />");
            Write(_paths.DataPath, "livetv/timers.json", "[]");
            Write(_paths.DataPath, "connect.txt", "connect-1");
            Write(_paths.DataPath, "device.txt", "device-1");
            Write(_paths.DataPath, "library.db", "library-1");
            Write(_paths.DataPath, "activitylog.db", "activity-1");
            Write(_paths.DataPath, "notes.txt", "not a database");
            _alice = _users.AddUser("alice");
            _bob = _users.AddUser("bob");
            // Only alice gets play state. bob has none, yet the backup still writes a
            // userdata.json for him.
            _users.SaveAllUserData(_alice.InternalId, new[] { new UserItemData { Key = "movie-1", Played = true, PlayCount = 2 } }, CancellationToken.None);

            _plugin = new Plugin(_paths, new XmlSerializer());
            // The backup folder does not exist yet, and the unpaid test checks that a refused
            // backup never creates it.
            _plugin.Configuration.BackupDirectory = Path.Combine(_root, "backups");
            // The entry point receives the same host, paths, users, security and notification
            // objects that the tests inspect.
            new ServerEntryPoint(new TaskManager(), _security, new LibraryManager(), _users, _users, new FileSystem(), _paths, new ConsoleLogger(),
                new JsonSerializer(), _host, new XmlSerializer(), new ServerConfigurationManager(), _notifications, new LocalizationManager());
        }

        public void Dispose() => Directory.Delete(_root, true);

        private static void Write(string folder, string file, string text)
        {
            var path = Path.Combine(folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Maps a relative path to its place inside the full backup folder "embyserver-backup-full"
        /// under the configured backup directory.
        /// </summary>
        private string Full(string path) => Path.Combine(_plugin.Configuration.BackupDirectory, "embyserver-backup-full", path);

        /// <summary>
        /// Single throws unless the plug-in assembly holds exactly one IScheduledTask type.
        /// Activator needs a public parameterless constructor, and each call makes a fresh
        /// instance.
        /// </summary>
        private IConfigurableScheduledTask Task() => (IConfigurableScheduledTask)Activator.CreateInstance(
            typeof(Plugin).Assembly.GetTypes().Single(t => typeof(IScheduledTask).IsAssignableFrom(t)));

        /// <summary>
        /// The progress object is never observed; only the task's effects on disk and in
        /// notifications are checked.
        /// </summary>
        private Task Backup() => Task().Execute(CancellationToken.None, new Progress<double>());

        [Fact]
        public async Task ScheduledBackupCopiesTheServerAndTellsTheAdministrators()
        {
            await Backup();

            foreach (var file in new[] { "config/system.xml", "plugins/configurations/Other.xml", "root/default/Movies/options.xml",
                "metadata/collections/Set/collection.xml", "metadata/views/Movies/folder.jpg", "data/playlists/Mix/playlist.xml",
                "data/livetv/timers.json", "data/connect.txt", "data/device.txt", "data/library.db", "data/activitylog.db", "backupinfo.json" })
            {
                Assert.True(File.Exists(Full(file)), file);
            }
            Assert.False(File.Exists(Full("metadata/collections/Set/auto_poster.jpg")));
            Assert.False(File.Exists(Full("data/notes.txt")));
            Assert.False(Directory.Exists(Full("metadata/library")));
            // User data is stored per user in a folder named by the client id, and it holds the
            // serialized play state.
            Assert.Contains("\"Played\": true", File.ReadAllText(Full("_users/" + _alice.GetClientId() + "/userdata.json")));
            Assert.True(File.Exists(Full("_users/" + _bob.GetClientId() + "/userdata.json")));

            // A successful run sends exactly one notification.
            var sent = Assert.Single(_notifications.Sent);
            Assert.Equal("system.backupcompleted", sent.EventId);
            Assert.Equal("Backup completed on Media Server", sent.Title);
        }

        [Fact]
        public async Task AnOptionalCategoryTurnedOffLosesItsEarlierCopy()
        {
            // Turning the option off must remove the copy made earlier, so the full backup keeps
            // no stale library metadata.
            _plugin.Configuration.BackupMetadataLibrary = true;
            await Backup();
            Assert.True(File.Exists(Full("metadata/library/ab/item.nfo")));

            _plugin.Configuration.BackupMetadataLibrary = false;
            await Backup();
            Assert.False(Directory.Exists(Full("metadata/library")));
        }

        [Fact]
        public async Task UnpaidNoBackupIsWrittenAndTheFailureIsTold()
        {
            _security.IsPaid = false;

            // The failure reaches the caller and is also reported through one failure
            // notification; the backup folder is never created.
            await Assert.ThrowsAsync<Exception>(Backup);
            Assert.False(Directory.Exists(_plugin.Configuration.BackupDirectory));
            Assert.Equal("system.backupfailed", Assert.Single(_notifications.Sent).EventId);
            // Restores are refused as well when unpaid.
            await Assert.ThrowsAsync<Exception>(() => _api.Post(new RestoreFromBackup()));
        }

        [Fact]
        public async Task TheTaskIsHiddenAndDisabledUntilABackupFolderIsSet()
        {
            // With no folder set, the task is hidden and disabled, and running it anyway sends no
            // notification of any kind.
            _plugin.Configuration.BackupDirectory = "";
            Assert.True(Task().IsHidden);
            Assert.False(Task().IsEnabled);
            await Backup();
            Assert.Empty(_notifications.Sent);

            _plugin.Configuration.BackupDirectory = _root;
            Assert.False(Task().IsHidden);
        }

        [Fact]
        public async Task BackupInfoListsTheFullBackupAndTheLightOnes()
        {
            await Backup();
            // Only light-1 holds a valid backupinfo.json. "broken" has invalid JSON and "empty"
            // has no file, and neither shows up in the list.
            Write(_plugin.Configuration.BackupDirectory, "light-1/backupinfo.json", "{\"ServerVersion\":\"4.8\",\"CanRestore\":true}");
            Write(_plugin.Configuration.BackupDirectory, "broken/backupinfo.json", "{ not json");
            Directory.CreateDirectory(Path.Combine(_plugin.Configuration.BackupDirectory, "empty"));

            var info = (AllBackupsInfo)_api.Get(new GetBackupInfo());

            Assert.True(info.FullBackupInfo.IsFullBackup);
            Assert.Equal("embyserver-backup-full", info.FullBackupInfo.Name);
            // The full backup records the running server's version and the users, in this order,
            // with their client ids.
            Assert.Equal(_host.ApplicationVersion.ToString(), info.FullBackupInfo.ServerVersion);
            Assert.Equal(new[] { "alice", "bob" }, info.FullBackupInfo.Users.Select(u => u.Name));
            Assert.Equal(_alice.GetClientId(), info.FullBackupInfo.Users[0].Id);
            var light = Assert.Single(info.LightBackups);
            Assert.Equal(("light-1", "4.8"), (light.Name, light.ServerVersion));
        }

        [Fact]
        public async Task RestoreBringsTheFoldersBackAndTheDatabasesAtShutdown()
        {
            await Backup();
            var metadata = Path.Combine(_root, "custom-metadata");
            // Before the restore, the backup's system.xml names a custom metadata folder, the live
            // tree loses a file, and two data files change. Each restored item can then be told
            // apart from what was there.
            Write(Full("config"), "system.xml", $"<ServerConfiguration><MetadataPath>{metadata}</MetadataPath></ServerConfiguration>");
            File.Delete(Path.Combine(_paths.RootFolderPath, "default/Movies/options.xml"));
            Write(_paths.DataPath, "library.db", "library-2, changed");
            Write(_paths.DataPath, "device.txt", "device-2, changed");
            var disposed = 0;
            // The restore shuts the host down, and the counter shows it is disposed exactly once.
            _host.Disposed += (s, e) => disposed++;

            await _api.Post(new RestoreFromBackup { RestoreServerId = false });

            Assert.Equal(1, disposed);
            Assert.True(File.Exists(Path.Combine(_paths.RootFolderPath, "default/Movies/options.xml")));
            Assert.Contains(metadata, File.ReadAllText(Path.Combine(_paths.ConfigurationDirectoryPath, "system.xml")));
            // Metadata goes to the path that the backup's system.xml names.
            Assert.True(File.Exists(Path.Combine(metadata, "collections/Set/collection.xml")));
            // The database is back to its backed-up content, while device.txt keeps the changed
            // value because RestoreServerId is false.
            Assert.Equal("library-1", File.ReadAllText(Path.Combine(_paths.DataPath, "library.db")));
            Assert.Equal("device-2, changed", File.ReadAllText(Path.Combine(_paths.DataPath, "device.txt")));

            // This call leaves RestoreServerId at its default, and device.txt is restored.
            await _api.Post(new RestoreFromBackup { UseFiles = "embyserver-backup-full" });
            Assert.Equal("device-1", File.ReadAllText(Path.Combine(_paths.DataPath, "device.txt")));

            // A light backup's databases come back from its own folder.
            Write(_plugin.Configuration.BackupDirectory, "light-1/backupinfo.json", "{\"CanRestore\":true}");
            Write(_plugin.Configuration.BackupDirectory, "light-1/data/library.db", "library-light");
            await _api.Post(new RestoreFromBackup { UseFiles = "light-1" });
            Assert.Equal("library-light", File.ReadAllText(Path.Combine(_paths.DataPath, "library.db")));

            // An unknown backup name fails with ResourceNotFoundException.
            await Assert.ThrowsAsync<ResourceNotFoundException>(() => _api.Post(new RestoreFromBackup { UseFiles = "no-such-backup" }));
        }

        [Fact]
        public async Task DatabasesStayWhenTheHostStopsWithoutARestore()
        {
            await Backup();
            Write(_paths.DataPath, "library.db", "library-2, changed");

            // Stopping the host with no restore pending must not write any database back.
            _host.Shutdown();

            Assert.Equal("library-2, changed", File.ReadAllText(Path.Combine(_paths.DataPath, "library.db")));
        }

        [Fact]
        public async Task RestoreDataPutsOneUsersPlayStateOnAnother()
        {
            await Backup();

            // The first two mappings name an unknown source or target and are skipped without an
            // error; only the third is applied.
            _api.Post(new RestoreDataFromBackup
            {
                Users = new[]
                {
                    new UserRestoreInfo { SourceUserId = "missing", TargetUserId = _bob.GetClientId() },
                    new UserRestoreInfo { SourceUserId = _alice.GetClientId(), TargetUserId = "nobody" },
                    new UserRestoreInfo { SourceUserId = _alice.GetClientId(), TargetUserId = _bob.GetClientId() }
                }
            });

            var restored = Assert.Single(_users.GetAllUserData(_bob.InternalId));
            // bob receives alice's single entry with its key, played flag and play count.
            Assert.Equal(("movie-1", true, 2), (restored.Key, restored.Played, restored.PlayCount));
        }
    }
}
