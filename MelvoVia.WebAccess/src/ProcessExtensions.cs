/*
 * Lists the direct child processes of a process: WMI gives the ids of the Win32_Process rows with
 * that parent, and each id is opened as a Process and gathered into a list before returning.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;

namespace MelvoVia.WebAccess
{
    public static class ProcessExtensions
    {
        /// <summary>
        /// The direct children of a process, found through WMI. Children that exit meanwhile are
        /// left out.
        /// </summary>
        public static IEnumerable<Process> GetChildProcesses(int parentProcessId)
        {
            var result = new List<Process>();
            using (var searcher = new ManagementObjectSearcher("SELECT ProcessId FROM Win32_Process WHERE ParentProcessId=" + parentProcessId))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    try
                    {
                        // GetProcessById throws ArgumentException for an id whose process has
                        // ended since the query ran.
                        result.Add(Process.GetProcessById(Convert.ToInt32(mo["ProcessId"])));
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }
            return result;
        }
    }
}
