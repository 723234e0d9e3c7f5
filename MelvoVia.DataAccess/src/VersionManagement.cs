/*
 * Tracks whether a newer version of the application exists. UpgradeInfo is read from
 * UpgradeInfo.xml beside the running executable and holds the installed version and the URL of a
 * latest-version file. RefreshLatestVersionInfo downloads that file into the updates folder, and
 * GetNextVersionInfo compares the two. Reads and downloads log their errors instead of throwing,
 * so a missing or bad file just means no upgrade is reported.
 */
using System;
using log4net;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Diagnostics;


namespace MelvoVia.DataAccess
{
    [Serializable]
    public class UpgradeInfo
    {
        public String CurrentVersion { get; set; }
        public String UpgradeUrl { get; set; }
    }

    [Serializable]
    public class LatestVersionInfo
    {

        public string LatestVersion { get; set;  }
        public string  DownloadUrl { get; set; }


    }

    

    public class VersionManagement
    {

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

       
        /// <summary>
        /// Runs the refresh on a thread-pool thread and returns at once; nothing reports
        /// completion, and errors are only logged.
        /// </summary>
        public static void RefreshLatestVersionInfoAsync()
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (o, e) =>
            {
                // A new instance is used, so a TestUpgradeInfo set on another instance has no
                // effect here.
                new VersionManagement().RefreshLatestVersionInfo();
            };

            worker.RunWorkerAsync();
        }

        public void RefreshLatestVersionInfo()
        {
            try
            {
                UpgradeInfo currentInfo = GetUpgradeInfo();
                if (currentInfo != null)
                {
                    using (var webClient = new WebDownload())
                    {
                        Uri upgradeUrl;
                        // A missing or relative UpgradeUrl fails TryCreate, so nothing is
                        // downloaded and any earlier file stays.
                        if (Uri.TryCreate(currentInfo.UpgradeUrl, UriKind.Absolute, out upgradeUrl))
                        {
                            // Overwrites the saved latest-version file that GetLatestVersionInfo
                            // reads.
                            webClient.DownloadFile(upgradeUrl, Locations.UpdatesFolderInfoFile);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("GetRemoteLatestVersionInfo", e);
            }

        }

        /// <summary>
        /// Returns the latest info only when it is strictly newer, and null otherwise. Versions
        /// compare numerically as System.Version: 1.2.9 is less than 1.2.10, though a plain string
        /// compare would say the opposite. A missing current version gives null; a string Version
        /// can't parse makes this throw.
        /// </summary>
        public LatestVersionInfo GetNextVersionInfo()
        {
            UpgradeInfo currentInfo = GetUpgradeInfo();
            LatestVersionInfo latestInfo = GetLatestVersionInfo();
            if (currentInfo?.CurrentVersion != null && latestInfo != null)
            {
                if (Compare(currentInfo.CurrentVersion, latestInfo.LatestVersion) < 0)
                {
                    return latestInfo;
                }
            }

            return null;



        }

        /// <summary>
        /// When set, GetUpgradeInfo returns it without reading UpgradeInfo.xml.
        /// </summary>
        public UpgradeInfo TestUpgradeInfo { get; set; }
        


        private Int32 Compare(string ver1, string ver2)
        { 
            // System.Version needs two to four numeric parts: "2.0" parses but "2" throws.
            return new Version(ver1).CompareTo(new Version(ver2));
        }

        private LatestVersionInfo GetLatestVersionInfo()
        {


            LatestVersionInfo info = null;

            try
            {
                String fileName = Locations.UpdatesFolderInfoFile;

                if (File.Exists(fileName))
                {
                    try
                    {
                        using (Stream reader = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                        {
                            XmlSerializer serializer = new XmlSerializer(typeof(LatestVersionInfo));
                            info = (LatestVersionInfo)serializer.Deserialize(xmlReader);
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Read error. File " + fileName, e);
                    }

                }


            }
            catch (Exception e)
            {
                log.Error("GetRemoteLatestVersionInfo", e);
            }

            // Null when the file is missing or can't be read or parsed.
            return info;


        }

        public UpgradeInfo GetUpgradeInfo()
        {

            if (TestUpgradeInfo != null)
                return TestUpgradeInfo;

            // The file is looked up next to the process's main executable, not in the working
            // directory.
            String configFile = Path.Combine(System.IO.Directory.GetParent(Process.GetCurrentProcess().MainModule.FileName).FullName, "UpgradeInfo.xml");

            // A missing or unreadable file leaves this empty instance with null fields rather than
            // null, and GetNextVersionInfo's CurrentVersion check handles that case.
            UpgradeInfo info = new UpgradeInfo();

            if (File.Exists(configFile))
            {
                try
                {
                    using (Stream reader = new FileStream(configFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(UpgradeInfo));
                        info = (UpgradeInfo)serializer.Deserialize(reader);
                    }
                }
                catch (Exception e)
                {
                    log.Error("Read error. File " + configFile, e);
                }

            }



            return info;


        }
    }
}
