// Stand-in for the media server that loads the plug-ins: the server's model types that the
// plug-ins name, written from their calls. Not the server itself.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

// Namespaces that the plug-ins import and need nothing from hold only a marker, so that they exist.
namespace MediaBrowser.Model.Activity { internal static class NamespaceMarker { } }
namespace MediaBrowser.Model.Querying { internal static class NamespaceMarker { } }
namespace MediaBrowser.Model.Net { internal static class NamespaceMarker { } }

namespace MediaBrowser.Model.Drawing
{
    /// <summary>
    /// Only Png is defined here, while the server's ImageFormat also has other formats such as Jpg,
    /// Gif and Webp.
    /// </summary>
    public enum ImageFormat
    {
        Png
    }
}

namespace MediaBrowser.Model.Plugins
{
    public class BasePluginConfiguration
    {
    }

    public class PluginPageInfo
    {
        public string Name { get; set; }
        public string EmbeddedResourcePath { get; set; }
        public bool IsMainConfigPage { get; set; }
    }

    public class TranslationInfo
    {
        public string Locale { get; set; }
        public string EmbeddedResourcePath { get; set; }
    }
}

namespace MediaBrowser.Model.Dto
{
    public class NameIdPair
    {
        public string Name { get; set; }
        public string Id { get; set; }
    }
}

namespace MediaBrowser.Model.Entities
{
    /// <summary>
    /// Only these two providers exist here, while the server's enum also names others such as Tmdb
    /// and Tvdb.
    /// </summary>
    public enum MetadataProviders
    {
        Imdb,
        Zap2It
    }

    public enum VideoContentType
    {
        Movie,
        Episode
    }
}

namespace MediaBrowser.Model.Extensions
{
    public static class StringHelper
    {
        public static string Replace(string str, string oldValue, string newValue, StringComparison comparison)
        {
            return str.Replace(oldValue, newValue, comparison);
        }
    }
}

namespace MediaBrowser.Model.Services
{
    public static class MyHttpUtility
    {
        /// <summary>The URL without the query parameters of the given names.</summary>
        public static string RemoveQueryParamsFromUrl(ReadOnlySpan<char> url, string[] names)
        {
            var text = url.ToString();
            var index = text.IndexOf('?');
            if (index == -1)
            {
                return text;
            }

            var kept = Array.FindAll(text.Substring(index + 1).Split('&'),
                pair => Array.FindIndex(names, name => string.Equals(name, pair.Split('=')[0], StringComparison.OrdinalIgnoreCase)) == -1);

            return kept.Length == 0 ? text.Substring(0, index) : text.Substring(0, index + 1) + string.Join("&", kept);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RouteAttribute : Attribute
    {
        public RouteAttribute(string path, string verbs)
        {
            Path = path;
            Verbs = verbs;
        }

        public string Path { get; }
        public string Verbs { get; }
    }

    public interface IReturnVoid { }

    public interface IReturn<T> { }
}

namespace MediaBrowser.Model.Globalization
{
    /// <summary>
    /// Only the three-letter code is carried here, while the server's CountryInfo also has the
    /// country's name and two-letter code.
    /// </summary>
    public class CountryInfo
    {
        public string ThreeLetterISORegionName { get; set; }
    }

    public class CultureDto
    {
        public string Name { get; set; }
        public string TwoLetterISOLanguageName { get; set; }
        public string[] TwoLetterISOLanguageNames { get; set; }

        public override string ToString() => Name;
    }

    public interface ILocalizationManager
    {
        /// <summary>A country by its name or its two- or three-letter code; null when unknown.</summary>
        CountryInfo FindCountryInfo(ReadOnlySpan<char> country);

        string GetLocalizedString(string phrase);
    }
}

namespace MediaBrowser.Model.LiveTv
{
    public class ListingsProviderInfo
    {
        public string Id { get; set; }
        public string Country { get; set; }
        public string ListingsId { get; set; }
        public string DataVersion { get; set; }
    }

