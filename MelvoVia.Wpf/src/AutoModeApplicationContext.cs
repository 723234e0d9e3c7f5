/*
 * Runs a project from command-line options without a main form, handing the executor a callback
 * that ends this context's message loop.
 */
using System.Windows.Forms;
using MelvoVia.Wpf.Forms;

namespace MelvoVia.Wpf
{
    public class AutoModeApplicationContext : ApplicationContext
    {
        public AutoModeApplicationContext(ProgramOptions options)
        {
            System.Action exitHandler = () => ExitThread();
            // The result is not awaited, so the constructor does not wait for execution to finish.
            new ProjectExecutor(
                            options.ProjectFile,
                            options.HeadlessMode,
                            options.DisableImages,
                            options.Browser,
                            options.BrowserWindowSize,
                            exitHandler).ExecuteAsync();
        }
    }
}
