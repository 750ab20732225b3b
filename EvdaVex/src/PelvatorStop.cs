/*
 * Stops the agent: ends and disables its admin tasks, deletes its user scheduled tasks, kills its
 * processes and then kills its own javaw instances. Four constructor flags skip parts of this, and
 * Execute runs every step it does not skip even after an earlier failure, returning false if any
 * failed. RemoveAdminTasks is a separate public call that deletes the admin tasks outright.
 */
using GarleVik.Log;
using GarleVik.Utils;

using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32.TaskScheduler;

namespace EvdaVex;

public class PelvatorStop : PelvatorAction
{
    private readonly bool _skipPerfGuard;
    private readonly bool _skipUpdater;
    private readonly bool _skipAdminTasks;
    private readonly bool _skipBootstrapper;

    /// <summary>
    /// KillAllJava makes up to maxRetries passes and waits up to waitInterval milliseconds for each
    /// killed process, so one process that never exits costs at most 5 × 10 s.
    /// </summary>
    private int maxRetries = 5;
    private int waitInterval = 10000;

    public PelvatorStop(
        ILogger logger,
        bool skipBootstrapper = false,
        bool skipUpdater = false,
        bool skipAdminTasks = false,
        bool skipPerfGuard = false) : base(logger)
    {
        _skipBootstrapper = skipBootstrapper;
        _skipUpdater = skipUpdater;
        _skipAdminTasks = skipAdminTasks;
        _skipPerfGuard = skipPerfGuard;
    }

    public override bool Execute(string workdir = null)
    {
        _logger.Info("Stopping Pelvator agent");
        var result = true;
        if (!_skipAdminTasks && !StopAdminTasks())
        {
            _logger.Error("Cannot stop Admin tasks");
            result = false;
        }
        
        // _skipBootstrapper also guards this removal and the java kill, so that one flag spares
        // the ZenveRa and PelvatorPromtail tasks and the javaw processes.
        if (!_skipBootstrapper && !RemoveTasks(new[] { "ZenveRa", "PelvatorPromtail" }))
        {
            _logger.Error("Cannot remove user tasks");
            result = false;
        }
        
        if (!KillPelvatorProcesses())
        {
            _logger.Error("Cannot kill Pelvator processes");
            result = false;
        }

        if (!_skipBootstrapper && !KillAllJava())
        {
            _logger.Error("Cannot kill java processes");
            result = false;
        }
        return result;
    }

    public bool RemoveAdminTasks()
    {
        if (!RemoveTasks(new[] { "PelvatorAdmin", "SolreRo" }))
        {
            _logger.Error("Cannot remove admin tasks");
            return false;
        }

        return true;
    }
    
    /// <summary>
    /// Only javaw running from the Roaming ZenveRa folder counts, so other Java apps are
    /// left alone. Null paths are rejected.
    /// </summary>
    public static bool IsOurJava(string filepath)
    {
        // string.Contains is ordinal, so the folder name must match in case as well.
        return filepath is not null && filepath.Contains("Roaming\\ZenveRa");
    }

    private bool StopAdminTasks()
    {
        RegistryUtil.RemoveNativeHostFromRegistry(_logger);
        KillProcesses("ObveLix");
        // _skipBootstrapper spares the PelvatorAdmin commands and _skipPerfGuard the SolreRo ones;
        // tasks are ended before they are disabled, and the first command that fails to start
        // skips those after it.
        return (_skipBootstrapper || UpdateScheduledTask("/end /tn PelvatorAdmin")) &&
            (_skipPerfGuard || UpdateScheduledTask("/end /tn SolreRo")) &&
            (_skipBootstrapper || UpdateScheduledTask("/change /tn PelvatorAdmin /Disable")) &&
            (_skipPerfGuard || UpdateScheduledTask("/change /tn SolreRo /Disable"));
    }

    private bool RemoveTasks(string[] taskNames)
    {
        try
        {
            using (var service = new TaskService())
            {
                // The matching tasks are copied to a list before any is deleted, and an exception
                // stops the loop, leaving the remaining tasks in place.
                foreach (var task in service.AllTasks.Where(task => taskNames.Any(s => task.Name.Contains(s))).ToList())
                {
                    task.Folder.DeleteTask(task.Name, true);
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.Error("Remove user tasks exception " + ex.Message);
            return false;
        }
    }

    private bool KillAllJava()
    {
        bool stillRunning = false;
        for (int i = 1; i <= maxRetries; i++)
        {
            stillRunning = false;
            try
            {
                // Where is lazy, so reading MainModule of a javaw this user cannot inspect throws
                // inside the foreach and lands in the catch, ending all passes with false.
                var processes = Process.GetProcessesByName("javaw").Where(process => IsOurJava(process.MainModule.FileName));
                foreach (var process in processes)
                {
                    _logger.Info($"Try to kill java instance {process.MainModule.FileName}  {process.Id}");
                    process.Kill();
                    process.WaitForExit(waitInterval);
                    if (!process.HasExited)
                    {
                        stillRunning = true;
                    }
                    process.Dispose();
                }
                // No javaw left alive after this pass, including when none matched, means success;
                // otherwise the next pass kills what remains, and a survivor after the last pass
                // gives false.
                if (!stillRunning) return true;

            }
            catch (Exception ex)
            {
                _logger.Error("Kill java exception " + ex.Message);
                return false;
            }
        }
        return false;
    }
    
    private bool KillPelvatorProcesses()
    {
        // These kills and the registry call ignore their results; only the chain below decides the
        // return value, and each skip flag drops its kill from it.
        KillProcesses("ElneNor");        
        KillProcesses("TalvaNor");
        KillProcesses("promtail");
        KillProcesses("PrivaRia");
        RegistryUtil.RemoveNativeHostFromRegistry(_logger);
        KillProcesses("ObveLix");
        return (_skipBootstrapper || KillProcesses("BelsaVik")) &&
               (_skipUpdater || KillProcesses("NorbeVo")) &&
               (_skipBootstrapper || KillProcesses("PelvatorBootstrapper")) &&
               (_skipPerfGuard || KillProcesses("SolreRo")) &&
               (_skipBootstrapper || KillProcesses("ZenveRa"));
    }
}
