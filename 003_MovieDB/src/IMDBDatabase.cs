using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace MovieDB
{
    public class IMDBDatabase : MovieInfoDatabase
    {
        /// <summary>
        /// The search text is appended straight after "q=", so it must already be escaped by
        /// InsertHTMLCharCodes.
        /// </summary>
        private const string QueryUrl = @"http://www.imdb.com/find?s=all&q=";

        /// <summary>
        /// Downloads a page and returns it with HTML entities decoded, so the scrapers can match
        /// plain characters. Any failure, including no network, is rethrown as one exception that
        /// carries the cause.
        /// </summary>
        protected string GetWebsiteContent( string url )
        {
            try
            {
                HttpWebRequest request = WebRequest.Create( url ) as HttpWebRequest;
                request.UserAgent = "Test";
                request.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                request.Headers.Set("Accept-Charset", "ISO-8859-1,utf-8;q=0.7,*;q=0.7");

                //read cookie from file
                string cookiepath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ic");
                // If a file named "ic" sits beside the executable, its whole text is sent as the
                // Cookie header. Otherwise the request goes without a cookie.
                if (File.Exists(cookiepath))
                {
                    string cookie = File.ReadAllText(cookiepath);
                    request.Headers.Set("Cookie", cookie);
                }

                HttpWebResponse response = request.GetResponse() as HttpWebResponse;

                // Get the stream containing content returned by the server.
                using( StreamReader reader = new StreamReader( response.GetResponseStream() ) )
                {
                    // The body is read as UTF-8 unless a byte order mark says otherwise. Entities
                    // such as "&amp;" come back as plain characters.
                    return WebUtility.HtmlDecode( reader.ReadToEnd() );
                }
            }
            catch( Exception e )
            {
                throw new Exception( "Failed to reach IMDB. Please check your internet connection", e );
            }
        }


        public override SearchResult SearchMovie( string title )
        {
            // A null or empty title throws before any request is made.
            if( String.IsNullOrEmpty( title ) ) throw new Exception( "title is null or empty" );

            string query_url = QueryUrl + Utilities.InsertHTMLCharCodes( title );
            string content = GetWebsiteContent( query_url );

            return SearchResultsScraper.Scrape( content );
        }


        public override Movie GetMovieInfo(string url)
        {
            // Only URLs that begin with the title page path (case-insensitive) are accepted. Null
            // or any other URL throws before a download.
            if( url == null || url.IndexOf( @"http://www.imdb.com/title/", StringComparison.OrdinalIgnoreCase ) != 0 )
            {
                throw new Exception( "Provided movie page url is not a valid IMDB movie page: " + url );
            }

            string content = GetWebsiteContent( url );
            return MoviePageScraper.Scrape( content );
        }

        public override Movie GetMovieInfo(SearchResult.Entry entry)
        {
            return GetMovieInfo( entry.URL );
        }


        private static class SearchResultsScraper
        {
            private static string Content;

            public static SearchResult Scrape( string content )
            {
                // The page is kept in a static field that ScrapeSection reads, so two scrapes must
                // not run at the same time.
                Content = content;

                var results = new SearchResult();

                try
                {
                    //check for redirect in the page
                    string redirectPattern = @"<meta property=""og:url"" content=""(.*)""";
                    var redirecturlmatch = Regex.Match( content, redirectPattern );
                    // When og:url points at a title page, the search landed on a single movie. The
                    // result then holds one entry built from that page alone.
                    if( redirecturlmatch.Groups[1].Value.IndexOf( "http://www.imdb.com/title/" ) == 0 )
                    {
                        // the query lead to a redirect to a specific movie title page
                        // e.g. searches for "piano" result in a direct redirect to http://www.imdb.com/title/tt0425045/
                        var list = new List<SearchResult.Entry>();
                        // The greedy ".*" makes group 2 the last four digits before a closing
                        // parenthesis. For example, "...Love the Bomb (1964) - IMDb" gives the
                        // title "...Love the Bomb" and the year 1964.
                        string titlepattern = @"<title>(.*?) \(.*(\d\d\d\d)\).*?</title>"; //e.g: '<title>How I Learned to Stop Worrying and Love the Bomb (1964) - IMDb</title>'
                        var titlematch = Regex.Match( content, titlepattern, RegexOptions.Singleline );
                        string title = titlematch.Groups[1].Value;
                        // A title without a four-digit year makes int.Parse throw. That is
                        // reported below as a scrape failure.
                        int year = int.Parse( titlematch.Groups[2].Value );
                        string imgpattern = @"img_primary.*?<img src=""(.*?)""";
                        var imgmatch = Regex.Match( content, imgpattern, RegexOptions.Singleline );
                        list.Add( new SearchResult.Entry( title + " (" + year +")", redirecturlmatch.Groups[1].Value, imgmatch.Groups[1].Value ) );

                        results.Entries = list;
                    }
                    else
                    {
                        // normal case: search led to regular result page with list of movies

                        //the following might not work for all movies
                        IEnumerable<SearchResult.Entry> c1 = ScrapeSection( "Popular Titles" );
                        // Entry does not override Equals, so Union compares references and keeps
                        // titles that appear in several sections. Entries stay in section order.
                        c1 = c1.Union( ScrapeSection( "Titles (Exact Matches)" ) );
                        c1 = c1.Union( ScrapeSection( "Titles (Partial Matches)" ) );
                        c1 = c1.Union( ScrapeSection( "Titles (Approx Matches)" ) );
                        results.Entries = c1.ToList();
                    }
                }
                catch( Exception e )
                {
                    // Any parse error, such as a failed int.Parse or Substring, is wrapped in this
                    // single message.
                    throw new Exception( "Failed to scrape search results page. Has the IMDB site structure changed?", e );
                }

                return results;
            }


            /// <summary>
            /// Returns the entries listed between a bold section header and the next
            /// "&lt;/table&gt;". An absent header gives an empty list.
            /// </summary>
            private static IList<SearchResult.Entry> ScrapeSection( string sectionname )
            {
                IList<SearchResult.Entry> list = new List<SearchResult.Entry>();

                var headermatch = Regex.Match( Content, "<b>" + Regex.Escape( sectionname ) + "</b>" );
                int startiof = headermatch.Success ? headermatch.Index : -1;
                if( startiof < 0 ) //header not found --> no entries in that category --> return empty list
                    return list;

                //only work in the part of the content that begins with the type header
                string searchContent = Content.Substring( startiof, Content.IndexOf( "</table>", startiof ) - startiof );

                // some movies contain ASCII codes here. replace them
                searchContent = searchContent.Replace( "&#x22;", '\"'.ToString() );

                //some characters are legit despite their html equivalent: & andd quote (&#x22)
                var res = Regex.Matches( searchContent, "<a href=\"(.*?)\".*?>((\\w|\\s|\\&|\\#|\\d|;|\\.|-|:|\")+?)</a>.*?(\\(.*?\\)).*?<" );
                //may produce movies that aren't movies e.g. "Crazycrew" or "Looking for Little Miss Sunshine (TV Series Short 2007)" and "The Piano (Series 1)"
                foreach( Match match in res )
                {
                    //get cover url
                    string coverpattern1 = @"ia\.media.*?\.jpg(?="")";
                    var match1 = Regex.Match( match.Value, coverpattern1 );

                    string coverurl1 = match1.Value;
                    // The scheme is added only when an image path was found. Otherwise the cover
                    // URL stays empty.
                    if( coverurl1 != "" )
                    {
                        coverurl1 = "http://" + coverurl1;
                    }

                    // The display title is the link text plus its parenthesised note, e.g. "The
                    // Piano (1993)". The href is prefixed with the site root.
                    SearchResult.Entry entry = new SearchResult.Entry( match.Groups[2].Value + " " + match.Groups[4].Value, @"http://www.imdb.com" + match.Groups[1].Value, coverurl1 );
                    list.Add( entry );
                }
                return list;
            }
        }



        private static class MoviePageScraper
        {
            /// <summary>
            /// Each field comes from its own pattern, and a text field whose pattern does not match
            /// stays empty. A missing year or running time makes int.Parse throw.
            /// </summary>
            public static Movie Scrape(string content)
            {
                var movie = new Movie();

                //get title
                string titlepattern = @"<title>(.*?) \(.*(\d\d\d\d)\).*?</title>"; //e.g: '<title>How I Learned to Stop Worrying and Love the Bomb (1964) - IMDb</title>'
                var titlematch = Regex.Match( content, titlepattern, RegexOptions.Singleline );
                movie.Title = titlematch.Groups[1].Value;
                movie.Year = int.Parse( titlematch.Groups[2].Value, CultureInfo.InvariantCulture );

                //get length
                string lengthpattern = @"<div class=""infobar"">(.*?)(\d+?) min(.*?)</div>";
                // This takes the first run of digits followed by " min" inside the infobar div.
                var lengthmatch = Regex.Match( content, lengthpattern, RegexOptions.Singleline );
                movie.Length = int.Parse( lengthmatch.Groups[2].Value, CultureInfo.InvariantCulture );

                //get cover url
                string coverpattern = @"img_primary.*?<img src=""(.*?)""";
                var match = Regex.Match( content, coverpattern, RegexOptions.Singleline );
                movie.CoverImageUrl = match.Groups[1].Value;

                //get imdb url
                string urlpattern = @"canonical.*?href=""(.*?)""";
                var match2 = Regex.Match( content, urlpattern, RegexOptions.Singleline );
                movie.ImdbUrl = match2.Groups[1].Value;

                //get genre(s)
                string genrepattern = @"<div class=""infobar"">.*?<span class=""nobr"">";
                // Genre links are those between the infobar start and the first "nobr" span.
                var match3 = Regex.Match( content, genrepattern, RegexOptions.Singleline );
                string genresstring = match3.Value;
                string genrepattern2 = @"href=.*?>(.*?)<";
                var match4 = Regex.Matches( genresstring, genrepattern2, RegexOptions.Singleline );
                foreach( Match m in match4 )
                {
                    movie.Genre.Add( m.Groups[1].Value );
                }

                //get director
                string directorpattern = @"Director:.*?"">(.*?)</a>";
                // This takes the text of the first link after "Director:".
                var match5 = Regex.Match( content, directorpattern, RegexOptions.Singleline );
                movie.Director = match5.Groups[1].Value;

                //get top 5 cast
                string castpattern = @"<table class=""cast_list"">.*?</table>";
                var match6 = Regex.Match( content, castpattern, RegexOptions.Singleline );
                var castsection = match6.Value;
                string castpattern2 = @"<td class=""name"">.*?"">(.*?)</a>";
                var match7 = Regex.Matches( castsection, castpattern2, RegexOptions.Singleline );
                // At most five names are kept, in page order.
                foreach( var m in match7.Cast<Match>().Take( 5 ) )
                {
                    movie.TopCast.Add( m.Groups[1].Value );
                }

                //get synopsis
                string synopsispattern = @"<p>.?<p>(.*?)</p>.?</p>";
                // This takes the first paragraph nested directly in another paragraph. Without
                // one, the synopsis stays empty.
                var match8 = Regex.Match( content, synopsispattern, RegexOptions.Singleline );
                movie.Synopsis = match8.Groups[1].Value;

                return movie;
            }
        }
    }
}
