/*
 * Base for responses: a subclass sets the public fields and implements Send. SendResponseHeaders
 * turns those fields into a status line and headers, writes them with the response bytes when set,
 * and marks the headers as sent. SendData then writes text, first sending the headers if no call
 * has sent them yet. Every response carries "Connection: close".
 */
using System.IO;
using System.Text;

namespace httpserv.Responses
{
    public abstract class Response
    {
        /// <summary>
        /// Some names share a number, such as Found and Moved_Temporarily at 302, so status text is
        /// chosen from the int value.
        /// </summary>
        public enum ResponseType
        {
            OK = 200,
            Moved_Permanently = 301,
            Found = 302,
            Moved_Temporarily = 302,
            _304 = 304,
            Not_Found = 404,
            _404 = 404,
            Internal_Server_Error = 500,
            _500 = 500
        }

        public HttpRequest request;
        public Stream ns;
        public ResponseType rt = ResponseType.OK;
        public string sMime = "text/html";
        public string encoding = "utf-8";
        /// <summary>
        /// -1 leaves out the Content-Length header.
        /// </summary>
        public long datalength = -1;
        /// <summary>
        /// Written right after the headers when not null.
        /// </summary>
        public byte[] response;
        public string newLocation;
        public bool mustCloseConnection;
        // Header lines ("Name: value\r\n") sent after the usual ones
        public string extraHeaders = "";

        bool headersSent = false;

        public Response(HttpRequest request)
        {
            this.request = request;
            ns = request.networkStream;
        }

        public abstract bool Send();

        public bool SendResponseHeaders()
        {
            string sStatus = "OK";
            switch ((int)rt)
            {
                case 301: sStatus = "Moved Permanently"; break;
                case 302: sStatus = "Found"; break;
                case 304: sStatus = "Not Modified"; break;
                case 404: sStatus = "Not Found"; break;
                case 500: sStatus = "Internal Server Error"; break;
            }

            StringBuilder oHeaders = new StringBuilder("HTTP/1.1 " + (int)rt + " " + sStatus + "\r\n");
            // A 304 gets no Content-Type, and the charset is added only for text/html.
            if (sMime != null && rt != ResponseType._304)
            {
                oHeaders.Append("Content-Type: " + sMime + (sMime.StartsWith("text/html") ? "; charset=" + encoding : "") + "\r\n");
            }
            if (datalength >= 0)
            {
                oHeaders.Append("Content-Length: " + datalength + "\r\n");
            }
            if (newLocation != null)
            {
                // CR and LF are removed so a location value cannot start a second header line.
                oHeaders.Append("Location: " + newLocation.Replace("\r", "").Replace("\n", "") + "\r\n");
            }
            // extraHeaders is joined straight in, so each of its lines must end with its own
            // "\r\n".
            oHeaders.Append(extraHeaders + "Connection: close\r\n\r\n");

            byte[] abHeaders = Encoding.UTF8.GetBytes(oHeaders.ToString());
            ns.Write(abHeaders, 0, abHeaders.Length);
            if (response != null)
            {
                ns.Write(response, 0, response.Length);
            }
            headersSent = true;
            return true;
        }

        public void SendData(string sData)
        {
            if (!headersSent)
            {
                SendResponseHeaders();
            }
            // The same encoding name as the charset sent in Content-Type.
            byte[] abData = Encoding.GetEncoding(encoding).GetBytes(sData);
            ns.Write(abData, 0, abData.Length);
        }
    }
}
