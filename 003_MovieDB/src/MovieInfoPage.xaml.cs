/*
 * Shows one movie read-only in a page hosted directly by a window. The movie comes in through the
 * constructor, and Page_Loaded copies its fields into the named controls. It also turns the
 * location into a link when it names an existing file, and loads the cover from the database's
 * image folder. The buttons then either swap the hosting AddMovieWindow's content to an edit page,
 * close the window, or delete the movie from the shared MovieDatabase instance after confirmation.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Windows.Input;

namespace MovieDB
{
    /// <summary>
    /// Interaction logic for MovieInfoPage.xaml
    /// </summary>
    public partial class MovieInfoPage : Page
    {
        /// <summary>
        /// Set only by the public constructor; Page_Loaded refuses to run while it is null.
        /// </summary>
        private Movie movie;

        /// <summary>
        /// Leaves movie null, so a page built this way throws as soon as it loads.
        /// </summary>
        protected MovieInfoPage()
        {
            InitializeComponent();
        }

        public MovieInfoPage(Movie movie)
        {
            InitializeComponent();
            this.movie = movie;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if(movie == null)
            {
                throw new Exception("Movie field isn't initialized. Did you add a new ctor and forget it?");
            }

            ((Window)Parent).Title = Title;

            MovieInfoTitle.Text = movie.Title;
            MovieInfoYear.Text = movie.Year.ToString();
            MovieInfoDirector.Text = movie.Director;
            MovieInfoFormat.Text = movie.Format.ToString();
            MovieInfoGenre.Text = Utilities.MakeString(movie.Genre);
            // Length is taken as minutes, so 120 is shown as "120 minutes".
            MovieInfoLength.Text = movie.Length.ToString() + " minutes";
            MovieInfoLocation.Text = movie.Location;
            MovieInfoTitle.Text = movie.Title;
            MovieInfoLanguage.Text = movie.Language;
            MovieInfoTopCast.Text = Utilities.MakeString(movie.TopCast);
            MovieInfoVersion.Text = movie.Version.GetDescription();
            MovieInfoNotes.Text = movie.Notes;
            MovieInfoSynopsis.Text = movie.Synopsis;
            MovieInfoUrl.Text = movie.ImdbUrl;

            MovieInfoSubtitled.IsChecked = movie.IsSubtitled;

            // The location is only clickable when it names an existing file; other text stays
            // plain and no handler is attached. The handler is detached first, so a page loaded
            // again still opens the file once a click.
            if (File.Exists(movie.Location))
            {
                MovieInfoLocation.Foreground = new SolidColorBrush(Colors.Blue);
                MovieInfoLocation.Cursor = Cursors.Hand;
                MovieInfoLocation.MouseDown -= MovieInfoLocation_MouseDown;
                MovieInfoLocation.MouseDown += MovieInfoLocation_MouseDown;
            }

            try
            {
                BitmapImage img = new BitmapImage();
                img.BeginInit();
                // OnLoad reads the whole file during EndInit, so the image file is not kept open
                // afterwards.
                img.CacheOption = BitmapCacheOption.OnLoad;
                // Any failure here, such as a missing file or a bad path, is caught below and
                // leaves the cover blank instead of stopping the page.
                img.UriSource = new Uri(Path.Combine(MovieDatabase.GetInstance().ImageFolder, movie.CoverImage));
                img.EndInit();

                MovieCover.Source = img;
            }
            catch { }
        }

        /// <summary>
        /// Saves this page as PreviousPage before replacing the window content, and needs the
        /// parent to be an AddMovieWindow.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            ((AddMovieWindow)Parent).PreviousPage = this;
            ((AddMovieWindow)Parent).Content = new MovieInfoEditPage(movie, false, null);
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            ((Window)Parent).Close();
        }

        private void MovieInfoUrl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Unlike the location, ImdbUrl is handed to Process.Start without any check.
            Process.Start(movie.ImdbUrl);
        }

        private void MovieInfoLocation_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start(movie.Location);
        }

        private void button3_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult res = MessageBox.Show("Are you sure you want to delete " + movie.Title + "?", "Confirm Delete", MessageBoxButton.YesNo);
            
            // The movie is deleted only on Yes, and before the window closes.
            if (res == MessageBoxResult.Yes)
            {
                MovieDatabase.GetInstance().DeleteMovie(movie);
                ((Window)Parent).Close();
            }
        }
    }
}
