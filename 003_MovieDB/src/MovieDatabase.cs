/*
 * MovieDatabase is a single instance, created on first use, that keeps every movie in a MovieList.
 * The list is loaded from an XML file under the user's application data folder, and cover JPEGs go
 * in an image folder next to it; the folder and file names come from application settings. Adding,
 * replacing and deleting change the list and then rewrite the whole file through Save. Save keeps
 * a .backup copy and restores it if writing fails. The constructor forwards the list's Changed
 * event to DatabaseChanged. UpdateMovie raises that event itself, because edits inside a Movie
 * don't change the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace MovieDB
{
    public class MovieDatabase
    {

        private static MovieDatabase Instance;

        private string DatabaseFile { get; set; }

        private MovieList Movies;

        public string ImageFolder { get; set; }

        public delegate void DatabaseChangedEventHandler();
        public event MovieList.MovieListChangedEventHandler DatabaseChanged;
                    
        private MovieDatabase()
        {
            // For example, the data folder is the roaming application data folder joined with the
            // DataDir setting.
            string dir = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), Properties.Settings.Default.DataDir );
            
            DatabaseFile = Path.Combine( dir, Properties.Settings.Default.Database );
            ImageFolder = Path.Combine( dir, Properties.Settings.Default.ImageDir );

            //create data folder if it doesn't exist
            if( !Directory.Exists( dir ) )
            {
                Directory.CreateDirectory( dir );
            }

            //create database/xml file if it doesn't exist
            if( !File.Exists( DatabaseFile ) )
            {
                // File.Create returns an open stream, which is closed so Load can open the file.
                // The empty file is then read as an empty list.
                File.Create( DatabaseFile ).Close();
            }

            //create image folder if it doesn't exist
            if( !Directory.Exists( ImageFolder ) )
            {
                Directory.CreateDirectory( ImageFolder );
            }

            // Load assigns Movies, so it must run before the Changed subscription below.
            Load();

            Movies.Changed += new MovieList.MovieListChangedEventHandler( OnDatabaseChanged );
        }


        public static MovieDatabase GetInstance()
        {
            if( Instance == null )
            {
                Instance = new MovieDatabase();
            }

            return Instance;
        }


        private void OnDatabaseChanged()
        {
            if( DatabaseChanged != null )
            {
                DatabaseChanged();
            }
        }


        /// <summary>
        /// A zero-length file yields an empty list instead of going to XmlSerializer, which can't
        /// read an empty stream. Any other failure is rethrown with a "Failed to load database"
        /// prefix.
        /// </summary>
        private void Load()
        {
            if( !File.Exists( DatabaseFile ) )
            {
                // if the database file doesn't exist, create a new one
                File.Create( DatabaseFile );
                Movies = new MovieList();
                Movies.Changed += DatabaseChanged;
                return;
            }

            // if the database file exists, try loading it
            try
            {
                var serializer = new XmlSerializer( typeof( MovieList ) );

                using( FileStream fs = File.OpenRead( DatabaseFile ) )
                {
                    if( fs.Length == 0 )
                    {
                        Movies = new MovieList();
                    }
                    else
                    {
                        Movies = (MovieList)serializer.Deserialize( fs );
                    }
                    Movies.Changed += DatabaseChanged;
                }
            }
            catch( Exception e )
            {
                throw new Exception( "Failed to load database: " + e.Message, e );
            }
        }


        //serializes the database to disk
        private void Save()
        {
            // The backup is overwritten on each save, and File.Create truncates the main file. On
            // failure the error is shown and the backup copied back, but nothing is rethrown, so
            // callers go on as if the save worked.
            string BackupFile = DatabaseFile + ".backup";

            // store xml file in Backupfile to be able to recover the database if saving fails
            if( File.Exists( DatabaseFile ) )
            {
                File.Copy( DatabaseFile, BackupFile, true );
            }

            try
            {
                var serializer = new XmlSerializer( typeof( MovieList ) );
                using( Stream fswriter = File.Create( DatabaseFile ) )
                {
                    serializer.Serialize( fswriter, Movies );
                }
            }
            catch( Exception e )
            {
                MessageBox.Show( "Failed to save database to disk: " + e.Message, "Error" );
                // copy back backup
                if( File.Exists( BackupFile ) )
                {
                    File.Copy( BackupFile, DatabaseFile, true );
                }
            }
        }


        /// <summary>
        /// Returns a read-only wrapper around the live list, not a copy, so later changes show
        /// through it.
        /// </summary>
        public IList<Movie> GetMovies()
        {
            return new ReadOnlyCollection<Movie>( Movies );
        }


        /// <summary>
        /// Contains compares references because Movie doesn't override Equals. The caller must pass
        /// the very instance held here, after editing it, and those edits are what gets saved.
        /// </summary>
        public void UpdateMovie( Movie movie )
        {
            if( !Movies.Contains( movie ) )
            {
                throw new ArgumentException( "Trying to update a movie that is not in the database" );
            }

            Save();
            OnDatabaseChanged();
        }

        /// <summary>
        /// A null movie is ignored. The movie joins the list, which raises Changed, before its
        /// cover is downloaded. If the download throws, Save is skipped, so the list in memory has
        /// the movie but the file on disk doesn't.
        /// </summary>
        public void AddMovie( Movie movie )
        {
            if( movie != null )
            {
                Movies.Add( movie );
                SaveCoverImage(ref movie);  //save after adding the movie, it might crash and not add the movie, but store the jpg in the directory
                Save();
            }
        }


        /// <summary>
        /// Builds the name from title and year and replaces invalid characters. On a clash it adds
        /// a number: if "Alien (1979).jpg" exists it tries "Alien (1979)(2)", then cuts at the last
        /// '(' and tries "Alien (1979)(3)", and so on. An empty URL returns at once, and a failed
        /// download throws before CoverImage is set.
        /// </summary>
        public void SaveCoverImage(ref Movie movie)
        {
            if (movie.CoverImageUrl == "")
                return;
            
            var imageFolder = MovieDatabase.GetInstance().ImageFolder;

            // e.g. "Braindead (1992)"
            var name = movie.Title + " (" + movie.Year.ToString() + ")";
            name = Utilities.CleanupFilename( name );

            int appendednumber = 2;
            while( File.Exists( Path.Combine( imageFolder, name + ".jpg" ) ) )
            {
                //append a number, if this is the first try, so "Name (1992) (2).jpg"
                if( appendednumber == 2 )
                {
                    name += "(2)";
                    appendednumber++;
                }
                //not first try, so "Name (1992) (4).jpg"
                else
                {
                    name = name.Substring( 0, name.LastIndexOf( '(' ) );
                    name = name + "(" + appendednumber.ToString() + ")";
                    appendednumber++;
                }
            }

            //append jpg
            name += ".jpg";

            //save jpg
            var fullfilename = Path.Combine( imageFolder, name );
            
            using( var wc = new WebClient() )
            {
                wc.DownloadFile( movie.CoverImageUrl, fullfilename );
            }

            movie.CoverImage = name;
        }

        
        /// <summary>
        /// OnLoad reads the whole file during EndInit, so the image file isn't held open afterwards
        /// and DeleteMovie can still remove it.
        /// </summary>
        public BitmapImage GetCoverImage(Movie movie)
        {
            if (movie == null)
            {
                throw new ArgumentException( "movie is null" );
            }

            string imagepath = Path.Combine(ImageFolder, movie.CoverImage);

            // apply the path to the jpg file to our image
            BitmapImage bm = new BitmapImage();
            bm.BeginInit();
            bm.CacheOption = BitmapCacheOption.OnLoad;
            bm.UriSource = new Uri( imagepath );
            bm.EndInit();

            return bm;
        }


        /// <summary>
        /// The cover file is deleted before the movie is removed and the file saved.
        /// </summary>
        public void DeleteMovie(Movie movie)
        {
            if (!Movies.Contains(movie))
            {
                throw new Exception("Trying to delete a movie that is not in the database");
            }

            string imagepath = Path.Combine(ImageFolder, movie.CoverImage);
            if( File.Exists(imagepath) )
            {
                File.Delete(imagepath);
            }

            Movies.Remove(movie);
            Save();
        }


        /// <summary>
        /// Because the new cover is saved while the old one still exists, the same title and year
        /// gets a numbered name such as "(2)". If OriginalMovie isn't in the list, NewMovie is
        /// still added.
        /// </summary>
        internal void ReplaceMovie( Movie OriginalMovie, Movie NewMovie )
        {
            // The new cover is fetched first, so a failed download leaves the original in place.
            SaveCoverImage(ref NewMovie);

            if( Movies.Contains( OriginalMovie ) )
            {
                string imagepath = Path.Combine( ImageFolder, OriginalMovie.CoverImage );
                if( File.Exists( imagepath ) )
                {
                    File.Delete( imagepath );
                }

                Movies.Remove( OriginalMovie );
            }

            Movies.Add( NewMovie );
            Save();
        }
            
    }
}
