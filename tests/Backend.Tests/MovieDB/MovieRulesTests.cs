/*
 * Tests the MovieDB rules. They check that MovieList keeps its items sorted by title whatever
 * index a caller passes, and that it raises Changed on each insert, remove and clear. They also
 * cover the MakeString and GetDescription extensions, the Utilities text cleaners, and the
 * trimming of genre names on Movie.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MovieDB;
using Xunit;

namespace Backend.Tests.MovieDB
{
    public class MovieRulesTests
    {
        private static Movie Titled(string title, string notes = "") => new Movie { Title = title, Notes = notes };

        /// <summary>
        /// Title and Notes are joined so that two movies titled "A" stay distinguishable in
        /// assertions, as "A" and "A2".
        /// </summary>
        private static string[] Titles(MovieList list) => list.Select(m => m.Title + m.Notes).ToArray();

        [Fact]
        public void MovieListStaysSortedByTitleWhateverIndexIsAskedFor()
        {
            var list = new MovieList { Titled("C"), Titled("A") };
            // The list holds A, C at this point; D asked for at index 0 still ends up last, and B
            // asked for at index 3 lands between A and C.
            list.Insert(0, Titled("D"));
            list.Insert(3, Titled("B"));
            list.Add(Titled("A", "2"));

            // The first "A" stays ahead of the later-added "A" with notes "2".
            Assert.Equal(new[] { "A", "A2", "B", "C", "D" }, Titles(list));

            // Setting an item replaces it and moves the new one to its sorted place.
            list[0] = Titled("E");
            // Index 0 held "A", so "A" leaves and "E" sorts to the end.
            Assert.Equal(new[] { "A2", "B", "C", "D", "E" }, Titles(list));
        }

        [Fact]
        public void MovieListReportsInsertRemoveAndClear()
        {
            var list = new MovieList();
            var changes = 0;
            list.Changed += () => changes++;

            list.Add(Titled("A"));
            list.RemoveAt(0);
            list.Clear();

            // The list is already empty when Clear runs, yet Clear still counts as a change,
            // giving 1 + 1 + 1.
            Assert.Equal(3, changes);
        }

        [Fact]
        public void MakeStringJoinsWithCommaAndSpace()
        {
            Assert.Equal("a, b, c", new List<string> { "a", "b", "c" }.MakeString());
            Assert.Equal("a", new[] { "a" }.MakeString());
            // A single item gets no separator, and an empty sequence yields an empty string.
            Assert.Equal("", new string[0].MakeString());
        }

        private enum Sample
        {
            [Description("With text")]
            Described,
            Plain
        }

        [Fact]
        public void GetDescriptionUsesTheAttributeElseTheName()
        {
            Assert.Equal("With text", Sample.Described.GetDescription());
            Assert.Equal("Plain", Sample.Plain.GetDescription());
            Assert.Equal("Director's Cut", Movie.MovieVersion.DirectorsCut.GetDescription());
        }

        [Fact]
        public void FileNamesAndSearchTextAreCleaned()
        {
            // The slash and the null character each become an underscore, and the space is kept.
            Assert.Equal("AC_DC_ Live", Utilities.CleanupFilename("AC/DC\0 Live"));
            // Space becomes '+', and '&', ':' and the apostrophe become %26, %3A and %27.
            Assert.Equal("Tom+%26+Jerry%3A+It%27s", Utilities.InsertHTMLCharCodes("Tom & Jerry: It's"));
        }

        [Fact]
        public void GenresAreTrimmedWhenSet()
        {
            var movie = new Movie { Genre = new List<string> { " Drama", "Comedy " } };

            Assert.Equal(new[] { "Drama", "Comedy" }, movie.Genre);
        }
    }
}
