/*
 * Classifies URL strings and extracts host names from absolute URLs. It returns null instead of
 * throwing when a URL is not absolute or parsing fails.
 */
using System;
using System.Linq;

namespace MelvoVia.WebAccess.Helper
{
  public class UrlHelper
  {
    public static UrlType GetUrlType (string url)
    {
      if (!Uri.TryCreate (url, UriKind.RelativeOrAbsolute, out Uri uri))
      {
        return UrlType.Invalid;
      }

      if (!uri.IsAbsoluteUri)
      {
        return UrlType.Relative;
      }

      // File URIs are split into UNC network paths and local file paths; any other absolute URI
      // counts as Absolute.
      if (uri.IsFile)
      {
        if (uri.IsUnc)
        {
          return UrlType.Unc;
        }

        return UrlType.File;
      }

      return UrlType.Absolute;
    }

    public static string GetDomain (string url)
    {
      String domain = null;
      // Only absolute URLs are looked up, and any exception from the host lookup is swallowed,
      // leaving null.
      if (url != null && GetUrlType (url) == UrlType.Absolute)
      {
        try
        {
          domain = MelvoVia.DataModel.Wrapper.Project.GetHostNameFromUrl (url);
        }
        catch
        {
        }
      }
      return domain;

    }

    public static string GetSecondLevelDomain (string url)
    {
      String domain = null;
      if (url != null && GetUrlType (url) == UrlType.Absolute)
      {
        try
        {
          var labels = GetDomain (url).Split ('.').Reverse ().ToList ();
          for (int i = 0; i < 2 && i < labels.Count; i++)
          {
            domain = labels[i] + (domain == null ? "" : "." + domain);
          }
        }
        catch
        {
        }
      }
      return domain;

    }

  }
}
