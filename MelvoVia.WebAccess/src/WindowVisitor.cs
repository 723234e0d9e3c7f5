/*
 * Walks a page's window and its nested frames depth-first. It calls the ProcessWindow handler once
 * for each visited window, with a path that locates that window from the top document. Visit
 * starts at the top frame and always returns there. VisitWindow recurses, switching the driver
 * into each visible frame and back to its parent afterwards. The shared fields stackPosition and
 * continueProcessing carry depth and a stop signal across recursion levels, so a handler returning
 * false or a network failure ends the whole walk.
 */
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
  public class WindowVisitor
  {
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Static, so the frame filter setting applies to every visitor.
    /// </summary>
    public static bool SkipFrames { get; set; } = true;


    IWebDriver driver;
    public ProcessFrameWindowHandler ProcessWindow;

    /// <summary>
    /// Only windows at depth 1 (the top) and depth 2 have their frames enumerated, so three levels
    /// of windows reach the handler.
    /// </summary>
    private int maxStackPosition = 2;
    int stackPosition;
    bool continueProcessing = true;

    ScriptEngine scriptEngine;

    /// <summary>
    /// Without a handler, every window counts as processed and the walk continues.
    /// </summary>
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
            // The top window's path is the empty string, and frame paths are appended to it.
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
        // The handler's result is stored in the shared field. A false here also stops the loops of
        // all enclosing windows, because their loop conditions check it.
        continueProcessing = RaiseProcessWindow (windowPath);
        if (continueProcessing && stackPosition <= maxStackPosition)
        {
          // The count comes from window.frames. An index with no matching element gives null,
          // which the check below skips.
          long frameCount = (long)scriptEngine.Execute ("return window.frames.length;");

          for (int frameIndex = 0; frameIndex < frameCount && continueProcessing; frameIndex++)
          {
            // frameIndex indexes the iframe list followed by the frame list.
            var cmd = string.Format ("var a = Array.prototype.slice.call(document.getElementsByTagName('iframe')); var  b = Array.prototype.slice.call(document.getElementsByTagName('frame')); var c = a.concat(b); return c[{0}];", frameIndex);
            var frame = (IWebElement)scriptEngine.Execute (cmd);

            // Hidden frames are not visited.
            if (
              frame != null && driver != null &&
              frame.Displayed)
            {
              try
              {
                if (SkipFrames)
                {
                  var src = frame.GetAttribute ("src");
                  var title = frame.GetAttribute ("title");
                  var currentUrl = driver.Url;
                  // Frames titled advertisement, in any letter case, are skipped and logged with
                  // their source domain.
                  if (title != null && title.ToLower() == "advertisement")
                  {
                    log.Debug("Advertisement skipped src="+UrlHelper.GetDomain(src));
                    continue;
                  }
                  if (src != null)
                  {
                    // Frames with a javascript: source are skipped. An absolute source whose
                    // second-level domain differs from the current page's is skipped only when
                    // stackPosition exceeds 2.
                    if (
                      src.StartsWith ("javascript:")
                      || (
                      stackPosition > 2
                      && UrlHelper.GetUrlType (src) == Helper.UrlType.Absolute

                      && UrlHelper.GetSecondLevelDomain (src).ToLower () != UrlHelper.GetSecondLevelDomain (currentUrl).ToLower ()
                      )
                      )
                    {
                      continue;
                    }
                  }
                }

                // The frame's path is computed before switching, relative to the current document,
                // and appended to the parent window's path.
                var pathToFrame = windowPath + scriptEngine.GetPath (frame);
                driver.SwitchTo ().Frame (frame);

                VisitWindow (pathToFrame);

                // Returning to the parent keeps the next index resolving against the same
                // document.
                driver.SwitchTo ().ParentFrame ();
              }
              catch (WebDriverException ex)
              {
                log.Error ("Visit frame failed", ex);
                // An inner WebException stops the whole walk; other WebDriverExceptions skip only
                // this frame.
                if (ex.InnerException != null && ex.InnerException is System.Net.WebException)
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
      catch (WebDriverException ex)
      {
        log.Error ("Visit window failed", ex);
        if (ex.InnerException != null)
        {
          // Network-level inner exceptions clear continueProcessing so the enclosing loops stop.
          // The exception is not rethrown.
          if (ex.InnerException is System.Net.WebException || ex.InnerException is System.Net.Sockets.SocketException)
          {
            continueProcessing = false;
          }
        }
      }
      finally
      {
        // Runs on every exit so the depth counter stays balanced.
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
      var frameElement = scriptEngine.GetElement (windowPath);
      if (frameElement != null)
      {
        driver.SwitchTo ().Frame (frameElement);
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
