using MelvoVia.DataModel.Wrapper;
using MelvoVia.DataModel.DocumentTree;
using OpenQA.Selenium;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using log4net;
using MelvoVia.WebAccess.Helper;

namespace MelvoVia.WebAccess
{
  /// <summary>
  /// Walks the top window and its nested frames depth first. ProcessWindow is called for each
  /// window with its frame path, and a false return stops the whole walk.
  /// </summary>
  public class WindowVisitor
  {
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    public static bool SkipFrames { get; set; } = true;


    IWebDriver driver;
    public ProcessFrameWindowHandler ProcessWindow;

    /// <summary>
    /// The top window has position 1, so frames are listed only at positions 1 and 2. ProcessWindow
    /// therefore reaches at most two frame levels below the top.
    /// </summary>
    private int maxStackPosition = 2;
    int stackPosition;
    bool continueProcessing = true;

    ScriptEngine scriptEngine;

    public bool RaiseProcessWindow (string path)
    {
      var result = true;
      if (ProcessWindow != null)
      {
        result = ProcessWindow.Invoke (driver, path);
      }
      return result;
    }

    public WindowVisitor (IWebDriver webDriver)
    {
      driver = webDriver;
      scriptEngine = new ScriptEngine (webDriver);
    }

    /// <summary>
    /// Always starts from the top frame and returns to it. Errors are logged, not thrown.
    /// </summary>
    public void Visit ()
    {
      if (driver != null)
      {
        try
        {
          driver.SwitchToTopFrame ();

          continueProcessing = true;
          try
          {
            VisitWindow ("");
          }
          finally
          {
            driver.SwitchToTopFrame ();
          }
        }
        catch (InvalidOperationException ex)
        {
          log.Error (ex);
        }
        catch (Exception ex)
        {
          log.Error (ex);
        }
      }
    }

    private void VisitWindow (string windowPath)
    {
      stackPosition++;
      try
      {
        continueProcessing = RaiseProcessWindow (windowPath);
        if (continueProcessing && stackPosition <= maxStackPosition)
        {
          long iframeLen = (long)scriptEngine.Execute ("return window.frames.length;");

          for (int frameCount = 0; frameCount < iframeLen && continueProcessing; frameCount++)
          {
            // frameCount indexes the iframe list followed by the frame list.
            var cmd = string.Format ("var a = Array.prototype.slice.call(document.getElementsByTagName('iframe')); var  b = Array.prototype.slice.call(document.getElementsByTagName('frame')); var c = a.concat(b); return c[{0}];", frameCount);
            var frame = (IWebElement)scriptEngine.Execute (cmd);

            // Hidden frames are not entered.
            if (
              frame != null && driver != null &&
              frame.Displayed)
            {
              try
              {
                if (SkipFrames)
                {
                  var path = frame.GetAttribute ("src");
                  var title = frame.GetAttribute ("title");
                  var thisUrl = driver.Url;
                  if (title != null && title.ToLower() == "advertisement")
                  {
                    log.Debug("Advertisement skipped src="+UrlHelper.GetDomain(path));
                    continue;
                  }
                  // Frames with a javascript: src are always skipped. The domain comparison
                  // applies only when stackPosition exceeds 2.
                  if (path != null)
                  {
                    if (
                      path.StartsWith ("javascript:")
                      || (
                      stackPosition > 2
                      && UrlHelper.GetUrlType (path) == Helper.UrlType.Absolute

                      && UrlHelper.GetSecondLevelDomain (path).ToLower () != UrlHelper.GetSecondLevelDomain (thisUrl).ToLower ()
                      )
                      )
                    {
                      continue;
                    }
                  }
                }

                // The path is built in the parent document before switching, and it extends the
                // parent's own path.
                var pathTotFrame = windowPath + scriptEngine.GetPath (frame);
                driver.SwitchTo ().Frame (frame);

                VisitWindow (pathTotFrame);

                // Returning to the parent lets the next sibling lookup run in this window.
                driver.SwitchTo ().ParentFrame ();
              }
              catch (WebDriverException webdrv)
              {
                log.Error ("Visit frame failed", webdrv);
                // A WebException inside stops the whole walk. Other driver errors skip only this
                // frame.
                if (webdrv.InnerException != null && webdrv.InnerException is System.Net.WebException)
                {
                  continueProcessing = false;
                  break;
                }
              }
              catch (NullReferenceException ex)
              {
                log.Error ("Visit frame failed", ex);
                continueProcessing = false;
                break;
              }
            }
          }
        }
      }
      catch (WebDriverException webdrv)
      {
        log.Error ("Visit window failed", webdrv);
        if (webdrv.InnerException != null)
        {
          if (webdrv.InnerException is System.Net.WebException || webdrv.InnerException is System.Net.Sockets.SocketException)
          {
            continueProcessing = false;
          }
        }
      }
      finally
      {
        // Must balance the increment at entry so that sibling frames see the right depth.
        stackPosition--;
      }
    }




    private bool SetCurrentWindow (string windowPath)
    {
      driver.SwitchToTopFrame ();
      if (string.IsNullOrEmpty (windowPath))
      {
        return true;
      }
      var we = scriptEngine.GetElement (windowPath);
      if (we != null)
      {
        driver.SwitchTo ().Frame (we);
        return true;
      }
      return false;
    }

    private List<string> GetPaths (List<IWebElement> elements)
    {
      var engine = new ScriptEngine (driver);
      List<string> paths = new List<string> ();
      foreach (var element in elements)
      {
        paths.Add (engine.GetPath (element));
      }
      return paths;
    }

  }
}
