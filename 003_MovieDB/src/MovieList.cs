/*
 * MovieList is a Collection<Movie> that keeps itself sorted by Title and raises Changed after each
 * insert, removal or clear.
 */
using System;
using System.Collections.ObjectModel;

namespace MovieDB
{
    public class MovieList : Collection<Movie>
    {
        public delegate void MovieListChangedEventHandler();
        public event MovieListChangedEventHandler Changed;

        private void OnChange()
        {
            if (Changed != null)
            {
                Changed();
            }
        }

        /// <summary>
        /// The index passed in is ignored. The new item goes after every item whose Title sorts at
        /// or before it, so [Alien, Brazil] plus a second "Alien" gives index 1.
        /// </summary>
        protected override void InsertItem(int index, Movie item)
        {
            //find index to insert
            int newindex = 0;
            foreach (Movie movie in this.Items)
            {
                if (movie.Title.CompareTo(item.Title) <= 0)
                {
                    newindex++;
                }
            }

            base.InsertItem(newindex, item);
            OnChange();
        }
        protected override void ClearItems()
        {
            base.ClearItems();
            OnChange();
        }
        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            OnChange();
        }
        /// <summary>
        /// The item is re-placed in sorted order, not at index. Changed is raised once, from
        /// InsertItem, because base.RemoveItem doesn't call the override.
        /// </summary>
        protected override void SetItem(int index, Movie item)
        {
            base.RemoveItem(index);
            this.InsertItem(index, item);
        }

    }
}
