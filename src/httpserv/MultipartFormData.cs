using System;
using System.IO;
using System.Text;

namespace httpserv
{
    // Reads a multipart/form-data body and writes each file part into a folder as it arrives
    public class MultipartFormData
    {
        string sFolder;

        Stream stream;
        byte[] abBuffer = new byte[65536];
        int iStart = 0;
        int iEnd = 0;
        int iRemaining = 0;

        public MultipartFormData(HttpRequest request, string sFolder)
        {
            this.sFolder = sFolder;
        }

        public void ReadMultipartBody(string contentType, int contentLength, Stream stream)
        {
            int iBoundary = contentType.IndexOf("boundary=");
            if (iBoundary == -1)
            {
                throw new Exception("No boundary in " + contentType);
            }
            byte[] abDelimiter = Encoding.ASCII.GetBytes("\r\n--" + contentType.Substring(iBoundary + 9).Trim('"'));

            this.stream = stream;
            iRemaining = contentLength;
            // The first delimiter has no CRLF before it
            abBuffer[0] = (byte)'\r';
            abBuffer[1] = (byte)'\n';
            iEnd = 2;

            copyUntil(abDelimiter, null);
            string sLine;
            while (!(sLine = readLine()).StartsWith("--"))
            {
                string sFileName = null;
                while ((sLine = readLine()) != "")
                {
                    int iFileName = sLine.IndexOf("filename=\"");
                    if (sLine.ToLower().StartsWith("content-disposition:") && iFileName != -1)
                    {
                        iFileName += 10;
                        sFileName = sLine.Substring(iFileName, sLine.IndexOf('"', iFileName) - iFileName);
                        // Some browsers send the path of the file on the computer
                        sFileName = sFileName.Substring(sFileName.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
                    }
                }

                if (sFileName == null || sFileName == "")
                {
                    copyUntil(abDelimiter, null);
                    continue;
                }

                string sFilePath = sFolder + sFileName;
                using (FileStream oFile = File.Create(sFilePath + ".uploadtmp"))
                {
                    copyUntil(abDelimiter, oFile);
                }
                File.Move(sFilePath + ".uploadtmp", sFilePath, true);
            }

            // The end of the body after the last delimiter
            while (fill())
            {
                iStart = iEnd;
            }
        }

        // Moves what is left to the start of the buffer and reads more of the body after it
        bool fill()
        {
            Buffer.BlockCopy(abBuffer, iStart, abBuffer, 0, iEnd - iStart);
            iEnd -= iStart;
            iStart = 0;
            int iCount = Math.Min(abBuffer.Length - iEnd, iRemaining);
            // A read of no byte would wait for the connection's next bytes
            int n = iCount == 0 ? 0 : stream.Read(abBuffer, iEnd, iCount);
            if (n <= 0)
            {
                return false;
            }
            iEnd += n;
            iRemaining -= n;
            return true;
        }

        int indexOf(byte[] abPattern)
        {
            for (int i = iStart; i <= iEnd - abPattern.Length; i++)
            {
                int j = 0;
                while (j < abPattern.Length && abBuffer[i + j] == abPattern[j])
                {
                    j++;
                }
                if (j == abPattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        string readLine()
        {
            int iLineEnd;
            while ((iLineEnd = indexOf(new byte[] { (byte)'\r', (byte)'\n' })) == -1)
            {
                if (!fill())
                {
                    throw new Exception("The multipart body ends in a header");
                }
            }
            string sLine = Encoding.UTF8.GetString(abBuffer, iStart, iLineEnd - iStart);
            iStart = iLineEnd + 2;
            return sLine;
        }

        // Writes the body up to the delimiter into oOutput (when given) and skips the delimiter
        void copyUntil(byte[] abDelimiter, Stream oOutput)
        {
            int iDelimiter;
            while ((iDelimiter = indexOf(abDelimiter)) == -1)
            {
                // Keeps the bytes that may be the start of the delimiter
                int iSafe = Math.Max(iStart, iEnd - abDelimiter.Length + 1);
                if (oOutput != null)
                {
                    oOutput.Write(abBuffer, iStart, iSafe - iStart);
                }
                iStart = iSafe;
                if (!fill())
                {
                    throw new Exception("The multipart body ends before its boundary");
                }
            }
            if (oOutput != null)
            {
                oOutput.Write(abBuffer, iStart, iDelimiter - iStart);
            }
            iStart = iDelimiter + abDelimiter.Length;
        }
    }
}
