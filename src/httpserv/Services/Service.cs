using httpserv.Responses;

namespace httpserv.Services
{
    // The server makes a new service object for every request
    public abstract class Service
    {
        public HttpRequest Request;

        public abstract bool Exec();

        public bool sendResponse(Response oResponse)
        {
            return oResponse.Send();
        }
    }
}
