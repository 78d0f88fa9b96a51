// ListingResponse.cs
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.IO;
using httpserv;
using httpserv.Responses;
using Util;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.WindowsMobile.Status;

namespace FileSystemService
{
    /// <summary>
    /// Writes one HTML page through base.SendData as it goes: a listing of one folder, or the
    /// device home page when the physical path is empty. Markup is streamed, so anything already
    /// sent stays in the output even if a later step throws. The constructor splits the logical
    /// path. Send chooses a view and writes the page. The helpers below each write one fragment of
    /// that same stream.
    /// </summary>
    public class ListingResponse : Response
    {
        /// <summary>
        /// Folder being listed. An empty string selects the home page instead of a listing. Child
        /// names come from removing this many characters from the front of each full path, and
        /// request items are appended to it directly, so both expect it to end with a separator.
        /// </summary>
        String sPhysicalPath;
        /// <summary>
        /// Logical path up to, but not including, its second slash. It prefixes the parent-folder
        /// link.
        /// </summary>
        String sLogicalPrefixPath;
        /// <summary>
        /// Logical path from its second slash on, such as "/Music/Album/". It drives the
        /// breadcrumb, the parent link, the gallery link and the player URLs.
        /// </summary>
        String sLogicalPath;

        /// <summary>
        /// Special-folder paths, resolved once for all instances by the static constructor. Each
        /// stays null when its lookup fails. getFolderIcon compares folder paths against them by
        /// exact string equality.
        /// </summary>
        static String mydocumentsPath;
        static String mypicturesPath;
        static String mymusicPath;
        static String myvideosPath;

        /// <summary>
        /// classic is the enum's default value, so it applies whenever Send leaves currentView
        /// unset, for example on the home page or with an unrecognized view parameter.
        /// </summary>
        enum ViewTypes { classic, pictures, music, ftp };
        ViewTypes currentView;

        /// <summary>
        /// Filled in Send only when the logical path has a parent. The entries are written as links
        /// right after the page header.
        /// </summary>
        List<HtmlPage.MenuItem> menu = new List<HtmlPage.MenuItem>();

        /// <summary>
        /// When true, htmlImage draws images through the AlphaImageLoader filter instead of a plain
        /// img tag.
        /// </summary>
        bool isDesktopIE6 = false;

        public ListingResponse (HttpRequest request, String sFolder, String sLogicalPath)
            : base(request)
        {
            encoding = "utf-8";
            // Finds the second slash, with each pass searching from just after the previous hit.
            // For "/fs/Music/" the passes return 0 and then 3, giving prefix "/fs" and logical
            // path "/Music/". With a single slash, the second search returns -1. With no slash,
            // both searches return -1.
            int slashIndex = -1;
            for (int i = 0; i < 2; i++)
            {
                slashIndex = sLogicalPath.IndexOf('/', slashIndex + 1);
            }

            // With fewer than two slashes there is no split point, so construction fails with a
            // bare Exception and no message.
            if (slashIndex == -1)
            {
                throw new Exception();
            }
            this.sLogicalPath = sLogicalPath.Substring(slashIndex);
            this.sLogicalPrefixPath = sLogicalPath.Substring(0, slashIndex);
            sPhysicalPath = sFolder;

            // Desktop IE6 is taken to be any user agent containing "MSIE 6" that also reported no
            // UaPixels value. A request with a UaPixels value keeps plain img tags.
            if (request.SUserAgent != null && request.SUserAgent.IndexOf("MSIE 6") != -1)
            {
                if (request.UaPixels == null)
                {
                    isDesktopIE6 = true;
                }
            }
        }

        /// <summary>
        /// Resolves the four special folders once per process. A single StringBuilder is reused:
        /// each successful call overwrites its contents before ToString copies the text out. A
        /// failed call leaves that field null.
        /// </summary>
        static ListingResponse()
        {
            StringBuilder pathBuilder = new StringBuilder(255);

            bool retval = PlatformAPI.SHGetSpecialFolderPath(IntPtr.Zero, pathBuilder, PlatformAPI.Folders.CSIDL_PERSONAL, false);
            if (retval)
            {
                mydocumentsPath = pathBuilder.ToString();
            }

            retval = PlatformAPI.SHGetSpecialFolderPath(IntPtr.Zero, pathBuilder, PlatformAPI.Folders.CSIDL_MYPICTURES, false);
            if (retval)
            {
                mypicturesPath = pathBuilder.ToString();
            }

            retval = PlatformAPI.SHGetSpecialFolderPath(IntPtr.Zero, pathBuilder, PlatformAPI.Folders.CSIDL_MYMUSIC, false);
            if (retval)
            {
                mymusicPath = pathBuilder.ToString();
            }

            retval = PlatformAPI.SHGetSpecialFolderPath(IntPtr.Zero, pathBuilder, PlatformAPI.Folders.CSIDL_MYVIDEO, false);
            if (retval)
            {
                myvideosPath = pathBuilder.ToString();
            }
        }

        /// <summary>
        /// Writes an image of w by h pixels. For desktop IE6 it writes an inline-block span whose
        /// AlphaImageLoader filter scales the PNG into the box, which keeps its alpha channel.
        /// Other browsers get an ordinary img tag with the same size.
        /// </summary>
        private void htmlImage(String img, int w, int h)
        {
            if (isDesktopIE6)
            {
                base.SendData("<span style=\"line-height:1px;display:inline-block;vertical-align:middle;filter:progid:DXImageTransform.Microsoft.AlphaImageLoader(src='" + img 
                    + "', sizingMethod='scale');width:" + w + "px;height:" + h + "px;\"></span>");
            }
            else
            {
                base.SendData("<img src=\"" + img + "\" style=\"width:" + w + "px;height:" + h + "px;\">");
            }
        }

