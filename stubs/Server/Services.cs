// Stand-in for the media server that loads the plug-ins: plain working services in place of the
// server's own (logging, HTTP, JSON and XML, files, paths, host, users, notifications, countries,
// encryption, billing). Not the server itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HttpClient = System.Net.Http.HttpClient;
using HttpMethod = System.Net.Http.HttpMethod;
using HttpRequestMessage = System.Net.Http.HttpRequestMessage;
using StringContent = System.Net.Http.StringContent;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Net;
using MediaBrowser.Common.Security;
using MediaBrowser.Controller;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Controller.Notifications;
using MediaBrowser.Controller.Security;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Serialization;
using Newtonsoft.Json;

namespace StandIn
{
    public class ConsoleLogger : ILogger, ILogManager
    {
        private readonly string _name;

        public ConsoleLogger(string name = "Server")
        {
            _name = name;
        }

        public ILogger GetLogger(string name) => new ConsoleLogger(name);

        public void Log(LogSeverity severity, string message, params object[] paramList)
        {
            Console.WriteLine("{0} {1}: {2}", severity, _name, paramList.Length == 0 ? message : string.Format(CultureInfo.InvariantCulture, message, paramList));
        }

        public void Debug(string message, params object[] paramList) => Log(LogSeverity.Debug, message, paramList);

        public void Info(string message, params object[] paramList) => Log(LogSeverity.Info, message, paramList);

        public void Error(string message, params object[] paramList) => Log(LogSeverity.Error, message, paramList);

        public void ErrorException(string message, Exception exception, params object[] paramList)
        {
            Log(LogSeverity.Error, message + " " + exception.Message.Replace("{", "{{").Replace("}", "}}"), paramList);
        }
    }

    /// <summary>
    /// HTTP over System.Net.Http. The environment variable STUB_REDIRECTS maps outside addresses
    /// onto this machine: "https://a.example=http://127.0.0.1:5600;https://b.example=...".
    /// </summary>
    public class HttpClientManager : IHttpClient
    {
        private static readonly HttpClient Client = new HttpClient();
        private readonly ILogger _logger;

        public HttpClientManager(ILogger logger)
        {
            _logger = logger;
        }

        public Task<HttpResponseInfo> GetResponse(HttpRequestOptions options) => SendAsync(options, "GET");

        public async Task<HttpResponseInfo> SendAsync(HttpRequestOptions options, string httpMethod)
        {
            _logger.Info("HTTP {0} {1}", httpMethod, options.LogUrl ?? options.Url);

            using var request = new HttpRequestMessage(new HttpMethod(httpMethod), Redirect(options.Url));
            foreach (var header in options.RequestHeaders)
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            if (!string.IsNullOrEmpty(options.UserAgent))
            {
                request.Headers.TryAddWithoutValidation("User-Agent", options.UserAgent);
            }
            if (!string.IsNullOrEmpty(options.AcceptHeader))
            {
                request.Headers.TryAddWithoutValidation("Accept", options.AcceptHeader);
            }
            if (options.RequestContent != null)
            {
                request.Content = new StringContent(options.RequestContent, Encoding.UTF8, options.RequestContentType);
            }

            using var response = await Client.SendAsync(request, options.CancellationToken).ConfigureAwait(false);
            var content = new MemoryStream(await response.Content.ReadAsByteArrayAsync(options.CancellationToken).ConfigureAwait(false));

            if (options.ThrowOnErrorResponse && (int)response.StatusCode >= 400)
            {
                throw new HttpException(new StreamReader(content).ReadToEnd()) { StatusCode = response.StatusCode };
            }

            return new HttpResponseInfo
            {
                Content = content,
                StatusCode = response.StatusCode
            };
        }

        /// <summary>
        /// The URL is rewritten with the first pair in STUB_REDIRECTS whose left side is a
        /// case-insensitive prefix of it, which the server's client never does. The right side
        /// loses any trailing slash before the rest of the URL is appended. For example, the pair
        /// "A=B/" turns "A/v1.1/lineups" into "B/v1.1/lineups", with one slash between the two
        /// parts.
        /// </summary>
        private static string Redirect(string url)
        {
            foreach (var pair in (Environment.GetEnvironmentVariable("STUB_REDIRECTS") ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2, StringSplitOptions.TrimEntries);
                if (parts.Length == 2 && url.StartsWith(parts[0], StringComparison.OrdinalIgnoreCase))
                {
                    return parts[1].TrimEnd('/') + url.Substring(parts[0].Length);
                }
            }

            return url;
        }
    }

    /// <summary>JSON over Newtonsoft.Json, lenient: a number may come as a string.</summary>
    public class JsonSerializer : IJsonSerializer
    {
        public string SerializeToString(object obj) => JsonConvert.SerializeObject(obj);

