/*
 * Runs the real server inside the test process, once, from the static constructor before first
 * use. Port 0 lets the system pick a free port, and the port that Start returns goes into the base
 * URL. The client follows no redirects and keeps no cookies, so tests see each 302 and pass a
 * session cookie themselves. Send is the single path for requests; Get, Post, GetText and SignIn
 * build on it.
 */
using System.Linq;
using System.Net.Http;
using httpserv;
using Util;

namespace WifiRemoteAccess.Tests
{
    // The real server, started once on 127.0.0.1 with a free port, as Main starts it
    public static class TestServer
    {
        static string sUrl;
        static HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

        static TestServer()
        {
            Settings.loadSettings();
            Settings.port = 0;
            sUrl = "http://127.0.0.1:" + HttpServer.Start();
        }

        public static HttpResponseMessage Send(HttpMethod method, string sPath, string sCookie, HttpContent content = null, System.DateTimeOffset? ifModifiedSince = null)
        {
            HttpRequestMessage oRequest = new HttpRequestMessage(method, sUrl + sPath);
            // Null leaves the If-Modified-Since header out.
            oRequest.Headers.IfModifiedSince = ifModifiedSince;
            if (sCookie != null)
            {
                oRequest.Headers.Add("Cookie", sCookie);
            }
            oRequest.Content = content;
            return client.Send(oRequest);
        }

        public static HttpResponseMessage Get(string sPath, string sCookie)
        {
            return Send(HttpMethod.Get, sPath, sCookie);
        }

        public static string GetText(string sPath, string sCookie)
        {
            return Text(Get(sPath, sCookie));
        }

        public static string Text(HttpResponseMessage oResponse)
        {
            return oResponse.Content.ReadAsStringAsync().Result;
        }

        public static HttpResponseMessage Post(string sPath, string sCookie, string sForm)
        {
            // The content type makes HttpRequest read the body as a url-encoded form.
            return Send(HttpMethod.Post, sPath, sCookie, new StringContent(sForm, null, "application/x-www-form-urlencoded"));
        }

        // Signs in with the set password and gives the session's cookie
        public static string SignIn()
        {
            HttpResponseMessage oResponse = Post("/authent/", null, "password=" + Settings.password);
            // Keeps only "SID=..." so it can be sent back as the Cookie header.
            return oResponse.Headers.GetValues("Set-Cookie").First().Split(';')[0];
        }
    }
}
