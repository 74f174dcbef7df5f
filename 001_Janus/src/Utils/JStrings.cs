/*
 * Static text helpers that capitalise the start of each word, format a second count as clock text,
 * and escape the three HTML markup characters.
 */
using System;
using System.Text.RegularExpressions;

namespace Janus.Utils
{
    class JStrings
    {
        static MatchEvaluator CapitaliseMatch = m => {
            return m.Value.ToUpper();
        };

        public static string Capitalise(string value)
        {
            if (value != null)
            {
                // Uppercases a word character at the start or one right after whitespace, e.g.
                // "hello world" becomes "Hello World"; other letters keep their case.
                return Regex.Replace(value, @"(^\w)|(\s\w)", CapitaliseMatch);
            }
            return null;
        }

        public static string FormatSecondsAsHMMSS(long seconds)
        {
            TimeSpan time = TimeSpan.FromSeconds(seconds);

            string str;

            // Under an hour gives M:SS, e.g. 75 gives "1:15"; otherwise hours are not wrapped at a
            // day, e.g. 90061 gives "25:01:01".
            if (seconds < 3600)
            {
                str = string.Format("{0:D}:{1:D2}", time.Minutes, time.Seconds);
            }
            else
            {
                str = string.Format("{0:D}:{1:D2}:{2:D2}", (long)time.TotalHours, time.Minutes, time.Seconds);
            }

            return str;
        }

        public static string EscapeForHTML(string text)
        {
            // The & is replaced first so the entities added for < and > are not escaped again;
            // quotes are left unchanged.
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }
    }
}
