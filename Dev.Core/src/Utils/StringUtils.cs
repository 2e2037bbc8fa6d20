/*
 * Splits text on any of the delimiter's characters and drops empty pieces: Split("a,;b", ",;")
 * gives "a" and "b".
 */
using System;

namespace Dev.Core.Utils
{
    /// <summary>
    /// Class which contains common methods to handle with string  
    /// </summary>
    public static class StringUtils
    {
        public static string[] Split(string s, string delimeter)
        { 
            return s.Split(delimeter.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
