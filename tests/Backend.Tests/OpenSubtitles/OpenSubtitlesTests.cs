/*
 * Exercises the OpenSubtitles subtitle provider through a RecordingHttpClient that answers
 * requests and keeps every one it is sent. Each test gets a fresh temporary folder holding a 128
 * KiB movie file, a Plugin whose options LogIn replaces, and a provider that shares the plug-in's
 * EncryptionManager. Tests search and download through the provider. They then assert on both the
 * returned results and the recorded requests, picked out by API endpoint. Expected ids, counts and
 * failures depend on the fake client's replies for each account name and file id.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Common.Net;
using MediaBrowser.Controller.Subtitles;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Globalization;
using OpenSubtitles;
using StandIn;
using Xunit;

namespace Backend.Tests.OpenSubtitles
{
    /// <summary>The plug-in is a single instance, so these tests run one at a time.</summary>
    public class OpenSubtitlesTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance keeps the folders of separate tests apart; Dispose removes
        /// the folder with everything in it.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "opensubtitles-" + Guid.NewGuid().ToString("N"));
        private readonly RecordingHttpClient _http = new RecordingHttpClient();
        private readonly SecurityManager _security = new SecurityManager();
        private readonly Plugin _plugin;
        private readonly OpenSubtitlesProvider _provider;
        private readonly string _movie;

        public OpenSubtitlesTests()
        {
            Replacement.Start();
            // One EncryptionManager instance is handed to both the plug-in and the provider.
            var encryption = new EncryptionManager();
            _plugin = new Plugin(new ServerApplicationPaths(_root), new XmlSerializer(), encryption);
            _provider = new OpenSubtitlesProvider(new ConsoleLogger("test"), new LocalizationManager(), _http, new ServerConfigurationManager(),
                encryption, new JsonSerializer(), new FileSystem(), _security);
            // 128 KiB of zeros: its movie hash is the length, 0000000000020000.
            Directory.CreateDirectory(_root);
            // The expected result name "Night.of.the.Living.Dead.1968.720p.en.srt" is this file
            // name with its extension swapped for language and format.
            _movie = Path.Combine(_root, "Night.of.the.Living.Dead.1968.720p.mkv");
            File.WriteAllBytes(_movie, new byte[128 * 1024]);
        }

        public void Dispose() => Directory.Delete(_root, true);

        /// <summary>
        /// The plain password goes into PasswordHash; after a login the stored value starts with
        /// "h:". Empty user and password mean no account.
        /// </summary>
        private void LogIn(string user, string password) => _plugin.UpdateConfiguration(new OpenSubtitleOptions { Username = user, PasswordHash = password });

        /// <summary>
        /// The default id "tt0063350" reaches the service as imdb_id=63350, without the "tt" prefix
        /// and leading zeros.
        /// </summary>
        private static SubtitleSearchRequest Movie(string path, string imdb = "tt0063350")
        {
            var request = new SubtitleSearchRequest
            {
                MediaPath = path,
                ContentType = VideoContentType.Movie,
                LanguageInfo = new CultureDto { Name = "en", TwoLetterISOLanguageName = "en", TwoLetterISOLanguageNames = new[] { "en" } }
            };
            request.ProviderIds["Imdb"] = imdb;
            return request;
        }

        /// <summary>
        /// Result ids read format_language_fileId_forced_hearingImpaired, so
        /// "srt_en_5002_False_True" is a hearing-impaired English SRT.
        /// </summary>
        private async Task<string[]> Search(SubtitleSearchRequest request) => (await _provider.Search(request, CancellationToken.None)).Select(r => r.Id).ToArray();

        /// <summary>
        /// The trailing "?" in "subtitles?" matches only the search URL with its query string.
        /// </summary>
        private HttpRequestOptions[] Requests(string endpoint) => _http.Requests.Where(r => r.Url.Contains("/api/v1/" + endpoint)).ToArray();

        [Fact]
        public async Task SearchWithAnAccountOrdersByHashMatchThenDownloadsThenRating()
        {
            LogIn("reader", "pages&ink");

            var results = (await _provider.Search(Movie(_movie), CancellationToken.None)).ToArray();

            // 5001 comes first as the hash match; 5003 and 5002 follow by download count, then
            // rating.
            Assert.Equal(new[] { "srt_en_5001_False_False", "srt_en_5003_True_False", "srt_en_5002_False_True" }, results.Select(r => r.Id));
            Assert.True(results[0].IsHashMatch);
            Assert.Equal(("Night.of.the.Living.Dead.1968.720p.en.srt", 120, 6.5f), (results[0].Name, results[0].DownloadCount, results[0].CommunityRating));
            Assert.Equal("Open Subtitles", _provider.Name);
            Assert.StartsWith("h:", _plugin.Configuration.PasswordHash);

            var search = Assert.Single(Requests("subtitles?"));
            // 128 KiB is 131072 bytes, which is 0x20000, printed as 16 hex digits.
            Assert.Contains("moviehash=0000000000020000", search.Url);
            Assert.Contains("imdb_id=63350", search.Url);
            Assert.Contains("Bearer ", search.RequestHeaders["Authorization"]);
            // A logged-in free account sends ApiKeyFree rather than ApiKey.
            Assert.Equal(_plugin.ApiKeyFree, search.RequestHeaders["Api-Key"]);
        }

        [Fact]
        public async Task DownloadFetchesTheSubtitleTextOfAResultsId()
        {
            LogIn("reader", "pages&ink");
            // Index 2 is 5002, the hearing-impaired result checked below.
            var id = (await Search(Movie(_movie)))[2];

            var subtitle = await _provider.GetSubtitles(id, CancellationToken.None);

            Assert.Equal(("srt", "en", false, true), (subtitle.Format, subtitle.Language, subtitle.IsForced, subtitle.IsHearingImpaired));
            Assert.Contains("[WIND HOWLING]", new StreamReader(subtitle.Stream).ReadToEnd());
            // One login serves the search and the download.
            Assert.Single(Requests("login"));
        }

        [Fact]
        public async Task WithoutAnAccountOnlyASupporterSearches()
        {
            // With no account and no paid supporter status, search returns nothing and sends no
            // HTTP request at all.
            LogIn("", "");
            Assert.Empty(await Search(Movie(_movie)));
            Assert.Empty(_http.Requests);

            _security.IsPaid = true;
            LogIn("", "");
            // A supporter without an account still searches, without a login and with ApiKey in
            // place of ApiKeyFree.
            Assert.Equal(3, (await Search(Movie(_movie))).Length);
            Assert.Empty(Requests("login"));
            Assert.Equal(_plugin.ApiKey, Requests("subtitles?")[0].RequestHeaders["Api-Key"]);
        }

        [Fact]
        public async Task AVipLoginSwitchesToItsAddressAndTheOtherKey()
        {
            LogIn("patron", "golden");

            // The second search reuses the first login's token.
            await Search(Movie(_movie));
            await Search(Movie(_movie));

            Assert.Single(Requests("login"));
            var searches = Requests("subtitles?");
            Assert.Equal(2, searches.Length);
            Assert.All(searches, s => Assert.StartsWith("https://vip-api.opensubtitles.com/api/v1/", s.Url));
            Assert.All(searches, s => Assert.Equal(_plugin.ApiKey, s.RequestHeaders["Api-Key"]));
        }

        [Fact]
        public async Task AnEpisodeIsFoundByItsSeriesImdbIdSeasonAndEpisode()
        {
            LogIn("reader", "pages&ink");
            var request = new SubtitleSearchRequest
            {
                MediaPath = Path.Combine(_root, "episode.mkv"),
                ContentType = VideoContentType.Episode,
                SeriesName = "Harbor Lights",
                ParentIndexNumber = 1,
                IndexNumber = 2,
                LanguageInfo = new CultureDto { TwoLetterISOLanguageNames = new[] { "en" } }
            };
            // The episode file must exist on disk.
            File.WriteAllText(request.MediaPath, "episode");
            // "tt9000001" is sent as imdb_id=9000001.
            request.SeriesProviderIds["Imdb"] = "tt9000001";

            Assert.Equal(new[] { "srt_en_6102_False_False" }, await Search(request));
            var search = Requests("subtitles?").Last();
            Assert.Contains("imdb_id=9000001", search.Url);
            Assert.Contains("season_number=1", search.Url);
            Assert.Contains("episode_number=2", search.Url);
            // With the series' IMDb id, its name is not sent.
            Assert.DoesNotContain("Harbor", search.Url);
        }

        [Fact]
        public async Task ForcedAndHearingImpairedFiltersApply()
        {
            LogIn("reader", "pages&ink");
            var forced = Movie(_movie);
            // Each flag narrows the three movie results to the one matching subtitle.
            forced.IsForced = true;
            var hearingImpaired = Movie(_movie);
            hearingImpaired.IsHearingImpaired = true;

            Assert.Equal(new[] { "srt_en_5003_True_False" }, await Search(forced));
            Assert.Equal(new[] { "srt_en_5002_False_True" }, await Search(hearingImpaired));
        }

        [Fact]
        public async Task ASecondPassLeavesTheFileNameOutUnlessTheMatchMustBePerfect()
        {
            LogIn("reader", "pages&ink");
            var other = Path.Combine(_root, "my home video.mkv");
            File.WriteAllText(other, "not the movie");

            // The first request carries the URL-encoded file name as query. The second request
            // drops it, and its three results are returned.
            Assert.Equal(3, (await Search(Movie(other))).Length);
            var searches = Requests("subtitles?");
            Assert.Equal(2, searches.Length);
            Assert.Contains("query=my%20home%20video.mkv", searches[0].Url);
            Assert.DoesNotContain("query=", searches[1].Url);

            var perfect = Movie(other);
            perfect.IsPerfectMatch = true;
            // A perfect match allows no second pass, so only one more search request is sent,
            // bringing the total from 2 to 3.
            Assert.Empty(await Search(perfect));
            Assert.Equal(3, Requests("subtitles?").Length);
        }

        [Fact]
        public async Task LanguagesAreNormalisedToTheServicesCodes()
        {
            LogIn("reader", "pages&ink");
            var portuguese = Movie(_movie);
            portuguese.LanguageInfo = new CultureDto { TwoLetterISOLanguageName = "pt", TwoLetterISOLanguageNames = new[] { "pt-BR", "pt" } };
            // "pt-BR" is listed first in TwoLetterISOLanguageNames and is sent as is, giving the
            // Brazilian result 5004.
            Assert.Equal(new[] { "srt_pt-BR_5004_False_False" }, await Search(portuguese));

            var downloader = OpenSubtitleComDownloader.Current;
            var served = new[] { "en", "de", "pt-BR", "pt-PT", "zh-CN" };
            CultureDto Culture(params string[] names) => new CultureDto { TwoLetterISOLanguageName = names[0], TwoLetterISOLanguageNames = names };
            // Bare "pt" maps to "pt-PT" and "zh" to "zh-CN"; "de-AT" falls back to its base "de";
            // an unserved "xx" passes through unchanged; a null culture gives null.
            Assert.Equal("pt-PT", downloader.NormalizeLanguage(Culture("pt"), null, served));
            Assert.Equal("de", downloader.NormalizeLanguage(Culture("de-AT"), null, served));
            Assert.Equal("zh-CN", downloader.NormalizeLanguage(Culture("zh"), null, served));
            Assert.Equal("xx", downloader.NormalizeLanguage(Culture("xx"), null, served));
            Assert.Null(downloader.NormalizeLanguage(null, null, served));
        }

        [Fact]
        public async Task ASpentQuotaStopsEveryRequestForTenMinutes()
        {
            LogIn("lastcall", "onemore");
            var ids = await Search(Movie(_movie));
            // The first download succeeds; the second answers 406 Not Acceptable.
            await _provider.GetSubtitles(ids[0], CancellationToken.None);

            var spent = await Assert.ThrowsAsync<HttpException>(() => _provider.GetSubtitles(ids[1], CancellationToken.None));
            Assert.Equal(HttpStatusCode.NotAcceptable, spent.StatusCode);
            var count = _http.Requests.Count;
            // After the quota is spent, the search fails before any request goes out, so the
            // request count stays the same.
            await Assert.ThrowsAsync<RateLimitExceededException>(() => _provider.Search(Movie(_movie), CancellationToken.None));
            Assert.Equal(count, _http.Requests.Count);
        }

        [Fact]
        public async Task AnInvalidFileIdFailsAndKeepsTheLogin()
        {
            LogIn("reader", "pages&ink");

            // File id 999 is unknown to the service, and the error text is carried in the
            // exception message.
            var error = await Assert.ThrowsAsync<HttpException>(() => _provider.GetSubtitles("srt_en_999_False_False", CancellationToken.None));
            Assert.Contains("Invalid file_id", error.Message);
            await Search(Movie(_movie));
            // The failed download's login is reused by the search, so only one login is recorded.
            Assert.Single(Requests("login"));
        }

        [Fact]
        public async Task TooManyRequestsThrowsRateLimitExceeded()
        {
            _security.IsPaid = true;
            LogIn("", "");
            // Every request now gets status 429 with an empty body. No login is made for a
            // supporter without an account, so the search request itself receives it.
            _http.Answer = _ => new HttpResponseInfo { StatusCode = (HttpStatusCode)429, Content = new MemoryStream() };

            await Assert.ThrowsAsync<RateLimitExceededException>(() => _provider.Search(Movie(_movie), CancellationToken.None));
        }

        [Fact]
        public void TheMovieHashSumsTheFirstAndLastChunksWithTheLength()
        {
            var bytes = new byte[128 * 1024];
            bytes[0] = 1;
            // In little-endian 64-bit words, byte 0 adds 1 to the first 64 KiB chunk's sum and the
            // byte 8 before the end adds 2 to the last chunk's sum. The file length adds 0x20000,
            // so the total is 0x20003.
            bytes[bytes.Length - 8] = 2;
            var file = Path.Combine(_root, "hash.bin");
            File.WriteAllBytes(file, bytes);

            using var stream = File.OpenRead(file);
            Assert.Equal("0000000000020003", OpenSubtitleComDownloader.ToHexadecimal(Hasher.ComputeMovieHash(stream)));
        }
    }
}
