// Stand-in for the licence activation service, which cannot be had here. It reads the activation
// form the program posts (machineCode, licenseCode) and always refuses it, answering
// "refused\n<message>". Start: mono stubs/LicenseServer/bin/Debug/net48/LicenseServer.exe [prefix]
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace MelvoVia.Stubs
{
    public sealed class LicenseServer
    {
        public const string DefaultPrefix = "http://localhost:8731/";

        private readonly HttpListener listener = new HttpListener();

        public LicenseServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            listener.BeginGetContext(Serve, null);
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve(IAsyncResult result)
        {
            HttpListenerContext context;
            try { context = listener.EndGetContext(result); }
            catch { return; }
            listener.BeginGetContext(Serve, null);

            NameValueCollection form;
            using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
            {
                form = HttpUtility.ParseQueryString(reader.ReadToEnd());
            }
            byte[] body = Encoding.UTF8.GetBytes("refused\n" + Refusal(form["licenseCode"], form["machineCode"]));
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static string Refusal(string licenseCode, string machineCode)
        {
            if (string.IsNullOrWhiteSpace(licenseCode) || string.IsNullOrWhiteSpace(machineCode))
                return "The activation request needs a licence code and a machine code.";
            return $"The licence code {licenseCode} is not valid for machine {machineCode}.";
        }

        public static void Main(string[] args)
        {
            var server = new LicenseServer(args.Length > 0 ? args[0] : DefaultPrefix);
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
            server.Start();
            Console.WriteLine("Licence service stand-in (refuses every activation) on " + (args.Length > 0 ? args[0] : DefaultPrefix) + "; Ctrl+C stops it.");
            stopped.WaitOne();
            server.Stop();
        }
    }
}