        public void SerializeToFile(object obj, string file) => File.WriteAllText(file, JsonConvert.SerializeObject(obj, Formatting.Indented));

        public T DeserializeFromString<T>(string text) => JsonConvert.DeserializeObject<T>(text);

        public T DeserializeFromStream<T>(Stream stream) => DeserializeFromString<T>(new StreamReader(stream).ReadToEnd());

        public async Task<T> DeserializeFromStreamAsync<T>(Stream stream) => DeserializeFromString<T>(await new StreamReader(stream).ReadToEndAsync().ConfigureAwait(false));

        /// <summary>Null when the file is missing or empty.</summary>
        public T DeserializeFromFile<T>(string file) where T : class
        {
            return File.Exists(file) ? DeserializeFromString<T>(File.ReadAllText(file)) : null;
        }
    }

    public class XmlSerializer : IXmlSerializer
    {
        public object DeserializeFromFile(Type type, string file)
        {
            using var stream = File.OpenRead(file);
            return new System.Xml.Serialization.XmlSerializer(type).Deserialize(stream);
        }

        public void SerializeToFile(object obj, string file)
        {
            using var stream = File.Create(file);
            new System.Xml.Serialization.XmlSerializer(obj.GetType()).Serialize(stream, obj);
        }
    }

    public class FileSystem : IFileSystem
    {
        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public string GetDirectoryName(string path) => Path.GetDirectoryName(path);

        public FileSystemMetadata GetFileInfo(string path) => ToMetadata(new FileInfo(path));

        public IEnumerable<FileSystemMetadata> GetDirectories(string path, bool recursive = false)
        {
            return new DirectoryInfo(path).EnumerateDirectories("*", Option(recursive)).Select(ToMetadata);
        }

        public IEnumerable<FileSystemMetadata> GetFileSystemEntries(string path, bool recursive = false)
        {
            return new DirectoryInfo(path).EnumerateFileSystemInfos("*", Option(recursive)).Select(ToMetadata);
        }

        public void CopyFile(string source, string target, bool overwrite)
        {
            if (!File.Exists(source))
            {
                throw new FileNotFoundException("File not found: " + source, source);
            }
            File.Copy(source, target, overwrite);
        }

        public void DeleteFile(string path) => File.Delete(path);

        public void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);

        public Stream OpenRead(string path) => File.OpenRead(path);

        private static SearchOption Option(bool recursive) => recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

