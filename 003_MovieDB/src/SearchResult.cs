/*
 * SearchResult holds the title hits a search returns; each Entry has a display title, a page URL
 * and a cover URL.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MovieDB
{
    public class SearchResult
    {
        public class Entry
        {
            public string Title { get; set; }
            public string URL { get; set; }
            public string ImageURL { get; set; }

            /// <summary>
            /// Each read builds a new BitmapImage from ImageURL, and a null ImageURL makes new Uri
            /// throw. The setter discards what it is given.
            /// </summary>
            public ImageSource Image
            {
                get
                {
                    return new BitmapImage( new Uri( ImageURL, UriKind.RelativeOrAbsolute ) );
                }
                set
                {
                }
            }
            public Entry( string title, string url, string imageURL = null )
            {
                Title = title;
                URL = url;
                ImageURL = imageURL;
            }

            public override string ToString()
            {
                return Title + ": " + URL;
            }
            
        }

        public IList<Entry> Entries { get; set; }

    }
}
