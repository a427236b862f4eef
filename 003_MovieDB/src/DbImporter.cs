/*
 * Reads every row of the Movies table in a local .mdb file over OLE DB into DBEntry records and
 * imports each one. For each row it looks the title up through IMDBDatabase, takes the first
 * search hit's full details, sets format, version, language and subtitle flags from the row's tag
 * and location text, and adds the movie to the shared MovieDatabase. Run goes through LoadAll,
 * which stops at once if the table can't be read. Otherwise it imports row by row, collects the ID
 * and title of each failed row, and writes them to failures.txt. test does the same for a fixed
 * set of IDs and shows the failures in a message box instead.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;

namespace MovieDB
{
    class DBImporter
    {
        /// <summary>
        /// Path of the .mdb file, inserted into the connection string as the Data Source.
        /// </summary>
        private string dbfile = @"C:\stuff\Movies.mdb";

        /// <summary>
        /// One table row; the string fields start as "" so the IndexOf checks in ImportMovie still
        /// work when a column is DB null, and ID stays -1 until it is read.
        /// </summary>
        private class DBEntry
        {
            public int ID = -1;
            public string Title = "";
            public string GenreTags = "";
            public string Location = "";
            public string MiscTags = "";
            public override string ToString()
            {
                return ID + "; " + Title + "; " + GenreTags + "; " + Location + "; " + MiscTags;
            }
        }

        /// <summary>
        /// Reads columns by position: 0 is an integer ID that must not be null, then Title,
        /// GenreTags, Location and MiscTags. Because of "order by ID" the list is in ascending ID
        /// order.
        /// </summary>
        private List<DBEntry> LoadDBEntries()
        {
            var list = new List<DBEntry>();

            OleDbConnection conn = null;
            OleDbCommand command = null;
            OleDbDataReader reader = null;

            try
            {
                conn = new OleDbConnection(@"Provider=Microsoft.Jet.OLEDB.4.0; Data Source=" + dbfile);
                conn.Open();
                command = new OleDbCommand( "select * from Movies order by ID", conn);
                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    var entry = new DBEntry();
                    entry.ID = reader.GetInt32(0);
                    if (!reader.IsDBNull(1))
                    {
                        entry.Title = reader.GetString(1);
                    }
                    if (!reader.IsDBNull(2))
                    {
                        entry.GenreTags = reader.GetString(2);
                    }
                    if (!reader.IsDBNull(3))
                    {
                        entry.Location = reader.GetString(3);
                    }
                    if (!reader.IsDBNull(4))
                    {
                        entry.MiscTags = reader.GetString(4);
                    }

                    list.Add(entry);

                }
            }
            catch (System.Exception e)
            {
                // The error is shown here and rethrown, so the callers' catch stops the import
                // instead of going on with the rows read before the failure.
                MessageBox.Show(e.Message, "Error");
                throw;
            }
            finally
            {
                // Only the objects that were created before a failure are non-null, so each is
                // released only if it exists.
                if (command != null)
                    command.Dispose();
                if (reader != null)
                    reader.Close();
                if (conn != null)
                    conn.Close();
            }

            return list;
        }

        /// <summary>
        /// Any exception from here, including First() on an empty result list, is caught by the
        /// caller as a failed row. The checks run in order and later matches overwrite earlier
        /// ones. For example, MiscTags "Director's extended" first sets DirectorsCut, then
        /// "extended" sets ExtendendEdition. With "german chinese" the language ends as Chinese.
        /// </summary>
        private void ImportMovie(DBEntry entry)
        {
            var db = new IMDBDatabase();
            var titlequery = db.SearchMovie(entry.Title);
            var searchEntry = titlequery.Entries.First();
            Movie movie = db.GetMovieInfo(searchEntry);
            movie.Location = entry.Location;
            // Rows whose tags and location match none of the checks below are stored as DVDRip.
            movie.Format = Movie.MovieFormat.DVDRip;
            
            if (entry.MiscTags.IndexOf("BRRip", StringComparison.OrdinalIgnoreCase) > -1)
                movie.Format = Movie.MovieFormat.BRRip;

            if (entry.MiscTags.IndexOf("Director", StringComparison.OrdinalIgnoreCase) > -1)
                movie.Version = Movie.MovieVersion.DirectorsCut;

            if (entry.MiscTags.IndexOf("extended", StringComparison.OrdinalIgnoreCase) > -1)
                movie.Version = Movie.MovieVersion.ExtendendEdition;

            if (entry.MiscTags.IndexOf("subtitled", StringComparison.OrdinalIgnoreCase) > -1)
                movie.IsSubtitled = true;

            if (entry.MiscTags.IndexOf("german", StringComparison.OrdinalIgnoreCase) > -1)
                movie.Language = "German";

            if (entry.MiscTags.IndexOf("japanese", StringComparison.OrdinalIgnoreCase) > -1)
                movie.Language = "Japanese";

            if (entry.MiscTags.IndexOf("chinese", StringComparison.OrdinalIgnoreCase) > -1)
                movie.Language = "Chinese";

            // Comes after the director and extended checks, so "unrated" wins. "Unrated Director"
            // ends as UnratedDirectorsCut.
            if (entry.MiscTags.IndexOf("unrated", StringComparison.OrdinalIgnoreCase) > -1)
            {
                movie.Version = Movie.MovieVersion.Unrated;
                if (entry.MiscTags.IndexOf("director", StringComparison.OrdinalIgnoreCase) > -1)
                    movie.Version = Movie.MovieVersion.UnratedDirectorsCut;
                
            }

            // Checked last, so a location containing "DVD" overrides a BRRip tag.
            if (entry.Location.IndexOf("DVD", StringComparison.OrdinalIgnoreCase) > -1)
                movie.Format = Movie.MovieFormat.DVD;

            // AddMovie also downloads the cover and writes the whole database file, once for each
            // imported row.
            MovieDatabase.GetInstance().AddMovie(movie);
        }

        /// <summary>
        /// A failed read ends the import before any movie is added. After that, each row is tried
        /// on its own, so one failure doesn't stop the rest.
        /// </summary>
        private void LoadAll()
        {
            List<DBEntry> list;
            try
            {
                list = LoadDBEntries();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return;
            }

            string failures = "";
            foreach (var entry in list)
            {
                try
                {
                    ImportMovie(entry);
                }
                catch (Exception)
                {
                    // One "ID: Title" line per failed row, with CRLF endings.
                    failures += entry.ID.ToString() + ": " + entry.Title + "\r\n";
                }
            }

            MessageBox.Show("finished");
            // The path is relative, so the file goes to the current working directory. It is
            // overwritten on each run and is empty when no row failed, and is then handed to
            // Process.Start to open.
            File.WriteAllText("failures.txt", failures);
            Process.Start("failures.txt");
        }

        private void test()
        {
            List<DBEntry> list;
            try
            {
                list = LoadDBEntries();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return;
            }

            string failures = "";
            // Only rows whose ID is in this list are imported.
            var ids = new List<int>() { 633, 641, 648, 650, 654, 658 };
            foreach (var entry in list.Where(m=>ids.Contains(m.ID)))
            {
                try
                {
                    ImportMovie(entry);
                }
                catch (Exception)
                {
                    failures += entry.ID.ToString() + ": " + entry.Title + "\r\n";
                }
            }

            MessageBox.Show("finished. failures: " + failures);
        }

        /// <summary>
        /// Public entry point; it runs the full import through LoadAll.
        /// </summary>
        public void Run()
        {
            LoadAll();
        }

    }
}
