/*
 * Lets the user find a movie by title and hand the chosen match to an edit page hosted in the same
 * AddMovieWindow. A typed title (Enter or button1) or the name of a dropped file starts
 * SearchMovie. SearchMovie queries the database on a worker task while tab 1 shows a spinning
 * image, then fills the result list and switches to tab 2 on the UI thread. Selecting a result
 * enables button2, which fetches full details the same way. It then replaces the window content
 * with a MovieInfoEditPage, storing this page as PreviousPage and passing along any dropped file
 * path.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Animation;

namespace MovieDB
{
    /// <summary>
    /// Interaction logic for FindMoviePage.xaml
    /// </summary>
    public partial class FindMoviePage : Page
    {
        /// <summary>
        /// TMDB lookup held through the abstract MovieInfoDatabase type and used by both the search
        /// task and the detail task.
        /// </summary>
        MovieInfoDatabase MDB = new TMDBDatabase();

        /// <summary>
        /// Path of the last file dropped on the title box; null until a drop, not cleared by later
        /// typed searches, and handed to MovieInfoEditPage by button2.
        /// </summary>
        string moviefile;

        public FindMoviePage()
        {
            InitializeComponent();
            // Details can only be fetched once a result is selected;
            // ResultsListBox_SelectionChanged switches this on and off.
            button2.IsEnabled = false;
        }

        void StartLoadingAnimation()
        {
            // animated rotation over a period of 1 second
            DoubleAnimation animation = new DoubleAnimation();
            // Going from 0 to 360 degrees with RepeatBehavior.Forever gives a continuous spin;
            // nothing in this page stops it, the tab change just moves it out of view.
            animation.From = 0;
            animation.To = 360;
            animation.Duration = new Duration(TimeSpan.FromSeconds(1));
            animation.RepeatBehavior = RepeatBehavior.Forever;

            // A new RotateTransform replaces any earlier one on each call, and the origin (0.5,
            // 0.5) makes image1 turn about its centre instead of its top-left corner.
            RotateTransform rt = new RotateTransform();
            image1.RenderTransform = rt;
            image1.RenderTransformOrigin = new Point(0.5, 0.5);
            rt.BeginAnimation(RotateTransform.AngleProperty, animation);
        }

        void FillResultBox(SearchResult result)
        {
            ResultsListBox.ItemsSource = result.Entries;
        }

        private void SearchMovie()
        {
            SearchResult reply;

            string title = MovieTitleBox.Text;
            // An empty title does nothing at all: no tab change, no spinner, no request.
            if (title == "")
            {
                return;
            }

            tabControl1.SelectedIndex = 1;

            StartLoadingAnimation();

            // Taken here on the UI thread so the continuation below runs back on that thread and
            // may touch controls.
            TaskScheduler scheduler = TaskScheduler.FromCurrentSynchronizationContext();

            // The network call runs on a thread-pool task so the UI stays responsive and keeps
            // animating the spinner.
            Task<SearchResult> searchTask = Task.Factory.StartNew(() =>
            {
                try
                {
                    return MDB.SearchMovie(title);
                }
                catch (Exception ex)
                {
                    // This runs on the worker thread, so the page is changed through its dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        tabControl1.SelectedIndex = 0;
                        MessageBox.Show(ex.Message, "Error");
                    });
                    // Null tells the continuation that the error has already been shown and the
                    // tab reset.
                    return null;
                }
            });

            searchTask.ContinueWith((ant) =>
            {
                // Set only when an exception escapes the task body; the task wraps it in an
                // AggregateException, so the real message is on InnerException.
                if (ant.Exception != null)
                {
                    tabControl1.SelectedIndex = 0;
                    MessageBox.Show(ant.Exception.InnerException.Message, "Error");
                    return;
                }
                reply = ant.Result;
                if (reply == null)
                {
                    return;
                }
                FillResultBox(reply);
                // Tab 2 holds the result list.
                tabControl1.SelectedIndex = 2;
            }, scheduler);

        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This catch sees only exceptions thrown before the task starts; later failures
                // are handled inside SearchMovie's task and continuation.
                SearchMovie();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                tabControl1.SelectedIndex = 2;
            }
        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // Puts the caret in the title box so the user can type straight away.
            MovieTitleBox.Focus();
        }

        private void MovieTitleBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                try
                {
                    SearchMovie();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    tabControl1.SelectedIndex = 2;
                }
            }
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // Safe to cast only while something is selected, which is the only time button2 is
            // enabled; the entry is captured by the task below.
            SearchResult.Entry entry = (SearchResult.Entry)ResultsListBox.SelectedValue;

            tabControl1.SelectedIndex = 1;

            try
            {
                TaskScheduler scheduler = TaskScheduler.FromCurrentSynchronizationContext();

                Task<Movie> getMovieInfoTask = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        return MDB.GetMovieInfo(entry);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                        return null;
                    }
                });

                getMovieInfoTask.ContinueWith((ant) =>
                    {
                        // A null result means the lookup failed; tab 2 is restored first so the
                        // list is visible again either way.
                        Movie movie = ant.Result;

                        tabControl1.SelectedIndex = 2;
                        if (movie == null)
                        {
                            return;
                        }

                        ((AddMovieWindow)Parent).PreviousPage = this;
                        ((AddMovieWindow)Parent).Content = new MovieInfoEditPage(movie, true, moviefile);
                    }, scheduler);

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error");
                tabControl1.SelectedIndex = 0;
            }
        }

        private void button3_Click(object sender, RoutedEventArgs e)
        {
            // Manual entry path: an empty Movie is opened for editing with no file path and no
            // search.
            Movie emptymovie = new Movie();

            ((AddMovieWindow)Parent).PreviousPage = this;
            ((AddMovieWindow)Parent).Content = new MovieInfoEditPage(emptymovie, true, null);
            
            tabControl1.SelectedIndex = 2;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Closes the window hosting this page.
        /// </summary>
        private void button4_Click(object sender, RoutedEventArgs e)
        {
            ((Window)Parent).Close();
        }

        private void ResultsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, for example after the list receives
            // new results.
            if (ResultsListBox.SelectedIndex < 0)
            {
                button2.IsEnabled = false;
            }
            else
            {
                button2.IsEnabled = true;
            }
        }

        private void MovieTitleBox_PreviewDragEnter(object sender, DragEventArgs e)
        {
            // Marking drag events handled keeps the TextBox's built-in drag handling from acting
            // on the data, leaving the drop to MovieTitleBox_PreviewDrop.
            e.Handled = true;
        }

        private void MovieTitleBox_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        private void MovieTitleBox_PreviewDrop(object sender, DragEventArgs e)
        {
            DataObject dtobj = e.Data as DataObject;
            if (dtobj == null)
            {
                return;
            }

            if (dtobj.ContainsFileDropList())
            {
                // Only the first dropped file is used; its name without extension becomes the
                // search title, e.g. a file named Alien.avi searches for Alien.
                string fn = dtobj.GetFileDropList()[0];
                string title = System.IO.Path.GetFileNameWithoutExtension(fn);

                MovieTitleBox.Text = title;

                try
                {
                    // Stored before searching so a later button2 click passes this path to the
                    // edit page.
                    moviefile = fn;
                    SearchMovie();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    tabControl1.SelectedIndex = 2;
                }
            }
        }

    }
}
