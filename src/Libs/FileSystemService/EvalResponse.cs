/*
 * Renders an HTML page that explains the basic version and points the user to an external
 * registration address. Send writes the page piece by piece through SendData: the document start
 * with stylesheet and script, a header with the home icon, the localized messages with a link, a
 * back-to-menu link, and then a hidden image whose onload replaces the current page with that same
 * address. The address combines the OEM and platform strings from PlatformDetection, the Settings
 * id, key and version, and the request's returnurl and host.
 */
using httpserv;
using httpserv.Responses;

using Util;

namespace FileSystemService
{
    class EvalResponse : Response
    {
        private bool isDesktopIE6;
        public bool error = false;

        public EvalResponse(HttpRequest request) : base(request)
        {
            this.encoding = "utf-8";
        }



        /// <summary>
        /// In IE6 mode the image is drawn by a span whose AlphaImageLoader filter scales it to w by
        /// h. Otherwise a plain img tag takes the same size, for example 64 by 64 for the header
        /// icon.
        /// </summary>
        private void htmlImage(string img, int w, int h)
        {
            if (isDesktopIE6)
                SendData(@"<span style=""line-height:1px;display:inline-block;vertical-align:middle;filter:progid:DXImageTransform.Microsoft.AlphaImageLoader(src='" + img + @"', sizingMethod='scale');width:" + w + "px;height:" + h + @"px;""></span>");
            else
                SendData(@"<img src=""" + img + @""" style=""width:" + w + "px;height:" + h + @"px;"">");        
        }

        public override bool Send()
        {
            SendData(HtmlPage.docStart1);
            SendData(@"<link rel=""stylesheet"" type=""text/css"" href=""/style2.css"">");
            SendData(@"<script type=""text/javascript"" src=""/common.js""></script>");
            SendData(@"<title>WIFI Remote Access</title>");
            SendData(HtmlPage.docStart2);

            SendData(@"<div class=""header""><h1>");
            htmlImage("/img/homeicon.png", 64, 64);
            SendData("" + Languages.getText("appname") + "</h1></div>");
            SendData("<div class=\"separator\">&nbsp;</div>");

            SendData(@"<div style=""margin:5px 5px 5px 5px;"">");

            string url = "http://www.remote-access.example/wra/?device=" + PlatformDetection.getOemInfo() + "&devicetype=" + PlatformDetection.getPlatform().ToString() + "&id=" + Settings.id + "&key=" + Settings.getKey() + "&version=" + Settings.VERSION + "&returnurl=" + HtmlPage.UriDataEncode(request.AllParams["returnurl"]) + "&host=" + HtmlPage.UriDataEncode(request.host);

            SendData(@"<p style=""font-size:22px;"">" + Languages.getText("basicversionmsg1") + @"</p>");
            SendData(@"<p style=""font-size:18px;"">");
            SendData(@"<a style=""text-decoration:underline;"" href=""" + url + @""">");
            SendData(Languages.getText("basicversionmsg2"));
            SendData(@"</a></p>");
            SendData(@"<br/><br/><a href=""/fs/"">" + HtmlPage.HtmlEncode(Languages.getText("backtomenu")) + @"</a></div>");

            // Connexion en arrière plan pour enregistrer la connection au service WIFI
            SendData(@"<img style=""width:1px; height:1px;"" onload=""document.location.replace('" + url + @"');"" src=""http://www.remote-access.example/wra/blank.png""/>");

            SendData(HtmlPage.docEnd);

            return true;
        }
    }
}
