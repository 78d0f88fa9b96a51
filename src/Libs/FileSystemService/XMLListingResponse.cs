/*
 * Sends an XML listing of one physical folder's subfolders and files. The constructor stores the
 * folder and cuts the logical path at its second slash. Send lists and sorts the entries, then
 * writes every folder before any file, each as a path relative to the folder. It then encodes the
 * document as UTF-8 and sets the MIME type, body bytes and length before calling
 * SendResponseHeaders.
 */
#region

using System.IO;
using System.Text;
using System.Xml;
using System;
using httpserv.Responses;
using httpserv;

#endregion

namespace FileSystemService
{
    public class XmlListingResponse : Response
    {
        private string sPhysicalPath;
        private string sLogicalPath;

        public XmlListingResponse(HttpRequest request, string sFolder, string sLogicalPath) : base(request)
        {
            // The loop finds the second slash: for example, "/fs/docs" gives 3 and keeps "/docs".
            // With fewer than two slashes p ends at -1 and the constructor throws.
            int p = -1;
            for (int i = 0; i < 2; i++)
                p = sLogicalPath.IndexOf('/', p+1);
            if (p == -1)
                throw new Exception();
            this.sLogicalPath = sLogicalPath.Substring(p);
            this.sPhysicalPath = sFolder;
        }

        public override bool Send()
        {
            StringBuilder result = new StringBuilder();
            XmlTextWriter writer = new XmlTextWriter(new StringWriter(result));

            writer.WriteRaw(@"<?xml version=""1.0""?>");
            writer.WriteStartElement("listing");
            // Removing this many characters leaves only the tail of each path, so "\Storage\Music"
            // under "\Storage" becomes "\Music".
            int iPhysicalFolderLength = sPhysicalPath.Length;

            string[] dirs;
            dirs= Directory.GetDirectories(sPhysicalPath);

            string[] files;
            files = Directory.GetFiles(sPhysicalPath);
            Array.Sort(dirs, ListingResponse.compareText);
            Array.Sort(files, ListingResponse.compareText);

            foreach (string directory in dirs)
            {
                string relativeFilename = directory.Remove(0, iPhysicalFolderLength);


                writer.WriteStartElement("folder");
                writer.WriteString(relativeFilename);
                writer.WriteEndElement();
            }
            foreach (string file in files)
            {
                string relativeFilename = file.Remove(0, iPhysicalFolderLength);

                writer.WriteStartElement("file");
                writer.WriteAttributeString("size", new FileInfo(file).Length.ToString());
                writer.WriteString(relativeFilename);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.Close();

            sMime = "text/xml; charset=utf-8";
            // GetBytes throws on invalid characters here. The BOM flag affects only GetPreamble,
            // so no BOM is sent.
            UTF8Encoding utf8 = new UTF8Encoding(true, true);
            response = utf8.GetBytes(result.ToString());
            datalength = response.Length;
            SendResponseHeaders();
            return true;
        }
    }
}
