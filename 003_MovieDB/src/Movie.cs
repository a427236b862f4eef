/*
 * Movie holds one title's details: some come from the scraped web page (title, year, length,
 * genres, director, cast, synopsis, cover URL) and some are set locally (location, format,
 * version, language, subtitles, notes, stored cover file name). Public read/write properties and a
 * parameterless constructor let XmlSerializer write and read movies inside a MovieList. The
 * constructor gives every property a non-null default, and ToString lists the properties by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace MovieDB
{

    //abstracts the creation and reading of a movie xml. 
    //when a MovieDatabase is loaded, the movies will be stored in a list of instances of this class which is then serialized into the Xml 
    
    public class Movie
    {
        /// <summary>
        /// The Description texts are what Utilities.GetDescription returns for display.
        /// </summary>
        public enum MovieVersion
        {
            [Description("Normal")]
            Normal,
            [Description("Unrated")]
            Unrated,
            [Description("Director's Cut")]
            DirectorsCut,
            [Description("Unrated Diretor's Cut")]
            UnratedDirectorsCut,
            [Description("Extended Version")]
            ExtendendEdition,
            [Description("Special Version")]
            SpecialVersion
        }

        /// <summary>
        /// These members have no Description attribute, so GetDescription returns the member name.
        /// </summary>
        public enum MovieFormat
        {
            Unspecified,
            DVD,
            BlueRay,
            DVDRip,
            BRRip
        }

        public string Title { get; set; }
        public int Year { get; set; }
        public string ImdbUrl { get; set; }
        public string CoverImageUrl { get; set; }
        /// <summary>
        /// Holds only a file name, relative to MovieDatabase.ImageFolder. SaveCoverImage sets it,
        /// and it stays "" when no cover was saved.
        /// </summary>
        public string CoverImage { get; set; }

        public int Length { get; set; } // in minutes
        public MovieVersion Version { get; set; }
        public string Language { get; set; }
        public bool IsSubtitled { get; set; }
        
        private List<string> _Genre;
        /// <summary>
        /// The setter trims each element in place in the list it is given, so [" Drama ", "Crime"]
        /// becomes ["Drama", "Crime"]. A null value throws on Count. Items added later through
        /// Genre.Add are not trimmed.
        /// </summary>
        public List<string> Genre {
            get
            {
                return _Genre;
            }
            set
            {
                _Genre = value;
                for (int i = 0; i < _Genre.Count; i++)
				{
                    _Genre[i] = _Genre[i].Trim();
				}
            }
        }
        public string Notes { get; set; }

        public string Director { get; set; }

        public List<string> TopCast { get; set; }

        public string Location { get; set; }

        public MovieFormat Format { get; set; }
        
        public string Synopsis { get; set; }


        public Movie()
        {
            Title = "";
            Year = 0;
            ImdbUrl = "";
            CoverImageUrl = "";
            CoverImage = "";
            Length = 0;
            Version = MovieVersion.Normal;
            Language = "english";
            IsSubtitled = false;
            Genre = new List<string>();
            Notes = "";
            Director = "";
            TopCast = new List<string>();
            Location = "";
            // Movies are DVDRip unless something later sets another format.
            Format = MovieFormat.DVDRip;
            Synopsis = "";
        }

        /// <summary>
        /// Lists each public property as "Name = value" on a line of its own.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            var mytype = GetType();
            // GetProperties returns the public properties. List<string> values are joined with ",
            // ", and any other value uses its ToString, so a null property throws here.
            var fields = mytype.GetProperties();
            foreach (var field in fields)
            {
                sb.Append(field.Name);
                sb.Append(" = ");
                if (field.PropertyType == typeof(List<string>))
                {
                    var list = field.GetValue(this) as List<string>;

                    for (int i = 0; i < list.Count; i++)
                    {
                        if (i != 0)
                        {
                            sb.Append(", ");
                        }

                        sb.Append( list[i] );
                    }
                }
                else
                {
                    sb.Append(field.GetValue(this).ToString());
                }
                sb.Append("\r\n");
            }

            return sb.ToString();
        }
    }
}
