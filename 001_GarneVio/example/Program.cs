// The server's part for the GarneVio plug-in: it creates the plug-in and the listings provider
// with the stand-in services and runs the provider's jobs for a country and postal code.
// Usage: COUNTRY POSTALCODE [LINEUPID]
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarneVio;
using MediaBrowser.Model.LiveTv;
using StandIn;

class Program
{
    static async Task Main(string[] args)
    {
        // The country and the postal code are both required, and the lineup id is optional; with
        // fewer than two arguments only the usage line is printed.
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: COUNTRY POSTALCODE [LINEUPID]");
            return;
        }

        var plugin = new GarneVioPlugin();
        Console.WriteLine("Plug-in {0} {1}", plugin.Name, plugin.Id);
        foreach (var page in plugin.GetPages())
        {
            // A page or translation whose resource is missing from the plug-in's assembly prints
            // -1 as its length.
            Console.WriteLine("Page {0}: {1} bytes", page.Name, ResourceLength(plugin, page.EmbeddedResourcePath));
        }
        foreach (var translation in plugin.GetTranslations())
        {
            Console.WriteLine("Translation {0}: {1} bytes", translation.Locale, ResourceLength(plugin, translation.EmbeddedResourcePath));
        }
        using (var thumb = plugin.GetThumbImage())
        {
            Console.WriteLine("Thumbnail ({0}): {1} bytes", plugin.ThumbImageFormat, thumb.Length);
        }

        var logger = new ConsoleLogger("GarneVio");
        // The logger is shared by the HTTP client manager and the provider, so their messages
        // appear together under one name.
        var provider = new Gracenote(new LocalizationManager(), new HttpClientManager(logger), new JsonSerializer(), logger, new SecurityManager());
        // Leaving ListingsId null when no third argument is given lets the Listings job fill it
        // from the lineups it fetches.
        var info = new ListingsProviderInfo { Country = args[0], ListingsId = args.Length > 2 ? args[2] : null };
        var token = CancellationToken.None;

        // Each job goes through Run, so a failed validation prints its message and the later steps
        // still run. Validate is called with validateLogin and validateListings both false.
        await Run("Validate", async () =>
        {
            await provider.Validate(info, false, false);
            Console.WriteLine("Settings are valid; data version {0}", info.DataVersion);
        });
        Console.WriteLine("Countries: {0}", string.Join(", ", await provider.GetCountries(token)));

        await Run("Listings", async () =>
        {
            var lineups = await provider.GetLineups(info, args[0], args[1], token);
            lineups.ForEach(l => Console.WriteLine("Lineup {0}: {1}", l.Id, l.Name));

            // ??= keeps a lineup id that came from the command line. Otherwise it takes the first
            // lineup's id, or null when GetLineups returned none.
            info.ListingsId ??= lineups.FirstOrDefault()?.Id;
            var channels = await provider.GetChannels(info, token);
            channels.ForEach(c => Console.WriteLine("Channel {0} {1} (station {2}) logo {3}", c.Number, c.Name, c.Id, c.ImageUrl));

            // Programs are fetched only for the first channel, over a one-day window that begins
            // at start.
            if (channels.Count > 0)
            {
                var start = DateTimeOffset.UtcNow.Date;
                var programs = await provider.GetProgramsAsync(info, channels[0].Id, start, start.AddDays(1), token);
                // Null entries in the returned list are skipped before printing.
                foreach (var p in programs.Where(p => p != null))
                {
                    // The episode title is added after ": " only when it is present, e.g. "News:
                    // Evening edition".
                    Console.WriteLine("{0:yyyy-MM-dd HH:mm}-{1:HH:mm} {2}{3} [{4}] {5}", p.StartDate, p.EndDate, p.Name,
                        p.EpisodeTitle == null ? "" : ": " + p.EpisodeTitle, p.OfficialRating, string.Join(", ", p.Genres));
                }
            }
        });
    }

    /// <summary>
    /// Opens the named manifest resource of the plug-in's assembly and returns its length; a name
    /// the assembly lacks gives a null stream and so -1.
    /// </summary>
    static long ResourceLength(object plugin, string name)
    {
        using var stream = plugin.GetType().Assembly.GetManifestResourceStream(name);
        return stream?.Length ?? -1;
    }

    /// <summary>
    /// Awaits the job and catches every exception, printing the job name and message instead of
    /// rethrowing.
    /// </summary>
    static async Task Run(string job, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Console.WriteLine("{0}: {1}", job, ex.Message);
        }
    }
}
