/*
 * Tests the file browsing pages end to end through the running TestServer. xUnit makes a new
 * instance for each test, so each test gets a fresh temporary folder and its own session cookie
 * from the field initializers. url() builds the browsing URL of a name in that folder, and Dispose
 * deletes the folder with all that a test left in it. Tests assert on the HTML, the status codes
 * and the files on disk.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Util;
using Xunit;

namespace WifiRemoteAccess.Tests
{
    // Each test on a fresh temporary folder, reached as /fs/My Device/<that folder>/ after signing in
    public class FileTests : System.IDisposable
    {
        /// <summary>
        /// The trailing "/" lets names be appended directly.
        /// </summary>
        string sFolder = Directory.CreateTempSubdirectory().FullName + "/";
        string sCookie = TestServer.SignIn();

        public void Dispose()
        {
            Directory.Delete(sFolder, true);
        }

        string url(string sPath)
        {
            // An absolute folder such as "/tmp/abc/" becomes "/fs/My Device/tmp/abc/"; HttpClient
            // escapes the spaces when it builds the Uri.
            return "/fs/My Device" + sFolder + sPath;
        }

        [Fact]
        public void ClassicListShowsFoldersThenFilesInNaturalOrder()
        {
            // The names differ between natural order (a2 before a10) and ordinal order (a10 before
            // a2).
            Directory.CreateDirectory(sFolder + "a10");
            Directory.CreateDirectory(sFolder + "a2");
            File.WriteAllBytes(sFolder + "b10.txt", new byte[2000]);
            File.WriteAllText(sFolder + "b2.txt", "x");

            string sPage = TestServer.GetText(url(""), sCookie);
            // All four must appear, and their positions must rise: folders before files, with
            // numbers in natural order.
            int[] aiPositions = { sPage.IndexOf(">a2<"), sPage.IndexOf(">a10<"), sPage.IndexOf(">b2.txt<"), sPage.IndexOf(">b10.txt<") };
            Assert.DoesNotContain(-1, aiPositions);
            Assert.Equal(aiPositions.OrderBy(i => i), aiPositions);
            // The 2000-byte file is shown as 2 of the kb unit.
            Assert.Contains(">2 " + Languages.getText("kb") + "<", sPage);
            Assert.Contains(Languages.getText("folderisempty"), TestServer.GetText(url("a2/"), sCookie));
        }

        [Fact]
        public void PictureViewIsChosenByContentAndMusicViewByParameter()
        {
            // The files hold just "x": the picture view follows from the extensions, not from real
            // image data.
            File.WriteAllText(sFolder + "1.jpg", "x");
            File.WriteAllText(sFolder + "2.png", "x");
            File.WriteAllText(sFolder + "song.mp3", "x");
            Directory.CreateDirectory(sFolder + "Mike's Pictures 2009");

            string sPage = TestServer.GetText(url(""), sCookie);
            Assert.Contains("src=\"1.jpg?w=128\"", sPage);
            // The apostrophe and the spaces are percent-encoded in the link.
            Assert.Contains("href=\"Mike%27s%20Pictures%202009/\"", sPage);
            // The thumbnail request at ?w=128 answers 500 here.
            Assert.Equal(HttpStatusCode.InternalServerError, TestServer.Get(url("1.jpg?w=128"), sCookie).StatusCode);
            Assert.DoesNotContain("javascript:play(", sPage);

            sPage = TestServer.GetText(url("?view=music"), sCookie);
            // Music links carry SID in the query, which HttpRequest accepts when there is no
            // cookie.
            Assert.Contains("song.mp3?SID=", sPage);
            Assert.Contains("<audio", sPage);
            Assert.DoesNotContain("?w=128", sPage);
        }

        [Fact]
        public void XmlListingNamesFoldersAndFilesWithTheirSize()
        {
            Directory.CreateDirectory(sFolder + "sub");
            File.WriteAllText(sFolder + "f.txt", "hello");

            string sXml = TestServer.GetText("/xml/My Device" + sFolder, sCookie);
            // The exact string checks folders before files and the size in bytes: "hello" is 5.
            Assert.Contains("<listing><folder>sub</folder><file size=\"5\">f.txt</file></listing>", sXml);
        }

        [Fact]
        public void FileOpensDownloadsAndAnswers304WhenNotModified()
        {
            File.WriteAllText(sFolder + "f.txt", "hello");

            HttpResponseMessage oResponse = TestServer.Get(url("f.txt"), sCookie);
            Assert.Equal("text/plain", oResponse.Content.Headers.ContentType.MediaType);
            Assert.Equal("hello", TestServer.Text(oResponse));

            HttpResponseMessage oDownload = TestServer.Get(url("f.txt?mode=download"), sCookie);
            Assert.Equal("attachment", oDownload.Content.Headers.ContentDisposition.DispositionType);
            Assert.Equal("application/octet-stream", oDownload.Content.Headers.ContentType.MediaType);

            // Sends the first answer's Last-Modified back as If-Modified-Since, which must give
            // 304 with an empty body.
            HttpResponseMessage oNotModified = TestServer.Send(HttpMethod.Get, url("f.txt"), sCookie, null, oResponse.Content.Headers.LastModified);
            Assert.Equal(HttpStatusCode.NotModified, oNotModified.StatusCode);
            Assert.Equal("", TestServer.Text(oNotModified));
        }

        [Fact]
        public void CreateFolder()
        {
            TestServer.Post(url("?action=createfolder"), sCookie, "foldername=new+folder");
            Assert.True(Directory.Exists(sFolder + "new folder"));
        }

        [Fact]
        public void DeleteAsksFirstThenDeletes()
        {
            File.WriteAllText(sFolder + "f.txt", "hello");

            // Without confirm=true the page only asks, with a link that adds it.
            Assert.Contains("item=f.txt&confirm=true", TestServer.GetText(url("?mode=delete&action=delete&item=f.txt"), sCookie));
            // "Tom+%26+Jerry.txt" decodes to "Tom & Jerry.txt", which the page shows HTML-escaped;
            // no such file has to exist.
            Assert.Contains("<pre>" + sFolder + "Tom &amp; Jerry.txt</pre>", TestServer.GetText(url("?mode=delete&action=delete&item=Tom+%26+Jerry.txt"), sCookie));
            Assert.True(File.Exists(sFolder + "f.txt"));

            // With confirm=true the file is deleted and the answer is 302.
            HttpResponseMessage oResponse = TestServer.Get(url("?mode=delete&action=delete&item=f.txt&confirm=true"), sCookie);
            Assert.Equal(HttpStatusCode.Found, oResponse.StatusCode);
            Assert.False(File.Exists(sFolder + "f.txt"));
        }

        [Fact]
        public void RenameShowsItsFormThenRenames()
        {
            File.WriteAllText(sFolder + "f.txt", "hello");

            Assert.Contains("name=\"itemname\"", TestServer.GetText(url("?mode=rename&action=rename&item=f.txt"), sCookie));

            // "g%C3%A9" is the UTF-8 percent-encoding of "gé".
            HttpResponseMessage oResponse = TestServer.Post(url("?action=rename&item=f.txt&confirm=true"), sCookie, "itemname=g%C3%A9.txt");
            Assert.Equal(HttpStatusCode.Found, oResponse.StatusCode);
            Assert.Equal("hello", File.ReadAllText(sFolder + "gé.txt"));
            Assert.False(File.Exists(sFolder + "f.txt"));

            Assert.Contains("<pre>" + sFolder + "Tom &amp; Jerry.txt</pre>", TestServer.GetText(url("?mode=rename&action=rename&item=Tom+%26+Jerry.txt"), sCookie));

            Directory.CreateDirectory(sFolder + "sub");
            // Folders are renamed the same way as files.
            Assert.Equal(HttpStatusCode.Found, TestServer.Post(url("?action=rename&item=sub&confirm=true"), sCookie, "itemname=sub2").StatusCode);
            Assert.True(Directory.Exists(sFolder + "sub2"));
        }

        [Fact]
        public void ErrorPaths()
        {
            Directory.CreateDirectory(sFolder + "sub");
            File.WriteAllText(sFolder + "f.txt", "hello");

            // A folder path without its final slash is sent with 301 to the slash form.
            HttpResponseMessage oResponse = TestServer.Get(url("sub"), sCookie);
            Assert.Equal(HttpStatusCode.MovedPermanently, oResponse.StatusCode);
            Assert.EndsWith("/sub/", oResponse.Headers.Location.OriginalString);

            Assert.Equal(HttpStatusCode.NotFound, TestServer.Get(url("missing/"), sCookie).StatusCode);

            // A name with ".." answers 500, with the name in the page.
            oResponse = TestServer.Get(url("x..y/"), sCookie);
            Assert.Equal(HttpStatusCode.InternalServerError, oResponse.StatusCode);
            Assert.Contains("x..y", TestServer.Text(oResponse));

            // A file used as a folder answers 500, with the exception text in the page.
            oResponse = TestServer.Post(url("f.txt/?action=createfolder"), sCookie, "foldername=x");
            Assert.Equal(HttpStatusCode.InternalServerError, oResponse.StatusCode);
            Assert.Contains("Exception: Could not find a part of the path", TestServer.Text(oResponse));
        }

        [Fact]
        public void UploadFormPutsTheFileInTheFolder()
        {
            // 200000 bytes are more than the 65536-byte buffer of MultipartFormData, so the copy
            // crosses several refills; seed 1 gives the same data on each run.
            byte[] abData = new byte[200000];
            new System.Random(1).NextBytes(abData);
            MultipartFormDataContent oForm = new MultipartFormDataContent();
            // The Windows path is cut after its last '\', so the file lands as photo.jpg.
            oForm.Add(new ByteArrayContent(abData), "file", "C:\\Users\\me\\photo.jpg");
            // A part without a filename is skipped.
            oForm.Add(new StringContent("OK"), "sendButtonUpload");

            HttpResponseMessage oResponse = TestServer.Send(HttpMethod.Post, url("?mode=upload"), sCookie, oForm);
            Assert.Equal(HttpStatusCode.Found, oResponse.StatusCode);
            Assert.Equal("/fs/My%20Device" + sFolder, oResponse.Headers.Location.OriginalString);
            Assert.Equal(abData, File.ReadAllBytes(sFolder + "photo.jpg"));
            // Only photo.jpg is left: the ".uploadtmp" file was moved into place.
            Assert.Equal(new string[] { sFolder + "photo.jpg" }, Directory.GetFiles(sFolder));
        }

        [Fact]
        public void BodyWhoseBoundaryNeverComesIs500()
        {
            // The body ends after "abc" with no closing delimiter, so copyUntil throws before
            // File.Move and t.txt is never created.
            ByteArrayContent oBody = new ByteArrayContent(System.Text.Encoding.ASCII.GetBytes("--XX\r\nContent-Disposition: form-data; name=\"file\"; filename=\"t.txt\"\r\n\r\nabc"));
            // TryAddWithoutValidation sets the boundary header exactly as written.
            oBody.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=XX");

            HttpResponseMessage oResponse = TestServer.Send(HttpMethod.Post, url("?mode=upload"), sCookie, oBody);
            Assert.Equal(HttpStatusCode.InternalServerError, oResponse.StatusCode);
            Assert.False(File.Exists(sFolder + "t.txt"));
        }
    }
}
