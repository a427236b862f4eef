/*
 * Static helper extensions for joining sequences, enum display names, safe file names and
 * query-string text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace MovieDB
{
    public static class Utilities
    {
        /// <summary>
        /// Joins items with ", " and then removes the trailing separator, so [1, 2] gives "1, 2"
        /// and an empty sequence gives "".
        /// </summary>
        public static string MakeString<T>(this IEnumerable<T> enumerable)
        {
            StringBuilder builder = new StringBuilder();
            foreach (var item in enumerable)
            {
                builder.Append(item.ToString());
                builder.Append(", ");
            }
            if (builder.Length >= 2)
                builder.Remove(builder.Length - 2, 2);
            return builder.ToString();
        }

        /// <summary>
        /// returns the description of the enum
        /// </summary>
        /// <param name="myenum"></param>
        /// <returns></returns>
        public static string GetDescription(this Enum myenum)
        {
            // Returns the Description attribute of the enum member if it has one, and otherwise
            // the member name.
            var fi = myenum.GetType().GetMember(myenum.ToString());

            if (fi != null && fi.Length > 0)
            {
                var attributes = fi[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

                if (attributes != null && attributes.Length > 0)
                    return (attributes[0] as DescriptionAttribute).Description;
            }

            return myenum.ToString();
        }
 
        /// <summary>
        /// Replaces each character that is invalid in a file name with '_', so "Face/Off (1997)"
        /// becomes "Face_Off (1997)".
        /// </summary>
        public static string CleanupFilename( string str )
        {
            StringBuilder builder = new StringBuilder(str);
            foreach( char c in Path.GetInvalidFileNameChars() )
            {
                builder.Replace( c, '_' );
            }
            return builder.ToString();
        }

        /// <summary>
        /// Encodes only apostrophe, colon and ampersand and turns spaces into '+'. "Alien:
        /// Resurrection" becomes "Alien%3A+Resurrection", and every other character passes through
        /// unchanged.
        /// </summary>
        public static string InsertHTMLCharCodes( string str )
        {
            str = str.Replace( @"'", "%27" );
            str = str.Replace( @":", "%3A" );
            str = str.Replace( @"&", "%26" );
            str = str.Replace( @" ", "+" );
            return str;
        }

      
    }
}
