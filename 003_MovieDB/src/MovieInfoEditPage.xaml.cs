/*
 * Edits one Movie record in a WPF page hosted by a window: it fills the form from the movie,
 * fetches alternative cover URLs from TMDB in the background, and writes the form back to
 * MovieDatabase on save. Page_Loaded keeps the starting movie and calls LoadMovieInfo, which fills
 * the controls and starts LoadCovers, whose background fetch hands off to DisplayCovers on the UI
 * thread. The Prev/Next buttons step CurrentCoverIndex through CoverImageURLs, reusing bitmaps
 * cached in CoverImages by URL, and CurrentCover records the chosen cover. SaveMovie chooses add,
 * replace or update from AddNew and NeedReplace; NeedReplace is set only after Button_Click
 * reloads the movie from a TMDB or IMDb URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.IO;
using System.Globalization;
using System.Collections;

namespace MovieDB
{
    public partial class MovieInfoEditPage : Page
    {
        /// <summary>
        /// URL of the cover now shown; when it is empty, SaveMovie leaves the movie's CoverImageUrl
        /// as it was.
        /// </summary>
        string CurrentCover = "";
        /// <summary>
        /// Bitmaps already loaded, keyed by URL, so paging back to a cover reuses it instead of
        /// loading it again.
        /// </summary>
        Dictionary<string, BitmapImage> CoverImages = new Dictionary<string, BitmapImage>();

        private Movie movie;
        private bool AddNew;
        /// <summary>
        /// Set by Button_Click after the movie is fetched again from a URL; it makes DisplayCovers
        /// load the remote cover and makes SaveMovie call ReplaceMovie instead of UpdateMovie.
        /// </summary>
        private bool NeedReplace;
        /// <summary>
        /// Set in Page_Loaded to the same object as movie; Button_Click later points movie at a
        /// fetched object but leaves this one, so ReplaceMovie gets both the old and the new entry.
        /// </summary>
        private Movie Originalmovie;
        private string MovieFile;
        private IList<string> CoverImageURLs;
        /// <summary>
        /// Kept between 0 and CoverImageURLs.Count - 1 by the Prev/Next handlers.
        /// </summary>
        private int CurrentCoverIndex = 0;

        public MovieInfoEditPage()
        {
            InitializeComponent();
            this.movie = new Movie();
            this.AddNew = true;
        }

        public MovieInfoEditPage(Movie movie, bool AddNew = false, string moviefile = null)
        {
            InitializeComponent();
            this.movie = movie;
            this.AddNew = AddNew;
            this.MovieFile = moviefile;
        }

        private void LoadMovieInfo()
        {
            if (this.movie == null) throw new Exception("No movie info present");

            // Version items are (value, description) tuples shown through Item2; selecting a newly
            // built tuple at the SelectedValue line works because Tuple compares its components by
            // value.
            this.MovieInfoFormat.ItemsSource = Enum.GetValues(typeof(Movie.MovieFormat));
            this.MovieInfoVersion.ItemsSource = Enum.GetValues(typeof(Movie.MovieVersion)).Cast<Movie.MovieVersion>().Select(v => Tuple.Create(v, Utilities.GetDescription(v)));
            this.MovieInfoVersion.DisplayMemberPath = "Item2";
            
            this.MovieInfoTitle.Text = this.movie.Title;
            this.MovieInfoYear.Text = this.movie.Year.ToString();
            this.MovieInfoDirector.Text = this.movie.Director;
            this.MovieInfoFormat.SelectedValue = this.movie.Format;
            this.MovieInfoGenre.Text = Utilities.MakeString(this.movie.Genre);
            this.MovieInfoLength.Text = this.movie.Length.ToString();
            this.MovieInfoLocation.Text = this.movie.Location;
            // A file path passed to the constructor overrides the stored location in the form,
            // though not in the movie until SaveMovie runs.
            if (this.MovieFile != null) this.MovieInfoLocation.Text = this.MovieFile;
            this.MovieInfoTitle.Text = this.movie.Title;
            this.MovieInfoLanguage.Text = this.movie.Language;
            this.MovieInfoTopCast.Text = Utilities.MakeString(this.movie.TopCast);
            this.MovieInfoVersion.SelectedValue = Tuple.Create(this.movie.Version, Utilities.GetDescription(this.movie.Version));
            this.MovieInfoNotes.Text = this.movie.Notes;
            this.MovieInfoSynopsis.Text = this.movie.Synopsis;
            this.MovieInfoURL.Text = this.movie.ImdbUrl;
            this.MovieInfoSubtitled.IsChecked = this.movie.IsSubtitled;

            LoadCovers();
        }

        private void LoadCovers()
        {
            // Captured here on the UI thread so the continuation below runs DisplayCovers there,
            // since the fetch body runs on a pool thread and may not touch controls.
            TaskScheduler UIScheduler = TaskScheduler.FromCurrentSynchronizationContext();

            var fetch = Task.Factory.StartNew(() =>
            {
                try
                {
                    // Only a TMDB movie page yields a cover list; for any other URL CoverImageURLs
                    // keeps its previous value. Exceptions are caught so the continuation still
                    // runs.
                    if (this.movie.ImdbUrl.IndexOf("http://www.themoviedb.org/movie/") == 0)
                    {
                        var db = new TMDBDatabase();
                        CoverImageURLs = db.GetCoverImageList(this.movie.ImdbUrl);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            });

            // The continuation runs however the fetch ended, so the main cover is shown even when
            // the list could not be loaded.
            fetch.ContinueWith(antecedent => {
                DisplayCovers();
            }, UIScheduler);
        }

        private void DisplayCovers()
        {
            try
            {
                // Resets paging to the first cover with Prev disabled; for non-TMDB URLs both
                // arrows are hidden.
                if (this.movie.ImdbUrl.IndexOf("http://www.themoviedb.org/movie/") == 0)
                {
                    CurrentCoverIndex = 0;
                    Button_PrevImage.IsEnabled = false;
                    Button_NextImage.IsEnabled = true;
                    Button_NextImage.Visibility = System.Windows.Visibility.Visible;
                    Button_PrevImage.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    Button_NextImage.Visibility = System.Windows.Visibility.Hidden;
                    Button_PrevImage.Visibility = System.Windows.Visibility.Hidden;
                }
                var src = new BitmapImage();
                src.BeginInit();
                // OnLoad reads the whole image during EndInit, so the source is not held open
                // afterwards.
                src.CacheOption = BitmapCacheOption.OnLoad;
                // A new or freshly fetched movie has only a remote cover URL; a stored movie's
                // cover is a file named CoverImage in the database image folder.
                if (this.AddNew || this.NeedReplace)
                    src.UriSource = new Uri(this.movie.CoverImageUrl);
                else
                    src.UriSource = new Uri(Path.Combine(MovieDatabase.GetInstance().ImageFolder, this.movie.CoverImage));
                src.EndInit();
                this.MovieCover.Source = src;
                // Recorded under CoverImageUrl even when loaded from the local file, so saving
                // writes back the same URL.
                CurrentCover = movie.CoverImageUrl;
                CoverImages[CurrentCover] = src;
            }
            catch (Exception)
            {
                // A cover that cannot be shown is not carried over from the previous entry.
                this.MovieCover.Source = null;
                CurrentCover = "";
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // When editing an existing movie, the second button reads Cancel.
            if (!AddNew) this.button2.Content = "Cancel";
            Originalmovie = movie;
            ((System.Windows.Window)this.Parent).Title = this.Title;
            try
            {
                LoadMovieInfo();
            }
            catch (Exception ex) { MessageBox.Show("Failed to display movie details: " + ex.Message, "Error"); }
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // Returns the host window to its previous page; form edits are dropped because only
            // SaveMovie copies them into the movie.
            var win = (AddMovieWindow)this.Parent;
            win.Content = win.PreviousPage;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The window closes only when SaveMovie returns true, so a validation message
                // leaves the form open for correction.
                if (SaveMovie())
                {
                    ((Window)this.Parent).Close();
                }
            }
            catch (Exception ex) { MessageBox.Show("Failed to save movie to database: " + ex.Message, "Error"); }
        }

        /// <summary>
        /// Copies the form into the movie and stores it, returning false with a message when the
        /// title is empty or year or length is not an integer; an empty year or length is stored as
        /// 0. For example "1999" parses to 1999, while "1,999" fails under the invariant culture.
        /// </summary>
        bool SaveMovie()
        {
            this.movie.Title = MovieInfoTitle.Text;
            if (this.movie.Title == "") 
            { 
                MessageBox.Show("Please enter a movie title"); 
                return false;
            }
            if (MovieInfoYear.Text == "")
            {
                this.movie.Year = 0;
            } 
            else
            {
                try
                {
                    this.movie.Year = Int32.Parse(MovieInfoYear.Text, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {                    
                    MessageBox.Show("Please enter a correct number for the movie's release year");
                    return false;                    
                }
            }
            if (MovieInfoLength.Text == "")
            {
                this.movie.Length = 0;
            } 
            else
            { 
                try
                {
                    this.movie.Length = Int32.Parse(MovieInfoLength.Text, CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    MessageBox.Show("Please enter a correct number for the movie's length");
                    return false;                    
                }
            }
            this.movie.Language = MovieInfoLanguage.Text;
            this.movie.IsSubtitled = MovieInfoSubtitled.IsChecked.GetValueOrDefault();
            this.movie.Director = MovieInfoDirector.Text;
            // Both casts assume the Format and Version combos have a selection.
            this.movie.Format = (Movie.MovieFormat)MovieInfoFormat.SelectedItem;
            this.movie.Version = ((Tuple<Movie.MovieVersion, string>)MovieInfoVersion.SelectedItem).Item1;
            this.movie.Location = MovieInfoLocation.Text;
            this.movie.Notes = MovieInfoNotes.Text;
            this.movie.ImdbUrl = MovieInfoURL.Text;
            this.movie.Synopsis = MovieInfoSynopsis.Text;
            // Split on commas and then trimmed below, so "Drama, Crime " becomes "Drama" and
            // "Crime"; an empty box gives a single empty entry.
            this.movie.Genre = MovieInfoGenre.Text.Split(new char[] { ',' }).ToList();
            this.movie.TopCast = MovieInfoTopCast.Text.Split(new char[] { ',' }).ToList();
            for (int i = 0; i < this.movie.Genre.Count; i++) this.movie.Genre[i] = this.movie.Genre[i].Trim();
            for (int i = 0; i < this.movie.TopCast.Count; i++) this.movie.TopCast[i] = this.movie.TopCast[i].Trim();

            if (CurrentCover != "") this.movie.CoverImageUrl = CurrentCover;

            if (AddNew)
            {
                MovieDatabase.GetInstance().AddMovie(this.movie);
            }
            else if (NeedReplace)
            {
                MovieDatabase.GetInstance().ReplaceMovie(Originalmovie, movie);
            }
            else
            {
                MovieDatabase.GetInstance().UpdateMovie(this.movie);
            }

            return true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("This will try to update all fields from the given url and overwrite all existing data. Are you sure you want to proceed?", "Confirm Action", MessageBoxButton.YesNo);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                MovieInfoDatabase db = null;
                // The URL prefix picks the source; if neither matches, nothing is changed.
                if (MovieInfoURL.Text.IndexOf("http://www.themoviedb.org/movie/") == 0) db = new TMDBDatabase();
                if (MovieInfoURL.Text.IndexOf("http://www.imdb.com/title/") == 0) db = new IMDBDatabase();
                if (db == null) { MessageBox.Show("Cannot parse movie from the given URL"); return; }
                var movie = db.GetMovieInfo(MovieInfoURL.Text);
                // The fetched object replaces movie entirely, then LoadMovieInfo refills the form
                // and restarts the cover fetch for the new URL.
                this.movie = movie;
                NeedReplace = true;
                LoadMovieInfo();
            }
            catch (Exception ex)
            { 
                MessageBox.Show(ex.Message, "Error");
            }
        }

        private void MovieInfoLocation_PreviewDragEnter(object sender, DragEventArgs e)
        {
            // Marking the preview drag events handled keeps the text box's own drag handling from
            // taking them, so a file drop reaches MovieInfoLocation_PreviewDrop.
            e.Handled = true;
        }

        private void MovieInfoLocation_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        private void MovieInfoLocation_PreviewDrop(object sender, DragEventArgs e)
        {
            var data = e.Data as DataObject;
            if (data == null) return;
            if (data.ContainsFileDropList())
            {
                var files = data.GetFileDropList();
                // Only the first dropped file is used.
                var file = files[0];
                this.MovieInfoLocation.Text = file;
            }
        }

        private void Button_PrevImage_Click(object sender, RoutedEventArgs e)
        {
            // Stepping down to index 0 disables Prev; Next is re-enabled since there is now a
            // later cover.
            if (CurrentCoverIndex > 0)
            {
                CurrentCoverIndex--;
                DisplayCurrentCoverImage();
                if (CurrentCoverIndex == 0)
                    Button_PrevImage.IsEnabled = false;
                Button_NextImage.IsEnabled = true;
            }
        }

        private void Button_NextImage_Click(object sender, RoutedEventArgs e)
        {
            // With three URLs, clicks move the index 0 to 1 to 2, and reaching 2 (Count - 1)
            // disables Next.
            if (CoverImageURLs != null && CurrentCoverIndex < CoverImageURLs.Count() - 1)
            {
                CurrentCoverIndex++;
                DisplayCurrentCoverImage();
                if (CurrentCoverIndex == CoverImageURLs.Count() - 1)
                    Button_NextImage.IsEnabled = false;
                Button_PrevImage.IsEnabled = true;
            }
        }

        private void DisplayCurrentCoverImage()
        {
            try
            {
                var cover = CoverImageURLs[CurrentCoverIndex];
                BitmapImage src = null;
                // On a miss TryGetValue leaves src null, which triggers the load below.
                CoverImages.TryGetValue(cover, out src);
                if (src == null)
                {
                    src = new BitmapImage();
                    src.BeginInit();
                    src.CacheOption = BitmapCacheOption.OnLoad;
                    // RelativeOrAbsolute lets the URL string be used whether or not it is
                    // absolute.
                    src.UriSource = new Uri(cover, UriKind.RelativeOrAbsolute);
                    src.EndInit();
                    CoverImages[cover] = src;
                }
                this.MovieCover.Source = src;
                // The cover shown becomes the one SaveMovie writes into CoverImageUrl.
                CurrentCover = cover;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
            }
        }
    }
}
