/*
 * Tests sign-in, redirects and the home menu pages end to end through TestServer. Because the
 * server runs in this process, a test can set Settings directly and read them back to check what a
 * request changed. Most tests get a session from TestServer.SignIn, while the sign-in test checks
 * the cookie and the redirect itself.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using httpserv.Utils;
using Util;
using Xunit;

namespace WifiRemoteAccess.Tests
{
    public class ServerTests
    {
        [Fact]
        public void NoSessionIsSentToTheSignIn()
        {
            // Without a session the requested path comes back percent-encoded as returnurl.
            HttpResponseMessage oResponse = TestServer.Get("/fs/", null);
            Assert.Equal(HttpStatusCode.Found, oResponse.StatusCode);
            Assert.Equal("/authent/?returnurl=%2Ffs%2F", oResponse.Headers.Location.OriginalString);
        }

        [Fact]
        public void TheSetPasswordSignsInAndAWrongOneDoesNot()
        {
            // A wrong password answers 200 with no cookie and keeps returnurl, decoded, in the
            // form.
            HttpResponseMessage oWrong = TestServer.Post("/authent/", null, "password=not" + Settings.password + "&returnurl=%2Ffs%2F");
            Assert.Equal(HttpStatusCode.OK, oWrong.StatusCode);
            Assert.False(oWrong.Headers.Contains("Set-Cookie"));
            string sPage = TestServer.Text(oWrong);
            Assert.Contains(Languages.getText("wrongpassword"), sPage);
            Assert.Contains("name=\"returnurl\" value=\"/fs/\"", sPage);

            HttpResponseMessage oRight = TestServer.Post("/authent/", null, "password=" + Settings.password + "&returnurl=%2Ffs%2FMy%20Device%2F");
            // Location is the decoded returnurl.
            Assert.Equal("/fs/My Device/", oRight.Headers.Location.OriginalString);
            // Only the "SID=..." part before ';' is kept to send back as the Cookie header.
            string sCookie = oRight.Headers.GetValues("Set-Cookie").First().Split(';')[0];
            Assert.Contains(Languages.getText("commonfolders"), TestServer.GetText("/fs/", sCookie));

            // An absolute URL to another host is replaced by /fs/.
            Assert.Equal("/fs/", TestServer.Post("/authent/", null, "password=" + Settings.password + "&returnurl=http%3A%2F%2Felsewhere.example%2F").Headers.Location.OriginalString);
            // "%0D%0A" decodes to CR LF; Response strips them from Location, so no X-Second header
            // appears.
            HttpResponseMessage oTwoLines = TestServer.Post("/authent/", null, "password=" + Settings.password + "&returnurl=%2Ffs%2F%0D%0AX-Second%3A%20line");
            Assert.False(oTwoLines.Headers.Contains("X-Second"));
        }

        [Fact]
        public void HomeMenuShowsFoldersDiskUseAndBattery()
        {
            string sPage = TestServer.GetText("/fs/", TestServer.SignIn());
            Assert.Contains(Languages.getText("commonfolders"), sPage);
            Assert.Contains(Languages.getText("mbremaining"), sPage);
            Assert.Contains(Languages.getText("batterylevel"), sPage);
            Assert.DoesNotContain("Error :", sPage);
        }

        [Fact]
        public void PreventSleepIsSavedAndItsNoticeGoes()
        {
            string sCookie = TestServer.SignIn();
            // Set directly so the home menu offers the preventsleep link.
            Settings.preventSleep = false;
            Assert.Contains("/fs/?preventsleep=on", TestServer.GetText("/fs/", sCookie));

            // The request saves the setting, so the link is already gone from that same page.
            Assert.DoesNotContain("/fs/?preventsleep=on", TestServer.GetText("/fs/?preventsleep=on", sCookie));
            // The saved file lives under res/ in the program's folder.
            Assert.Contains("preventSleep=True", File.ReadAllText(AppPath.getAppPath() + "/res/settings.txt"));
            Assert.DoesNotContain("/fs/?preventsleep=on", TestServer.GetText("/fs/", sCookie));
        }

        [Fact]
        public void FileTypeIconIsAnImage()
        {
            HttpResponseMessage oResponse = TestServer.Get("/fs/?geticon=txt", TestServer.SignIn());
            Assert.Equal(HttpStatusCode.OK, oResponse.StatusCode);
            Assert.Equal("image/png", oResponse.Content.Headers.ContentType.MediaType);
        }

        [Fact]
        public void FtpViewIsSentToTheEvaluationPage()
        {
            HttpResponseMessage oResponse = TestServer.Get("/fs/My%20Device/?view=ftp", TestServer.SignIn());
            Assert.Equal(HttpStatusCode.Found, oResponse.StatusCode);
            Assert.Equal("/fs/?eval=1&returnurl=%2Ffs%2FMy%20Device%2F", oResponse.Headers.Location.OriginalString);
        }

        [Fact]
        public void EvaluationPageLinksToTheVendorAndRefusesACode()
        {
            string sCookie = TestServer.SignIn();
            // The evaluation page's link carries the id and the key from Settings.
            Assert.Contains("&id=" + Settings.id + "&key=" + Settings.getKey() + "&", TestServer.GetText("/fs/?eval=1", sCookie));

            // A made-up code answers 200 but leaves the evaluation unactivated.
            HttpResponseMessage oResponse = TestServer.Get("/fs/?eval=1&activationcode=12345&returnurl=%2Ffs%2F", sCookie);
            Assert.Equal(HttpStatusCode.OK, oResponse.StatusCode);
            Assert.False(Settings.isEvalActivated());
        }
    }
}
