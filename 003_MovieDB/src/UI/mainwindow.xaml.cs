/*
 * Main movie-catalogue window: it lists movies from the shared MovieDatabase instance, narrowed by
 * genre, language and length filters, then by a text search on a chosen field, then sorted by the
 * chosen key. Every filter, search or sort change runs RefreshMovieListBox, which rebuilds
 * MovieList from the database through ApplyFilter, ApplySearch and SortMovieList in that order. It
 * then rebinds the list box and updates the count label and the info panel. Window_Loaded fills
 * the combo boxes, does a first refresh and subscribes to database changes, and only then sets
 * FinishedLoading so that selection handlers stop ignoring events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace MovieDB.UI
{
    public partial class MainWindow : Window
    {
        

        /// <summary>
        /// Replaced with a new list on each refresh; RefreshNumMoviesLabel reads it, so it must be
        /// set by RefreshMovieListBox first.
        /// </summary>
        private IList<Movie> MovieList; //The currently displayed movies.
        /// <summary>
        /// Set once, at the end of Window_Loaded; the sort, filter and search-field handlers return
        /// early while it is false.
        /// </summary>
        private bool FinishedLoading = false;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void RefreshMovieListBox()
        {
            try
            {
                // The full list is fetched again each time, so filter, search and sort always
                // start from the database and not from the previous result.
                MovieList = MovieDatabase.GetInstance().GetMovies();
                MovieList = ApplyFilter(MovieList);
                MovieList = ApplySearch(MovieList);
                MovieList = SortMovieList(MovieList);
                // Same list object means only the items need redrawing; a new object is bound and
                // told to show each movie's Title.
                if (MoviesListBox.ItemsSource == MovieList)
                {
                    MoviesListBox.Items.Refresh();
                }
                else
                {
                    MoviesListBox.ItemsSource = MovieList;
                    MoviesListBox.DisplayMemberPath = "Title";
                }

                 
                // Selects the first movie so the info panel shows something; an empty result
                // leaves nothing selected.
                if (MovieList.Count() > 0)
                {
                    MoviesListBox.SelectedIndex = 0;
                }

                RefreshNumMoviesLabel();
                // Called directly so the panel follows the selection even without a
                // SelectionChanged event; with an empty result it clears the panel.
                RefreshMovieInfoFrame();
            }
            catch (Exception ex)
            {
                // Any failure in the pipeline, including the "not yet loaded" exceptions below,
                // ends here as a message box.
                MessageBox.Show("Failed to display Movies: " + ex.Message,"Error");
            }
          
           
        }

        private bool MatchesLocation(string location, string searchterm)
        {
            bool matched=true;
            // A term starting with "disc " must match the whole location, so "disc 3" matches
            // "Disc 3" but not "Disc 31". Other terms match any case-insensitive substring, e.g.
            // "shelf" in "Top shelf".
            if(searchterm.IndexOf("disc ", StringComparison.OrdinalIgnoreCase) == 0 ) //If it's searching for disc _ , only return true if is the exact same
            {
                matched = location.Length == searchterm.Length;
            }
            return matched && location.IndexOf(searchterm, StringComparison.OrdinalIgnoreCase) > -1;
        }
        /// <summary>
        /// Returns true as soon as any given field contains the term, ignoring case; no fields
        /// gives false.
        /// </summary>
        private bool SearchFields(string searchterm,params string[] fields)
        {
            foreach (string field in fields)
            {
                if (field.IndexOf(searchterm, System.StringComparison.OrdinalIgnoreCase) > -1)
                    return true;
            }
            return false;
        }
        private IList<Movie> ApplySearch(IList<Movie> list)
        {
            // Throws when the named elements do not exist yet; RefreshMovieListBox's catch turns
            // this into a message.
            if (ComboBox_Search == null)
                throw new Exception("Trying to access ui elements that have not yet been loaded");
            string searchterm = TextBox_Search.Text;
            // An empty search box applies no search.
            if(searchterm=="")
                return list;
            // The selected item's text picks the field; text with no matching case leaves the list
            // unchanged.
            string field = ((ComboBoxItem)ComboBox_Search.SelectedItem).Content.ToString();
           
            switch (field)
            {
                case "Title":
                   
                    return list.Where(m => SearchFields(searchterm, m.Title)).ToList();
                case "Actor":
                    
                    // TopCast is joined into one string by Utilities.MakeString, so a term can
                    // match any cast member.
                    return list.Where(m => SearchFields(searchterm, Utilities.MakeString(m.TopCast))).ToList();
                      
                case "Director":
                    
                   return  list.Where(m => SearchFields(searchterm, m.Director)).ToList();
                          
                case "Location":
                    return list.Where(m => MatchesLocation(m.Location, searchterm)).ToList();
                   
            
                case "Notes":
                 
                    
                        return list.Where(m => SearchFields(searchterm, m.Notes)).ToList();
                   
                case "Synopsis":
                        return list.Where(m => SearchFields(searchterm, m.Synopsis)).ToList();
                   
                case "Everything":
                    // Keeps a movie if its location matches under the disc rule or the term
                    // appears in any of the other five fields.
                    return list.Where(m => MatchesLocation(m.Location, searchterm) ||
                        SearchFields(searchterm, m.Title, Utilities.MakeString(m.TopCast), m.Director, m.Notes, m.Synopsis)).ToList();
            }

            return list;
        }

        private IList<Movie> SortMovieList(IList<Movie> list)
        {
            if (ComboBox_Sort == null)
                throw new Exception("Trying to access ui elements that have not yet been loaded");
            
            // Only Title, Year and Length sort; any other choice keeps the filtered and searched
            // order.
            switch (((ComboBoxItem)ComboBox_Sort.SelectedItem).Content.ToString())
            {
                case "Title":
                    // OrderBy is stable, so movies with equal keys keep their earlier relative
                    // order.
                    return list.OrderBy(m => m.Title).ToList();
                   
                case "Year":
                    return list.OrderBy(m => m.Year).ToList();
                  
                case "Length":
                    return list.OrderBy(m => m.Length).ToList();
            
            }

            return list;
        }

        private IList<Movie> ApplyFilter(IList<Movie> list)
        {
            if (ComboBox_Filter_Genre == null || ComboBox_Filter_Language == null || ComboBox_Filter_Length == null ||ComboBox_Filter_LengthModifier==null)
                throw new Exception("Trying to access ui elements that have not yet been loaded");
            string genre = ComboBox_Filter_Genre.SelectedValue.ToString();
            string language = ComboBox_Filter_Language.SelectedValue.ToString();
            string filter = ComboBox_Filter_LengthModifier.SelectedValue.ToString();
            // The length values are the strings built in Window_Loaded, so they always parse as
            // whole minutes.
            int length= int.Parse(ComboBox_Filter_Length.SelectedValue.ToString());

            
            
            // Each active filter adds a Where to a deferred query, and ToList runs them all at
            // once.
            IEnumerable<Movie> filteredlist = list;
                 
            // "all" is the entry ClearFilter puts at index 0. Genre is a collection, so a movie
            // passes only if it holds this exact genre string.
            if(genre!="all")
                    filteredlist=filteredlist.Where(m => m.Genre.Contains(genre));
            // The language list is lowercased in ClearFilter, so the comparison ignores case to
            // match the stored value.
            if (language!="any language") 
                    filteredlist=filteredlist.Where(m => m.Language.Equals(language,StringComparison.OrdinalIgnoreCase));
            // Both comparisons are strict: with 100 chosen, a 100-minute movie is dropped by both
            // "shorter than" and "longer than".
            if (filter == "shorter than")
                    filteredlist = filteredlist.Where(m => m.Length < length);
            if (filter == "longer than")
                    filteredlist = filteredlist.Where(m => m.Length > length);

            return filteredlist.ToList();
        }
       

        private void RefreshNumMoviesLabel()
        {
            int numMovies = MovieList.Count();
            // Picks the singular wording for exactly one match.
            if (numMovies == 1)
                Label_NumMovies.Content = "1 movie matching filter";
            else
                Label_NumMovies.Content = numMovies.ToString() + " movies matching filter";
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                ComboBox_Filter_LengthModifier.ItemsSource = new List<string>() { "of any length", "longer than", "shorter than" };
                // Range(6, 12) yields 6 to 17, which become the strings "60" to "170" in steps of
                // ten.
                ComboBox_Filter_Length.ItemsSource = Enumerable.Range(6, 12).Select(i => (i * 10).ToString()).ToList();
                // The combo boxes are filled before the first refresh, because ApplyFilter and
                // SortMovieList read their selected values.
                ClearFilter();
                ClearMovieInfoBox();
                RefreshMovieListBox();
                // The window refreshes itself whenever the shared database reports a change, for
                // example after a movie is added from the dialog.
                MovieDatabase.GetInstance().DatabaseChanged += new MovieList.MovieListChangedEventHandler(RefreshMovieListBox); //Register for underlying database changes so that our ui can refresh correctly
                FinishedLoading = true; //Otherwise, event handlers will interfere when initializing ui component values
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Fatal Error");
                // A failed first load leaves the window unusable, so the application exits.
                Application.Current.Shutdown();
            }
           
            
        }

        private void ViewMovieDetails()
        {
            Movie m = (Movie)MoviesListBox.SelectedItem;
            if (m == null)
                return;
            // Opens a modal dialog owned by this window, which shows the selected movie's details
            // page; with no selection nothing opens.
            new AddMovieWindow()
            {
                Content = new MovieInfoPage(m),
                Owner = this
            }.ShowDialog();
              
        }

        private void MoviesListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ViewMovieDetails();
        }

        private void MenuItem_Close_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void MenuItem_ViewDetails_Click(object sender, RoutedEventArgs e)
        {
            ViewMovieDetails();
        }

        private void MenuItem_AddNew_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The same dialog class is used with a search page for adding a movie; any list
                // update comes through the database change event.
                new AddMovieWindow()
                {
                    Content = new FindMoviePage(),
                    Owner = this
                }.ShowDialog();

            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

        }

        private void RefreshMovieInfoFrame()
        {
            Movie m = (Movie)MoviesListBox.SelectedItem;
            if (m == null)
            {
                ClearMovieInfoBox();
                return;
            }

            // Title and year are combined, e.g. "Title (1999)", and length gets a " minutes"
            // suffix.
            MovieInfo_Title.Text = m.Title + " (" + m.Year.ToString() + ")";
            MovieInfo_Length.Text = m.Length.ToString() + " minutes";
            MovieInfo_Genre.Text = Utilities.MakeString(m.Genre);
            MovieInfo_Location.Text = m.Location;
            try
            {
                // If the cover fails to load, the error is ignored and the cover box is emptied.
                MovieInfo_Cover.Source = MovieDatabase.GetInstance().GetCoverImage(m);
            }
            catch
            {
                MovieInfo_Cover.Source = null;
            } 
        }

        private void MoviesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshMovieInfoFrame();
        }

        /// <summary>
        /// Empties every field of the info panel, including the cover.
        /// </summary>
        private void ClearMovieInfoBox()
        {
            MovieInfo_Title.Text = "";
            MovieInfo_Length.Text = "";
            MovieInfo_Location.Text = "";
            MovieInfo_Genre.Text = "";
            MovieInfo_Cover.Source = null;
        }
        private void ClearFilter()
        {
            // Genres come from all movies, flattened, de-duplicated and sorted; "all" is inserted
            // first so index 0 means no genre filter.
            IList<string> genres = (from movie in MovieDatabase.GetInstance().GetMovies() from g in movie.Genre select g).Distinct().OrderBy(m => m).ToList();
            genres.Insert(0, "all");
            // Languages are lowercased before de-duplication, so "English" and "english" give one
            // entry.
            IList<string> languages = (from movie in MovieDatabase.GetInstance().GetMovies() select movie.Language.ToLower()).Distinct().OrderBy(m => m).ToList();
            languages.Insert(0, "any language");
            ComboBox_Filter_Genre.ItemsSource = genres;
            ComboBox_Filter_Genre.SelectedIndex = 0;
            ComboBox_Filter_Language.ItemsSource = languages;
            ComboBox_Filter_Language.SelectedIndex = 0;
            ComboBox_Filter_LengthModifier.SelectedIndex = 0;
            // Index 4 is "100" in the 60 to 170 list.
            ComboBox_Filter_Length.SelectedIndex = 4;
            // Hidden because the modifier was just reset to "of any length", which ignores the
            // length value.
            ComboBox_Filter_Length.Visibility = System.Windows.Visibility.Hidden;
            TextBlock_Filter_Length.Visibility = System.Windows.Visibility.Hidden;

            // Clears the search as well, so "show all" undoes both filters and search; the sort
            // choice is kept.
            TextBox_Search.Text = "";
            ComboBox_Search.SelectedIndex = 0; 
        }


        /// <summary>
        /// Clicking the info group box opens the same details dialog as a double-click on the list.
        /// </summary>
        private void groupBox1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                 ViewMovieDetails(); 
            }

            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
           }
        }

        private void ComboBox_Sort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!FinishedLoading)
                return;
            try
            {
                RefreshMovieListBox();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Resets all filters and the search to their defaults, then lists every movie again.
        /// </summary>
        private void TextBlock_ShowAll_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ClearFilter();
                RefreshMovieListBox();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void ComboBox_Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
             if (!FinishedLoading) 
                return;
            try
            {
                
                // The length value matters only for "longer than" or "shorter than", so it is
                // shown just for those.
                if (ComboBox_Filter_LengthModifier.SelectedValue.ToString() == "of any length")
                {
                    ComboBox_Filter_Length.Visibility = System.Windows.Visibility.Hidden;
                    TextBlock_Filter_Length.Visibility = System.Windows.Visibility.Hidden;
                   
                }
                    

                else
                {
                    ComboBox_Filter_Length.Visibility = System.Windows.Visibility.Visible;
                    TextBlock_Filter_Length.Visibility = System.Windows.Visibility.Visible;
                }
                    

                RefreshMovieListBox();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            
        }

        private void ComboBox_Search_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
             if (!FinishedLoading)
                return;
            try
            {
               RefreshMovieListBox();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// No FinishedLoading check here; the refresh runs on every key press in the search box.
        /// </summary>
        private void TextBox_Search_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                RefreshMovieListBox();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            
        }

        private void MenuItemVisitWebsite_Click(object sender, RoutedEventArgs e)
        {
            string target = "http://www.moviecatalog.example/moviedatabase";

            System.Diagnostics.Process.Start(target); 
        }
    }
}
