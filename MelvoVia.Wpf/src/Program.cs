using CommandLine;
using MelvoVia.Wpf.Forms;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace MelvoVia.Wpf
{
    public static class Program
    {
        /// <summary>
        /// With -c the project given by -i is crawled unattended; otherwise the toolbar starts.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            return Parser.Default.ParseArguments<ProgramOptions>(args).MapResult(options =>
            {
                if (options.Collect)
                {
                    RunAutoMode(options);
                }
                else
                {
                    RunToolbar(options);
                }
                return 0;
            }, errors => 1);
        }

        /// <summary>
        /// The context is installed before AutoModeApplicationContext is built, so that the exit
        /// handler is posted to this loop and ends it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunAutoMode(ProgramOptions options)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Application.Run(new AutoModeApplicationContext(options));
        }

        /// <summary>
        /// Kept apart from RunAutoMode so that auto mode loads nothing the toolbar needs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunToolbar(ProgramOptions options)
        {
            var form = new ToolbarForm();
            form.options = options;
            Application.Run(form);
        }
    }
}