        /// <summary>
        /// Case-insensitive natural-order comparison used to sort folder and file names. Runs of
        /// digits compare by numeric value rather than character by character. For example, "file2"
        /// and "file10" match up to the digits, then 2 &lt; 10, so "file2" sorts first, where an
        /// ordinal comparison would put "file10" first. A null sorts before any string, and two
        /// nulls are equal.
        /// </summary>
        public static int compareText(string x, string y)
        {
            try
            {
                if (x == null)
                {
                    if (y == null)
                        return 0;
                    return -1;
                }
                if (y == null)
                {
                    return 1;
                }

                int retval = 0;
                // i and j advance separately, because a digit run can be a different length in
                // each string. Both move one step per pass after any run has been consumed.
                for (int i = 0, j = 0; (i < x.Length) && (j < y.Length); i++, j++)
                {
                    char ca = Char.ToLower(x[i]), cb = Char.ToLower(y[j]);

                    // If either character is not a digit, the pair compares as lower-cased chars.
                    // A digit against a letter therefore compares by char code.
                    if (!(Char.IsDigit(ca) && Char.IsDigit(cb)))
                    {
                        retval = ca.CompareTo(cb);
                        if (retval == 0)
                            continue;
                        return retval;
                    }

                    // Both positions start a number. Each following loop extends its own run while
                    // the next character is a digit, leaving i or j on the run's last digit so the
                    // outer i++ and j++ step past it.
                    int va = (ca - '0'), vb = (cb - '0');

                    for (; i + 1 < x.Length; )
                    {
                        ca = x[i + 1];
                        if (!Char.IsDigit(ca))
                            break;
                        i++;
                        va = va * 10 + (ca - '0');
                    }

                    for (; j + 1 < y.Length; )
                    {
                        cb = y[j + 1];
                        if (!Char.IsDigit(cb))
                            break;
                        j++;
                        vb = vb * 10 + (cb - '0');
                    }

                    // Equal values, such as "01" and "1", do not decide the order. Comparison
                    // continues with the characters after each run.
                    if (va < vb)
                        return -1;
                    if (va > vb)
                        return 1;
                }

                // Reached when one string ran out with no difference found, so total length
                // decides. For example, "a01" against "a1" gives equal numbers and lengths 3 and
                // 2, so "a01" sorts after.
                if ((x.Length == y.Length))
                {
                    return 0;
                }

                if (x.Length < y.Length)
                {
                    return -1;
                }

                return 1;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Requires both a browser that passes canLoadXbap and a session parameter "premium" equal
        /// to "true". ContainsKey runs first, so the value is only looked up when the key exists.
        /// </summary>
        public static bool shouldLoadXbap(HttpRequest request)
        {
            if (canLoadXbap(request) == false)
            {
                return false;
            }
            if (request.session.parameters.ContainsKey("premium") == true && request.session.parameters["premium"] == "true")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only when the user agent contains both ".NET CLR 3.5" and "MSIE". A null user agent
        /// gives false.
        /// </summary>
        public static bool canLoadXbap(HttpRequest request)
        {
            if (request.SUserAgent != null && request.SUserAgent.IndexOf(".NET CLR 3.5") != -1 && request.SUserAgent.IndexOf("MSIE") != -1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks the icon URL for a folder path. Trailing separators are trimmed first, so "\"
        /// becomes "" and gets the device icon, and "\My Documents\" matches a special-folder path
        /// stored without one.
        /// </summary>
        private string getFolderIcon(String path)
        {
            path = path.TrimEnd(Path.DirectorySeparatorChar);
            String imgFile = "/img/folderclosed.png";

            if (path == "")
            {
                imgFile = "/img/device.png";
            }
            else if (path == mydocumentsPath)
            {
                imgFile = "/img/foldergreen.png";
            }
            else if (path == mypicturesPath)
            {
                imgFile = "/img/folderpicture.png";
            }
            else if (path == mymusicPath)
            {
                imgFile = "/img/foldermusic.png";
            }
            else if (path == myvideosPath)
            {
                imgFile = "/img/foldervideo.png";
            }
            else
            {
                // A separator only at index 0 marks a top-level folder such as "\Storage Card".
                // Such a folder gets the memory-card icon when it carries both the Directory and
                // Temporary attributes, the same test displayMenu uses to find cards.
                if (path.LastIndexOf(Path.DirectorySeparatorChar) == 0)
                {
                    // rootpath
                    DirectoryInfo di = new DirectoryInfo(path);
                    if ((di.Attributes & (FileAttributes.Directory | FileAttributes.Temporary)) 
                        == (FileAttributes.Directory | FileAttributes.Temporary))
                    {
                        imgFile = "/img/memorycard.png";
                    }
                }
            }
            return imgFile;
        }

        /// <summary>
        /// Builds the whole page. It lists the folder, chooses a view, writes the header, menu and
        /// hidden tool panels, and then either shows a delete or rename confirmation or renders the
        /// chosen view. The finally block closes the open table and div and ends the document on
        /// every path. Returns true, except when it redirects to the gallery, in which case it
        /// returns that response's result.
        /// </summary>
        public override bool Send()
        {
            String[] asFolders = null;
            String[] asFiles = null;
            bool closedTable = true;

            try
            {
                // On the home page both arrays stay null. The views that read them are reached
                // only for a non-empty path.
                if (sPhysicalPath != "")
                {
                    asFolders = Directory.GetDirectories(sPhysicalPath);
                    asFiles = Directory.GetFiles(sPhysicalPath);

                    // Folders and files are sorted separately with compareText, so folders always
                    // list before files in natural order.
                    Array.Sort(asFolders, compareText);
                    Array.Sort(asFiles, compareText);
                }

                // An explicit view parameter wins. An unrecognized value leaves currentView at its
                // default, classic.
                string viewParam = request.AllParams["view"];
                if (viewParam != null)
                {
                    if (viewParam == "pictures")
                    {
                        currentView = ViewTypes.pictures;
                    }
                    else if (viewParam == "music")
                    {
                        currentView = ViewTypes.music;
                    }
                    else if (viewParam == "classic")
                    {
                        currentView = ViewTypes.classic;
                    }
                    else if (viewParam == "ftp")
                    {
                        currentView = ViewTypes.ftp;
                    }
                }
                else if (request.AllParams["mode"] != null)
                {
                    // Any mode parameter (delete or rename) forces the classic table, because only
                    // that view draws the per-row action cells.
                    currentView = ViewTypes.classic;
                }
                else if (sPhysicalPath != "")
                {
                    // Without a view or mode parameter, the view is guessed from the file mix
                    // using MIME types from the file extensions.
                    int musicFilesCount = 0;
                    int imageFilesCount = 0;
                    int totalFilesCount = 0;

                    for (; totalFilesCount < asFiles.Length; totalFilesCount++)
                    {
                        string mimetype = httpserv.Utils.FileTypes.GetMimeType(getFileExt(asFiles[totalFilesCount]));
                        if (mimetype.StartsWith("audio/"))
                        {
                            musicFilesCount++;
                        }
                        else
                        {
                            if (mimetype.StartsWith("image/"))
                            {
                                imageFilesCount++;
                            }
                        }
                    }

                    // Images must exceed 60% of the files, and audio must exceed 40%. With 10
                    // files, 7 images gives 7 > 6, so pictures. 4 audio files gives 4 > 4, which
                    // is false, so classic. An empty folder has every count 0 and falls through to
                    // classic.
                    if (imageFilesCount > 0.6 * totalFilesCount)
                    {
                        currentView = ViewTypes.pictures;

                        if (shouldLoadXbap(request))
                        {
                            // A picture folder for a premium IE with .NET 3.5 is answered with a
                            // Found redirect to the 3D gallery instead of the HTML page. The
                            // logical path goes along without its leading slash.
                            Response res = new ErrorResponse(request, ResponseType.Found);
                            res.newLocation = "/3DGallery.xbap?path=" + HtmlPage.UriEncode(sLogicalPath.TrimStart('/'));
                            res.mustCloseConnection = true;
                            return res.Send();
                        }
                    }
                    else if (musicFilesCount > 0.4 * totalFilesCount)
                    {
                        currentView = ViewTypes.music;
                    }
                    else
                    {
                        currentView = ViewTypes.classic;
                    }
                }

                // path menu
                int par_pos = sLogicalPath.TrimEnd('/').LastIndexOf("/");
                // The parent is everything up to and including the last slash before the trailing
                // one. "/Music/Album/" trims to "/Music/Album", whose last slash is at 6, giving
                // "/Music/". For "/" the trimmed string is empty, so the home page gets no menu.
                if (par_pos != -1)
                {
                    par_pos++;
                    menu.Add(new HtmlPage.MenuItem(Languages.getText("home"), "/fs/", "/img/homeicon.png", "menu"));
                    String par_dir = sLogicalPath.Remove(par_pos, sLogicalPath.Length - par_pos);
                    menu.Add(new HtmlPage.MenuItem(Languages.getText("parentfolder"), sLogicalPrefixPath + par_dir, "/img/parentfolder.png", "parentfolder"));

                    menu.Add(new HtmlPage.MenuItem(Languages.getText("addafile"), "javascript:showFormUpload();", "/img/addfile.png", "addafile"));
                    menu.Add(new HtmlPage.MenuItem(Languages.getText("changeview"), "javascript:showChangeView();", "/img/view.png", "changeview"));
                    menu.Add(new HtmlPage.MenuItem(Languages.getText("editfoldercontent"), "javascript:showEdit();", "/img/modify.png", "edit"));
                    // Links to the same folder with view=ftp, which shows the FTP instructions.
                    menu.Add(new HtmlPage.MenuItem(Languages.getText("openftp"), "?view=ftp", "/img/ftp.png", "openftp"));
                }

                String path_link = null;
                // Splitting "/My Device/Music/" gives "", "My Device", "Music", "". The loop skips
                // the first and last entries and builds one link per segment. The URIs are
                // cumulative: "/fs/My%20Device/" and then "/fs/My%20Device/Music/".
                String[] paths = sLogicalPath.Split('/');
                String pathUri = "/fs/";
                String myDevice = Languages.getText("mydevice");
                String title = null;

                for (int i = 1; i < paths.Length - 1; i++)
                {
                    if (paths[i] != "")
                    {
                        pathUri += HtmlPage.UriEncode(paths[i]) + "/";
                        // The first segment is shown as the localized device name instead of its
                        // raw text. title ends up as the last non-empty segment shown.
                        if (i == 1)
                        {
                            path_link = (path_link + "<a class=\"pathPart\" href=\"" + pathUri + "\">" + HtmlPage.HtmlEncode(myDevice) + "</a>/");
                            title = myDevice;
                        }
                        else
                        {
                            path_link = (path_link + "<a class=\"pathPart\" href=\"" + pathUri + "\">" + HtmlPage.HtmlEncode(paths[i]) + "</a>/");
                            title = paths[i];
                        }
                    }
                }

                // The title goes between the two fixed document parts. It has a suffix only when
                // the breadcrumb found at least one segment.
                base.SendData(HtmlPage.docStart1);
                base.SendData("<link rel=\"stylesheet\" type=\"text/css\" href=\"/style2.css\">");
                base.SendData("<script type=\"text/javascript\" src=\"/common.js\"></script>");
                base.SendData("<title>WIFI Remote Access" + (title == null ? "" : " - " + title) + "</title>");
                base.SendData(HtmlPage.docStart2);

                // No segments, as on the home page, means the header shows the application name.
                if (path_link == null)
                {
                    path_link = Languages.getText("appname");
                }

                // In the music view, a folder.jpg in the folder, matched case-insensitively,
                // replaces the folder icon in the header.
                bool showFolderThumbnail = false;
                if (currentView == ViewTypes.music)
                {
                    foreach (String fileName in asFiles)
                    {
                        if (fileName.ToLower().EndsWith(Path.DirectorySeparatorChar + "folder.jpg"))
                        {
                            showFolderThumbnail = true;
                            break;
                        }
                    }
                }

                if (sPhysicalPath == "")
                {
                    base.SendData("<div class=\"header\"><h1>");
                    htmlImage("/img/homeicon.png", 64, 64);
                    base.SendData(path_link + "</h1>");
                }
                else if (currentView == ViewTypes.music && showFolderThumbnail != false)
                {
                    // The relative src resolves against the folder's own URL, so it loads the
                    // folder.jpg that was just found.
                    base.SendData("<div class=\"header\"><h1><img src=\"folder.jpg\" style=\"height:64px;margin-right:5px;\">" + path_link + "</h1>");
                }
                else
                {
                    base.SendData("<div class=\"header\"><h1>");
                    htmlImage(getFolderIcon(sPhysicalPath), 48, 48);
                    base.SendData(path_link + "</h1>");
                }

                // Each menu entry becomes an anchor with its id, URL, a 24x24 icon and its text.
                for (int i = 0; i < menu.Count; i++)
                {
                    base.SendData("<a id=\"" + menu[i].id + "\" class=\"menuItem\" href=\"" + menu[i].url + "\">");
                    htmlImage(menu[i].image, 24, 24);
                    base.SendData(menu[i].text + "</a>");
                }

                // The upload, edit and view-change panels start hidden. The menu's script links
                // are what show them.
                base.SendData("<div id=\"divFormUpload\" style=\"display:none;\" class=\"toolbuttonSelected\">");
                base.SendData(HtmlPage.loadContentStatic("upload"));
                base.SendData(Languages.getText("msgupload") + " : ");

                // The upload panel points to the 3D gallery only when canLoadXbap passes.
                // Otherwise it shows a message saying IE with .NET is required.
                if (canLoadXbap(request))
                {
                    base.SendData("<a href=\"/3DGallery.xbap?path=" + HtmlPage.UriEncode(sLogicalPath.TrimStart('/')) + "\">" + Languages.getText("clickhere") + "</a><br/>");
                }
                else
                {
                    base.SendData("<span style=\"color:red;\">" + Languages.getText("iedotnetrequired") + "</span><br/>");
                }

                base.SendData(Languages.getText("fileuploadnote"));

                base.SendData("</div>");

                base.SendData("<div id=\"divEdit\" style=\"display:none;\" class=\"toolbuttonSelected\">");
                base.SendData("<table>" +
                    "<tr><td>" +
                    "<a href=\"?mode=delete\">" + Languages.getText("delete") + " " + Languages.getText("fileorfolder") + "</a> |" +
                    " <a href=\"?mode=rename\">" + Languages.getText("rename") + " " + Languages.getText("fileorfolder") + "</a> |" +
                    " </td><td>");

                // The new-folder form posts to action=createfolder on the current folder URL. That
                // action is not answered here, so it falls through to the normal listing.
                base.SendData("<form name=\"frm\" action=\"?action=createfolder\" method=\"post\">" +
                    "<table>" +
                    "<tr><td>" +
                    Languages.getText("addafolder") + " : " +
                    "</td><td>" +
                    "<input class=\"textinput\" type=\"text\" name=\"foldername\" width=\"280px;\"/>");
                base.SendData("<input class=\"submitbtn\" type=\"submit\" name=\"sendButtonFolder\" id=\"sendBtnFolder\" value=\"OK\"/>" +
                    "</td></tr>" +
                    "</table>" +
                    "</form>");

                base.SendData("</td></tr></table>" +
                    "</div>");

                base.SendData("<div id=\"divChangeView\" style=\"display:none;\" class=\"toolbuttonSelected\">");
                // The WPF/3D gallery entry is always offered here, whatever canLoadXbap returns.
                base.SendData("<div>" +
                    "<a href=\"?view=classic\" class=\"viewChoice\">" + Languages.getText("classicmode") + "</a> | " +
                    "<a href=\"/3DGallery.xbap?path=" + HtmlPage.UriEncode(sLogicalPath.TrimStart('/')) + "\" class=\"viewChoice\">" + Languages.getText("gallerymode") + " (WPF/3D) </a> | " +
                    "<a href=\"?view=pictures\" class=\"viewChoice\">" + Languages.getText("gallerymode") + "</a> | " +
                    "<a href=\"?view=music\" class=\"viewChoice\">" + Languages.getText("audiomode") + "</a>" +
                    "</div>");
                base.SendData("</div>");

                base.SendData("</div>" +
                    "<div class=\"separator\">&nbsp;</div>");

                String actionParam = request.AllParams["action"];

                // A delete or rename action shows a confirmation block in place of the listing.
                // This code only renders that block; the link and form it writes add confirm=true.
                if (actionParam != null && actionParam != "createfolder")
                {
                    String item = request.AllParams["item"];

                    if (actionParam == "delete")
                    {
                        bool isDir = false;
                        // The item is appended to sPhysicalPath with no separator added. The
                        // result decides between the folder and file wording of the prompt.
                        if (Directory.Exists(sPhysicalPath + item) == true)
                        {
                            isDir = true;
                        }

                        base.SendData("<div class=\"msgconfirm\"><h2>" + Languages.getText(isDir == true ? "deleteconfirmationfolder" : "deleteconfirmationfile") + "</h2>");
                        base.SendData("<pre>" + HtmlPage.HtmlEncode(sPhysicalPath + item) + "</pre>");
                        // "Yes" repeats the request with confirm=true. "No" returns to the
                        // delete-mode listing.
                        base.SendData("<a href=\"?mode=delete&action=delete&item=" + HtmlPage.UriDataEncode(item) + "&confirm=true\">" + Languages.getText("yes") + "</a> | <a href=\"?mode=delete\">"
                            + Languages.getText("no") + "</a>" +
                            "</div>");
                    }
                    else if (actionParam == "rename")
                    {
                        bool isDir = false;
                        if (Directory.Exists(sPhysicalPath + item) == true)
                        {
                            isDir = true;
                        }

                        base.SendData("<div class=\"msgconfirm\"><h2>" + Languages.getText(isDir == true ? "renameconfirmationfolder" : "renameconfirmationfile") + "</h2>");
                        base.SendData("<pre>" + HtmlPage.HtmlEncode(sPhysicalPath + item) + "</pre>");
                        // The form posts the new name as itemname. The text box is prefilled with
                        // the current name.
                        base.SendData("<form name=\"frmRename\" action=\"?action=rename&item=" + HtmlPage.UriDataEncode(item) + "&confirm=true\" method=\"post\">");
                        base.SendData(Languages.getText("newname") + " : <input class=\"textinput\" type=\"text\" value=\""
                            + HtmlPage.HtmlEncode(item) + "\" name=\"itemname\" width=\"280px;\"/>");
                        base.SendData("<input class=\"submitbtn\" type=\"submit\" name=\"sendButtonRename\" id=\"sendBtnRename\" value=\"OK\"/></form>");
                        base.SendData("</div>");
                    }
                }
                else
                {
                    // The classic view on a real folder uses the "list" container. Picture and
                    // music views use "listGallery". The FTP view gets its own "list" container
                    // below. The home page opens no container here, because displayMenu writes its
                    // own.
                    if (currentView == ViewTypes.classic && sPhysicalPath != "")
                    {
                        base.SendData("<div class=\"list\">");
                    }
                    else if (sPhysicalPath != "" && currentView != ViewTypes.ftp)
                    {
                        base.SendData("<div class=\"listGallery\">");
                    }

                    if (currentView == ViewTypes.ftp)
                    {
                        base.SendData("<div class=\"list\">");
                    }

                    if (currentView == ViewTypes.classic && sPhysicalPath != "")
                    {
                        // In delete or rename mode, an extra 110px column is added for the per-row
                        // action cell.
                        base.SendData("<table border=\"0\" width=\"100%\">" + (request.AllParams["mode"] == "delete" || request.AllParams["mode"] == "rename" ? "<col width=\"110px\"/>" : "") + "<col/><col class=\"details\"/>");
                    }

                    // The home page opens no table, so closedTable is cleared to stop the finally
                    // block from writing a stray </table>.
                    if (sPhysicalPath == "")
                    {
                        displayMenu(myDevice);
                        closedTable = false;
                    }
                    else if (currentView == ViewTypes.ftp)
                    {
                        // With no host known, the FTP addresses show a placeholder instead of a
                        // host.
                        String host = request.host;
                        if (host == null)
                        {
                            host = "your_device_ip_address";
                        }

                        // The first URI puts the user name "session" and the session id in the
                        // userinfo part, with the path's backslashes turned into slashes and
                        // URI-encoded. It is used as the link target.
                        String ftpUri1 = "ftp://session:" + request.session.sid + "@" + host + "/" + HtmlPage.UriEncode(sPhysicalPath.Replace('\\', '/').TrimStart('/'));
                        // The second URI carries the account's user name and an unencoded path. It
                        // is only displayed as text.
                        String ftpUri2 = "ftp://" + request.session.user.Username + "@" + host + "/" + sPhysicalPath.Replace('\\', '/').TrimStart('/');

                        base.SendData("<p style=\"font-size:22px;\"><a href=\"" + ftpUri1 + "\"><img src=\"/img/ftp.png\">" + Languages.getText("openinftp") + " " + ftpUri2 + "</a></p>");
                        base.SendData("<p class=\"infomsg\" style=\"width:800px;\"><span style=\"font-weight:bold;\">" + Languages.getText("username") + " :</span> admin<br/>"
                            + "<span style=\"font-weight:bold;\">" + Languages.getText("password") + " :</span> " + Languages.getText("ftppasswordinfo") + "</p>");
                        base.SendData("<div><img src=\"/img/screencomputerftp.jpg\" style=\"width:590px;height:350px;\"></div>");
                        base.SendData("<p style=\"width:800px;text-align:justify;\">" + Languages.getText("ftpexplorernote") + "</p>");
                        base.SendData("<div class=\"infomsg\" style=\"width:800px;text-align:center;\"><b>" + ftpUri1 + "</b></div>");
                        base.SendData("<div><img src=\"/img/screencomputerpaste.jpg\" style=\"width:586px;height:350px;\"></div>");
                        base.SendData("<p style=\"width:800px;text-align:justify;\">" + Languages.getText("ftpothernote") + "</p>");
                        base.SendData("<div class=\"infomsg\" style=\"width:800px;text-align:center;\"><b>" + ftpUri2 + "</b></div>");
                        base.SendData("<div><img src=\"/img/screencomputeraddftp.jpg\" style=\"width:604px;height:300px;\"></div>");
                        base.SendData("<p style=\"width:800px;text-align:justify;\">" + Languages.getText("ftpothernote2") + "</p>");
                    }
                    else if (currentView == ViewTypes.classic)
                    {
                        // Display Folders
                        foreach (string filePath in asFolders)
                        {
                            // Removing the physical path's length leaves the bare child name,
                            // given that sPhysicalPath ends with a separator.
                            string basefilePath = filePath.Remove(0, sPhysicalPath.Length);

                            base.SendData("\n" + "<tr>");
                            string baseFilePathUri = HtmlPage.UriDataEncode(basefilePath);

                            // Delete and rename modes add a leading cell whose link repeats the
                            // mode and names the item, which leads to the confirmation block
                            // above.
                            if (request.AllParams["mode"] == "delete")
                            {
                                base.SendData("<td>" + @"<a href=""?mode=delete&action=delete&item=" + baseFilePathUri + @""">");
                                htmlImage("/img/delete.png", 24, 24);
                                base.SendData(Languages.getText("delete") + "</a>" + "</td>");
                            }
                            else if (request.AllParams["mode"] == "rename")
                            {
                                base.SendData("<td>" + @"<a href=""?mode=rename&action=rename&item=" + baseFilePathUri + @""">");
                                htmlImage("/img/rename.png", 24, 24);
                                base.SendData(Languages.getText("rename") + "</a>" + "</td>");
                            }

                            // The relative link with a trailing slash opens the subfolder's own
                            // listing under the current URL.
                            base.SendData("<td>" + @"<a href=""" + baseFilePathUri + @"/"">");
                            htmlImage(getFolderIcon(filePath), 24, 24);
                            base.SendData(HtmlPage.HtmlEncode(basefilePath) + "</a>" + "</td>"
                            + "<td align=\"right\"></td>"
                            + "</tr>");
                        }

                        // Display Files
                        foreach (string filePath in asFiles)
                        {
                            string basefilePath = filePath.Remove(0, sPhysicalPath.Length);
                            string fileExt = getFileExt(basefilePath);
                            String baseFilePathUri = HtmlPage.UriEncode(basefilePath);
                            string specialClass = "";

                            // A name ending in ".uploadtmp" gets an orange row background and a
                            // warning under its name.
                            if (baseFilePathUri.EndsWith(".uploadtmp"))
                            {
                                specialClass = " style=\"background-color:#FFDDAA;\"";
                            }

                            base.SendData("\n" + "<tr" + specialClass + ">");
                            if (request.AllParams["mode"] == "delete")
                            {
                                base.SendData("<td>" + @"<a href=""?mode=delete&action=delete&item=" + baseFilePathUri + @""">");
                                htmlImage("/img/delete.png", 24, 24);
                                base.SendData(Languages.getText("delete") + "</a>" + "</td>");
                            }
                            else if (request.AllParams["mode"] == "rename")
                            {
                                base.SendData("<td>" + @"<a href=""?mode=rename&action=rename&item=" + baseFilePathUri + @""">");
                                htmlImage("/img/rename.png", 24, 24);
                                base.SendData(Languages.getText("rename") + "</a>" + "</td>");
                            }

                            base.SendData("\n" + "<td>" + @"<a href=""" + baseFilePathUri + @""">");
                            htmlImage("/img/" + httpserv.Utils.FileTypes.GetIcon(fileExt), 24, 24);
                            String warningTxt = "";
                            if (specialClass != "")
                            {
                                warningTxt = "<br/> (" + HtmlPage.HtmlEncode(Languages.getText("warninguploadtmp")) + ")";
                            }
                            // Sizes round up to whole kilobytes. A 1-byte file shows 1, an empty
                            // file 0, and 1025 bytes shows 2.
                            base.SendData(HtmlPage.HtmlEncode(basefilePath) + warningTxt + "</a>" + "</td>"
                            + "<td align=\"right\">" + ((int)Math.Ceiling(((new FileInfo(filePath).Length) / 1024f))).ToString() + " " + Languages.getText("kb") + "</td>"
                            + "</tr>");
                        }

                        // The empty-folder message appears only when there are no folders and no
                        // files.
                        if (asFolders.Length == 0 && asFiles.Length == 0)
                        {
                            base.SendData("<p>" + Languages.getText("folderisempty") + "</p>");
                        }

                    }
                    else if (currentView == ViewTypes.pictures)
                    {
                        showFolders(asFolders);

                        base.SendData("<br><h3>" + HtmlPage.HtmlEncode(Languages.getText("pictures")) + " :</h3>");

                        // The thumbnail grid is written as a table of five cells per row. newTd
                        // opens a row before the next image, and the row closes after images 5,
                        // 10, 15 and so on. Files that are not images are skipped and do not
                        // advance the counter.
                        int counter = 1;
                        bool newTd = true;

                        base.SendData("<table class=\"pictureThumbnail\">");
                        // Display Files
                        foreach (string filePath in asFiles)
                        {
                            string basefilePath = filePath.Remove(0, sPhysicalPath.Length);
                            string fileExt = getFileExt(basefilePath);

                            if (httpserv.Utils.FileTypes.GetMimeType(fileExt).StartsWith("image/") != true)
                            {
                                continue;
                            }

                            if (newTd == true)
                            {
                                base.SendData("\n" + "<tr>");
                                newTd = false;
                            }

                            string fileHtml = HtmlPage.HtmlEncode(basefilePath);
                            // Each thumbnail links to the file itself and loads its image with
                            // w=128 added to the query.
                            base.SendData("<td>"
                            + @"<a href=""" + HtmlPage.UriEncode(basefilePath) + @""">"
                            + @"<img title=""" + fileHtml + @""" alt=""" + fileHtml + @""" src=""" + HtmlPage.UriEncode(basefilePath) + @"?w=128""/>"
                            + "</a>"
                            + "</td>");

                            if (counter != 1 && counter % 5 == 0)
                            {
                                base.SendData("</tr>");
                                newTd = true;
                            }

                            counter++;
                        }
                        base.SendData("</table>");

                        // Non-image files follow in a plain list. The "other files" heading is
                        // written only before the first one, so it is absent when every file is an
                        // image.
                        bool alreadyDisplayed = false;
                        // Display Files
                        foreach (string filePath in asFiles)
                        {
                            string basefilePath = filePath.Remove(0, sPhysicalPath.Length);
                            string fileExt = getFileExt(basefilePath);

                            if (httpserv.Utils.FileTypes.GetMimeType(fileExt).StartsWith("image/") == true)
                            {
                                continue;
                            }

                            if (alreadyDisplayed == false)
                            {
                                alreadyDisplayed = true;
                                base.SendData("<br><h3>" + HtmlPage.HtmlEncode(Languages.getText("otherfiles")) + " :</h3>");
                            }

                            base.SendData("<a href=\"" + HtmlPage.UriEncode(basefilePath) + "\">");

                            htmlImage("/img/" + httpserv.Utils.FileTypes.GetIcon(fileExt), 24, 24);

                            base.SendData(HtmlPage.HtmlEncode(basefilePath) + "</a><br>");
                        }
                    }
                    else if (currentView == ViewTypes.music)
                    {
                        bool alreadyDisplayed = false;

                        showFolders(asFolders);

                        base.SendData("<h3>" + HtmlPage.HtmlEncode(Languages.getText("music")) + " :</h3>");
                        base.SendData(HtmlPage.loadContentStatic("audioplayer"));

                        // The session id is taken from the SID cookie, or failing that from the
                        // SID query parameter. It stays empty if neither exists.
                        String sid = "";
                        if (request.Cookies.ContainsKey("SID"))
                        {
                            sid = request.Cookies["SID"];
                        }
                        else if (request.GetParams.ContainsKey("SID"))
                        {
                            sid = request.GetParams["SID"];
                        }

                        // Display Files
                        foreach (string filePath in asFiles)
                        {
                            string basefilePath = filePath.Remove(0, sPhysicalPath.Length);
                            string fileExt = getFileExt(basefilePath);

                            if (httpserv.Utils.FileTypes.GetMimeType(fileExt).StartsWith("audio/") != true)
                            {
                                continue;
                            }

                            // The player gets an absolute URL built from the request host, "/fs",
                            // the encoded logical path and the file name, with the session id as
                            // an SID query parameter.
                            base.SendData("<a href=\"javascript:play('http://" + request.host + "/fs" + HtmlPage.UriEncode(sLogicalPath) + HtmlPage.UriEncode(basefilePath) + "?SID=" + sid + "');\">");

                            htmlImage("/img/" + httpserv.Utils.FileTypes.GetIcon(fileExt), 24, 24);

                            base.SendData(HtmlPage.HtmlEncode(basefilePath) + "</a>"
                        + " - <a href=\"" + HtmlPage.UriEncode(basefilePath) + "?mode=download\" target=\"_blank\">" + Languages.getText("download") + "</a>"
                        + "<br>");
                        }

                        // Reset so the "other files" heading is written once, before the first
                        // file that is not audio.
                        alreadyDisplayed = false;
                        // Display Files
                        foreach (string filePath in asFiles)
                        {
                            string basefilePath = filePath.Remove(0, sPhysicalPath.Length);
                            string fileExt = getFileExt(basefilePath);

                            if (httpserv.Utils.FileTypes.GetMimeType(fileExt).StartsWith("audio/") == true)
                            {
                                continue;
                            }

                            if (alreadyDisplayed == false)
                            {
                                alreadyDisplayed = true;
                                base.SendData("<br><h3>" + HtmlPage.HtmlEncode(Languages.getText("otherfiles")) + " :</h3>");
                            }

                            base.SendData("<a href=\"" + HtmlPage.UriEncode(basefilePath) + "\">");

                            htmlImage("/img/" + httpserv.Utils.FileTypes.GetIcon(fileExt), 24, 24);

                            base.SendData(HtmlPage.HtmlEncode(basefilePath) + "</a><br>");
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Any failure while building the page is reported inline as an icon plus the
                // exception text. Output already sent stays in place.
                htmlImage("/img/error.png", 32, 32);
                base.SendData("Error : " + e.ToString());
            }
            finally
            {
                // Runs on success, on error and after the gallery redirect. The table is closed
                // only for the classic view when one was opened. The container div is closed only
                // for a non-empty path. The document ending is always written.
                if (currentView == ViewTypes.classic)
                {
                    if (closedTable == true)
                    {
                        base.SendData("</table>");
                    }
                }
                if (sPhysicalPath != "")
                {
                    base.SendData("</div>");
                }
                base.SendData(HtmlPage.docEnd);
            }

            return true;
        }

        /// <summary>
        /// Writes folder links for the picture and music views. The "folders" heading is written
        /// once, before the first link, so an empty array writes nothing.
        /// </summary>
        void showFolders(String[] folders)
        {
            bool alreadyDisplayed = false;
            // Display Folders
            foreach (string filePath in folders)
            {
                if (alreadyDisplayed == false)
                {
                    alreadyDisplayed = true;
                    base.SendData("<br><h3>" + HtmlPage.HtmlEncode(Languages.getText("folders")) + " :</h3>");
                }

                String baseFolderName = filePath.Remove(0, sPhysicalPath.Length);
                String fullFolderName = null;
                // A name longer than 16 characters is cut to 14 plus "...", with the full name
                // kept for the title. "Holiday Pictures 2" (18 characters) shows as "Holiday
                // Pictur...".
                if (baseFolderName.Length > 16)
                {
                    fullFolderName = baseFolderName;
                    baseFolderName = baseFolderName.Substring(0, 14) + "...";
                }
                // Short names leave fullFolderName null. The title and alt attributes are then
                // omitted only if HtmlEncode passes null through as null.
                fullFolderName = HtmlPage.HtmlEncode(fullFolderName);

                // The href uses the untruncated name with a trailing slash, so it opens the
                // subfolder's listing relative to the current page.
                base.SendData("\n" + @"<a " + (fullFolderName != null ? "title=\"" + fullFolderName + "\" alt=\"" + fullFolderName + "\" " : "") + @"class=""folder"" href=""" + HtmlPage.UriEncode(filePath.Remove(0, sPhysicalPath.Length)) + @"/"">");

                htmlImage(getFolderIcon(filePath), 32, 32);
                base.SendData(baseFolderName + "</a>");
            }
        }

        /// <summary>
        /// Writes one home-page row with a 48x48 icon. The path is expected to use forward slashes.
        /// The link is "My Device" followed by the encoded path and a slash, relative to the
        /// current page.
        /// </summary>
        void displayItem(String path, String img, String txt)
        {
            base.SendData("\n" + "<tr><td colspan=\"2\">" + @"<a href=""My Device" + HtmlPage.UriEncode(path) + @"/"">");
            htmlImage(img, 48, 48);
            base.SendData(HtmlPage.HtmlEncode(txt) + "</a>" + "</td>" + "</tr>");
        }

        /// <summary>
        /// Writes the home page: release-notes link, optional sleep warning, common and media
        /// folders, storage cards with their usage, other features, total device storage, battery
        /// level and an update link. The opening div is closed near the end, so the page layout
        /// stays balanced without Send's container.
        /// </summary>
        public void displayMenu(String myDevice)
        {
            base.SendData("<div class=\"list\">");

            // preventsleep=on turns the setting on and saves it right away, so the warning block
            // below is hidden from then on.
            if (request.AllParams["preventsleep"] == "on")
            {
                Settings.preventSleep = true;
                Settings.saveSettings();
            }

            base.SendData("<div class=\"infomsg\" style=\"width:900px;margin-bottom:5px;\"><a href=\"http://www.vendor-site.example/windows_mobile_wifi_remote_access/releasenotes/?version=" + Settings.VERSION + "\">" + Languages.getText("releasenoteslink") + "</a></div>");

            if (Settings.preventSleep == false)
            {
                base.SendData("<div class=\"infomsg\" style=\"width:900px;margin-bottom:5px;\">"
                    + "<span style=\"font-weight:bold;\">" + Languages.getText("preventsleeptitle") + "</span><p>" + Languages.getText("preventsleeptext") + "</p>"
                    + "<a href=\"/fs/?preventsleep=on\">" + Languages.getText("preventsleeplink") + "</a></div><br/>");
            }

            base.SendData("<div style=\"float:left;width:400px;border-color:slategray;border-right-style:solid;border-right-width:1px;padding:5px 5px 5px 5px;\">");
            base.SendData("<h3>" + HtmlPage.HtmlEncode(Languages.getText("commonfolders")) + " :</h3>");
            base.SendData("<table border=\"0\" width=\"100%\"><col/><col class=\"details\"/>");

            // The special folders are looked up again here rather than taken from the static
            // fields.
            StringBuilder pathBuilder = new StringBuilder(255);
            String mydPath = "";
            bool retval = PlatformAPI.SHGetSpecialFolderPath(IntPtr.Zero, pathBuilder, PlatformAPI.Folders.CSIDL_PERSONAL, false);
            if (retval)
            {
                // The documents path is copied before Replace, because Replace changes the builder
                // in place. mydPath keeps its backslashes for the fixed-name videos subfolder
                // checked below.
                mydPath = pathBuilder.ToString();
                displayItem(pathBuilder.Replace('\\', '/').ToString(), "/img/foldergreen.png", Languages.getText("mydocuments"));
            }
            retval = PlatformAPI.SHGetSpecialFolderPath(IntPtr.Zero, pathBuilder, PlatformAPI.Folders.CSIDL_MYPICTURES, false);
            if (retval)
            {
                displayItem(pathBuilder.Replace('\\', '/').ToString(), "/img/folderpicture.png", Languages.getText("mypictures"));
            }
            retval = PlatformAPI.SHGetSpecialFolderPath(IntPtr.Zero, pathBuilder, PlatformAPI.Folders.CSIDL_MYMUSIC, false);
            if (retval)
            {
                displayItem(pathBuilder.Replace('\\', '/').ToString(), "/img/foldermusic.png", Languages.getText("mymusic"));
            }
            retval = PlatformAPI.SHGetSpecialFolderPath(IntPtr.Zero, pathBuilder, PlatformAPI.Folders.CSIDL_MYVIDEO, false);
            if (retval)
            {
                displayItem(pathBuilder.Replace('\\', '/').ToString(), "/img/foldervideo.png", Languages.getText("myvideos"));
            }

            // A fixed-name videos subfolder under the documents folder is added when it exists. If
            // the documents lookup failed, mydPath is "" and the check is made at the root
            // instead.
            String htcmvpath = mydPath + "\\Mes Vidéos";
            if (Directory.Exists(htcmvpath) == true)
            {
                displayItem(htcmvpath.Replace('\\', '/').ToString(), "/img/foldervideo.png", "Mes vidéos (HTC)");
            }

            DirectoryInfo di = new DirectoryInfo(Path.DirectorySeparatorChar.ToString());

            base.SendData("</table>"
                + "<br/><h3>" + HtmlPage.HtmlEncode(Languages.getText("mediafolders")) + " :</h3>"
                + "<table border=\"0\" width=\"100%\">");

            // A root "\Music" folder is listed when present.
            if (Directory.Exists("\\Music") == true)
            {
                displayItem("/Music", "/img/foldermusic.png", "Music");
            }

            // Top-level folders with the Directory and Temporary attributes are treated as storage
            // cards. Each card's direct subfolders are classified by their files. Errors are
            // swallowed per card, so one unreadable card does not stop the others.
            DirectoryInfo[] rootFolders = di.GetDirectories();
            foreach (DirectoryInfo drives in rootFolders)
            {
                try
                {
                    if ((drives.Attributes & (FileAttributes.Directory | FileAttributes.Temporary)) 
                        == (FileAttributes.Directory | FileAttributes.Temporary))
                    {
                        DirectoryInfo rootDir = new DirectoryInfo(drives.FullName);
                        DirectoryInfo[] subFolders = rootDir.GetDirectories();
                        foreach (DirectoryInfo folders in subFolders)
                        {
                            // Only files directly inside each subfolder are counted. The counts
                            // use MIME types from the file extensions.
                            FileInfo[] files = folders.GetFiles();
                            int totalFilesCount = 0;
                            int musicFilesCount = 0;
                            int imageFilesCount = 0;
                            int videoFilesCount = 0;

                            for (int i = 0; i < files.Length; i++)
                            {
                                totalFilesCount++;

                                string mimetype = httpserv.Utils.FileTypes.GetMimeType(files[i].Extension);
                                if (mimetype.StartsWith("image/"))
                                {
                                    imageFilesCount++;
                                }
                                else if (mimetype.StartsWith("video/"))
                                {
                                    videoFilesCount++;
                                }
                                else if (mimetype.StartsWith("audio/"))
                                {
                                    musicFilesCount++;
                                }
                            }

                            // Thresholds are 60% images, then 40% audio, then 40% video, checked
                            // in that order. Failing all three, combined media above 50% gives a
                            // plain folder icon; anything else is left out. For 10 files with 3
                            // images, 2 videos and 1 audio file, 6 > 5 gives the plain icon. An
                            // empty folder is never listed.
                            if (imageFilesCount > 0.6 * totalFilesCount)
                            {
                                displayItem(folders.FullName.Replace('\\', '/'), "/img/folderpicture.png", folders.Name);
                            }
                            else if (musicFilesCount > 0.4 * totalFilesCount)
                            {
                                displayItem(folders.FullName.Replace('\\', '/'), "/img/foldermusic.png", folders.Name);
                            }
                            else if (videoFilesCount > 0.4 * totalFilesCount)
                            {
                                displayItem(folders.FullName.Replace('\\', '/'), "/img/foldervideo.png", folders.Name);
                            }
                            else if (musicFilesCount + imageFilesCount + videoFilesCount > 0.5 * totalFilesCount)
                            {
                                displayItem(folders.FullName.Replace('\\', '/'), "/img/folderclosed.png", folders.Name);
                            }
                        }
                    }
                }
                catch (Exception) { }
            }

            long FreeBytesAvailable = 0;
            long TotalNumberOfBytes = 0;
            long TotalNumberOfFreeBytes = 0;

            // folders at root
            foreach (DirectoryInfo drives in rootFolders)
            {
                // Each card row shows its free and total space. A failure on one card skips only
                // that row.
                try
                {
                    if ((drives.Attributes & (FileAttributes.Directory | FileAttributes.Temporary)) 
                        == (FileAttributes.Directory | FileAttributes.Temporary))
                    {
                        String mDrive = drives.FullName;
                        PlatformAPI.GetDiskFreeSpaceEx(mDrive, ref FreeBytesAvailable, ref TotalNumberOfBytes, ref TotalNumberOfFreeBytes);
                        // Both values are divided as longs before becoming floats, so they are
                        // whole megabytes. With a total of 2048 MB and 512 MB free, used is 1536
                        // MB and ipct is 75.
                        float ftotal = TotalNumberOfBytes / 1048576;
                        float ffree = (TotalNumberOfBytes - TotalNumberOfFreeBytes) / 1048576;
                        int ipct = (int)((ffree / ftotal) * 100f);

                        // The card's link is "My Device" plus its encoded full path with forward
                        // slashes.
                        base.SendData("\n" + @"<tr><td style=""width:350px;""><a href=""My Device" + HtmlPage.UriEncode(drives.FullName.Replace('\\', '/')) + @"/"">");
                        htmlImage("/img/memorycard.png", 48, 48);
                        base.SendData(HtmlPage.HtmlEncode(drives.Name) + "</a>" + "</td>");
                        base.SendData("\n" + @"<td>");
                        showProgressBar(ipct, 1);
                        base.SendData(TotalNumberOfFreeBytes / 1048576 + " " + Languages.getText("mbremaining") + " " + Languages.getText("of") + " " + TotalNumberOfBytes / 1048576 + " " + Languages.getText("mb") + " " + "</td></tr>");
                    }
                }
                catch (Exception) { }
            }
            base.SendData("\n" + "</table>");

            base.SendData("</div>");

            base.SendData("<div style=\"float:left;width:500px;border-color:slategray;border-left-style:solid;border-left-width:0px;padding:5px 5px 5px 5px;\">");

            base.SendData("<h3>" + HtmlPage.HtmlEncode(Languages.getText("otherfeatures")) + " :</h3>");
            base.SendData("<table border=\"0\" width=\"100%\">");

            if (Settings.enableRegistry == true)
            {
                base.SendData("\n" + @"<tr><td colspan=""2"" style=""font-size:20px;""><a href=""/regedit/"">");
                htmlImage("/img/registry.png", 64, 64);
                base.SendData(Languages.getText("registryeditor") + "</a>" + "</td></tr>");
            }

            // The remote-control entry links to the XBAP version only for a premium IE session
            // with evaluation activated. Otherwise it uses the HTML page.
            String remoteControlLink = "/remotecontrol/";
            if (shouldLoadXbap(request) == true && Settings.isEvalActivated())
            {
                remoteControlLink = "/RemoteControl.xbap";
            }
            base.SendData("\n" + @"<tr><td colspan=""2"" style=""font-size:20px;""><a href=""" + remoteControlLink + @""">");
            htmlImage("/img/remotecontrol.png", 64, 64);
            base.SendData(HtmlPage.HtmlEncode(Languages.getText("remotecontrol")) + "</a>" + "</td></tr>");

            // The messaging entry appears only when a phone radio is present. When there are
            // unread messages, the count replaces "XX" in the localized text.
            if (SystemState.PhoneRadioPresent == true)
            {
                String sms = "&nbsp;";
                if (SystemState.MessagingSmsUnread > 0)
                {
                    sms = "<span style=\"font-weight:bold;color:#004488;\">" + HtmlPage.HtmlEncode(Languages.getText("nbunreadsms").Replace("XX", SystemState.MessagingSmsUnread.ToString())) + "</span>";
                }
                base.SendData("\n" + @"<tr><td style=""width:350px;font-size:20px;""><a href=""/messaging/"">");
                htmlImage("/img/messaging.png", 64, 64);
                base.SendData(HtmlPage.HtmlEncode(Languages.getText("textmessaging")) + "</a>" + "</td><td>" + sms + "</td></tr>");
            }

            base.SendData("</table>");

            base.SendData("<br/><h3>" + HtmlPage.HtmlEncode(Languages.getText("browsefs")) + " :</h3>"
                + "<table border=\"0\" width=\"100%\">");

            try
            {
                // The same calculation as for the cards, run for the root "\". A failure drops
                // this whole block, including the FTP link.
                PlatformAPI.GetDiskFreeSpaceEx("\\", ref FreeBytesAvailable, ref TotalNumberOfBytes, ref TotalNumberOfFreeBytes);
                float ftotalp = TotalNumberOfBytes / 1048576;
                float ffreep = (TotalNumberOfBytes - TotalNumberOfFreeBytes) / 1048576;
                int ipctp = (int)((ffreep / ftotalp) * 100f);

                base.SendData("\n" + @"<tr><td style=""width:200px;""><a href=""My Device/"">");
                htmlImage("/img/device.png", 48, 48);
                base.SendData(myDevice + "</a>" + "</td>");
                base.SendData("\n" + @"<td>");
                showProgressBar(ipctp, 1);
                base.SendData("<br/>" + TotalNumberOfFreeBytes / 1048576 + " " + Languages.getText("mbremaining") + " " + Languages.getText("of") + " " + TotalNumberOfBytes / 1048576 + " " + Languages.getText("mb") + " " + "</td></tr>");
                // The FTP shortcut opens the device root with view=ftp, relative to the current
                // page.
                base.SendData("<tr><td colspan=\"2\"><a href=\"My%20Device/?view=ftp\">"); htmlImage("/img/ftp.png", 48, 48); base.SendData(Languages.getText("openftp") + "</a></td></tr></table>");
            }
            catch (Exception) { }

            base.SendData("</div>");

            base.SendData("</div>");
            base.SendData("<div style=\"clear:both;\"></div>");
            base.SendData("<div class=\"separator\" style=\"margin-top:8px;margin-bottom:0px;\">&nbsp;</div>");
            base.SendData("<div style=\"margin: 10px 10px 10px 10px;\">");

            int ibat = -1;

            PlatformAPI.SYSTEM_POWER_STATUS_EX2 sps = new PlatformAPI.SYSTEM_POWER_STATUS_EX2();
            // The EX2 structure's size is passed so the call knows how much it may fill. The true
            // argument asks for a fresh reading.
            PlatformAPI.GetSystemPowerStatusEx2(sps, (UInt32)Marshal.SizeOf(sps), true);
            ibat = sps.BatteryLifePercent;
            if (ibat != -1)
            {
                base.SendData("\n" + "<h3>" + HtmlPage.HtmlEncode(Languages.getText("batterylevel")) + " :</h3>");
                showProgressBar(ibat, 0);

                if (Settings.enableSleepTimeout == true)
                {
                    // The localized text contains the two-character sequence \n, which becomes a
                    // line break. NNN is replaced by the sleep timeout.
                    base.SendData("<br/><div style=\"width: 650px;\"><b>" + HtmlPage.HtmlEncode(Languages.getText("information")) + ":</b><br/>"
                         + HtmlPage.HtmlEncode(Languages.getText("batteryinfo")).Replace("\\n", "<br/>\n").Replace("NNN", Settings.sleepTimeout.ToString()) + "</div>");
                }
            }

            base.SendData("</div>");

            base.SendData("<div class=\"separator\" style=\"margin-top:8px;margin-bottom:0px;\">&nbsp;</div>");

            base.SendData("<a target=\"_blank\" href=\"http://www.vendor-site.example/windows_mobile_wifi_remote_access/?version=" + Settings.VERSION + "\">"
                + "<p style=\"padding:4px 4px 4px 4px;margin: 0 0 0 0;\">" + Languages.getText("updatetitle") + "</p>"
                + "</a>");
        }

        /// <summary>
        /// Draws a 200px orange gauge whose fill is pct*2 pixels wide, so 0 to 100 maps to 0 to
        /// 200px, and 75 gives 150px. Style 0 puts the percentage before the gauge. Any other style
        /// overlays the "pctused" text, with PCT replaced, on the gauge itself.
        /// </summary>
        public void showProgressBar(int pct, int style)
        {
            if (style == 0)
            {
                base.SendData("<div style=\"float:left;font-size:14px;height:16px;\">"
                + pct + " %&nbsp;</div>"
                + "<div style=\"border-color:orange;border-width:1px;border-style:solid;font-size:0px;background-repeat:repeat-x;float:left;display:inline;width:200px;height:16px;background-color:#FFEEDD;\"><div style=\"float:left;display:inline;background-color:orange;background-image:url('/img/gauge.png'); width:" + pct * 2 + "px;height:16px;\"></div></div> ");
            }
            else
            {
                base.SendData("<div style=\"position:relative;border-color:orange;border-width:1px;border-style:solid;font-size:0px;background-repeat:repeat-x;float:left;display:inline;width:200px;height:16px;background-color:#FFEEDD;\">"
                    + "<div style=\"float:left;display:inline;background-color:orange;background-image:url('/img/gauge.png'); width:" + pct * 2 + "px;height:16px;\"></div>"
                    + "<span style=\"position:absolute;display:block;top:1px;left:0px;width:200px;text-align:center;font-size:12px;\">" + Languages.getText("pctused").Replace("PCT", pct.ToString()) + "</span>"
                    + "</div> ");
            }
        }

        /// <summary>
        /// Returns the extension, including the dot, that follows the last dot, so "song.mp3" gives
        /// ".mp3" and "archive.tar.gz" gives ".gz".
        /// </summary>
        public String getFileExt(String filename)
        {
            int dotPosition = filename.LastIndexOf('.');
            if (dotPosition != -1)
            {
                return filename.Substring(dotPosition);
            }
            else
            {
                // A name with no dot yields null, and that null is passed straight on to the
                // MIME-type and icon lookups.
                return null;
            }
        }
    }
}
