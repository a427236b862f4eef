// Stand-in for the media server that loads the plug-ins: the server's controller types that the
// plug-ins name, written from their calls. Not the server itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.LiveTv;
using MediaBrowser.Model.Providers;

// Namespaces that the plug-ins import and need nothing from hold only a marker, so that they exist.
namespace MediaBrowser.Controller.Dto { internal static class NamespaceMarker { } }
namespace MediaBrowser.Controller.Entities.Audio { internal static class NamespaceMarker { } }
namespace MediaBrowser.Controller.Entities.Movies { internal static class NamespaceMarker { } }
namespace MediaBrowser.Controller.Playlists { internal static class NamespaceMarker { } }
namespace MediaBrowser.Controller.Providers { internal static class NamespaceMarker { } }

namespace MediaBrowser.Controller
{
    public interface IServerApplicationPaths : IApplicationPaths
    {
        string ConfigurationDirectoryPath { get; }
        string RootFolderPath { get; }
        string InternalMetadataPath { get; }
        string DataPath { get; }
    }

    public interface IServerApplicationHost
    {
        Version ApplicationVersion { get; }
        string FriendlyName { get; }
        bool CanSelfRestart { get; }

        /// <summary>Writes the server's own databases into the given folder.</summary>
        void BackupDatabases(string folder);

        void Restart();
        void Shutdown();

        /// <summary>Raised as the host goes down, on a restart or a shutdown.</summary>
        event EventHandler Disposed;
    }
}

namespace MediaBrowser.Controller.Configuration
{
    /// <summary>
    /// Empty in this stub, unlike the server's configuration manager, which exposes the server's
    /// configuration.
    /// </summary>
    public interface IServerConfigurationManager { }
}

namespace MediaBrowser.Controller.Entities
{
    public class User
    {
        public Guid Id { get; set; }
        public long InternalId { get; set; }
        public string Name { get; set; }
        public string SortName => Name;

        /// <summary>The id that clients see.</summary>
        public string GetClientId() => Id.ToString("N");
    }

    /// <summary>A user's play state of one item.</summary>
    public class UserItemData
    {
        public string Key { get; set; }
        public bool Played { get; set; }
        public int PlayCount { get; set; }
        public long PlaybackPositionTicks { get; set; }
        public bool IsFavorite { get; set; }
    }
}

namespace MediaBrowser.Controller.Library
{
    /// <summary>
    /// Empty in this stub, unlike the server's library manager, which has members for finding and
    /// managing library items.
    /// </summary>
    public interface ILibraryManager { }

    public interface IUserManager
    {
        IEnumerable<User> Users { get; }

        /// <summary>The internal id of the user with this client id; 0 when there is none.</summary>
        long GetInternalId(string id);
    }

    public interface IUserDataManager
    {
        List<UserItemData> GetAllUserData(long internalUserId);
        void SaveAllUserData(long internalUserId, UserItemData[] userData, CancellationToken cancellationToken);
    }
}

namespace MediaBrowser.Controller.Notifications
{
    public interface INotificationManager
    {
        void SendNotification(Emby.Notifications.NotificationRequest request);
    }
}

namespace Emby.Notifications
{
    public class NotificationRequest
    {
        public string EventId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public DateTimeOffset Date { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }
}

namespace MediaBrowser.Controller.Plugins
{
    public interface IServerEntryPoint : IDisposable
    {
        void Run();
    }
}

namespace MediaBrowser.Controller.Net
{
    [AttributeUsage(AttributeTargets.Class)]
    public class AuthenticatedAttribute : Attribute
    {
        public string Roles { get; set; }
    }
}

namespace MediaBrowser.Controller.Api
{
    /// <summary>The base of a plug-in's API service: the server routes requests to its methods.</summary>
    public abstract class BaseApiService { }
}

namespace MediaBrowser.Controller.Security
{
    public interface IEncryptionManager
    {
        string EncryptString(string value);
        string DecryptString(string value);
    }
}

namespace MediaBrowser.Controller.LiveTv
{
    public class ChannelInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
        public string CallSign { get; set; }
        public string AffiliateCallSign { get; set; }
        public string ImageUrl { get; set; }
        public string LightLogoImageUrl { get; set; }
        public string LightColorLogoImageUrl { get; set; }
    }

