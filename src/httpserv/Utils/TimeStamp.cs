using System;

namespace httpserv.Utils
{
    public class TimeStamp
    {
        // RFC 1123, as in Last-Modified and If-Modified-Since
        public static string Get(DateTime date)
        {
            return date.ToUniversalTime().ToString("r");
        }
    }
}
