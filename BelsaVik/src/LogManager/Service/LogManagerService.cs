/*
 * Cleans two log folders on a DispatcherTimer: a shared folder under the path from PathUtil, and a
 * logs folder beside the directory holding the running assembly. The first tick comes five minutes
 * after construction, and every later tick comes a day apart. Each run deletes any file ten days
 * old or older, gzips each non-empty .log file at least a day old, and then deletes those .log
 * files. DisposeService detaches the handler and stops the timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using GarleVik.Log;
using GarleVik.Utils;

namespace BelsaVik.LogManager.Service;

public class LogManagerService : ILogManagerService, IDisposable
{
    private readonly string adminLogPathComponent = @"\Public\PelvatorCache\logs";
    private string userLogPath, adminLogPath;
    private DispatcherTimer managerTimer;
    private readonly ILogger _logger;

    public void Dispose()
    {
    }

    public void DisposeService()
    {
        //Cancellation signal
        managerTimer.Tick -= ManagerTimer_Elapsed;
        managerTimer.Stop();
    }

    public LogManagerService(ILogger logger)
    {
        _logger = logger;
        CreatePaths();
        try
        {
            // DispatcherTimer raises Tick on the dispatcher of the thread that creates it, so the
            // cleaning runs on that thread.
            managerTimer = new DispatcherTimer();
            managerTimer.Interval = TimeSpan.FromMinutes(5);
            managerTimer.Tick += ManagerTimer_Elapsed;
            managerTimer.Start();
        }
        catch (Exception e)
        {
            _logger.Error(e.Message);
        }
    }

    private void RunManager(string directory)
    {
        _logger.Info("Log cleaning started for" + directory);
        // Order matters. The first pass also removes .gz archives once their own write time is ten
        // days old. The last pass removes .log files by age alone, including empty ones the zipper
        // skipped. For example, a .log written three days ago becomes x.log.gz and is then
        // deleted.
        LogCleaner(directory, "*", 10, true);
        LogZipper(directory, "*.log", 1);
        LogCleaner(directory, "*.log", 1, false);
    }

    private void LogCleaner(string directory, string searchPattern, int retentionPeriod, bool log)
    {
        try
        {
            var files = Directory.GetFiles(directory, searchPattern).ToList();
            if (log) _logger.Info(string.Format("LogManager found {0} files", files.Count));
            CheckAndDeleteFiles(files, retentionPeriod, log);
        }
        catch (Exception e)
        {
            _logger.Error(e.Message);
        }
    }

    private void LogZipper(string directory, string searchPattern, int retentionPeriod)
    {
        try
        {
            var files = Directory.GetFiles(directory, searchPattern).ToList();
            CheckAndZipFiles(files, retentionPeriod);
        }
        catch (Exception e)
        {
            _logger.Error(e.Message);
        }
    }

    private void CheckAndDeleteFiles(List<string> files, int retentionPeriod, bool log)
    {
        var count = 0;
        // Age is the current time minus the last write time in UTC, and >= means a file exactly
        // retentionPeriod days old qualifies.
        foreach (var file in files)
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) >= TimeSpan.FromDays(retentionPeriod))
                try
                {
                    File.Delete(file);
                    count++;
                }
                catch (Exception e)
                {
                    _logger.Error(e.Message);
                }

        // The log flag silences only the found-files message; this count is logged on every call.
        _logger.Info(string.Format("LogManager deleted {0} files", count));
    }

    private void CheckAndZipFiles(List<string> files, int retentionPeriod)
    {
        var count = 0;
        foreach (var file in files)
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) >= TimeSpan.FromDays(retentionPeriod))
                try
                {
                    var bytes = File.ReadAllBytes(file);
                    //check for zero length
                    if (bytes.Length < 1)
                    {
                        _logger.Info(file + " file has 0 bytes");
                        continue;
                    }

                    // FileMode.CreateNew throws when the .gz already exists; the catch logs it,
                    // and the file is not counted.
                    using (var f = new FileStream(file + ".gz", FileMode.CreateNew))
                    {
                        using (var gzip = new System.IO.Compression.GZipStream(f,
                                   System.IO.Compression.CompressionMode.Compress))
                        {
                            gzip.Write(bytes, 0, bytes.Length);
                        }
                    }

                    count++;
                }
                catch (Exception e)
                {
                    _logger.Error(e.Message);
                }

        _logger.Info(string.Format("LogManager zipped {0} files", count));
    }

    private void ManagerTimer_Elapsed(object sender, EventArgs e)
    {
        // Retries path setup when the constructor's attempt left a path empty.
        if (string.IsNullOrWhiteSpace(userLogPath) || string.IsNullOrWhiteSpace(adminLogPath)) CreatePaths();

        RunManager(adminLogPath);
        RunManager(userLogPath);
        //restart the Timer to 24 hours
        managerTimer.Stop();
        managerTimer.Interval = TimeSpan.FromDays(1);
        managerTimer.Start();
    }

    private void CreatePaths()
    {
        try
        {
            adminLogPath = PathUtil.GetVolumenDriveForUsersCatalog() + adminLogPathComponent;
            var currentPath = Assembly.GetExecutingAssembly().Location;
            // Location names the assembly file, so it is reduced to its folder, and the logs
            // folder is that folder's sibling: C:\App\bin\a.dll gives C:\App\logs.
            if ((File.GetAttributes(currentPath) & FileAttributes.Directory) != FileAttributes.Directory)
                currentPath = Path.GetDirectoryName(currentPath); //file to directory
            userLogPath = Directory.GetParent(currentPath).FullName + @"\logs";
        }
        catch (Exception e)
        {
            _logger.Error(e.Message);
        }
    }
}
