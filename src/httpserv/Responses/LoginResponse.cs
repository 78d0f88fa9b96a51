/*
 * Writes the sign-in page piece by piece through SendData: a header, an optional red message, and
 * a form that posts the password to /authent/, carrying returnurl in a hidden field.
 */
using Util;

namespace httpserv.Responses
{
    // The password form of the sign-in page; it keeps returnurl
    public class LoginResponse : Response
    {
        public string message;

        public LoginResponse(HttpRequest request) : base(request)
        {
        }

        public override bool Send()
        {
            // The title is written between docStart1 and docStart2, which places it in the page
            // head.
            SendData(HtmlPage.docStart1);
            SendData("<title>WIFI Remote Access - " + HtmlPage.HtmlEncode(Languages.getText("signin")) + "</title>");
            SendData(HtmlPage.docStart2);
            SendData("<div class=\"header\"><h1><img src=\"/img/homeicon.png\" style=\"width:64px;height:64px;\">" + Languages.getText("appname") + "</h1></div>");
            if (message != null)
            {
                SendData("<p style=\"color:red;\">" + HtmlPage.HtmlEncode(message) + "</p>");
            }
            // Each inserted value is HTML-encoded, so quotes or angle brackets in returnurl stay
            // inside the value attribute.
            SendData("<form method=\"post\" action=\"/authent/\">"
                + "<input type=\"hidden\" name=\"returnurl\" value=\"" + HtmlPage.HtmlEncode(request.AllParams["returnurl"]) + "\"/>"
                + HtmlPage.HtmlEncode(Languages.getText("password")) + " : <input class=\"textinput\" type=\"password\" name=\"password\" autofocus/>"
                + "<input class=\"submitbtn\" type=\"submit\" value=\"" + HtmlPage.HtmlEncode(Languages.getText("signin")) + "\"/>"
                + "</form>");
            SendData(HtmlPage.docEnd);
            return true;
        }
    }
}
