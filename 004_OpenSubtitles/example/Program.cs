// The server's part for the OpenSubtitles plug-in: it saves the plug-in's configuration as the
// settings page would, creates the subtitle provider as the server does, searches for a media
// file and downloads the first subtitle found.
// Usage: SERVERFOLDER USERNAME PASSWORD MEDIAFILE LANGUAGE [IMDBID | SERIES SEASON EPISODE]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Subtitles;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Globalization;
using OpenSubtitles;
using StandIn;

class Program
{
    static async Task Main(string[] args)
    {
        // Five arguments are required; any further ones select an IMDb id, or a series with its
        // season and episode.
        if (args.Length < 5)
        {
            Console.WriteLine("Usage: SERVERFOLDER USERNAME PASSWORD MEDIAFILE LANGUAGE [IMDBID | SERIES SEASON EPISODE]");
            return;
        }

        var paths = new ServerApplicationPaths(args[0]);
        var encryption = new EncryptionManager();
        // The plug-in and the provider share one encryption manager, so the downloader can decrypt
        // the password the plug-in encrypts. Constructing the plug-in sets Plugin.Instance, which
        // the provider reads on every call.
        var plugin = new Plugin(paths, new XmlSerializer(), encryption);
        // The plain password is stored as "h:" followed by its encryption and saved to the XML
        // file before any search is made.
        plugin.UpdateConfiguration(new OpenSubtitleOptions { Username = args[1], PasswordHash = args[2] });

        var logger = new ConsoleLogger("OpenSubtitles");
        var provider = new OpenSubtitlesProvider(logger, new LocalizationManager(), new HttpClientManager(logger), new ServerConfigurationManager(),
            encryption, new JsonSerializer(), new FileSystem(), new SecurityManager());

        // For "fr-CA" the name is "fr-CA", the two-letter name is "fr" and the list holds both;
        // for "fr" Distinct leaves a single entry.
        var culture = CultureInfo.GetCultureInfo(args[4]);
        var request = new SubtitleSearchRequest
        {
            MediaPath = args[3],
            Name = Path.GetFileNameWithoutExtension(args[3]),
            LanguageInfo = new CultureDto
            {
                Name = culture.Name,
                TwoLetterISOLanguageName = culture.TwoLetterISOLanguageName,
                TwoLetterISOLanguageNames = new[] { culture.Name, culture.TwoLetterISOLanguageName }.Distinct().ToArray()
            },
            ContentType = args.Length > 7 ? VideoContentType.Episode : VideoContentType.Movie
        };
        // More than seven arguments mean an episode, e.g. "Show 2 5" for season 2, episode 5. With
        // six or seven, args[5] is taken as the IMDb id and any seventh argument is ignored.
        if (args.Length > 7)
        {
            request.SeriesName = args[5];
            // Season and episode are parsed with the invariant culture; text that is not a number
            // throws a FormatException.
            request.ParentIndexNumber = int.Parse(args[6], CultureInfo.InvariantCulture);
            request.IndexNumber = int.Parse(args[7], CultureInfo.InvariantCulture);
        }
        else if (args.Length > 5)
        {
            request.ProviderIds[MetadataProviders.Imdb.ToString()] = args[5];
        }

        try
        {
            var results = (await provider.Search(request, CancellationToken.None)).ToList();
            Console.WriteLine("{0}: {1} subtitles", provider.Name, results.Count);
            foreach (var result in results)
            {
                Console.WriteLine("{0} {1} ({2}) downloads {3}, rating {4}, hash match {5}", result.Id, result.Name, result.Language,
                    result.DownloadCount, result.CommunityRating, result.IsHashMatch);
            }

            if (results.Count > 0)
            {
                // Only the first result is downloaded, and its stream is read to the end as text.
                var subtitle = await provider.GetSubtitles(results[0].Id, CancellationToken.None);
                Console.WriteLine("Downloaded {0} ({1}):", results[0].Name, subtitle.Format);
                Console.WriteLine(new StreamReader(subtitle.Stream).ReadToEnd());
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Subtitles: {0}", ex.Message);
        }
    }
}
