/*
 * Turns the process table produced by the native ProcessMonitor.dll into one aggregated record per
 * application for the current user. StartProcessesCollection starts the native InitProcess on its
 * own thread and sleeps seven seconds; GetProcessesToSend then reads snapshots through
 * GetProcesses. Each read drops rows with a few excluded PID values, rebuilds the PID-to-name
 * dictionary and keeps the first snapshot in listForFork. It then groups the current user's and
 * system processes under a key: the agent's Java process, promtail, WebView2 children under their
 * host application, other Java processes by jar location, and everything else by name. The CPU, IO
 * and memory values of each group are summed and rounded.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using GarleVik.Log;
using TalvaNor.Monitor;
using TalvaNor.Utils;

namespace TalvaNor.Process;

public static class ProcStatistics
{
    /// <summary>
    /// Rebuilt and replaced whole on each GetProcessesToSend; maps every PID to its process name,
    /// or for Java processes to the jar location.
    /// </summary>
    public static Dictionary<int, ProcessData> DictionaryWithUniqueProcess = new Dictionary<int, ProcessData>();
    /// <summary>
    /// Set once the agent's Java process is matched, and never cleared in this class.
    /// </summary>
    private static bool _javaProcessFound;
    private static List<PELVATOR_PROCESS> lastResult = new List<PELVATOR_PROCESS>();
    private static int TotalRows = 1000;
    private static ILogger _logger;

    [DllImport("ProcessMonitor.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern void InitProcess();

    [DllImport("ProcessMonitor.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe PELVATOR_PROCESS* GetProcesses();

    public static PELVATOR_PROCESS[] listForFork { get; set; }

    public static void StartProcessesCollection(ILogger logger)
    {
        try
        {
            _logger = logger;

            // The thread is not joined; the caller waits seven seconds after starting it.
            var collectorThread = new Thread(() => { InitProcess(); });
            collectorThread.Start();
            Thread.Sleep(7000);
        }
        catch (Exception)
        {
            return;
        }
    }

    public static unsafe HashSet<ProcessData> GetProcessesToSend(string currentUser, ILogger logger)
    {
        Thread.Sleep(1);

        var processes = GetProcesses();
        // A null snapshot gets one retry after a second; a second null is passed on as it is.
        if (processes == null)
        {
            Thread.Sleep(1000);
            processes = GetProcesses();
        }
        var listOfProcessFromDLL = CollectProcessesToList(processes);
        UpdateUniqueDictionaryOfProcess(listOfProcessFromDLL);
        // Filled only from the first snapshot and never replaced here.
        if (listForFork is null)
        {
            listForFork = new PELVATOR_PROCESS[listOfProcessFromDLL.Count];
            listOfProcessFromDLL.CopyTo(listForFork, 0);
        }

        return SetOfProcesses(listOfProcessFromDLL, currentUser, logger);
    }

    private static void UpdateUniqueDictionaryOfProcess(List<PELVATOR_PROCESS> listOfProcessFromDLL)
    {
        // Built separately and swapped in at the end, so DictionaryWithUniqueProcess always refers
        // to a complete dictionary; the first row for a PID wins.
        var dictionaryWithUniqueProcess = new Dictionary<int, ProcessData>();

        foreach (var process in listOfProcessFromDLL)
        {
            if (dictionaryWithUniqueProcess.ContainsKey(process.PID))
            {
                continue;
            }

            // This java test ignores case, unlike the case-sensitive tests in SetOfProcesses.
            if (process.NameProcess.ToLower().Contains("java"))
            {
                string pathToJARFile;
                try
                {
                    pathToJARFile = ProcessUtil.GetJarLocation(process.commandLineProcess, process.PID);
                }
                catch
                {
                    // If the jar location cannot be found, the name and PID are used instead, e.g.
                    // "java.exe 4120".
                    pathToJARFile = process.NameProcess + " " + process.PID;
                }

                dictionaryWithUniqueProcess.Add(process.PID, new ProcessData(pathToJARFile));
            }
            else
            {
                dictionaryWithUniqueProcess.Add(process.PID, new ProcessData(process.NameProcess));
            }
        }

        DictionaryWithUniqueProcess = dictionaryWithUniqueProcess;
    }

    private static HashSet<ProcessData> SetOfProcesses(List<PELVATOR_PROCESS> listOfProcesses, string currentUser, ILogger logger)
    {
        var processesWithCurrentUser = new List<PELVATOR_PROCESS>();

        foreach (var process in listOfProcesses)
        {
            var processUsername = process.userNameProcess.ToLower();
            // Substring match on the lowercased account, so NT AUTHORITY\SYSTEM passes, and so
            // does any account whose name contains the current user's name.
            if (processUsername.Contains("system") || processUsername.Contains("\\system") ||
                processUsername.Contains(currentUser.ToLower()))
            {
                processesWithCurrentUser.Add(process);
            }
        }

        // Built from all processes, not only the user's, so a WebView2 child can be traced to a
        // host running under another account.
        var mapOfProcesses = MapOfProcesses(listOfProcesses);
        var processesByKey = new Dictionary<string, List<PELVATOR_PROCESS>>();
        // When ReadPid returns 0 or -2, no process row matches, so the agent's Java process is
        // grouped by jar path like any other.
        var pidOfJavaProcessForMonitoringOfCurrentUser = JavaPidUtil.ReadPid(currentUser);
        foreach (var process in processesWithCurrentUser)
        {
            try
            {
                // Only the first process with a given name goes through the special cases, and
                // later ones with that name are appended to its group. Java groups are keyed by
                // jar path or PelvatorJava, so every java process reaches the branches below.
                if (processesByKey.ContainsKey(process.NameProcess) == false)
                {
                    List<PELVATOR_PROCESS> group = new List<PELVATOR_PROCESS>()
                    {
                        process
                    };
                    // The agent's own Java process gets the fixed key PelvatorJava; a second match
                    // for that key is not added.
                    if (process.NameProcess.Contains("java") && process.PID == pidOfJavaProcessForMonitoringOfCurrentUser)
                    {
                        if (processesByKey.ContainsKey("PelvatorJava") == false)
                        {
                            processesByKey.Add("PelvatorJava", group);
                            _javaProcessFound = true;
                        }
                        continue;
                    }

                    if (process.NameProcess.Contains("promtail"))
                    {
                        if (processesByKey.ContainsKey("PelvatorPromtail") == false)
                        {
                            processesByKey.Add("PelvatorPromtail", group);
                        }
                        continue;
                    }

                    if (process.NameProcess.Contains("msedgewebview2"))
                    {
                        // A webview is grouped under its host, and if its parent is another
                        // webview, the grandparent's name is used, so the grandchild of app.exe
                        // counts toward app.exe. The host's own row later joins through the else
                        // branch. A webview whose parent cannot be resolved is left out.
                        if (process.parentPID > 0)
                        {
                            var parentProcessName = FindParentProcessName(process.parentPID, mapOfProcesses);
                            if (parentProcessName != null)
                            {
                                if (processesByKey.ContainsKey(parentProcessName) == false)
                                {
                                    processesByKey.Add(parentProcessName, group);
                                }
                                else
                                {
                                    processesByKey[parentProcessName].Add(process);
                                }
                            }
                        }

                        continue;
                    }

                    if (process.NameProcess.Contains("java"))
                    {
                        string pathToJARFile = ProcessUtil.GetJarLocation(process.commandLineProcess, process.PID);
                        {
                            // The first Java process met for a jar path keys the group; another
                            // one with the same path is not added.
                            if (processesByKey.ContainsKey(pathToJARFile) == false)
                            {
                                processesByKey.Add(pathToJARFile, group);
                            }
                        }
                        continue;
                    }

                    processesByKey.Add(process.NameProcess, group);
                }
                else
                {
                    {
                        processesByKey[process.NameProcess].Add(process);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure for one process, such as from GetJarLocation, is logged, and only that
                // process is skipped.
                logger.Info($"for process name :{process.NameProcess} print exception in list {e} ");
                continue;
            }
        }

        if (!_javaProcessFound)
        {
            // Runs on every call until the agent's Java process has first been matched, so pid.txt
            // is reread each time until then.
            JavaPidUtil.ResetPid(currentUser);
        }

        var setOfProcesses = new HashSet<ProcessData>();
        foreach (var currentProcess in processesByKey)
        {
            float cpuUsage = 0;
            float ioUsage = 0;
            float memoryUsageWork = 0;
            float memoryUsagePrivate = 0;
            var list = processesByKey[currentProcess.Key];
            var user = "";
            foreach (var member in list)
            {
                cpuUsage += member.CPUUsage;
                ioUsage += member.IOUsage;
                memoryUsageWork += member.MemoryUsage;
                memoryUsagePrivate += member.MemoryUsagePrivate;
                // The group reports the account of its last member.
                user = member.userNameProcess;
            }
            // CPU and both memory figures keep two decimals and IO keeps four; for example, a CPU
            // sum of 12.3456 becomes 12.35 and an IO sum of 0.123456 becomes 0.1235.
            decimal memoryUsageWorkRound = Convert.ToDecimal(Math.Round(memoryUsageWork, 2));

            decimal cpuUsageRounded = Convert.ToDecimal(Math.Round(cpuUsage, 2));

            decimal IOUsageRounded = Convert.ToDecimal(Math.Round(ioUsage, 4));

            decimal memoryUsagePrivateRounded = Convert.ToDecimal(Math.Round(memoryUsagePrivate, 2));

            var process = new ProcessData(currentProcess.Key, cpuUsageRounded, IOUsageRounded, 
                memoryUsageWorkRound, memoryUsagePrivateRounded, user);
            setOfProcesses.Add(process);
        }

        return setOfProcesses;
    }

    private static Dictionary<int, PELVATOR_PROCESS> MapOfProcesses(List<PELVATOR_PROCESS> processes)
    {
        var dict = new Dictionary<int, PELVATOR_PROCESS>();
        foreach (var process in processes)
        {
            {
                if (!dict.ContainsKey(process.PID))
                {
                    dict.Add(process.PID, process);
                }
            }
        }

        return dict;
    }

    /// <summary>
    /// Returns the name of the webview's own parent when known, else the webview's name; for a
    /// process that is not a webview, such as the application hosting one, its own name; null if
    /// the PID is absent.
    /// </summary>
    private static string FindParentProcessName(int pid, Dictionary<int, PELVATOR_PROCESS> map)
    {
        if (map.ContainsKey(pid))
        {
            var current = map[pid];
            if (current.NameProcess.Contains("msedgewebview2"))
            {
                if (map.ContainsKey(current.parentPID))
                {
                    return map[current.parentPID].NameProcess;
                }
                return current.NameProcess;
            }
            return current.NameProcess;
        }

        return null;
    }

    private static unsafe List<PELVATOR_PROCESS> CollectProcessesToList(PELVATOR_PROCESS* processes)
    {
        try
        {
            var result = new List<PELVATOR_PROCESS>();
            // The native array is read as exactly TotalRows records, so the buffer behind the
            // pointer must hold at least that many.
            for (var i = 0; i < TotalRows; ++i)
            {
                if (processes[i].PID != 0 && processes[i].PID != -3 && processes[i].PID != 1000000)
                {
                    result.Add(processes[i]);
                }

                // lastResult refers to the list being filled, so after an exception partway
                // through, the rows gathered so far in this call are returned if there are any.
                lastResult = result;
            }
            return result;
        }
        catch (Exception e)
        {
            if (lastResult.Count > 0)
            {
                return lastResult;
            }

            return new List<PELVATOR_PROCESS>();
        }
    }
}
