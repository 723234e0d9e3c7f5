/*
 * Writes an HTML start page listing recent projects to a fixed settings path and returns that
 * path, or logs any failure and returns null. With an empty recent-project list, the page only
 * redirects to a tutorial. Otherwise it adds an upgrade notice when VersionManagement reports a
 * newer version, then one thumbnail card for each project that passes the checks. Each card's
 * script sends commands to a local server on the port given to GetRecentProjectsPage(int); the
 * port is kept in a static field so the parameterless overload can rebuild the page later.
 * Thumbnails are shrunk and embedded as base64 PNG data.
 */
using MelvoVia.DataModel.ApplicationSettings;
using MelvoVia.DataModel.Wrapper;
using MelvoVia.Utilities;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.OleDb;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using log4net;

namespace MelvoVia.DataAccess
{
    public class StartupPageGenerator
    {
        /// <summary>
        /// Last port passed in; 0 means no port is known yet. The field is static, so it is shared
        /// across all callers and threads.
        /// </summary>
        private static int currentPort = 0;
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetRecentProjectsPage()
        {
            // Without a remembered port, no page is written and null is returned.
            if (currentPort > 0)
            {
                return GetRecentProjectsPage(currentPort);
            }
            return null;
        }

        public static string GetRecentProjectsPage(int port)
        {
            // The port is stored before anything can fail, so even a failed build sets the port
            // the parameterless overload reuses.
            currentPort = port;
            try
            {
                List<RecentProject> recentProjects = AppSettingsAccess.Read().RecentProjects;

                string htmlMarkup = "";
                // Only a list that exists and is empty takes the redirect page.
                if (recentProjects != null && recentProjects.Any() == false)
                {
                    htmlMarkup = @"<html>
                    <head>
                    <title>Data Toolbar</title>
                    <meta http-equiv=""refresh"" content=""0; URL=http://www.vendor.example/tutorial.html"">
                    <meta name=""keywords"" content=""automatic redirection"">
                    </head >
                    <body>
                    </body>
                    </html>";
                }
                else
                {

                htmlMarkup = @"
                    <!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd"">
                    <html xmlns=""http://www.w3.org/1999/xhtml"">

                    <head>
                    <meta content=""en-ca"" http-equiv=""Content-Language"" />
                    <meta content=""text/html; charset=utf-8"" http-equiv=""Content-Type"" />
                    <title>Data Toolbar - Recent Projects</title>
                                    <style type=""text/css"">

                    html{font-family:sans-serif;-ms-text-size-adjust:100%;-webkit-text-size-adjust:100%}
                    a{
                        text-decoration:none;
	                    display:block;
                    }
                    a:hover 
                    {
                        text-decoration:underline;
                    }
                    div.float {
                      float: left; 
                      padding:20px;
                    }  
                    div.float p {
                       text-align: center;
                    }   
                    img.thumbnail {
	                    border-style: solid;
	                    border-width: 1px;
                    }
                    div.container {
	                    padding-left: 100px;
	                    padding-right: 70px;
	                    padding-top: 10px;
                        clear:both;
                 }
                    .siteitem {
	                    width: 160px;
	                    height: 120px;
                    }
                    .title {
                        display: block;
                        height: 23px;
                        overflow: hidden;
                        padding-top: 8px;
                        text-align: center;
                        text-overflow:ellipsis;

                    }
                    .upgrade {
                    background-color: gold ;
                    padding: 2px;

                    </style>
                    <script>
                       sendHttpCommand = function (command, parameter) {
                            var server = ""localhost:"" + " + port + @";
                            var image = new Image(1, 1);
                            image.onerror = function() { showerror(); };
                            image.src = formatCommand(command, parameter);

                            function formatCommand(command, parameter) {
                                return ""http://"" + server + ""/dummy.gif?command="" + command + ""&parameter="" + parameter + ""&timestamp="" + new Date().getTime();
                            }
        
                            function showerror() {
                                // Display the most likely reason for an error 
                                console.log(""MelvoVia local server is not running "" + server);
                            }
                        }
                    </script>

                    <link href=""http://cdnjs.cloudflare.com/ajax/libs/toastr.js/2.0.2/css/toastr.min.css"" rel=""stylesheet""/>
                    </head>
                    <body>
                    <script src=""https://ajax.googleapis.com/ajax/libs/jquery/1.9.1/jquery.min.js""></script>
                    <script src=""http://cdnjs.cloudflare.com/ajax/libs/toastr.js/2.0.2/js/toastr.min.js""></script> ";

                 var versionManagement = new VersionManagement();
                 var latestVersionInfo = versionManagement.GetNextVersionInfo();
                 var currentVersionInfo = versionManagement.GetUpgradeInfo();

                // The notice needs both a newer version and current-version info. A version string
                // that won't parse throws from GetNextVersionInfo and reaches the outer catch, so
                // no page is written.
                if (latestVersionInfo != null && currentVersionInfo != null)
                {
                    // Values from the downloaded version file are HTML-encoded before going into
                    // the markup.
                    htmlMarkup += Environment.NewLine + $@" <div class=""upgrade""><a style=""text-align:center;"" href=""{WebUtility.HtmlEncode(latestVersionInfo.DownloadUrl)}"">You have got version {WebUtility.HtmlEncode(currentVersionInfo.CurrentVersion)} of Data Toolbar for Chrome and Firefox. Updated version {WebUtility.HtmlEncode(latestVersionInfo.LatestVersion)} is now available.</a> </div> ";

                }


                htmlMarkup += @"<h2 style=""text-align:center;"">Recent Projects</h2>
                    <div class=""container"">";


                // The same size is used both to shrink each thumbnail and in its card's style.
                int width = 142;
                int height = 120;
                foreach (RecentProject p in recentProjects)
                {
                   
                    // The thumbnail is the PNG beside the project file with the same base name, so
                    // C:\p\shop.proj gives C:\p\shop.png.
                    var imageFileName = p.ProjectFile.Replace(Path.GetExtension(p.ProjectFile), ".png");

                    string projectFileUri = new Uri(p.ProjectFile).AbsoluteUri;

                    // A project gets a card only if its thumbnail exists, it has at least one data
                    // tag across all its templates' data groups, and its start URL has a host.
                    // Other projects are skipped.
                    if (File.Exists(imageFileName))
                    {
                        var proj = ProjectAccess.Read(p.ProjectFile);

                        if (proj.GetTemplates().SelectMany(t => t.DataGroups.SelectMany(dg => dg.DataTags)).Any())
                        {
                            // CreateBase64Image returns null on failure, which leaves this data
                            // URI with no payload rather than stopping the page.
                            var base64image = "data:image/png;base64," + CreateBase64Image(imageFileName, width, height);
                            var startUrlHost = new Uri(proj.StartUrl).Host;

                            var displayedProjectName = PathHelper.ShortenPath(p.ProjectFile, 60);

                            if (!String.IsNullOrEmpty(startUrlHost))
                            {

                                // Doubled braces emit literal { } around the onclick body. Values
                                // inside the script's string literals go through JsStringEncode,
                                // and values in HTML text or attributes go through HtmlEncode.
                                htmlMarkup += String.Format(
                                @"<div class=""float "" style=""width:{4}px, height:{5}px"">
                        <a href=""javascript:"" onclick=""{{sendHttpCommand('openproject','{0}'); toastr.info('Loading project {6}');}}"" title=""{3}"" >
                        <img src=""{1}"" 
                        class=""thumbnail siteitem""/><br />
                        <p class=""siteitem title""> {2} </p>
                        </a>
                        </div>", JsStringEncode(projectFileUri), base64image, WebUtility.HtmlEncode(startUrlHost), WebUtility.HtmlEncode(displayedProjectName), width, height, JsStringEncode(startUrlHost));
                            }
                        }
                    }

                }
                htmlMarkup += @"
                </div>
                 <div class=""container"">
                <a style=""text-align:center;"" href=""http://www.vendor.example/tutorial.html"">Tutorial</a>
                </div>
                </body>

                </html>";
                }


                // Overwrites the previous page each time; the path is read again to return it.
                File.WriteAllText(Locations.RecentProjectsPage, htmlMarkup);



                return Locations.RecentProjectsPage;
            }
            catch (Exception e)
            {
                log.Error(e);
                return null;
            }
        }

        private static string JsStringEncode(string value)
        {
            if (value == null)
                return "";
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c < 128 && char.IsLetterOrDigit(c))
                    sb.Append(c);
                else
                    sb.AppendFormat("\\u{0:x4}", (int)c);
            }
            return sb.ToString();
        }

