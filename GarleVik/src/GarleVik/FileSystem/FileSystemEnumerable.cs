/*
 * Lazily enumerates the files and directories under a root that match any of a list of search
 * patterns. Each directory level yields its own matches first, once per full path. When the option
 * is AllDirectories, it then recurses depth-first into every subdirectory, using a new enumerable
 * with the same patterns, option and logger. Nothing is read from disk until enumeration starts,
 * and each enumeration reads the disk afresh.
 */
using GarleVik.Log;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GarleVik.FileSystem
{
    public class FileSystemEnumerable : IEnumerable<FileSystemInfo>
    {
        private ILogger _logger;
        private readonly DirectoryInfo _root;
        private readonly IList<string> _patterns;
        private readonly SearchOption _option;

        public FileSystemEnumerable(DirectoryInfo root, List<string> patterns, SearchOption option, ILogger logger)
        {
            _root = root;
            _patterns = patterns;
            _option = option;
            _logger = logger;
        }

        public FileSystemEnumerable(DirectoryInfo root, IList<string> patterns, SearchOption option)
        {
            _root = root;
            _patterns = patterns;
            _option = option;
        }

        public IEnumerator<FileSystemInfo> GetEnumerator()
        {
            // A null root, or a root that does not exist, yields nothing.
            if (_root != null)
            {
                if (!_root.Exists)
                    yield break;

                IEnumerable<FileSystemInfo> fsis = new List<FileSystemInfo>();

                try
                {
                    // For each pattern, matching directories come before matching files; an empty
                    // pattern list gives no matches at this level, but recursion below still runs.
                    foreach (var pattern in _patterns)
                    {
                        fsis = fsis
                          .Concat(_root.EnumerateDirectories(pattern, SearchOption.TopDirectoryOnly))
                          .Concat(_root.EnumerateFiles(pattern, SearchOption.TopDirectoryOnly));
                    }
                }
                catch (UnauthorizedAccessException) 
                {
                    yield break;
                }
                catch (PathTooLongException ex)
                {
                    _logger?.Error($"Could not process path '{_root.Parent.FullName}\\{_root.Name}'. {ex}");
                    yield break;
                }
                catch (IOException)
                {
                    yield break;
                }

                // A name that matches two patterns, such as a.txt for both "*.txt" and "a*", is
                // yielded only once.
                var seen = new HashSet<string>();
                foreach (var info in fsis) 
                    if (seen.Add(info.FullName))
                        yield return info;
                
                if(_option != SearchOption.AllDirectories)
                    yield break;

                // Subdirectories are listed with "*" rather than the patterns, so matches are also
                // found inside folders whose own names do not match.
                foreach (var dir in _root.EnumerateDirectories("*", SearchOption.TopDirectoryOnly))
                {
                    // Subenumerables get the logger, so path-length errors below the root are
                    // logged too.
                    var subEnumerable = new FileSystemEnumerable(dir, _patterns, _option) { _logger = _logger };

                    foreach (var info in subEnumerable)
                        yield return info;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
