using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading.Tasks;

namespace MelvoVia.DataAccess
{
    public static class WebUtils
    {
        /// <summary>
        /// Sends a HEAD request, so only the headers are fetched. A non-2xx status or any
        /// exception, including the timeout, gives false.
        /// </summary>
        public static async Task<bool> FileExistsAsync(string url)
        {
            using (var client = new HttpClient())
            {
                try
                {
                    // Timeout has to be set before the first request is sent on this client.
                    client.Timeout = TimeSpan.FromSeconds(10);

                    var request = new HttpRequestMessage(HttpMethod.Head, url);
                    var response = await client.SendAsync(request);
                    return response.IsSuccessStatusCode;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public static async Task<DateTime?> GetLastModifiedDateAsync(string fileUrl)
        {
            using var httpClient = new HttpClient();
            var indexOfLastSlash = fileUrl.LastIndexOf("/");
            var directoryPath = fileUrl.Substring(0, indexOfLastSlash + 1);
            try
            {
                var response = await httpClient.GetAsync(directoryPath);
                response.EnsureSuccessStatusCode();  // throws if not 200-299

                var content = await response.Content.ReadAsStringAsync();

                // Now parse the HTML for the last modification date
                // The regex pattern is based on a typical Apache HTML index page.
                var fileName = Path.GetFileName(fileUrl);
                // Matches a date such as "3/14/2021 10:05 PM" followed later by the escaped file
                // name with no other date between them. Singleline lets the gap cross line breaks,
                // so the date of the file's own entry wins.
                string pattern = @"(\d{1,2}/\d{1,2}/\d{4}\s+\d{1,2}:\d{2} [AP]M)(?:(?!\d{1,2}/\d{1,2}/\d{4}).)*?" + Regex.Escape(fileName);
                var match = Regex.Match(content, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);

                // TryParse uses the current culture, so the order of day and month depends on it.
                if (match.Success && DateTime.TryParse(match.Groups[1].Value, out DateTime lastModified))
                {
                    return lastModified;
                }
            }
            catch (HttpRequestException e)
            {
                // Handle errors
                Console.WriteLine($"An error occurred: {e.Message}");
            }

            return null;  // If we reach here, either there's an error or we couldn't parse the date
        }

        /// <summary>
        /// new Uri throws UriFormatException for relative or malformed strings.
        /// </summary>
        public static Task DownloadAsync(string requestUri, string filename)
        {
            if (requestUri == null)
            {
                throw new ArgumentNullException(nameof(requestUri));
            }

            return DownloadAsync(new Uri(requestUri), filename);
        }

        public static async Task DownloadAsync(Uri requestUri, string filename)
        {
            if (filename == null)
            {
                throw new ArgumentNullException(nameof(filename));
            }

            using (HttpClient httpClient = new HttpClient())
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, requestUri))
                {
                    int bufferSize = 4096;
                    using (Stream contentStream = await (await httpClient.SendAsync(request)).EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
                    {
                        // FileMode.Create overwrites an existing file. The last argument turns on
                        // asynchronous file I/O for CopyToAsync.
                        using (Stream stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize, true))
                        {
                            await contentStream.CopyToAsync(stream);
                        }
                    }
                }
            }
        }
    }
}
