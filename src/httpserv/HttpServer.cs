/*
 * Runs the HTTP server. Main loads the settings before calling Start, because Start reads the
 * address and port from them, and then parks the main thread forever. A background thread accepts
 * connections and hands each one to Serve on a new thread. Serve parses the request and picks a
 * service by the first path segment, or else serves a file from res/public. Any exception a
 * service throws becomes a 500 page.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using httpserv.Responses;
using httpserv.Services;
using httpserv.Utils;
using Util;

namespace httpserv
{
    public class HttpServer
    {
        public static void Main(string[] args)
        {
            Settings.loadSettings();
            Start();
            Thread.Sleep(Timeout.Infinite);
        }

        // Listens on the set address and port and serves each connection on its own thread; gives the port
        public static int Start()
        {
            TcpListener oListener = new TcpListener(IPAddress.Parse(Settings.address), Settings.port);
            oListener.Start();
            // Reading the port back from the bound endpoint gives the real port even when the
            // setting is 0 and the system picks one.
            int iPort = ((IPEndPoint)oListener.LocalEndpoint).Port;
            Console.WriteLine("WIFI Remote Access: http://" + Settings.address + ":" + iPort + "/fs/");

            Thread oThread = new Thread(() =>
            {
                while (true)
                {
                    TcpClient oClient = oListener.AcceptTcpClient();
                    new Thread(() => Serve(oClient)).Start();
                }
            });
            // A background thread does not keep the process alive; Main's infinite sleep does
            // that.
            oThread.IsBackground = true;
            oThread.Start();
            return iPort;
        }

        static void Serve(TcpClient oClient)
        {
            using (oClient)
            {
                try
                {
                    HttpRequest oRequest = new HttpRequest(oClient.GetStream());
                    // For /fs/docs the leading '/' yields an empty first element, so index 1 is
                    // 'fs'. A path with no '/' throws here, and the outer catch handles it.
                    string sService = oRequest.sRequestedPath.Split('/')[1];

                    Service oService = null;
                    if (sService == "fs" || sService == "xml")
                    {
                        oService = new FileSystemService.FileSystemService();
                    }
                    else if (sService == "authent")
                    {
                        oService = new AuthentService();
                    }

                    if (oService == null)
                    {
                        // A path containing '..' gets a 404 instead of being read from disk.
                        if (oRequest.sRequestedPath.Contains(".."))
                        {
                            new ErrorResponse(oRequest, Response.ResponseType.Not_Found).Send();
                        }
                        else
                        {
                            new FileResponse(oRequest, AppPath.getAppPath() + "/res/public" + oRequest.sRequestedPath).Send();
                        }
                        return;
                    }

                    oService.Request = oRequest;
                    try
                    {
                        oService.Exec();
                    }
                    catch (Exception e)
                    {
                        ErrorResponse oResponse = new ErrorResponse(oRequest, Response.ResponseType.Internal_Server_Error);
                        oResponse.message = e.Message;
                        oResponse.Send();
                    }
                }
                catch (Exception)
                {
                    // A request that is not HTTP, or a browser that closed the connection
                }
            }
        }
    }
}
