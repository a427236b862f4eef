/*
 * Talks to the OpenSubtitles REST API to search for subtitles and download them. A search builds
 * one or more OpenSubtitleQuery entries from a request, folds them into one query string and turns
 * the JSON hits into RemoteSubtitleInfo items. Each item's Id packs the format, language, file id
 * and two flags, and GetSubtitles later splits that Id to fetch the file. Every API call goes
 * through GetResponse, which throttles on a shared timestamp, turns error statuses into
 * exceptions, and may clear the login token or set a quota block. The login token, keys, base URL
 * and language list live in instance fields and are reused until reset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Extensions;
using MediaBrowser.Common.Net;
using MediaBrowser.Common.Security;
using MediaBrowser.Controller.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Controller.Security;
using MediaBrowser.Controller.Subtitles;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.IO;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Net;
using MediaBrowser.Model.Providers;
using MediaBrowser.Model.Serialization;
using MediaBrowser.Model.Tasks;

namespace OpenSubtitles
{
    public sealed class OpenSubtitleComDownloader
    {
        const string API_SUFFIX = "/api/v1";

        const string API_BASE = "https://api.opensubtitles.com";

        // needed to inject login token into api requests
        private string _token;
        /// <summary>
        /// _userAgent and _apiKey start as the free pair. RefreshPremiereInfo swaps them to the
        /// Plugin.Instance main pair for supporters, and Login does the same when the returned base
        /// URL contains "vip".
        /// </summary>
        private string _userAgent;
        private string _apiKey;
        /// <summary>
        /// When false, SearchInternal returns no results unless a username and password are
        /// configured. RefreshPremiereInfo sets it true only for supporters.
        /// </summary>
        private bool _allowAnonymous;
        /// <summary>
        /// Separates the five fields of a result Id, which processResults builds and GetSubtitles
        /// splits again.
        /// </summary>
        private const char IdSplitChar = '_';
        private ISecurityManager _securityManager;
        /// <summary>
        /// Null means supporter status has not been checked since the last reset. SearchInternal
        /// uses this to decide whether to ask the security manager.
        /// </summary>
        private bool? _hasPremiere = null;
        /// <summary>
        /// Set by every constructor call, so it refers to the most recently built instance.
        /// </summary>
        public static OpenSubtitleComDownloader Current;

        /// <summary>
        /// A stored password must start with this prefix, or DecryptPassword treats it as empty.
        /// </summary>
        private const string PasswordHashPrefix = "h:";

        /// <summary>
        /// Static, so the spacing enforced by CheckRateLimit is shared by all instances. It holds
        /// the UtcNow ticks of the last request let through, and starts at zero, so the first
        /// request is never delayed.
        /// </summary>
        private static long _lastRequestTicks;
        protected readonly ILogger _logger;
        protected readonly IHttpClient _httpClient;
        protected readonly IServerConfigurationManager _config;
        protected readonly IJsonSerializer _json;
        protected readonly IFileSystem _fileSystem;
        protected readonly IEncryptionManager _encryption;
        protected ILocalizationManager _localizationManager;

        /// <summary>
        /// Cache of the API's language list. It stays null until the first successful fetch or HTTP
        /// status error in GetOpenSubtitlesLanguages, and ResetLoginToDefaults does not clear it.
        /// </summary>
        private OpenSubtitlesLanguage[] _openSubtitlesLanguages;
        private string baseUrl = DefaultBaseUrl;
        private const string ENDPOINT_LOGIN = "login";
        private const string ENDPOINT_SUBTITLE_SEARCH = "subtitles";
        private const string ENDPOINT_DOWNLOAD = "download";

        /// <summary>
        /// Until this instant CheckRateLimit refuses every request. ProcessErrorBody moves it ten
        /// minutes ahead when an error body mentions quota, and MinValue means no block.
        /// </summary>
        protected DateTimeOffset _quotaFilledUntil = DateTimeOffset.MinValue;

        /// <summary>
        /// Login always goes to this URL. Other calls use baseUrl, which a login response may
        /// replace.
        /// </summary>
        private const string DefaultBaseUrl = API_BASE + API_SUFFIX;

        public OpenSubtitleComDownloader(ILogger logger, ILocalizationManager localizationManager,
            IHttpClient httpClient, IServerConfigurationManager config, IEncryptionManager encryption,
            IJsonSerializer json, IFileSystem fileSystem, ISecurityManager securityManager)
        {
            _logger = logger;
            _httpClient = httpClient;
            _config = config;
            _encryption = encryption;
            _json = json;
            _fileSystem = fileSystem;
            _localizationManager = localizationManager;
            _securityManager = securityManager;
            Current = this;
            // Starts with the free key pair and no login, so the first Login or search checks
            // supporter status again.
            ResetLoginToDefaults();
        }
        public string Name => "Open Subtitles";

        /// <summary>
        /// Returns to the state right after construction: default base URL, free keys, no anonymous
        /// access, no token and unknown supporter status. The next Login therefore authenticates
        /// again, while the cached language list is kept.
        /// </summary>
        public void ResetLoginToDefaults()
        {
            _logger.Debug("Setting up OpenSubtitles");
            baseUrl = DefaultBaseUrl;
            _apiKey = Plugin.Instance.ApiKeyFree;
            _userAgent = Plugin.Instance.UserAgentFree;
            _allowAnonymous = false;
            _token = null;
            _hasPremiere = null;
        }

        /// <summary>
        /// The id must have the form built by processResults:
        /// format_language_fileId_forced_hearingImpaired. For example "srt_en_12345_True_False"
        /// gives format srt, language en, file id 12345, forced true and hearing impaired false.
        /// The flags come from bool.ToString, hence the case-insensitive compare. Splitting at most
        /// five ways keeps any extra underscores inside the last part, and fewer than five parts
        /// makes the index reads throw.
        /// </summary>
        public async Task<SubtitleResponse> GetSubtitles(string id, OpenSubtitleOptions options, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentNullException(nameof(id));
            }

            var idParts = id.Split(new[] { IdSplitChar }, 5);
            var format = idParts[0];
            var language = idParts[1];
            var ossId = idParts[2];
            var isForced = string.Equals(idParts[3], "true", StringComparison.OrdinalIgnoreCase);
            var isHearingImpaired = string.Equals(idParts[4], "true", StringComparison.OrdinalIgnoreCase);

            // Logging in first lets the download request carry a bearer token when credentials are
            // configured. Without them Login returns early and the request carries only the API
            // key.
            await Login(options, cancellationToken).ConfigureAwait(false);

            var data = await DownloadSubtitlesToString(ossId, options, cancellationToken).ConfigureAwait(false);

            // The subtitle text is re-encoded as UTF-8 into a new MemoryStream returned to the
            // caller.
            return new SubtitleResponse()
            {
                Format = format,
                Language = language,
                IsForced = isForced,
                IsHearingImpaired = isHearingImpaired,
                Stream = new MemoryStream(Encoding.UTF8.GetBytes(data))
            };
        }

        /// <summary>
        /// Works in two steps. A throttled POST of file_id to the download endpoint returns JSON
        /// holding a link. That link is then fetched directly and its whole body is read as text.
        /// </summary>
        private async Task<string> DownloadSubtitlesToString(string id,
            OpenSubtitleOptions options,
            CancellationToken cancellationToken)
        {
            var dict = new Dictionary<string, string>
            {
                { "file_id", id }
            };

            // The dictionary becomes form data. isLogin false means the current baseUrl and any
            // held token are used.
            var requestOptions = CreateHttpRequestOptions(ENDPOINT_DOWNLOAD, dict, false, cancellationToken);

            using var response = await GetResponse(requestOptions, "POST").ConfigureAwait(false);
            using var stream = response.Content;
            var downloadResult = _json.DeserializeFromStream<OpenSubtitlesDownloadResult>(stream);
            // This second request carries only the user agent, with no API key or bearer. It goes
            // straight to the HTTP client, so it skips CheckRateLimit and the error mapping in
            // GetResponse.
            var linkRequest = new HttpRequestOptions {
                CancellationToken = cancellationToken,
                Url = downloadResult.link,
                UserAgent = _userAgent
            };
            
            using var linkResponse = await _httpClient.GetResponse(linkRequest).ConfigureAwait(false);
            using var reader = new StreamReader(linkResponse.Content);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Builds the request for one API endpoint. Login requests always go to DefaultBaseUrl and
        /// never carry the token, while others use baseUrl. ThrowOnErrorResponse is off, so a
        /// status of 400 or more comes back as a response that GetResponse inspects and maps
        /// itself. A non-null data dictionary becomes the POST body, and the endpoint string may
        /// already hold a query string, as in SearchSubtitlesAsync.
        /// </summary>
        private HttpRequestOptions CreateHttpRequestOptions(string endpoint, Dictionary<string, string> data, bool isLogin, CancellationToken cancellationToken)
        {
            HttpRequestOptions options = new HttpRequestOptions
            {
                CancellationToken = cancellationToken,
                Url = (isLogin ? DefaultBaseUrl : baseUrl) + "/" + endpoint,
                UserAgent = _userAgent,
                AcceptHeader = "application/json",
                ThrowOnErrorResponse = false
            };

            if (!string.IsNullOrEmpty(_apiKey))
            {
                options.RequestHeaders.Add("Api-Key", _apiKey);
            }

            // Only include bearer on non-login requests.
            if (!isLogin && !string.IsNullOrEmpty(_token))
            {
                options.RequestHeaders.Add("Authorization", "Bearer " + _token);
            }

            if (data != null)
            {
                options.SetPostData(data);
            }

            return options;
        }
        /// <summary>
        /// Asks the security manager whether this server is a supporter, stores the answer in
        /// _hasPremiere and picks the matching key pair. Supporters get the main user agent and key
        /// and may search without a login; others get the free pair and must log in. Returns the
        /// answer.
        /// </summary>
        private async Task<bool> RefreshPremiereInfo(CancellationToken cancellationToken)
        {
            var isPremiere = await _securityManager.IsSupporter(cancellationToken).ConfigureAwait(false);
            _hasPremiere = isPremiere;
            if (isPremiere)
            {
                _userAgent = Plugin.Instance.UserAgent;
                _apiKey = Plugin.Instance.ApiKey;
                _allowAnonymous = true;
                _logger.Info("Logging into OpenSubtitles-Emby");
            }
            else
            {
                _userAgent = Plugin.Instance.UserAgentFree;
                _apiKey = Plugin.Instance.ApiKeyFree;
                _allowAnonymous = false;
                _logger.Info("Logging into OpenSubtitles-Emby-f");
            }
            return isPremiere;
        }
        /// <summary>
        /// Only values with the "h:" prefix are decrypted, and the prefix is removed first. Anything
        /// else, including null, yields an empty password.
        /// </summary>
        protected string DecryptPassword(string password)
        {
            if (string.IsNullOrEmpty(password)
                || !password.StartsWith(PasswordHashPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            return _encryption.DecryptString(password.Substring(PasswordHashPrefix.Length));
        }

        /// <summary>
        /// Checks only that both values are present and not blank. Whether they are correct is
        /// decided by the server at login.
        /// </summary>
        protected bool HasConfiguredLogin(OpenSubtitleOptions options)
        {
            var username = options.Username;
            var password = options.PasswordHash;

            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does nothing while a token is held. Otherwise it refreshes supporter status, which also
        /// resets the keys, and posts the credentials to the login endpoint only when they are
        /// configured. The login uses a 1000 ms request spacing instead of the usual 250 ms.
        /// Without credentials it returns with no token, so later calls send only the API key, and
        /// errors arrive from GetResponse as exceptions with _token still null.
        /// </summary>
        protected async Task Login(OpenSubtitleOptions options, CancellationToken cancellationToken)
        {
            if (!string.IsNullOrEmpty(_token))
            {
                return;
            }
            // Runs before the credential check, so the key pair and the anonymous flag are
            // refreshed even when no login follows.
            await RefreshPremiereInfo(cancellationToken).ConfigureAwait(false);
            var dict = new Dictionary<string, string>();

            if (HasConfiguredLogin(options))
            {
                var username = options.Username ?? string.Empty;
                var password = DecryptPassword(options.PasswordHash);

                dict.Add("username", username);
                // The decrypted password is URL-encoded here, before SetPostData receives the
                // dictionary.
                dict.Add("password", System.Web.HttpUtility.UrlEncode(password));
            }
            else
            {
                return;
            }
            var requestOptions = CreateHttpRequestOptions(ENDPOINT_LOGIN, dict, true, cancellationToken);
            using (var response = await GetResponse(requestOptions, "POST", 1000).ConfigureAwait(false))
            {
                using (var stream = response.Content)
                {
                    using (var reader = new StreamReader(stream))
                    {
                        var rawResponse = await reader.ReadToEndAsync().ConfigureAwait(false);
                        var result = _json.DeserializeFromString<OpenSubtitlesLoginResult>(rawResponse);

                        // A missing token in the response leaves _token null, so the next call
                        // tries to log in again.
                        _token = result.token;
                        _logger.Info("Got Token: {0}", !string.IsNullOrEmpty(_token));

                        // save this for future use, v2 can have a locally different base url, where v1 always
                        // uses "https://api.opensubtitles.com/api/v1"

                        if (!string.IsNullOrWhiteSpace(result.base_url))
                        {
                            var resultBaseUrl = result.base_url;
                            // all documentation says base_url returned will not include scheme, e.g. "api.opensubtitles.com/api/v1"
                            if (!resultBaseUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                            {
                                resultBaseUrl = "https://" + resultBaseUrl.TrimEnd('/') + API_SUFFIX;
                            }
                            _logger.Info("Login response says base url is {0}", resultBaseUrl);
                            // From here every non-login request uses this base URL until
                            // ResetLoginToDefaults. Login itself keeps going to DefaultBaseUrl.
                            baseUrl = resultBaseUrl;
                            // VIP users should update user agent and api key
                            if (resultBaseUrl.IndexOf("vip", StringComparison.OrdinalIgnoreCase) != -1)
                            {
                                // This replaces the free pair that RefreshPremiereInfo chose for
                                // non-supporters. The main pair stays until the next
                                // RefreshPremiereInfo or reset.
                                _userAgent = Plugin.Instance.UserAgent;
                                _apiKey = Plugin.Instance.ApiKey;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reduces the cached language objects to their codes and matches without a country.
        /// </summary>
        protected string NormalizeLanguage(CultureDto language, OpenSubtitlesLanguage[] openSubtitlesLanguages)
        {
            return NormalizeLanguage(language, null, openSubtitlesLanguages.Select(i => i.language_code).ToArray());
        }

        /// <summary>
        /// A null culture gives null. That null becomes the query's languages value, which
        /// OpenSubtitlesQuery.ToString leaves out of the query string.
        /// </summary>
        public string NormalizeLanguage(CultureDto language, string country, string[] openSubtitleLanguages)
        {
            if (language != null)
            {
                return FindBestLanguage(language, country, openSubtitleLanguages);
            }

            return null;
        }

        /// <summary>
        /// For each of the culture's names in turn, returns the first API code that equals a
        /// candidate, ignoring case. The candidates are the name, its part before a dash, that part
        /// doubled, then that part with the country. For example, "pt" against a list holding
        /// "pt-PT" and "pt-BR" fails the first two and matches "pt-PT" on "pt-pt". Only if no name
        /// matches exactly does a second pass accept a prefix match; failing that, the culture's
        /// own two-letter name is returned. With an empty list that last fallback is always the
        /// result.
        /// </summary>
        private string FindBestLanguage(CultureDto language, string country, string[] openSubtitleLanguages)
        {
            foreach (var name in language.TwoLetterISOLanguageNames)
            {
                var parts = name.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 1)
                {
                    // Try to find a 2-letter match
                    if (!string.IsNullOrEmpty(country))
                    {
                        var exactMatch = FindExactMatch(language + "-" + country, openSubtitleLanguages);
                        if (exactMatch != null)
                        {
                            return exactMatch;
                        }
                    }
                }

                var match = FindExactMatch(name, openSubtitleLanguages);
                if (match != null)
                {
                    return match;
                }

                match = FindExactMatch(parts[0], openSubtitleLanguages);
                if (match != null)
                {
                    return match;
                }

                match = FindExactMatch(parts[0] + "-" + parts[0], openSubtitleLanguages);
                if (match != null)
                {
                    return match;
                }

                if (!string.IsNullOrEmpty(country))
                {
                    match = FindExactMatch(parts[0] + "-" + country, openSubtitleLanguages);
                    if (match != null)
                    {
                        return match;
                    }
                }
            }

            // give up... may result in Invalid language error
            foreach (var name in language.TwoLetterISOLanguageNames)
            {
                var parts = name.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                // A prefix match, so "pt" accepts whichever of "pt-BR" or "pt-PT" comes first; the
                // list order decides.
                var match = FindAnyMatch(name, openSubtitleLanguages) ?? FindAnyMatch(parts[0], openSubtitleLanguages);
                if (!string.IsNullOrEmpty(match))
                {
                    return match;
                }
            }

            return language?.TwoLetterISOLanguageName;
        }

        /// <summary>
        /// Returns the list's own spelling of the code, so the casing sent to the API is the API's
        /// own.
        /// </summary>
        private string FindExactMatch(string language, string[] openSubtitleLanguages)
        {
            foreach (var i in openSubtitleLanguages)
            {
                if (string.Equals(language, i, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return null;
        }

        /// <summary>
        /// Skips null or empty entries and returns the first entry that begins with the given text,
        /// ignoring case.
        /// </summary>
        private string FindAnyMatch(string language, string[] openSubtitleLanguages)
        {
            foreach (var i in openSubtitleLanguages)
            {
                if (!string.IsNullOrEmpty(i) && i.StartsWith(language,StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return null;
        }

        /// <summary>
        /// Puts movie hash matches first (false sorts before true, hence the negation), then orders
        /// by download count and rating, both descending. Each hit becomes a RemoteSubtitleInfo
        /// built from the first entry of its files. The result is lazy, so SearchInternal's filters
        /// and final ToArray run the mapping.
        /// </summary>
        protected IEnumerable<RemoteSubtitleInfo> processResults(
            string hash,
            long movieByteSize,
            OpenSubtitleApiSearchResult results)
        {
            var defactoFormat = "srt";

            return results.data.OrderBy(x => !x.attributes.moviehash_match).ThenByDescending(x => x.attributes.download_count).ThenByDescending(x => x.attributes.ratings).Select(i => {

                // The Id fields follow the order in which GetSubtitles splits them, and the
                // booleans print as True or False.
                return new RemoteSubtitleInfo()
                {
                    Author = i.attributes.uploader.name,
                    Comment = i.attributes.comments,
                    CommunityRating = float.Parse(i.attributes.ratings.ToString()),
                    DownloadCount = i.attributes.download_count,
                    Format = defactoFormat,
                    ProviderName = Name,
                    Language = i.attributes.language,
                    // OpenSubtitles doesn't have an ID, and we need to parse options back anyway, so just make one up.
                    Id = $"{defactoFormat}_{i.attributes.language}_{i.attributes.files.First().file_id}_{i.attributes.foreign_parts_only}_{i.attributes.hearing_impaired}",
                    Name = i.attributes.files.First().file_name,
                    DateCreated = i.attributes.upload_date,
                    IsHashMatch = i.attributes.moviehash_match,
                    IsForced = i.attributes.foreign_parts_only,
                    IsHearingImpaired = i.attributes.hearing_impaired
                };
            });
        }

        /// <summary>
        /// Folds every query into one OpenSubtitlesQuery and sends a single GET. Fields are copied
        /// only when set, so a later entry overwrites what an earlier one put in the same field,
        /// and within one entry a Filename replaces a Query. Each entry also overwrites languages.
        /// A movie hash is sent only with a positive byte size, and season and episode only as a
        /// pair.
        /// </summary>
        protected async Task<OpenSubtitleApiSearchResult> SearchSubtitlesAsync(
            OpenSubtitleQuery[] queries,
            OpenSubtitleOptions options,
            CancellationToken cancellationToken)
        {
            var query = new OpenSubtitlesQuery();
            foreach (var i in queries)
            {
                query.languages = i.SubLanguageId;
                if (!string.IsNullOrWhiteSpace(i.MovieHash) && i.MovieByteSize > 0)
                {
                    query.moviehash = i.MovieHash;
                }

                if (!string.IsNullOrWhiteSpace(i.Query))
                {
                    query.query = i.Query;
                }
                if (!string.IsNullOrWhiteSpace(i.Filename))
                {
                    query.query = i.Filename;
                }

                if (!string.IsNullOrWhiteSpace(i.Episode) && !string.IsNullOrWhiteSpace(i.Season))
                {
                    query.season_number = i.Season;
                    query.episode_number = i.Episode;
                }

                if (!string.IsNullOrWhiteSpace(i.ImdbId))
                {
                    query.imdb_id = i.ImdbId;
                }
            }
            // ToString starts every pair with '&', so the first one is trimmed before the string
            // is appended after "subtitles?".
            var queryString = $"{ENDPOINT_SUBTITLE_SEARCH}?{query.ToString().TrimStart('&')}";
            var requestOptions = CreateHttpRequestOptions(queryString, null, false, cancellationToken);

            using (var response = await GetResponse(requestOptions, "GET").ConfigureAwait(false))
            {
                using (var stream = response.Content)
                {
                    return await _json.DeserializeFromStreamAsync<OpenSubtitleApiSearchResult>(stream).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Fetches the list of language codes the API accepts and keeps it in
        /// _openSubtitlesLanguages, storing a missing data array as empty. An HttpException with a
        /// status code also stores an empty array, so this instance does not try again and
        /// NormalizeLanguage falls back to the culture's own code. Exceptions without a status code
        /// are rethrown and nothing is cached.
        /// </summary>
        private async Task<OpenSubtitlesLanguage[]> GetOpenSubtitlesLanguages(
            OpenSubtitleOptions options,
            CancellationToken cancellationToken)
        {
            var result = _openSubtitlesLanguages;

            if (result != null)
            {
                return result;
            }
            var queryString = "infos/languages";
            var requestOptions = CreateHttpRequestOptions(queryString, null, false, cancellationToken);

            try
            {
                using (var response = await GetResponse(requestOptions, "GET").ConfigureAwait(false))
                {
                    using (var stream = response.Content)
                    {
                        var rawResult = await _json.DeserializeFromStreamAsync<OpenSubtitlesLanguagesResponse>(stream).ConfigureAwait(false);
                        // rawResult.data is allowed to be null (empty array will come in) so allow for default.
                        _logger.Info("Languages: {0}", _json.SerializeToString(rawResult));
                        result = (rawResult.data ?? Array.Empty<OpenSubtitlesLanguage>());

                        _openSubtitlesLanguages = result;
                        return result;
                    }
                }
            }
            catch (HttpException ex)
            {
                if (ex.StatusCode.HasValue)
                {
                    result = Array.Empty<OpenSubtitlesLanguage>();

                    _openSubtitlesLanguages = result;
                    return result;
                }
                throw;
            }

        }

        /// <summary>
        /// Default spacing of 250 ms between API requests; Login passes 1000 ms instead.
        /// </summary>
        private Task<HttpResponseInfo> GetResponse(HttpRequestOptions requestOptions, string httpMethod)
        {
            return GetResponse(requestOptions, httpMethod, 250);
        }

        /// <summary>
        /// Throws RateLimitExceededException while a quota block from ProcessErrorBody is active.
        /// Otherwise it waits until requestIntervalMs have passed since the last request: with 250
        /// ms and the last request 100 ms ago, it waits 150 ms. If the last request was a second
        /// ago the value is negative and it goes straight on. Min caps the wait at one interval,
        /// and the timestamp is set to now even for requests that fail later.
        /// </summary>
        protected async Task CheckRateLimit(int requestIntervalMs, CancellationToken cancellationToken)
        {
            if (_quotaFilledUntil >= DateTimeOffset.UtcNow)
            {
                throw new RateLimitExceededException("Pausing for OpenSubtitles rate limit");
            }

            long limitMs = Math.Min((TimeSpan.FromMilliseconds(requestIntervalMs).Ticks - (DateTimeOffset.UtcNow.Ticks - _lastRequestTicks)) / TimeSpan.TicksPerMillisecond, requestIntervalMs);

            if (limitMs > 0L)
            {
                _logger.Debug("Throttling OpenSubtitles by {0} ms", limitMs);

                await Task.Delay(Convert.ToInt32(limitMs), cancellationToken).ConfigureAwait(false);
            }

            _lastRequestTicks = DateTimeOffset.UtcNow.Ticks;
        }

        /// <summary>
        /// Throttles, sends with the content buffered, and returns the response only when its
        /// status is below 400. A higher status is logged and passed to OnErrorCode, which reads
        /// the body, disposes the response and throws. An HttpException from the client itself is
        /// logged and mapped by OnHttpException with no body, so a 406 there clears the token. The
        /// caller owns a returned response and disposes it.
        /// </summary>
        private async Task<HttpResponseInfo> GetResponse(HttpRequestOptions requestOptions, string httpMethod, int allowedRequestFrequencyMs)
        {
            // Throttling
            await CheckRateLimit(allowedRequestFrequencyMs, requestOptions.CancellationToken).ConfigureAwait(false);

            var mappedFromBody = false;
            try
            {
                requestOptions.BufferContent = true;

                var response = await _httpClient.SendAsync(requestOptions, httpMethod).ConfigureAwait(false);

                var stStatusCode = response.StatusCode;
                var iStatusCode = (int)stStatusCode;
                if (iStatusCode >= 400)
                {
                    _logger.Error("{0} {1} Response from {2}", iStatusCode, stStatusCode, requestOptions.Url);

                    // OnErrorCode always throws, so a response with status 400 or above is never
                    // returned. Its exception is already mapped from the body, so the catch below
                    // lets it pass instead of mapping it again without the body.
                    mappedFromBody = true;
                    await OnErrorCode(stStatusCode, response);
                }
                return response;
            }
            catch (HttpException ex) when (!mappedFromBody)
            {
                if (ex.StatusCode.HasValue)
                {
                    var iStatusCode = (int)ex.StatusCode.Value;
                    _logger.Error("{0} {1} Response from {2}", iStatusCode, ex.StatusCode, requestOptions.Url);
                }
                else
                {
                    _logger.ErrorException("Error from {0}", ex, requestOptions.Url);
                }

                throw OnHttpException(ex, null);
            }
        }
        /// <summary>
        /// Called for 406 responses. A body with "Invalid file_id" changes nothing. One mentioning
        /// "quota" blocks all requests for ten minutes and keeps the login. Any other body,
        /// including an empty one, drops the token so the next Login authenticates again. The file
        /// id check runs first, so a body holding both phrases changes nothing.
        /// </summary>
        private void ProcessErrorBody(string body)
        {
            if (!string.IsNullOrEmpty(body))
            {
                if (body.IndexOf("Invalid file_id", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    return;
                }
                if (body.IndexOf("quota", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    _quotaFilledUntil = DateTimeOffset.UtcNow.AddMinutes(10);
                    return;
                }
            }
            // If we aren't quota blocked, invalidate login on any error
            _token = null;
        }

        /// <summary>
        /// Chooses the exception to throw. 429 becomes RateLimitExceededException, and 406 has its
        /// body processed before the original exception is returned. Any other status, or none,
        /// returns the original unchanged.
        /// </summary>
        private Exception OnHttpException(HttpException httpException, string body)
        {
            if (httpException.StatusCode.HasValue)
            {
                switch (httpException.StatusCode.Value)
                {
                    case HttpStatusCode.NotAcceptable:
                        ProcessErrorBody(body);
                        break;
                    case HttpStatusCode.TooManyRequests:
                        return new RateLimitExceededException("Allowable request per timeframe was reached.");
                }
            }

            return httpException;
        }

        /// <summary>
        /// Takes ownership of the response and disposes it. The body text becomes the exception
        /// message, and an empty body falls back to the status name, such as "NotAcceptable". That
        /// name contains neither phrase ProcessErrorBody looks for, so a 406 with an empty body
        /// clears the token.
        /// </summary>
        private async Task OnErrorCode(HttpStatusCode statusCode, HttpResponseInfo responseInfo)
        {
            using var response = responseInfo;
            using var stream = response.Content;
            using var reader = new StreamReader(stream);
            var error = await reader.ReadToEndAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(error))
            {
                error = statusCode.ToString();
            }
            throw OnHttpException(new HttpException(error) { StatusCode = statusCode }, error);
        }

        protected class OpenSubtitleError
        {
            public int requests { get; set; }
            public int remaining { get; set; }
            public string message { get; set; }
            public int status { get; set; }
            public string reset_time { get; set; }
            public DateTime reset_time_utc { get; set; }
        }

        /// <summary>
        /// Response of the download endpoint; DownloadSubtitlesToString takes link from it to fetch
        /// the file.
        /// </summary>
        protected class OpenSubtitlesDownloadResult
        {
            public string link { get; set; }
            public string file_name { get; set; }
            public int requests { get; set; }
            public int remaining { get; set; }
            public string message { get; set; }
            public string reset_time { get; set; }
            public DateTime reset_time_utc { get; set; }
        }

        /// <summary>
        /// Property names equal the API's query parameter names, since ToString writes them as they
        /// are.
        /// </summary>
        private class OpenSubtitlesQuery
        {
            public string episode_number { get; set; }
            public string imdb_id { get; set; }
            public string languages { get; set; }
            public string moviehash { get; set; }
            public string query { get; set; } // seems to be bad naming, targets filename
            public string season_number { get; set; }

            /// <summary>
            /// Writes "&amp;name=value" for each non-null public property, escaping the value with
            /// Uri.EscapeDataString. For example languages "en" and query "a b.mkv" give pairs
            /// "&amp;languages=en" and "&amp;query=a%20b.mkv", in the order reflection returns the
            /// properties.
            /// </summary>
            public override string ToString()
            {
                var output = new StringBuilder();
                GetType().GetProperties().ToList().ForEach(p =>
                {
                    var value = p.GetValue(this, null);
                    if (value != null)
                    {
                        output.Append("&" + p.Name + "=" + Uri.EscapeDataString(value.ToString()));
                    }
                });
                return output.ToString();
            }
        }

        /// <summary>
        /// Login response; Login reads token and base_url from it.
        /// </summary>
        private class OpenSubtitlesLoginResult
        {
            public OpenSubtitlesUser user { get; set; }
            public string base_url { get; set; }
            public string token { get; set; }
            public int status { get; set; }
        }

        private class OpenSubtitlesUser
        {
            public int allowed_downloads { get; set; }
            public int allowed_translations { get; set; }
            public string level { get; set; }
            public int user_id { get; set; }
            public bool ext_installed { get; set; }
            public bool vip { get; set; }
        }

        /// <summary>
        /// Per-hit fields from the search JSON. processResults reads the flags, counts, rating,
        /// uploader, comments, date and the first entry of files.
        /// </summary>
        protected class Attributes
        {
            public string subtitle_id { get; set; }
            public string language { get; set; }
            public int download_count { get; set; }
            public int new_download_count { get; set; }
            public bool hearing_impaired { get; set; }
            public bool hd { get; set; }
            public double fps { get; set; }
            public int votes { get; set; }
            public double ratings { get; set; }
            public bool from_trusted { get; set; }
            public bool foreign_parts_only { get; set; }
            public DateTimeOffset upload_date { get; set; }
            public bool ai_translated { get; set; }
            public bool machine_translated { get; set; }
            public string release { get; set; }
            public string comments { get; set; }
            public int legacy_subtitle_id { get; set; }
            public Uploader uploader { get; set; }
            public FeatureDetails feature_details { get; set; }
            public string url { get; set; }
            public List<RelatedLink> related_links { get; set; }
            public List<File> files { get; set; }
            public bool moviehash_match { get; set; }
        }

        /// <summary>
        /// One search hit; its attributes carry everything processResults maps.
        /// </summary>
        protected class Datum
        {
            public string id { get; set; }
            public string type { get; set; }
            public Attributes attributes { get; set; }
        }

        protected class FeatureDetails
        {
            public int feature_id { get; set; }
            public string feature_type { get; set; }
            public int year { get; set; }
            public string title { get; set; }
            public string movie_name { get; set; }
            public int imdb_id { get; set; }
            public int tmdb_id { get; set; }
        }

        protected class File
        {
            public int file_id { get; set; }
            public int cd_number { get; set; }
            public string file_name { get; set; }
        }

        protected class RelatedLink
        {
            public string label { get; set; }
            public string url { get; set; }
            public string img_url { get; set; }
        }

        /// <summary>
        /// Top-level search response. processResults orders and maps its data list, and no further
        /// pages are requested.
        /// </summary>
        protected class OpenSubtitleApiSearchResult
        {
            public int total_pages { get; set; }
            public int total_count { get; set; }
            public int per_page { get; set; }
            public int page { get; set; }
            public List<Datum> data { get; set; }
        }

        protected class Uploader
        {
            public int uploader_id { get; set; }
            public string name { get; set; }
            public string rank { get; set; }
        }

        protected class OpenSubtitlesLanguage
        {
            public string language_code { get; set; }
            public string language_name { get; set; }
        }

        /// <summary>
        /// data may be null in the JSON; GetOpenSubtitlesLanguages replaces a null with an empty
        /// array.
        /// </summary>
        protected class OpenSubtitlesLanguagesResponse
        {
            public OpenSubtitlesLanguage[] data { get; set; }
        }

        public class OpenSubtitleSearchResult
        {
            public string MovieHash;
            public string SubBad;
            public string SeriesEpisode;
            public string SeriesSeason;
            public string IDMovieImdb;
            public string MovieByteSize;
            public string SubDownloadsCnt;
            public string SubRating;
            public string UserNickName;
            public string SubAuthorComment;
            public string SubFormat;
            public string SubLanguageID;
            public string IDSubtitleFile;
            public string SubFileName;
            public string SubAddDate;
            public string SubForeignPartsOnly;
        }

        /// <summary>
        /// ToString returns the wrapped value's text, or the type name from object.ToString when
        /// Value is null.
        /// </summary>
        protected class OpenSubtitleValue
        {
            public OpenSubtitleValue(object value, string type = "string")
            {
                Value = value;

                Type = type;
            }

            public string Type { get; set; }
            public object Value { get; set; }

            public override string ToString()
            {
                if (Value != null)
                {
                    return Value.ToString();
                }

                return base.ToString();
            }
        }

        /// <summary>
        /// Holds name and value pairs in Members, which the constructor creates empty.
        /// </summary>
        protected class OpenSubtitleStruct
        {
            public OpenSubtitleStruct()
            {
                Members = new List<Tuple<string, object>>();
            }

            public List<Tuple<string, object>> Members { get; set; }
        }

        /// <summary>
        /// One set of search criteria. SearchInternal builds several of these and
        /// SearchSubtitlesAsync merges them into a single request.
        /// </summary>
        public class OpenSubtitleQuery
        {
            public OpenSubtitleQuery(string subLanguageId)
            {
                SubLanguageId = subLanguageId;
            }

            public string Filename { get; set; }
            public string Episode { get; set; }
            public string Season { get; set; }
            public string Query { get; set; }
            public string SubLanguageId { get; set; }
            public string MovieHash { get; set; }
            public long MovieByteSize { get; set; }
            public string ImdbId { get; set; }
        }

        /// <summary>
        /// Searches with a file name query first. If nothing is found and the request is not a
        /// perfect match, it searches again without the file name. A perfect-match request gets one
        /// pass only.
        /// </summary>
        public async Task<IEnumerable<RemoteSubtitleInfo>> Search(SubtitleSearchRequest request, OpenSubtitleOptions options, CancellationToken cancellationToken)
        {
            RemoteSubtitleInfo[] results = await SearchInternal(request, true, options, cancellationToken)
                .ConfigureAwait(false);

            if (results.Length == 0 && !request.IsPerfectMatch)
            {
                results = await SearchInternal(request, false, options, cancellationToken)
                    .ConfigureAwait(false);
            }

            return results;
        }

        /// <summary>
        /// Strips leading t characters and zeros by parsing the rest as a number: "tt0123456"
        /// becomes "123456". Text that does not parse is returned as is, and null or empty gives
        /// null.
        /// </summary>
        protected string NormalizeImdbId(string idText)
        {
            // remove leading t and leading 0's
            if (!string.IsNullOrEmpty(idText))
            {
                if (long.TryParse(idText.TrimStart('t'), NumberStyles.Any, CultureInfo.InvariantCulture, out long value))
                {
                    return value.ToString(CultureInfo.InvariantCulture);
                }
                return idText; // just return; what we got is bad/unparsable
            }

            return null;
        }
        /// <summary>
        /// Without a configured login it searches only if anonymous search is allowed, checking
        /// supporter status when unknown, and otherwise returns an empty array. It then logs in,
        /// resolves the language code and hashes the local file when a path is given. The hash
        /// query is always included. Non-perfect matches may add a file name query, a movie
        /// IMDb-or-title query, or a series episode query. The merged result is ordered, mapped and
        /// filtered by the forced and hearing impaired flags.
        /// </summary>
        private async Task<RemoteSubtitleInfo[]> SearchInternal(SubtitleSearchRequest request, bool useFilename, OpenSubtitleOptions options, CancellationToken cancellationToken)
        {
            if (!HasConfiguredLogin(options))
            {
                if (!_hasPremiere.HasValue)
                {
                    await RefreshPremiereInfo(cancellationToken).ConfigureAwait(false);
                }
                if (!_allowAnonymous)
                {
                    return Array.Empty<RemoteSubtitleInfo>();
                }
            }
            await Login(options, cancellationToken).ConfigureAwait(false);

            OpenSubtitlesLanguage[] subtitleLanguages =
                await GetOpenSubtitlesLanguages(options, cancellationToken).ConfigureAwait(false);

            var subLanguageId = NormalizeLanguage(request.LanguageInfo, subtitleLanguages);

            string hash = null;
            long movieByteSize = 0;

            if (!string.IsNullOrWhiteSpace(request.MediaPath))
            {
                // Opens the media file only to read its length and compute the movie hash, and the
                // using block disposes the stream right after.
                using (Stream fileStream = _fileSystem.OpenRead(request.MediaPath))
                {
                    movieByteSize = fileStream.Length;
                    hash = ToHexadecimal(Hasher.ComputeMovieHash(fileStream));
                }
            }

            // With no media path this query has a null hash and byte size 0, so
            // SearchSubtitlesAsync sends no moviehash for it.
            var subtitleQueries = new List<OpenSubtitleQuery>
                {
                    new OpenSubtitleQuery(subLanguageId)
                    {
                        MovieHash = hash,
                        MovieByteSize = movieByteSize
                    }
                };

            // only search with non perfect match. False positives
            if (!request.IsPerfectMatch)
            {
                if (useFilename && !string.IsNullOrEmpty(request.MediaPath))
                {
                    var filename = Path.GetFileName(request.MediaPath);
                    if (!string.IsNullOrEmpty(filename))
                    {
                        subtitleQueries.Add(new OpenSubtitleQuery(subLanguageId)
                        {
                            Filename = filename
                        });
                    }
                }
                // The normalized IMDb id is preferred, and the title is used only when there is no
                // id.
                if (request.ContentType == VideoContentType.Movie)
                {
                    var imdbId = NormalizeImdbId(request.GetProviderId(MetadataProviders.Imdb));
                    if (!string.IsNullOrEmpty(imdbId))
                    {
                        subtitleQueries.Add(new OpenSubtitleQuery(subLanguageId)
                        {
                            ImdbId = imdbId
                        });

                    }
                    else if (!string.IsNullOrEmpty(request.Name))
                    {
                        subtitleQueries.Add(new OpenSubtitleQuery(subLanguageId)
                        {
                            Query = request.Name
                        });
                    }
                }
                else if (request.ContentType == VideoContentType.Episode)
                {
                    var seriesName = request.SeriesName ?? request.Name;
                    // Series ids are looked up with the enum's name as the key.
                    request.SeriesProviderIds.TryGetValue(MetadataProviders.Imdb.ToString(), out string seriesimdbId);
                    seriesimdbId = NormalizeImdbId(seriesimdbId);
                    if (!string.IsNullOrEmpty(seriesName) || !string.IsNullOrEmpty(seriesimdbId))
                    {
                        // A series query needs both the season (ParentIndexNumber) and the episode
                        // (IndexNumber); if either is missing, none is added.
                        if (request.ParentIndexNumber.HasValue)
                        {
                            if (request.IndexNumber.HasValue)
                            {
                                if (!string.IsNullOrEmpty(seriesimdbId))
                                {
                                    // With an IMDb id the series name is dropped, so the search
                                    // goes by id, season and episode only.
                                    seriesName = null;
                                }
                                subtitleQueries.Add(new OpenSubtitleQuery(subLanguageId)
                                {
                                    Query = seriesName,
                                    ImdbId = seriesimdbId,
                                    Season = request.ParentIndexNumber.Value.ToString(CultureInfo.InvariantCulture),
                                    Episode = request.IndexNumber.Value.ToString(CultureInfo.InvariantCulture)
                                });
                            }
                        }
                    }
                }
            }

            if (subtitleQueries.Count == 0)
            {
                return Array.Empty<RemoteSubtitleInfo>();
            }

            var searchResult = await SearchSubtitlesAsync(
                            subtitleQueries.ToArray(),
                            options,
                            cancellationToken)
                        .ConfigureAwait(false);

            IEnumerable<RemoteSubtitleInfo> processedResults = processResults(
                            hash,
                            movieByteSize,
                            searchResult);

            // Process forced and hearing impaired filters.
            if (request.IsForced.HasValue)
            {
                // Where is lazy, so both filters run when ToArray executes below. A null flag in
                // the request means no filtering on it.
                processedResults = processedResults.Where(i => i.IsForced == request.IsForced);
            }
            if (request.IsHearingImpaired.HasValue)
            {
                processedResults = processedResults.Where(i => i.IsHearingImpaired == request.IsHearingImpaired);
            }

            return processedResults.ToArray();
        }

        /// <summary>
        /// Writes each byte as two lowercase hex digits, so bytes 0x0A and 0xFF give "0aff". An
        /// empty array gives an empty string.
        /// </summary>
        public static string ToHexadecimal(byte[] bytes)
        {
            var hexArray = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                hexArray.Append(bytes[i].ToString("x2"));
            }
            return hexArray.ToString();
        }
    }
}
