/*
 * Moves entry files from the backup folder, named as the entries folder plus a suffix, back into
 * the entries folder. Each subfolder of the backup folder gets a subfolder of the same name in the
 * entries folder. Its entry files are moved there, with a numeric prefix when a name is taken,
 * their reason files are deleted, and the backup subfolder is removed once it holds no files. A
 * stop request ends the move between folders or files, and any exception is logged and ends the
 * whole move.
 */
using Bis.Core;
using EventlogFilesHandler;
using System;
using System.IO;

namespace EventLogManager
{
    public class EventLogDirectoryMgr
    {
        public static void MoveFilesFromBackupedFolder()
        {
            try
            {
                string entriesDirectory = EventlogFilesHandler.Common.EventlogEntriesDirectory;
                string backupedDirectory = entriesDirectory + EventLogFilesDeclares.BackupDirectoryNameSuffix;

                if (string.IsNullOrEmpty(entriesDirectory)) {
                    BisLogger.Instance.WriteNormal("MoveFilesFromBackupedFolder: entries directory name is empty!");
                    return;
                }

                if (string.IsNullOrEmpty(backupedDirectory)) {
                    BisLogger.Instance.WriteNormal("MoveFilesFromBackupedFolder: backuped directory name is empty!");
                    return;
                }

                DirectoryInfo winfo = new DirectoryInfo(backupedDirectory);
                if (!winfo.Exists) // nothing at all to move
                    return;

                DirectoryInfo rinfo = new DirectoryInfo(entriesDirectory);
                if (!rinfo.Exists) // create directory if not exists
                    rinfo.Create();

                BisLogger.Instance.WriteNormal($"MoveFilesFromBackupedFolder: Move entries from '{backupedDirectory}' to '{entriesDirectory}'!");
                // check for subdirectories (e.g. directory is named with date and time
                DirectoryInfo[] wDirInfos = winfo.GetDirectories();
                // Only subfolders are handled; files lying directly in the backup folder stay
                // where they are.
                foreach (DirectoryInfo currDir in wDirInfos) {
                    if (MainStorage.Instance.IsStoped) // don't move if a stop is requested
                        return;

                    // create a sudirectory /yyyy _MM_dd  in reading directory
                    DirectoryInfo subRinfo = rinfo.CreateSubdirectory(currDir.Name);

                    // handle all at figures
                    FileInfo[] entryFiles = currDir.GetFiles(EventLogFilesDeclares.EntryFilesExtentionWildcard);
                    foreach (FileInfo entryFile in entryFiles) {
                        if (MainStorage.Instance.IsStoped) // don't move if a stop is requested
                            return;

                        string entryRenamed = subRinfo.FullName + "\\" + entryFile.Name;
                        // On a name clash a counter is prefixed until a free name is found: if
                        // entry.x exists, 0_entry.x is tried, then 1_entry.x, and so on.
                        int renameRound = 0;
                        while (new FileInfo(entryRenamed).Exists) {
                            entryRenamed = subRinfo.FullName + "\\" + renameRound.ToString() + "_" + entryFile.Name;
                            renameRound++;
                        }
                        File.Move(entryFile.FullName, entryRenamed);

                        // remove reason file
                        FileInfo originalReason = new FileInfo(entryFile.FullName + EventLogFilesDeclares.BackupReasonFileExtention);
                        // The reason file sits at the entry's old path in the backup folder plus
                        // the reason extension. It is removed only after the move succeeded.
                        if (originalReason.Exists)
                            originalReason.Delete();
                    }

                    // Any file still present, such as one not matching the entry wildcard, keeps
                    // the subfolder in place.
                    if (currDir.GetFiles().Length == 0)
                        currDir.Delete(false);
                }
            }
            catch (Exception ex)
            {
                MainStorage.Instance.WriteLine($"MoveFilesFromBackupedFolder: exception {ex.GetType()}:", ex);
            }
        }
    }
}
