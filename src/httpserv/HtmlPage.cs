/*
 * Gathers HTML helpers for building pages: the fixed head and tail strings that responses put
 * around their content, HTML and URI encoding, and loading a fragment from the program's
 * res/static folder.
 */
using System;
using System.IO;
using System.Net;
using httpserv.Utils;

namespace httpserv
{
    public class HtmlPage
    {
        public class MenuItem
        {
            public string text;
            public string url;
            public string image;
            public string id;

            public MenuItem(string text, string url, string image, string id)
            {
                this.text = text;
                this.url = url;
                this.image = image;
                this.id = id;
            }
        }

        public const string docStart1 = "<!DOCTYPE html>\n<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">";
        public const string docStart2 = "</head><body>";
        public const string docEnd = "</body></html>";

        public static string HtmlEncode(string sText)
        {
            return WebUtility.HtmlEncode(sText);
        }

        // Percent-encodes in UTF-8 all but letters, digits, -_.~ and /
        public static string UriEncode(string sText)
        {
            // EscapeDataString also escapes '/', so turning %2F back keeps the path separators.
            // For example, 'a b/c' becomes 'a%20b/c'.
            return UriDataEncode(sText).Replace("%2F", "/");
        }

        public static string UriDataEncode(string sText)
        {
            // A null input gives an empty string rather than an exception.
            return sText == null ? "" : Uri.EscapeDataString(sText);
        }

        // The fragment res/static/NAME.html
        public static string loadContentStatic(string sName)
        {
            return File.ReadAllText(AppPath.getAppPath() + "/res/static/" + sName + ".html");
        }
    }
}
