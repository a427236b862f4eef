/*
 * Implements MovieInfoDatabase against the TMDB 2.1 XML API, using one WebClient for every
 * request. SearchMovie turns a title into list entries, each holding a display label, the movie
 * page URL and a thumbnail. GetMovieInfo later takes an entry's URL, strips the site prefix to get
 * the id, and reads the full record into a Movie. GetCoverImageList uses the same id to collect
 * mid-size poster URLs. Each method catches its own errors, shows a message box and returns an
 * empty result or null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Net;
using System.Xml.Linq;
using Microsoft.Win32;

namespace MovieDB
{
    class TMDBDatabase : MovieInfoDatabase
    {
        private const string API_KEY = "YOUR_TMDB_API_KEY";
        /// <summary>
        /// Each endpoint ends with the key and a slash, so callers append the title or id directly
        /// as the last path segment.
        /// </summary>
        private const string TMDB_SEARCH_URL = "http://api.themoviedb.org/2.1/Movie.search/en/xml/" + API_KEY + "/";
        private const string TMDB_INFO_URL = "http://api.themoviedb.org/2.1/Movie.getInfo/en/xml/" + API_KEY + "/";
        private const string TMDB_IMAGES_URL = "http://api.themoviedb.org/2.1/Movie.getImages/en/xml/" + API_KEY + "/";

        /// <summary>
        /// Upper bound on the number of names kept in Movie.TopCast.
        /// </summary>
        private const int MAX_ACTORS = 5;

        /// <summary>
        /// Shared by all three lookups for the lifetime of this object.
        /// </summary>
        WebClient WC = new WebClient();

        ~TMDBDatabase()
        {
            WC.Dispose();
        }

        public override SearchResult SearchMovie(string title)
        {
            try
            {
                // The title passes through Utilities.InsertHTMLCharCodes before being appended to
                // the search URL.
                string response = WC.DownloadString(TMDB_SEARCH_URL + Utilities.InsertHTMLCharCodes(title));

                XDocument xdoc = XDocument.Parse(response);

                // Every movie element under the OpenSearchDescription root becomes one entry, in
                // document order; no matches give an empty list.
                IEnumerable<XElement> movies = xdoc.Element("OpenSearchDescription").Descendants("movie");

                SearchResult result = new SearchResult();
                result.Entries = new List<SearchResult.Entry>();

                foreach (var movie in movies)
                {
                    string name = movie.Element("original_name").Value;

                    string year = (movie.Element("released").Value);
                    if (year == null || year == "")
                    {
                        year = "unknown year";
                    }
                    else
                    {
                        // Only the first four characters of the released value are kept as the
                        // year; an empty value becomes unknown year instead.
                        year = year.Substring(0, 4);
                    }

                    string imdburl = (movie.Element("url").Value);

                    string image = "";
                    if (movie.Element("images") != null)
                    {
                        // A thumb-size image is preferred, cover size is the fallback, and image
                        // stays empty when neither exists; the query is re-run by each Count and
                        // First.
                        IEnumerable<string> images = from item in movie.Element("images").Elements()
                                                                         where item.Attribute("size").Value == "thumb"
                                                                         select item.Attribute("url").Value;

                        if (images.Count() < 1)
                        {
                            images = from item in movie.Element("images").Elements()
                                     where item.Attribute("size").Value == "cover"
                                     select item.Attribute("url").Value;
                        }

                        if (images.Count() > 0)
                        {
                            image = images.First();
                        }
                    }

                    // Label example: name Alien with year 1979 gives Alien (1979). The url element
                    // becomes the entry URL, which GetMovieInfo requires to start with the movie
                    // page prefix.
                    SearchResult.Entry entry = new SearchResult.Entry(name + " (" + year + ")", imdburl, image);

                    result.Entries.Add(entry);
                }

                return result;

            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to search movie on TMDB: " + ex.Message);
                // On any failure the error is shown here and a new SearchResult is returned
                // without setting Entries, so callers never get an exception from this method.
                return new SearchResult();
            }
        }

        public override Movie GetMovieInfo(SearchResult.Entry entry)
        {
            // Only the entry's URL is needed to find the record.
            return GetMovieInfo(entry.URL);
        }

        public override Movie GetMovieInfo(string url)
        {
            try
            {
                string urlprefix = "http://www.themoviedb.org/movie/";
                // IndexOf returning 0 means the URL begins with the prefix; any other value,
                // including -1 for no match, is rejected and reported through the catch below.
                if (url.IndexOf(urlprefix) != 0)
                {
                    throw new ArgumentException("Supplied url is not a valid TMDB movie page: " + url);
                }

                // Everything after the prefix is used as the id, e.g. a URL ending in movie/348
                // gives 348.
                string id = url.Substring(urlprefix.Length, url.Length - urlprefix.Length);

                string response = WC.DownloadString(TMDB_INFO_URL + id);

                XDocument xdoc = XDocument.Parse(response);

                // Single() requires exactly one movie element; none or several throw and end in
                // the catch.
                XElement movie = xdoc.Element("OpenSearchDescription").Descendants("movie").Single();

                Movie result = new Movie();

                // cover image
                if (movie.Element("images") != null)
                {
                    // Mid-size image is preferred with cover size as fallback; CoverImageUrl stays
                    // unset when neither is present.
                    IEnumerable<string> images = from item in movie.Element("images").Elements()
                                                 where item.Attribute("size").Value == "mid"
                                                 select item.Attribute("url").Value;

                    if (images.Count() > 0)
                    {
                        result.CoverImageUrl = images.First();
                    }
                    else
                    {
                        images = from item in movie.Element("images").Elements()
                                 where item.Attribute("size").Value == "cover"
                                 select item.Attribute("url").Value;

                        if (images.Count() > 0)
                        {
                            result.CoverImageUrl = images.First();
                        }
                    }
                }

                result.Title = movie.Element("original_name").Value;

                string year = (movie.Element("released").Value);
                if (year == null || year == "")
                {
                    year = "unknown year";
                }
                else
                {
                    year = year.Substring(0, 4);
                }
                int yearValue;
                // For unknown year or a non-numeric prefix TryParse fails and Year keeps its
                // default.
                if (int.TryParse(year, out yearValue))
                    result.Year = yearValue;

                result.ImdbUrl = movie.Element("url").Value;

                string synopsis = (movie.Element("overview").Value);
                if (synopsis != null)
                    result.Synopsis = synopsis;


                string runtime = (movie.Element("runtime").Value);
                // int.Parse throws on a non-numeric runtime, which the catch turns into a null
                // result.
                if (!string.IsNullOrEmpty(runtime))
                    result.Length = int.Parse(runtime);

                // Each child of categories adds its name attribute; Genre is only appended to
                // here, so this relies on Movie providing the list.
                foreach (var genre in movie.Element("categories").Elements())
                {
                    result.Genre.Add(genre.Attribute("name").Value);
                }

                XElement cast = movie.Element("cast");
                if (cast != null)
                {
                    {
                        // The first person whose job is Director becomes Director; with none,
                        // Director is left unset.
                        var directors = from person in cast.Elements("person")
                                        where person.Attribute("job").Value == "Director"
                                        select person.Attribute("name").Value;
                        if (directors != null && directors.Count() != 0)
                            result.Director = directors.First();
                    }

                    {
                        IEnumerable<string> actors = from person in cast.Elements("person")
                                        where person.Attribute("job").Value == "Actor"
                                        select person.Attribute("name").Value;
                        if (actors != null && actors.Count() != 0)
                        {
                            // Keeps at most MAX_ACTORS names in cast order, e.g. eight actors
                            // yield the first five.
                            actors = actors.Take<string>(MAX_ACTORS);
                            result.TopCast = actors.ToList();
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to search movie on TMDB: " + ex.Message);
                // Null signals failure; FindMoviePage then returns to the results tab without
                // opening the editor.
                return null;
            }
        }

        /// <summary>
        /// Declared only on this class, not on MovieInfoDatabase, so callers need the concrete
        /// TMDBDatabase type.
        /// </summary>
        public IList<string> GetCoverImageList(string url)
        {
            try
            {
                string urlprefix = "http://www.themoviedb.org/movie/";
                if (url.IndexOf(urlprefix) != 0)
                {
                    throw new ArgumentException("Supplied url is not a valid TMDB movie page: " + url);
                }

                string id = url.Substring(urlprefix.Length, url.Length - urlprefix.Length);

                string response = WC.DownloadString(TMDB_IMAGES_URL + id);

                XDocument xdoc = XDocument.Parse(response);

                // First() takes the first movie even when several come back, unlike the Single()
                // call in GetMovieInfo.
                XElement movie = xdoc.Element("OpenSearchDescription").Descendants("movie").First();

                List<string> list = new List<string>();

                // Each poster element may list several sizes; one mid-size URL is added per
                // poster, and posters without one are skipped.
                foreach (var image in movie.Element("images").Elements("poster"))
                {
                    IEnumerable<string> images = from item in image.Elements("image")
                                                 where item.Attribute("size").Value == "mid"
                                                 select item.Attribute("url").Value;

                    if (images != null && images.Count() > 0)
                    {
                        list.Add(images.First());
                    }
                }

                return list;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to search movie on TMDB: " + ex.Message);
                // Null on any failure, after the message has been shown.
                return null;
            }
        }

    }
}
