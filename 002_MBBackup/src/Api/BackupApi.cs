/*
 * Exposes three admin-only HTTP routes: one restores a backup, one restores per-user data and one
 * reports which backups exist. Each request type gets its options by inheriting them. BackupApi
 * hands every call to the ServerEntryPoint singleton together with the plugin's current
 * configuration. Both restore handlers pass CancellationToken.None, so a restore started through
 * these routes cannot be cancelled from the request.
 */
using System;
using MediaBrowser.Controller.Net;
using MediaBrowser.Model.Services;
using System.Threading.Tasks;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Dto;
using MediaBrowser.Controller.Entities.Audio;
using MediaBrowser.Controller.Entities.Movies;
using System.Threading;
using MediaBrowser.Model.Querying;
using MediaBrowser.Model.Activity;
using MediaBrowser.Controller.Playlists;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Net;
using MBBackup.Configuration;
using MediaBrowser.Controller.Api;

namespace MBBackup.Api
{
    [Route("/BackupRestore/Restore", "POST")]
    [Authenticated(Roles = "Admin")]
    public sealed class RestoreFromBackup : RestoreOptions, IReturnVoid
    {
        
    }

    [Route("/BackupRestore/RestoreData", "POST")]
    [Authenticated(Roles = "Admin")]
    public sealed class RestoreDataFromBackup : DataRestoreOptions, IReturnVoid
    {

    }

    [Route("/BackupRestore/BackupInfo", "GET")]
    [Authenticated(Roles = "Admin")]
    public sealed class GetBackupInfo : IReturn<AllBackupsInfo>
    {

    }

    public class AllBackupsInfo
    {
        public BackupInfo FullBackupInfo { get; set; }
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public BackupInfo[] LightBackups { get; set; } = Array.Empty<BackupInfo>();
    }

    /// <summary>
    /// Handlers are chosen by the request type and HTTP verb in the Route attribute on each request
    /// class.
    /// </summary>
    public class BackupApi : BaseApiService
    {

        public Task Post(RestoreFromBackup request)
        {
            var cancellationToken = CancellationToken.None;

            // The returned task is handed straight back, so the request finishes when the restore
            // does.
            return ServerEntryPoint.Instance.Restore(Plugin.Instance.Configuration, request, cancellationToken);
        }

        public void Post(RestoreDataFromBackup request)
        {
            var cancellationToken = CancellationToken.None;

            ServerEntryPoint.Instance.RestoreData(Plugin.Instance.Configuration, request, cancellationToken);
        }

        public object Get(GetBackupInfo request)
        {
            var config = Plugin.Instance.Configuration;

            // Both lookups use the one configuration object read above.
            return new AllBackupsInfo
            {
                FullBackupInfo = ServerEntryPoint.Instance.GetBackupInfo(config),
                LightBackups = ServerEntryPoint.Instance.GetLightBackups(config)
            };
        }
    }

    public class RestoreOptions
    {
        /// <summary>
        /// Defaults to true when a request leaves it out.
        /// </summary>
        public bool RestoreServerId { get; set; } = true;
        public string UseFiles { get; set; }
    }

    public class DataRestoreOptions
    {
        /// <summary>
        /// Starts empty, so a request with no users gives an empty array rather than null.
        /// </summary>
        public UserRestoreInfo[] Users { get; set; } = Array.Empty<UserRestoreInfo>();
    }

    public class UserRestoreInfo
    {
        public string SourceUserId { get; set; }
        public string TargetUserId { get; set; }
    }
}
