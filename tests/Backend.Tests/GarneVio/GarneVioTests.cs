/*
 * Tests the Gracenote listings provider end to end against the local web services replacement,
 * which the constructor starts before it builds the provider. Every HTTP call goes through a
 * RecordingHttpClient, so a test can check the results, the exact request URLs, or that no request
 * was made at all. Programs is the shared entry for schedule lookups: it asks for one station on
 * one lineup at the fixed Day, optionally with a DataVersion. Expected names, numbers and ids come
 * from the replacement's data set, so changing that data means changing these assertions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarneVio;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.LiveTv;
using StandIn;
using Xunit;

namespace Backend.Tests.GarneVio
{
    public class GarneVioTests
    {
        /// <summary>
        /// xUnit builds a new instance of this class for each test, so the recorded request list
        /// and the paid flag start fresh every time. The tests that count requests depend on this.
        /// </summary>
        private readonly RecordingHttpClient _http = new RecordingHttpClient();
        private readonly SecurityManager _security = new SecurityManager { IsPaid = true };
        private readonly Gracenote _provider;

        /// <summary>
        /// Midnight UTC, so the window asked for in the URLs falls on whole-day boundaries.
        /// </summary>
        private static readonly DateTimeOffset Day = new DateTimeOffset(2026, 1, 5, 0, 0, 0, TimeSpan.Zero);

        public GarneVioTests()
        {
            // Runs first because starting the replacement also sets the environment variable that
            // maps the service hosts to its local address.
            Replacement.Start();
            _provider = new Gracenote(new LocalizationManager(), _http, new JsonSerializer(), new ConsoleLogger("test"), _security);
        }

        private Task<List<ProgramInfo>> Programs(string lineup, string station, string dataVersion = null)
        {
            // Start and end are both Day, yet the URL checked in
            // ProgramsOfADayFromTheStationsSchedule covers 24 hours from it. The provider chooses
            // the window, not the end passed here.
            return _provider.GetProgramsAsync(new ListingsProviderInfo { ListingsId = lineup, DataVersion = dataVersion }, station, Day, Day, CancellationToken.None);
        }

        [Fact]
        public void PluginServesItsPagesTranslationsAndThumbnail()
        {
            var plugin = new GarneVioPlugin();
            var assembly = plugin.GetType().Assembly;

            // The pages must come back in this order, and each embedded resource path must resolve
            // in the plug-in's own assembly.
            Assert.Equal(new[] { "garnevio", "garneviojs" }, plugin.GetPages().Select(p => p.Name));
            Assert.All(plugin.GetPages(), p => Assert.NotNull(assembly.GetManifestResourceStream(p.EmbeddedResourcePath)));
            Assert.Equal("en-US", Assert.Single(plugin.GetTranslations()).Locale);
            Assert.NotNull(plugin.GetThumbImage());
            Assert.Equal("configurationpage?name=garnevio", _provider.SetupUrl);
        }

        [Fact]
        public async Task ValidateNeedsCountryAndLineupAndMarksNewSettings()
        {
            // Country is checked first: this input has a listings id but no country, and it fails
            // on the country.
            var error = await Assert.ThrowsAsync<ArgumentException>(() => _provider.Validate(new ListingsProviderInfo { ListingsId = "x" }, false, false));
            Assert.Equal("Country is required", error.Message);
            error = await Assert.ThrowsAsync<ArgumentException>(() => _provider.Validate(new ListingsProviderInfo { Country = "USA" }, false, false));
            Assert.Equal("Listings Id is required", error.Message);

            // added has no Id, as new settings do, while saved has one. Only added gets
            // DataVersion "1", which Programs can pass back to change series-id handling (see
            // DataVersionOneTakesOnlyAnExplicitSeriesId).
            var added = new ListingsProviderInfo { Country = "USA", ListingsId = "x" };
            var saved = new ListingsProviderInfo { Country = "USA", ListingsId = "x", Id = "1" };
            await _provider.Validate(added, false, false);
            await _provider.Validate(saved, false, false);
            Assert.Equal("1", added.DataVersion);
            Assert.Null(saved.DataVersion);
        }

        [Fact]
        public async Task CountriesAreTheThreeServed()
        {
            Assert.Equal(new[] { "USA", "GBR", "CAN" }, await _provider.GetCountries(CancellationToken.None));
        }

        [Fact]
        public async Task UnpaidEveryJobIsRefusedBeforeAnyRequest()
        {
            // With the paid check failing, all three jobs must throw, and the empty request list
            // shows they throw before calling the service.
            _security.IsPaid = false;
            var info = new ListingsProviderInfo { ListingsId = "USA-OTA-90210" };

            await Assert.ThrowsAsync<Exception>(() => _provider.GetLineups(info, "USA", "90210", CancellationToken.None));
            await Assert.ThrowsAsync<Exception>(() => _provider.GetChannels(info, CancellationToken.None));
            await Assert.ThrowsAsync<Exception>(() => Programs("USA-OTA-90210", "20001"));
            Assert.Empty(_http.Requests);
        }

        [Fact]
        public async Task LineupsAreFoundByCountryAndPostalCode()
        {
            // The full country name must become the code USA in the query, as the URL check below
            // shows.
            var lineups = await _provider.GetLineups(new ListingsProviderInfo(), "United States", "90210", CancellationToken.None);

            // The vmvpd lineup without "homerun" in its name is dropped.
            Assert.Equal(new[] { "USA-OTA-90210", "USA-CA00001-X", "USA-VMVPD00002-DEFAULT" }, lineups.Select(l => l.Id));
            Assert.Equal("Local Over the Air Broadcast (Beverly Hills)", lineups[0].Name);
            Assert.Equal("HomeRun Network Tuners", lineups[2].Name);

            var request = Assert.Single(_http.Requests);
            Assert.Contains("&country=USA&postalCode=90210", request.Url);
            // Url carries the API key, while LogUrl leaves the key out and keeps the rest of the
            // query.
            Assert.Contains("api_key=", request.Url);
            Assert.DoesNotContain("api_key", request.LogUrl);
            Assert.EndsWith("/lineups?country=USA&postalCode=90210", request.LogUrl);

            // A postal code with a space finds exactly one lineup, and the part of its name inside
            // the parentheses is the city.
            Assert.Equal("London", (await _provider.GetLineups(new ListingsProviderInfo(), "GB", "SW1A 1AA", CancellationToken.None)).Single().Name.Split('(', ')')[1]);
            // An empty postal code is refused with ArgumentNullException.
            await Assert.ThrowsAsync<ArgumentNullException>(() => _provider.GetLineups(new ListingsProviderInfo(), "USA", "", CancellationToken.None));
        }

        [Fact]
        public async Task ChannelsOfALineupWithNamesAndLogos()
        {
            var channels = await _provider.GetChannels(new ListingsProviderInfo { ListingsId = "USA-CA00001-X" }, CancellationToken.None);

            Assert.Equal(new[] { "702", "704", "750" }, channels.Select(c => c.Number));
            Assert.Equal("KAAA", channels[0].Name);
            // No call sign: the affiliate's stands in.
            Assert.Equal("NBX", channels[1].Name);

            // One station asset gives three logo fields, each a different variant of the same file
            // name for station 20001.
            Assert.Equal("https://emby.tmsimg.com/assets/s20001_ll_h3_aa.png", channels[0].ImageUrl);
            Assert.Equal("https://emby.tmsimg.com/assets/s20001_lw_h3_aa.png", channels[0].LightLogoImageUrl);
            Assert.Equal("https://emby.tmsimg.com/assets/s20001_ld_h3_aa.png", channels[0].LightColorLogoImageUrl);
            // A generic logo takes no variant; a channel without a logo has none.
            Assert.Equal("https://emby.tmsimg.com/assets/genericlogo.png", channels[1].LightLogoImageUrl);
            // Channel 750 has no logo, so ImageUrl stays null.
            Assert.Null(channels[2].ImageUrl);

            var london = await _provider.GetChannels(new ListingsProviderInfo { ListingsId = "GBR-1000001-DEFAULT" }, CancellationToken.None);
            // A lineup of another country builds the same logo variants.
            Assert.Equal("https://emby.tmsimg.com/assets/s30001_lw_h3_aa.png", london[0].LightLogoImageUrl);
        }

        [Fact]
        public async Task ProgramsOfADayFromTheStationsSchedule()
        {
            var programs = await Programs("USA-OTA-90210", "20001");

            Assert.Equal(new[] { "Morning News", "Harbor Lights", "Tiny Town" }, programs.Select(p => p.Name));
            var request = Assert.Single(_http.Requests);
            // Both arguments were Day, yet the request spans 24 hours from it, written in UTC with
            // minute precision.
            Assert.Contains("&startDateTime=2026-01-05T00:00Z&endDateTime=2026-01-06T00:00Z", request.Url);

            var news = programs[0];
            Assert.Equal(Day.AddHours(6), news.StartDate);
            Assert.True(news.IsLive && news.IsNews);
            Assert.Equal((1920, 1080), (news.Width, news.Height));
            Assert.Equal(ProgramAudio.Stereo, news.Audio);
            Assert.Equal("The day's news.", news.Overview);
            // An "SH…0000" program takes the airing's own id as its show id.
            Assert.Equal(news.Id, news.ShowId);
            // The id is the program id, then "T", the start's ticks, then "C" and the station id.
            // For this 06:00 airing that is the program id, Day.AddHours(6).Ticks and "C20001".
            Assert.Equal("SH000000010000T" + news.StartDate.Ticks + "C20001", news.Id);

            var episode = programs[1];
            // The airing's rating comes before the program's, and "TVPG" becomes "TV-PG".
            Assert.Equal("TV-PG", episode.OfficialRating);
            Assert.True(episode.IsNew && episode.IsSeries && !episode.IsRepeat);
            Assert.Equal(ProgramAudio.DolbyDigital, episode.Audio);
            // Season, episode and episode title come from the program's metadata; the year and the
            // 240 by 360 image size come from the same data set.
            Assert.Equal((1, 3, "The Storm"), (episode.SeasonNumber, episode.EpisodeNumber, episode.EpisodeTitle));
            Assert.Equal("EP00000002", episode.SeriesId);
            Assert.Equal("20000002", episode.SeriesProviderIds["gracenote"]);
            Assert.Equal("EP00000002", episode.SeriesProviderIds["Zap2It"]);
            Assert.Equal(2023, episode.ProductionYear);
            Assert.Equal((240, 360), (episode.ImageWidth, episode.ImageHeight));
            Assert.Equal("A storm closes the harbor.", episode.Overview);

            // No genres: the children's audience still marks it, and a series airing that is not
            // new is a repeat.
            var kids = programs[2];
            Assert.Empty(kids.Genres);
            Assert.True(kids.IsKids && kids.IsSeries && kids.IsRepeat);

            // Under a culture with another calendar the window is still asked in Gregorian dates.
            var culture = CultureInfo.CurrentCulture;
            // th-TH uses the Thai Buddhist calendar by default, so a culture-dependent date format
            // would shift the year in the URL. The provider must still write Gregorian dates.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            try
            {
                Assert.Equal(3, (await Programs("USA-OTA-90210", "20001")).Count);
                Assert.Contains("&startDateTime=2026-01-05T00:00Z&endDateTime=2026-01-06T00:00Z", _http.Requests.Last().Url);
            }
            finally
            {
                // Restored in finally so a failed assertion does not leave the changed culture on
                // this thread.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public async Task DataVersionOneTakesOnlyAnExplicitSeriesId()
        {
            // With DataVersion "1", only a program that names a series id is a series. That id is
            // the numeric one the default mode keeps under SeriesProviderIds["gracenote"].
            var programs = await Programs("USA-OTA-90210", "20001", "1");

            Assert.False(programs[0].IsSeries);
            Assert.Equal("20000002", programs[1].SeriesId);
            Assert.False(programs[2].IsSeries);
        }

        [Fact]
        public async Task QualifiersAndRatingsOfMoviesSportsAndShows()
        {
            var programs = await Programs("USA-CA00001-X", "20002");

            var movie = programs[0];
            Assert.True(movie.IsMovie);
            // "UHD" comes before "HD", and the first resolution stays.
            Assert.Equal((3840, 2160), (movie.Width, movie.Height));
            Assert.Equal(ProgramAudio.Atmos, movie.Audio);
            // "Not Rated" is no rating.
            Assert.Null(movie.OfficialRating);
            Assert.Equal(1968, movie.ProductionYear);

            var sports = programs[1];
            // The sports airing has an episode title built from the two teams, yet it is not a
            // series.
            Assert.True(sports.IsSports && sports.IsLive && !sports.IsSeries);
            Assert.Equal("Riverside at Hilltop", sports.EpisodeTitle);

            // Canadian and British lineups take the same path. Each station here has a single
            // program whose qualifiers set the flags checked.
            var science = (await Programs("CAN-OTAM5V-DEFAULT", "40001")).Single();
            Assert.True(science.IsEducational && science.Is3D && science.IsKids);
            var garden = (await Programs("GBR-1000001-DEFAULT", "30001")).Single();
            Assert.True(garden.IsPremiere && garden.IsSeries);
        }
    }
}
