/*
 * Builds the file-system paths the product uses, most of them under a per-user application-data
 * folder named after the product, and creates each folder when its property is read. The product
 * name is static shared state. SetProductName should run before any path is read, because every
 * path is recomputed from the name on each access. Cache and log folders include today's date, so
 * they change at midnight. Helper methods pick unused file, folder and numbered names, map a URL
 * to a local cache path, choose an image folder and empty a folder.
 */
using MelvoVia.DataModel.Browser;
using System;
using System.Collections.Generic;
using System.IO;


namespace MelvoVia.DataAccess
{
    public static class Locations
    {
        static string productName = "MelvoVia";
        /// <summary>
        /// Changes the name every later path is built from; folders already created under the old
        /// name stay where they are.
        /// </summary>
        public static void SetProductName(string productName)
        {
            Locations.productName = productName;
        }


        public static String ProductName
        {
            get
            {
                return productName;
            }
        }
        public static String ProjectsFolder
        {
            get
            {
                String path = Path.Combine(AppDataProductFolder, "Projects");
                // Directory.CreateDirectory does nothing when the folder exists, so every getter
                // here can be read repeatedly.
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string DriversFolder
        {
            get
            {
                var path = Path.Combine(AppDataProductFolder, "Drivers");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static String LogsFolder
        {
            get
            {
                // Logs go to one subfolder per day, named yyyy-MM-dd from the local date, so
                // reading this after midnight gives a new folder.
                String path = Path.Combine(AppDataProductFolder, "Logs", String.Format("{0:yyyy-MM-dd}", DateTime.Today));
                Directory.CreateDirectory(path);
                return path;
            }
        }


        public static string ChromedriverFolder
        {
            get
            {
                var major = GetMajorBrowserVersion(WebBrowserType.Chrome);
                // GetMajorBrowserVersion returns the same fixed number for every browser type, so
                // the Chrome.N subfolder is used. With 0 or less, Path.Combine with an empty part
                // would give DriversFolder itself.
                var subfolder = major>0 ? $"Chrome.{major}" : "";
                var path = Path.Combine(DriversFolder, subfolder);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string ChromedriverPath
        {
            get
            {
                // The version folder is created through ChromedriverFolder, but the driver file
                // itself is not created.
                return Path.Combine(ChromedriverFolder, "chromedriver.exe");
            }
        }

        public static string GeckodriverPath
        {
            get
            {
                // The gecko driver sits directly in DriversFolder with no version subfolder.
                return Path.Combine(DriversFolder, "geckodriver.exe");
            }
        }

        public static string ChromedriverUrl
        {
            get
            {
                var major = GetMajorBrowserVersion(WebBrowserType.Chrome);
                // Uses the same major number and Chrome.N naming as ChromedriverFolder, so the URL
                // and the local folder stay paired.
                var subfolder = major > 0 ? $"/Chrome.{major}" : "";


                return $"https://www.vendor.example/downloads/drivers{subfolder}/chromedriver.exe";
            }
        }

        public static string GeckodriverUrl
        {
            get
            {
                return "https://www.vendor.example/downloads/drivers/geckodriver.exe";
            }
        }


        private static int GetMajorBrowserVersion(WebBrowserType browserType)
        { 
            // The browser type is not consulted; every call gives this value.
            return 137;

        }

        public static String DefaultProjectsFolder
        {
            get
            {
                String path = Path.Combine(ProjectsFolder, "Default Domain Projects");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static String ImagesFolder
        {
            get
            {
                // Images go under the user's Pictures folder rather than application data.
                String path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), ProductName);
                Directory.CreateDirectory(path);
                return path;
            }
        }
        #region Temp folders

        public static String AppDataProductFolder
        {
            get
            {
                String path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductName);
                Directory.CreateDirectory(path);

                return path;
            }
        }
        public static String UpdatesFolder
        {
            get
            {
                String path = Path.Combine(Path.Combine(AppDataProductFolder, "TemporaryData"), "Updates");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static String UpdatesFolderInfoFile
        {
            get
            {
                return Path.Combine(UpdatesFolder, "latestversion.xml");
            }
        }

        public static String CacheFolder
        {
            get
            {
                // Cache folders are per day under TemporaryData. DataCacheFolder,
                // ImagesCacheFolder, SnapshotsCacheFolder and TestsFolder all sit below this one,
                // so each day starts a fresh set.
                String path = Path.Combine(Path.Combine(AppDataProductFolder, "TemporaryData"), DateTime.Today.ToString("yyyy-MM-dd"));
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static String DataCacheFolder
        {
            get
            {
                String path = Path.Combine(CacheFolder, "Data");
                Directory.CreateDirectory(path);
                return path;
            }
        }


        public static String ImagesCacheFolder
        {
            get
            {
                String path = Path.Combine(CacheFolder, "Images");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static String SnapshotsCacheFolder
        {
            get
            {
                String path = Path.Combine(ImagesCacheFolder, "Snapshots");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static String TestsFolder
        {
            get
            {
                String path = Path.Combine(CacheFolder, "Tests");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        #endregion

        public static String ProductSettingsFolder
        {
            get
            {
                String path = Path.Combine(AppDataProductFolder, "Settings");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static String ProductSettingsFile
        {
            get
            {
                // The file name is the current product name followed by .Settings.xml.
                var name = ProductName + ".Settings.xml";
                return Path.Combine(ProductSettingsFolder, name);
            }
        }

        public static String ProxiesFile
        {
            get
            {
                var name = "Proxy.txt";
                return Path.Combine(ProductSettingsFolder, name);
            }
        }

        public static string RecentProjectsPage
        {
            get
            {
                var fileName = "recentprojects.html";
                return Path.Combine(ProductSettingsFolder, fileName);
            }
        }

        public static String ChromeExtensionsFolder
        {
            get
            {
                // The backslash in the literal adds two levels, Extensions and Chrome, using the
                // Windows separator.
                string path = Path.Combine(AppDataProductFolder, "Extensions\\Chrome");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        #region Locations methods


        public static String GetNewFilename(String folder, String defaultName, String extension)
        {


            int i = 0;
            // A leading dot is dropped so both "csv" and ".csv" work. Trace: folder, "report",
            // ".csv" gives report.csv, then report1.csv and report2.csv while earlier names exist.
            // A null extension concatenates as empty, giving "report.".
            extension = (extension != null && extension.StartsWith(".")) ? extension.Remove(0, 1) : extension;
            String fileName = Path.Combine(folder, defaultName + "." + extension);
            while (File.Exists(fileName))
            {
                i++;
                fileName = Path.Combine(folder, defaultName + i.ToString() + "." + extension);
            }

            // Only the name is chosen; no file is created.
            return fileName;

        }

        public static String GetNewDirectory(String folder, String defaultName)
        {


            int i = 0;

            String candidate = Path.Combine(folder, defaultName);
            // Uses the same scheme as GetNewFilename (name, name1, name2 and so on); the folder is
            // not created.
            while (Directory.Exists(candidate))
            {
                i++;
                candidate = Path.Combine(folder, defaultName + i.ToString());
            }
            return candidate;

        }

        public static String GetNewNumericFolder(String path)
        {
            // The #0000 format pads to four digits: 1 becomes 0001 and 12 becomes 0012, while
            // 10000 and above print in full.
            string formatOfDigits = "#0000";
            int number = 0;
            String folder = "";


            // Numbering starts at 1 because number is incremented before the first check. The loop
            // stops at the first number with no existing folder under path\yyyy-MM-dd.
            do
            {
                number++;
                folder = Path.Combine(Path.Combine(path, DateTime.Today.ToString("yyyy-MM-dd")), number.ToString(formatOfDigits));

            } while (Directory.Exists(folder));


            // Unlike GetNewFilename and GetNewDirectory, this method creates the chosen folder
            // before returning it.
            Directory.CreateDirectory(folder);
            return folder;

        }

        public static String CreateLocalPathFromUrl(string localFolder, string url)
        {
            Uri uri = new Uri(url);
            var currentFolder = new Uri(localFolder)?.ToString();
            // The colon before a port and the ? and & of the query are replaced with dots. The
            // port only appears when Authority includes it, meaning it is not the scheme's
            // default. A path that names a folder gets the file name index.html. A path that leads
            // out of the host's folder throws.
            Uri path = new Uri(currentFolder + '/' + uri.Authority.Replace(':', '.') + uri.LocalPath
                      + ((string.IsNullOrEmpty(uri.Query)) ? (uri.LocalPath.EndsWith("/") ? "index.html" : "") : uri.Query.Replace('?', '.').Replace('&', '.')));

            string hostFolder = Path.GetFullPath(Path.Combine(localFolder, uri.Authority.Replace(':', '.')));
            // The separator is appended so a sibling folder sharing the prefix, such as
            // example.com.8080x, doesn't count as inside the host folder.
            if (!Path.GetFullPath(path.LocalPath).StartsWith(hostFolder + Path.DirectorySeparatorChar))
                throw new ArgumentException("The URL leads out of the folder " + localFolder, nameof(url));

            // Only the parent folder is created; the file at the returned path is left for the
            // caller to write.
            Directory.CreateDirectory(new FileInfo(path.LocalPath).DirectoryName);

            return path.LocalPath;
        }

        public static string GetPermanentImageDirectory(MelvoVia.DataModel.Wrapper.ImageLocation imageLocation, bool keepImageNames, string dataFile)
        {
            string path = "";

            switch (imageLocation)
            {
                case DataModel.Wrapper.ImageLocation.ProejctFolder:
                    path = Path.Combine(Path.GetDirectoryName(dataFile), Path.GetFileNameWithoutExtension(dataFile) + "_files");
                    Directory.CreateDirectory(path);
                    break;

                case DataModel.Wrapper.ImageLocation.Library:
                    path = ImagesFolder;

                    break;
            }

            // When names aren't kept, each call returns a new dated, numbered subfolder under the
            // chosen location, already created. Any other location value leaves path empty.
            if (!keepImageNames)
            {
                path = GetNewNumericFolder(path);

            }

            return path;
        }

        public static void ClearFolder(String folderName)
        {
            // Empties the folder but keeps the folder itself. Any failure, including a missing
            // folder, is swallowed by the outer catch.
            try
            {
                DirectoryInfo dir = new DirectoryInfo(folderName);

                foreach (FileInfo fi in dir.GetFiles())
                {
                    try
                    {
                        // A file that can't be deleted, such as a locked one, is skipped silently
                        // and the loop goes on.
                        fi.Delete();
                    }
                    catch
                    { }
                }

                foreach (DirectoryInfo di in dir.GetDirectories())
                {
                    // Subfolders are emptied first because DirectoryInfo.Delete without recursion
                    // fails on a non-empty folder. If anything inside stays, that folder stays
                    // too.
                    ClearFolder(di.FullName);
                    try
                    {
                        di.Delete();
                    }
                    catch
                    { }
                }


            }
            catch
            { }
        }
        #endregion
        #region Licensing
        public static String LicenseFile
        {
            get
            {
                String path = Path.Combine(AppDataProductFolder, "Licensing");
                Directory.CreateDirectory(path);


                // Only the Licensing folder is created; the license file itself is not, and its
                // name is joined with a literal backslash.
                return path + "\\license.txt";
            }
        }
        #endregion
    }



}
