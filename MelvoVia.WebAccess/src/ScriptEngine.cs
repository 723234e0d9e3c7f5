/*
 * Runs JavaScript in the page behind a Selenium driver. When the page lacks them, it injects a
 * bundled helper library (the DTB global) and the Sizzle selector engine from embedded resources.
 * Execute is the common path: it checks for a document, injects the helper, runs the script and
 * recovers once from an open alert. Element lookup turns a parsed path into frame switches plus an
 * XPath or Sizzle query, leaving the driver inside the frame that holds the element. Document
 * trees and element attributes come back from the helper as JSON and are deserialized into
 * TreeNode objects.
 */
using MelvoVia.DataModel.DocumentTree;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using OpenQA.Selenium;
using System.Text.RegularExpressions;
using log4net;
using System.Web.Script.Serialization;
using Newtonsoft.Json.Serialization;
using OpenQA.Selenium.Support.Extensions;

namespace MelvoVia.WebAccess
{
  public class ScriptEngine
  {
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Resource text cache shared by all instances, keyed by manifest resource name and filled by
    /// GetScript.
    /// </summary>
    static Dictionary<string, string> scripts = new Dictionary<string, string>();
    IJavaScriptExecutor jsExecutor;
    IWebDriver driver;
    string sizzleScriptFile = "MelvoVia.WebAccess.JavaScript.Compact.sizzle.js";
    string dtbScriptFile = "MelvoVia.WebAccess.JavaScript.Compact.MelvoViaScript.js";


    /// <summary>
    /// A driver that cannot run JavaScript is only logged; Execute then returns null without
    /// running anything.
    /// </summary>
    public ScriptEngine(IWebDriver webDriver)
    {
      driver = webDriver;
      jsExecutor = driver as IJavaScriptExecutor;
      if (jsExecutor == null)
      {
        log.Error("jsExecutor is null at ScriptEngine ctor");
      }
    }


    #region execute scripts
    public object Execute (string script, params object[] args)
    {
      object result = null;
      if (jsExecutor != null)
      {
        try
        {
          // Without a window document the script is not run. The exception thrown here is logged
          // and rethrown by the last catch.
          var isDefined = (bool)jsExecutor.ExecuteScript ("if (typeof window != 'undefined' && window.document) return true; else return false;");
          if (!isDefined)
          {
            throw new Exception ("window.document is not defined" + driver.Url);
          }
          // Checked on every call because navigation clears a page's globals. InjectScript tests
          // typeof DTB first, so a helper that is already loaded is not run again.
          InjectScript (dtbScriptFile, "dtb_script");

          result = jsExecutor.ExecuteScript (script, args);
        }
        catch (OpenQA.Selenium.NoSuchWindowException)
        {
          try
          {
            // Focus moves to the last open window handle, but the script is not rerun and the call
            // still throws.
            driver.SwitchTo ().Window (driver.WindowHandles.LastOrDefault ());
          }
          catch { }
          throw new Exception ("NoSuchWindowException at Execute Script");
        }
        catch (OpenQA.Selenium.UnhandledAlertException)
        {
          // An open alert blocks scripts, so it is accepted, the helper is reinjected and the
          // script runs once more. Any failure here becomes a plain Unhandled Alert exception,
          // which bypasses the general catch and its logging.
          try
          {
            driver.SwitchTo ().Alert ().Accept ();
            InjectScript (dtbScriptFile, "dtb_script");

            result = jsExecutor.ExecuteScript (script, args);
          }
          catch
          {
            throw new Exception ("Unhandled Alert");
          }
        }
        catch (Exception ex)
        {
          log.Error ("Script execution error. Script: " + script, ex);
          throw;
        }
      }
      return result;
    }

    private void InjectScript (string jsFile, string scriptId)
    {
      // True when the script's global (Sizzle for the Sizzle file, DTB otherwise) is undefined. The
      // named resource is executed only in that case.
      var scriptMissing = (bool)jsExecutor.ExecuteScript (jsFile == sizzleScriptFile ? "return typeof Sizzle === 'undefined';" : "return typeof DTB === 'undefined';");
      if (scriptMissing)
      {
        var script = GetScript (jsFile);
        driver.ExecuteJavaScript (script);
      }
    }

    #endregion