    public class ProgramInfo
    {
        public string Id { get; set; }
        public string ChannelId { get; set; }
        public string Name { get; set; }
        public string Overview { get; set; }
        public DateTimeOffset StartDate { get; set; }
        public DateTimeOffset EndDate { get; set; }
        public List<string> Genres { get; set; } = new List<string>();
        public string OfficialRating { get; set; }
        public DateTimeOffset? OriginalAirDate { get; set; }
        public int? ProductionYear { get; set; }
        public string EpisodeTitle { get; set; }
        public int? SeasonNumber { get; set; }
        public int? EpisodeNumber { get; set; }
        public string ImageUrl { get; set; }
        public int? ImageWidth { get; set; }
        public int? ImageHeight { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public ProgramAudio? Audio { get; set; }
        public string ShowId { get; set; }
        public string SeriesId { get; set; }
        public Dictionary<string, string> SeriesProviderIds { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public bool IsSeries { get; set; }
        public bool IsMovie { get; set; }
        public bool IsSports { get; set; }
        public bool IsNews { get; set; }
        public bool IsKids { get; set; }
        public bool IsLive { get; set; }
        public bool IsNew { get; set; }
        public bool IsRepeat { get; set; }
        public bool IsPremiere { get; set; }
        public bool IsEducational { get; set; }
        public bool Is3D { get; set; }
    }

    public interface IListingsProvider
    {
        string Name { get; }
        string Type { get; }
        string SetupUrl { get; }
        Task<List<ChannelInfo>> GetChannels(ListingsProviderInfo info, CancellationToken cancellationToken);
        Task<List<NameIdPair>> GetLineups(ListingsProviderInfo info, string country, string location, CancellationToken cancellationToken);
        Task<List<ProgramInfo>> GetProgramsAsync(ListingsProviderInfo info, string channelId, DateTimeOffset startDateUtc, DateTimeOffset endDateUtc, CancellationToken cancellationToken);
        Task Validate(ListingsProviderInfo info, bool validateLogin, bool validateListings);
    }

    public interface IHasCountries
    {
        Task<string[]> GetCountries(CancellationToken cancellationToken);
    }
}

namespace MediaBrowser.Controller.Subtitles
{
    public class SubtitleSearchRequest
    {
        public CultureDto LanguageInfo { get; set; }
        public VideoContentType ContentType { get; set; }
        public string MediaPath { get; set; }
        public string Name { get; set; }
        public string SeriesName { get; set; }
        public int? IndexNumber { get; set; }
        public int? ParentIndexNumber { get; set; }
        public bool IsPerfectMatch { get; set; }
        public bool? IsForced { get; set; }
        public bool? IsHearingImpaired { get; set; }
        public Dictionary<string, string> ProviderIds { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> SeriesProviderIds { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string GetProviderId(MetadataProviders provider)
        {
            ProviderIds.TryGetValue(provider.ToString(), out var id);
            return id;
        }
    }

    public class SubtitleResponse
    {
        public string Language { get; set; }
        public string Format { get; set; }
        public bool IsForced { get; set; }
        public bool IsHearingImpaired { get; set; }
        public Stream Stream { get; set; }
    }

    /// <summary>A source of subtitles that the server searches and downloads from.</summary>
    public interface ISubtitleProvider
    {
        string Name { get; }
        Task<IEnumerable<RemoteSubtitleInfo>> Search(SubtitleSearchRequest request, CancellationToken cancellationToken);
        Task<SubtitleResponse> GetSubtitles(string id, CancellationToken cancellationToken);
    }
}
