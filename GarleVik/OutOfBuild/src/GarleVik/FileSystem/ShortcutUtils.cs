/*
 * Reads and edits Windows shortcut (.lnk) files through the Shell32 COM automation model. Each
 * public call resolves the path to a ShellLinkObject through GetLinkObject. GetLinkObject asks a
 * new Shell.Application instance for the containing folder, parses the file name in it and takes
 * the item's link. Non-.lnk paths, missing items and access errors give null, so callers get null
 * or no change instead. A static logger, set through setLogger, is optional and is used only for
 * unexpected failures.
 */
using GarleVik.Log;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace GarleVik.FileSystem
{
    public static class ShortcutUtils
    {
        /// <summary>
        /// Shared by all calls and null until setLogger runs; every use is null-conditional, so
        /// logging is simply skipped without it.
        /// </summary>
        private static ILogger _logger;
        public static void setLogger(ILogger logger) 
        {
            _logger = logger;
        }
        public static string GetArguments(string path)
        {
            return GetLinkObject(path)?.Arguments;
        }

        public static void SetArguments(string path, string arguments)
        {
            var shortcut = GetLinkObject(path);
            // A non-shortcut or unreadable path leaves the file untouched; Save is what writes the
            // new arguments to disk.
            if (shortcut != null)
            {
                shortcut.Arguments = arguments;
                shortcut.Save();
            }
        }

        public static string GetTarget(string path)
        {
            try
            {
                // A link with no resolvable target gives null, either through the
                // null-conditionals or through the COM catch below.
                return GetLinkObject(path)?.Target?.Path;
            }
            catch (COMException) 
            { 
                return null;
            
            }
            catch (Exception ex)
            {
                _logger?.Info($"GetTarget: Scanned link: {path}");
                _logger?.Error($"GetLinkObject {ex.Message}");
                return null;
            }
        }

        private static bool IsShortcut(string path)
        {
            // Only the extension is checked, and case-insensitively, so "App.LNK" counts; the file
            // contents are not examined.
            return path.ToLower().EndsWith(".lnk");
        }

        private static Shell32.ShellLinkObject GetLinkObject(string path)
        {
            if (!IsShortcut(path))
                return null;

            var directory = Path.GetDirectoryName(path);
            var filename = Path.GetFileName(path);

            // ParseName yields null for a name not found in the folder, which the null-conditional
            // below turns into a null result.
            var folderItem = GetShell32Folder(directory).ParseName(filename);

            try
            {
                return folderItem?.GetLink as Shell32.ShellLinkObject;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
            catch (Exception ex)
            {
                _logger?.Info($"Scanned link: {folderItem}");
                _logger?.Error($"GetLinkObject {ex.Message}");
                return null;
            }
        }

        private static Shell32.Folder GetShell32Folder(string folderPath)
        {
            var type = Type.GetTypeFromProgID("Shell.Application");
            var instance = Activator.CreateInstance(type);
            return (Shell32.Folder)type.InvokeMember
                (
                    "NameSpace"
                    , BindingFlags.InvokeMethod
                    , null
                    , instance
                    , new object[] { folderPath}
                );
        }
    }
}
