/*
 * Contract for movie lookup sources: search by title, fetch details by entry or URL.
 */
namespace MovieDB
{
    public abstract class MovieInfoDatabase
    {
        public abstract SearchResult SearchMovie(string title);
        public abstract Movie GetMovieInfo( SearchResult.Entry entry );
        public abstract Movie GetMovieInfo(string url);
    }
}
