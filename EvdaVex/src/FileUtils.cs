/*
 * Recursively empties a directory tree and then removes each directory left empty, logging every
 * deletion and failure instead of letting exceptions reach the caller.
 */
using System;
using System.IO;

using GarleVik.Log;

namespace EvdaVex
{
    public class FileUtils
    {
        private readonly ILogger _logger;
        
        public FileUtils(ILogger logger)
        {
            _logger = logger;
        }
        
        /// <summary>
        /// Works depth-first: first the files in this folder, then each subfolder by recursion,
        /// then this folder itself if it is now empty, so the root folder goes too when everything
        /// inside it went. A missing or unreadable path ends in one of the outer catches and is
        /// only logged.
        /// </summary>
        public void DeleteFilesInDirectory(string directoryPath)
        {
            try
            {
                // Iterate through all files in the current directory
                foreach (string file in Directory.EnumerateFiles(directoryPath))
                {
                    // Attempt to delete each file
                    try
                    {
                        if (File.Exists(file))
                        {
                            File.Delete(file);
                            _logger.Info($"Deleted file: {file}");
                        }
                    }
                    catch (IOException)
                    {
                        // A locked file stays, so its folder and every folder above it are not
                        // empty and survive; a locked file in a\b, for example, leaves both a\b
                        // and a in place.
                        _logger.Error($"File is locked: {file}");
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("FileUtils inside Evdavex exception: " + ex.Message);
                    }
                }

                // Recursively delete files in subdirectories
                foreach (string subDir in Directory.EnumerateDirectories(directoryPath))
                {
                    DeleteFilesInDirectory(subDir);
                }

                // After deleting files, check if the directory is empty before deletion
                if (Directory.GetFiles(directoryPath).Length == 0 && Directory.GetDirectories(directoryPath).Length == 0)
                {
                    Directory.Delete(directoryPath);
                    _logger.Info($"Deleted empty directory: {directoryPath}");
                }
            }
            catch (UnauthorizedAccessException)
            {
                _logger.Error($"Access denied: {directoryPath}");
            }
            catch (Exception ex)
            {
                _logger.Error("FileUtils inside Evdavex exception: " + ex);
            }
        }
    }
}
