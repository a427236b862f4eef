/*
 * Hosts the add-movie window, whose content is swapped between pages; pressing Escape closes it
 * only while the current content is a MovieInfoPage, and PreviousPage is a public field other code
 * can set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MovieDB
{
    /// <summary>
    /// Interaction logic for AddMovieWindow.xaml
    /// </summary>
    public partial class AddMovieWindow : Window
    {
        public Page PreviousPage;

        public AddMovieWindow()
        {
            InitializeComponent();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (Content.GetType() == typeof(MovieInfoPage))
            {
                if (e.Key == Key.Escape)
                {
                    this.Close();
                }
            }
        }
    }
}