        private static FileSystemMetadata ToMetadata(FileSystemInfo info)
        {
            var file = info as FileInfo;
            return new FileSystemMetadata
            {
                Exists = info.Exists,
                FullName = info.FullName,
                Name = info.Name,
                Extension = file == null ? null : info.Extension,
                Length = file != null && info.Exists ? file.Length : 0,
                LastWriteTimeUtc = info.Exists ? info.LastWriteTimeUtc : DateTimeOffset.MinValue,
                IsDirectory = file == null
            };
        }
    }

    /// <summary>The server's folders, all under one server folder.</summary>
    public class ServerApplicationPaths : IServerApplicationPaths
    {
        public ServerApplicationPaths(string programDataPath)
        {
            ProgramDataPath = Path.GetFullPath(programDataPath);
        }

        public string ProgramDataPath { get; }
        public string ConfigurationDirectoryPath => Path.Combine(ProgramDataPath, "config");
        public string PluginConfigurationsPath => Path.Combine(ProgramDataPath, "plugins", "configurations");
        public string RootFolderPath => Path.Combine(ProgramDataPath, "root");
        public string InternalMetadataPath => Path.Combine(ProgramDataPath, "metadata");
        public string DataPath => Path.Combine(ProgramDataPath, "data");
    }

    public class ServerApplicationHost : IServerApplicationHost
    {
        private readonly IServerApplicationPaths _paths;

        public ServerApplicationHost(IServerApplicationPaths paths)
        {
            _paths = paths;
        }

        public Version ApplicationVersion { get; } = new Version(4, 9, 1, 0);
        public string FriendlyName { get; set; } = "Media Server";
        public bool CanSelfRestart { get; set; }

        public event EventHandler Disposed;

        /// <summary>The server's own database is library.db in its data folder.</summary>
        public void BackupDatabases(string folder)
        {
            var database = Path.Combine(_paths.DataPath, "library.db");
            if (File.Exists(database))
            {
                Directory.CreateDirectory(folder);
                File.Copy(database, Path.Combine(folder, "library.db"), true);
            }
        }

        /// <summary>
        /// Restart and Shutdown only raise Disposed. Nothing is stopped or started here, unlike the
        /// server's host, which restarts or ends its process.
        /// </summary>
        public void Restart() => Disposed?.Invoke(this, EventArgs.Empty);

        public void Shutdown() => Disposed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Users and their play state, kept in users.json in the server folder.</summary>
    public class UserStore : IUserManager, IUserDataManager
    {
        private readonly string _file;
        private readonly JsonSerializer _json = new JsonSerializer();

        public UserStore(IServerApplicationPaths paths)
        {
            _file = Path.Combine(paths.ProgramDataPath, "users.json");
        }

        public class StoredUser : User
        {
            public List<UserItemData> Data { get; set; } = new List<UserItemData>();
        }

        public IEnumerable<User> Users => Load();

        public User AddUser(string name)
        {
            var users = Load();
            var user = new StoredUser { Id = Guid.NewGuid(), InternalId = users.Select(u => u.InternalId).DefaultIfEmpty().Max() + 1, Name = name };
            users.Add(user);
            Save(users);
            return user;
        }

        public long GetInternalId(string id) => Load().FirstOrDefault(u => u.GetClientId() == id || u.Id.ToString() == id)?.InternalId ?? 0;

        public List<UserItemData> GetAllUserData(long internalUserId) => Load().First(u => u.InternalId == internalUserId).Data;

        public void SaveAllUserData(long internalUserId, UserItemData[] userData, CancellationToken cancellationToken)
        {
            var users = Load();
            var data = users.First(u => u.InternalId == internalUserId).Data;
            foreach (var item in userData)
            {
                data.RemoveAll(i => i.Key == item.Key);
                data.Add(item);
            }
            Save(users);
        }

        private List<StoredUser> Load() => _json.DeserializeFromFile<List<StoredUser>>(_file) ?? new List<StoredUser>();

        private void Save(List<StoredUser> users)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file));
            _json.SerializeToFile(users, _file);
        }
    }

    /// <summary>Notifications are written to the log.</summary>
    public class NotificationManager : INotificationManager
    {
        private readonly ILogger _logger;

        public NotificationManager(ILogger logger)
        {
            _logger = logger;
        }

        public void SendNotification(Emby.Notifications.NotificationRequest request)
        {
            _logger.Info("Notification {0}: {1} {2}", request.EventId, request.Title, request.Description);
        }
    }

    /// <summary>Countries through System.Globalization.RegionInfo; the server's phrases.</summary>
    public class LocalizationManager : ILocalizationManager
    {
        private static readonly Dictionary<string, string> Phrases = new Dictionary<string, string>
        {
            ["BackupCompletedOn"] = "Backup completed on {0}",
            ["BackupFailedOn"] = "Backup failed on {0}"
        };

        /// <summary>
        /// Only the two backup phrases have text. Any other phrase comes back unchanged as its own
        /// key, while the server translates its full phrase set.
        /// </summary>
        public string GetLocalizedString(string phrase) => Phrases.TryGetValue(phrase, out var text) ? text : phrase;

        public CountryInfo FindCountryInfo(ReadOnlySpan<char> country)
        {
            var name = country.ToString();
            var region = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                .Select(c => new RegionInfo(c.Name))
                .FirstOrDefault(r => string.Equals(r.TwoLetterISORegionName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(r.ThreeLetterISORegionName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(r.EnglishName, name, StringComparison.OrdinalIgnoreCase));

            return region == null ? null : new CountryInfo { ThreeLetterISORegionName = region.ThreeLetterISORegionName };
        }
    }

    /// <summary>Reversible encryption: AES with a random IV in front, as base64.</summary>
    public class EncryptionManager : IEncryptionManager
    {
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("stand-in server key"));

        public string EncryptString(string value)
        {
            using var aes = Aes.Create();
            aes.Key = Key;
            var data = aes.EncryptCbc(Encoding.UTF8.GetBytes(value), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(data).ToArray());
        }

        public string DecryptString(string value)
        {
            var bytes = Convert.FromBase64String(value);
            using var aes = Aes.Create();
            aes.Key = Key;
            return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16)));
        }
    }

    /// <summary>
    /// Billing stand-in: unpaid. Nothing but a test's own call sets IsPaid; no start, setting or
    /// environment variable does.
    /// </summary>
    public class SecurityManager : ISecurityManager
    {
        public bool IsPaid { get; set; }

        /// <summary>
        /// The feature name is ignored, so every feature gets the same answer, IsPaid. The server's
        /// manager decides per feature.
        /// </summary>
        public Task<bool> IsFeatureAllowed(string feature, CancellationToken cancellationToken) => Task.FromResult(IsPaid);

        public Task<bool> IsSupporter(CancellationToken cancellationToken) => Task.FromResult(IsPaid);
    }

    /// <summary>
    /// These three managers have empty bodies here, so they offer none of the server's
    /// configuration, task or library functions.
    /// </summary>
    public class ServerConfigurationManager : MediaBrowser.Controller.Configuration.IServerConfigurationManager { }

    public class TaskManager : MediaBrowser.Model.Tasks.ITaskManager { }

    public class LibraryManager : ILibraryManager { }
}
