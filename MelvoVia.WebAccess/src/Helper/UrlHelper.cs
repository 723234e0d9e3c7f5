using System;
using System.Linq;

namespace MelvoVia.WebAccess.Helper
{
  public class UrlHelper
  {
    /// <summary>
    /// Invalid when Uri cannot parse the input. Absolute covers every absolute URI that is not a
    /// file URI.
    /// </summary>
    public static UrlType GetUrlType (string p)
    {
      if (!Uri.TryCreate (p, UriKind.RelativeOrAbsolute, out Uri u))
      {
        return UrlType.Invalid;
      }

      if (!u.IsAbsoluteUri)
      {
        return UrlType.Relative;
      }

      if (u.IsFile)
      {
        if (u.IsUnc)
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

    /// <summary>
    /// Keeps the last two host labels, so "a.b.example.com" gives "example.com" and "localhost"
    /// stays as it is. Returns null for URLs that are not absolute.
    /// </summary>
    public static string GetSecondLevelDomain (string url)
    {
      String Domain = null;
      if (url != null && GetUrlType (url) == UrlType.Absolute)
      {
        try
        {
          var list = GetDomain (url).Split ('.').Reverse ().ToList ();
          for (int i = 0; i < 2 && i < list.Count; i++)
          {
            Domain = list[i] + (Domain == null ? "" : "." + Domain);
          }
        }
        catch
        {
        }
      }
      return Domain;

    }

  }
}
