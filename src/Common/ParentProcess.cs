using System.Diagnostics;
using System.IO;

namespace EventLogManager.Common
{
    public static class ParentProcess
    {
        /// <summary>
        /// Reads the parent id from /proc/self/stat. An id of 1 means the starter is gone or init
        /// started the process, so there is no parent to report (null).
        /// </summary>
        public static Process FindParentProcess()
        {
            // The fields after the command name, which is in parentheses, are: state, parent id, ...
            string stat = File.ReadAllText("/proc/self/stat");
            string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            int parentId = int.Parse(fields[1]);
            return parentId <= 1 ? null : Process.GetProcessById(parentId);
        }
    }
}