    #region used scripts
    public void SmoothScroll (int scrollCount)
    //https://stackoverflow.com/questions/48737534/is-there-a-way-to-execute-scrolling-with-scroll-to-smooth-scroll-behavior-via-se
    {
      var delayMs = 500;

      // Async script: the page height is split into scrollCount equal steps, with one smooth
      // scrollBy every 500 ms. The driver call returns when the last step invokes the callback.
      // For example, 10 steps on a 5000 px page scroll 500 px each and take about 5 s, so
      // scrollCount times 500 ms must fit the driver's async script timeout. scrollCount must be
      // at least 1, since otherwise no step and no callback run.
      jsExecutor.ExecuteAsyncScript (@"           
var scrollCount = arguments[0];
var delay = arguments[1];
var callback = arguments[arguments.length - 1];

var fullHeight = document.body.scrollHeight;
var scrollStep = document.body.scrollHeight / scrollCount;


for (var i = 1; i <= scrollCount; i++) {
    (function (i) {
        setTimeout(function () {
            window.scrollBy({
                top: scrollStep, // could be negative value
                left: 0,
                behavior: 'smooth'
            });
            if (i == scrollCount)
                callback();

        }, i * delay);
    })(i);
} ", scrollCount, delayMs);
    }

    public void AddListeners (int port, string windowPath)
    {
      // Port and window path are formatted into the script text, with the path inside single
      // quotes. The typeof guard skips the call if DTB is still undefined.
      Execute (string.Format ("if (!(typeof DTB === 'undefined')) DTB.addListeners({0},'{1}');", port, windowPath));
    }

    public void RemoveListeners ()
    {
      Execute ("if (!(typeof DTB === 'undefined')) DTB.removeListeners();");
    }

    public void HideSelection ()
    {
      Execute ("if (!(typeof DTB === 'undefined')) DTB.hideSelection();");
    }

    public void Decorate ()
    {
      Execute ("if (!(typeof DTB === 'undefined')) DTB.decorateDocumentText();");
    }

    public string GetOuterHtml (List<PathElement> fullPath)
    {
      // GetElement may leave the driver switched into a frame, and outerHTML is read in that
      // context. The result is null when the path resolves to nothing.
      var element = GetElement (fullPath);
      if (element != null)
      {
        return (string)jsExecutor.ExecuteScript ("return arguments[0].outerHTML;", element);
      }
      return null;
    }

    public string GetPath (IWebElement element)
    {
      // The helper computes the path relative to the current frame's document; WindowVisitor
      // appends such paths to build paths that cross frames.
      return (string)Execute ("return DTB.getPathTo (arguments[0]);", element);
    }


    public IWebElement GetElement (string xcPath)
    {
      // Parses the textual path form and resolves it like the list overload.
      var path = PathElement.ParseXcPath (xcPath);
      return GetElement (path);
    }
    public IWebElement GetElement (List<PathElement> fullPath)
    {
      if (fullPath == null || fullPath.Count == 0)
      {
        return null;
      }
      if (!PathElement.IsXPath (fullPath))
      {
        throw new Exception ("Path is not strict XPath: " + PathElement.XcPath (fullPath));
      }

      // Resolution always starts at the top document.
      driver.SwitchToTopFrame ();

      List<PathElement> path = new List<PathElement> ();
      // The path is split at frame and iframe steps. The prefix up to each non-final frame is
      // located in the current document, the driver switches into it, and collection restarts for
      // the frame's own document. For example, html/body/iframe[1]/html/body/div locates
      // iframe[1], switches into it, then looks up html/body/div inside it.
      foreach (var pathElement in fullPath)
      {
        path.Add (pathElement);

        if (pathElement.TagName.ToLower () == "frame" || pathElement.TagName.ToLower () == "iframe")
        {
          // Compared by reference with the last list item. A frame as the final step is returned
          // as an element without switching into it.
          if (pathElement != fullPath.Last ())
          {
            var frameElement = FindElement (path);

            if (frameElement != null)
            {
              driver.SwitchTo ().Frame (frameElement);
            }
            else
            {
              // A missing frame resets the driver to the top document before returning null.
              driver.SwitchToTopFrame ();
              return null;
            }
            path = new List<PathElement> ();
          }
        }
      }
      // On success the driver stays switched into the innermost frame on the path, so callers act
      // on the element in that context.
      return FindElement (path);
    }

    IWebElement FindElement (List<PathElement> path)
    {
      // Paths that are not strict XPath go to Sizzle as a CSS expression.
      if (!PathElement.IsXPath (path))
      {
        return FindElementBySizzleCss (PathElement.SizzlePath (path));
      }
      else
      {
        return FindElementByXPath (path);
      }
    }
    IWebElement FindElementByXPath (List<PathElement> path)
    {
      IWebElement element = null;
      try
      {
        // The XPath is placed in a single-quoted JavaScript string and evaluated with
        // document.evaluate for the first matching node. Errors are printed to the console and
        // give null.
        string scriptUsingDocumentEvaluate = string.Format ("return document.evaluate( '{0}' ,document, null, XPathResult.FIRST_ORDERED_NODE_TYPE, null ).singleNodeValue;", PathElement.XPath (path));
        element = (IWebElement)Execute (scriptUsingDocumentEvaluate);
      }
      catch (Exception e)
      {
        Console.WriteLine (e.Message);
      }
      return element;
    }

    public TreeNode GetDocumentTree ()
    {
      // Calls the helper's decorateDocumentText before requesting the tree JSON.
      Decorate ();
      string json = (string)Execute ("return DTB.getDocumentTreeJson();");
      return DeserializeTree (json);
    }

    public TreeNode GetElementAttributes (IWebElement element)
    {
      string json = (string)Execute ("return DTB.getElementAttributesJson (arguments[0]);", element);
      return DeserializeTree (json);
    }

    TreeNode DeserializeTree (string json)
    {
      // The helper reports failures as strings beginning with Error, which are turned into
      // exceptions here.
      if (json.StartsWith ("Error"))
      {
        throw new Exception ("Javascript - " + json);
      }
      bool error = false;
      // Json.NET errors are logged and marked handled, so deserialization continues and can yield
      // a partial tree. MaxDepth 2048 lets deeply nested documents through.
      var settings = new JsonSerializerSettings ()
      {
        MaxDepth = 2048,
        Error = (sender, args) =>
        {
          log.Error ("Deserialize DocumentTree Error " + args.ErrorContext.Path);
          args.ErrorContext.Handled = true;
          error = true;
        }
      };

      TreeNode doc = JsonConvert.DeserializeObject<TreeNode> (json, settings);
      // After any Json.NET error, the whole JSON is parsed again with JavaScriptSerializer. If
      // that also fails, the partial Json.NET tree is kept.
      if (error)
      {
        var serializer = new JavaScriptSerializer ();
        try
        {
          doc = serializer.Deserialize<TreeNode> (json);
        }
        catch (Exception e)
        {
          log.Error (e);
        }
      }
      // The tree is given the current driver URL before Init runs on it.
      doc.Url = driver.Url;
      doc.Init ();
      return doc;
    }

    public IWebElement FindElementBySizzleCss (string cssPath)
    {
      List<IWebElement> elements = FindElementsBySizzleCss (cssPath);
      if (elements.Count > 0)
      {
        return elements[0];
      }
      return null;
    }

    /// <summary>
    /// cssPath is placed in a JavaScript string literal. Any result that is not an element
    /// collection gives an empty list.
    /// </summary>
    public List<IWebElement> FindElementsBySizzleCss (string cssPath)
    {
      InjectSizzleIfNeeded ();
      var result = jsExecutor.ExecuteScript (createSizzleSelectorExpression (cssPath));

      if (result is ReadOnlyCollection<IWebElement>)
      {
        return ((ReadOnlyCollection<IWebElement>)result).ToList<IWebElement> ();
      }
      return new List<IWebElement> ();
    }


    string createSizzleSelectorExpression (string cssPath)
    {
      // Written as a JSON string, so the quotes of a text filter stay inside the literal.
      return "return Sizzle(" + JsonConvert.SerializeObject (cssPath) + ")";
    }

    private void InjectSizzleIfNeeded ()
    {
      if (!SizzleLoaded ())
      {
        InjectSizzle ();
      }
    }

    public bool SizzleLoaded ()
    {
      bool loaded = false;
      try
      {
        // Calling Sizzle() throws in the page when the global is missing; that is caught and
        // reported as not loaded.
        loaded = (bool)jsExecutor.ExecuteScript ("return Sizzle()!=null");
      }
      catch
      {
        loaded = false;
      }
      return loaded;
    }

    public void InjectSizzle ()
    {
      InjectScript (sizzleScriptFile, "dtb_sizzle_script");
    }
    #endregion

    #region helpers
    public static string GetScript (string resourceName)
    {
      // The first request for a resource name reads the embedded manifest resource and caches its
      // text. Later requests return the cached copy.
      if (scripts.ContainsKey (resourceName))
      {
        return scripts[resourceName];
      }
      Assembly assembly = Assembly.GetExecutingAssembly ();
      // GetManifestResourceStream returns null for an unknown name, so the StreamReader
      // constructor throws ArgumentNullException.
      using (StreamReader reader = new StreamReader (assembly.GetManifestResourceStream (resourceName)))
      {
        string js = reader.ReadToEnd ();
        scripts.Add (resourceName, js);
        return js;
      }
    }

    static string RemoveComments (string input)
    {
      var blockComments = @"/\*(.*?)\*/";
      var lineComments = @"//(.*?)\r?\n";
      var strings = @"""((\\[^\n]|[^""\n])*)""";
      var verbatimStrings = @"@(""[^""]*"")+";

      return Regex.Replace (input,
          blockComments + "|" + lineComments + "|" + strings + "|" + verbatimStrings,
          match =>
          {
            if (match.Value.StartsWith ("/*") || match.Value.StartsWith ("//"))
              return match.Value.StartsWith ("//") ? Environment.NewLine : "";
            // Keep the literal strings
            return match.Value;
          },
          RegexOptions.Singleline);

    }
    #endregion

  }
}
