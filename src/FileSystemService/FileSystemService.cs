/*
 * Runs an admin-only HTTP file browser that maps the URL after its first two segments onto a local
 * path. Exec first checks the session, then handles the activation ("eval") page. After that it
 * builds the logical path and then, in order, handles a multipart upload, serves a type icon,
 * applies a folder action, sends a file or thumbnail, or lists a directory as HTML or XML. Most
 * branches end by passing one response object to sendResponse, and redirects are built as
 * ErrorResponse objects with a Moved status.
 */
using System;
using System.IO;
using httpserv;
using httpserv.Services;
using httpserv.Responses;
using httpserv.Utils;
using Util;

namespace FileSystemService
{
  public class FileSystemService : httpserv.Services.Service
  {
    /// <summary>
    /// Set when the second URL segment is "xml"; it picks XmlListingResponse over ListingResponse
    /// for directory listings.
    /// </summary>
    bool responseXml = false;
    /// <summary>
    /// Set only for a POST whose query string has mode=upload and only when the XML route is not in
    /// use.
    /// </summary>
    bool isUploadingFile = false;

    public FileSystemService() : base()
    {
    }

    ////////////////////////////////////////////////////////////////////

    string sLogicalPath = "";

    public override bool Exec()
    {
      bool isAdmin = false;

      // Only a session whose user is an admin passes; a request without a session is treated as
      // non-admin.
      if(Request.session != null && Request.session.user.IsAdmin)
        isAdmin = true;

      if(!isAdmin)
      {
        ErrorResponse oResponse = new ErrorResponse(Request, httpserv.Responses.Response.ResponseType.Moved_Temporarily);
        oResponse.newLocation = "/authent/?returnurl=" + HtmlPage.UriDataEncode(Request.sRequestedPath);

        // The request body is not read on this path, so the connection is flagged to close rather
        // than kept open with unread data on it.
        if(Request.ContentLength != 0)
          oResponse.mustCloseConnection = true;

        return sendResponse(oResponse);
      }

      if(Request.AllParams["eval"] == "1")
      {
        EvalResponse oResponse = new EvalResponse(Request);

        if(Request.AllParams["activationcode"] != null)
        {
          int iActivationCode = 0;
          try
          {
            // A code that is missing its digits or is non-numeric leaves iActivationCode at 0, and
            // that 0 is still passed to Settings.activate.
            iActivationCode = int.Parse(Request.AllParams["activationcode"]);
          }
          catch(Exception)
          {
          }

          // On success the redirect goes to /fs/ unless returnurl is given. A returnurl of
          // /remotecontrol/ is swapped for the xbap when ListingResponse.shouldLoadXbap allows it.
          if(Settings.activate(iActivationCode))
          {
            ErrorResponse oErrResponse = new ErrorResponse(Request, httpserv.Responses.Response.ResponseType.Moved_Temporarily);
            oErrResponse.newLocation = "/fs/";

            string returnurl = Request.AllParams["returnurl"];
            if( returnurl == "/remotecontrol/" && ListingResponse.shouldLoadXbap(Request) )
              returnurl = "/RemoteControl.xbap";
            if( returnurl != null )
              oErrResponse.newLocation = returnurl;

            if(Request.ContentLength != 0)
              oErrResponse.mustCloseConnection = true;

            return sendResponse(oErrResponse);
          }
          else
          {
            // A rejected code re-renders the eval page with its error flag set instead of
            // redirecting.
            oResponse.error = true;
          }
        }

        return sendResponse(oResponse);
      }

      // When not activated, view=ftp requests go to the eval page, and the current path is carried
      // along as returnurl.
      if(!Settings.isEvalActivated() && Request.AllParams["view"] == "ftp")
      {
        ErrorResponse oResponse = new ErrorResponse(Request, httpserv.Responses.Response.ResponseType.Moved_Temporarily);
        oResponse.newLocation = "/fs/?eval=1&returnurl=" + HtmlPage.UriDataEncode(Request.sRequestedPath);

        if(Request.ContentLength != 0)
          oResponse.mustCloseConnection = true;

        return sendResponse(oResponse);
      }
      
      // sLogicalPath
      string requestedPath = Request.sRequestedPath;
      // Empty segments are skipped and each kept segment gets a trailing slash. For example,
      // "/fs/docs/a.txt" splits into "", "fs", "docs", "a.txt" and yields "docs/a.txt/". A bare
      // "/fs/" yields "".
      string[] splittedRequestedPath = requestedPath.Split('/');
      int offsetRequestedPath = 2;
      sLogicalPath = "";
      for(int i=offsetRequestedPath; i < splittedRequestedPath.Length; ++i)
      {
        if(splittedRequestedPath[i] != "")
        {
          sLogicalPath += splittedRequestedPath[i] + "/";
        }
      }
      // Drops a leading "My Device", so "My Device/x/" becomes "/x/".
      if (sLogicalPath.StartsWith("My Device")) sLogicalPath = sLogicalPath.Substring("My Device".Length);

      if(splittedRequestedPath[1] == "xml")
      {
        responseXml = true;
      }
      else
        if(Request.HttpMethod == "POST" &&
           Request.GetParams.ContainsKey("mode") &&
           Request.GetParams["mode"] == "upload")
        {
          isUploadingFile = true;
        }

      if(isUploadingFile)
      {
        // The destination is still in URL form here, because separators are converted only after
        // this block.
        MultipartFormData oMultipartFormData = new MultipartFormData(Request, sLogicalPath);

        if(Request.ContentLength > 0)
        {
          try
          {
            // The body is read straight from the network stream using the declared type and
            // length. On success the client is redirected back to the same URL, and any exception
            // becomes a 500 carrying the exception text.
            oMultipartFormData.ReadMultipartBody(Request.ContentType, Request.ContentLength, Request.networkStream);

            ErrorResponse oResponse = new ErrorResponse(Request, httpserv.Responses.Response.ResponseType.Moved_Temporarily);
            oResponse.newLocation = HtmlPage.UriEncode(Request.sRequestedPath);
            return sendResponse(oResponse);
          }
          catch(Exception e)
          {
            ErrorResponse oErrResp = new ErrorResponse(Request, httpserv.Responses.Response.ResponseType.Internal_Server_Error);
            oErrResp.message = e.ToString();
            return sendResponse(oErrResp);
          }
        }
        else
        {
          // An upload with an empty body is answered with a redirect to the site root.
          ErrorResponse oResponse = new ErrorResponse(Request, httpserv.Responses.Response.ResponseType.Moved_Temporarily);
          oResponse.newLocation = "/";
          return sendResponse(oResponse);
        }
      }

      /*
       * Nous avons reçu une demande pour un dossier SANS / à la fin ?
       */
      if(sLogicalPath == null)
      {
        ErrorResponse oResponse = new ErrorResponse(Request, httpserv.Responses.Response.ResponseType.Moved_Temporarily);
        oResponse.newLocation = Request.sRequestedPath + "/";
        return sendResponse(oResponse);
      }

      // Converts the path to the platform separator so the File and Directory calls below accept
      // it.
      sLogicalPath = sLogicalPath.Replace('/', Path.DirectorySeparatorChar);

      // Any ".." throws out of Exec, so no response is built here for such paths.
      if(sLogicalPath.IndexOf("..") != -1)
      {
        throw new Exception(sLogicalPath);
      }

      if( Request.AllParams["geticon"] != null )
      {
        string icon = Request.AllParams["geticon"];
        icon = FileTypes.GetIcon(icon);
        
        /* Hack to avoid confusing windows feature detector toolkit */
        if(icon == "document.png") icon = "file.png";

        // Icons are served from res/public/img under the application path, whatever the logical
        // path is.
        FileResponse oResponseIcon = new FileResponse(Request, AppPath.getAppPath() + "/res/public/img/" + icon);
        return base.sendResponse(oResponseIcon);
      }

      /*
       * Gestion des actions diverses (création de dossier, renommage, suppression, etc...)
       */
      string action = Request.AllParams["action"];
      string confirm = Request.AllParams["confirm"];
      if(action != null)
      {
        try
        {
          if(action == "createfolder")
          {
            // sLogicalPath is empty or ends in a separator, so appending the name gives a child
            // path, e.g. "docs\" plus "new" is "docs\new".
            string sFolderName = sLogicalPath + Request.AllParams["foldername"];
            Directory.CreateDirectory(sFolderName);
          }
          else if(action == "delete")
          {
            // Delete and rename only act with confirm=true. Without it nothing changes and the
            // request falls through to normal file or listing handling below.
            if(confirm == "true")
            {
              string sFileToDelete = sLogicalPath + Request.AllParams["item"];
              if(File.Exists(sFileToDelete))
                File.Delete(sFileToDelete);
              else if(Directory.Exists(sFileToDelete))
                Directory.Delete(sFileToDelete, true);
            }
          }
          else if(action == "rename")
          {
            if(confirm == "true")
            {
              string sOldname = sLogicalPath + Request.AllParams["item"];
              string sNewname = sLogicalPath + Request.AllParams["itemname"];
              // Renaming to the same name is skipped. Any source that is not an existing directory
              // is passed to File.Move, which throws if it is missing, and the catch below turns
              // that into a 500.
              if(sOldname != sNewname)
              {
                if(Directory.Exists(sOldname))
                  Directory.Move(sOldname, sNewname);
                else
                  File.Move(sOldname, sNewname);
              }
            }
          }

          // Once an action is confirmed, the client is redirected back to the same URL. An
          // unconfirmed createfolder has no redirect and falls through.
          if(confirm == "true")
          {
            ErrorResponse oRedirectResponse = new ErrorResponse(Request, httpserv.Responses.Response.ResponseType.Moved_Temporarily);
            oRedirectResponse.newLocation = HtmlPage.UriEncode(Request.sRequestedPath);
            return sendResponse(oRedirectResponse);
          }
        }
        catch(Exception e)
        {
          ErrorResponse oErrResp = new ErrorResponse(Request, httpserv.Responses.Response.ResponseType.Internal_Server_Error);
          oErrResp.message = e.ToString();
          return sendResponse(oErrResp);
        }
      }

      // The non-empty logical path always ends in a separator, so it is trimmed before being
      // tested as a file.
      if(File.Exists(sLogicalPath.TrimEnd(Path.DirectorySeparatorChar)))
      {
        FileInfo oFileInfo = new FileInfo(sLogicalPath.TrimEnd(new char[]{Path.DirectorySeparatorChar}));

        string sFullName = oFileInfo.FullName;
        sFullName = new Uri(sFullName).AbsolutePath;

        if(FileTypes.GetMimeType(oFileInfo.Extension).StartsWith("image/") && 
           Request.GetParams.ContainsKey("w"))
        {
          // Height defaults to the width, so ?w=120 gives a 120 by 120 thumbnail. A non-numeric w
          // or h makes int.Parse throw out of Exec.
          int iWidth = int.Parse(Request.GetParams["w"]);
          int iHeight = iWidth;
          if(Request.GetParams.ContainsKey("h"))
          {
            iHeight = int.Parse(Request.GetParams["h"]);
          }

          ThumbnailResponse oResponse = new ThumbnailResponse(Request, sLogicalPath, iWidth, iHeight);
          return sendResponse(oResponse);
        }
        else
        {
          FileResponse oResponse = new FileResponse(Request, sLogicalPath);
          // The request's sIfModified value is passed on as sDateModified.
          oResponse.sDateModified = Request.sIfModified;

          // Explicit download mode and files with the generic binary type are both sent as
          // application/octet-stream with an encoded file name. Only explicit downloads also set
          // wbCachingWorkaround.
          if(Request.AllParams["mode"] == "download" || FileTypes.GetMimeType(oFileInfo.Extension) == "application/octet-stream")
          {
            if(Request.AllParams["mode"] == "download")
              oResponse.wbCachingWorkaround = true;

            oResponse.sMime = "application/octet-stream";

            oResponse.sDownloadfilename = HtmlPage.UriEncode(oFileInfo.Name);
          }

          return sendResponse(oResponse);
        }
      }
      else if(Directory.Exists(sLogicalPath) || sLogicalPath == "")
      {
        // The empty path lists the root. A directory URL without a trailing slash, outside the XML
        // route, gets a permanent redirect to the slash-terminated form.
        if(Request.sRequestedPath.EndsWith("/") || splittedRequestedPath[1] == "xml")
        {
          Response listingResponse;
          if(responseXml)
          {
            listingResponse = new XmlListingResponse(Request, sLogicalPath, Request.sRequestedPath);
          }
          else
          {
            listingResponse = new ListingResponse(Request, sLogicalPath, Request.sRequestedPath);
          }
          return sendResponse(listingResponse);
        }
        else
        {
          ErrorResponse oResponse = new ErrorResponse(Request, httpserv.Responses.Response.ResponseType.Moved_Permanently);
          oResponse.newLocation = HtmlPage.UriEncode(Request.sRequestedPath) + "/";
          return sendResponse(oResponse);
        }
      }

      // Any path that is neither an existing file nor a directory ends here as a 404.
      ErrorResponse oErrorResponse = new ErrorResponse(Request, httpserv.Responses.Response.ResponseType.Not_Found);
      return sendResponse(oErrorResponse);
    }
  }
}
