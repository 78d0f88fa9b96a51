/*
 * Parses one HTTP request from the connection stream. The constructor reads the request line and
 * the headers one line at a time, splits the query into GetParams and AllParams, and reads a
 * url-encoded form body into AllParams. Other bodies, such as multipart uploads, stay unread in
 * networkStream for later code to read. Last, it looks up a session from the SID cookie, or from
 * the SID query pair when there is no cookie.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace httpserv
{
    public class HttpRequest
    {
        /// <summary>
        /// First word of the request line as sent, e.g. "GET" or "POST"; AuthentService compares it
        /// case by case.
        /// </summary>
        public string HttpMethod;
        /// <summary>
        /// Path without the query, percent-decoded: "/fs/My%20Device/?view=ftp" gives "/fs/My
        /// Device/".
        /// </summary>
        public string sRequestedPath;
        /// <summary>
        /// Only the query's pairs go here, while AllParams gets both query and form pairs. The form
        /// is read later, so a form value replaces a query value of the same name in AllParams.
        /// </summary>
        public Dictionary<string, string> GetParams = new Dictionary<string, string>();
        public NameValueCollection AllParams = new NameValueCollection();
        /// <summary>
        /// Names and values are trimmed, and a repeated name keeps its last value.
        /// </summary>
        public Dictionary<string, string> Cookies = new Dictionary<string, string>();
        public string ContentType;
        /// <summary>
        /// Stays 0 when the header is absent, which skips the form body below.
        /// </summary>
        public int ContentLength;
        /// <summary>
        /// After the constructor this points just past the headers, or past a url-encoded body.
        /// </summary>
        public Stream networkStream;
        public string host;
        public string SUserAgent;
        public string UaPixels;
        public string sIfModified;
        /// <summary>
        /// Stays null when neither a cookie nor the query carries SID.
        /// </summary>
        public Session session;

        public HttpRequest(Stream networkStream)
        {
            this.networkStream = networkStream;

            // "GET /fs/ HTTP/1.1" splits into "GET", "/fs/" and the version.
            string[] asRequestLine = readLine().Split(' ');
            HttpMethod = asRequestLine[0];
            string sUrl = asRequestLine[1];
            // The query is cut off before unescaping, so an encoded "%3F" in the path stays part
            // of the path instead of starting a query.
            int iQuery = sUrl.IndexOf('?');
            if (iQuery != -1)
            {
                readParams(sUrl.Substring(iQuery + 1), GetParams);
                sUrl = sUrl.Substring(0, iQuery);
            }
            sRequestedPath = Uri.UnescapeDataString(sUrl);

            string sLine;
            // readLine drops '\r', so the blank "\r\n" line that ends the headers comes back as
            // "".
            while ((sLine = readLine()) != "")
            {
                int iColon = sLine.IndexOf(':');
                if (iColon == -1)
                {
                    continue;
                }
                // Lower-cased so "Content-Type" and "content-type" both match below.
                string sName = sLine.Substring(0, iColon).Trim().ToLower();
                string sValue = sLine.Substring(iColon + 1).Trim();

                if (sName == "host")
                    host = sValue;
                else if (sName == "user-agent")
                    SUserAgent = sValue;
                else if (sName == "ua-pixels")
                    UaPixels = sValue;
                else if (sName == "if-modified-since")
                    sIfModified = sValue;
                else if (sName == "content-type")
                    ContentType = sValue;
                else if (sName == "content-length")
                    ContentLength = int.Parse(sValue);
                else if (sName == "cookie")
                {
                    // "SID=abc; lang=en" gives SID="abc" and lang="en"; the split is at the first
                    // '=', so a value may itself contain '='.
                    foreach (string sCookie in sValue.Split(';'))
                    {
                        int iEqual = sCookie.IndexOf('=');
                        if (iEqual != -1)
                            Cookies[sCookie.Substring(0, iEqual).Trim()] = sCookie.Substring(iEqual + 1).Trim();
                    }
                }
            }

            // StartsWith also accepts a "; charset=..." suffix.
            if (ContentType != null && ContentType.StartsWith("application/x-www-form-urlencoded") && ContentLength > 0)
            {
                // The body grows with what arrives, not with the length that the client declares
                MemoryStream oBody = new MemoryStream();
                byte[] abBuffer = new byte[4096];
                while (oBody.Length < ContentLength)
                {
                    // Asks for no more than the bytes still declared, so nothing past the body is
                    // taken from the stream.
                    int n = networkStream.Read(abBuffer, 0, (int)Math.Min(abBuffer.Length, ContentLength - oBody.Length));
                    if (n <= 0)
                        throw new IOException("Connection closed in the request body");
                    oBody.Write(abBuffer, 0, n);
                }
                // Null target: form pairs go only to AllParams.
                readParams(Encoding.UTF8.GetString(oBody.ToArray()), null);
            }

            // The cookie wins over the query when both carry SID.
            string sid = null;
            if (Cookies.ContainsKey("SID"))
                sid = Cookies["SID"];
            else if (GetParams.ContainsKey("SID"))
                sid = GetParams["SID"];
            if (sid != null)
                session = Session.find(sid);
        }

        // Reads one header line byte by byte, so that no byte of the body is taken from the stream
        private string readLine()
        {
            // Every '\r' byte is dropped wherever it is in the line; only '\n' ends it.
            MemoryStream oLine = new MemoryStream();
            int b;
            while ((b = networkStream.ReadByte()) != '\n')
            {
                if (b == -1)
                    throw new IOException("Connection closed in the request header");
                if (b != '\r')
                    oLine.WriteByte((byte)b);
            }
            return Encoding.UTF8.GetString(oLine.ToArray());
        }

        // Query or url-encoded form: every pair goes to AllParams, and to oParams when given
        private void readParams(string sParams, Dictionary<string, string> oParams)
        {
            // Empty pieces, as in "a=1&&b=2" or after a trailing '&', are skipped.
            foreach (string sPair in sParams.Split('&'))
            {
                if (sPair == "")
                    continue;
                int iEqual = sPair.IndexOf('=');
                // UrlDecode also turns '+' into a space: "foldername=new+folder" gives "new
                // folder". A pair without '=' gets the value "".
                string sName = WebUtility.UrlDecode(iEqual == -1 ? sPair : sPair.Substring(0, iEqual));
                string sValue = iEqual == -1 ? "" : WebUtility.UrlDecode(sPair.Substring(iEqual + 1));
                AllParams[sName] = sValue;
                if (oParams != null)
                    oParams[sName] = sValue;
            }
        }
    }
}
