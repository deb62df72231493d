/*
 * Moves stored logbook documents lying directly in a folder into dated subfolders taken from their
 * file names. UpgradeStructure lists the top-level .png and .htm-style files through GetFiles and
 * moves each one; a file that fails is logged and skipped. Because only the top level is searched,
 * files already moved aren't found again, and a later run just logs that nothing is left.
 */
using Bis.Core;
using EventlogFilesHandler;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EventLogManager
{
    /// <summary>
    /// Class for checking, if the file structure must be changed, preparing the directories structure and storing the documents for the logbook entries
    /// </summary>
    public class EventLogStoredDocumentsMgr
    {
        public static void UpgradeStructure(string directory)
        {
            List<string> SearchPatterns = new List<string>(2) { "*.png" , "*.htm?" };

            List<string> files = GetFiles(directory, SearchPatterns, SearchOption.TopDirectoryOnly);        

            if (files.Count <= 0) {
                BisLogger.Instance.WriteNormal("Nothing to upgrade within folder '{0}'. The file structure was allready updated.", directory);
                return;
            }

            BisLogger.Instance.WriteNormal("Within the folder '{0}' '{1}' file(s) need to be moved to the new file structure.", directory, files.Count.ToString());           

            foreach (string file in files) {
                MoveFileToNewStructure(file);
            }

            BisLogger.Instance.WriteNormal("All files from '{0}' moved successfully to the new file structure.", directory);
        }

        /// <summary>
        /// The target folder is created when missing. File.Move fails if a file of that name is
        /// already there, and that error is only logged.
        /// </summary>
        private static void MoveFileToNewStructure(string file)
        {
            try
            {
                FileInfo info = new FileInfo(file);
                string fullNameTarget = Path.Combine(info.DirectoryName, GetFolderStructure(info.Name), info.Name);

                FileInfo target = new FileInfo(fullNameTarget);
                if (!target.Directory.Exists)
                    Directory.CreateDirectory(target.DirectoryName);

                File.Move(file, fullNameTarget);
            }
            catch (Exception ex)
            {
                BisLogger.Instance.WriteError("Error while moving files to new structure: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Returns the folder structure yyyy\MM\dd
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static string GetFolderStructure(string fileName)
        {
            StringBuilder folderStructure = new StringBuilder(20);
            // The date is read backwards from the last underscore: day, month and year take the 8
            // characters that end six characters before it. With the underscore at index 20, day
            // is at 6–7, month at 8–9 and year at 10–13; position >= 14 keeps every Substring
            // start at zero or above.
            int position = fileName.LastIndexOf("_");
            if (position >= 14)
            {
                int i;
                string year = fileName.Substring(position - 10, 4); 
                string month = fileName.Substring(position - 12, 2);
                string day = fileName.Substring(position - 14, 2);                

                // Each part only has to parse as an integer. Names that fail this, or have no
                // underscore at index 14 or later, go to the Backup subfolder.
                if (IsNumeric(year, out i) && IsNumeric(month, out i) && IsNumeric(day, out i))
                {
                    folderStructure.Append(year);
                    folderStructure.Append("\\");
                    folderStructure.Append(month);
                    folderStructure.Append("\\");
                    folderStructure.Append(day);
                    folderStructure.Append("\\");
                    return folderStructure.ToString();
                }            
            }
            folderStructure.Append("Backup\\");
            return folderStructure.ToString();
        }

        private static bool IsNumeric(string num, out int result)
        {
            return Int32.TryParse(num, out result);
        }

        /// <summary>
        /// Runs Directory.GetFiles once per pattern and joins the results in pattern order.
        /// </summary>
        public static List<string> GetFiles(string path, List<string> searchPatterns, SearchOption searchOption)
        {
            return searchPatterns.SelectMany(x => Directory.GetFiles(path, x, searchOption)).ToList();
        }
    }   
}
