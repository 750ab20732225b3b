using System;
using System.Diagnostics;
using System.IO;
using GarleVik;
using GarleVik.FileSystem;
using GarleVik.Log;
using GarleVik.Process;
using NorbeVo.Configuration.Installer;

namespace NorbeVo.Installer;

/// <summary>
/// Runs the bundled PowerShell script's Backup and Update functions. The constructor sets the
/// shared Instance, and the last construction wins.
/// </summary>
public class PowerShellUpdater
{
    private static PowerShellUpdater _shellUpdater;

    private const string ShellScriptPath = "bin/NorbeVo.ps1";
    private const string ShellExecutable = "powershell";
    private const int SilentInstallationLatencyMs = 30 * 1000;
    private const int PrepareBackupLatencyMs = 10 * 1000;

    private readonly string _installerName;
    private readonly SilentInstallConfiguration _configuration;
    private readonly ILogger _logger;

    public PowerShellUpdater(string installerName, SilentInstallConfiguration configuration, ILogger logger)
    {
        _installerName = installerName;
        _configuration = configuration;
        _logger = logger;

        _shellUpdater = this;
    }

    public static PowerShellUpdater Instance
    {
        get
        {
            if (_shellUpdater == null)
            {
                throw new InvalidOperationException("Object not created yet");
            }

            return _shellUpdater;
        }
    }

    /// <summary>
    /// Waits up to 10 s. Returns true only if the script exits within that time. The exit code is
    /// not checked.
    /// </summary>
    public bool PrepareBackup()
    {
        var args = BuildBackupCommand();
        // Scripts run from the parent of the root path, so ShellScriptPath is resolved relative to
        // that directory.
        var workDir = Directory.GetParent(Paths.GetRootPath()).ToString();
        var process = ProcessBuilder.BuildProcess(ShellExecutable, args, workDir);

        try
        {
            _logger.Debug($"Prepare backup " +
                       $"[Executable = {process.StartInfo.FileName}," +
                       $"Args = {process.StartInfo.Arguments}, " +
                       $"WorkDir = {process.StartInfo.WorkingDirectory}]");

            process.Start();
            var hasExit = process.WaitForExit(PrepareBackupLatencyMs);

            _logger.Debug($"Prepare backup return code {hasExit}");

            return hasExit;
        }
        catch (Exception e)
        {
            _logger.Error("Prepare backup script execution error: " + e.Message);

            return false;
        }
    }

    /// <summary>
    /// Starts the update without waiting. It reports true while the process is still running right
    /// after Start.
    /// </summary>
    public bool Update()
    {
        var args = BuildUpdateCommand();
        var workDir = Directory.GetParent(Paths.GetRootPath()).ToString();
        var process = ProcessBuilder.BuildProcess(ShellExecutable, args, workDir);

        try
        {

            _logger.Info($"Update" +
                       $"[Executable = {process.StartInfo.FileName}," +
                       $"Args = {process.StartInfo.Arguments}, " +
                       $"WorkDir = {process.StartInfo.WorkingDirectory}]");

            process.Start();

            return !process.HasExited;
        }
        catch (Exception e)
        {
            _logger.Error("Update script execution error: " + e.Message);

            return false;
        }
    }

    private string BuildBackupCommand()
    {
        return $@" -ExecutionPolicy Bypass -NoLogo -NoProfile -NonInteractive -command ""& {{ . {ShellScriptPath}; Backup }}""";
    }

    private string BuildUpdateCommand()
    {
        // Wraps the name in single quotes for PowerShell and doubles any embedded quote. For
        // example, O'x becomes 'O''x'.
        var quotedInstallerName = "'" + _installerName?.Replace("'", "''") + "'";
        return $@" -ExecutionPolicy Bypass -NoLogo -NoProfile -NonInteractive  " +
               $@"-command ""& {{ . {ShellScriptPath}; Update {quotedInstallerName} }}""";
    }
}
