/*
 * Stores application settings as a DataContract XML file and rotates a list of proxies kept in a
 * plain text file, with both paths supplied by Locations. Read and Save form a load-modify-store
 * pair. AddRecentProject uses that pair to keep a most-recent-first project list, and stops when
 * the read fails so the existing file is not overwritten with defaults.
 */
using MelvoVia.DataModel.ApplicationSettings;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;


namespace MelvoVia.DataAccess
{
  public static class AppSettingsAccess
  {
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// A missing or unreadable file yields a fresh AppSettings. Errors are logged, and thrown only
    /// when throwOnError is set.
    /// </summary>
    public static AppSettings Read(bool throwOnError = false)
    {
      // This default is returned when the file is absent, so callers never get null.
      AppSettings appSettings = new AppSettings();

      string fileName = Locations.ProductSettingsFile;

      try
      {
        if (File.Exists(fileName))
        {
          using (Stream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
          {
            DataContractSerializer ser = new DataContractSerializer(typeof(AppSettings));
            appSettings = (AppSettings)ser.ReadObject(fs);
          }
        }
      }
      catch (Exception ex)
      {
        log.Error("Read error. File " + fileName, ex);
        // A bare throw keeps the original stack trace.
        if (throwOnError)
          throw;
      }

      return appSettings;
    }

    public static string GetProxy()
    {
      string proxy = null;

      string fileName = Locations.ProxiesFile;

      try
      {
        if (File.Exists(fileName))
        {
          string content = File.ReadAllText(fileName);

          if (!string.IsNullOrWhiteSpace(content))
          {
            // RemoveEmptyEntries drops blank lines, so they never become a proxy.
            var proxies = content.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();

            proxy = proxies.FirstOrDefault();

            // Round-robin: the returned entry moves to the end, so lines A, B, C return A and
            // leave the file as B, C, A. A single-entry file is never rewritten.
            if (proxies.Count() > 1)
            {
              proxies.RemoveAt(0);
              proxies.Add(proxy);
              File.WriteAllLines(fileName, proxies);
            }

          }
        }
      }
      catch (Exception ex)
      {
        // A failure is only logged, and the result is either null or the proxy already picked if
        // the rewrite failed.
        log.Error("Read error. File " + fileName, ex);
      }

      return proxy;
    }

    public static void Save(AppSettings appSettings)
    {
      string fileName = Locations.ProductSettingsFile;

      string path = Path.GetDirectoryName(fileName);
      // This runs outside the try, so a failure to create the folder reaches the caller.
      if (!Directory.Exists(path))
      {
        Directory.CreateDirectory(path);
      }

      try
      {
        // FileMode.Create truncates any existing file.
        using (Stream fs = new FileStream(fileName, FileMode.Create))
        {
          DataContractSerializer ser = new DataContractSerializer(typeof(AppSettings));
          ser.WriteObject(fs, appSettings);
        }
      }
      catch (Exception ex)
      {
        log.Error("Save settings error. File " + fileName, ex);
      }
    }

    /// <summary>
    /// A settings file that can't be read is left as it is, without this project.
    /// </summary>
    public static void AddRecentProject(string fileName)
    {
      AppSettings appSettings;
      try
      {
        appSettings = Read(true);
      }
      catch
      {
        return;
      }
      List<RecentProject> recentProjects = appSettings.RecentProjects;

      // Any earlier entry for the same file is dropped, so each project has one entry before the
      // new one goes in front.
      recentProjects.RemoveAll(prj => prj.ProjectFile == fileName);
      recentProjects.Insert(0, new RecentProject { LastUsed = DateTime.Now, ProjectFile = fileName });
      // The new entry has the latest time, so it sorts first, and only the 12 newest entries are
      // kept.
      appSettings.RecentProjects = recentProjects.OrderByDescending(prj => prj.LastUsed).Take(12).ToList();
      Save(appSettings);
    }

  }
}
