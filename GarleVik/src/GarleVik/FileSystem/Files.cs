/*
 * Provides static file-system helpers that search recursively by exact name or by extension,
 * delete what they find, prune installer files, copy trees, compute MD5 checksums and edit text
 * and YAML files. Most searches swallow I/O exceptions and return whatever they gathered. They
 * pause 1 ms per folder, and one overload makes that pause optional through lowCpuUtilization. The
 * Remove methods pass their search results to the private Remove, which stops at the first delete
 * that throws and returns its message, so true means no delete failed.
 */
using YamlDotNet.RepresentationModel;

namespace GarleVik.FileSystem
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using Log;
    using System.Threading;
    using Microsoft.VisualBasic.FileIO;

    public static class Files
    {
        /// <summary>
        /// Given a path and filename, recursively finds and returns all files with a specified name in a specified folder.
        /// </summary>
        /// <param name="root">Path of the folder to search within.</param>
        /// <param name="filename">Name of file to search</param>
        /// <returns>Returns list of full paths to all matching files in the folder.</returns>
        public static List<string> GetWithName(string root, string filename)
        {
            // Starts empty, so an unreadable root gives an empty list instead of an exception.
            List<string> matches = new List<string>();
            try
            {
                // Matching is an exact, case-sensitive comparison of the file name only.
                matches = Directory.GetFiles(root)
                    .Where(file => Path.GetFileName(file).Equals(filename)).ToList();
                var subdirs = Directory.GetDirectories(root);
                foreach (var dir in subdirs)
                {
                    // The recursive call catches its own errors, so an unreadable subfolder
                    // contributes nothing and the loop goes on.
                    if (GetWithName(dir, filename)?.Count > 0)
                    {
                        matches.AddRange(GetWithName(dir, filename));
                    }

                    // A 1 ms pause per subfolder means 1000 folders add at least a second to the
                    // scan.
                    Thread.Sleep(1);
                }
            }
            catch (Exception)
            {
            }

            return matches;
        }

        /// <summary>
        /// Given a path and filename, recursively finds and returns all files with a specified name in a specified folder.
        /// </summary>
        /// <param name="root">Path of the folder to search within.</param>
        /// <param name="ignoredFolders">List of folder names that should be excluded from the search</param>
        /// <param name="filename">Name of file to search.</param>
        /// <returns>Returns list of full paths to all matching files in the folder.</returns>
        public static List<string> GetWithName(string root, List<string> ignoredFolders, string filename)
        {
            var matches = new List<string>();
            try
            {
                var files = Directory.GetFiles(root).ToList();
                var subdirs = Directory.GetDirectories(root).ToList();
                // Exclusion is a substring test on the full path, so an ignored "bin" also drops
                // "cabinet". It filters both files and subfolders at every level before recursing.
                foreach (string ignoredFolder in ignoredFolders)
                {
                    files.RemoveAll(f => f.Contains(ignoredFolder));
                    subdirs.RemoveAll(f => f.Contains(ignoredFolder));
                    Thread.Sleep(1);
                }

                matches = files
                    .Where(file => Path.GetFileName(file).Equals(filename)).ToList();
                foreach (var dir in subdirs)
                {
                    matches.AddRange(GetWithName(dir, ignoredFolders, filename));
                    Thread.Sleep(1);
                }
            }
            catch (Exception)
            {
                // A failure listing this folder returns the empty list. Deeper failures are caught
                // inside the recursive call, so sibling folders are still searched.
                return matches;
            }

            return matches;
        }

        /// <summary>
        /// Recursively finds all files with a specified pattern in the extension (e.g. "jsp" which would find "file.jsp").
        /// </summary>
        /// <param name="root">Path of the folder to search within.</param>
        /// <param name="pattern">Case insensitive single extension (e.g. "jsp").</param>
        /// <returns>Returns list of full paths to all matching files in the folder.</returns>
        public static List<string> GetWithPattern(string root, string pattern)
        {
            // GetWithPatternFlat never throws, but GetDirectories here is outside any try, so an
            // unreadable root throws to the caller while a failing subfolder is skipped by the
            // catch around the recursion.
            var matchingFiles = GetWithPatternFlat(root, pattern);
            var subdirs = Directory.GetDirectories(root);
            foreach (var dir in subdirs)
            {
                try
                {
                    matchingFiles.AddRange(GetWithPattern(dir, pattern));
                }
                catch (Exception)
                {
                }

                Thread.Sleep(1);
            }

            return matchingFiles;
        }
        /// <summary>
        /// Works like the overload above but drops matched files and subfolders whose full path
        /// contains any ignored name. It sleeps only when lowCpuUtilization is true and passes the
        /// flag down each level.
        /// </summary>
        public static List<string> GetWithPattern(string root, List<string> ignoredFolders, string pattern, bool lowCpuUtilization = true)
        {
            var matchingFiles = GetWithPatternFlat(root, pattern);
            var subdirs = Directory.GetDirectories(root).ToList();

            foreach (string ignoredFolder in ignoredFolders)
            {
                matchingFiles.RemoveAll(f => f.Contains(ignoredFolder));
                subdirs.RemoveAll(f => f.Contains(ignoredFolder));
            }

            foreach (var dir in subdirs)
            {
                try
                {
                    matchingFiles.AddRange(GetWithPattern(dir, ignoredFolders, pattern, lowCpuUtilization));
                }
                catch (Exception)
                {
                }

                if (lowCpuUtilization)
                {
                    Thread.Sleep(1);
                }
            }

            return matchingFiles;
        }

        /// <summary>
        /// Flat find all files with a specified pattern in the extension (e.g. "jsp" which would find "file.jsp").
        /// </summary>
        /// <param name="root">Path of the folder to search within.</param>
        /// <param name="pattern">Case insensitive single extension (e.g. "jsp").</param>
        /// <returns>Returns list of full paths to all matching files in the folder.</returns>
        public static List<string> GetWithPatternFlat(string root, string pattern)
        {
            var matchingFiles = new List<string>();
            try
            {
                // Only the file path is lower-cased, so pattern must be given in lower case. No
                // dot is added, so "jsp" also matches "filejsp".
                matchingFiles = Directory.GetFiles(root)
                    .Where(file => file.ToLower().EndsWith(pattern)).ToList();
            }
            catch (Exception)
            {
            }

            return matchingFiles;
        }

        /// <summary>
        /// Recursively finds all files with a specified pattern in the extension (e.g. "jsp" which would find "file.jsp").
        /// </summary>
        /// <param name="root">Path of the folder to search within.</param>
        /// <param name="patterns">List of case insensitive single extension (e.g. "jsp").</param>
        /// <returns>Returns list of full paths to all matching files in the folder.</returns>
        public static List<string> GetWithPattern(string root, List<string> patterns)
        {
            var matchingFiles = new List<string>();
            try
            {
                matchingFiles = Directory.GetFiles(root)
                    .Where(file =>
                    {
                        // Normalises the extension to a leading dot and lower case, so patterns
                        // must be written like ".jsp". A file without an extension becomes "." and
                        // matches only a "." entry.
                        var ext = "." + Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
                        return patterns.Contains(ext);
                    }).ToList();
                // If listing subfolders fails, the files already matched at this level are still
                // returned.
                var subdirs = Directory.GetDirectories(root);
                foreach (var dir in subdirs)
                {
                    matchingFiles.AddRange(GetWithPattern(dir, patterns));
                    Thread.Sleep(1);
                }
            }
            catch (Exception)
            {
            }

            return matchingFiles;
        }

        /// <summary>
        /// Recursively finds all files with a specified pattern in the extension (e.g. "jsp" which would find "file.jsp") in all root folders recursively.
        /// </summary>
        /// <param name="paths">Path of the folder to search within.</param>
        /// <param name="patterns">List of case insensitive single extension.</param>
        /// <returns>Returns list of full paths to all matching files in the folder.</returns>
        public static List<string> GetWithPattern(List<string> paths, List<string> patterns)
        {
            // Joins the per-root results without removing duplicates, so overlapping roots such as
            // C:\a and C:\a\b list the files of C:\a\b twice.
            var matches = new List<string>();
            foreach (var path in paths)
            {
                matches.AddRange(GetWithPattern(path, patterns));
                Thread.Sleep(1);
            }

            return matches;
        }
        public static List<string> GetWithPattern(List<string> paths, string pattern)
        {
            var matches = new List<string>();
            foreach (var path in paths)
            {
                // There is no try around this call, and an unreadable root makes it throw, which
                // ends the loop and propagates to the caller.
                matches.AddRange(GetWithPattern(path, pattern));
                Thread.Sleep(1);
            }

            return matches;
        }

        public static List<string> GetWithPatternFlat(List<string> paths, string pattern, out string error)
        {
            var matches = new List<string>();
            error = string.Empty;
            foreach (var path in paths)
            {
                try
                {
                    matches.AddRange(GetWithPatternFlat(path, pattern));
                    Thread.Sleep(1);
                }
                catch (Exception e)
                {
                    // Collects messages joined by newlines, so one failing path does not stop the
                    // others.
                    error += e.Message + "\n";
                }
            }

            return matches;
        }

        /// <summary>
        /// Returns true when every found file was deleted or had already gone; errorMsg then is
        /// empty, otherwise it holds the first failure.
        /// </summary>
        public static bool RemoveWithName(string path, string name, out string errorMsg)
        {
            var files = GetWithName(path, name);
            errorMsg = Remove(files);
            return string.IsNullOrEmpty(errorMsg);
        }

        public static bool RemoveWithName(string path, List<string> ignoredFolders, string name, out string errorMsg)
        {
            var files = GetWithName(path, ignoredFolders, name);
            errorMsg = Remove(files);
            return string.IsNullOrEmpty(errorMsg);
        }

        /// <summary>
        /// Uses the single-pattern search, which throws if the root itself cannot be listed instead
        /// of returning false.
        /// </summary>
        public static bool RemoveWithPattern(string path, string pattern, out string errorMsg)
        {
            var files = GetWithPattern(path, pattern);
            errorMsg = Remove(files);
            return string.IsNullOrEmpty(errorMsg);
        }

        public static bool RemoveWithPattern(string path, List<string> patterns, out string errorMsg)
        {
            var files = GetWithPattern(path, patterns);
            errorMsg = Remove(files);
            return string.IsNullOrEmpty(errorMsg);
        }

        /// <summary>
        /// Converts the array for the multi-root search, whose patterns need the leading-dot form.
        /// </summary>
        public static bool RemoveWithPattern(string[] paths, List<string> patterns, out string errorMsg)
        {
            var files = GetWithPattern(paths.ToList(), patterns);
            errorMsg = Remove(files);
            return string.IsNullOrEmpty(errorMsg);
        }

        public static bool RemoveTree(string path, out string error)
        {
            error = string.Empty;
            try
            {
                // GetAttributes throws for a missing path, so a target that does not exist returns
                // false with the exception's message.
                if ((File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    // The Visual Basic FileSystem helper removes the folder together with
                    // everything in it.
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path, DeleteDirectoryOption.DeleteAllContents);
                }
                else
                {
                    File.Delete(path);
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public static void RemoveInstallerFiles(string parentDir, out string errorMsg, string extension)
        {
            errorMsg = string.Empty;
            try
            {
                var di = new DirectoryInfo(parentDir);
                foreach (var file in di.GetFiles())
                {
                    // Checks only top-level files, using case-sensitive substring tests;
                    // FileInfo.Extension includes the dot, so both "exe" and ".exe" match ".exe".
                    if ((file.Name.Contains("Pelvator_") && file.Extension.Contains(extension)))
                    {
                        file.Delete();
                    }
                }
            }
            catch (Exception e)
            {
                // The first failure ends the loop and leaves later matching files in place.
                errorMsg = "Error while removing installers: " + e.Message;
            }
        }

        public static void LeaveLastInstallerFiles(string dir, int numberOfInstallersToLeave, ILogger logger, string extension)
        {
            try
            {
                var di = new DirectoryInfo(dir);
                // Sorts newest first by creation time, so the first numberOfInstallersToLeave
                // matches are kept: with 5 matches and 2 to keep, the two newest stay and three
                // are deleted.
                var files = di.GetFiles().OrderByDescending(file => file.CreationTime);
                int i = 0;
                foreach (var file in files)
                {
                    if (file.Name.Contains("Pelvator_") && file.Extension.Contains(extension) &&
                        i < numberOfInstallersToLeave)
                    {
                        i++;
                        logger.Debug("Installer left " + file.Name);
                        continue; 
                    }

                    if (file.Name.Contains("Pelvator_") && file.Extension.Contains(extension) &&
                        i >= numberOfInstallersToLeave)
                    {
                        // Each deleted installer's folder is expected beside it, named like the
                        // file without its extension, so setup_1.msi pairs with setup_1.
                        var installerDirectory = new DirectoryInfo(file.DirectoryName + "\\" + Path.GetFileNameWithoutExtension(file.FullName));
                        logger.Debug("Installer delete " + file.Name);
                        logger.Debug("Installer folder delete " + installerDirectory.Name);
                        // Both deletes are tried separately with errors ignored, so a missing
                        // folder does not stop the file from being deleted.
                        try
                        {
                            Directory.Delete(installerDirectory.FullName, true);
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            file.Delete();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Error while removing installers from " + dir + ": " + e.Message);
            }
        }

        public static bool IsChecksumEqual(string dest, string url, string checksum, out string errorMsg)
        {
            errorMsg = string.Empty;
            try
            {
                // A null or empty expected checksum skips verification and counts as a match.
                if (string.IsNullOrEmpty(checksum))
                {
                    return true;
                }

                string filename = Path.GetFileName(url);
                // dest is concatenated, not combined, so it must end with a separator: "C:\dl\"
                // plus a url ending in "a.msi" gives "C:\dl\a.msi".
                string destination = dest + filename;

                // The comparison is ordinal and case-sensitive against lower-case hex, so checksum
                // must be lower case.
                return checksum.Equals(CalculateChecksum(destination));
            }
            catch (Exception ex)
            {
                errorMsg = "File Checksum calculation error " + ex.Message;
                return false;
            }
        }

        public static string CalculateChecksum(string installerPath)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(installerPath))
                {
                    // Produces the MD5 digest of the whole file as 32 lower-case hex characters
                    // without dashes.
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
            }
        }

        /// <summary>
        /// Skips missing files. The first delete that throws stops the loop, its message is
        /// returned and later files stay; an empty string tells callers that everything succeeded.
        /// </summary>
        private static string Remove(List<string> files)
        {
            foreach (var file in files)
            {
                if (File.Exists(file))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        return ex.Message;
                    }
                }
            }

            return string.Empty;
        }

        public static void CopyAll(DirectoryInfo source, DirectoryInfo target, ILogger logger = null)
        {
            // Returns at once when source and target match case-insensitively, so a folder is
            // never copied onto itself.
            if (source.FullName.ToLower() == target.FullName.ToLower())
            {
                return;
            }

            // Check if the target directory exists, if not, create it.
            if (Directory.Exists(target.FullName) == false)
            {
                Directory.CreateDirectory(target.FullName);
            }

            // Copy each file into it's new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                try
                {
                    // Overwrites existing files; a file that fails is logged when a logger is
                    // given and then skipped.
                    fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);
                }
                catch (Exception e)
                {
                    logger?.Error("Cannot copy file " + fi.Name + ": " + e.Message);
                }
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                // CreateSubdirectory returns an existing folder instead of failing, so copying
                // into an existing tree merges into it.
                DirectoryInfo nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir, logger);
            }
        }
      
        public static void RemoveFolder(string destinationDir, string adminPrefix)
        {
            var di = new DirectoryInfo(destinationDir);
            var directories = di.GetDirectories();

            foreach (var dir in directories)
            {
                // Only the folder name is lower-cased, so adminPrefix must be lower case to match.
                // Any direct subfolder containing it is deleted with its contents, and exceptions
                // reach the caller.
                if (dir.Name.ToLower().Contains(adminPrefix))
                {
                    Directory.Delete(dir.FullName, true);
                }
            }
        }

        public static void ReplaceInFile(string filePath, IDictionary<string, string> toBeReplaced)
        {
            string content = File.ReadAllText(filePath);
            // Applies the pairs in the dictionary's enumeration order to the running result, so a
            // later pair can rewrite earlier output: {a→b, b→c} can turn "a" into "c".
            content = toBeReplaced.Aggregate(content, (current, pair) => current.Replace(pair.Key, pair.Value));
            File.WriteAllText(filePath, content);
        }

        public static bool ReplaceWindowsEventInYaml(string filePath, string newXpathQuery)
        {
            var yaml = new YamlStream();

            using (var reader = File.OpenText(filePath))
            {
                yaml.Load(reader);
                // Expects the first YAML document to be a mapping holding a scrape_configs
                // sequence; any other shape throws a cast or missing-key exception to the caller.
                var mapping = (YamlMappingNode)yaml.Documents[0].RootNode;
                foreach (var node in (YamlSequenceNode)mapping.Children[new YamlScalarNode("scrape_configs")])
                {
                    var entry = (YamlMappingNode)node;
                    // Selects entries by searching their whole rendered text for the marker, then
                    // requires a windows_events mapping that holds an xpath_query scalar.
                    if (entry.ToString().Contains("{COMPUTERNAME}_windows"))
                    {
                        var xpath = (YamlScalarNode)((YamlMappingNode)entry.Children[new YamlScalarNode("windows_events")]).Children[new YamlScalarNode("xpath_query")];
                        if (newXpathQuery.Equals(xpath.Value))
                        {
                            // Leaves the file unwritten when a matching entry already holds the
                            // new query.
                            return false;
                        }
                        else
                        { 
                            xpath.Value = newXpathQuery;
                        }
                        
                    }
                }
            }

            // Writing happens only after the reader is disposed because CreateText truncates the
            // same file. The whole stream is saved and true is returned even when no entry
            // matched.
            using (var writer = File.CreateText(filePath))
            {
                yaml.Save(writer, false);
            }

            return true;
        }
    }
}
