/*
 * Sends a file from disk. A missing file gives a 404, and a file whose timestamp equals the
 * client's date gives a 304 with headers only. Otherwise the headers go out first, with a MIME
 * type from the extension unless one was set, and then the file's bytes are copied to the stream.
 */
using System.IO;
using httpserv.Utils;

namespace httpserv.Responses
{
    public class FileResponse : Response
    {
        string sFilePath;

        public string sDateModified;
        public string sDownloadfilename;
        public bool wbCachingWorkaround = false;

        public FileResponse(HttpRequest request, string sFilePath) : base(request)
        {
            // With the trailing separator trimmed, a folder path names the folder itself.
            // FileInfo.Exists is false for a folder, so a folder gets a 404.
            this.sFilePath = sFilePath.TrimEnd(Path.DirectorySeparatorChar);
            sMime = null;
        }

        public override bool Send()
        {
            FileInfo oFileInfo = new FileInfo(sFilePath);
            if (!oFileInfo.Exists)
            {
                return new ErrorResponse(request, ResponseType.Not_Found).Send();
            }

            string sLastModified = TimeStamp.Get(oFileInfo.LastWriteTime);
            extraHeaders += "Last-Modified: " + sLastModified + "\r\n";
            // This is an exact match on RFC 1123 text, so sDateModified must be formatted the same
            // way.
            if (sLastModified == sDateModified)
            {
                rt = ResponseType._304;
                return SendResponseHeaders();
            }

            if (sMime == null)
            {
                sMime = FileTypes.GetMimeType(oFileInfo.Extension);
            }
            if (sDownloadfilename != null)
            {
                extraHeaders += "Content-Disposition: attachment; filename=\"" + sDownloadfilename + "\"\r\n";
            }
            if (wbCachingWorkaround)
            {
                extraHeaders += "Cache-Control: no-cache\r\n";
            }

            using (FileStream oFile = File.OpenRead(sFilePath))
            {
                datalength = oFile.Length;
                SendResponseHeaders();
                oFile.CopyTo(ns);
            }
            return true;
        }
    }
}
