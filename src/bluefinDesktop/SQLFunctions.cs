/*
 * Escapes text for a single-quoted SQL literal by doubling each quote, so it's becomes it''s; a
 * null input throws.
 */
using System;

namespace bluefinDesktop
{
    static class SQLFunctions
    {
        /*
         * Change that that contains single quotes to work in a SQL statement.
         * Returns string. 
         */
        public static string SQLiseString( string strTarget )
        {
            string strOut = strTarget.Replace("'", "''");
            return strOut;
        }

    }
}
