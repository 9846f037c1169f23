/*
 * Cleanup helpers that delete a fax's files and folders by ID from the service folders.
 * CleanFolders always clears the Solvolia, ready, trash and temp folders, and it clears the failed
 * and unknown folders only when result_ok is true, so copies kept there for a failed fax survive.
 */
using F2MHelper;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;

namespace Fax_To_Email  {
    class Utils : F2MHelper.Utils {
        protected static Logger logger = LogManager.GetCurrentClassLogger();
        public static void CleanFolders(string id, bool result_ok) {
            RemoveFromFolder(Folders.Instance.Solvolia, id);
            RemoveFromFolder(Folders.Instance.Ready, id);
            RemoveFromFolder(Folders.Instance.Trash, id);
            RemoveFromFolder(Folders.Instance.TempFolder, id);
            if (result_ok) {             
                RemoveFromFolder(Folders.Instance.Failed, id);
                RemoveFromFolder(Folders.Instance.Unknown, id);
            }
            F2MHelper.LictInstnceCleaner.Instance.Delete(id);
        }
        public static void RemoveFromFolder(string folder, string id) {
            DirectoryInfo _DirectoryInfo = new DirectoryInfo(folder);
            // Only the top level is scanned, and a file matches when its name without extension
            // contains the ID, so ID 42 matches both 42.xml and 142.tif.
            foreach (FileInfo files_info in _DirectoryInfo.GetFiles()) {
                string name = Path.GetFileNameWithoutExtension(files_info.Name);
                if (name.Contains(id)) {
                    F2MHelper.Utils.Remove(files_info);
                }
            }
            // A folder must equal the ID exactly, not just contain it.
            foreach (DirectoryInfo dir_info in _DirectoryInfo.GetDirectories()) {
                string name = dir_info.Name;
                if (name.Equals(id)) {
                    try {
                        // Delete(true) removes the folder with all its contents; a failure is
                        // logged and the loop goes on.
                        dir_info.Delete(true);
                    }
                    catch(Exception e) {
                        logger.Error("Failed to remove directories files and folders by ID: {0} from folder: {1}. Error: {2}.", id, folder, e.Message);
                    }
                }
            }
        }
    }
}
