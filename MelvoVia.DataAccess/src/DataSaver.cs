/*
 * Writes a collected data set to the output file named in OutputSettings, choosing the format from
 * the file's extension. The constructor copies the input and trims rows according to the license.
 * Save then works in order: it copies downloaded files referenced by file: URIs into a permanent
 * folder and rewrites those cells, optionally merges a previously saved XML snapshot, refreshes
 * that snapshot, and writes the final output. The static Save(DataCollector) runs this whole path
 * starting from a collector.
 */
using MelvoVia.DataAccess.Collector;
using MelvoVia.DataModel.Wrapper;
using MelvoVia.Licensing;
using MelvoVia.Utilities;
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace MelvoVia.DataAccess
{
  public class DataSaver
  {
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


    /// <summary>
    /// The row cap per table for an unpaid license with more than 15 days remaining.
    /// </summary>
    public const int TrialVersionRowsLimit = 10;

    /// <summary>
    /// Uppercase with a leading dot, the same form that SaveDataSet switches on.
    /// </summary>
    public static List<String> ValidExtensions = new List<string> { ".CSV", ".XLSX", ".SQL", ".XML", ".HTML" };

    DataSet dataSet;
    OutputSettings settings;
    Dictionary<string, string> imageNames = new Dictionary<string, string>();
    string downloadFolder;

    private DataSaver() { }

    public DataSaver(DataSet ds, OutputSettings outputSettings, string downloadFolder)
    {
      settings = outputSettings;
      // Working on a copy lets rows be removed and cells rewritten without touching the caller's
      // DataSet.
      dataSet = ds.Copy();
      dataSet.Namespace = "";
      var licenseAccess = new LicenseAccess();

      foreach (DataTable table in dataSet.Tables)
      {
        bool paidLicense = licenseAccess.IsPaidLicense();
        int remainingDays = licenseAccess.RemainingDays();
        // For an unpaid license, more than 15 days left keeps the first 10 rows of each table,
        // exactly 0 days empties every table, and any other count leaves rows as they are. A paid
        // license keeps all rows.
        if (!paidLicense)
        {
          if (remainingDays > 15)
          {
            while (table.Rows.Count > TrialVersionRowsLimit)
            {
              table.Rows.RemoveAt(table.Rows.Count - 1);
            }
          }
          else if (remainingDays == 0)
          {
            while (table.Rows.Count > 0)
            {
              table.Rows.RemoveAt(table.Rows.Count - 1);
            }
          }
        }
      }
      this.downloadFolder = downloadFolder;
    }

    public static void Save(DataCollector dc)
    {
      var converter = new OutputDataConverter();
      DataSet ds = converter.Convert(dc);
      var outputContext = dc.GetOutputContext();
      var saver = new DataSaver(ds, outputContext.OutputSettings, outputContext.DownloadFolder);
      saver.Save();
      ds.Clear();
    }

    public void Save()
    {
      // A missing file name is only logged, and nothing is written.
      if (this.settings == null || String.IsNullOrEmpty(this.settings.DataFile))
      {
        log.Error("Data file name is empty when saving data");
        return;
      }
      log.Info("Saving data into " + this.settings.DataFile);
      // Downloaded files are handled first, so both the snapshot and the output hold permanent
      // URIs. An unknown extension still throws from SaveDataSet after the snapshot has been
      // written.
      ProcessDownloadedFiles();
      ProcessLastSavedDataSet();
      SaveDataSet();
      log.Info("Saving complete");
    }

    private void ProcessLastSavedDataSet()
    {
      try
      {
        string lastSetFileName = GetLastSavedDataSetName();

        // With Append set, the earlier snapshot is loaded with its schema and merged with the
        // current data by DataTableHelper.Append, and the loaded set becomes the data to save.
        if (File.Exists(lastSetFileName) && settings.Append)
        {
          log.Info("Appending previous data");
          var ds = new DataSet();
          ds.ReadXml(lastSetFileName, XmlReadMode.ReadSchema);
          DataTableHelper.Append(ds, this.dataSet);
          this.dataSet = ds;
        }
        // Refreshing the snapshot here lets the next appending run start from all rows saved so
        // far. Errors are logged, and saving goes on with the data set as it stands.
        if (lastSetFileName != this.settings.DataFile)
        {
          this.dataSet.WriteXml(lastSetFileName, XmlWriteMode.WriteSchema);
        }
      }
      catch (Exception ex)
      {
        log.Error("Appending error", ex);
      }
    }

    private string GetLastSavedDataSetName()
    {
      if (Path.GetExtension(this.settings.DataFile).ToUpper() == "XML")
      {
        return this.settings.DataFile;
      }
      else
      {
        // For example, out.csv keeps its snapshot in out.csv.xml.
        return this.settings.DataFile + ".xml";
      }
    }

    private void SaveDataSet()
    {
      int tableCounter = 0;
      string ext = Path.GetExtension(this.settings.DataFile).ToUpper();
      switch (ext)
      {
        case ".XLSX":
          ExcelWriter.Write(this.dataSet, this.settings.DataFile);
          break;
        case ".SQL":
          SqlWriter.Write(this.dataSet, this.settings.DataFile, System.Text.Encoding.Unicode);
          break;
        case ".XML":
          this.dataSet.WriteXml(this.settings.DataFile);
          break;
        case ".CSV":
          foreach (DataTable table in this.dataSet.Tables)
          {
            // Each table gets its own file, named data.csv, data_1.csv, data_2.csv and so on, in
            // the data file's folder.
            string file = Path.Combine(Path.GetDirectoryName(this.settings.DataFile),
                        Path.GetFileNameWithoutExtension(this.settings.DataFile) + (tableCounter == 0 ? "" : "_" + tableCounter) + Path.GetExtension(this.settings.DataFile));
            tableCounter++;
            // Written as UTF-16 with a tab separator, a caption header and every field quoted.
            CsvWriter.Write(table, file, System.Text.Encoding.Unicode, true, true, "\t");
          }
          break;
        case ".HTML":
          foreach (DataTable table in this.dataSet.Tables)
          {
            string file = Path.Combine(Path.GetDirectoryName(this.settings.DataFile),
                        Path.GetFileNameWithoutExtension(this.settings.DataFile) + (tableCounter == 0 ? "" : "_" + tableCounter) + Path.GetExtension(this.settings.DataFile));
            tableCounter++;
            string content = HtmlWriter.ConvertToHtmlFile(table, this.settings.DataFile);
            File.WriteAllText(file, content, System.Text.Encoding.Unicode);
          }
          break;
        default:
          // This reaches the caller of Save, and no output file is written.
          throw new Exception("Unknown file type");
      }
    }

    private void ProcessDownloadedFiles()
    {
      string targetImageFolder = Locations.GetPermanentImageDirectory(this.settings.ImageLocation, this.settings.KeepOriginalImageNames, this.settings.DataFile);
      bool keepName = this.settings.KeepOriginalImageNames;
      var copiedUrls = new Dictionary<string, string>();
      int imageCounter = 0;
      foreach (DataTable table in this.dataSet.Tables)
      {
        foreach (DataRow row in table.Rows)
        {
          foreach (DataColumn column in table.Columns)
          {
            string url = row[column].ToString();
            if (!string.IsNullOrEmpty(url) && url.StartsWith("file:"))
            {
              string newUrl = null;
              // A cell may hold several URLs separated by newlines. Each distinct URL is copied
              // once per save even when it appears in several cells, and the counter only advances
              // for new URLs, so names stay unique.
              foreach (string imageUrl in url.Split(new string[] { Environment.NewLine }, StringSplitOptions.None))
              {

                string copiedUrl = null;
                if (copiedUrls.ContainsKey(imageUrl))
                {
                  copiedUrl = copiedUrls[imageUrl];
                }
                else
                {
                  imageCounter++;
                  copiedUrl = CopyDownloadedFile(imageUrl, downloadFolder, targetImageFolder, keepName, imageCounter);
                  copiedUrls.Add(imageUrl, copiedUrl);
                }
                if (copiedUrl != null)
                {
                  // The copied URLs are joined with newlines again, leaving out null results.
                  newUrl = newUrl + (newUrl == null ? "" : Environment.NewLine) + copiedUrl;
                }
              }
              row[column] = newUrl;
            }
          }
        }
      }
    }

    public static string CopyDownloadedFile(string url, string downloadFolder, string permanentImageFolder, bool keepOriginalName, int imageCounter)
    {
      // Anything that is not a file: URI, compared case-insensitively, is returned unchanged.
      if (string.IsNullOrEmpty(url) || !url.ToLower().StartsWith("file:")) return url;

      string tempFile = new Uri(url).LocalPath;

      string newName = tempFile;

      if (!keepOriginalName)
      {
        string extension = Path.GetExtension(tempFile);

        // Names are sequential: for example, counter 7 with a .png source gives DTB00007.png.
        newName = Path.Combine(permanentImageFolder, "DTB" + imageCounter.ToString("00000") + extension);

      }
      else
      {
        // Keeps the path below the download folder but moves it under the permanent folder.
        newName = tempFile.Replace(downloadFolder, permanentImageFolder);
      }

      if (File.Exists(tempFile))
      {
        // If copying fails, the URI of the source file is returned instead.
        try
        {
          Directory.CreateDirectory(Path.GetDirectoryName(newName));
          File.Copy(tempFile, newName, true);
          return new Uri(newName).AbsoluteUri;
        }
        catch { newName = tempFile; }
      }

      // A source file that doesn't exist still yields the URI of the target path.
      return new Uri(newName).AbsoluteUri;
    }

    // Delegates
    public delegate void ProgressChangeEventHandler(int Progress, int ProgressMax);
    public delegate void ProcessCompleteHandler();
    public delegate void DownloadErrorHandler(string message);
  }
}