        private static string CreateBase64Image(String fileName, int width, int height)
        {

            try
            {


                // The three using blocks dispose the source image, the resized bitmap and the
                // stream even when saving fails; any failure returns null.
                using (Image image = Image.FromFile(fileName))
                using (Image newImage = ResizeImage(image, width, height))
                using (MemoryStream stream = new MemoryStream())
                {

                    newImage.Save(stream, System.Drawing.Imaging.ImageFormat.Png);

                    // Convert Image to byte[]
                    byte[] imageBytes = stream.ToArray();

                    // Convert byte[] to Base64 String
                    return Convert.ToBase64String(imageBytes);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Stretches the whole source to exactly width by height, so the aspect ratio isn't kept:
        /// 1280x960 becomes 142x120. The caller owns the returned bitmap and must dispose it.
        /// </summary>
        public static Bitmap ResizeImage(Image image, int width, int height)
        {
            var destRect = new Rectangle(0, 0, width, height);
            var destImage = new Bitmap(width, height);

            // Copies the source DPI so the new bitmap reports the same resolution.
            destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);

            using (var graphics = Graphics.FromImage(destImage))
            {
                // SourceCopy overwrites destination pixels instead of blending with them.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                using (var imageAttributes = new System.Drawing.Imaging.ImageAttributes())
                {
                    // TileFlipXY mirrors the image at its edges during sampling, so the bicubic
                    // filter doesn't blend a faint border into the outer pixels.
                    imageAttributes.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                    graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, imageAttributes);
                }
            }

            return destImage;
        }
    }
}
