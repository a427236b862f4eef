/*
 * Supplies live TV listings from a remote listings API to the host. GetLineups finds lineups for a
 * country and postal code, GetChannels lists a lineup's stations, and GetProgramsAsync fetches one
 * station's airings. Each of these awaits EnsurePremiere before building a request URL with
 * GetUrl, which carries the API key, and each logs a copy of the URL with the key removed.
 * Responses are deserialized into the lower-case classes at the end of the file and mapped by
 * ToChannelInfo, ToLineupInfo and ToProgramInfo into host types. Validate stamps DataVersion on
 * configurations without an Id, and that value later switches how ToProgramInfo decides whether an
 * airing belongs to a series.
 */
using MediaBrowser.Common.Net;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Common.Security;
using MediaBrowser.Controller.LiveTv;
using MediaBrowser.Model.Dto;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Extensions;
using MediaBrowser.Model.Globalization;
using MediaBrowser.Model.LiveTv;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Serialization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GarneVio
{
    public class Gracenote : IListingsProvider, IHasCountries
    {
        private const string BaseUrl = "https://data.tmsapi.com/v1.1";
        private const string ApiKey = "YOUR_API_KEY";

        private readonly IHttpClient _httpClient;
        private readonly ILogger _logger;
        private readonly IJsonSerializer _jsonSerializer;
        private readonly ILocalizationManager _localizationManager;
        private readonly ISecurityManager _securityManager;

        /// <summary>
        /// Query parameter names dropped from URLs before logging; GetUrlToLog applies them to
        /// every request URL so the key added by GetUrl stays out of the log.
        /// </summary>
        private string[] ParamsToRemoveFromLog = new string[] { "api_key" };

        /// <summary>
        /// Rating values that mean no usable rating; ToProgramInfo compares the reformatted code
        /// against them case-insensitively and clears OfficialRating on a match.
        /// </summary>
        private string[] _invalidRatings = new string[] { "N/A", "Not Rated", "Passed" };

        public Gracenote(ILocalizationManager localizationManager, IHttpClient httpClient, IJsonSerializer jsonSerializer, ILogger logger, ISecurityManager securityManager)
        {
            _localizationManager = localizationManager;
            _httpClient = httpClient;
            _jsonSerializer = jsonSerializer;
            _logger = logger;
            _securityManager = securityManager;
        }

        /// <summary>
        /// Puts the key first in the query string, so callers append every further parameter
        /// starting with an ampersand, as GetLineups does with country and postalCode.
        /// </summary>
        string GetUrl(string name)
        {
            return BaseUrl + "/" + name + "?api_key=" + ApiKey;
        }

        public string Name => "GarneVio";

        public string Type => "embygn";

        /// <summary>
        /// Points at the web page the plugin class registers under the same garnevio name.
        /// </summary>
        public string SetupUrl => BasePlugin.GetPluginPageUrl("garnevio");

        /// <summary>
        /// Throws a plain Exception when the GNData feature is not allowed; the three fetch methods
        /// await it before sending anything, so a server without the feature makes no API request.
        /// </summary>
        private async Task EnsurePremiere(CancellationToken cancellationToken)
        {
            if (!await _securityManager.IsFeatureAllowed("GNData", cancellationToken))
            {
                throw new Exception("Live TV requires an active Emby Premiere subscription.");
            }
        }

        public async Task<List<ChannelInfo>> GetChannels(ListingsProviderInfo info, CancellationToken cancellationToken)
        {
            // Checked before the premium check, so a missing lineup id fails without a call to the
            // security manager.
            if (string.IsNullOrEmpty(info.ListingsId))
            {
                throw new ArgumentNullException("info.ListingsId");
            }

            await EnsurePremiere(cancellationToken).ConfigureAwait(false);

            // The lineup id goes into the path and enhancedCallSign=true follows the key; like
            // every request here it asks for a one-day unconditional cache.
            var options = new HttpRequestOptions
            {
                Url = GetUrl("lineups/" + info.ListingsId + "/channels") + "&enhancedCallSign=true",

                CancellationToken = cancellationToken,

                CacheLength = TimeSpan.FromDays(1),
                CacheMode = CacheMode.Unconditional
            };
            options.LogUrl = GetUrlToLog(options.Url.AsSpan());
            using (var httpResponse = await _httpClient.SendAsync(options, "GET").ConfigureAwait(false))
            {
                using (var response = httpResponse.Content)
                {
                    var results = await _jsonSerializer.DeserializeFromStreamAsync<GracenoteChannel[]>(response).ConfigureAwait(false);

                    // A null result from the deserializer gives an empty list instead of an
                    // exception.
                    if (results == null)
                    {
                        return new List<ChannelInfo>();
                    }

                    return results.Select(ToChannelInfo).ToList();
                }
            }
        }

        /// <summary>
        /// Maps one station to a host channel. The channel number is the raw channel string, Id is
        /// the station id that GetProgramsAsync puts into its stations path, and Name falls back to
        /// affiliateCallSign when callSign is null or empty.
        /// </summary>
        private ChannelInfo ToChannelInfo(GracenoteChannel info)
        {
            var channelInfo = new ChannelInfo
            {
                CallSign = info.callSign,
                AffiliateCallSign = info.affiliateCallSign,
                Number = info.channel,
                Name = string.IsNullOrEmpty(info.callSign) ? info.affiliateCallSign : info.callSign,
                Id = info.stationId
            };

            // Logos are set only when the station has a non-empty image uri. ImageUrl keeps the
            // uri as given, while the two light variants are rewritten and can come back null.
            if (info.preferredImage != null && !string.IsNullOrEmpty(info.preferredImage.uri))
            {
                channelInfo.ImageUrl = GetLogoVariant(info.preferredImage.uri, null);
                channelInfo.LightLogoImageUrl = GetLogoVariant(info.preferredImage.uri, "lw");
                channelInfo.LightColorLogoImageUrl = GetLogoVariant(info.preferredImage.uri, "ld");
            }

            return channelInfo;
        }

        /// <summary>
        /// Turns a relative image uri into a full image-host URL, optionally rewritten to a named
        /// logo variant such as lw or ld.
        /// </summary>
        private string GetLogoVariant(string url, string variant, bool allowDefault = false)
        {
            // With no variant, or a uri containing generic, the uri is only prefixed with the
            // image host.
            if (!string.IsNullOrEmpty(variant) && url.IndexOf("generic", StringComparison.OrdinalIgnoreCase) == -1)
            {
                var replace = "_" + variant + "_";

                // Each of the four known variant markers is swapped for the requested one, so a
                // uri naming another variant is converted; for example x_ld_y.png with variant lw
                // becomes x_lw_y.png.
                url = StringHelper.Replace(url, "_ld_", replace, StringComparison.OrdinalIgnoreCase);
                url = StringHelper.Replace(url, "_lg_", replace, StringComparison.OrdinalIgnoreCase);
                url = StringHelper.Replace(url, "_ll_", replace, StringComparison.OrdinalIgnoreCase);
                url = StringHelper.Replace(url, "_lw_", replace, StringComparison.OrdinalIgnoreCase);

                // With no marker present, the first underscore is replaced by the marker:
                // s123_h3.png with variant lw becomes s123_lw_h3.png.
                if (url.IndexOf(replace, StringComparison.OrdinalIgnoreCase) == -1)
                {
                    var index = url.IndexOf('_');
                    // The underscore must not be the last character, so a uri such as abc_ or one
                    // without any underscore gets no marker.
                    if (index != -1 && (index < url.Length - 1))
                    {
                        url = url.Substring(0, index) + replace + url.Substring(index + 1);
                    }
                }

                // All three calls here leave allowDefault false, so a uri that still lacks the
                // marker returns null and the channel gets no such logo.
                if (!allowDefault)
                {
                    if (url.IndexOf(replace, StringComparison.OrdinalIgnoreCase) == -1)
                    {
                        return null;
                    }
                }
            }

            return "https://emby.tmsimg.com/" + url;
        }

        /// <summary>
        /// Fixed list of three-letter country codes, the same form GetLineups converts its country
        /// argument to.
        /// </summary>
        public Task<string[]> GetCountries(CancellationToken cancellationToken)
        {
            return Task.FromResult(new[] { "USA", "GBR", "CAN" });
        }

        private string GetUrlToLog(ReadOnlySpan<char> url)
        {
            return MediaBrowser.Model.Services.MyHttpUtility.RemoveQueryParamsFromUrl(url, ParamsToRemoveFromLog);
        }

        public async Task<List<NameIdPair>> GetLineups(ListingsProviderInfo info, string country, string location, CancellationToken cancellationToken)
        {
            // A recognized country is replaced by its three-letter ISO code, so other recognized
            // forms become for example USA; unrecognized input is kept as given and is rejected
            // only if empty.
            var regionInfo = _localizationManager.FindCountryInfo(country.AsSpan());
            if (regionInfo != null)
            {
                country = regionInfo.ThreeLetterISORegionName;
            }

            if (string.IsNullOrEmpty(country))
            {
                throw new ArgumentNullException(nameof(country));
            }

            if (string.IsNullOrEmpty(location))
            {
                throw new ArgumentNullException(nameof(location));
            }

            await EnsurePremiere(cancellationToken).ConfigureAwait(false);

            // Lineup search by country and postal code, cached for one day like the other
            // requests.
            var options = new HttpRequestOptions
            {
                Url = GetUrl("lineups") + "&country=" + country + "&postalCode=" + location,

                CancellationToken = cancellationToken,

                CacheLength = TimeSpan.FromDays(1),
                CacheMode = CacheMode.Unconditional
            };
            options.LogUrl = GetUrlToLog(options.Url.AsSpan());

            using (var httpResponse = await _httpClient.SendAsync(options, "GET").ConfigureAwait(false))
            {
                using (var response = httpResponse.Content)
                {
                    var results = await _jsonSerializer.DeserializeFromStreamAsync<GracenoteLineup[]>(response).ConfigureAwait(false);

                    if (results == null)
                    {
                        return new List<NameIdPair>();
                    }

                    // Lineups are filtered before mapping, so dropped entries never reach the
                    // result.
                    return results.Where(FilterLineup).Select(ToLineupInfo).ToList();
                }
            }
        }

        /// <summary>
        /// Keeps every lineup except one of type vmvpd whose name lacks homerun, both compared
        /// case-insensitively; a vmvpd lineup named Example HomeRun stays, other vmvpd lineups are
        /// dropped, and other types always pass.
        /// </summary>
        private bool FilterLineup(GracenoteLineup obj)
        {
            if (string.Equals(obj.type, "vmvpd", StringComparison.OrdinalIgnoreCase))
            {
                if (obj.name.IndexOf("homerun", StringComparison.OrdinalIgnoreCase) == -1)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Id is the lineup id, and the name gains the location in parentheses when one is given:
        /// name Cable with location Downtown gives Cable (Downtown).
        /// </summary>
        private NameIdPair ToLineupInfo(GracenoteLineup obj)
        {
            var nameIdPair = new NameIdPair
            {
                Name = obj.name
            };

            nameIdPair.Id = obj.lineupId;

            if (!string.IsNullOrEmpty(obj.location))
            {
                nameIdPair.Name += " (" + obj.location + ")";
            }

            return nameIdPair;
        }

        /// <summary>
        /// Uses only the date, with the time forced to midnight UTC. For example, 2024-03-05 at
        /// 18:30 becomes "2024-03-05T00:00Z". The format call uses the invariant culture.
        /// </summary>
        private string FormatDate(DateTimeOffset date)
        {
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T00:00Z";
        }

        /// <summary>
        /// Fetches one station's airings for a lineup and maps each to a program, stamping the
        /// airing with the channelId it was asked for.
        /// </summary>
        public async Task<List<ProgramInfo>> GetProgramsAsync(ListingsProviderInfo info, string channelId, DateTimeOffset startDateUtc, DateTimeOffset endDateUtc, CancellationToken cancellationToken)
        {
            var lineupId = info.ListingsId;

            if (string.IsNullOrEmpty(lineupId))
            {
                throw new ArgumentNullException(nameof(lineupId));
            }

            await EnsurePremiere(cancellationToken).ConfigureAwait(false);

            // channelId goes into the path, so it must be a station id of the kind ToChannelInfo
            // sets as channel Id.
            var url = GetUrl("stations/" + channelId + "/airings");

            url += "&lineupId=" + lineupId;
            url += "&imageAspectTV=2x3";
            url += "&imageText=true";
            url += "&imageSize=Lg";
            // Both bounds are cut to midnight and the end moves a day later: a start at 18:30 on
            // one day and an end at 06:00 two days later request midnight of the first day to
            // midnight three days after it, so whole days are fetched and the window reaches past
            // the requested end.
            url += "&startDateTime=" + FormatDate(startDateUtc);
            url += "&endDateTime=" + FormatDate(endDateUtc.AddDays(1));

            var options = new HttpRequestOptions
            {
                Url = url,

                CancellationToken = cancellationToken,

                CacheLength = TimeSpan.FromDays(1),
                CacheMode = CacheMode.Unconditional
            };

            options.LogUrl = GetUrlToLog(options.Url.AsSpan());

            using (var httpResponse = await _httpClient.SendAsync(options, "GET").ConfigureAwait(false))
            {
                using (var response = httpResponse.Content)
                {
                    var schedules = await _jsonSerializer.DeserializeFromStreamAsync<GracenoteProgram[]>(response).ConfigureAwait(false);

                    if (schedules == null)
                    {
                        return new List<ProgramInfo>();
                    }

                    // A missing or non-integer DataVersion leaves 0, which selects the older
                    // series rule in ToProgramInfo.
                    var listingsDataVersion = 0;
                    int.TryParse(info.DataVersion, NumberStyles.Integer, CultureInfo.InvariantCulture, out listingsDataVersion);

                    // Each airing maps to exactly one entry, so an airing without program details
                    // gives a null entry.
                    return schedules.Select(i => ToProgramInfo(listingsDataVersion, i, channelId)).ToList();
                }
            }
        }

        /// <summary>
        /// Builds one program from an airing, reading qualifiers first and then the nested program
        /// details, whose values decide ratings, series, show and year fields.
        /// </summary>
        private ProgramInfo ToProgramInfo(int listingsDataVersion, GracenoteProgram gracenoteProgram, string channelId)
        {
            var programInfo = new ProgramInfo
            {
                ChannelId = channelId,
                StartDate = gracenoteProgram.startTime,
                EndDate = gracenoteProgram.endTime,
            };

            // Qualifiers are read before the null check and the series logic because IsNew and
            // IsLive set here later decide whether a series airing is marked as a repeat.
            if (gracenoteProgram.qualifiers != null)
            {
                foreach (var qualifier in gracenoteProgram.qualifiers)
                {
                    if (string.Equals(qualifier, "New", StringComparison.OrdinalIgnoreCase))
                    {
                        programInfo.IsNew = true;
                    }
                    else if (string.Equals(qualifier, "Repeat", StringComparison.OrdinalIgnoreCase))
                    {
                        programInfo.IsRepeat = true;
                    }
                    else if (string.Equals(qualifier, "Live", StringComparison.OrdinalIgnoreCase))
                    {
                        programInfo.IsLive = true;
                    }
                    else if (string.Equals(qualifier, "EI", StringComparison.OrdinalIgnoreCase))
                    {
                        programInfo.IsEducational = true;
                    }
                    else if (string.Equals(qualifier, "atmos", StringComparison.OrdinalIgnoreCase))
                    {
                        // Each audio qualifier overwrites Audio, so the last one in the list wins.
                        programInfo.Audio = MediaBrowser.Model.LiveTv.ProgramAudio.Atmos;
                    }
                    else if (string.Equals(qualifier, "dd 5.1", StringComparison.OrdinalIgnoreCase))
                    {
                        // dd 5.1 is matched exactly before plain dd; both give DolbyDigital.
                        programInfo.Audio = MediaBrowser.Model.LiveTv.ProgramAudio.DolbyDigital;
                    }
                    else if (string.Equals(qualifier, "dd", StringComparison.OrdinalIgnoreCase) || string.Equals(qualifier, "dolby", StringComparison.OrdinalIgnoreCase))
                    {
                        programInfo.Audio = MediaBrowser.Model.LiveTv.ProgramAudio.DolbyDigital;
                    }
                    else if (string.Equals(qualifier, "Stereo", StringComparison.OrdinalIgnoreCase))
                    {
                        programInfo.Audio = MediaBrowser.Model.LiveTv.ProgramAudio.Stereo;
                    }
                    else if (string.Equals(qualifier, "3D", StringComparison.OrdinalIgnoreCase))
                    {
                        programInfo.Is3D = true;
                    }
                    else if (qualifier.IndexOf("Premiere", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        // Any qualifier containing Premiere sets the flag, not only an exact
                        // match.
                        programInfo.IsPremiere = true;
                    }
                    else if (qualifier.IndexOf("UHD", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        // UHD is tested before HD because a UHD qualifier also contains HD; with
                        // the branches reversed UHD airings would get 1920x1080. The HasValue
                        // check lets only the first resolution qualifier set the size.
                        if (!programInfo.Width.HasValue)
                        {
                            programInfo.Width = 3840;
                            programInfo.Height = 2160;
                        }
                    }
                    else if (qualifier.IndexOf("HD", StringComparison.OrdinalIgnoreCase) != -1)
                    {
                        if (!programInfo.Width.HasValue)
                        {
                            programInfo.Width = 1920;
                            programInfo.Height = 1080;
                        }
                    }
                }
            }
            var episode = gracenoteProgram.program;
            if (episode == null)
            {
                // An airing without program details returns null even though its qualifiers were
                // already read.
                return null;
            }

            // Airing-level ratings take precedence; the program's ratings are used only when the
            // airing has none, and only the first entry's code counts.
            var ratings = gracenoteProgram.ratings;
            if (ratings == null || ratings.Count == 0)
            {
                ratings = episode.ratings;
            }
            if (ratings != null && ratings.Count > 0)
            {
                var value = ratings[0].code;
                if (!string.IsNullOrEmpty(value))
                {
                    // Inserts a hyphen after TV and collapses a doubled one: TVPG becomes TV-PG,
                    // and TV-14 becomes TV--14 and then TV-14.
                    programInfo.OfficialRating = value.Replace("TV", "TV-").Replace("--", "-");
                    if (_invalidRatings.Contains(programInfo.OfficialRating, StringComparer.OrdinalIgnoreCase))
                    {
                        programInfo.OfficialRating = null;
                    }
                }
            }

            var programId = episode.tmsId;

            // Joins program id, start ticks and channel, so the same program airing at two times
            // or on two channels gets distinct ids; program EP1 at ticks 100 on channel 5 gives
            // EP1T100C5.
            programInfo.Id = programId + "T" + programInfo.StartDate.Ticks.ToString(CultureInfo.InvariantCulture) + "C" + channelId;

            programInfo.Name = episode.title;

            if (episode.preferredImage != null)
            {
                // The image uri is prefixed with the image host, and its size is copied only when
                // both dimensions are positive.
                programInfo.ImageUrl = "https://emby.tmsimg.com/" + episode.preferredImage.uri;

                if (episode.preferredImage.width > 0 && episode.preferredImage.height > 0)
                {
                    programInfo.ImageWidth = episode.preferredImage.width;
                    programInfo.ImageHeight = episode.preferredImage.height;
                }
            }

            // longDescription wins over shortDescription; with neither, Overview stays unset.
            if (!string.IsNullOrEmpty(episode.longDescription))
            {
                programInfo.Overview = episode.longDescription;
            }
            else if (!string.IsNullOrEmpty(episode.shortDescription))
            {
                programInfo.Overview = episode.shortDescription;
            }

            if (episode.genres != null)
            {
                programInfo.Genres = episode.genres;
                // IsNews comes only from the genres and must be known before the repeat and year
                // rules below.
                programInfo.IsNews = programInfo.Genres.Contains("news", StringComparer.OrdinalIgnoreCase);
            }

            // Season and episode numbers of zero or less are treated as absent.
            if (episode.seasonNum > 0)
            {
                programInfo.SeasonNumber = episode.seasonNum;
            }

            if (episode.episodeNum > 0)
            {
                programInfo.EpisodeNumber = episode.episodeNum;
            }

            // episodeTitle wins, with eventTitle as the fallback.
            if (!string.IsNullOrEmpty(episode.episodeTitle))
            {
                programInfo.EpisodeTitle = episode.episodeTitle;
            }
            else if (!string.IsNullOrEmpty(episode.eventTitle))
            {
                programInfo.EpisodeTitle = episode.eventTitle;
            }

            var programBaseId = programId;

            // From DataVersion 1 on, only a non-empty seriesId marks a series.
            if (listingsDataVersion >= 1)
            {
                programInfo.IsSeries = !string.IsNullOrEmpty(episode.seriesId);
            }
            else
            {
                // Below version 1 any of four signs marks a series: a seriesId, a program id that
                // starts with SH and has at least 14 characters, subType Series, or entityType
                // Episode.
                programInfo.IsSeries = !string.IsNullOrEmpty(episode.seriesId) ||
                    ((programBaseId.StartsWith("SH", StringComparison.OrdinalIgnoreCase) && programBaseId.Length >= 14) ||
                    string.Equals(episode.subType, "Series", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(episode.entityType, "Episode", StringComparison.OrdinalIgnoreCase));
            }

            // A show id starting with SH and ending in 0000, such as SH123456780000, is replaced
            // by the per-airing Id, so those airings do not share one show; an id such as
            // EP123456780012 stays as the show id.
            if (programBaseId.StartsWith("SH", StringComparison.OrdinalIgnoreCase) && programBaseId.EndsWith("0000", StringComparison.OrdinalIgnoreCase))
            {
                programBaseId = programInfo.Id;
            }

            programInfo.ShowId = programBaseId;

            // IsSports must be set here, before the repeat and year rules below that skip sports.
            if (string.Equals(episode.entityType, "Sports", StringComparison.OrdinalIgnoreCase))
            {
                programInfo.IsSports = true;
            }
            else if (string.Equals(episode.entityType, "Movie", StringComparison.OrdinalIgnoreCase))
            {
                programInfo.IsMovie = true;
            }

            // Genres starts as an empty list, so a program without genres is checked here too.
            if (string.Equals(episode.audience, "Children", StringComparison.OrdinalIgnoreCase) ||
                programInfo.Genres.Contains("children", StringComparer.OrdinalIgnoreCase))
            {
                programInfo.IsKids = true;
            }

            if (programInfo.IsSeries)
            {
                // SeriesId starts as the first ten characters of the program id, EP123456780012
                // giving EP12345678, and is replaced by seriesId from version 1 on.
                programInfo.SeriesId = programId.Substring(0, 10);
                if (listingsDataVersion >= 1)
                {
                    programInfo.SeriesId = episode.seriesId;
                }
                // The provider ids hold both forms whatever the version: seriesId under gracenote
                // and the ten-character prefix under Zap2It.
                programInfo.SeriesProviderIds["gracenote"] = episode.seriesId;
                programInfo.SeriesProviderIds[MetadataProviders.Zap2It.ToString()] = programId.Substring(0, 10);

                // A series airing not flagged New or Live by a qualifier, and not news or sports,
                // becomes a repeat even without a Repeat qualifier.
                if (!programInfo.IsNew && !programInfo.IsLive && !programInfo.IsNews && !programInfo.IsSports)
                {
                    programInfo.IsRepeat = true;
                }
            }

            // News and sports airings get no production year or original air date.
            if (!programInfo.IsNews && !programInfo.IsSports)
            {
                if (episode.releaseYear > 0)
                {
                    programInfo.ProductionYear = episode.releaseYear;
                }
            }

            if (!programInfo.IsNews && !programInfo.IsSports)
            {
                if (!string.IsNullOrEmpty(episode.origAirDate))
                {
                    if (episode.releaseYear > 0)
                    {
                        programInfo.ProductionYear = episode.releaseYear;
                    }

                    // The original air date is parsed with the invariant culture, and a value that
                    // cannot be parsed throws. When no release year is given, the air date's year
                    // fills ProductionYear.
                    programInfo.OriginalAirDate = DateTimeOffset.Parse(episode.origAirDate, CultureInfo.InvariantCulture);

                    if (!programInfo.ProductionYear.HasValue)
                    {
                        programInfo.ProductionYear = programInfo.OriginalAirDate.Value.Year;
                    }
                }
            }

            return programInfo;
        }

        /// <summary>
        /// Requires Country and ListingsId, throwing ArgumentException otherwise, and makes no
        /// network call or premium check. With no Id on the configuration, DataVersion becomes 1,
        /// which makes ToProgramInfo use the seriesId-only series rule for it.
        /// </summary>
        public Task Validate(ListingsProviderInfo info, bool validateLogin, bool validateListings)
        {
            if (string.IsNullOrEmpty(info.Country))
            {
                throw new ArgumentException("Country is required");
            }

            if (string.IsNullOrEmpty(info.ListingsId))
            {
                throw new ArgumentException("Listings Id is required");
            }

            if (string.IsNullOrEmpty(info.Id))
            {
                info.DataVersion = "1";
            }

            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Shape of the mso object inside a lineup item.
    /// </summary>
    public class GracenoteLineupMso
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// One item of the lineups response; GetLineups reads its type, name, lineupId and location.
    /// </summary>
    public class GracenoteLineup
    {
        public string type { get; set; }
        public string device { get; set; }
        public string lineupId { get; set; }
        public string name { get; set; }
        public string location { get; set; }
        public GracenoteLineupMso mso { get; set; }
    }

    /// <summary>
    /// Station image in the channels response; width and height are strings here, unlike the
    /// integer sizes in the program image classes, and ToChannelInfo reads only uri.
    /// </summary>
    public class GracenoteChannelPreferredImage
    {
        public string width { get; set; }
        public string height { get; set; }
        public string uri { get; set; }
        public string category { get; set; }
        public string primary { get; set; }
    }

    /// <summary>
    /// One item of the channels response, mapped by ToChannelInfo.
    /// </summary>
    public class GracenoteChannel
    {
        public string stationId { get; set; }
        public string callSign { get; set; }
        public string affiliateCallSign { get; set; }
        public string affiliateId { get; set; }
        public string channel { get; set; }
        public GracenoteChannelPreferredImage preferredImage { get; set; }
    }

    /// <summary>
    /// Rating entry; ToProgramInfo reads only code, from the first entry.
    /// </summary>
    public class GracenoteProgramRating
    {
        public string body { get; set; }
        public string code { get; set; }
        public string subRating { get; set; }
    }

    /// <summary>
    /// Program image; ToProgramInfo copies uri, and width and height when both are positive.
    /// </summary>
    public class GracenoteProgramPreferredImage
    {
        public int width { get; set; }
        public int height { get; set; }
        public string uri { get; set; }
        public string category { get; set; }
        public string text { get; set; }
        public string primary { get; set; }
        public string tier { get; set; }
    }

    /// <summary>
    /// Program details nested in each airing; numeric fields missing from the JSON stay 0, which
    /// ToProgramInfo treats as absent.
    /// </summary>
    public class GracenoteProgramInfo
    {
        public string tmsId { get; set; }
        public string rootId { get; set; }
        public string seriesId { get; set; }
        public string subType { get; set; }
        public string title { get; set; }
        public string audience { get; set; }
        public int releaseYear { get; set; }
        public string releaseDate { get; set; }
        public string origAirDate { get; set; }
        public string titleLang { get; set; }
        public string descriptionLang { get; set; }
        public string entityType { get; set; }
        public List<string> genres { get; set; }
        public string longDescription { get; set; }
        public string shortDescription { get; set; }
        public int episodeNum { get; set; }
        public int seasonNum { get; set; }
        public List<string> topCast { get; set; }
        public List<GracenoteProgramRating> ratings { get; set; }
        public GracenoteProgramPreferredImage preferredImage { get; set; }
        public string episodeTitle { get; set; }
        public string eventTitle { get; set; }
    }

    public class GracenoteProgramStationPreferredImage
    {
        public int width { get; set; }
        public int height { get; set; }
        public string uri { get; set; }
        public string category { get; set; }
        public string primary { get; set; }
    }

    /// <summary>
    /// Station data inside an airing; ToProgramInfo uses its channelId argument instead of this.
    /// </summary>
    public class GracenoteProgramStation
    {
        public string stationId { get; set; }
        public string callSign { get; set; }
        public string affiliateCallSign { get; set; }
        public string affiliateId { get; set; }
        public string channel { get; set; }
        public GracenoteProgramStationPreferredImage preferredImage { get; set; }
    }

    /// <summary>
    /// One airing from the airings response: times, qualifiers, optional airing-level ratings and
    /// the nested program details that ToProgramInfo requires.
    /// </summary>
    public class GracenoteProgram
    {
        public DateTimeOffset startTime { get; set; }
        public DateTimeOffset endTime { get; set; }
        public int duration { get; set; }
        public List<string> qualifiers { get; set; }
        public List<string> channels { get; set; }
        public List<GracenoteProgramRating> ratings { get; set; }
        public GracenoteProgramInfo program { get; set; }
        public GracenoteProgramStation station { get; set; }
    }
}
