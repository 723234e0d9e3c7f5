using System;
using System.Configuration;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelvoVia.DataAccess;
using log4net;

namespace MelvoVia.Licensing
{
    /// <summary>
    /// Trial and paid license state. The trial runs for TrialDays from the first use, recorded in
    /// the Licensing folder. A license is paid only when the activation service accepted a code
    /// for this machine; license.txt records that answer.
    /// </summary>
    public class LicenseAccess
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const int TrialDays = 30;
        private const string Accepted = "accepted";

        private static string TrialFile => Locations.LicenseFile.Replace("license.txt", "trial.txt");

        public bool IsPaidLicense()
        {
            try
            {
                if (!File.Exists(Locations.LicenseFile))
                    return false;
                string[] lines = File.ReadAllLines(Locations.LicenseFile);
                return lines.Length >= 2 && lines[0] == GetMachineCode() && lines[1] == Accepted;
            }
            catch (Exception ex)
            {
                log.Error("License file cannot be read", ex);
                return false;
            }
        }

        /// <summary>
        /// Days left in the trial, never below 0.
        /// </summary>
        public int RemainingDays()
        {
            DateTime start;
            if (!File.Exists(TrialFile) ||
                !DateTime.TryParse(File.ReadAllText(TrialFile).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out start))
            {
                start = DateTime.UtcNow;
                File.WriteAllText(TrialFile, start.ToString("o", CultureInfo.InvariantCulture));
            }
            return Math.Max(0, TrialDays - (int)(DateTime.UtcNow - start).TotalDays);
        }

        /// <summary>
        /// A fingerprint of this machine, shown to the user and sent with an activation code.
        /// </summary>
        public string GetMachineCode()
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.ProcessorCount + "|" + Environment.OSVersion.Platform));
                string hex = BitConverter.ToString(hash, 0, 8).Replace("-", "");
                return string.Join("-", hex.Substring(0, 4), hex.Substring(4, 4), hex.Substring(8, 4), hex.Substring(12, 4));
            }
        }

        /// <summary>
        /// Sends the code and this machine's code to the activation service named by the
        /// LicenseServiceUrl setting. The service answers "accepted" or "refused" on its first line
        /// and a message on the next. completed gets (accepted, message), on the caller's
        /// synchronization context when there is one.
        /// </summary>
        public static void ActivateLicense(string licenseCode, Action<bool, string> completed)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            string machineCode = new LicenseAccess().GetMachineCode();
            Task.Run(() =>
            {
                bool result = false;
                string message;
                try
                {
                    // Read from the config file itself: under Mono, System.Web (HttpUtility in the
                    // local HTTP server) swaps ConfigurationManager.AppSettings for a web configuration.
                    string url = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["LicenseServiceUrl"]?.Value;
                    if (string.IsNullOrEmpty(url))
                        throw new ConfigurationErrorsException("The LicenseServiceUrl setting is missing.");
                    using (var client = new WebClient())
                    {
                        byte[] answer = client.UploadValues(url, new NameValueCollection
                        {
                            { "machineCode", machineCode },
                            { "licenseCode", licenseCode }
                        });
                        string[] lines = Encoding.UTF8.GetString(answer).Split(new[] { '\n' }, 2);
                        result = lines[0].Trim() == Accepted;
                        message = lines.Length > 1 ? lines[1].Trim() : "";
                    }
                    if (result)
                        File.WriteAllLines(Locations.LicenseFile, new[] { machineCode, Accepted, message });
                }
                catch (Exception ex)
                {
                    log.Error("License activation failed", ex);
                    message = ex.Message;
                }

                if (context != null)
                    context.Post(_ => completed(result, message), null);
                else
                    completed(result, message);
            });
        }
    }
}
