/*
 * Shows the sign-in page. A POST whose password equals Settings.password makes an administrator
 * session, sets its SID cookie and answers 302 to returnurl when that is a path on this server, or
 * to /fs/ otherwise. A wrong password shows the page again with a message.
 */
using httpserv.Responses;
using Util;

namespace httpserv.Services
{
    // The sign-in page at /authent/: the set password opens a session for the administrator
    public class AuthentService : Service
    {
        public override bool Exec()
        {
            LoginResponse oLoginResponse = new LoginResponse(Request);

            if (Request.HttpMethod == "POST")
            {
                string sPassword = Request.AllParams["password"];
                // An empty password never signs in, even when the set one is empty.
                if (sPassword != null && sPassword != "" && sPassword == Settings.password)
                {
                    Session oSession = new Session(new User("admin", true));

                    ErrorResponse oResponse = new ErrorResponse(Request, Response.ResponseType.Found);
                    oResponse.newLocation = Request.AllParams["returnurl"];
                    // Only a path of this server: "//host" or "/\\host" would leave it
                    if (oResponse.newLocation == null || !oResponse.newLocation.StartsWith("/") || oResponse.newLocation.StartsWith("//") || oResponse.newLocation.StartsWith("/\\"))
                    {
                        oResponse.newLocation = "/fs/";
                    }
                    // Path=/ makes browsers send the cookie for every path of the server.
                    oResponse.extraHeaders = "Set-Cookie: SID=" + oSession.sid + "; Path=/\r\n";
                    return sendResponse(oResponse);
                }
                oLoginResponse.message = Languages.getText("wrongpassword");
            }

            return sendResponse(oLoginResponse);
        }
    }
}
