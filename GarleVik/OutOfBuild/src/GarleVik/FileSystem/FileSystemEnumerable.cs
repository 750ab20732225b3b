/*
 * Lists the file-system entries under a directory that match any of a set of search patterns, as a
 * lazy sequence. Each enumeration scans the root once per pattern, directories before files, and
 * yields every full path only once. With recursive search it then builds a new instance for each
 * subdirectory, sharing the same patterns, option and logger, and yields its results in turn. A
 * missing root, or an access or I/O error while the scan is set up, gives an empty sequence for
 * that directory.
 */
using GarleVik.Log;
using System.Collections;

namespace GarleVik.FileSystem
{
    public class FileSystemEnumerable : IEnumerable<FileSystemInfo>
    {
        /// <summary>
        /// Not readonly, so that recursive instances can copy it in an object initializer; it stays
        /// null when the three-argument constructor is used, which is why it is read with a null
        /// check.
        /// </summary>
        private ILogger _logger;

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

        private readonly DirectoryInfo _root;
        private readonly IList<string> _patterns;
        private readonly SearchOption _option;

        public IEnumerator<FileSystemInfo> GetEnumerator()
        {
            // A null or missing root yields nothing and does not throw.
            if (_root != null && _root.Exists)
            {
                IEnumerable<FileSystemInfo> files = new List<FileSystemInfo>();
                try
                {
                    foreach (var pattern in _patterns)
                    {
                        files = files
                            .Concat(_root.EnumerateDirectories(pattern))
                            .Concat(_root.EnumerateFiles(pattern));
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    yield break;
                }
                catch (PathTooLongException e)
                {
                    // Only path-length errors are logged; the other caught errors end this
                    // directory's results silently.
                    _logger?.Error($"Could not process path '{_root.Parent.FullName}\\{_root.Name}'. {e}");
                    yield break;
                }
                catch (IOException)
                {
                    yield break;
                }

                // Stops entries that match more than one pattern from repeating, e.g. patterns
                // "*.cs" and "*" both match a.cs, which is yielded once.
                var seen = new HashSet<string>();
                foreach (FileSystemInfo file in files)
                {
                    if (seen.Add(file.FullName))
                        yield return file;
                }

                // For top-directory search, only the root's own matches are returned.
                if (_option != SearchOption.AllDirectories)
                {
                    yield break;
                }

                // Recursion uses "*" so that every subdirectory is searched, whether or not its
                // name matches a pattern.
                foreach (var subDir in _root.EnumerateDirectories("*"))
                {
                    var dirEnumer = new FileSystemEnumerable(subDir, _patterns, _option) { _logger = _logger };
                    foreach (FileSystemInfo dirSubDir in dirEnumer)
                    {
                        yield return dirSubDir;
                    }
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
