/*
 * Fetches remote files into a local folder, either once per URL with a cookie header or by
 * refreshing a local copy when the server reports a newer last-modified time. DownloadFile maps
 * the URL to a local path through Locations and returns that path as a file URI. UpdateFile asks
 * WebUtils whether the file exists and when it was last modified, then downloads it, and returns
 * whether a download happened.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using log4net;

namespace MelvoVia.DataAccess
{
    public class FileDownloader
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string DownloadFile(string url, string imagesFolder, string cookieString)
        {
            try
            {
                string localImagePath = Locations.CreateLocalPathFromUrl(imagesFolder, url);
                // An existing file at the mapped path is reused as it is, with no request sent and
                // no check of its age or size.
                if (!System.IO.File.Exists(localImagePath))
                {
                    using (var client = new WebClient())
                    {
                        client.Headers[HttpRequestHeader.Cookie] = cookieString;
                        client.DownloadFile(url, localImagePath);
                    }
                }

                return new Uri(localImagePath).AbsoluteUri;
            }
            catch { }

            // Any exception, including one from path mapping, is swallowed, so the caller gets the
            // original remote URL back instead of a file URI.
            return url;
        }

        public static async Task<bool> UpdateFile(string onlineUrl, string localPath, long minLength)
        {
            try
            {
                if (onlineUrl.Contains("Chrome"))
                {
                    bool fileExists = await WebUtils.FileExistsAsync(onlineUrl);
                    if (!fileExists && onlineUrl.Contains("Chrome"))
                    {
                        // Runs only when the probe reports the file missing; for example
                        // ".../Chrome.120/x" becomes ".../Chrome/x" by dropping the dot-and-digits
                        // part before the slash.
                        string pattern = @"Chrome\.\d+\/";
                        string replacement = "Chrome/";
                        onlineUrl = System.Text.RegularExpressions.Regex.Replace(onlineUrl, pattern, replacement);
                    }
                }

                DateTime? lastModified = await WebUtils.GetLastModifiedDateAsync(onlineUrl);
                if (lastModified.HasValue)
                {
                    if (System.IO.File.Exists(localPath))
                    {
                        FileInfo info = new FileInfo(localPath);
                        // A copy shorter than minLength is deleted and downloaded again whatever
                        // its date; with minLength 0 nothing is deleted.
                        if (info.Length < minLength)
                        {
                            System.IO.File.Delete(localPath);
                        }
                        else
                        {
                            DateTime localLastModified = System.IO.File.GetLastWriteTimeUtc(localPath);
                            // Equal timestamps count as current, so no download is made.
                            if (localLastModified >= lastModified.Value)
                            {
                                // Local file is up-to-date
                                log.Info("Local file '" + localPath + "' is up-to-date. No need to download.");
                                return false;
                            }
                        }
                    }

                    // File does not exist locally or is outdated: download it
                    log.Info("Downloading file '" + onlineUrl + "' to '" + localPath + "'");
                    await WebUtils.DownloadAsync(onlineUrl, localPath).ConfigureAwait(false);
                    log.Info("File has been downloaded to '" + localPath + "'");
                    return true;
                }
                else
                {
                    // Without a server date nothing is downloaded, even when no local copy exists.
                    log.Error("Could not retrieve last modified date for '" + onlineUrl + "'.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                log.Error("An error occurred during file update: " + ex.Message);
                // Only the message is logged, and false here looks the same to callers as an
                // up-to-date file.
                return false;
            }
        }
    }
}
