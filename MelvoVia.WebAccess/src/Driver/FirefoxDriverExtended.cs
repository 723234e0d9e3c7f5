/*
 * Adds to the Firefox driver a Firefox-specific command that installs a web extension from a file
 * path into the running session.
 */
using OpenQA.Selenium;
using OpenQA.Selenium.Firefox;
using System;
using System.Collections.Generic;

namespace MelvoVia.WebAccess.Driver
{
  public class FirefoxDriverExtended : FirefoxDriver
  {
 
    public FirefoxDriverExtended (FirefoxOptions options) : base(options)
    { }
    public FirefoxDriverExtended (FirefoxDriverService service, FirefoxOptions options, TimeSpan commandTimeout) : base (service, options, commandTimeout)
    {
      CommandExecutor.TryAddCommand ("moz-install-web-ext", new HttpCommandInfo ("POST", "/session/{sessionId}/moz/addon/install"));
    }


    /// <summary>
    /// Sends the path with temporary set to true. Only an instance built with the three-argument
    /// constructor registers this command.
    /// </summary>
    public void InstallWebExtension (string path)
    {
      var parameters = new Dictionary<string, object> ();
      parameters.Add ("path", path);
      parameters.Add ("temporary", true);
      Execute ("moz-install-web-ext", parameters);
    }
  }
}
