using System.IO;
using System.Net;
using System.Net.Http;
using Xunit;

namespace WifiRemoteAccess.Tests
{
    public class UploadTests : System.IDisposable
    {
        string sFolder = Directory.CreateTempSubdirectory().FullName + "/";
        string sCookie = TestServer.SignIn();

        public void Dispose()
        {
            Directory.Delete(sFolder, true);
        }

        [Fact]
        public void UploadFormPutsTheFileInTheFolder()
        {
            byte[] abData = new byte[200000];
            new System.Random(1).NextBytes(abData);
            MultipartFormDataContent oForm = new MultipartFormDataContent();
            oForm.Add(new ByteArrayContent(abData), "file", "C:\\Users\\me\\photo.jpg");
            oForm.Add(new StringContent("OK"), "sendButtonUpload");

            HttpResponseMessage oResponse = TestServer.Send(HttpMethod.Post, "/fs/My Device" + sFolder + "?mode=upload", sCookie, oForm);
            Assert.Equal(HttpStatusCode.Found, oResponse.StatusCode);
            Assert.Equal("/fs/My%20Device" + sFolder, oResponse.Headers.Location.OriginalString);
            Assert.Equal(abData, File.ReadAllBytes(sFolder + "photo.jpg"));
            Assert.Equal(new string[] { sFolder + "photo.jpg" }, Directory.GetFiles(sFolder));
        }

        [Fact]
        public void BodyWhoseBoundaryNeverComesIs500()
        {
            ByteArrayContent oBody = new ByteArrayContent(System.Text.Encoding.ASCII.GetBytes("--XX\r\nContent-Disposition: form-data; name=\"file\"; filename=\"t.txt\"\r\n\r\nabc"));
            oBody.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=XX");

            HttpResponseMessage oResponse = TestServer.Send(HttpMethod.Post, "/fs/My Device" + sFolder + "?mode=upload", sCookie, oBody);
            Assert.Equal(HttpStatusCode.InternalServerError, oResponse.StatusCode);
            Assert.False(File.Exists(sFolder + "t.txt"));
        }
    }
}
