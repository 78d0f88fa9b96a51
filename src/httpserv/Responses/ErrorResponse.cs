/*
 * Builds a small HTML page showing the numeric status, an optional link to newLocation and an
 * optional encoded message. It stores the page as the response and calls SendResponseHeaders.
 */
using System.Text;

namespace httpserv.Responses
{
    // A status with no page of its own: redirects, 304, 404 and 500 with their message
    public class ErrorResponse : Response
    {
        public string message;

        public ErrorResponse(HttpRequest request, ResponseType rt) : base(request)
        {
            this.rt = rt;
        }

        public override bool Send()
        {
            response = Encoding.GetEncoding(encoding).GetBytes(HtmlPage.docStart1 + "<title>" + (int)rt + "</title>" + HtmlPage.docStart2
                + "<h1>" + (int)rt + "</h1>"
                + (newLocation != null ? "<a href=\"" + HtmlPage.HtmlEncode(newLocation) + "\">" + HtmlPage.HtmlEncode(newLocation) + "</a>" : "")
                + (message != null ? "<pre>" + HtmlPage.HtmlEncode(message) + "</pre>" : "")
                + HtmlPage.docEnd);
            // The length is the encoded byte count, not the string length, because the encoding
            // may use several bytes for one character.
            datalength = response.Length;
            return SendResponseHeaders();
        }
    }
}
