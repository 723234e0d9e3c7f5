/*
 * Saves and loads a Project as XML through DataContractSerializer, keeping its cookies in a
 * separate file whose name is derived from the project file name. Save first deletes any existing
 * project and cookie files, then writes nothing if the template has no content or there is no
 * start URL. Otherwise it writes the project with its cookie list swapped out, writes the cookies
 * on their own, and restores the list. Read returns a new empty Project when the file is missing
 * and logs any error while reading instead of throwing.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using MelvoVia.DataModel.Wrapper;
using System.Drawing;
using log4net;
using System.Reflection;

namespace MelvoVia.DataAccess
{
    public class ProjectAccess
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Gives each host its own folder under the default projects folder, creating it if needed,
        /// with a fixed file name inside.
        /// </summary>
        public static string GetDefaultProjectFilename(string url)
        {
            var hostname = Project.GetHostNameFromUrl(url);
            var projectFolder = Path.Combine(Locations.DefaultProjectsFolder, hostname);
            Directory.CreateDirectory(projectFolder);
            return Path.Combine(projectFolder, "Project.scr.xml");
        }

        public static void Save(Project project, string fileName)
        {
            var cookiesFileName = GetCookiesFileName(fileName);

            // The old files are deleted before the content checks, so an early return below leaves
            // neither file on disk.
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            if (File.Exists(cookiesFileName))
            {
                File.Delete(cookiesFileName);
            }

            if (!project.Template.HasContent()) {
                return;
            }

            if (project.StartUrl == null) {
                return;
            }

            // The cookies are left out of the main file and written separately; the finally block
            // puts them back on the project even if a write throws.
            var cookies = project.Cookies;
            project.Cookies = new System.Collections.Generic.List<DomainCookie>();
            try
            {
                using (Stream s = new FileStream(fileName, FileMode.Create))
                {
                    var d = new DataContractSerializer(typeof(Project));
                    d.WriteObject(s, project);
                }

                using (Stream s = new FileStream(cookiesFileName, FileMode.Create))
                {
                    var d = new DataContractSerializer(typeof(System.Collections.Generic.List<DomainCookie>));
                    d.WriteObject(s, cookies);
                }
            }
            catch
            {
                throw;
            }
            finally {
                project.Cookies = cookies;
            }

            // Reached only after both files have been written.
            AppSettingsAccess.AddRecentProject(fileName);
        }

        private static string GetCookiesFileName(string fileName)
        {
            // The extension is swapped by plain text replacement, so "Project.scr.xml" becomes
            // "Project.scr.cookies.xml". A name without an extension makes Replace throw, since
            // the search text is then empty.
            return fileName.Replace(Path.GetExtension(fileName), ".cookies.xml");
        }

        /// <summary>
        /// Decodes the bytes as an image and saves them as a PNG next to the project file, for
        /// example "Project.scr.xml" becomes "Project.scr.png", then rebuilds the recent projects
        /// page.
        /// </summary>
        public static void SaveThumbnailImage(byte[] bytes, string fileName) {
            if (string.IsNullOrEmpty(fileName)){
                return;
            }

            var imgFileName = fileName.Replace(Path.GetExtension(fileName), ".png");
            using (var stream = new MemoryStream(bytes))
            {
                using (var image = Image.FromStream(stream))
                {
                    image.Save(imgFileName, System.Drawing.Imaging.ImageFormat.Png);
                }
            }

            StartupPageGenerator.GetRecentProjectsPage();
        }

        public static Project Read(string fileName)
        {
            var project = new Project();
            if (!File.Exists(fileName))
            {
                return project;
            }

            try
            {
                using (Stream s = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    var d = new DataContractSerializer(typeof(Project));
                    project = (Project)d.ReadObject(s);
                    // Init runs right after the project is read, before its cookies are loaded.
                    project.Init();
                }

                var cookiesFileName = GetCookiesFileName(fileName);

                if (File.Exists(cookiesFileName)) {
                    using (Stream s = new FileStream(cookiesFileName, FileMode.Open, FileAccess.Read))
                    {
                        var d = new DataContractSerializer(typeof(System.Collections.Generic.List<DomainCookie>));
                        project.Cookies = (System.Collections.Generic.List<DomainCookie>)d.ReadObject(s);
                    }
                }
            }
            catch (Exception ex)
            {
                // If only the cookie file fails to load, the project already read in is still
                // returned, without its saved cookies.
                log.Error("Read error. File " + fileName, ex);
            }

            return project;
        }
    }
}
