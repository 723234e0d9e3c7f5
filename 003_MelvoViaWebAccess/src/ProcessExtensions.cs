using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;

namespace MelvoVia.WebAccess
{
    public static class ProcessExtensions
    {
        /// <summary>
        /// The direct children of a process: read from /proc where it exists (Mono on Linux has no
        /// WMI), otherwise from WMI. Children that exit meanwhile are left out.
        /// </summary>
        public static IEnumerable<Process> GetChildProcesses(int parentProcessId)
        {
            IEnumerable<int> ids;
            if (Directory.Exists("/proc"))
            {
                // /proc/<pid>/stat is "pid (name) state ppid ...", and the name may hold spaces.
                ids = Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(d => d.All(char.IsDigit))
                    .Where(d => ParentOf(d) == parentProcessId).Select(int.Parse).ToList();
            }
            else
            {
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessId FROM Win32_Process WHERE ParentProcessId=" + parentProcessId))
                {
                    ids = searcher.Get().Cast<ManagementObject>().Select(mo => Convert.ToInt32(mo["ProcessId"])).ToList();
                }
            }

            var result = new List<Process>();
            foreach (var id in ids)
            {
                try
                {
                    result.Add(Process.GetProcessById(id));
                }
                catch (ArgumentException)
                {
                }
            }
            return result;
        }

        private static int ParentOf(string pid)
        {
            try
            {
                var stat = File.ReadAllText(Path.Combine("/proc", pid, "stat"));
                return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
