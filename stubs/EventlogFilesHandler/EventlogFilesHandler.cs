// Stand-in for the platform's event queue library (EventlogFilesHandler). Event files lie in date
// subfolders of the queue folder, one entry a line: "yyyy-MM-dd HH:mm:ss<TAB>source<TAB>text".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BisBase.Core;
using EventLogManager.Common;
using Microsoft.Win32;

namespace EventlogFilesHandler
{
    public static class Common
    {
        /// <summary>
        /// The queue folder, from the registry value EventlogEntriesDirectory.
        /// </summary>
        public static string EventlogEntriesDirectory
        {
            get
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(BisDeclares.BisRegistryPlatformPath))
                {
                    return key?.GetValue("EventlogEntriesDirectory") as string;
                }
            }
        }
    }

    public static class EventLogFilesDeclares
    {
        public const string EntryFilesExtentionWildcard = "*.evt";
        /// <summary>
        /// The set-aside folder is the queue folder's path with this suffix.
        /// </summary>
        public const string BackupDirectoryNameSuffix = "_Backup";
        /// <summary>
        /// A set-aside entry file's reason lies beside it, under its name plus this extension.
        /// </summary>
        public const string BackupReasonFileExtention = ".reason";
    }

    public class EventlogFileReader
    {
        public delegate void EntryReadHandler(BisEventLogEntry entry);

        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        private readonly FileInfo _file;

        private EventlogFileReader(FileInfo file)
        {
            _file = file;
        }

        public int CountOfEvents { get; private set; }

        /// <summary>
        /// The oldest entry file in the queue's date subfolders, or null.
        /// </summary>
        public static EventlogFileReader GetNextFile()
        {
            DirectoryInfo queue = new DirectoryInfo(Common.EventlogEntriesDirectory);
            if (!queue.Exists)
                return null;

            FileInfo next = queue.GetDirectories()
                .OrderBy(d => d.Name, StringComparer.Ordinal)
                .Select(d => d.GetFiles(EventLogFilesDeclares.EntryFilesExtentionWildcard)
                    .OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name, StringComparer.Ordinal).FirstOrDefault())
                .FirstOrDefault(f => f != null);
            return next == null ? null : new EventlogFileReader(next);
        }

        /// <summary>
        /// Hands every entry of the file to the handler. Gives false when the file is still open
        /// elsewhere, or when a line cannot be read: such a file is set aside with that reason.
        /// </summary>
        public bool Read(EntryReadHandler handler)
        {
            string[] lines;
            try
            {
                using (var stream = new FileStream(_file.FullName, FileMode.Open, FileAccess.Read, FileShare.None))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    lines = reader.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                }
            }
            catch (IOException)
            {
                return false;
            }

            var entries = new List<BisEventLogEntry>(lines.Length);
            for (int i = 0; i < lines.Length; i++)
            {
                string[] parts = lines[i].Split(new[] { '\t' }, 3);
                DateTime time;
                if (parts.Length < 3 || !DateTime.TryParseExact(parts[0], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                {
                    Finished(false, string.Format("Line {0} can not be read: {1}", i + 1, lines[i]));
                    return false;
                }
                entries.Add(new BisEventLogEntry(time, parts[1], parts[2]));
            }

            CountOfEvents = entries.Count;
            entries.ForEach(e => handler(e));
            return true;
        }

        /// <summary>
        /// Success deletes the file. Failure sets it aside under the same subfolder name in the
        /// set-aside folder, with a reason file beside it.
        /// </summary>
        public void Finished(bool success, string reason)
        {
            if (success)
            {
                _file.Delete();
                return;
            }

            string folder = Path.Combine(Common.EventlogEntriesDirectory + EventLogFilesDeclares.BackupDirectoryNameSuffix, _file.Directory.Name);
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, _file.Name);
            _file.MoveTo(target);
            File.WriteAllText(target + EventLogFilesDeclares.BackupReasonFileExtention, reason);
        }
    }
}