    public enum ProgramAudio
    {
        Stereo,
        DolbyDigital,
        Atmos
    }
}

namespace MediaBrowser.Model.Logging
{
    /// <summary>
    /// There is no Warn or Fatal level here, though the server's LogSeverity has both.
    /// </summary>
    public enum LogSeverity
    {
        Debug,
        Info,
        Error
    }

    public interface ILogger
    {
        void Log(LogSeverity severity, string message, params object[] paramList);
        void Debug(string message, params object[] paramList);
        void Info(string message, params object[] paramList);
        void Error(string message, params object[] paramList);
        void ErrorException(string message, Exception exception, params object[] paramList);
    }

    public interface ILogManager
    {
        ILogger GetLogger(string name);
    }
}

namespace MediaBrowser.Model.Serialization
{
    public interface IJsonSerializer
    {
        string SerializeToString(object obj);
        void SerializeToFile(object obj, string file);
        T DeserializeFromString<T>(string text);
        T DeserializeFromStream<T>(Stream stream);
        Task<T> DeserializeFromStreamAsync<T>(Stream stream);
        T DeserializeFromFile<T>(string file) where T : class;
    }

    public interface IXmlSerializer
    {
        object DeserializeFromFile(Type type, string file);
        void SerializeToFile(object obj, string file);
    }
}

namespace MediaBrowser.Model.IO
{
    public class FileSystemMetadata
    {
        public bool Exists { get; set; }
        public string FullName { get; set; }
        public string Name { get; set; }
        public string Extension { get; set; }
        public long Length { get; set; }
        public DateTimeOffset LastWriteTimeUtc { get; set; }
        public bool IsDirectory { get; set; }
    }

    public interface IFileSystem
    {
        void CreateDirectory(string path);
        string GetDirectoryName(string path);
        FileSystemMetadata GetFileInfo(string path);
        IEnumerable<FileSystemMetadata> GetDirectories(string path, bool recursive = false);
        IEnumerable<FileSystemMetadata> GetFileSystemEntries(string path, bool recursive = false);
        void CopyFile(string source, string target, bool overwrite);
        void DeleteFile(string path);
        void DeleteDirectory(string path, bool recursive);
        Stream OpenRead(string path);
    }
}

namespace MediaBrowser.Model.Configuration
{
    /// <summary>The server's settings, system.xml in its configuration folder.</summary>
    public class ServerConfiguration
    {
        /// <summary>
        /// MetadataPath is the only setting this class holds here, while the server's configuration
        /// has many more.
        /// </summary>
        public string MetadataPath { get; set; }
    }
}

namespace MediaBrowser.Model.Tasks
{
    public interface ITaskManager { }

    public class TaskTriggerInfo
    {
        public const string TriggerDaily = "DailyTrigger";

        public string Type { get; set; }
        public long? TimeOfDayTicks { get; set; }
    }

    public interface IScheduledTask
    {
        string Name { get; }
        string Key { get; }
        string Description { get; }
        string Category { get; }
        Task Execute(CancellationToken cancellationToken, IProgress<double> progress);
        IEnumerable<TaskTriggerInfo> GetDefaultTriggers();
    }

    public interface IConfigurableScheduledTask : IScheduledTask
    {
        bool IsHidden { get; }
        bool IsEnabled { get; }
        bool IsLogged { get; }
    }
}

namespace MediaBrowser.Model.Providers
{
    public class RemoteSubtitleInfo
    {
        public string Id { get; set; }
        public string ProviderName { get; set; }
        public string Name { get; set; }
        public string Format { get; set; }
        public string Language { get; set; }
        public string Author { get; set; }
        public string Comment { get; set; }
        public DateTimeOffset? DateCreated { get; set; }
        public float? CommunityRating { get; set; }
        public int? DownloadCount { get; set; }
        public bool? IsHashMatch { get; set; }
        public bool? IsForced { get; set; }
        public bool? IsHearingImpaired { get; set; }
    }
}
