/*
 * Deletes, on a thread-pool task, every direct subfolder of a folder next to the executable whose
 * name starts with a given prefix, together with all its contents. Any exception is caught and
 * logged at debug level only, so the returned task completes normally. A failure partway stops
 * deletion of the remaining matches.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using NLog;

namespace GaltalixCommon.Services
{
    public class FileSystemService
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public static Task DeleteAllDirectoriesStartingWithAsync(string parentFolder, string subFolder)
        {
            return Task.Run(() =>
            {
                try
                {
                    // parentFolder is taken relative to the executable's directory, not the
                    // working directory, and is joined with backslashes.
                    string sourceDir = Path.GetDirectoryName(Environment.ProcessPath) + "\\" + parentFolder + "\\";

                    // Check if the source directory exists
                    if (Directory.Exists(sourceDir))
                    {
                        // The pattern is the prefix followed by *, searched in direct children
                        // only; for example prefix "cache" matches "cache" and "cache_old" but not
                        // a deeper nested folder.
                        string[] directoriesToBeDeleted = Directory.GetDirectories(sourceDir, subFolder+"*");
                        logger.Debug($"Found {directoriesToBeDeleted.Length} directories to delete");

                        for (int i = 0; i < directoriesToBeDeleted.Length; i++)
                        {
                            logger.Debug($"Deleting directory: {directoriesToBeDeleted[i]}");
                            // true deletes recursively, so files and subfolders inside each match
                            // go too.
                            Directory.Delete(directoriesToBeDeleted[i], true);
                            logger.Debug($"Directory {directoriesToBeDeleted[i]} deleted successfully");
                        }
                    }
                    else
                    {
                        logger.Debug($"Directory {sourceDir} does not exist");

                    }
                }
                catch (Exception ex)
                {
                    logger.Debug($"Error deleting the directory: {ex.Message}");
                }
            });
        }
    }
}
