/*
 * Declares the command-line switches read by the CommandLine library, each with a short and long
 * name and, for most, a default.
 */
using CommandLine;

namespace MelvoVia.Wpf
{
    public class ProgramOptions
    {
        /// <summary>
        /// Not marked required and given no default, so it stays null when -i is omitted.
        /// </summary>
        [Option('i', "input", HelpText = "Project file to be processed.")]
        public string ProjectFile { get; set; }

        [Option('c', "collect", Default = false, HelpText = "Collect data.")]
        public bool Collect { get; set; }

        [Option('b', "browser", Default = "Chrome", HelpText = "Browser name: Chrome, Firefox, PhantomJS.")]
        public string Browser { get; set; }

        [Option('d', "disableimages", Default = false, HelpText = "Disable images")]
        public bool DisableImages { get; set; }

        [Option('h', "headlessmode", Default = false, HelpText = "Headless mode")]
        public bool HeadlessMode { get; set; }

        /// <summary>
        /// Kept as raw text and passed on unchecked.
        /// </summary>
        [Option('w', "window", HelpText = "Browser window size")]
        public string BrowserWindowSize { get; set; }
    }

}
